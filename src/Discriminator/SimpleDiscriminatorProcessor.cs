using System;
using System.Linq;
using Ellalin.Metrology.FrameGrabbing.Core;
using Ellalin.Metrology.Analysis.Interop;
using Ellalin.Metrology.Analysis.Core;

namespace Ellalin.Metrology.FrameGrabbing.Interop.Discriminator
{
    /// <summary>
    ///  Class to load a ring-buffer wrapped with a discriminator.
    /// </summary>
    public partial class SimpleDiscriminatorProcessor :
        IFrameProcessor, IDisposable
    {
        /// <summary>
        /// The internal SimpleDiscriminatorProcessor* instance.
        /// </summary>
        unsafe Ellalin.Metrology.FrameGrabbing.Core.Discriminator.SimpleDiscriminatorProcessor* processor;
        /// <summary>
        /// Flag. Indicates that this object has been disposed.
        /// </summary>
        bool isDisposed;

        /// <summary>
        /// Disposes of any native resources.
        /// </summary>
        private void DisposeNative()
        {
            // ReleaseNative lives in another part of this partial class.
            this.ReleaseNative();
        }

        /// <summary>
        /// Checks if a this wrapper has been disposed of or not. Throws an exception in case it has.
        /// </summary>
        protected virtual void CheckDisposed()
        {
            if (this.isDisposed) { throw new ObjectDisposedException(this.GetType().FullName); }
        }
        /// <summary>
        /// Indicates that this object has been disposed.
        /// </summary>
        public bool IsDisposed
        {
            get
            {
                return this.isDisposed;
            }
        }


        /// <summary>
        /// Gets the unmanaged simple discriminator processor.
        /// </summary>
        /// <returns></returns>
        public unsafe  Core.Discriminator.SimpleDiscriminatorProcessor* GetInternalObject()
        {
            this.CheckDisposed();
            return processor;
        }

  
        /// <summary>
        /// Unmanaged object pointer.
        /// </summary>
        public virtual unsafe IntPtr UnmanagedFrameProcessor
        {
            get
            {
                this.CheckDisposed();
                // Handed to AcquisitionReader.FrameProcessor, which rejects a zero pointer.
                return (IntPtr)this.processor;
            }
        }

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
                this.DisposeNative();
            }
        }
        /// <summary>
        /// IDisposable.Dispose public memeber function. Explicitly disposes all managed and unmanaged 
        /// resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }
        #endregion

    }
}
