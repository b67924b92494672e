/*
 * Wraps a native acquisition controller for managed callers. On top of the inherited manager it
 * adds frame grabbing, live and trigger control, and read and write access to input geometry, data
 * scale and shutter settings. The constructor gives the base class the native pointer and keeps a
 * second, controller-typed view of the same object, so both classes act on one native instance.
 * Initialize must run before SystemInfo holds anything, because the device tree is built only
 * after the base has loaded the dll and read the configuration. Several commands check for
 * disposal, call the native function, then turn the manager's last error into an exception.
 */
using System;
using System.Runtime.InteropServices;

using Ellalin.Metrology.Analysis.Interop;
using Ellalin.Metrology.FrameGrabbing.Core;

namespace Ellalin.Metrology.FrameGrabbing.Interop
{
	public unsafe partial class AcqController : AcqManager
	{
		/// <summary>
		/// Same native object as the base class's manager pointer, typed as the controller so the
		/// controller-only Module1 calls can take it.
		/// </summary>
		private Ellalin.Metrology.FrameGrabbing.Core.AcqController* controller = null;
		/// <summary>
		/// Set by Initialize and null until then, so SystemInfo returns null on an object that was
		/// never initialized.
		/// </summary>
		private AcqSysInfo systemInfo;

		/// <summary>
		/// Creates the native controller, whose memory starts with the native manager.
		/// </summary>
		public AcqController() : base((Ellalin.Metrology.FrameGrabbing.Core.AcqManager*)Module1.CreateAcqController())
		{
			// Reuses the pointer the base constructor stored; calling CreateAcqController again
			// would make a second, unrelated native object.
			this.controller = (Ellalin.Metrology.FrameGrabbing.Core.AcqController*)this.GetInternalManager();
		}

		#region AcqManager overrides

		/// <summary>
		/// Initializes the manager, then lists the hardware that the configuration describes.
		/// </summary>
		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
		public override void Initialize(string configurationPath, string devPath, string dllFileName, string configurationFileName)
		{
			// The base call may throw while setting paths, loading or reading the configuration;
			// systemInfo is then left as it was, because the next line is never reached.
			base.Initialize(configurationPath, devPath, dllFileName, configurationFileName);

			// Building the AcqSysInfo walks the whole tree at once: every device, each device's
			// inputs and each input's modes. A later Initialize builds a fresh tree.
			this.systemInfo = new AcqSysInfo(Module1.GetAcqControllerSysInfo(this.controller));
		}

		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
		public void Initialize(AcquisitionModulePathInfo pathInfo)
		{
			// Forwards to the four-argument override, so this overload builds the system info too.
			this.Initialize(pathInfo.ConfigurationPath, pathInfo.DevPath, pathInfo.DllFileName, pathInfo.ConfigFileName);
		}

		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
		public new void Initialize(string dllFileName, string configurationFileName)
		{
             // Both paths become empty strings, so the version lookup combines an empty device
             // path with the dll name and reads the file from the name as given.
             this.Initialize(string.Empty, string.Empty, dllFileName, configurationFileName);
		}

		#endregion AcqManager overrides

		#region AcqController Methods

		public void SetLive([MarshalAs(UnmanagedType.U1)]Boolean live)
		{
			Exception ex = this.ValidateEntryState();

			if (ex != null)
			{
				throw ex;
			}

            // The native call returns nothing, so success is judged afterwards from the manager's
            // last error, which is non-zero on failure.
            Module1.SetAcqControllerLive(this.controller, live);

            ex = this.ValidateManagerStatus("SetLive");

            if (ex != null)
                throw ex;
		}

		/// <summary>
		/// The trigger value goes to the native controller unchanged; whether it is accepted shows
		/// only in the last-error check.
		/// </summary>
		public void SetTrigger(Int32 trigger)
		{
			Exception ex = this.ValidateEntryState();

			if (ex != null)
			{
				throw ex;
			}

            Module1.SetAcqControllerTrigger(this.controller, trigger);

            ex = this.ValidateManagerStatus("SetTrigger");

            if (ex != null)
                throw ex;
		}

		public void GrabFrames(Int32 frames, UInt32 wait)
		{
			Exception ex = this.ValidateEntryState();

			if (ex != null)
			{
				throw ex;
			}

            // wait is cast to Int32, so values above Int32.MaxValue wrap to negative numbers; for
            // example, 4294967295 arrives as -1.
            Module1.GrabAcqControllerFrames(this.controller, frames, (Int32)wait);

            ex = this.ValidateManagerStatus("CopyFrame");

            if (ex != null)
                throw ex;
		}

		public void CopyFrame(Int32 grabFrame, Int32 frameBufferIndex, FrameBuffer frameBuffer,
			[MarshalAs(UnmanagedType.U1)]Boolean liveDisplay, Int32 timeout)
		{

            // Passes the native frame buffer behind the managed wrapper. frameBuffer must not be
            // null, because its InternalFrameBuffer is read before the call.
            Module1.CopyAcqControllerFrame(this.controller, grabFrame, frameBufferIndex, (Ellalin.Metrology.Analysis.Core.FrameBuffer*)frameBuffer.InternalFrameBuffer, liveDisplay, timeout);

            Exception ex = this.ValidateManagerStatus("CopyFrame");

            if (ex != null)
                throw ex;
		}

		public void SkipFrame(Int32 grabFrame, Int32 timeout)
		{
            // grabFrame and timeout go straight to the native call; only the last error decides
            // whether this throws.
            Module1.SkipAcqControllerFrame(this.controller, grabFrame, timeout);

            Exception ex = this.ValidateManagerStatus("SkipFrame");

            if (ex != null)
                throw ex;
		}

		public Double GetDataRate()
		{
            // This getter and the ones after it call the native controller directly, without the
            // disposal or last-error checks the commands above use.
            return Module1.GetAcqControllerDataRate(this.controller);
		}

		public Double GetHorizontalPeriod()
		{
            return Module1.GetAcqControllerHorizontalPeriod(this.controller);
		}

		public Double GetVerticalPeriod()
		{
            return Module1.GetAcqControllerVerticalPeriod(this.controller);
		}

        public UInt16 GetMaxInputWidth()
		{
            return Module1.GetAcqControllerMaxInputWidth(this.controller);
		}

        public UInt16 GetMaxInputHeight()
		{
            return Module1.GetAcqControllerMaxInputHeight(this.controller);
		}

        public UInt16 GetInputWidth()
		{
            return Module1.GetAcqControllerInputWidth(this.controller);
		}

        public UInt16 GetInputHeight()
		{
            return Module1.GetAcqControllerInputHeight(this.controller);
		}

        public Byte GetDataScale()
		{
            return Module1.GetAcqControllerDataScale(this.controller);
		}

        public Byte GetDataScaleX()
		{
            return Module1.GetAcqControllerDataScaleX(this.controller);
		}

        public Byte GetDataScaleY()
		{
            return Module1.GetAcqControllerDataScaleY(this.controller);
		}

        public Byte GetDataSize()
		{
            return Module1.GetAcqControllerDataSize(this.controller);
		}

        public Byte GetDataResolution()
		{
            return Module1.GetAcqControllerDataResolution(this.controller);
		}

		public Int32 GetPitchMultiplier()
		{
            return Module1.GetAcqControllerPitchMultiplier(this.controller);
		}

		public Double GetPixelSize()
		{
            return Module1.GetAcqControllerPixelSize(this.controller);
		}

		public void SetDataScale(Byte scale)
		{
            // The scale setters check neither disposal nor the last error, so a scale the native
            // side refuses does not throw here.
            Module1.SetAcqControllerDataScale(this.controller, scale);
		}

		public void SetDataScaleX(Byte scale)
		{
            Module1.SetAcqControllerDataScaleX(this.controller, scale);
		}

		public void SetDataScaleY(Byte scale)
		{
            Module1.SetAcqControllerDataScaleY(this.controller, scale);
		}

		public Double GetShutterSpeed()
		{
            return Module1.GetAcqControllerShutterSpeed(this.controller);
		}

		public void SetShutterSpeed(Double speed)
		{
            Module1.SetAcqControllerShutterSpeed(this.controller, speed);

            // Unlike the scale setters, this setter checks the last error, so a speed the native
            // side fails on throws.
            Exception ex = this.ValidateManagerStatus("SetShutterSpeed");

            if (ex != null)
                throw ex;
		}

		#endregion

		#region AcqController Properties

		public AcqSysInfo SystemInfo
		{
			get
			{
				// Throws once the object is disposed, even though the cached info is still held.
				Exception ex = this.ValidateEntryState();

				if (ex != null)
				{
					throw ex;
				}

				return this.systemInfo;
			}
		}

		#endregion

		/// <summary>
		/// Returns the same address as GetInternalManager, typed as the controller for other
		/// interop code.
		/// </summary>
		public Ellalin.Metrology.FrameGrabbing.Core.AcqController* GetInternalController()
		{
			return this.controller;
		}
	}
}
