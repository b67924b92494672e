using System;

namespace Ellalin.Metrology.FrameGrabbing.Interop.Discriminator
{
    public partial class SimpleDiscriminatorProcessor
    {
        /// <summary>
        /// Creates the native processor, which hands each frame to the discriminator.
        /// </summary>
        /// <param name="discriminator">The discriminator the frames go to.</param>
        public unsafe SimpleDiscriminatorProcessor(IDiscriminator discriminator)
        {
            IntPtr unmanagedDiscriminator = discriminator.UnmanagedDiscriminator;
            this.processor = Module1.CreateSimpleDiscriminatorProcessor((Core.Discriminator.DiscriminatorBase*)unmanagedDiscriminator.ToPointer());
        }

        /// <summary>
        /// Deletes the native processor once and marks this wrapper disposed.
        /// </summary>
        private unsafe void ReleaseNative()
        {
            if (!this.isDisposed)
            {
                Module1.delete(this.processor);
                this.processor = null;
                this.isDisposed = true;
            }
        }
    }
}
