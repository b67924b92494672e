using System;
using System.Linq;
using Ellalin.Metrology.FrameGrabbing.Core;
using Ellalin.Metrology.Analysis.Interop;

namespace Ellalin.Metrology.FrameGrabbing.Interop
{
    /// <summary>
    /// Wraps one native reader; every member except IsDisposed throws ObjectDisposedException once
    /// the native object has been deleted.
    /// </summary>
    public class AcquisitionReader : IDisposable
    {
        /// <summary>
        /// Unmanaged pointer to the object.
        /// </summary>
        private unsafe Core.AcquisitionReader* reader;

        AcqController controller;
        FrameBuffer buffer;
        IFrameProcessor processor;
        
        /// <summary>
        /// Indicates that the object has been disposed.
        /// </summary>
        bool isDisposed;


        /// <summary>
        /// Default constructor
        /// </summary>
        public unsafe AcquisitionReader()
        {
            // The 80-byte block must hold the native reader; if allocation returns null, no
            // constructor runs and the reader field stays null.
            Core.AcquisitionReader* memory = (Core.AcquisitionReader*)Module1.AllocateMemory(80ul);
            Core.AcquisitionReader* newReader = null;
            bool constructed = false;
            try
            {
                if (memory != null)
                {
                    newReader = Module1.ConstructReader(memory);
                }
                // Set only after the native call returns, so the finally block frees the raw block
                // only when that call threw.
                constructed = true;
            }
            finally
            {
                // Release the raw memory if the native constructor failed.
                if (!constructed)
                {
                    Module1.delete(memory);
                }
            }

            // Fields are assigned after the try block so a failed construction never leaves a
            // half-built pointer in the object.
            this.reader = newReader;
            this.controller = null;
            this.buffer = null;
            this.processor = null;
        }


        /// <summary>
        /// Native dispose function.
        /// </summary>
        private unsafe void DisposeNative()
        {
            // The flag makes a second call, from Dispose and then the finalizer, a no-op instead
            // of a double delete.
            if (!isDisposed)
            {
                Module1.delete(this.reader);
                this.reader = null;
                isDisposed = true;
            }
        }


        /// <summary>
        /// Finalizer
        /// </summary>
        ~AcquisitionReader()
        {
            DisposeNative();
        }


        /// <summary>
        /// Checks if a this wrapper has been disposed of or not. Throws an exception in case it has.
        /// </summary>
        protected virtual void CheckDisposed()
        {
            // Every public member calls this before touching the native pointer, which is null
            // after disposal.
            if (this.isDisposed) { throw new ObjectDisposedException(this.GetType().FullName); }
        }


        /// <summary>
        /// Checks the status return from the unmanaged object and throws an exception if a problem occurred.
        /// </summary>
        /// <param name="method">The method (function, procedure) that returned the status.</param>
        protected virtual unsafe void CheckStatus(string method)
        {
                // The native status is read after each call; when it reports an error, a
                // managed exception is built from the type name, method name and status.
                AcqStatus* status = Module1.GetReaderStatus(this.reader);

                if (Module1.IsAcqStatusError(status))
                {
                    throw AcqSysInteropException.MakeException(this.GetType().Name, method, status);
                }
        } 



        #region Publics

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
        /// Available in copy-mode.
        /// Software-trigger the video signal acquisition, do some processing on every frame
        /// read and copy the frame buffer selected by "mode" to a local frame buffer.
        /// Wait for at most "copyframetimeout" ms to copy the frame. If the frame is not copied 
        /// after "copyframetimeout" ms, then don't wait further and exit the function.
        /// </summary>
        /// <param name="bufferIndex">Index of buffer with 0-based indexing. -1 means "current" buffer.</param>
        public unsafe void CopyLatestFrame(int bufferIndex)
        {
            CheckDisposed();

            // The index is passed straight to the native reader; -1 selects the current buffer.
            Module1.CopyReaderLatestFrame(this.reader, bufferIndex);

            // The reflected name of the current accessor or method becomes the method name in any
            // thrown exception.
            CheckStatus(System.Reflection.MethodBase.GetCurrentMethod().Name);
        }



        /// <summary>
        /// Gets or sets the controller.
        /// Throws AcqSysInteropException if problem occurs.
        /// </summary>
        public unsafe AcqController AcquisitionController
        {
            get
            {
                CheckDisposed();

                return this.controller;
            }

            set
            {
                CheckDisposed();
                // The managed reference is stored before the native attach, so it stays set even
                // if CheckStatus then throws.
                this.controller = value;

                // A null value throws NullReferenceException here, after the field has already
                // been overwritten.
                Module1.AttachReaderController(this.reader, value.GetInternalController());

                CheckStatus(System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }


        /// <summary>
        ///  Sets the frame buffer to be used for storing the most recent frame. 
        /// </summary>
        public unsafe FrameBuffer FrameBuffer
        {
            get
            {
                CheckDisposed();

                return this.buffer;
            }

            set
            {
                CheckDisposed();
                // As with the controller, the field is updated before the native call and stays
                // set if the native call reports an error.
                this.buffer = value;

                Module1.SetReaderFrameBuffer(this.reader, (Ellalin.Metrology.Analysis.Core.FrameBuffer*)value.InternalFrameBuffer);

                CheckStatus(System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }


        /// <summary>
        /// Gets or sets the frame processor.
        /// </summary>
        public unsafe IFrameProcessor FrameProcessor
        {
            get
            {
                CheckDisposed();

                return this.processor;
            }

            set
            {
                CheckDisposed();
                this.processor = value;

                Core.IFrameProcessor* unmanagedProcessor = null;

                // Null is allowed and passes a null processor pointer to the native reader.
                if ( value != null )
                {
                    // Get unmanaged pointer and convert to correct type.
                    IntPtr newIntPtr = value.UnmanagedFrameProcessor;
                    unmanagedProcessor = (Core.IFrameProcessor*) newIntPtr.ToPointer();

                    // A non-null wrapper that exposes a zero pointer is rejected before the native
                    // reader sees it.
                    if (unmanagedProcessor == null)
                    {
                        throw new AcqSysInteropException("Unmanaged frame processor not available");
                    }
                }

                Module1.SetReaderFrameProcessor(this.reader, unmanagedProcessor);

                CheckStatus(System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }



        /// <summary>
        ///   For copy mode only - Sets or gets the copy frame timeout.
        ///   
        ///   This value is the number of milliseconds to wait for the latest frame to be copied
        ///   before aborting.
        ///   
        ///   This value is about how long you are willing to wait after frame acquisition
        ///   for the frame to be copied. Measurements in other modes will take longer than this amount of time.
        /// </summary>
        public unsafe int CopyFrameTimeout
        {
            get 
            {
                CheckDisposed();
                // The value is in milliseconds.
                return Module1.GetReaderCopyFrameTimeout(this.reader);
            }

            set 
            {
                CheckDisposed();
                Module1.SetReaderCopyFrameTimeout(this.reader, value);
                CheckStatus(System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }




        /// <summary>
        /// Ring-mode only.
        /// A bailout frame that is created internally and included in the ring buffer. 
        /// The reader can detect this frame in the ring buffer and exit the reading loop.
        /// </summary>
        public unsafe int BailoutFrame  { get { CheckDisposed();  return Module1.GetReaderBailoutFrame(this.reader); } }



        /// <summary>
        /// Ring buffer mode only.
        /// This function is used to inform the AcquisitionReader that the measurement task is ready to process the 
        /// next element in the ring buffer.
        /// </summary>
        public unsafe void RingBufferElementProcessed() 
        {
            CheckDisposed();
            // Must be called after each ring element is handled so the native reader can move to
            // the next one.
            Module1.ReaderRingBufferElementProcessed(this.reader);
        }



        /// <summary>
        ///  Sets or gets whether or not ring buffer mode is enabled.
        /// </summary>
        public unsafe bool RingBufferModeEnabled
        {
            get
            {
                CheckDisposed();
                return Module1.IsReaderRingBufferModeEnabled(this.reader);
            }

            set
            {
                CheckDisposed();
                // No status check follows this setter, so a native failure here raises no
                // exception.
                Module1.SetReaderRingBufferModeEnabled(this.reader, value);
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
        protected virtual unsafe void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Explicit disposal called.

                if (!this.isDisposed)
                {
                    // Same release as DisposeNative; the flag ensures the native reader is deleted
                    // only once.
                    Module1.delete(this.reader);
                    this.reader = null;
                    isDisposed = true;
                }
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
            // After an explicit dispose the finalizer is suppressed, since the native object is
            // already gone.
            System.GC.SuppressFinalize(this);
        }
        #endregion
    }
}
