// Stand-in for the native core's controller calls over a simulated camera. Frame n of the camera
// has, at pixel (x, y), round(ShutterSpeed * DataScale * (x + 2 * y + n)); n counts every frame
// the controller takes, from 0.
using System;
using System.Collections.Generic;
using Ellalin.Metrology.Analysis.Core;
using Ellalin.Metrology.FrameGrabbing.Core;

public static unsafe partial class Module1
{
	#region Frames

	/// <summary>
	/// Takes the camera's next frame, of the selected mode's size.
	/// </summary>
	private static int[] NextFrame(ManagerState state)
	{
		int width = state.Mode.Width;
		int[] frame = new int[width * state.Mode.Height];
		double factor = Figure(state, "ShutterSpeed") * Figure(state, "DataScale");
		int number = state.FrameNumber++;

		for (int i = 0; i < frame.Length; i++)
		{
			frame[i] = (int)Math.Round(factor * (i % width + 2 * (i / width) + number));
		}

		return frame;
	}

	/// <summary>
	/// Copies a frame into an element of a frame buffer of its size; returns the driver code.
	/// </summary>
	private static int CopyInto(FrameBuffer* buffer, int element, int[] frame)
	{
		int size = buffer->Height * buffer->Width;

		if (element < 0 || element >= buffer->Count || size != frame.Length)
		{
			return InvalidArgument;
		}

		frame.CopyTo(new Span<int>(buffer->Data + element * size, size));
		return 0;
	}

	#endregion

	#region Capture

	public static void SetAcqControllerLive(AcqController* controller, bool live)
	{
		Call(&controller->Manager);
	}

	public static void SetAcqControllerTrigger(AcqController* controller, int trigger)
	{
		Call(&controller->Manager);
	}

	/// <summary>
	/// Grabs frames; they replace the frames grabbed before.
	/// </summary>
	public static void GrabAcqControllerFrames(AcqController* controller, int frames, int wait)
	{
		if (Call(&controller->Manager))
		{
			ManagerState state = State(controller);
			state.Grabbed.Clear();

			for (int i = 0; i < frames; i++)
			{
				state.Grabbed.Add(NextFrame(state));
			}
		}
	}

	private static int[] Grabbed(AcqController* controller, int grabFrame)
	{
		List<int[]> grabbed = State(controller).Grabbed;
		int[] frame = grabFrame >= 0 && grabFrame < grabbed.Count ? grabbed[grabFrame] : null;

		if (frame == null)
		{
			controller->Manager.LastError = NoFrame;
		}

		return frame;
	}

	/// <summary>
	/// Copies grabbed frame grabFrame into an element of the buffer, and shows it on the enabled
	/// live displays when asked.
	/// </summary>
	public static void CopyAcqControllerFrame(AcqController* controller, int grabFrame, int frameBufferIndex,
		FrameBuffer* frameBuffer, bool liveDisplay, int timeout)
	{
		int[] frame = Call(&controller->Manager) ? Grabbed(controller, grabFrame) : null;

		if (frame != null)
		{
			controller->Manager.LastError = CopyInto(frameBuffer, frameBufferIndex, frame);

			if (liveDisplay)
			{
				ShowFrame(State(controller), frame);
			}
		}
	}

	/// <summary>
	/// Drops grabbed frame grabFrame unread.
	/// </summary>
	public static void SkipAcqControllerFrame(AcqController* controller, int grabFrame, int timeout)
	{
		if (Call(&controller->Manager) && Grabbed(controller, grabFrame) != null)
		{
			State(controller).Grabbed[grabFrame] = null;
		}
	}

	#endregion

	#region Camera figures

	private static double Figure(ManagerState state, string name)
	{
		return state.Figures.GetValueOrDefault(name);
	}

	public static double GetAcqControllerDataRate(AcqController* controller)
	{
		return Figure(State(controller), "DataRate");
	}

	public static double GetAcqControllerHorizontalPeriod(AcqController* controller)
	{
		return Figure(State(controller), "HorizontalPeriod");
	}

	public static double GetAcqControllerVerticalPeriod(AcqController* controller)
	{
		return Figure(State(controller), "VerticalPeriod");
	}

	public static ushort GetAcqControllerMaxInputWidth(AcqController* controller)
	{
		return (ushort)Figure(State(controller), "MaxInputWidth");
	}

	public static ushort GetAcqControllerMaxInputHeight(AcqController* controller)
	{
		return (ushort)Figure(State(controller), "MaxInputHeight");
	}

	public static ushort GetAcqControllerInputWidth(AcqController* controller)
	{
		return (ushort)State(controller).Mode.Width;
	}

	public static ushort GetAcqControllerInputHeight(AcqController* controller)
	{
		return (ushort)State(controller).Mode.Height;
	}

	public static byte GetAcqControllerDataScale(AcqController* controller)
	{
		return (byte)Figure(State(controller), "DataScale");
	}

	public static byte GetAcqControllerDataScaleX(AcqController* controller)
	{
		return (byte)Figure(State(controller), "DataScaleX");
	}

	public static byte GetAcqControllerDataScaleY(AcqController* controller)
	{
		return (byte)Figure(State(controller), "DataScaleY");
	}

	public static byte GetAcqControllerDataSize(AcqController* controller)
	{
		return (byte)Figure(State(controller), "DataSize");
	}

	public static byte GetAcqControllerDataResolution(AcqController* controller)
	{
		return (byte)Figure(State(controller), "DataResolution");
	}

	public static int GetAcqControllerPitchMultiplier(AcqController* controller)
	{
		return (int)Figure(State(controller), "PitchMultiplier");
	}

	public static double GetAcqControllerPixelSize(AcqController* controller)
	{
		return Figure(State(controller), "PixelSize");
	}

	public static double GetAcqControllerShutterSpeed(AcqController* controller)
	{
		return Figure(State(controller), "ShutterSpeed");
	}

	public static void SetAcqControllerDataScale(AcqController* controller, byte scale)
	{
		State(controller).Figures["DataScale"] = scale;
	}

	public static void SetAcqControllerDataScaleX(AcqController* controller, byte scale)
	{
		State(controller).Figures["DataScaleX"] = scale;
	}

	public static void SetAcqControllerDataScaleY(AcqController* controller, byte scale)
	{
		State(controller).Figures["DataScaleY"] = scale;
	}

	public static void SetAcqControllerShutterSpeed(AcqController* controller, double speed)
	{
		if (Call(&controller->Manager))
		{
			State(controller).Figures["ShutterSpeed"] = speed;
		}
	}

	#endregion
}
