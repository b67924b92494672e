// Stand-in for the native core's entry points (Module1) over a simulated frame grabber: the
// driver dll, the configuration that describes the hardware, the camera and its frames. The
// native objects are blocks of unmanaged memory; state that can't live there sits in a table
// keyed by the block's address.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Ellalin.Metrology.Analysis.Core;
using Ellalin.Metrology.FrameGrabbing.Core;

public static unsafe partial class Module1
{
	#region Driver codes

	/// <summary>A driver call while the dll is not loaded.</summary>
	public const int NotLoaded = 100027;
	/// <summary>The dll file does not exist.</summary>
	public const int DllNotFound = 100101;
	/// <summary>The configuration file is missing or not in the expected form.</summary>
	public const int BadConfiguration = 100102;
	/// <summary>No device, input, mode or value of that name.</summary>
	public const int UnknownName = 100103;
	/// <summary>No frame to copy.</summary>
	public const int NoFrame = 100104;
	/// <summary>An argument or state the call can't work with.</summary>
	public const int InvalidArgument = 100105;

	#endregion

	#region State

	/// <summary>
	/// A device, input or mode of the configuration, with its named values.
	/// </summary>
	private sealed class Node
	{
		public uint Id;
		public string Name;
		public int Width;
		public int Height;
		public List<Node> Items = new List<Node>();
		public Dictionary<string, int> Values = new Dictionary<string, int>();
	}

	/// <summary>
	/// The manager and controller: driver, hardware and camera.
	/// </summary>
	private sealed class ManagerState : IDisposable
	{
		public string ConfigurationPath = String.Empty;
		public string DevicePath = String.Empty;
		public string DllFileName = String.Empty;
		public bool Loaded;
		public List<Node> Devices = new List<Node>();
		public Node Device = new Node();
		public Node Input = new Node();
		public Node Mode = new Node();
		public Dictionary<string, double> Figures = new Dictionary<string, double>();
		public AcqSysInfo* Info;
		public List<IntPtr> Blocks = new List<IntPtr>();
		public int FrameNumber;
		public List<int[]> Grabbed = new List<int[]>();
		public List<IntPtr> Displays = new List<IntPtr>();

		public void Dispose()
		{
			foreach (IntPtr block in this.Blocks)
			{
				NativeMemory.Free((void*)block);
			}
		}
	}

	private static ConcurrentDictionary<IntPtr, object> objects = new ConcurrentDictionary<IntPtr, object>();
	private static Dictionary<string, IntPtr> strings = new Dictionary<string, IntPtr>();

	private static ManagerState State(void* manager)
	{
		return (ManagerState)objects[(IntPtr)manager];
	}

	/// <summary>
	/// Records the outcome of a driver call: 0 while the dll is loaded, NotLoaded otherwise.
	/// </summary>
	private static bool Call(AcqManager* manager)
	{
		manager->LastError = State(manager).Loaded ? 0 : NotLoaded;
		return manager->LastError == 0;
	}

	/// <summary>
	/// Native strings handed out stay valid for the process: one copy per distinct text.
	/// </summary>
	private static char* Chars(string text)
	{
		lock (strings)
		{
			if (!strings.TryGetValue(text, out IntPtr ptr))
			{
				ptr = Marshal.StringToHGlobalUni(text);
				strings.Add(text, ptr);
			}

			return (char*)ptr;
		}
	}

	private static string Text(void* text)
	{
		return Marshal.PtrToStringAuto((IntPtr)text) ?? String.Empty;
	}

	private static void* Block(ManagerState state, int size)
	{
		void* block = NativeMemory.AllocZeroed((nuint)size);
		state.Blocks.Add((IntPtr)block);
		return block;
	}

	#endregion

	#region Memory

	public static void* AllocateMemory(ulong size)
	{
		return NativeMemory.AllocZeroed((nuint)size);
	}

	/// <summary>
	/// Frees a native object and drops its state.
	/// </summary>
	public static void delete(void* block)
	{
		if (objects.TryRemove((IntPtr)block, out object state) && state is IDisposable disposable)
		{
			disposable.Dispose();
		}

		NativeMemory.Free(block);
	}

	#endregion

	#region Manager

	/// <summary>
	/// A native object of type T with its state.
	/// </summary>
	private static T* Create<T>(object state) where T : unmanaged
	{
		T* block = (T*)AllocateMemory((ulong)sizeof(T));
		objects[(IntPtr)block] = state;
		return block;
	}

	public static AcqController* CreateAcqController()
	{
		return Create<AcqController>(new ManagerState());
	}

	/// <summary>
	/// Loads the dll: its file must exist, a relative name being taken from the device path.
	/// </summary>
	public static void LoadAcqManager(AcqManager* manager)
	{
		ManagerState state = State(manager);
		state.Loaded = File.Exists(Path.Combine(state.DevicePath, state.DllFileName));
		manager->LastError = state.Loaded ? 0 : DllNotFound;
	}

	public static void FreeAcqManager(AcqManager* manager)
	{
		State(manager).Loaded = false;
		manager->LastError = 0;
	}

	public static bool IsAcqManagerLoaded(AcqManager* manager)
	{
		return State(manager).Loaded;
	}

	public static int GetAcqManagerLastError(AcqManager* manager)
	{
		return manager->LastError;
	}

	public static char* GetAcqManagerDllFileName(AcqManager* manager)
	{
		return Chars(State(manager).DllFileName);
	}

	public static void SetAcqManagerDllFileName(AcqManager* manager, char* dllFileName)
	{
		State(manager).DllFileName = Text(dllFileName);
		manager->LastError = 0;
	}

	/// <summary>
	/// Sets the configuration path (type 0) or the device path (type 1).
	/// </summary>
	public static void SetAcqManagerFilePath(AcqManager* manager, int type, char* path)
	{
		ManagerState state = State(manager);
		manager->LastError = 0;

		if (type == 0)
		{
			state.ConfigurationPath = Text(path);
		}
		else if (type == 1)
		{
			state.DevicePath = Text(path);
		}
		else
		{
			manager->LastError = InvalidArgument;
		}
	}

	/// <summary>
	/// Reads the configuration file (see SimulatedGrabber.cfg) and builds the hardware listing.
	/// </summary>
	public static void InitAcqManager(AcqManager* manager, char* configFile)
	{
		if (!Call(manager))
		{
			return;
		}

		ManagerState state = State(manager);
		List<Node> devices = new List<Node>();
		Dictionary<string, double> figures = new Dictionary<string, double>();
		string[] selected = null;

		try
		{
			foreach (string line in File.ReadAllLines(Path.Combine(state.ConfigurationPath, Text(configFile))))
			{
				string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

				if (f.Length == 0 || f[0].StartsWith("#"))
				{
					continue;
				}

				switch (f[0])
				{
					case "device":
						devices.Add(new Node { Id = UInt32.Parse(f[1]), Name = f[2] });
						break;
					case "input":
						devices[devices.Count - 1].Items.Add(new Node { Id = UInt32.Parse(f[1]), Name = f[2] });
						break;
					case "mode":
						List<Node> inputs = devices[devices.Count - 1].Items;
						inputs[inputs.Count - 1].Items.Add(new Node { Id = UInt32.Parse(f[1]), Name = f[2], Width = Int32.Parse(f[3]), Height = Int32.Parse(f[4]) });
						break;
					case "select":
						selected = f;
						break;
					default:
						figures[f[0]] = Double.Parse(f[1], CultureInfo.InvariantCulture);
						break;
				}
			}

			Node device = devices.Find(d => d.Id == UInt32.Parse(selected[1]));
			Node input = device.Items.Find(i => i.Id == UInt32.Parse(selected[2]));
			state.Mode = input.Items.Find(m => m.Id == UInt32.Parse(selected[3])) ?? throw new InvalidDataException("No selected mode.");
			state.Device = device;
			state.Input = input;
		}
		catch (Exception)
		{
			manager->LastError = BadConfiguration;
			return;
		}

		state.Devices = devices;
		state.Figures = figures;
		state.Info = (AcqSysInfo*)Block(state, sizeof(AcqSysInfo));
		state.Info->Manager = manager;
		state.Info->SelectedDevice = state.Device.Id;
		state.Info->SelectedInput = state.Input.Id;
		state.Info->SelectedMode = state.Mode.Id;
		state.Info->Devices.Count = devices.Count;
		state.Info->Devices.Items = (void**)Block(state, devices.Count * sizeof(void*));

		for (int d = 0; d < devices.Count; d++)
		{
			AcqDevice* device = (AcqDevice*)Block(state, sizeof(AcqDevice));
			device->Id = devices[d].Id;
			device->Name = Chars(devices[d].Name);
			device->Inputs.Count = devices[d].Items.Count;
			device->Inputs.Items = (void**)Block(state, devices[d].Items.Count * sizeof(void*));
			state.Info->Devices.Items[d] = device;

			for (int i = 0; i < devices[d].Items.Count; i++)
			{
				Node node = devices[d].Items[i];
				InputDevice* input = (InputDevice*)Block(state, sizeof(InputDevice));
				input->Id = node.Id;
				input->Name = Chars(node.Name);
				input->Modes.Count = node.Items.Count;
				input->Modes.Items = (void**)Block(state, node.Items.Count * sizeof(void*));
				device->Inputs.Items[i] = input;

				for (int m = 0; m < node.Items.Count; m++)
				{
					InputMode* mode = (InputMode*)Block(state, sizeof(InputMode));
					mode->Id = (int)node.Items[m].Id;
					input->Modes.Items[m] = mode;
				}
			}
		}
	}

	/// <summary>
	/// The id of the device, input or mode of that name among the selected one's items.
	/// </summary>
	private static uint Find(AcqManager* manager, Func<ManagerState, List<Node>> items, sbyte* name)
	{
		if (!Call(manager))
		{
			return 0;
		}

		string text = Marshal.PtrToStringAnsi((IntPtr)name);
		Node node = items(State(manager)).Find(n => n.Name == text);

		if (node == null)
		{
			manager->LastError = UnknownName;
			return 0;
		}

		return node.Id;
	}

	public static uint GetAcqManagerDeviceId(AcqManager* manager, sbyte* deviceName)
	{
		return Find(manager, s => s.Devices, deviceName);
	}

	public static uint GetAcqManagerInputDeviceId(AcqManager* manager, sbyte* inputName)
	{
		return Find(manager, s => s.Device.Items, inputName);
	}

	public static uint GetAcqManagerInputModeId(AcqManager* manager, sbyte* modeName)
	{
		return Find(manager, s => s.Input.Items, modeName);
	}

	/// <summary>
	/// Writes the named Int32 value of the selected device, input or mode to response.
	/// </summary>
	private static void Query(AcqManager* manager, Func<ManagerState, Node> node, char* query, void* response)
	{
		if (Call(manager))
		{
			if (node(State(manager)).Values.TryGetValue(Text(query), out int value))
			{
				*(int*)response = value;
			}
			else
			{
				manager->LastError = UnknownName;
			}
		}
	}

	private static void Set(AcqManager* manager, Func<ManagerState, Node> node, char* setting, void* value)
	{
		if (Call(manager))
		{
			node(State(manager)).Values[Text(setting)] = *(int*)value;
		}
	}

	public static void AcqManagerDeviceQuery(AcqManager* manager, char* query, void* response)
	{
		Query(manager, s => s.Device, query, response);
	}

	public static void AcqManagerDeviceSet(AcqManager* manager, char* setting, void* value)
	{
		Set(manager, s => s.Device, setting, value);
	}

	public static void AcqManagerInputDeviceQuery(AcqManager* manager, char* query, void* response)
	{
		Query(manager, s => s.Input, query, response);
	}

	public static void AcqManagerInputDeviceSet(AcqManager* manager, char* setting, void* value)
	{
		Set(manager, s => s.Input, setting, value);
	}

	public static void AcqManagerInputModeQuery(AcqManager* manager, char* query, void* response)
	{
		Query(manager, s => s.Mode, query, response);
	}

	public static void AcqManagerInputModeSet(AcqManager* manager, char* setting, void* value)
	{
		Set(manager, s => s.Mode, setting, value);
	}

	#endregion

	#region Hardware listing

	public static AcqSysInfo* GetAcqControllerSysInfo(AcqController* controller)
	{
		return State(controller).Info;
	}

	public static bool IsAcqSysInfoOpen(AcqSysInfo* info)
	{
		return State(info->Manager).Loaded;
	}

	public static DataDescriptor* GetAcqSysInfoDevices(AcqSysInfo* info)
	{
		return &info->Devices;
	}

	public static uint GetAcqSysInfoSelectedDevice(AcqSysInfo* info)
	{
		return info->SelectedDevice;
	}

	public static uint GetAcqSysInfoSelectedInput(AcqSysInfo* info)
	{
		return info->SelectedInput;
	}

	public static uint GetAcqSysInfoSelectedMode(AcqSysInfo* info)
	{
		return info->SelectedMode;
	}

	public static int GetDataDescriptorCount(DataDescriptor* list)
	{
		return list->Count;
	}

	public static AcqDevice** GetDataDescriptorAcqDevice(DataDescriptor* list, int index)
	{
		return (AcqDevice**)&list->Items[index];
	}

	public static DataChannel* GetAcqDeviceInputs(AcqDevice* device)
	{
		return &device->Inputs;
	}

	public static uint GetAcqDeviceId(AcqDevice* device)
	{
		return device->Id;
	}

	public static char* GetAcqDeviceName(AcqDevice* device)
	{
		return device->Name;
	}

	public static int GetDataChannelCount(DataChannel* list)
	{
		return list->Count;
	}

	public static InputDevice** GetDataChannelInputDevice(DataChannel* list, int index)
	{
		return (InputDevice**)&list->Items[index];
	}

	public static DataBlock* GetInputDeviceModes(InputDevice* device)
	{
		return &device->Modes;
	}

	public static uint GetInputDeviceId(InputDevice* device)
	{
		return device->Id;
	}

	public static char* GetInputDeviceName(InputDevice* device)
	{
		return device->Name;
	}

	public static int GetDataBlockCount(DataBlock* list)
	{
		return list->Count;
	}

	public static InputMode** GetDataBlockInputMode(DataBlock* list, int index)
	{
		return (InputMode**)&list->Items[index];
	}

	#endregion
}
