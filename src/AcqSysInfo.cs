/*
 * Wraps the native system information and builds, once at construction, a managed AcqDevice for
 * each device it lists. Each of those wraps its inputs and modes in turn. The device list is
 * exposed through a read-only indexer over that same list. The open state and the selected device,
 * input and mode ids are read from native memory on each access. IsOpen is the only member that
 * checks the info pointer for null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Ellalin.Metrology.FrameGrabbing.Core;
using Ellalin.Metrology.Common;

namespace Ellalin.Metrology.FrameGrabbing.Interop
{
	public unsafe class AcqSysInfo : IDisposable
	{
		private List<AcqDevice> devices;
		private ReadOnlyListIndexer<AcqDevice> deviceIndexer;
		private Ellalin.Metrology.FrameGrabbing.Core.AcqSysInfo* info = null;

		public AcqSysInfo(Ellalin.Metrology.FrameGrabbing.Core.AcqSysInfo* info)
		{
			this.info = info;

			this.devices = new List<AcqDevice>();

			this.deviceIndexer = new ReadOnlyListIndexer<AcqDevice>(this.devices);

            Ellalin.Metrology.Analysis.Core.DataDescriptor* deviceList = Module1.GetAcqSysInfoDevices(this.info);

            Int32 count = Module1.GetDataDescriptorCount(deviceList);

            for (Int32 i = 0; i < count; i++)
            {
                // Each list entry holds a device pointer, which is dereferenced so each AcqDevice
                // gets the device's address.
                Ellalin.Metrology.FrameGrabbing.Core.AcqDevice* ptr = *Module1.GetDataDescriptorAcqDevice(deviceList, i);
                this.devices.Add(new AcqDevice(ptr));
            }
		}

		public Boolean IsOpen
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				// A null info reads as closed instead of being passed to the native check.
				if (this.info != null)
				{
                    return Module1.IsAcqSysInfoOpen(this.info);
				}
				else
				{
					return false;
				}
			}
		}

		public Int32 SelectedAcqDeviceId
		{
			get
			{
				// The selected ids come from native memory on each read, so they follow changes
				// made after construction, unlike the device list.
				return (Int32)Module1.GetAcqSysInfoSelectedDevice(this.info);
			}
		}

		public Int32 SelectedInputDeviceId
		{
			get
			{
                return (Int32)Module1.GetAcqSysInfoSelectedInput(this.info);
			}
		}

		public Int32 SelectedInputModeId
		{
			get
			{
                return (Int32)Module1.GetAcqSysInfoSelectedMode(this.info);
			}
		}

		public ReadOnlyListIndexer<AcqDevice> AcquireDevices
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
