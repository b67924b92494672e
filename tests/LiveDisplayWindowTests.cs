/*
 * Tests the live display window by pointing the LIVE_DISPLAY_PNG variable at a temporary file. The
 * window saves its surface to that file, and the tests then check chosen pixels for the frame's
 * grey levels or a drawing's colour. Grey gives the expected grey level of a driver frame, and
 * Saved wraps each drawing in a controller and a display. A window made without a controller must
 * take every call without drawing or failing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Ellalin.Metrology.Analysis.Interop;
using Ellalin.Metrology.Analysis.Interop.Regions;
using Ellalin.Metrology.FrameGrabbing.Interop;
using Xunit;

namespace Ellalin.Metrology.FrameGrabbing.Interop.Tests
{
	public class LiveDisplayWindowTests
	{
		/// <summary>
		/// Runs the drawing on a display of an initialized controller, closes it and reads the
		/// surface the display saved.
		/// </summary>
		private static Bitmap Saved(Action<AcqController, LiveDisplayWindow> draw)
		{
			// Each call gets its own temporary directory, so one test's image never overwrites
			// another's.
			string png = Path.Combine(Directory.CreateTempSubdirectory().FullName, "display.png");
			Environment.SetEnvironmentVariable("LIVE_DISPLAY_PNG", png);

			// The PNG is read only after the display and controller are disposed.
			using (AcqController controller = Driver.Initialized())
			{
				LiveDisplayWindow display = new LiveDisplayWindow(controller);
				draw(controller, display);
				display.Dispose();
				display.Dispose();
			}

			// Clearing the variable stops later displays from saving.
			Environment.SetEnvironmentVariable("LIVE_DISPLAY_PNG", null);
			return new Bitmap(png);
		}

		private static int Grey(int x, int y, int frame)
		{
			// Frame n at (x, y) is x + 2 * y + n, shown in grey levels up to the frame's maximum.
			return (x + 2 * y + frame) * 255 / (159 + 2 * 119 + frame);
		}

		[Fact]
		public void DisplayShowsTheFrameAndEachDrawing()
		{
			using (FrameBuffer frames = new FrameBuffer(1, 120, 160))
			using (RegionIdMatrix2D mask = new RegionIdMatrix2D(1, 3, 3, 150))
			using (Bitmap orange = new Bitmap(12, 12))
			using (Bitmap clear = new Bitmap(1000, 1000))
			using (Bitmap saved = Saved((controller, display) =>
			{
				Assert.Equal("Grabber0 - Camera0", display.GetDisplayName());
				display.InitializeDisplayBuffer();
				// The display shows frame 0, copied while it was enabled, but not frame 1, which
				// is copied after it is disabled.
				display.EnableDisplay();
				controller.GrabFrames(2, 100);
				controller.CopyFrame(0, 0, frames, true, 100);
				display.DisableDisplay();
				controller.CopyFrame(1, 0, frames, true, 100);

				// Clear removes this line, so (30, 119) shows the frame again.
				display.DrawLine(0, 119, 159, 119);
				display.Clear();
				display.DrawPoint(20, 5);
				display.DrawLine(10, 20, 60, 20);
				display.DrawCircle(new Window2D(100, 10, 40, 40));
				display.DrawRectangle(new Window2D(10, 70, 50, 30));
				display.DrawCrosshair(80, 60);
				// The 21 by 11 crosshair spans x 120 to 140 and y 85 to 95, so (119, 90) stays
				// frame grey.
				display.DrawCrosshair(130, 90, 21, 11);
				display.DrawArrow(20, 40, 60, 40);
				// NoData cells leave the frame visible; regions 1 and 2 draw red at (150, 3) and
				// lime at (152, 3).
				mask.SetAll(mask.NoData);
				mask[0, 0] = 1;
				mask[0, 2] = 2;
				display.DrawBuffer(mask);
				// Each call hands the display a 4 MB bitmap handle, which must be released.
				display.DrawBuffer(clear);
				// A 1000 by 1000 ARGB bitmap is 4,000,000 bytes, so 100 unreleased draws would add
				// about 400 MB, far past the 100 MB bound.
				long before = Process.GetCurrentProcess().WorkingSet64;
				for (int i = 0; i < 100; i++)
				{
					display.DrawBuffer(clear);
				}
				Assert.True(Process.GetCurrentProcess().WorkingSet64 - before < 100L << 20);
				Graphics.FromImage(orange).Clear(Color.Orange);
				display.DrawBuffer(140, 100, orange);
				// Without a position the bitmap is drawn from the top-left corner, so (5, 8) is
				// orange.
				display.DrawBuffer(orange);
				display.DrawLine(0, 115, 159, 115);
				// This clears only x 0 to 79 of the line at y 115, so (120, 115) stays lime.
				display.Clear(new Window2D(0, 110, 80, 10));
			}))
			{
				Assert.Equal(new Size(160, 120), saved.Size);
				Func<int, int, Color> frame = (x, y) => Color.FromArgb(Grey(x, y, 0), Grey(x, y, 0), Grey(x, y, 0));
				(int X, int Y, Color Color)[] expected =
				{
					(150, 30, frame(150, 30)), (30, 119, frame(30, 119)), (20, 5, Color.White), (30, 20, Color.Lime),
					(100, 30, Color.Lime), (120, 30, frame(120, 30)), (10, 80, Color.Lime), (30, 85, frame(30, 85)),
					(74, 60, Color.Red), (80, 54, Color.Blue), (120, 90, Color.Red), (130, 85, Color.Blue), (119, 90, frame(119, 90)),
					(40, 40, Color.Lime), (56, 38, Color.Lime), (56, 42, Color.Lime), (150, 3, Color.Red), (151, 3, frame(151, 3)),
					(152, 3, Color.Lime), (145, 105, Color.Orange), (5, 8, Color.Orange), (40, 115, frame(40, 115)), (120, 115, Color.Lime),
				};

				foreach ((int x, int y, Color color) in expected)
				{
					Assert.True(color.ToArgb() == saved.GetPixel(x, y).ToArgb(), String.Format("({0}, {1}) is {2}, not {3}", x, y, saved.GetPixel(x, y), color));
				}
			}
		}

		[Fact]
		public void ShapeOutlineIsDrawnAndAWindowWithoutDisplayDrawsNothing()
		{
			Shape triangle = new Shape(new Point(20, 20), new Point(60, 20), new Point(20, 60));

			using (Bitmap saved = Saved((controller, display) =>
			{
				display.InitializeDisplayBuffer();
				display.DrawBuffer(triangle);
			}))
			{
				Assert.Equal(Color.Black.ToArgb(), saved.GetPixel(40, 20).ToArgb());
				Assert.Equal(Color.Black.ToArgb(), saved.GetPixel(20, 40).ToArgb());
				Assert.Equal(Color.Black.ToArgb(), saved.GetPixel(40, 40).ToArgb());
				// No frame was shown, so the triangle's inside and outside stay fully transparent.
				Assert.Equal(0, saved.GetPixel(30, 30).A);
				Assert.Equal(0, saved.GetPixel(70, 70).A);
			}

			// A window made without a controller has an empty name, and its calls must not throw.
			using (LiveDisplayWindow none = new LiveDisplayWindow())
			{
				Assert.Equal(String.Empty, none.GetDisplayName());
				none.InitializeDisplayBuffer();
				none.EnableDisplay();
				none.DrawLine(0, 0, 10, 10);
				none.DrawBuffer(triangle);
				none.Clear();
				none.ReleaseDisplayBuffer();
			}
		}
	}
}
