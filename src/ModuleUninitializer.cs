/*
 * Runs registered cleanup handlers when the application domain unloads or the process exits. The
 * static constructor creates the shared lock and then the single instance, whose private
 * constructor subscribes SingletonDomainUnload to both events. AddHandler pushes handlers onto the
 * underlying Stack, and SingletonDomainUnload enumerates and invokes them. Both methods take the
 * same lock, so a registration can't interleave with the shutdown pass.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Security;
using System.Security.Permissions;
using System.Threading;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace Ellalin.Metrology.FrameGrabbing.Interop
{
    #pragma warning disable 0108


    internal class ModuleUninitializer : Stack
    {
        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            // Marks the following try/finally as a constrained execution region, so the finally
            // that releases the lock is prepared before the try starts.
            RuntimeHelpers.PrepareConstrainedRegions();
            try {
                // lockTaken is set only once the lock is really held, which lets the finally block
                // skip Monitor.Exit if Enter failed.
                Monitor.Enter(@lock, ref lockTaken);
                // Prepares the handler ahead of time so that calling it during shutdown doesn't
                // need it compiled then.
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
            finally
            {
                if (lockTaken) {
                    Monitor.Exit(@lock);
                }
            }
        }


        /// <summary>
        /// Invoked on process shutdown or AppDomain unload. Invokes all registered handlers.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="arguments"></param>
        [SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try {
                Monitor.Enter(@lock, ref lockTaken);
                // A Stack enumerates from the top, so the most recently added handler runs first.
                // An exception from any handler ends the loop, and the finally block still
                // releases the lock.
                foreach (EventHandler handler in this) {
                    handler(source, arguments);
                }
            }
            finally
            {
                if (lockTaken) {
                    Monitor.Exit(@lock);
                }
            }
        }


        [SecurityCritical]
        static ModuleUninitializer()
        {
            // The lock is assigned before the instance is created, so it already exists when the
            // instance's unload handler is subscribed.
            @lock = new Object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        static private Object @lock;

        internal static ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
         private ModuleUninitializer()
        {
            EventHandler handler = new EventHandler(SingletonDomainUnload);
            System.AppDomain.CurrentDomain.DomainUnload += handler;
            System.AppDomain.CurrentDomain.ProcessExit += handler;
        }
    }
    
    [Serializable]
    internal class OpenMPWithMultipleAppdomainsException : Exception
    {
        /// <summary>
        /// The serialization constructor lets the exception be rebuilt when it is deserialized.
        /// </summary>
        protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context) : base( info, context )
        {
        }
        public OpenMPWithMultipleAppdomainsException()
        {
        }
    } // End of class OpenMPWithMultipleAppdomainsException

}
