using System;
using Ellalin.Metrology.Analysis.Interop;

namespace Ellalin.Metrology.FrameGrabbing.Interop.Discriminator
{
    /// <summary>
    /// Discriminates by contrast: a pixel's contrast is |right neighbour - pixel| +
    /// |lower neighbour - pixel|, a missing neighbour adding 0.
    /// </summary>
    public class SimpleDiscriminator : DiscriminatorBase
    {
        /// <summary>
        /// Creates the native discriminator over the buffer whose frames it discriminates.
        /// </summary>
        /// <param name="frameBuffer">The buffer the frames arrive in.</param>
        public unsafe SimpleDiscriminator(FrameBuffer frameBuffer) :
            base(Module1.CreateSimpleDiscriminator())
        {
            this.InitializeBuffers(frameBuffer);
        }
    }
}
