/*
 * Holds the four names Initialize needs to start an acquisition controller: the dll file name, the
 * configuration file name, the configuration path and the device path. It is a plain mutable
 * holder with no validation, and AcqController's Initialize overload unpacks it field by field.
 */
using System;

namespace Ellalin.Metrology.FrameGrabbing.Interop
{
	public class AcquisitionModulePathInfo
	{
		#region Fields

		private string dllFileName;
		private string configFileName;
		private string configurationPath;
		private string devPath;

		#endregion Fields

		#region Constructors

		/// <summary>
		/// The argument order differs from Initialize: file names come first, paths last.
		/// </summary>
		public AcquisitionModulePathInfo(string dllFileName, string configFileName, 
										 string configurationPath, string devPath)
		{
			this.dllFileName = dllFileName;
			this.configFileName = configFileName;
			this.configurationPath = configurationPath;
			this.devPath = devPath;
		}

		/// <summary>
		/// The two paths stay null here, unlike the empty strings set by the parameterless
		/// constructor. Initialize then passes null paths to the path setter, and the version
		/// lookup treats a null device path as empty.
		/// </summary>
		public AcquisitionModulePathInfo(string dllFileName, string configFileName)
		{
			this.dllFileName = dllFileName;
			this.configFileName = configFileName;
		}

		public AcquisitionModulePathInfo()
		{
			this.dllFileName = String.Empty;
			this.configFileName = String.Empty;
			this.configurationPath = String.Empty;
			this.devPath = String.Empty;
		}

		#endregion Constructors

		#region Properties

		public string DllFileName
		{
			get 
			{
				return this.dllFileName;
			}
			set 
			{
				this.dllFileName = value;
			}
		}

		public string ConfigFileName
		{
			get 
			{
				return this.configFileName;
			}
			set 
			{
				this.configFileName = value;
			}
		}

		public string ConfigurationPath
		{
			get 
			{
				return this.configurationPath;
			}
			set 
			{
				this.configurationPath = value;
			}
		}

		public string DevPath
		{
			get 
			{
				return this.devPath;
			}
			set 
			{
				this.devPath = value;
			}
		}

		#endregion Properties
	}
}
