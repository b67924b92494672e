// Stand-in for the common library (Ellalin.Metrology.Common): only the members the wrapper calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Ellalin.Metrology.Common
{
	/// <summary>
	/// Read-only indexer over a list that its owner keeps filling.
	/// </summary>
	public class ReadOnlyListIndexer<T> : ReadOnlyCollection<T>
	{
		public ReadOnlyListIndexer(IList<T> list) : base(list)
		{
		}
	}

	/// <summary>
	/// Base of configurable objects handed across application domains.
	/// </summary>
	public abstract class ConfigurableMbrObject : MarshalByRefObject, IDisposable
	{
		public abstract void Dispose();
	}
}

namespace Ellalin.Metrology.Common.Logging
{
	/// <summary>
	/// A logger; the wrapper only asks for one.
	/// </summary>
	public interface ILog
	{
	}

	public static class LogManager
	{
		private class Logger : ILog
		{
		}

		public static ILog GetLogger(Type type)
		{
			return new Logger();
		}
	}
}
