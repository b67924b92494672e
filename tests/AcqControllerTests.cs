using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using Ellalin.Metrology.Analysis.Interop;
using Ellalin.Metrology.FrameGrabbing.Interop;
using Xunit;

namespace Ellalin.Metrology.FrameGrabbing.Interop.Tests
{
	/// <summary>
	/// The stand-in's assembly as the driver dll and the sample configuration, as a caller uses them.
	/// </summary>
	internal static class Driver
	{
		/// <summary>
		/// Path.Combine returns an absolute second argument unchanged, so this full path passes
		/// LoadAcqManager's File.Exists check whatever the device path is.
		/// </summary>
		public static readonly string Dll = typeof(Module1).Assembly.Location;
		/// <summary>
		/// Read from the test output folder; InitAcqManager parses it line by line, and a missing
		/// file or one without a usable select line ends in BadConfiguration.
		/// </summary>
		public static readonly string Configuration = Path.Combine(AppContext.BaseDirectory, "SimulatedGrabber.cfg");

		/// <summary>
		/// Uses the two-argument Initialize with full paths; the caller owns the returned
		/// controller and must dispose it.
		/// </summary>
		public static AcqController Initialized()
		{
			AcqController controller = new AcqController();
			controller.Initialize(Dll, Configuration);
			return controller;
		}
	}

	public unsafe class AcqControllerTests
	{
		/// <summary>
		/// Gives the test a way to call the base's (SerializationInfo, StreamingContext)
		/// constructor, so the round trip can be checked without a formatter.
		/// </summary>
		private class RoundTrip : AcqSysInteropException
		{
			public RoundTrip(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}
		}

		[Fact]
		public void DriverSetupLoadsTheDllAndReadsTheConfigurationInEachForm()
		{
			// Separate dev and cfg folders show that a relative dll name is resolved against the
			// device path and a relative configuration name against the configuration path.
			string folder = Directory.CreateTempSubdirectory().FullName;
			Directory.CreateDirectory(Path.Combine(folder, "dev"));
			Directory.CreateDirectory(Path.Combine(folder, "cfg"));
			File.Copy(Driver.Dll, Path.Combine(folder, "dev", "grabber.dll"));
			File.Copy(Driver.Configuration, Path.Combine(folder, "cfg", "grabber.cfg"));

			// One controller for each form of Initialize: full names, separate paths, and the path
			// holder.
			using (AcqController byNames = Driver.Initialized())
			using (AcqController byPaths = new AcqController())
			using (AcqController byHolder = new AcqController())
			{
				Assert.True(byNames.IsLoaded);
				Assert.Equal(Driver.Dll, byNames.DllFileName);
				Assert.Equal("1.2.3.4", byNames.DllVersion.FileVersion);

				byPaths.Initialize(Path.Combine(folder, "cfg"), Path.Combine(folder, "dev"), "grabber.dll", "grabber.cfg");
				byHolder.Initialize(new AcquisitionModulePathInfo("grabber.dll", "grabber.cfg", Path.Combine(folder, "cfg"), Path.Combine(folder, "dev")));

				foreach (AcqController controller in new[] { byPaths, byHolder })
				{
					Assert.True(controller.IsLoaded);
					Assert.Equal("grabber.dll", controller.DllFileName);
					// DllFileName keeps the relative name as set, while DllVersion comes from the
					// file that the device path resolves to.
					Assert.Equal(Path.Combine(folder, "dev", "grabber.dll"), controller.DllVersion.FileName);
					// The sample configuration lists two devices.
					Assert.Equal(2, controller.SystemInfo.AcquireDevices.Count);
				}

				byNames.Free();
				Assert.False(byNames.IsLoaded);
				Assert.Null(byNames.DllVersion);
				Assert.Equal(0u, byNames.GetLastAcqError());
			}
		}

		[Fact]
		public void DriverSetupErrorsAreMappedAndDisposedControllersThrow()
		{
			AcqController controller = new AcqController();
			controller.DllFileName = Driver.Dll;

			InvalidOperationException notLoaded = Assert.Throws<InvalidOperationException>(() => controller.InitMgr(Driver.Configuration));
			Assert.Equal("AcqManager->InitMgr invalid call, dll not loaded.", notLoaded.Message);
			Assert.Equal((uint)Module1.NotLoaded, controller.GetLastAcqError());

			controller.DllFileName = Path.Combine(AppContext.BaseDirectory, "missing.dll");
			// Load doesn't throw on a missing file; the failure shows only in IsLoaded and the
			// last error.
			controller.Load();
			Assert.False(controller.IsLoaded);
			Assert.Equal((uint)Module1.DllNotFound, controller.GetLastAcqError());

			controller.DllFileName = Driver.Dll;
			controller.Load();
			// The dll is passed as the configuration file; its lines don't form a valid
			// configuration, so InitAcqManager's catch sets BadConfiguration.
			AcqSysInteropException badConfiguration = Assert.Throws<AcqSysInteropException>(() => controller.InitMgr(Driver.Dll));
			Assert.Equal(Module1.BadConfiguration, badConfiguration.ErrorCode);
			Assert.Equal("AcqManager->InitMgr returned error [100102].", badConfiguration.Message);
			// Path type 7 is neither 0 (configuration) nor 1 (device), so SetAcqManagerFilePath
			// reports InvalidArgument.
			Assert.Throws<AcqSysInteropException>(() => controller.SetAcqFilePath(7, "."));

			// A second Dispose must not throw.
			controller.Dispose();
			controller.Dispose();
			Assert.True(controller.IsDisposed);
			// Serves only as a target for the pointer arguments; each guarded call is expected to
			// throw before it is used.
			int* value = stackalloc int[1];
			Action[] guarded =
			{
				() => controller.Load(), () => controller.Free(), () => controller.SetAcqFilePath(0, "."),
				() => controller.InitMgr("x"), () => controller.DllFileName.ToString(), () => controller.DllFileName = "x",
				() => controller.DllVersion.ToString(), () => controller.IsLoaded.ToString(), () => controller.GetLastAcqError(),
				() => controller.GetAcqDeviceId("x"), () => controller.GetInputDeviceId("x"), () => controller.GetInputModeId("x"),
				() => controller.AcqDeviceQuery("x", value), () => controller.AcqDeviceSet("x", value),
				() => controller.AcqInputDeviceQuery("x", value), () => controller.AcqInputDeviceSet("x", value),
				() => controller.AcqInputModeQuery("x", value), () => controller.AcqInputModeSet("x", value),
				() => controller.SystemInfo.ToString(), () => controller.SetLive(true), () => controller.SetTrigger(0),
				() => controller.GrabFrames(1, 0), () => controller.Initialize(Driver.Dll, Driver.Configuration),
			};

			foreach (Action call in guarded)
			{
				Assert.Throws<ObjectDisposedException>(call);
			}
		}

		[Fact]
		public void HardwareListingGivesTheConfiguredDevicesInputsAndModes()
		{
			using (AcqController controller = Driver.Initialized())
			{
				AcqSysInfo info = controller.SystemInfo;
				Assert.True(info.IsOpen);
				// The selected ids come from the configuration's select line.
				Assert.Equal(new[] { 1, 10, 100 }, new[] { info.SelectedAcqDeviceId, info.SelectedInputDeviceId, info.SelectedInputModeId });
				Assert.Equal(new[] { 1, 2 }, new[] { info.AcquireDevices[0].DeviceId, info.AcquireDevices[1].DeviceId });
				Assert.Equal("Grabber1", info.AcquireDevices[1].DeviceName);

				InputDevice camera1 = info.AcquireDevices[0].InputDevices[1];
				Assert.Equal(2, info.AcquireDevices[0].InputDevices.Count);
				Assert.Equal(11, camera1.DeviceId);
				Assert.Equal("Camera1", camera1.DeviceName);
				Assert.Equal(110u, camera1.InputModes[0].ModeId);
				Assert.Equal(new uint[] { 100, 101 }, new[] { info.AcquireDevices[0].InputDevices[0].InputModes[0].ModeId, info.AcquireDevices[0].InputDevices[0].InputModes[1].ModeId });

				controller.Free();
				// IsOpen reads the manager's Loaded flag on every call, so an info object fetched
				// before Free reflects the change.
				Assert.False(info.IsOpen);
			}
		}

		[Fact]
		public void NamesQueriesAndSettingsOfTheSelectedHardware()
		{
			using (AcqController controller = Driver.Initialized())
			{
				// Device names are searched among all devices, but input names only among the
				// selected device's inputs and mode names only among the selected input's modes.
				Assert.Equal(2u, controller.GetAcqDeviceId("Grabber1"));
				Assert.Equal(11u, controller.GetInputDeviceId("Camera1"));
				Assert.Equal(101u, controller.GetInputModeId("Binned"));
				Assert.Equal(Module1.UnknownName, Assert.Throws<AcqSysInteropException>(() => controller.GetAcqDeviceId("Grabber9")).ErrorCode);
				Assert.Equal(Module1.UnknownName, Assert.Throws<AcqSysInteropException>(() => controller.GetInputDeviceId("Camera9")).ErrorCode);
				Assert.Equal(Module1.UnknownName, Assert.Throws<AcqSysInteropException>(() => controller.GetInputModeId("Half")).ErrorCode);

				// Three values to set and a fourth slot for reading back; the device, the input
				// and the mode each keep their own Gain.
				int* values = stackalloc int[] { 7, 8, 9, 0 };
				int* response = values + 3;
				controller.AcqDeviceSet("Gain", values);
				controller.AcqInputDeviceSet("Gain", values + 1);
				controller.AcqInputModeSet("Gain", values + 2);
				controller.AcqDeviceQuery("Gain", response);
				Assert.Equal(7, *response);
				controller.AcqInputDeviceQuery("Gain", response);
				Assert.Equal(8, *response);
				controller.AcqInputModeQuery("Gain", response);
				Assert.Equal(9, *response);
				// A value can be queried only after it has been set on that node; Offset never
				// was.
				Assert.Equal(Module1.UnknownName, Assert.Throws<AcqSysInteropException>(() => controller.AcqDeviceQuery("Offset", response)).ErrorCode);
				Assert.Equal(Module1.UnknownName, Assert.Throws<AcqSysInteropException>(() => controller.AcqInputModeQuery("Offset", response)).ErrorCode);

				controller.Free();
				Assert.Throws<InvalidOperationException>(() => controller.GetAcqDeviceId("Grabber1"));
				Assert.Throws<InvalidOperationException>(() => controller.AcqInputDeviceSet("Gain", values));
			}
		}

		[Fact]
		public void CaptureCopiesGrabbedFramesIntoTheFrameBuffer()
		{
			using (AcqController controller = Driver.Initialized())
			using (FrameBuffer buffer = new FrameBuffer(2, 120, 160))
			{
				controller.SetLive(true);
				controller.SetTrigger(1);
				controller.GrabFrames(3, 100);
				// Copies camera frame 2 into buffer element 1; the buffer is indexed as [element,
				// y, x].
				controller.CopyFrame(2, 1, buffer, false, 100);

				// Frame 2 of the camera: x + 2 * y + 2.
				Assert.Equal(2, buffer[1, 0, 0]);
				Assert.Equal(5 + 2 * 3 + 2, buffer[1, 3, 5]);
				// Element 0 was never written, so it stays zero.
				Assert.Equal(0, buffer[0, 3, 5]);

				controller.SkipFrame(0, 100);
				// Frame 0 has been skipped, frame 3 was never grabbed (only 0 to 2 were), and
				// element 2 lies past the two-element buffer.
				Assert.Equal(Module1.NoFrame, Assert.Throws<AcqSysInteropException>(() => controller.CopyFrame(0, 0, buffer, false, 100)).ErrorCode);
				Assert.Equal(Module1.NoFrame, Assert.Throws<AcqSysInteropException>(() => controller.CopyFrame(3, 0, buffer, false, 100)).ErrorCode);
				Assert.Equal(Module1.InvalidArgument, Assert.Throws<AcqSysInteropException>(() => controller.CopyFrame(1, 2, buffer, false, 100)).ErrorCode);
				// Skipping the same frame a second time fails.
				Assert.Throws<AcqSysInteropException>(() => controller.SkipFrame(0, 100));

				controller.Free();
				// A not-loaded call produces a message naming the call, in the same form as
				// InitMgr's.
				Assert.Equal("AcqManager->SetLive invalid call, dll not loaded.", Assert.Throws<InvalidOperationException>(() => controller.SetLive(false)).Message);
				Assert.Throws<InvalidOperationException>(() => controller.GrabFrames(1, 100));
			}
		}

		[Fact]
		public void CameraFiguresAndSettings()
		{
			using (AcqController controller = Driver.Initialized())
			using (FrameBuffer buffer = new FrameBuffer(1, 120, 160))
			{
				// All of these figures come from the sample configuration.
				Assert.Equal(new[] { 40, 0.0635, 16.67, 7.4, 1 }, new[] { controller.GetDataRate(), controller.GetHorizontalPeriod(), controller.GetVerticalPeriod(), controller.GetPixelSize(), controller.GetShutterSpeed() });
				Assert.Equal(new[] { 640, 480, 160, 120, 2 }, new int[] { controller.GetMaxInputWidth(), controller.GetMaxInputHeight(), controller.GetInputWidth(), controller.GetInputHeight(), controller.GetPitchMultiplier() });
				Assert.Equal(new byte[] { 16, 12, 1, 1, 1 }, new[] { controller.GetDataSize(), controller.GetDataResolution(), controller.GetDataScale(), controller.GetDataScaleX(), controller.GetDataScaleY() });

				// Scales and shutter speed read back exactly as set, and the shutter speed scales
				// the frames copied afterwards.
				controller.SetDataScale(2);
				controller.SetDataScaleX(3);
				controller.SetDataScaleY(4);
				controller.SetShutterSpeed(1.5);
				Assert.Equal(new byte[] { 2, 3, 4 }, new[] { controller.GetDataScale(), controller.GetDataScaleX(), controller.GetDataScaleY() });
				Assert.Equal(1.5, controller.GetShutterSpeed());

				// Frame 0 at (3, 1): round(1.5 * 2 * (3 + 2 * 1 + 0)).
				controller.GrabFrames(1, 100);
				controller.CopyFrame(0, 0, buffer, false, 100);
				Assert.Equal(15, buffer[0, 1, 3]);

				controller.Free();
				Assert.Throws<InvalidOperationException>(() => controller.SetShutterSpeed(2));
			}
		}

		[Fact]
		public void ExceptionKeepsItsErrorCodeThroughSerialization()
		{
			// Uses the same code as Module1.NoFrame.
			AcqSysInteropException exception = new AcqSysInteropException("AcqManager->CopyFrame returned error [100104].", 100104);
#pragma warning disable SYSLIB0050
			// The serialization APIs are marked obsolete; the warning is silenced only around this
			// constructor.
			SerializationInfo info = new SerializationInfo(typeof(AcqSysInteropException), new FormatterConverter());
#pragma warning restore SYSLIB0050
			exception.GetObjectData(info, new StreamingContext());

			// The error code must survive the round trip through SerializationInfo, not only the
			// message.
			RoundTrip copy = new RoundTrip(info, new StreamingContext());
			Assert.Equal(100104, copy.ErrorCode);
			Assert.Equal(exception.Message, copy.Message);
		}
	}
}
