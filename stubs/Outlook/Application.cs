// Plain stand-in for a running Outlook, which the host's MarshalEx finds under Outlook's ProgID once
// this assembly is loaded. Only what the Outlook calendar timeline calls: one store whose calendar
// folders and appointments come from the data file that OUTLOOK_DATA_FILE names (the stand-in
// calendar server's events file), and the restriction of the items to a period.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OutlookStandIn
{
	[ProgId("Outlook.Application")]
	public class Application
	{
		private readonly NameSpace _nameSpace;

		public Application()
		{
			var file = Environment.GetEnvironmentVariable("OUTLOOK_DATA_FILE");
			var data = new JObject();
			if (file != null)
			{
				using var reader = new JsonTextReader(File.OpenText(file)) { DateParseHandling = DateParseHandling.None };
				data = JObject.Load(reader);
			}
			_nameSpace = new NameSpace(data);
		}

		public NameSpace GetNamespace(string type) => _nameSpace;
	}

	public class NameSpace
	{
		public NameSpace(JObject data)
		{
			var calendars = (data["calendars"] ?? new JArray()).Select(c => new Folder((string)c["id"], (string)c["summary"], 1,
				(data["events"] ?? new JArray()).Where(e => (string)e["calendarId"] == (string)c["id"]).Select(ToAppointment)));
			Folders = new List<Folder> { new Folder("store", "Outlook Data File", 0, new AppointmentItem[0], calendars.ToArray()) };
		}

		public List<Folder> Folders { get; }

		public Folder GetFolderFromID(string entryId)
		{
			return Folders[0].Folders.FirstOrDefault(f => f.EntryID == entryId)
				?? throw new COMException("The operation failed. An object could not be found.");
		}

		private static AppointmentItem ToAppointment(JToken e)
		{
			var isAllDay = (bool?)e["isAllDay"] == true;
			DateTime Time(string field) => isAllDay
				? DateTime.ParseExact((string)e[field], "yyyy-MM-dd", CultureInfo.InvariantCulture)
				: DateTimeOffset.Parse((string)e[field], CultureInfo.InvariantCulture).LocalDateTime;
			return new AppointmentItem
			{
				EntryID = (string)e["id"],
				Subject = (string)e["subject"],
				Location = (string)e["location"] ?? "",
				Categories = string.Join(", ", (e["categories"] as JArray)?.Values<string>() ?? new string[0]),
				AllDayEvent = isAllDay,
				Start = Time("start"),
				End = Time("end")
			};
		}
	}

	public class Folder
	{
		public Folder(string entryId, string name, int defaultItemType, IEnumerable<AppointmentItem> items, params Folder[] folders)
		{
			EntryID = entryId;
			Name = name;
			DefaultItemType = defaultItemType;
			Items = new Items(items);
			Folders = folders.ToList();
		}

		public string EntryID { get; }
		public string Name { get; }

		/// <summary>1 (appointment) for a calendar folder.</summary>
		public int DefaultItemType { get; }

		public Items Items { get; }
		public List<Folder> Folders { get; }
	}

	public class Items : IEnumerable
	{
		private static readonly Regex Condition = new Regex(@"\[(\w+)\]\s*(<|>)\s*'([^']*)'");
		private List<AppointmentItem> _items;

		public Items(IEnumerable<AppointmentItem> items)
		{
			_items = items.ToList();
		}

		public bool IncludeRecurrences { get; set; }

		/// <summary>Sorts by start, the one property the timeline sorts by.</summary>
		public void Sort(string property)
		{
			_items = _items.OrderBy(i => i.Start).ToList();
		}

		/// <summary>The items that meet every condition of a filter such as "[Start] &lt; 'date' AND [End] &gt; 'date'".</summary>
		public Items Restrict(string filter)
		{
			var conditions = Condition.Matches(filter).Select(m => (Property: typeof(AppointmentItem).GetProperty(m.Groups[1].Value),
				Operator: m.Groups[2].Value, Value: DateTime.Parse(m.Groups[3].Value, CultureInfo.CurrentCulture))).ToArray();
			return new Items(_items.Where(item => conditions.All(c =>
			{
				var compared = ((DateTime)c.Property.GetValue(item)).CompareTo(c.Value);
				return c.Operator == "<" ? compared < 0 : compared > 0;
			})));
		}

		public IEnumerator GetEnumerator() => _items.GetEnumerator();
	}

	public class AppointmentItem
	{
		public string EntryID { get; set; }
		public string Subject { get; set; }
		public string Location { get; set; }
		public string Categories { get; set; }
		public bool AllDayEvent { get; set; }
		public DateTime Start { get; set; }
		public DateTime End { get; set; }
	}
}
