using System;
using System.Linq;
using Ellalin.Metrology.FrameGrabbing.Core;
using Ellalin.Metrology.Analysis.Interop;

namespace Ellalin.Metrology.FrameGrabbing.Interop
{
    /// <summary>
    ///  Averaging Frame Processor Managed Wrapper.
    /// </summary>
    public partial class AveragingFrameProcessor :
        IFrameProcessor, IDisposable
    {
        /// <summary>
        /// The internal AveragingFrameProcessor* instance.
        /// </summary>
        unsafe Ellalin.Metrology.FrameGrabbing.Core.AveragingFrameProcessor* processor;
        /// <summary>
        /// The input frame buffer to be averaged.
        /// </summary>
        FrameBuffer frameBuffer;
        /// <summary>
        /// The destination for summed pixel values.
        /// </summary>
        DoubleMatrix2D averageMatrix;
        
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


        public unsafe  Core.AveragingFrameProcessor*  GetInternalObject()
        {
            this.CheckDisposed();
            return processor;
        }

        /// <summary>
        /// Sets or gets the buffer to be access by this IFrameProcessor instance.
        /// </summary>
        public virtual unsafe FrameBuffer FrameBuffer
        {
            get
            {
                CheckDisposed();
                return frameBuffer;
            }
            set
            {
                this.CheckDisposed();
                if (value == null) { throw new ArgumentNullException("value"); }

                this.frameBuffer = value;
                // The native processor reads frames from this buffer; the wrapper keeps a
                // reference so the managed buffer stays alive while in use.
                Module1.SetAveragingFrameBuffer(this.processor, (Ellalin.Metrology.Analysis.Core.FrameBuffer*)value.InternalFrameBuffer);

                CheckStatus(System.Reflection.MethodBase.GetCurrentMethod().Name);               
            }
        }

        /// <summary>
        /// The summed pixel values.
        /// </summary>
        public virtual unsafe DoubleMatrix2D AverageMatrix
        {
            get
            {
                this.CheckDisposed();
                return this.averageMatrix;
            }
            set
            {
                this.CheckDisposed();
                if (value == null) { throw new ArgumentNullException("value"); }

                this.averageMatrix = value;
                // Only the matrix's data is passed; the native processor sums into it until
                // PostProcess turns the sums into an average.
                Module1.SetAveragingOutput(this.processor, Module1.GetDoubleWindowData((Ellalin.Metrology.Analysis.Core.DoubleWindow2D*)value.GetInternalMat()));

                CheckStatus(System.Reflection.MethodBase.GetCurrentMethod().Name);   
            }
        }
        /// <summary>
        ///     Call to convert the contents of the average matrix into an average.        
        /// </summary>
        public unsafe void PostProcess()
        {
            this.CheckDisposed();
            // Must run after all frames are summed; before that, AverageMatrix holds sums, not
            // means.
            Module1.PostProcessAveraging(this.processor);

            CheckStatus(System.Reflection.MethodBase.GetCurrentMethod().Name);  

        }
        /// <summary>
        /// Gets the pointer to the unmanaged frame processor object..
        /// </summary>
        public virtual unsafe IntPtr UnmanagedFrameProcessor
        {
            get
            {
                this.CheckDisposed();
                // Used by AcquisitionReader.FrameProcessor, which rejects a zero pointer.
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
            // Both branches release only native resources; managed fields are left alone.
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
