/*
 * Tests how the acquisition reader copies camera frames into a frame buffer and hands them to
 * frame processors, using a driver whose frame n holds x + 2 * y + n at each pixel. Every test
 * gives the reader its controller and buffer before copying, and a processor is attached through
 * the reader's FrameProcessor. The tests also cover the error codes and messages for bad setups,
 * and check that disposal can be repeated and then blocks every later call.
 */
using System;
using Ellalin.Metrology.Analysis.Interop;
using Ellalin.Metrology.FrameGrabbing.Interop;
using Ellalin.Metrology.FrameGrabbing.Interop.Discriminator;
using Xunit;

namespace Ellalin.Metrology.FrameGrabbing.Interop.Tests
{
	public class AcquisitionReaderTests
	{
		/// <summary>
		/// Always reports a zero unmanaged pointer, so the reader's FrameProcessor setter rejects
		/// it.
		/// </summary>
		private class NoProcessor : IFrameProcessor
		{
			public IntPtr UnmanagedFrameProcessor
			{
				get
				{
					return IntPtr.Zero;
				}
			}
		}

		[Fact]
		public void ReaderPutsFramesIntoTheChosenAndTheRingElements()
		{
			using (AcqController controller = Driver.Initialized())
			using (FrameBuffer buffer = new FrameBuffer(3, 120, 160))
			using (AcquisitionReader reader = new AcquisitionReader())
			{
				reader.AcquisitionController = controller;
				reader.FrameBuffer = buffer;
				reader.FrameProcessor = null;
				reader.CopyFrameTimeout = 50;
				Assert.Equal(50, reader.CopyFrameTimeout);

				// Frame n of the camera: x + 2 * y + n; -1 is the element copied last.
				reader.CopyLatestFrame(2);
				reader.CopyLatestFrame(-1);
				Assert.Equal(1, buffer[2, 0, 0]);
				Assert.Equal(0, buffer[0, 0, 0]);

				reader.RingBufferModeEnabled = true;
				Assert.True(reader.RingBufferModeEnabled);
				// In ring mode -1 fills elements 0, 1 and 2 in turn with frames 2, 3 and 4.
				reader.CopyLatestFrame(-1);
				reader.CopyLatestFrame(-1);
				reader.CopyLatestFrame(-1);
				Assert.Equal(new[] { 2, 3, 4 }, new[] { buffer[0, 0, 0], buffer[1, 0, 0], buffer[2, 0, 0] });
				// All three elements still wait to be processed, so a fourth copy has nowhere to
				// go and throws.
				Assert.Throws<AcqSysInteropException>(() => reader.CopyLatestFrame(-1));

				// Freeing one element lets the next copy wrap back to element 0, which gets frame
				// 5.
				reader.RingBufferElementProcessed();
				reader.CopyLatestFrame(-1);
				Assert.Equal(5, buffer[0, 0, 0]);
				Assert.Equal(-1, reader.BailoutFrame);

				reader.RingBufferModeEnabled = false;
				Assert.Equal(1, reader.BailoutFrame);
				Assert.Equal(0, buffer[1, 2, 2]);
			}
		}

		[Fact]
		public void ReaderErrorsReachTheCallerAndDisposedReadersThrow()
		{
			using (AcqController controller = Driver.Initialized())
			using (FrameBuffer buffer = new FrameBuffer(2, 120, 160))
			{
				AcquisitionReader reader = new AcquisitionReader();
				// A reader with no controller fails with InvalidArgument, and the message carries
				// the numeric code.
				AcqSysInteropException noController = Assert.Throws<AcqSysInteropException>(() => reader.CopyLatestFrame(0));
				Assert.Equal("AcquisitionReader->CopyLatestFrame returned error [100105].", noController.Message);
				Assert.Equal(Module1.InvalidArgument, noController.ErrorCode);

				reader.AcquisitionController = controller;
				// With a controller but no buffer the copy still fails with InvalidArgument.
				Assert.Equal(Module1.InvalidArgument, Assert.Throws<AcqSysInteropException>(() => reader.CopyLatestFrame(0)).ErrorCode);
				reader.FrameBuffer = buffer;
				// Index 2 is past the end of a two-element buffer.
				Assert.Equal(Module1.InvalidArgument, Assert.Throws<AcqSysInteropException>(() => reader.CopyLatestFrame(2)).ErrorCode);
				Assert.Equal("Unmanaged frame processor not available", Assert.Throws<AcqSysInteropException>(() => reader.FrameProcessor = new NoProcessor()).Message);

				controller.Free();
				// Once the controller is freed, copies fail with NoFrame instead.
				Assert.Equal(Module1.NoFrame, Assert.Throws<AcqSysInteropException>(() => reader.CopyLatestFrame(0)).ErrorCode);

				// A second Dispose is allowed; after that every member throws
				// ObjectDisposedException.
				reader.Dispose();
				reader.Dispose();
				Assert.True(reader.IsDisposed);
				Assert.Throws<ObjectDisposedException>(() => reader.CopyLatestFrame(0));
				Assert.Throws<ObjectDisposedException>(() => reader.BailoutFrame);
				Assert.Throws<ObjectDisposedException>(() => reader.RingBufferElementProcessed());
			}
		}

		[Fact]
		public void AveragingGivesThePerPixelMeanOfTheFramesSinceTheLastPostProcess()
		{
			using (AcqController controller = Driver.Initialized())
			using (FrameBuffer buffer = new FrameBuffer(1, 120, 160))
			using (DoubleMatrix2D average = new DoubleMatrix2D(120, 160))
			using (AcquisitionReader reader = new AcquisitionReader())
			{
				// This processor is disposed by hand at the end rather than by a using block.
				AveragingFrameProcessor averaging = new AveragingFrameProcessor();
				averaging.FrameBuffer = buffer;
				averaging.AverageMatrix = average;
				reader.AcquisitionController = controller;
				reader.FrameBuffer = buffer;
				reader.FrameProcessor = averaging;

				// Frames 0 to 3, then 4 and 5: the means of x + 2 * y + n.
				for (int i = 0; i < 4; i++)
				{
					reader.CopyLatestFrame(0);
				}

				averaging.PostProcess();
				// Pixel (0, 0) of frames 0 to 3 holds 0, 1, 2 and 3, so the mean is 6 / 4 = 1.5;
				// average is indexed [y, x].
				Assert.Equal(1.5, average[0, 0]);
				Assert.Equal(7 + 2 * 5 + 1.5, average[5, 7]);

				// No frame has been copied since the last PostProcess, so it fails.
				AcqSysInteropException noFrame = Assert.Throws<AcqSysInteropException>(() => averaging.PostProcess());
				Assert.Equal("AveragingFrameProcessor->PostProcess returned error [100104].", noFrame.Message);

				reader.CopyLatestFrame(0);
				reader.CopyLatestFrame(0);
				averaging.PostProcess();
				// Only frames 4 and 5 count now, and their mean offset is 4.5.
				Assert.Equal(7 + 2 * 5 + 4.5, average[5, 7]);

				averaging.Dispose();
				averaging.Dispose();
				Assert.True(averaging.IsDisposed);
				Assert.Throws<ObjectDisposedException>(() => averaging.PostProcess());
				Assert.Throws<ObjectDisposedException>(() => averaging.UnmanagedFrameProcessor);
			}
		}

		[Fact]
		public void DiscriminatorFindsTheFrameOfHighestContrastAtEachPixel()
		{
			using (AcqController controller = Driver.Initialized())
			using (FrameBuffer buffer = new FrameBuffer(2, 120, 160))
			using (AcquisitionReader reader = new AcquisitionReader())
			{
				SimpleDiscriminator discriminator = new SimpleDiscriminator(buffer);
				SimpleDiscriminatorProcessor processor = new SimpleDiscriminatorProcessor(discriminator);
				reader.AcquisitionController = controller;
				reader.FrameBuffer = buffer;
				reader.FrameProcessor = processor;

				// Contrast of x + 2 * y + n at speed s: 3 * s inside, 2 * s in the last column,
				// s in the last row, 0 in the last corner.
				foreach (double speed in new[] { 1.0, 2.0, 4.0, 3.0, 1.0 })
				{
					controller.SetShutterSpeed(speed);
					reader.CopyLatestFrame(-1);
				}

				Assert.Same(buffer, discriminator.InputBuffer);
				// The corner has contrast 0 in every frame, so its peak is recorded as frame 0.
				Assert.Equal(new[] { 2, 2, 2, 0 }, new[] { discriminator.PeakFrameMatrix[10, 20], discriminator.PeakFrameMatrix[10, 159], discriminator.PeakFrameMatrix[119, 20], discriminator.PeakFrameMatrix[119, 159] });
				// At speed 4 the contrasts are 3 * 4 = 12 inside, 8 in the last column and 4 in
				// the last row.
				Assert.Equal(new[] { 12, 8, 4, 0 }, new[] { discriminator.ContrastMatrix[10, 20], discriminator.ContrastMatrix[10, 159], discriminator.ContrastMatrix[119, 20], discriminator.ContrastMatrix[119, 159] });
				Assert.Equal(3, discriminator.DiscBuffer[0, 10, 20]);

				processor.Dispose();
				discriminator.Dispose();
				discriminator.Dispose();
				Assert.True(processor.IsDisposed && discriminator.IsDisposed);
				Assert.Throws<ObjectDisposedException>(() => discriminator.PeakFrameMatrix);
				Assert.Throws<ObjectDisposedException>(() => discriminator.ContrastMatrix);
				Assert.Throws<ObjectDisposedException>(() => discriminator.UnmanagedDiscriminator);
				Assert.Throws<ObjectDisposedException>(() => processor.UnmanagedFrameProcessor);
			}
		}
	}
}
