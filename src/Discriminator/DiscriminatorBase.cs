using System;
using System.Linq;
using Ellalin.Metrology.FrameGrabbing.Core;
using Ellalin.Metrology.Analysis.Interop;
using Ellalin.Metrology.Common;

namespace Ellalin.Metrology.FrameGrabbing.Interop.Discriminator
{
    /// <summary>
    /// Base class for managed wrappers around native discriminator classes.
    /// </summary>
    public partial class DiscriminatorBase : 
        ConfigurableMbrObject,
        IDiscriminator, IDisposable
    {
        /// <summary>
        /// Internal instance of a discriminator class. 
        /// </summary>
        private unsafe Core.Discriminator.DiscriminatorBase* discriminator;
        /// <summary>
        /// The buffer containing the taken frames.
        /// </summary>
        private FrameBuffer inputBuffer;
        /// <summary>
        ///  The buffer containing the discriminated frames.
        /// </summary>
        private FrameBuffer discBuffer;
        /// <summary>
        /// The matrix contains contrast values for each frame aquired.
        /// </summary>
        private IntMatrix2D contrastMatrix;
        /// <summary>
        /// Contains the frame number of the relative peak contrast.
        /// </summary>
        private IntMatrix2D peakFrameMatrix;
        /// <summary>
        /// Flag. Indicates that this object has been disposed.
        /// </summary>
        bool isDisposed;

        /// <summary>
        /// Protected constructor that enforces mandatory pointer
        /// to an allocated instance of a derived type.
        /// </summary>
        /// <param name="discriminator"></param>
        protected unsafe DiscriminatorBase(Core.Discriminator.DiscriminatorBase* discriminator)
        {
            // Ownership passes to this wrapper, which releases it through ReleaseNative on dispose
            // or finalization.
            this.discriminator = discriminator;
            inputBuffer = null;
            discBuffer = null;
            contrastMatrix = null;
            peakFrameMatrix = null;
        }

        #region IDisposable Implementation

        /// <summary>
        /// Disposes of any native resources.
        /// </summary>
        private void DisposeNative()
        {
            this.ReleaseNative();
        }

        #endregion

        #region IConfigurable Members

        /// <summary>
        /// Checks if a this wrapper has been disposed of or not. Throws an exception in case it has.
        /// </summary>
        protected virtual void CheckDisposed()
        {
            if (this.isDisposed) { throw new ObjectDisposedException(this.GetType().FullName); }
        }
        #endregion

        #region IDiscriminator Members

        /// <summary>
        /// Indicates that this wrapper object has been disposed.
        /// </summary>
        public bool IsDisposed
        {
            get
            {
                return this.isDisposed;
            }
        }


        /// <summary>
        /// Gets the internal discriminator.
        /// </summary>
        /// <value>
        /// The internal discriminator.
        /// </value>
        public unsafe Core.Discriminator.DiscriminatorBase* GetInternalObject()
        {
            // No disposed check here, unlike the other members, so this may return a pointer that
            // has been released.
            return this.discriminator;
        }


        /// <summary>
        /// The source buffer, either a camera buffer, scratch buffer or a ring buffer.
        /// </summary>
        public virtual FrameBuffer InputBuffer
        {
            get
            {
                CheckDisposed();
                return inputBuffer;
            }
        }

        /// <summary>
        /// The destination buffer.
        /// </summary>
        public virtual FrameBuffer DiscBuffer
        {
            get
            {
                CheckDisposed();
                return discBuffer;
            }
        }



        /// <summary>
        /// The frame number with the best focus found at each pixel.
        /// </summary>
        public virtual IntMatrix2D PeakFrameMatrix
        {
            get
            {
                CheckDisposed();
                return peakFrameMatrix;
            }
        }


        /// <summary>
        /// The contrast values for each frame acquired.
        /// </summary>
        public virtual IntMatrix2D ContrastMatrix
        {
            get
            {
                CheckDisposed();
                return contrastMatrix;
            }
        }


        /// <summary>
        /// Gets the pointer to the unmanaged discriminator object.
        /// </summary>
        public virtual unsafe IntPtr UnmanagedDiscriminator
        {
            get
            {
                CheckDisposed();
                // Exposes the same native pointer as GetInternalObject, but throws once the
                // wrapper is disposed.
                return (IntPtr)discriminator;
            }
        }
       
        #endregion

        #region IDisposble Members
        /// <summary>
        /// Dispose code. When called disposing == true explicitly disposes all managed and unmanaged
        /// resources. When called from the finalizer (disposing = false) only disposes unmanaged 
        /// resources.
        /// </summary>
        /// <param name="disposing"></param>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Explicit disposal called.
                this.DisposeNative();
            }
            else
            {
                // Called from finalizer
                this.ReleaseNative();
            }
        }



        /// <summary>
        /// IDisposable.Dispose public memeber function. Explicitly disposes all managed and unmanaged 
        /// resources.
        /// </summary>
        public sealed override void Dispose()
        {
            // Sealed so subclasses extend cleanup by overriding Dispose(bool), not this entry
            // point.
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }
        #endregion
    }
}
