using System;

namespace Ellalin.Metrology.FrameGrabbing.Interop
{
	/// <summary>
	/// A managed wrapper of a native frame processor, which AcquisitionReader hands each frame it
	/// copies.
	/// </summary>
	public interface IFrameProcessor
	{
		/// <summary>
		/// Gets the pointer to the unmanaged frame processor object.
		/// </summary>
		IntPtr UnmanagedFrameProcessor { get; }
	}
}
