using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Plugins.Tests
{
	/// <summary>The stand-in calendar server, and the host's day view and activity search.</summary>
	public static class Calendars
	{
		/// <summary>
		/// At counts its hours from this date's local midnight.
		/// </summary>
		public static readonly DateTime Day = new DateTime(2026, 12, 14);

		/// <summary>
		/// Gives the days since 1 January of year 1, the int day form the activity fetcher takes.
		/// The time of day is dropped, so any time on Day gives the same number.
		/// </summary>
		public static int DayNumber(DateTime date) => DateOnly.FromDateTime(date).DayNumber;

		/// <summary>A local time of Day, as the events file writes it.</summary>
		public static string At(double hours) => new DateTimeOffset(Day.AddHours(hours)).ToString("o");

		public static JObject Event(string calendarId, string subject, string start, string end, string location = null, string[] categories = null, bool isAllDay = false)
		{
			return JObject.FromObject(new { calendarId, id = subject, subject, location, categories, isAllDay, start, end });
		}

		/// <summary>The events file of the stand-in calendar server and Outlook.</summary>
		public static string EventsFile(JObject[] calendars, params JObject[] events)
		{
			// A fresh GUID file name under the temp folder keeps the files of different tests
			// apart.
			var file = Path.Combine(Path.GetTempPath(), "plugins-tests", Guid.NewGuid().ToString("N") + ".json");
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, new JObject { ["calendars"] = new JArray(calendars), ["events"] = new JArray(events) }.ToString());
			return file;
		}

		/// <summary>Starts the stand-in calendar server on a free port and its https on the next; returns its http address.</summary>
		public static string StartServer(JObject[] calendars, params JObject[] events)
		{
			var file = EventsFile(calendars, events);
			for (var attempt = 1; ; attempt++)
			{
				// Binding port 0 lets the OS pick a free port, which is released before the server
				// takes it. Another listener can take that port or the next one in between, hence
				// the retries.
				var probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				var port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
				try
				{
					CalendarServer.Program.Start(port, file);
					return $"http://127.0.0.1:{port}";
				}
				catch (SocketException) when (attempt < 5)
				{
					// The next port was taken.
				}
			}
		}

		public static Timeline Timeline(this PluginHost host, string timelineTypeName, string timelineKey, object properties)
		{
			// The anonymous object becomes a JObject. CreateTimeline stores each JSON scalar as
			// its plain value and anything else as a JToken, and it throws if no factory was
			// registered for the type name.
			return host.Timelines.CreateTimeline(timelineTypeName, timelineKey, JObject.FromObject(properties));
		}

		/// <summary>Each timeline's day-view activities, or its error, once every timeline reported.</summary>
		public static Dictionary<Timeline, (Activity[] Activities, Exception Error)> DayView(this PluginHost host, DateTime from, DateTime to, params Timeline[] timelines)
		{
			var reported = new Dictionary<Timeline, (Activity[], Exception)>();
			var done = new TaskCompletionSource();
			// Only the loader for the first timeline's type is asked, and every timeline goes to
			// it with a null timestamp.
			host.Timelines.DayViewLoader(timelines[0].TimelineType.Name).BeginLoad(timelines.ToDictionary(t => t, t => (object)null), from, to, (results, error) =>
			{
				// The lock keeps callbacks arriving on several threads from writing the dictionary
				// at once. A later callback overwrites the entries it reports again.
				lock (reported)
				{
					// A null results, as with an error, records the error against every timeline,
					// with null activities.
					foreach (var timeline in results?.Keys ?? (IEnumerable<Timeline>)timelines)
					{
						reported[timeline] = (results?[timeline]?.Activities, error);
					}
					// Completion needs an entry for every timeline. For example, two timelines
					// reported one per callback finish on the second call.
					if (reported.Count == timelines.Length)
					{
						done.TrySetResult();
					}
				}
			});
			// The test fails unless every timeline reports within 30 seconds, so the dictionary is
			// returned only when complete.
			Assert.True(done.Task.Wait(TimeSpan.FromSeconds(30)));
			return reported;
		}

		public static Activity[] ActivitySearch(this PluginHost host, Timeline timeline, DateTime firstDay, DateTime lastDay)
		{
			// Passes no query and matchAdditionalData false. ToArray runs the enumeration here, so
			// fetch errors surface in this call.
			return host.Timelines.ActivityFetcher(timeline.TimelineType.Name).Enumerate(timeline, DayNumber(firstDay), DayNumber(lastDay), null, false).ToArray();
		}

		/// <summary>
		/// Gives the day of month and local time of each end, for example "14 09:00-14 10:30
		/// Standup [Work]", with " inactive" when IsActive is false. A null Group throws.
		/// </summary>
		public static string Shown(Activity a) =>
			$"{a.StartTime.LocalDateTime:dd HH:mm}-{a.EndTime.LocalDateTime:dd HH:mm} {a.DisplayName} [{a.Group.DisplayName}]{(a.IsActive ? "" : " inactive")}";
	}
}
