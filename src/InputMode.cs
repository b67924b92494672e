/*
 * Wraps a native input mode pointer and exposes its id.
 */
using System;
using System.Runtime.InteropServices;

namespace Ellalin.Metrology.FrameGrabbing.Interop
{
	public unsafe class InputMode : IDisposable
	{
		private Ellalin.Metrology.FrameGrabbing.Core.InputMode* mode = null;

		public InputMode(Ellalin.Metrology.FrameGrabbing.Core.InputMode* mode)
		{
			this.mode = mode;
		}

		public UInt32 ModeId
		{
			get
			{
				// Reads the first 32-bit integer at the mode's address and reinterprets its bits
				// as unsigned, so -1 reads as 4294967295.
				return (UInt32)(*(Int32 *)this.mode);
			}
		}

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] Boolean disposing)
		{
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
