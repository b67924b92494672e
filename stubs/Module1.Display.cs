// Stand-in for the live display renderer: an in-memory surface of the controller's input size, a
// frame layer under a graphics layer, painted with System.Drawing. When the window closes, the
// surface is saved as PNG to the file that the LIVE_DISPLAY_PNG environment variable names.
// DeleteObject stands for the GDI call that releases the bitmap handles drawn here.
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using Ellalin.Metrology.Analysis.Core;
using Ellalin.Metrology.FrameGrabbing.Core;

public static unsafe partial class Module1
{
	private sealed class DisplayState
	{
		public AcqController* Controller;
		public Bitmap Frame;
		public Bitmap Graphics;
		public bool Enabled;
	}

	private static readonly Color[] RegionColors = { Color.Black, Color.Red, Color.Lime, Color.Blue, Color.Yellow, Color.Cyan, Color.Magenta };
	private static Window2D* noWindow = (Window2D*)AllocateMemory((ulong)sizeof(Window2D));

	private static DisplayState Display(LiveDisplayWindow* window)
	{
		return window == null ? null : (DisplayState)objects[(IntPtr)window];
	}

	/// <summary>
	/// Paints on the graphics layer; does nothing without a display buffer.
	/// </summary>
	private static void Draw(LiveDisplayWindow* window, Action<Graphics> paint)
	{
		DisplayState display = Display(window);

		if (display != null && display.Graphics != null)
		{
			using (Graphics graphics = Graphics.FromImage(display.Graphics))
			{
				paint(graphics);
			}
		}
	}

	private static Rectangle Rect(Window2D* window)
	{
		return new Rectangle(window->X, window->Y, window->Width, window->Height);
	}

	/// <summary>
	/// Shows a frame on every enabled display of the controller, in grey levels up to its maximum.
	/// </summary>
	private static void ShowFrame(ManagerState state, int[] frame)
	{
		int max = Math.Max(1, frame.Max());

		foreach (IntPtr window in state.Displays)
		{
			DisplayState display = (DisplayState)objects[window];

			if (display.Enabled && display.Frame != null)
			{
				for (int i = 0; i < Math.Min(frame.Length, display.Frame.Width * display.Frame.Height); i++)
				{
					int grey = Math.Max(0, frame[i]) * 255 / max;
					display.Frame.SetPixel(i % display.Frame.Width, i / display.Frame.Width, Color.FromArgb(grey, grey, grey));
				}
			}
		}
	}

	public static LiveDisplayWindow* ConstructLiveDisplayWindow(LiveDisplayWindow* memory, AcqController* controller)
	{
		objects[(IntPtr)memory] = new DisplayState { Controller = controller };
		State(controller).Displays.Add((IntPtr)memory);
		return memory;
	}

	/// <summary>
	/// Saves the surface where LIVE_DISPLAY_PNG says, then leaves the controller.
	/// </summary>
	public static void CloseLiveDisplayWindow(LiveDisplayWindow* window)
	{
		DisplayState display = Display(window);
		string file = Environment.GetEnvironmentVariable("LIVE_DISPLAY_PNG");

		if (display.Frame != null && !String.IsNullOrEmpty(file))
		{
			using (Bitmap surface = new Bitmap(display.Frame))
			{
				using (Graphics graphics = Graphics.FromImage(surface))
				{
					graphics.DrawImageUnscaled(display.Graphics, 0, 0);
				}

				surface.Save(file, ImageFormat.Png);
			}
		}

		ReleaseLiveDisplayBuffer(window);
		State(display.Controller).Displays.Remove((IntPtr)window);
	}

	public static char* GetLiveDisplayName(LiveDisplayWindow* window)
	{
		DisplayState display = Display(window);

		if (display == null)
		{
			return null;
		}

		ManagerState state = State(display.Controller);
		return Chars(state.Device.Name + " - " + state.Input.Name);
	}

	/// <summary>
	/// InitializeDisplayBuffer: a clear surface of the controller's input size.
	/// </summary>
	public static void InitializeLiveDisplayBuffer(LiveDisplayWindow* window)
	{
		DisplayState display = Display(window);

		if (display != null)
		{
			ReleaseLiveDisplayBuffer(window);
			ManagerState state = State(display.Controller);
			window->Window.Width = state.Mode.Width;
			window->Window.Height = state.Mode.Height;
			display.Frame = new Bitmap(state.Mode.Width, state.Mode.Height, PixelFormat.Format32bppArgb);
			display.Graphics = new Bitmap(state.Mode.Width, state.Mode.Height, PixelFormat.Format32bppArgb);
		}
	}

	public static void ReleaseLiveDisplayBuffer(LiveDisplayWindow* window)
	{
		DisplayState display = Display(window);

		if (display != null && display.Frame != null)
		{
			display.Frame.Dispose();
			display.Graphics.Dispose();
			display.Frame = display.Graphics = null;
		}
	}

	public static void EnableLiveDisplay(LiveDisplayWindow* window)
	{
		if (window != null)
		{
			Display(window).Enabled = true;
		}
	}

	public static void DisableLiveDisplay(LiveDisplayWindow* window)
	{
		if (window != null)
		{
			Display(window).Enabled = false;
		}
	}

	public static Window2D* GetLiveDisplayWindow(LiveDisplayWindow* window)
	{
		return window == null ? noWindow : &window->Window;
	}

	public static int GetWindowHeight(Window2D* window)
	{
		return window->Height;
	}

	public static int GetWindowWidth(Window2D* window)
	{
		return window->Width;
	}

	public static int GetWindowX(Window2D* window)
	{
		return window->X;
	}

	public static int GetWindowY(Window2D* window)
	{
		return window->Y;
	}

	#region Drawing

	public static void ClearLiveDisplay(LiveDisplayWindow* window)
	{
		Draw(window, g => g.Clear(Color.Transparent));
	}

	public static void ClearLiveDisplay(LiveDisplayWindow* window, Window2D* area)
	{
		Rectangle rect = Rect(area);
		Draw(window, g =>
		{
			g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
			g.FillRectangle(Brushes.Transparent, rect);
		});
	}

	/// <summary>
	/// DrawPoint: one white pixel.
	/// </summary>
	public static void DrawLiveDisplayPoint(LiveDisplayWindow* window, int x, int y)
	{
		Draw(window, g => g.FillRectangle(Brushes.White, x, y, 1, 1));
	}

	/// <summary>
	/// DrawLine.
	/// </summary>
	public static void DrawLiveDisplayLine(LiveDisplayWindow* window, int x1, int y1, int x2, int y2)
	{
		Draw(window, g => g.DrawLine(Pens.Lime, x1, y1, x2, y2));
	}

	/// <summary>
	/// DrawCircle: the ellipse within the window.
	/// </summary>
	public static void DrawLiveDisplayCircle(LiveDisplayWindow* window, Window2D* area)
	{
		Rectangle rect = Rect(area);
		Draw(window, g => g.DrawEllipse(Pens.Lime, rect.X, rect.Y, rect.Width - 1, rect.Height - 1));
	}

	/// <summary>
	/// DrawRectangle: the window's outline.
	/// </summary>
	public static void DrawLiveDisplayRectangle(LiveDisplayWindow* window, Window2D* area)
	{
		Rectangle rect = Rect(area);
		Draw(window, g => g.DrawRectangle(Pens.Lime, rect.X, rect.Y, rect.Width - 1, rect.Height - 1));
	}

	/// <summary>
	/// A red horizontal and a blue vertical line through (x, y).
	/// </summary>
	public static void DrawLiveDisplayCrosshair(LiveDisplayWindow* window, int x, int y, int width, int height)
	{
		Draw(window, g =>
		{
			g.DrawLine(Pens.Red, x - width / 2, y, x + width / 2, y);
			g.DrawLine(Pens.Blue, x, y - height / 2, x, y + height / 2);
		});
	}

	public static void DrawLiveDisplayCrosshair(LiveDisplayWindow* window, int x, int y)
	{
		DrawLiveDisplayCrosshair(window, x, y, 15, 15);
	}

	/// <summary>
	/// DrawArrow: a line with a head of two 6-pixel strokes at the second point.
	/// </summary>
	public static void DrawLiveDisplayArrow(LiveDisplayWindow* window, int x1, int y1, int x2, int y2)
	{
		double angle = Math.Atan2(y1 - y2, x1 - x2);
		Draw(window, g =>
		{
			g.DrawLine(Pens.Lime, x1, y1, x2, y2);

			foreach (double side in new[] { -0.5, 0.5 })
			{
				g.DrawLine(Pens.Lime, x2, y2, x2 + (float)(6 * Math.Cos(angle + side)), y2 + (float)(6 * Math.Sin(angle + side)));
			}
		});
	}

	/// <summary>
	/// Paints each region id of the mask in its colour at the mask's place; NoData stays clear.
	/// </summary>
	public static void DrawLiveDisplayBuffer(LiveDisplayWindow* window, RegionIdMatrix2D* mask)
	{
		DisplayState display = Display(window);

		if (display == null || display.Graphics == null)
		{
			return;
		}

		for (int row = 0; row < mask->Window.Height; row++)
		{
			for (int column = 0; column < mask->Window.Width; column++)
			{
				int id = mask->Data[row * mask->Window.Width + column];
				int x = mask->Window.X + column;
				int y = mask->Window.Y + row;

				if (id != mask->NoData && x >= 0 && y >= 0 && x < display.Graphics.Width && y < display.Graphics.Height)
				{
					display.Graphics.SetPixel(x, y, RegionColors[Math.Abs(id) % RegionColors.Length]);
				}
			}
		}
	}

	/// <summary>
	/// Paints the bitmap behind a GDI handle with its top left corner at (x, y).
	/// </summary>
	public static void DrawLiveDisplayBuffer(LiveDisplayWindow* window, int x, int y, HBITMAP__* bitmap)
	{
		IntPtr handle = (IntPtr)bitmap;
		Draw(window, g =>
		{
			using (Bitmap image = Image.FromHbitmap(handle))
			{
				g.DrawImageUnscaled(image, x, y);
			}
		});
	}

	/// <summary>
	/// The GDI call that releases a bitmap handle made by Bitmap.GetHbitmap; nonzero on success.
	/// With libgdiplus such a handle is a copy of the image, released with GdipDisposeImage.
	/// </summary>
	public static int DeleteObject(void* handle)
	{
		return GdipDisposeImage((IntPtr)handle) == 0 ? 1 : 0;
	}

	[DllImport("libgdiplus.so.0")]
	private static extern int GdipDisposeImage(IntPtr image);

	#endregion
}
