// Stand-in for the native core's acquisition reader and frame processors (averaging, and the
// simple discriminator with its processor).
using System;
using System.Collections.Generic;
using Ellalin.Metrology.Analysis.Core;
using Ellalin.Metrology.FrameGrabbing.Core;
using Ellalin.Metrology.FrameGrabbing.Core.Discriminator;

public static unsafe partial class Module1
{
	#region State

	/// <summary>
	/// A frame processor: handed the element of the buffer the reader has just filled.
	/// </summary>
	private abstract class ProcessorState
	{
		public abstract int Process(int element);
	}

	private sealed class ReaderState
	{
		public AcqController* Controller;
		public FrameBuffer* Buffer;
		public IFrameProcessor* Processor;
		public int Timeout = 1000;
		public bool Ring;
		public bool RingUsed;
		public int Current;
		public int Next;
		public Queue<int> Waiting = new Queue<int>();
		public int Bailout = -1;
	}

	/// <summary>
	/// Sums the frames into the output until PostProcess turns the sums into means.
	/// </summary>
	private sealed class AveragingState : ProcessorState
	{
		public FrameBuffer* Buffer;
		public double* Output;
		public int Frames;

		public override int Process(int element)
		{
			if (this.Buffer == null || this.Output == null || element >= this.Buffer->Count)
			{
				return InvalidArgument;
			}

			int size = this.Buffer->Height * this.Buffer->Width;
			int* pixels = this.Buffer->Data + element * size;

			for (int i = 0; i < size; i++)
			{
				this.Output[i] = (this.Frames == 0 ? 0 : this.Output[i]) + pixels[i];
			}

			this.Frames++;
			return 0;
		}
	}

	/// <summary>
	/// Contrast of a pixel: |right - pixel| + |lower - pixel|, a missing neighbour adding 0. Keeps
	/// the highest contrast per pixel and the number of the frame where it was seen.
	/// </summary>
	private sealed class DiscriminatorState : ProcessorState
	{
		public FrameBuffer* Input;
		public FrameBuffer* Disc;
		public RegionIdMatrix2D* Contrast;
		public RegionIdMatrix2D* Peak;
		public int Frames;

		public override int Process(int element)
		{
			if (this.Input == null || element >= this.Input->Count)
			{
				return InvalidArgument;
			}

			int width = this.Input->Width;
			int height = this.Input->Height;
			int* pixels = this.Input->Data + element * width * height;

			for (int i = 0; i < width * height; i++)
			{
				int contrast = (i % width + 1 < width ? Math.Abs(pixels[i + 1] - pixels[i]) : 0) +
					(i / width + 1 < height ? Math.Abs(pixels[i + width] - pixels[i]) : 0);
				this.Disc->Data[i] = contrast;

				if (this.Frames == 0 || contrast > this.Contrast->Data[i])
				{
					this.Contrast->Data[i] = contrast;
					this.Peak->Data[i] = this.Frames;
				}
			}

			this.Frames++;
			return 0;
		}
	}

	private static ReaderState Reader(AcquisitionReader* reader)
	{
		reader->Status.Code = 0;
		return (ReaderState)objects[(IntPtr)reader];
	}

	#endregion

	#region Reader

	public static AcquisitionReader* ConstructReader(AcquisitionReader* memory)
	{
		objects[(IntPtr)memory] = new ReaderState();
		return memory;
	}

	public static AcqStatus* GetReaderStatus(AcquisitionReader* reader)
	{
		return &reader->Status;
	}

	public static bool IsAcqStatusError(AcqStatus* status)
	{
		return status->Code != 0;
	}

	public static int GetAcqStatusCode(AcqStatus* status)
	{
		return status->Code;
	}

	public static void AttachReaderController(AcquisitionReader* reader, AcqController* controller)
	{
		Reader(reader).Controller = controller;
	}

	public static void SetReaderFrameBuffer(AcquisitionReader* reader, FrameBuffer* buffer)
	{
		Reader(reader).Buffer = buffer;
	}

	public static void SetReaderFrameProcessor(AcquisitionReader* reader, IFrameProcessor* processor)
	{
		Reader(reader).Processor = processor;
	}

	public static int GetReaderCopyFrameTimeout(AcquisitionReader* reader)
	{
		return Reader(reader).Timeout;
	}

	public static void SetReaderCopyFrameTimeout(AcquisitionReader* reader, int timeout)
	{
		Reader(reader).Timeout = timeout;
	}

	public static int GetReaderBailoutFrame(AcquisitionReader* reader)
	{
		return Reader(reader).Bailout;
	}

	public static bool IsReaderRingBufferModeEnabled(AcquisitionReader* reader)
	{
		return Reader(reader).Ring;
	}

	/// <summary>
	/// Switching ring mode on starts a new ring; switching it off after use puts a bailout frame
	/// (all 0) into the next element.
	/// </summary>
	public static void SetReaderRingBufferModeEnabled(AcquisitionReader* reader, bool active)
	{
		ReaderState state = Reader(reader);

		if (active && !state.Ring)
		{
			state.RingUsed = false;
			state.Next = 0;
			state.Waiting.Clear();
			state.Bailout = -1;
		}
		else if (!active && state.RingUsed)
		{
			state.RingUsed = false;
			state.Bailout = state.Next;
			int size = state.Buffer->Height * state.Buffer->Width;
			new Span<int>(state.Buffer->Data + state.Next * size, size).Clear();
		}

		state.Ring = active;
	}

	/// <summary>
	/// Frees the oldest ring element waiting to be processed.
	/// </summary>
	public static void ReaderRingBufferElementProcessed(AcquisitionReader* reader)
	{
		ReaderState state = Reader(reader);

		if (state.Waiting.Count > 0)
		{
			state.Waiting.Dequeue();
		}
	}

	/// <summary>
	/// CopyLatestFrame: takes a new frame from the controller into an element of the buffer (-1:
	/// the current one, or in ring mode the next one) and hands it to the frame processor.
	/// </summary>
	public static void CopyReaderLatestFrame(AcquisitionReader* reader, int bufferIndex)
	{
		ReaderState state = Reader(reader);
		reader->Status.Code = CopyLatest(state, bufferIndex);
	}

	private static int CopyLatest(ReaderState state, int index)
	{
		if (state.Controller == null || state.Buffer == null)
		{
			return InvalidArgument;
		}

		ManagerState controller = State(state.Controller);

		if (!controller.Loaded)
		{
			// No frame comes within the timeout.
			return NoFrame;
		}

		bool ring = state.Ring && index == -1;

		if (ring && state.Waiting.Count == state.Buffer->Count)
		{
			return InvalidArgument;
		}

		index = ring ? state.Next : (index == -1 ? state.Current : index);
		int code = CopyInto(state.Buffer, index, NextFrame(controller));

		if (code != 0)
		{
			return code;
		}

		state.Current = index;

		if (ring)
		{
			state.Waiting.Enqueue(index);
			state.Next = (index + 1) % state.Buffer->Count;
			state.RingUsed = true;
		}

		return state.Processor == null ? 0 : ((ProcessorState)objects[(IntPtr)state.Processor]).Process(index);
	}

	#endregion

	#region Averaging

	public static AveragingFrameProcessor* CreateAveragingFrameProcessor()
	{
		return Create<AveragingFrameProcessor>(new AveragingState());
	}

	private static AveragingState Averaging(AveragingFrameProcessor* processor)
	{
		processor->Base.Status.Code = 0;
		return (AveragingState)objects[(IntPtr)processor];
	}

	public static AcqStatus* GetAveragingProcessorStatus(AveragingFrameProcessor* processor)
	{
		return &processor->Base.Status;
	}

	/// <summary>
	/// FrameBuffer setter: keeps the buffer the processor reads its frames from; sums nothing.
	/// </summary>
	public static void SetAveragingFrameBuffer(AveragingFrameProcessor* processor, FrameBuffer* buffer)
	{
		Averaging(processor).Buffer = buffer;
	}

	public static void SetAveragingOutput(AveragingFrameProcessor* processor, double* output)
	{
		Averaging(processor).Output = output;
	}

	public static double* GetDoubleWindowData(DoubleWindow2D* window)
	{
		return window->Data;
	}

	/// <summary>
	/// PostProcess: turns the sums into the means of the frames summed since the last call.
	/// </summary>
	public static void PostProcessAveraging(AveragingFrameProcessor* processor)
	{
		AveragingState state = Averaging(processor);

		if (state.Frames == 0)
		{
			processor->Base.Status.Code = NoFrame;
			return;
		}

		int size = state.Buffer->Height * state.Buffer->Width;

		for (int i = 0; i < size; i++)
		{
			state.Output[i] /= state.Frames;
		}

		state.Frames = 0;
	}

	#endregion

	#region Discrimination

	public static DiscriminatorBase* CreateSimpleDiscriminator()
	{
		return Create<DiscriminatorBase>(new DiscriminatorState());
	}

	public static void SetDiscriminatorBuffers(DiscriminatorBase* discriminator, FrameBuffer* input, FrameBuffer* disc,
		RegionIdMatrix2D* contrast, RegionIdMatrix2D* peak)
	{
		DiscriminatorState state = (DiscriminatorState)objects[(IntPtr)discriminator];
		state.Input = input;
		state.Disc = disc;
		state.Contrast = contrast;
		state.Peak = peak;
	}

	/// <summary>
	/// A processor that hands each frame to the discriminator.
	/// </summary>
	public static SimpleDiscriminatorProcessor* CreateSimpleDiscriminatorProcessor(DiscriminatorBase* discriminator)
	{
		return Create<SimpleDiscriminatorProcessor>(objects[(IntPtr)discriminator]);
	}

	#endregion
}
