using System;
using System.IO;
using System.Linq;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Xunit;

// The log, the socket port and the running applications are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugins.Tests
{
	/// <summary>Starts a plug-in the way the host does, in a data folder of its own.</summary>
	public static class TestHost
	{
		public static PluginHost Start(Type pluginType, Action<PluginHost> beforeLoad = null)
		{
			var host = new PluginHost(Path.Combine(Path.GetTempPath(), "plugins-tests", Guid.NewGuid().ToString("N")));
			beforeLoad?.Invoke(host);
			host.Load(pluginType);
			return host;
		}

		public static IDocumentRetreiver Retriever(this PluginHost host)
		{
			return host.Services.GetAllInstances<IDocumentRetreiver>().Single();
		}

		public static ApplicationInfo Window(string processName, string title, int processId = 1)
		{
			return new ApplicationInfo { ProcessName = processName, ProcessId = processId, WindowTitle = title };
		}

		/// <summary>Collects what the log gets until disposed.</summary>
		public static LogCapture CaptureLog()
		{
			return new LogCapture();
		}

		public sealed class LogCapture : IDisposable
		{
			private readonly TextWriter _previous = ApplicationLog.Writer;
			private readonly StringWriter _writer = new StringWriter();

			public LogCapture()
			{
				ApplicationLog.Writer = _writer;
			}

			public override string ToString()
			{
				return _writer.ToString();
			}

			public void Dispose()
			{
				ApplicationLog.Writer = _previous;
			}
		}
	}
}
