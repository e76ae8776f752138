// Stand-in for the host's tracker side: what a document retriever is asked and answers.
using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
	public interface IDocumentRetreiver
	{
		DocumentInfo GetDocument(ApplicationInfo application);
	}

	public enum DocumentCacheOption
	{
		NoCache,
		Enabled,
		BasedOnWindowTitle,
		CacheByTitle,
		OnApplicationStart,
		UpdateUntilApplicationInfoChanged
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class DocumentRetreiverAttribute : Attribute
	{
		public DocumentCacheOption DocumentCacheOption { get; set; }

		/// <summary>Retrievers are asked in ascending CallOrder.</summary>
		public int CallOrder { get; set; }
	}

	/// <summary>The foreground window the host asks about.</summary>
	public class ApplicationInfo
	{
		public string ProcessName { get; set; }
		public int ProcessId { get; set; }
		public string WindowTitle { get; set; }
		public IntPtr WindowHandle { get; set; }
	}

	public class DocumentInfo
	{
		public string DocumentGroupName { get; set; }
		public string DocumentName { get; set; }
		public string DocumentType { get; set; }
		public string Title { get; set; }
	}
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
	public abstract class DocumentRetreiverBase : IDocumentRetreiver
	{
		public DocumentInfo GetDocument(ApplicationInfo application)
		{
			return CheckForProcess(application) ? GetDocumentInfo(application) : null;
		}

		protected abstract bool CheckForProcess(ApplicationInfo application);

		protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);
	}
}

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
	public enum ApplicationStatus
	{
		Private,
		NeedsClassification
	}

	public class ActiveProcess
	{
		public string ProcessName { get; set; }
		public int ProcessId { get; set; }
	}

	/// <summary>Tells the host how the foreground application's activity is to be treated.</summary>
	public interface IApplicationStatusProvider
	{
		ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle);
	}
}

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
	/// <summary>A document kept for the window it was found for.</summary>
	public class DocumentCache
	{
		private readonly ApplicationInfo _application;
		private readonly DocumentCacheOption _option;

		public DocumentCache(ApplicationInfo applicationInfo, DocumentInfo documentInfo, DocumentCacheOption option)
		{
			_application = applicationInfo;
			_option = option;
			Document = documentInfo;
		}

		public DocumentInfo Document { get; }

		public bool IsUpToDate()
		{
			return _option != DocumentCacheOption.NoCache;
		}

		/// <summary>The same process and window title.</summary>
		public bool IsMatch(ApplicationInfo applicationInfo)
		{
			return applicationInfo.ProcessId == _application.ProcessId
				&& string.Equals(applicationInfo.ProcessName, _application.ProcessName, StringComparison.OrdinalIgnoreCase)
				&& applicationInfo.WindowTitle == _application.WindowTitle;
		}
	}
}
