/*
 * Reads the calendars of the running Outlook through COM late binding (dynamic) over its MAPI
 * namespace. GetAllCalendarFolders walks every store's folder tree recursively and collects the
 * folders whose default item type is appointments. GetEvents opens each given calendar by its id,
 * restricts the folder's items to the period with recurrences expanded, and turns each appointment
 * into an activity. The activity's group is shared per calendar, or per category. Every COM object
 * obtained is released in a finally block once it is no longer needed, even when reading it
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShift;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	/// <summary>
	/// Reads the calendars of the running Outlook by late binding and turns their appointments into
	/// activities.
	/// </summary>
	public static class OutlookCalendarImporter
	{
		private const string OutlookProgId = "Outlook.Application";
		/// <summary>
		/// The OlItemType value for appointments, compared with each folder's DefaultItemType.
		/// </summary>
		private const int OlAppointmentItem = 1;

		/// <summary>
		/// The calendar folders of every store.
		/// </summary>
		public static List<OutlookCalendarFolder> GetAllCalendarFolders()
		{
			var calendarFolders = new List<OutlookCalendarFolder>();
			dynamic application = null;
			dynamic nameSpace = null;
			try
			{
				// The finally block releases the namespace and the application even when the walk
				// throws. Release skips nulls, so a failure before either variable is set is
				// handled too.
				application = MarshalEx.GetActiveObject(OutlookProgId);
				nameSpace = application.GetNamespace("MAPI");
				foreach (var store in nameSpace.Folders)
				{
					AddCalendarFolders(store, calendarFolders);
				}
			}
			finally
			{
				Release(nameSpace);
				Release(application);
			}

			return calendarFolders;
		}

		/// <summary>
		/// Releases the folder it is given after visiting its subfolders, so each store and
		/// subfolder is released exactly once, by the call that visited it.
		/// </summary>
		private static void AddCalendarFolders(dynamic folder, List<OutlookCalendarFolder> calendarFolders)
		{
			try
			{
				if (folder.DefaultItemType == OlAppointmentItem)
				{
					// Name and EntryID are read here, before the finally block releases the
					// folder.
					calendarFolders.Add(new OutlookCalendarFolder { Name = folder.Name, Id = folder.EntryID });
				}

				foreach (var subfolder in folder.Folders)
				{
					AddCalendarFolders(subfolder, calendarFolders);
				}
			}
			finally
			{
				Release(folder);
			}
		}

		/// <summary>
		/// The appointments of the calendars in the period, recurring ones as their occurrences: in a
		/// group per calendar, or per category when useCategories is on and the appointment has one.
		/// </summary>
		public static Activity[] GetEvents(List<OutlookCalendar> calendars, bool useCategories, Func<Group> createGroup,
			Func<Activity> createActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
		{
			var activities = new List<Activity>();
			// Groups are keyed by calendar id or by category name, and the dictionary is shared
			// across all calendars of one call. Two calendars with the same category therefore put
			// their appointments in one group.
			var groups = new Dictionary<string, Group>();
			dynamic application = null;
			dynamic nameSpace = null;
			try
			{
				application = MarshalEx.GetActiveObject(OutlookProgId);
				nameSpace = application.GetNamespace("MAPI");
				foreach (var calendar in calendars)
				{
					dynamic folder = null;
					dynamic items = null;
					dynamic restrictedItems = null;
					try
					{
						folder = nameSpace.GetFolderFromID(calendar.OutlookCalendarId);
						items = folder.Items;
						// Occurrences of recurring appointments are only listed when the items are
						// sorted by start and include recurrences before they are restricted.
						items.Sort("[Start]");
						items.IncludeRecurrences = true;
						// An appointment is kept when it starts before to and ends after from,
						// which is an overlap test. Restrict takes the dates as text in the
						// current culture's short "g" format.
						restrictedItems = items.Restrict(string.Format("[Start] < '{0}' AND [End] > '{1}'",
							to.ToString("g", CultureInfo.CurrentCulture), from.ToString("g", CultureInfo.CurrentCulture)));
						foreach (var appointment in restrictedItems)
						{
							try
							{
								// A null result is an all-day appointment that belongs to another
								// day, and it is skipped.
								var activity = ToActivity(appointment, calendar, useCategories, groups, createGroup, createActivity, from, to, dayStartShift);
								if (activity != null)
								{
									activities.Add(activity);
								}
							}
							finally
							{
								// Each appointment is released even when converting it throws.
								Release(appointment);
							}
						}
					}
					finally
					{
						// The restricted items, the items and the folder are released in reverse
						// order of acquisition.
						Release(restrictedItems);
						Release(items);
						Release(folder);
					}
				}
			}
			finally
			{
				Release(nameSpace);
				Release(application);
			}

			return activities.ToArray();
		}

		private static Activity ToActivity(dynamic appointment, OutlookCalendar calendar, bool useCategories, Dictionary<string, Group> groups,
			Func<Group> createGroup, Func<Activity> createActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
		{
			// Assigning the dynamic values to typed locals converts them once, so the comparisons
			// below work on a bool and DateTimes.
			bool isAllDay = appointment.AllDayEvent;
			DateTime start = appointment.Start;
			DateTime end = appointment.End;
			// An all-day appointment is kept only on its own shifted day.
			if (isAllDay && from.GetShiftedTime(dayStartShift) != start)
			{
				return null;
			}

			string categories = appointment.Categories;
			// Only the first of Outlook's comma-separated categories names the group: "Team,
			// Travel" gives "Team". Without useCategories, or without categories, the calendar is
			// the group.
			var category = useCategories && !string.IsNullOrEmpty(categories) ? categories.Split(',')[0].Trim() : null;
			string subject = appointment.Subject;
			string location = appointment.Location;

			var activity = createActivity();
			activity.SourceId = appointment.EntryID;
			// A subject "Standup" with location "Room 2" is shown as "Standup (Room 2)". The bare
			// subject goes to AdditionalData.
			activity.DisplayName = subject + (!string.IsNullOrEmpty(location) ? " (" + location + ")" : "");
			activity.AdditionalData = subject;
			// A category group uses the category text as both its key and its name; otherwise the
			// group uses the calendar's id and name. The colour is always the colour of the
			// calendar that first created the group.
			activity.Group = GetGroup(groups, createGroup, category ?? calendar.OutlookCalendarId, category ?? calendar.Name, calendar.Color);
			if (isAllDay)
			{
				// All-day appointments span the whole period and are inactive.
				activity.StartTime = from;
				activity.IsActive = false;
				activity.EndTime = to;
			}
			else
			{
				// Clips the appointment to the period. With from at 08:00, an appointment from
				// 07:30 to 09:00 gives 08:00 to 09:00.
				activity.StartTime = from > start ? from : start;
				activity.EndTime = to < end ? to : end;
			}

			return activity;
		}

		private static Group GetGroup(Dictionary<string, Group> groups, Func<Group> createGroup, string sourceId, string name, int color)
		{
			// A group is created once per key in each GetEvents call. Later lookups return the
			// same instance, which keeps its first name and colour.
			if (!groups.TryGetValue(sourceId, out var group))
			{
				group = createGroup();
				group.SourceId = sourceId;
				group.DisplayName = name;
				group.DisplayKey = name;
				group.Color = color;
				groups.Add(sourceId, group);
			}

			return group;
		}

		private static void Release(object comObject)
		{
			// Accepts null and non-COM values, so the finally blocks can pass variables that were
			// never set.
			if (comObject != null && Marshal.IsComObject(comObject))
			{
				Marshal.ReleaseComObject(comObject);
			}
		}
	}
}
