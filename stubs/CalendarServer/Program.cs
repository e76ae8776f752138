// Stand-in calendar server: the calendar timelines can't reach Microsoft Graph, Exchange Web
// Services (EWS) or Google Calendar here. It listens on 127.0.0.1 on the port it is given and, for a
// bearer token, answers Graph's GET /v1.0/me/calendarview with the events that overlap
// startDateTime to endDateTime, a page at a time, from the events file it is given, read anew for
// each request:
//   { "calendars": [ { "id": "work", "summary": "Work", "backgroundColor": "#3366cc" } ],
//     "events": [ { "calendarId": "work", "id": "e1", "subject": "Standup", "location": "Room 2",
//                   "description": "", "categories": [ "Team" ], "isAllDay": false,
//                   "start": "2026-12-14T09:00:00+01:00", "end": "2026-12-14T09:30:00+01:00" } ] }
// All-day events give dates ("2026-12-14"), which start at local midnight.
// For a Basic user name and password, it answers EWS's FindItem (POST /EWS/Exchange.asmx) with the
// events of every calendar that overlap the request's CalendarView. EWS is asked over https: the
// next port (port + 1) relays each TLS connection to the HTTP listener, with a self-signed
// certificate for 127.0.0.1 that is made at start and written as calendar-server.pem into the
// folder that SSL_CERT_DIR names, where the .NET client on Linux trusts it.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalendarServer
{
	public static class Program
	{
		private const string EwsPath = "/EWS/Exchange.asmx";
		// Graph's default page size for calendar views.
		private const int PageSize = 10;
		private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
		private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
		private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";

		// One certificate for the process, so that the file holds the one that every listener shows;
		// its subject is new at each start, since two certificates of one subject in the folder
		// confuse the chain builder.
		private static readonly Lazy<X509Certificate2> Certificate = new Lazy<X509Certificate2>(() =>
		{
			using var key = RSA.Create(2048);
			var request = new CertificateRequest($"CN=calendar-server-{Guid.NewGuid():N}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			var names = new SubjectAlternativeNameBuilder();
			names.AddIpAddress(IPAddress.Loopback);
			request.CertificateExtensions.Add(names.Build());
			var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
			var folder = Environment.GetEnvironmentVariable("SSL_CERT_DIR");
			if (!string.IsNullOrEmpty(folder))
			{
				Directory.CreateDirectory(folder);
				File.WriteAllText(Path.Combine(folder, "calendar-server.pem"), certificate.ExportCertificatePem());
			}
			return certificate;
		});

		public static void Main(string[] args)
		{
			var port = 0;
			if (args.Length != 2 || !int.TryParse(args[0], out port))
			{
				Console.Error.WriteLine("usage: CalendarServer <port> <events file>");
				Environment.Exit(2);
			}
			Start(port, Path.GetFullPath(args[1]));
			Console.WriteLine($"serving {args[1]} on http://127.0.0.1:{port}/ and https://127.0.0.1:{port + 1}/");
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
			var tls = new TcpListener(IPAddress.Loopback, port + 1);
			tls.Start();
			_ = Certificate.Value;
			Task.Run(async () =>
			{
				while (true)
				{
					var client = await tls.AcceptTcpClientAsync();
					_ = Task.Run(() => Relay(client, port));
				}
			});
			return listener;
		}

		private static async Task Relay(TcpClient client, int httpPort)
		{
			using (client)
			using (var http = new TcpClient())
			using (var secure = new SslStream(client.GetStream()))
			{
				await secure.AuthenticateAsServerAsync(Certificate.Value);
				await http.ConnectAsync(IPAddress.Loopback, httpPort);
				var plain = http.GetStream();
				// Either side's end ends the relay.
				await Task.WhenAny(secure.CopyToAsync(plain), plain.CopyToAsync(secure));
			}
		}

		private static void Answer(HttpListenerContext context, string eventsFile)
		{
			int status;
			object body;
			try
			{
				// Times stay as written, with their offsets.
				using var reader = new JsonTextReader(File.OpenText(eventsFile)) { DateParseHandling = DateParseHandling.None };
				var data = JObject.Load(reader);
				if (context.Request.Url.AbsolutePath == EwsPath)
				{
					(status, body) = FindItem(context, data);
				}
				else
				{
					(status, body) = Respond(context.Request, data);
				}
			}
			catch (Exception e)
			{
				(status, body) = (500, Error(500, e.Message));
			}
			var bytes = Encoding.UTF8.GetBytes(body.ToString());
			context.Response.StatusCode = status;
			context.Response.ContentType = body is XDocument ? "text/xml; charset=utf-8" : "application/json; charset=utf-8";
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
				// A page of at most PageSize events; the next page's link skips the ones given.
				var events = Overlapping(data, null, query["startDateTime"], query["endDateTime"]);
				var skip = int.Parse(query["$skip"] ?? "0");
				var page = new JObject { ["value"] = new JArray(events.Skip(skip).Take(PageSize).Select(ToGraph)) };
				if (events.Length > skip + PageSize)
				{
					page["@odata.nextLink"] = $"{request.Url.GetLeftPart(UriPartial.Path)}?startDateTime={Uri.EscapeDataString(query["startDateTime"])}&endDateTime={Uri.EscapeDataString(query["endDateTime"])}&$skip={skip + PageSize}";
				}
				return (200, page);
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

		// The WCF client sends its Basic credentials only after the challenge.
		private static (int, XDocument) FindItem(HttpListenerContext context, JObject data)
		{
			var authorization = context.Request.Headers["Authorization"] ?? "";
			var user = authorization.StartsWith("Basic ")
				? Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring("Basic ".Length))).Split(':', 2)
				: new string[0];
			if (user.Length != 2 || user[0] == "" || user[1] == "")
			{
				context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"CalendarServer\"");
				return (401, new XDocument());
			}

			var find = XDocument.Load(context.Request.InputStream);
			var view = find.Descendants(Messages + "CalendarView").Single();
			var idOnly = find.Descendants(Types + "BaseShape").Any(shape => shape.Value == "IdOnly");
			var items = Overlapping(data, null, (string)view.Attribute("StartDate"), (string)view.Attribute("EndDate")).Select(e =>
				new XElement(Types + "CalendarItem",
					new XElement(Types + "ItemId", new XAttribute("Id", (string)e["id"])),
					idOnly ? null : new[]
					{
						new XElement(Types + "Subject", (string)e["subject"]),
						e["categories"]?.HasValues == true ? new XElement(Types + "Categories", e["categories"].Select(c => new XElement(Types + "String", (string)c))) : null,
						// An all-day event's dates are local midnights.
						new XElement(Types + "Start", Time((string)e["start"]).UtcDateTime),
						new XElement(Types + "End", Time((string)e["end"]).UtcDateTime),
						new XElement(Types + "IsAllDayEvent", IsAllDay(e)),
						new XElement(Types + "Location", (string)e["location"])
					}));
			return (200, new XDocument(
				new XElement(Soap + "Envelope",
					new XAttribute(XNamespace.Xmlns + "s", Soap),
					new XAttribute(XNamespace.Xmlns + "m", Messages),
					new XAttribute(XNamespace.Xmlns + "t", Types),
					new XElement(Soap + "Body",
						new XElement(Messages + "FindItemResponse",
							new XElement(Messages + "ResponseMessages",
								new XElement(Messages + "FindItemResponseMessage",
									new XAttribute("ResponseClass", "Success"),
									new XElement(Messages + "ResponseCode", "NoError"),
									new XElement(Messages + "RootFolder",
										new XElement(Types + "Items", items)))))))));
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

		private static DateTimeOffset Time(string text)
		{
			return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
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
