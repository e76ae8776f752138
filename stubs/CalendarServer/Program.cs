// Stand-in calendar server: the calendar timelines can't reach Microsoft Graph or Google Calendar
// here. It listens on 127.0.0.1 on the port it is given and, for a bearer token, answers Graph's
// GET /v1.0/me/calendarview with the events that overlap startDateTime to endDateTime, from the
// events file it is given, read anew for each request:
//   { "calendars": [ { "id": "work", "summary": "Work", "backgroundColor": "#3366cc" } ],
//     "events": [ { "calendarId": "work", "id": "e1", "subject": "Standup", "location": "Room 2",
//                   "description": "", "categories": [ "Team" ], "isAllDay": false,
//                   "start": "2026-12-14T09:00:00+01:00", "end": "2026-12-14T09:30:00+01:00" } ] }
// All-day events give dates ("2026-12-14"), which start at local midnight.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalendarServer
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			var port = 0;
			if (args.Length != 2 || !int.TryParse(args[0], out port))
			{
				Console.Error.WriteLine("usage: CalendarServer <port> <events file>");
				Environment.Exit(2);
			}
			Start(port, Path.GetFullPath(args[1]));
			Console.WriteLine($"serving {args[1]} on http://127.0.0.1:{port}/");
			Thread.Sleep(Timeout.Infinite);
		}

		public static HttpListener Start(int port, string eventsFile)
		{
			var listener = new HttpListener();
			listener.Prefixes.Add($"http://127.0.0.1:{port}/");
			listener.Start();
			Task.Run(async () =>
			{
				while (listener.IsListening)
				{
					var context = await listener.GetContextAsync();
					_ = Task.Run(() => Answer(context, eventsFile));
				}
			});
			return listener;
		}

		private static void Answer(HttpListenerContext context, string eventsFile)
		{
			int status;
			JToken body;
			try
			{
				// Times stay as written, with their offsets.
				using var reader = new JsonTextReader(File.OpenText(eventsFile)) { DateParseHandling = DateParseHandling.None };
				(status, body) = Respond(context.Request, JObject.Load(reader));
			}
			catch (Exception e)
			{
				(status, body) = (500, Error(500, e.Message));
			}
			var bytes = Encoding.UTF8.GetBytes(body.ToString());
			context.Response.StatusCode = status;
			context.Response.ContentType = "application/json; charset=utf-8";
			context.Response.OutputStream.Write(bytes);
			context.Response.Close();
		}

		private static (int, JToken) Respond(HttpListenerRequest request, JObject data)
		{
			var authorization = request.Headers["Authorization"] ?? "";
			if (!authorization.StartsWith("Bearer ") || authorization.Length == "Bearer ".Length)
			{
				return (401, Error(401, "A bearer token is needed."));
			}

			var path = request.Url.AbsolutePath;
			var query = request.QueryString;
			var calendars = (JArray)data["calendars"] ?? new JArray();
			if (path == "/v1.0/me/calendarview")
			{
				var events = Overlapping(data, null, query["startDateTime"], query["endDateTime"]);
				return (200, new JObject { ["value"] = new JArray(events.Select(ToGraph)) });
			}
			if (path == "/calendar/v3/users/me/calendarList")
			{
				return (200, new JObject { ["kind"] = "calendar#calendarList", ["items"] = calendars });
			}
			const string calendarsPath = "/calendar/v3/calendars/";
			if (path.StartsWith(calendarsPath) && path.EndsWith("/events"))
			{
				var calendarId = Uri.UnescapeDataString(path.Substring(calendarsPath.Length, path.Length - calendarsPath.Length - "/events".Length));
				if (calendars.All(c => (string)c["id"] != calendarId))
				{
					return (404, Error(404, "Not Found"));
				}
				var events = Overlapping(data, calendarId, query["timeMin"], query["timeMax"]);
				return (200, new JObject { ["kind"] = "calendar#events", ["items"] = new JArray(events.Select(ToGoogle)) });
			}
			return (404, Error(404, "Not Found"));
		}

		private static JToken[] Overlapping(JObject data, string calendarId, string from, string to)
		{
			var start = Time(from);
			var end = Time(to);
			return (data["events"] ?? new JArray())
				.Where(e => calendarId == null || (string)e["calendarId"] == calendarId)
				.Where(e => Time((string)e["start"]) < end && Time((string)e["end"]) > start)
				.ToArray();
		}

		// A '+' of an offset that the client left unescaped reads as a space in the query.
		private static DateTimeOffset Time(string text)
		{
			return DateTimeOffset.Parse(text.Replace(' ', '+'), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
		}

		private static bool IsAllDay(JToken e) => (bool?)e["isAllDay"] == true;

		// Graph gives times without offset in UTC; an all-day event's times are its dates' midnights.
		private static JObject ToGraph(JToken e)
		{
			JObject When(string field) => new JObject
			{
				["dateTime"] = IsAllDay(e)
					? (string)e[field] + "T00:00:00.0000000"
					: Time((string)e[field]).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture),
				["timeZone"] = "UTC"
			};

			return new JObject
			{
				["id"] = e["id"],
				["subject"] = e["subject"],
				["location"] = new JObject { ["displayName"] = (string)e["location"] ?? "" },
				["categories"] = e["categories"] ?? new JArray(),
				["isAllDay"] = IsAllDay(e),
				["start"] = When("start"),
				["end"] = When("end")
			};
		}

		private static JObject ToGoogle(JToken e)
		{
			JObject When(string field) => new JObject { [IsAllDay(e) ? "date" : "dateTime"] = (string)e[field] };

			return new JObject
			{
				["id"] = e["id"],
				["summary"] = e["subject"],
				["description"] = e["description"],
				["location"] = e["location"],
				["start"] = When("start"),
				["end"] = When("end")
			};
		}

		private static JObject Error(int code, string message)
		{
			return new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } };
		}
	}
}
