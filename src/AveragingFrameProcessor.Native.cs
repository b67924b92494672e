using System;
using Ellalin.Metrology.FrameGrabbing.Core;

namespace Ellalin.Metrology.FrameGrabbing.Interop
{
    public partial class AveragingFrameProcessor
    {
        /// <summary>
        /// Default constructor; creates the native processor.
        /// </summary>
        public unsafe AveragingFrameProcessor()
        {
            this.processor = Module1.CreateAveragingFrameProcessor();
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

        /// <summary>
        /// Checks the status return from the unmanaged object and throws an exception if a problem occurred.
        /// </summary>
        /// <param name="method">The method (function, procedure) that returned the status.</param>
        protected virtual unsafe void CheckStatus(string method)
        {
            AcqStatus* status = Module1.GetAveragingProcessorStatus(this.processor);

            if (Module1.IsAcqStatusError(status))
            {
                throw AcqSysInteropException.MakeException(this.GetType().Name, method, status);
            }
        }
    }
}
