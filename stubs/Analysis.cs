// Stand-in for the analysis library (Ellalin.Metrology.Analysis.Core and .Interop): windows,
// matrices and frame buffers in unmanaged memory, with only the members their callers use.
using System;
using System.Runtime.InteropServices;

namespace Ellalin.Metrology.Analysis.Core
{
	public struct Window2D
	{
		public int X;
		public int Y;
		public int Width;
		public int Height;
	}

	/// <summary>
	/// Layout of every integer window: the window, its no-data value and its rows of pixels.
	/// </summary>
	public unsafe struct RegionIdMatrix2D
	{
		public Window2D Window;
		public int NoData;
		public int* Data;
	}

	public unsafe struct DoubleWindow2D
	{
		public Window2D Window;
		public double* Data;
	}

	/// <summary>
	/// Count elements of Height x Width pixels, one after the other.
	/// </summary>
	public unsafe struct FrameBuffer
	{
		public int Count;
		public int Height;
		public int Width;
		public int* Data;
	}

	/// <summary>
	/// The native lists of the hardware listing: a count and the items' pointers.
	/// </summary>
	public unsafe struct DataDescriptor
	{
		public int Count;
		public void** Items;
	}

	public unsafe struct DataChannel
	{
		public int Count;
		public void** Items;
	}

	public unsafe struct DataBlock
	{
		public int Count;
		public void** Items;
	}
}

namespace Ellalin.Metrology.Analysis.Interop
{
	/// <summary>
	/// A rectangle of the image; derived windows hold pixels after the window in the same block.
	/// </summary>
	public unsafe class Window2D : IDisposable
	{
		protected Core.Window2D* window;

		public Window2D(int x, int y, int width, int height) : this(x, y, width, height, sizeof(Core.Window2D), 0)
		{
		}

		protected Window2D(int x, int y, int width, int height, int headerSize, int pixelSize)
		{
			this.window = (Core.Window2D*)NativeMemory.AllocZeroed((nuint)(headerSize + width * height * pixelSize));
			this.window->X = x;
			this.window->Y = y;
			this.window->Width = width;
			this.window->Height = height;
		}

		public int Width
		{
			get
			{
				return this.window->Width;
			}
		}

		public int Height
		{
			get
			{
				return this.window->Height;
			}
		}

		public IntPtr GetInternalWindow2D()
		{
			return (IntPtr)this.window;
		}

		public void Dispose()
		{
			NativeMemory.Free(this.window);
			this.window = null;
		}
	}

	public unsafe class IntWindow2D : Window2D
	{
		public IntWindow2D(int height, int width, int y, int x) : base(x, y, width, height, sizeof(Core.RegionIdMatrix2D), sizeof(int))
		{
			Core.RegionIdMatrix2D* mat = (Core.RegionIdMatrix2D*)this.window;
			mat->NoData = -1;
			mat->Data = (int*)(mat + 1);
		}

		public int NoData
		{
			get
			{
				return ((Core.RegionIdMatrix2D*)this.window)->NoData;
			}
		}

		public int this[int row, int column]
		{
			get
			{
				return ((Core.RegionIdMatrix2D*)this.window)->Data[row * this.Width + column];
			}
			set
			{
				((Core.RegionIdMatrix2D*)this.window)->Data[row * this.Width + column] = value;
			}
		}

		public void SetAll(int value)
		{
			new Span<int>(((Core.RegionIdMatrix2D*)this.window)->Data, this.Width * this.Height).Fill(value);
		}

		public IntPtr GetInternalMat()
		{
			return (IntPtr)this.window;
		}
	}

	public class IntMatrix2D : IntWindow2D
	{
		public IntMatrix2D(int rows, int columns) : base(rows, columns, 0, 0)
		{
		}
	}

	/// <summary>
	/// A mask of region ids placed at (x, y) of the image.
	/// </summary>
	public class RegionIdMatrix2D : IntWindow2D
	{
		public RegionIdMatrix2D(int height, int width, int y, int x) : base(height, width, y, x)
		{
		}
	}

	public unsafe class DoubleMatrix2D : Window2D
	{
		public DoubleMatrix2D(int rows, int columns) : base(0, 0, columns, rows, sizeof(Core.DoubleWindow2D), sizeof(double))
		{
			Core.DoubleWindow2D* mat = (Core.DoubleWindow2D*)this.window;
			mat->Data = (double*)(mat + 1);
		}

		public double this[int row, int column]
		{
			get
			{
				return ((Core.DoubleWindow2D*)this.window)->Data[row * this.Width + column];
			}
		}

		public IntPtr GetInternalMat()
		{
			return (IntPtr)this.window;
		}
	}

	/// <summary>
	/// Count frames of height x width pixels.
	/// </summary>
	public unsafe class FrameBuffer : IDisposable
	{
		private Core.FrameBuffer* buffer;

		public FrameBuffer(int count, int height, int width)
		{
			this.buffer = (Core.FrameBuffer*)NativeMemory.AllocZeroed((nuint)(sizeof(Core.FrameBuffer) + count * height * width * sizeof(int)));
			this.buffer->Count = count;
			this.buffer->Height = height;
			this.buffer->Width = width;
			this.buffer->Data = (int*)(this.buffer + 1);
		}

		public int Height
		{
			get
			{
				return this.buffer->Height;
			}
		}

		public int Width
		{
			get
			{
				return this.buffer->Width;
			}
		}

		public int this[int element, int row, int column]
		{
			get
			{
				return this.buffer->Data[(element * this.buffer->Height + row) * this.buffer->Width + column];
			}
		}

		public IntPtr InternalFrameBuffer
		{
			get
			{
				return (IntPtr)this.buffer;
			}
		}

		public void Dispose()
		{
			NativeMemory.Free(this.buffer);
			this.buffer = null;
		}
	}
}
