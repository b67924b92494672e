// Stand-in for the native core (Ellalin.Metrology.FrameGrabbing.Core): the layouts of the native
// objects the wrapper points at. What the wrapper reads directly lives here; the rest of an
// object's state sits in Module1's table, keyed by the object's address.
using Ellalin.Metrology.Analysis.Core;

namespace Ellalin.Metrology.FrameGrabbing.Core
{
	public struct AcqStatus
	{
		public int Code;
	}

	public struct AcqManager
	{
		public int LastError;
	}

	/// <summary>
	/// Starts with the manager, so one address serves both.
	/// </summary>
	public struct AcqController
	{
		public AcqManager Manager;
	}

	public unsafe struct AcqSysInfo
	{
		public DataDescriptor Devices;
		public uint SelectedDevice;
		public uint SelectedInput;
		public uint SelectedMode;
		public AcqManager* Manager;
	}

	public unsafe struct AcqDevice
	{
		public uint Id;
		public char* Name;
		public DataChannel Inputs;
	}

	public unsafe struct InputDevice
	{
		public uint Id;
		public char* Name;
		public DataBlock Modes;
	}

	public struct InputMode
	{
		public int Id;
	}

	public struct AcquisitionReader
	{
		public AcqStatus Status;
	}

	/// <summary>
	/// Every frame processor's block starts with this.
	/// </summary>
	public struct IFrameProcessor
	{
		public AcqStatus Status;
	}

	public struct AveragingFrameProcessor
	{
		public IFrameProcessor Base;
	}

	public struct LiveDisplayWindow
	{
		public Window2D Window;
	}
}

namespace Ellalin.Metrology.FrameGrabbing.Core.Discriminator
{
	public struct DiscriminatorBase
	{
	}

	public struct SimpleDiscriminatorProcessor
	{
		public IFrameProcessor Base;
	}
}

/// <summary>
/// A GDI bitmap handle.
/// </summary>
public struct HBITMAP__
{
}
