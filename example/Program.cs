// Does the host's part and no more: builds every [Plugin] class of the plug-in assemblies through
// the host stand-in, prints what each one registered, then answers commands from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Newtonsoft.Json.Linq;

// The stand-in Outlook is running once its assembly is loaded.
Assembly.Load("OutlookStandIn");

// The data folder comes from PLUGINS_DATA_DIR, or else example-data relative to the working
// directory. GetFullPath makes it absolute for both the host and the printed line.
var dataDir = Path.GetFullPath(Environment.GetEnvironmentVariable("PLUGINS_DATA_DIR") ?? "example-data");
var host = new PluginHost(dataDir);
var settingsFile = Path.Combine(dataDir, "settings.json");
// Each top-level property of settings.json becomes one host setting, with its JSON value passed
// through. Without the file there are no settings.
if (File.Exists(settingsFile))
{
	foreach (var setting in JObject.Parse(File.ReadAllText(settingsFile)).Properties())
	{
		host.Settings.Set(setting.Name, setting.Value);
	}
}

// Plug-in assemblies are matched by file name in the program's own folder and loaded in name
// order, so the listing is the same on every run.
foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*Plugins.*.dll").OrderBy(f => f))
{
	foreach (var pluginType in PluginHost.FindPlugins(Assembly.LoadFrom(file)))
	{
		host.Load(pluginType);
		Console.WriteLine(pluginType.FullName);
		// Registrations holds what the last Load added. Clearing it after printing means each
		// plug-in type lists only its own registrations.
		foreach (var registration in host.Registrations)
		{
			Console.WriteLine("  " + registration);
		}
		host.Registrations.Clear();
	}
}
Console.WriteLine("data folder: " + dataDir);

string line;
// ReadLine returns null at the end of input, which ends the loop just as quit does.
while ((line = Console.ReadLine()) != null)
{
	// The line splits into at most four words, so the window title keeps its spaces: "document
	// code 1234 My file - Editor" gives code, 1234 and "My file - Editor".
	var words = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
	if (words.Length == 0)
	{
		continue;
	}
	if (words[0] == "quit")
	{
		break;
	}
	// A document command whose process id is not a number falls through to the usage text.
	if (words[0] == "document" && words.Length >= 3 && int.TryParse(words[2], out var processId))
	{
		Document(new ApplicationInfo { ProcessName = words[1], ProcessId = processId, WindowTitle = words.Length > 3 ? words[3] : "" });
		continue;
	}
	// Splitting into five keeps the timeline JSON, which may contain spaces, whole as the fifth
	// word.
	var timelineWords = line.Split(' ', 5, StringSplitOptions.RemoveEmptyEntries);
	if ((words[0] == "dayview" || words[0] == "activities") && timelineWords.Length == 5)
	{
		try
		{
			var stored = JObject.Parse(timelineWords[4]);
			// The type name picks the timeline type. The JSON supplies the timeline key and its
			// stored properties.
			var timeline = host.Timelines.CreateTimeline(timelineWords[1], (string)stored["TimelineKey"], (JObject)stored["Properties"]);
			if (words[0] == "dayview")
			{
				DayView(timeline, DateTime.Parse(timelineWords[2], CultureInfo.InvariantCulture), DateTime.Parse(timelineWords[3], CultureInfo.InvariantCulture));
			}
			else
			{
				// The first and last days are passed as DateOnly day numbers.
				var activities = host.Timelines.ActivityFetcher(timeline.TimelineType.Name).Enumerate(timeline,
					DateOnly.Parse(timelineWords[2], CultureInfo.InvariantCulture).DayNumber, DateOnly.Parse(timelineWords[3], CultureInfo.InvariantCulture).DayNumber, null, false);
				Print(activities);
			}
		}
		catch (Exception e)
		{
			// GetBaseException shows the innermost cause, such as a parse error wrapped in another
			// exception.
			Console.WriteLine("error: " + e.GetBaseException().Message);
		}
		continue;
	}
	Console.WriteLine("commands: document <process name> <process id> <window title...>");
	Console.WriteLine("          dayview <timeline type name> <from> <to> <timeline JSON>");
	Console.WriteLine("          activities <timeline type name> <first day> <last day> <timeline JSON>");
	Console.WriteLine("          quit");
}

// BeginLoad reports through a callback. The TaskCompletionSource turns that callback into a result
// the caller waits on, and TrySetResult ignores any second call.
void DayView(Timeline timeline, DateTime from, DateTime to)
{
	var done = new TaskCompletionSource<(DayViewLoadResult, Exception)>();
	host.Timelines.DayViewLoader(timeline.TimelineType.Name).BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, from, to,
		(results, error) => done.TrySetResult((results?[timeline], error)));
	// Task.Result blocks this thread until the loader's callback runs. With an error, results may
	// be null, hence results?[timeline].
	var (result, exception) = done.Task.Result;
	if (exception != null)
	{
		// The loader's error is rethrown so that the command loop prints it.
		throw exception;
	}
	Print(result.Activities);
}

void Print(IEnumerable<Activity> activities)
{
	foreach (var activity in activities)
	{
		Console.WriteLine($"{activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm} | {activity.DisplayName} | group {activity.Group?.DisplayName} | {(activity.IsActive ? "active" : "inactive")}");
	}
	Console.WriteLine("end of activities");
}

void Document(ApplicationInfo application)
{
	var found = false;
	// Retrievers run in ascending CallOrder from their attribute, and a type without the attribute
	// counts as 0. Every retriever that finds a document is printed, not only the first.
	var retrievers = host.Services.GetAllInstances<IDocumentRetreiver>()
		.OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0);
	foreach (var retriever in retrievers)
	{
		try
		{
			var document = retriever.GetDocument(application);
			if (document == null)
			{
				continue;
			}
			found = true;
			Console.WriteLine($"{retriever.GetType().Name}: group {document.DocumentGroupName}, name {document.DocumentName}, type {document.DocumentType}, title {document.Title}");
		}
		catch (Exception e)
		{
			// The host keeps asking the other retrievers when one fails.
			ApplicationLog.WriteError(e);
		}
	}
	if (!found)
	{
		Console.WriteLine("no document");
	}
	// Each status provider gets the process name and id, and IntPtr.Zero as the window handle.
	var process = new ActiveProcess { ProcessName = application.ProcessName, ProcessId = application.ProcessId };
	foreach (var provider in host.Services.GetAllInstances<IApplicationStatusProvider>())
	{
		Console.WriteLine($"{provider.GetType().Name}: status {provider.GetApplicationStatus(process, IntPtr.Zero)}");
	}
}
