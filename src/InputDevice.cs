/*
 * Wraps one native input device. At construction it wraps each of the device's modes in an
 * InputMode, so the mode list is fixed from then on. The modes are exposed through a read-only
 * indexer over that same list. The id is read from native memory on every access, while the name
 * is copied once and cached.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Ellalin.Metrology.FrameGrabbing.Core;
using Ellalin.Metrology.Common;

namespace Ellalin.Metrology.FrameGrabbing.Interop
{
	public unsafe class InputDevice : IDisposable
	{
		private List<InputMode> modes;
		private ReadOnlyListIndexer<InputMode> modeIndexer;
		private Ellalin.Metrology.FrameGrabbing.Core.InputDevice* device = null;
		private String deviceName;

		public InputDevice(Ellalin.Metrology.FrameGrabbing.Core.InputDevice* device)
		{
            this.device = device;

			this.modes = new List<InputMode>();

			this.modeIndexer = new ReadOnlyListIndexer<InputMode>(this.modes);

            Ellalin.Metrology.Analysis.Core.DataBlock* modeList = Module1.GetInputDeviceModes(this.device);

            Int32 count = Module1.GetDataBlockCount(modeList);

            for (Int32 i = 0; i < count; i++)
            {
                // Each list entry is a pointer to a mode, dereferenced to get the mode's address.
                Ellalin.Metrology.FrameGrabbing.Core.InputMode* ptr = *Module1.GetDataBlockInputMode(modeList, i);
                this.modes.Add(new InputMode(ptr));
            }
		}

		public Int32 DeviceId
		{
			get
			{
				return (Int32)Module1.GetInputDeviceId(this.device);
			}
		}

		public String DeviceName
		{
			get
			{
				if (this.deviceName == null)
				{
					// Copied only on the first read. An empty native name gives an empty string,
					// which stays cached because the check is for null.
					this.deviceName = new string(Module1.GetInputDeviceName(this.device));
				}

				return this.deviceName;
			}
		}

		public ReadOnlyListIndexer<InputMode> InputModes
		{
			get
			{
				return this.modeIndexer;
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
