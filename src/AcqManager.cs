/*
 * Gives managed code access to a native acquisition manager. It sets file paths, loads and frees
 * the driver dll, reads the configuration, and queries or sets devices, inputs and modes by name.
 * Strings are copied into unmanaged memory for each call and freed after the call returns. After
 * each native call that can fail, ValidateManagerStatus reads the manager's last error, and
 * MapAcqError turns a non-zero code into an exception that the caller throws. Disposal deletes the
 * native manager, and the disposal flag tested on entry stops later calls from reaching the
 * cleared pointer. AcqSysInteropException carries the native error code through serialization.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

using Log = Ellalin.Metrology.Common.Logging;

namespace Ellalin.Metrology.FrameGrabbing.Interop
{
	#region AcqSysInteropException

	[Serializable()]
	public class AcqSysInteropException : Exception
	{
		/// <summary>
		/// The native error code; 0 when the exception was built without one.
		/// </summary>
		private int errorCode;

		protected AcqSysInteropException(System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
			if (info != null)
			{
				// Reads back the value GetObjectData stored under the same key; the two key names
				// must match, or deserialization fails.
				this.errorCode = info.GetInt32("ErrorCode");
			}
		}

		public AcqSysInteropException(string message, int errorCode, Exception innerException) :
			base(message, innerException)
		{
			this.errorCode = errorCode;
		}

		public AcqSysInteropException(string message, int errorCode) : base(message)
		{
			this.errorCode = errorCode;
		}

		/// <summary>
		/// Constructors without a code set it to 0, the value ValidateManagerStatus treats as
		/// success.
		/// </summary>
		public AcqSysInteropException(string message, Exception innerException) :
			base(message, innerException)
		{
			this.errorCode = 0;
		}

		public AcqSysInteropException(string message) : base(message)
		{
			this.errorCode = 0;
		}

		public AcqSysInteropException()
		{
			this.errorCode = 0;
		}

	    [System.Security.SecurityCritical]
		public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context)
		{
			if (info != null)
			{
				info.AddValue("ErrorCode", this.errorCode);
				// The base data is added too, so the message and inner exception survive a round
				// trip.
				base.GetObjectData(info, context);
			}
		}

		public int ErrorCode
		{
			get
			{
				return this.errorCode;
			}
		}

		/// <summary>
		/// Builds the exception for a failed call of a native object, in the form of MapAcqError's
		/// message, keeping the status code.
		/// </summary>
		internal static unsafe AcqSysInteropException MakeException(string typeName, string method,
			Ellalin.Metrology.FrameGrabbing.Core.AcqStatus* status)
		{
			int errorCode = Module1.GetAcqStatusCode(status);
			// For example, typeName AcqController, method Grab and code 5 give
			// "AcqController->Grab returned error [5]."
			string message = String.Format("{0}->{1} returned error [{2}].", typeName, method, errorCode.ToString());
			return new AcqSysInteropException(message, errorCode);
		}
	}

	#endregion

	public unsafe partial class AcqManager : IDisposable
	{
		private Ellalin.Metrology.FrameGrabbing.Core.AcqManager* acqManager = null;
		/// <summary>
		/// Set once by Dispose and never reset; the entry checks test it before any native call.
		/// </summary>
		private bool isDisposed;
		/// <summary>
		/// Set only by Initialize; DllVersion hides it while the dll is not loaded.
		/// </summary>
		private FileVersionInfo dllVersion;

		private static Log.ILog log =
			Log.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Two codes map to standard exception types that callers can catch by type; every other
        /// code becomes an AcqSysInteropException that keeps the code.
        /// </summary>
        private static Exception MapAcqError(string function, int errorCode)
        {
            string message;

            switch (errorCode)
            {
                // For example, code 100026 from SetLive gives an EntryPointNotFoundException with
                // the message "AcqManager->SetLive entry point not found."
                case 100026:
                    message = String.Format("AcqManager->{0} entry point not found.", function);
                    return new EntryPointNotFoundException(message);

                case 100027:
                    message = String.Format("AcqManager->{0} invalid call, dll not loaded.", function);
                    return new InvalidOperationException(message);

                default:
                    // For example, code 42 from InitMgr gives "AcqManager->InitMgr returned error
                    // [42]." with ErrorCode 42.
                    message = String.Format("AcqManager->{0} returned error [{1}].", function, errorCode.ToString());
                    return new AcqSysInteropException(message, errorCode);
            }
        }

		/// <summary>
		/// Returns the exception instead of throwing it, so each caller throws in its own frame.
		/// </summary>
		protected Exception ValidateEntryState()
		{
			if (isDisposed == true)
			{
				return new ObjectDisposedException(GetType().FullName);
			}

			return null;
		}

		/// <summary>
		/// Returns the mapped driver error of the last call, or null when it succeeded.
		/// </summary>
		protected Exception ValidateManagerStatus(string function)
		{
			int errorCode = Module1.GetAcqManagerLastError(acqManager);

			// Only 0 counts as success; any other value, negative ones included, is mapped to an
			// exception.
			if (errorCode != 0)
			{
				return MapAcqError(function, errorCode);
			}

			return null;
		}

		/// <summary>
		/// Takes the pointer as given. This object then owns it, because Dispose deletes it.
		/// </summary>
		public AcqManager(Ellalin.Metrology.FrameGrabbing.Core.AcqManager* manager)
		{
			this.acqManager = manager;
		}

		public void Load()
		{
			Exception ex = null;

			if (this.isDisposed == true)
			{
				ex = new ObjectDisposedException(this.GetType().FullName);
			}

			if (ex != null)
				throw ex;

            // Load and Free do not check the last error; IsLoaded asks the native side, so it
            // shows the outcome.
            Module1.LoadAcqManager(acqManager);
		}

		public void Free()
		{
			Exception ex = null;

			if (this.isDisposed == true)
			{
				ex = new ObjectDisposedException(this.GetType().FullName);
			}

			if (ex != null)
				throw ex;

            Module1.FreeAcqManager(acqManager);
		}

		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
		public void SetAcqFilePath(Int32 type, string path)
		{
			Exception ex = this.ValidateEntryState();

			if (ex != null)
			{
				throw ex;
			}

			// Auto encoding gives Unicode on Windows, matching the char* parameter; a null path
			// gives a zero pointer.
			IntPtr ptr = Marshal.StringToHGlobalAuto(path);
			char* pathPtr = (char*)ptr.ToPointer();

			try
			{
				Module1.SetAcqManagerFilePath(acqManager, type, pathPtr);
			}
			finally
			{
				// Frees the copy even if the native call throws, before the last error is checked.
				Marshal.FreeHGlobal(ptr);
			}

            ex = this.ValidateManagerStatus("SetAcqFilePath");

            if (ex != null)
                throw ex;
		}

		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
		public void InitMgr(string configFile)
		{
			Exception ex = this.ValidateEntryState();

			if (ex != null)
			{
				throw ex;
			}

			IntPtr ptr = Marshal.StringToHGlobalAuto(configFile);
			char* cFilePtr = (char*)ptr.ToPointer();

			try
			{
				Module1.InitAcqManager(acqManager, cFilePtr);
			}
			finally
			{
				Marshal.FreeHGlobal(ptr);
			}

            ex = this.ValidateManagerStatus("InitMgr");

            if (ex != null)
                throw ex;
		}

		public string DllFileName
		{
			get
			{
				Exception ex = null;

				if (this.isDisposed == true)
				{
					ex = new ObjectDisposedException(this.GetType().FullName);
				}

				if (ex != null)
					throw ex;

                // Builds a new managed string from the native name on every read, unlike the
                // cached device names.
                return new string(Module1.GetAcqManagerDllFileName(acqManager));
			}
			[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
			set
			{
				Exception ex = ValidateEntryState();

				if (ex != null)
				{
					throw ex;
				}

				IntPtr ptr = Marshal.StringToHGlobalAuto(value);
				char* sPtr = (char*)ptr.ToPointer();

                Module1.SetAcqManagerDllFileName(acqManager, sPtr);

				Marshal.FreeHGlobal(ptr);
			}
		}

		public FileVersionInfo DllVersion
		{
			get
			{
				Exception ex = null;

				if (this.isDisposed == true)
				{
					ex = new ObjectDisposedException(this.GetType().FullName);
				}

				if (ex != null)
					throw ex;

				// The cached version is returned only while the dll is loaded;
				// otherwise the result is null.
				if (this.IsLoaded == true)
				{
					// Stays null if only Load was called, because the version is read only by
					// Initialize.
					return this.dllVersion;
				}
				else
				{
					return null;
				}
			}
		}

		public bool IsLoaded
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				Exception ex = null;

				if (this.isDisposed == true)
				{
					ex = new ObjectDisposedException(this.GetType().FullName);
				}

				if (ex != null)
					throw ex;

                // Asks the native manager on every read instead of keeping a flag, so a Free is
                // seen at once.
                return Module1.IsAcqManagerLoaded(acqManager);
			}
		}

		public Boolean IsDisposed
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				// Readable after disposal, unlike the other members.
				return this.isDisposed;
			}
		}

		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
		public UInt32 GetAcqDeviceId(string deviceName)
		{
			Exception ex = ValidateEntryState();

			if (ex != null)
			{
				throw ex;
			}

			UInt32 result = 0;

			// The id lookups copy the name as ANSI for an sbyte* parameter, while the queries and
			// settings use Auto encoding for char*.
			IntPtr ptr = Marshal.StringToHGlobalAnsi(deviceName);
			sbyte* devPtr = (sbyte*)ptr.ToPointer();

			try
			{
				// If an error is reported, the exception leaves through the finally block and
				// result is never returned.
				result = Module1.GetAcqManagerDeviceId(acqManager, devPtr);

                ex = this.ValidateManagerStatus("GetAcqDeviceId");

                if (ex != null)
                    throw ex;
			}
			finally
			{
				Marshal.FreeHGlobal(ptr);
			}

			return result;
		}

		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
		public void AcqDeviceQuery(string query, void* response)
		{
			Exception ex = this.ValidateEntryState();

			if (ex != null)
			{
				throw ex;
			}

			IntPtr ptr = Marshal.StringToHGlobalAuto(query);
			char* qPtr = (char*)ptr.ToPointer();

			try
			{
                Module1.AcqManagerDeviceQuery(acqManager, qPtr, response);

                ex = this.ValidateManagerStatus("AcqDeviceQuery");

                if (ex != null)
                    throw ex;
			}
			finally
			{
				Marshal.FreeHGlobal(ptr);
			}
		}

		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
		public void AcqDeviceSet(string setting, void* value)
		{
			Exception ex = this.ValidateEntryState();

			if (ex != null)
			{
				throw ex;
			}

			IntPtr ptr = Marshal.StringToHGlobalAuto(setting);
			char* cPtr = (char*)ptr.ToPointer();

			try
			{
                // value is passed to the native setting unchanged.
                Module1.AcqManagerDeviceSet(acqManager, cPtr, value);

                ex = this.ValidateManagerStatus("AcqDeviceSet");

                if (ex != null)
                    throw ex;
			}
			finally
			{
				Marshal.FreeHGlobal(ptr);
			}
		}

		public UInt32 GetLastAcqError()
		{
			Exception ex = null;

			if (this.isDisposed == true)
			{
				ex = new ObjectDisposedException(this.GetType().FullName);
			}

			if (ex != null)
				throw ex;

			// The native int is cast to UInt32, so -1 reads as 4294967295.
			return (UInt32)Module1.GetAcqManagerLastError(acqManager);
		}

		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
		public UInt32 GetInputDeviceId(string inputName)
		{
			Exception ex = this.ValidateEntryState();

			if (ex != null)
			{
				throw ex;
			}

			UInt32 result = 0;

			IntPtr ptr = Marshal.StringToHGlobalAnsi(inputName);
			sbyte* inputPtr = (sbyte*)ptr.ToPointer();

			try
			{
                result = Module1.GetAcqManagerInputDeviceId(acqManager, inputPtr);

                ex = this.ValidateManagerStatus("GetInputDeviceId");

                if (ex != null)
                    throw ex;
			}
			finally
			{
				Marshal.FreeHGlobal(ptr);
			}

			return result;
		}

		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
		public void AcqInputDeviceQuery(string query, void* response)
		{
			Exception ex = this.ValidateEntryState();

			if (ex != null)
			{
				throw ex;
			}

			IntPtr ptr = Marshal.StringToHGlobalAuto(query);
			char* qPtr = (char*)ptr.ToPointer();

			try
			{
                Module1.AcqManagerInputDeviceQuery(acqManager, qPtr, response);

                ex = this.ValidateManagerStatus("AcqInputDeviceQuery");

                if (ex != null)
                    throw ex;
			}
			finally
			{
				Marshal.FreeHGlobal(ptr);
			}
		}

		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
		public void AcqInputDeviceSet(string setting, void* value)
		{
			Exception ex = this.ValidateEntryState();

			if (ex != null)
			{
				throw ex;
			}

			IntPtr ptr = Marshal.StringToHGlobalAuto(setting);
			char* sPtr = (char*)ptr.ToPointer();

			try
			{
                Module1.AcqManagerInputDeviceSet(acqManager, sPtr, value);

                ex = this.ValidateManagerStatus("AcqInputDeviceSet");

                if (ex != null)
                    throw ex;
			}
			finally
			{
				Marshal.FreeHGlobal(ptr);
			}
		}

		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
		public UInt32 GetInputModeId(string modeName)
		{
			Exception ex = this.ValidateEntryState();

			if (ex != null)
			{
				throw ex;
			}

			UInt32 result = 0;

			IntPtr ptr = Marshal.StringToHGlobalAnsi(modeName);
			sbyte* modePtr = (sbyte*)ptr.ToPointer();

			try
			{
                result = Module1.GetAcqManagerInputModeId(acqManager, modePtr);

                ex = this.ValidateManagerStatus("GetInputModeId");

                if (ex != null)
                    throw ex;
			}
			finally
			{
				Marshal.FreeHGlobal(ptr);
			}

			return result;
		}

        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
        public void AcqInputModeQuery(string query, void* response)
        {
            Exception ex = this.ValidateEntryState();

            if (ex != null)
            {
                throw ex;
            }

            IntPtr ptr = Marshal.StringToHGlobalAuto(query);
            char* qPtr = (char*)ptr.ToPointer();

            try
            {
                Module1.AcqManagerInputModeQuery(acqManager, qPtr, response);

                ex = this.ValidateManagerStatus("AcqInputModeQuery");

                if (ex != null)
                    throw ex;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
		public void AcqInputModeSet(string setting, void* value)
		{
			Exception ex = this.ValidateEntryState();

			if (ex != null)
			{
				throw ex;
			}

			IntPtr ptr = Marshal.StringToHGlobalAuto(setting);
			char* sPtr = (char*)ptr.ToPointer();

			try
			{
                Module1.AcqManagerInputModeSet(acqManager, sPtr, value);

                ex = this.ValidateManagerStatus("AcqInputModeSet");

                if (ex != null)
                    throw ex;
			}
			finally
			{
				Marshal.FreeHGlobal(ptr);
			}
		}

		public Ellalin.Metrology.FrameGrabbing.Core.AcqManager* GetInternalManager()
		{
			// Returns null after disposal, because Dispose clears the pointer.
			return acqManager;
		}

		/// <summary>
		/// Sets the configuration and device paths and the dll's name, loads the dll, reads the
		/// configuration and keeps the dll's file version. Relative file names are taken from the
		/// paths.
		/// </summary>
		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
		public virtual void Initialize(string configurationPath, string devPath, string dllFileName, string configurationFileName)
		{
			// Order matters: the paths and dll name are set before Load, and the configuration is
			// read only after loading. A step that checks the last error throws and skips the
			// rest.
			this.SetAcqFilePath(0, configurationPath);
			this.SetAcqFilePath(1, devPath);
			this.DllFileName = dllFileName;
			this.Load();
			this.InitMgr(configurationFileName);

			// A null devPath counts as empty. For example, devPath drv and name acq.dll read
			// drv\acq.dll. GetVersionInfo throws if the file is missing, even though the dll is
			// already loaded by then.
			this.dllVersion = FileVersionInfo.GetVersionInfo(System.IO.Path.Combine(devPath ?? String.Empty, dllFileName));
		}

		/// <summary>
		/// Deletes the native manager once.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			// disposing is not used, so the native manager is deleted the same way on any path,
			// and only once; a second call does nothing.
			if (this.isDisposed == false)
			{
				Module1.delete(this.acqManager);
				this.acqManager = null;
				this.isDisposed = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
