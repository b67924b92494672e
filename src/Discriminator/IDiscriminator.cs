using System;

namespace Ellalin.Metrology.FrameGrabbing.Interop.Discriminator
{
	/// <summary>
	/// A managed wrapper of a native discriminator.
	/// </summary>
	public interface IDiscriminator
	{
		/// <summary>
		/// Gets the pointer to the unmanaged discriminator object.
		/// </summary>
		IntPtr UnmanagedDiscriminator { get; }
	}
}
