/*
 * Runs the wrapper end to end against simulated hardware: it initializes one controller from a
 * driver dll and a configuration file, prints the hardware listing and camera figures, then
 * captures, averages and discriminates frames and finally draws on a live display. One
 * four-element frame buffer, sized from the controller's input height and width, is shared by the
 * capture, the averaging reader and the discriminator. Each processing stage wires a fresh
 * AcquisitionReader to the same controller and buffer and gives it its own frame processor.
 */
using System;
using System.Drawing;
using System.IO;
using Ellalin.Metrology.Analysis.Interop;
using Ellalin.Metrology.Analysis.Interop.Regions;
using Ellalin.Metrology.FrameGrabbing.Interop;
using Ellalin.Metrology.FrameGrabbing.Interop.Discriminator;

// A caller of the wrapper: the stand-in's assembly serves as the driver dll, the sample
// configuration describes the simulated hardware.
string dll = typeof(Module1).Assembly.Location;
// The configuration is looked up beside the running executable, so the file must be deployed with
// it.
string configuration = Path.Combine(AppContext.BaseDirectory, "SimulatedGrabber.cfg");

using AcqController controller = new AcqController();
controller.Initialize(dll, configuration);
Console.WriteLine("Driver {0}, version {1}", Path.GetFileName(controller.DllFileName), controller.DllVersion.FileVersion);

// The listing is walked as devices, each with input devices, each with input modes.
AcqSysInfo info = controller.SystemInfo;
Console.WriteLine("Hardware (open: {0}; selected {1}/{2}/{3}):", info.IsOpen,
	info.SelectedAcqDeviceId, info.SelectedInputDeviceId, info.SelectedInputModeId);

foreach (AcqDevice device in info.AcquireDevices)
{
	Console.WriteLine("  device {0} {1}", device.DeviceId, device.DeviceName);

	foreach (InputDevice input in device.InputDevices)
	{
		Console.Write("    input {0} {1}, modes:", input.DeviceId, input.DeviceName);

		foreach (InputMode mode in input.InputModes)
		{
			Console.Write(" {0}", mode.ModeId);
		}

		Console.WriteLine();
	}
}

// C# evaluates these getter calls left to right, so the figures are queried in the order printed.
Console.WriteLine("Camera: data rate {0}, periods {1}/{2}, max input {3}x{4}, input {5}x{6}, data size {7}, resolution {8}, pitch x{9}, pixel size {10}, scale {11} ({12}/{13}), shutter {14}",
	controller.GetDataRate(), controller.GetHorizontalPeriod(), controller.GetVerticalPeriod(),
	controller.GetMaxInputWidth(), controller.GetMaxInputHeight(), controller.GetInputWidth(), controller.GetInputHeight(),
	controller.GetDataSize(), controller.GetDataResolution(), controller.GetPitchMultiplier(), controller.GetPixelSize(),
	controller.GetDataScale(), controller.GetDataScaleX(), controller.GetDataScaleY(), controller.GetShutterSpeed());

// The buffer, the average matrix and the discriminator's matrices are all sized from this input
// size.
int height = controller.GetInputHeight();
int width = controller.GetInputWidth();

// Capture: grab two frames and copy the second.
using FrameBuffer frames = new FrameBuffer(4, height, width);
controller.GrabFrames(2, 1000);
// Copies grabbed frame 1 into element 0 of the buffer, without showing it live, with a timeout of
// 1000.
controller.CopyFrame(1, 0, frames, false, 1000);
// The buffer indexer is [element, row, column], so frames[0, 0, 1] is pixel x = 1, y = 0.
Console.WriteLine("Grabbed frame 1, pixels (0,0) (1,0) (0,1) (159,119): {0} {1} {2} {3}",
	frames[0, 0, 0], frames[0, 0, 1], frames[0, 1, 0], frames[0, height - 1, width - 1]);

// Averaging: four frames through a reader.
using (AcquisitionReader reader = new AcquisitionReader())
using (AveragingFrameProcessor averaging = new AveragingFrameProcessor())
using (DoubleMatrix2D average = new DoubleMatrix2D(height, width))
{
	// The averaging processor reads the same buffer the reader fills, and the average matrix has
	// the frame's rows and columns.
	averaging.FrameBuffer = frames;
	averaging.AverageMatrix = average;
	reader.AcquisitionController = controller;
	reader.FrameBuffer = frames;
	reader.FrameProcessor = averaging;

	// Each call copies a frame and hands it to the averaging processor, so four calls feed it four
	// frames.
	for (int i = 0; i < 4; i++)
	{
		reader.CopyLatestFrame(i);
	}

	// The average is read only after PostProcess has run over all four frames.
	averaging.PostProcess();
	// The matrix indexer is [row, column], so average[0, 1] is pixel (1,0).
	Console.WriteLine("Average of 4 frames, pixels (0,0) (1,0) (0,1): {0} {1} {2}", average[0, 0], average[0, 1], average[1, 0]);
}

// Discrimination: shutter speeds 1, 3, 2; the sharpest frame is the second.
using (AcquisitionReader reader = new AcquisitionReader())
using (SimpleDiscriminator discriminator = new SimpleDiscriminator(frames))
using (SimpleDiscriminatorProcessor processor = new SimpleDiscriminatorProcessor(discriminator))
{
	// The discriminator was built over frames, so this reader must fill that same buffer.
	reader.AcquisitionController = controller;
	reader.FrameBuffer = frames;
	reader.FrameProcessor = processor;

	// Each speed is set before its frame is copied into element 0, so the discriminator sees the
	// speeds in the order 1, 3, 2.
	foreach (double speed in new[] { 1.0, 3.0, 2.0 })
	{
		controller.SetShutterSpeed(speed);
		reader.CopyLatestFrame(0);
	}

	// Restores the first speed before the live-display grab below.
	controller.SetShutterSpeed(1.0);
	// Both matrices are indexed [row, column] and have the frame's size.
	Console.WriteLine("Discriminator at (10,10): peak frame {0}, contrast {1}",
		discriminator.PeakFrameMatrix[10, 10], discriminator.ContrastMatrix[10, 10]);
}

// Live display: a frame and one drawing of each kind, saved as PNG when the window closes.
string png = Environment.GetEnvironmentVariable("LIVE_DISPLAY_PNG");

// A path already given in the environment is kept; otherwise a temporary file is chosen and stored
// in this process's environment for later readers of the variable.
if (String.IsNullOrEmpty(png))
{
	png = Path.Combine(Path.GetTempPath(), "live-display.png");
	Environment.SetEnvironmentVariable("LIVE_DISPLAY_PNG", png);
}

using (LiveDisplayWindow display = new LiveDisplayWindow(controller))
using (Window2D circle = new Window2D(100, 10, 40, 40))
using (Window2D rectangle = new Window2D(10, 70, 50, 30))
using (Bitmap bitmap = new Bitmap(12, 12))
{
	// The display buffer is set up and the display enabled before the frame is copied with its
	// live-display flag set to true.
	display.InitializeDisplayBuffer();
	display.EnableDisplay();
	controller.GrabFrames(1, 1000);
	controller.CopyFrame(0, 0, frames, true, 1000);

	display.DrawPoint(5, 5);
	display.DrawLine(10, 10, 60, 10);
	display.DrawCircle(circle);
	display.DrawRectangle(rectangle);
	display.DrawCrosshair(80, 60);
	// Unlike the call above, this crosshair gives its width and height explicitly, 21 and 11.
	display.DrawCrosshair(130, 90, 21, 11);
	display.DrawArrow(20, 40, 60, 60);
	display.DrawBuffer(new Shape(new Point(70, 80), new Point(90, 80), new Point(80, 110)));
	Graphics.FromImage(bitmap).Clear(Color.Orange);
	// The 12 by 12 orange bitmap is drawn with its top left corner at (140,100).
	display.DrawBuffer(140, 100, bitmap);
	Console.WriteLine("Live display \"{0}\" saved to {1}", display.GetDisplayName(), png);
}
