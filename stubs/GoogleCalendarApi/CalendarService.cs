// Replacement for the Google Calendar API client (Google.Apis.Calendar.v3, not served): only the
// calendar list and event list requests that the Google Calendar timeline makes, on the served
// Google.Apis core, so each request goes over HTTP to the service's base address.
using System;
using System.Collections.Generic;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3
{
	public class CalendarService : BaseClientService
	{
		public CalendarService(Initializer initializer) : base(initializer)
		{
			Events = new EventsResource(this);
			CalendarList = new CalendarListResource(this);
		}

		public EventsResource Events { get; }
		public CalendarListResource CalendarList { get; }

		public override string Name => "calendar";
		public override string BaseUri => BaseUriOverride ?? "https://www.googleapis.com/calendar/v3/";
		public override string BasePath => "calendar/v3/";
		public override IList<string> Features => new string[0];

		public static class Scope
		{
			/// <summary>
			/// The real Calendar API client defines further scopes, such as Calendar and
			/// CalendarEvents.
			/// </summary>
			public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
		}
	}

	public abstract class CalendarRequest<TResponse> : ClientServiceRequest<TResponse>
	{
		protected CalendarRequest(IClientService service) : base(service)
		{
		}

		public override string HttpMethod => "GET";

		[RequestParameter("pageToken", RequestParameterType.Query)]
		public string PageToken { get; set; }

		protected void AddParameter(string name, string type, bool isRequired = false)
		{
			RequestParameters.Add(name, new Parameter { Name = name, ParameterType = type, IsRequired = isRequired });
		}

		protected override void InitParameters()
		{
			base.InitParameters();
			// Only pageToken is registered in this stub, whereas the real Calendar request base
			// also registers the standard parameters such as fields, key and quotaUser.
			AddParameter("pageToken", "query");
		}
	}

	public class EventsResource
	{
		private readonly IClientService _service;

		public EventsResource(IClientService service)
		{
			_service = service;
		}

		public ListRequest List(string calendarId)
		{
			return new ListRequest(_service, calendarId);
		}

		public class ListRequest : CalendarRequest<Events>
		{
			public ListRequest(IClientService service, string calendarId) : base(service)
			{
				CalendarId = calendarId;
				InitParameters();
			}

			[RequestParameter("calendarId", RequestParameterType.Path)]
			public string CalendarId { get; }

			[RequestParameter("timeMin", RequestParameterType.Query)]
			public DateTime? TimeMin { get; set; }

			[RequestParameter("timeMax", RequestParameterType.Query)]
			public DateTime? TimeMax { get; set; }

			/// <summary>Whether recurring events come as their single occurrences.</summary>
			[RequestParameter("singleEvents", RequestParameterType.Query)]
			public bool? SingleEvents { get; set; }

			public override string MethodName => "list";
			public override string RestPath => "calendars/{calendarId}/events";

			protected override void InitParameters()
			{
				base.InitParameters();
				AddParameter("calendarId", "path", true);
				AddParameter("timeMin", "query");
				AddParameter("timeMax", "query");
				// Only four query parameters are mapped in this stub; the real events list request
				// also takes maxResults, orderBy, q, showDeleted and others.
				AddParameter("singleEvents", "query");
			}
		}
	}

	public class CalendarListResource
	{
		private readonly IClientService _service;

		public CalendarListResource(IClientService service)
		{
			_service = service;
		}

		public ListRequest List()
		{
			return new ListRequest(_service);
		}

		public class ListRequest : CalendarRequest<Data.CalendarList>
		{
			public ListRequest(IClientService service) : base(service)
			{
				InitParameters();
			}

			public override string MethodName => "list";
			public override string RestPath => "users/me/calendarList";
		}
	}
}

namespace Google.Apis.Calendar.v3.Data
{
	public class Event
	{
		[JsonProperty("id")] public string Id { get; set; }
		[JsonProperty("summary")] public string Summary { get; set; }
		[JsonProperty("description")] public string Description { get; set; }
		[JsonProperty("location")] public string Location { get; set; }
		[JsonProperty("start")] public EventDateTime Start { get; set; }
		[JsonProperty("end")] public EventDateTime End { get; set; }
	}

	/// <summary>A timed event's time, or an all-day event's date (yyyy-MM-dd).</summary>
	public class EventDateTime
	{
		[JsonProperty("date")] public string Date { get; set; }
		/// <summary>
		/// The real EventDateTime also carries a timeZone field, which this stub does not map.
		/// </summary>
		[JsonProperty("dateTime")] public DateTime? DateTime { get; set; }
	}

	public class Events
	{
		[JsonProperty("items")] public IList<Event> Items { get; set; }
		[JsonProperty("nextPageToken")] public string NextPageToken { get; set; }
	}

	public class CalendarList
	{
		[JsonProperty("items")] public IList<CalendarListEntry> Items { get; set; }
		[JsonProperty("nextPageToken")] public string NextPageToken { get; set; }
	}

	public class CalendarListEntry
	{
		[JsonProperty("id")] public string Id { get; set; }
		[JsonProperty("summary")] public string Summary { get; set; }
		[JsonProperty("backgroundColor")] public string BackgroundColor { get; set; }
	}
}
