/*
 * Wraps one native acquisition device. On construction it wraps each of the device's inputs in an
 * InputDevice, and each of those wraps its own modes. The input list is fixed from then on and is
 * exposed only through a read-only indexer over that same list. The id is read from native memory
 * on every access, while the name is copied once and cached.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Ellalin.Metrology.FrameGrabbing.Core;
using Ellalin.Metrology.Common;

namespace Ellalin.Metrology.FrameGrabbing.Interop
{
	public unsafe class AcqDevice : IDisposable
	{
		private List<InputDevice> devices;
		private ReadOnlyListIndexer<InputDevice> deviceIndexer;
		private Ellalin.Metrology.FrameGrabbing.Core.AcqDevice* device = null;
		private String deviceName;

		public AcqDevice(Ellalin.Metrology.FrameGrabbing.Core.AcqDevice* device)
		{
			this.device = device;

			this.devices = new List<InputDevice>();

			this.deviceIndexer = new ReadOnlyListIndexer<InputDevice>(this.devices);

            Ellalin.Metrology.Analysis.Core.DataChannel* inputList = Module1.GetAcqDeviceInputs(this.device);

            Int32 count = Module1.GetDataChannelCount(inputList);

            for (Int32 i = 0; i < count; i++)
            {
                // Each entry of the native list is read as a pointer to an input device and
                // dereferenced to get the device's address.
                Ellalin.Metrology.FrameGrabbing.Core.InputDevice* ptr = *Module1.GetDataChannelInputDevice(inputList, i);
                this.devices.Add(new InputDevice(ptr));
            }
		}

		public Int32 DeviceId
		{
			get
			{
				return (Int32)Module1.GetAcqDeviceId(this.device);
			}
		}

		public String DeviceName
		{
			get
			{
				if (this.deviceName == null)
				{
					// Copied only on the first read; a later change on the native side is not
					// seen.
					this.deviceName = new string(Module1.GetAcqDeviceName(this.device));
				}

				return this.deviceName;
			}
		}

		public ReadOnlyListIndexer<InputDevice> InputDevices
		{
			get
			{
				return this.deviceIndexer;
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
