using System;
using Ellalin.Metrology.Analysis.Interop;

namespace Ellalin.Metrology.FrameGrabbing.Interop.Discriminator
{
    public partial class DiscriminatorBase
    {
        /// <summary>
        /// Discriminates the frames of the input buffer: creates the buffer and matrices of the
        /// frame's size that the native discriminator writes.
        /// </summary>
        /// <param name="inputBuffer">The buffer the frames arrive in.</param>
        protected unsafe void InitializeBuffers(FrameBuffer inputBuffer)
        {
            this.inputBuffer = inputBuffer;
            this.discBuffer = new FrameBuffer(1, inputBuffer.Height, inputBuffer.Width);
            this.contrastMatrix = new IntMatrix2D(inputBuffer.Height, inputBuffer.Width);
            this.peakFrameMatrix = new IntMatrix2D(inputBuffer.Height, inputBuffer.Width);

            Module1.SetDiscriminatorBuffers(this.discriminator,
                (Ellalin.Metrology.Analysis.Core.FrameBuffer*)inputBuffer.InternalFrameBuffer,
                (Ellalin.Metrology.Analysis.Core.FrameBuffer*)this.discBuffer.InternalFrameBuffer,
                (Ellalin.Metrology.Analysis.Core.RegionIdMatrix2D*)this.contrastMatrix.GetInternalMat(),
                (Ellalin.Metrology.Analysis.Core.RegionIdMatrix2D*)this.peakFrameMatrix.GetInternalMat());
        }

        /// <summary>
        /// Deletes the native discriminator and the buffers it wrote once, and marks this wrapper
        /// disposed.
        /// </summary>
        private unsafe void ReleaseNative()
        {
            if (!this.isDisposed)
            {
                Module1.delete(this.discriminator);
                this.discriminator = null;

                if (this.discBuffer != null)
                {
                    this.discBuffer.Dispose();
                    this.contrastMatrix.Dispose();
                    this.peakFrameMatrix.Dispose();
                }

                this.isDisposed = true;
            }
        }
    }
}
