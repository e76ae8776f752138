// Stand-in for the host's day start shift: a day may start later than midnight. Days are day
// numbers (DateOnly.DayNumber); a day's shifted start is its midnight plus the shift.
using System;
using Finkit.ManicTime.Shared.AppSettings;

namespace Finkit.ManicTime.Shared.DayStartShift
{
	public static class DayStartShiftExtensions
	{
		/// <summary>The settings key of the shift, a time span such as "02:00:00".</summary>
		public const string DayStartShiftKey = "DayStartShift";

		public static TimeSpan GetDayStartShiftAsTimeSpan(this IGlobalAppSettingsSnapshot snapshot)
		{
			return snapshot.Get<TimeSpan?>(DayStartShiftKey) ?? TimeSpan.Zero;
		}

		/// <summary>The shifted start of the day numbered day, in local time.</summary>
		public static DateTime AsStartDateTime(this int day, TimeSpan dayStartShift)
		{
			return DateOnly.FromDayNumber(day).ToDateTime(TimeOnly.MinValue, DateTimeKind.Local) + dayStartShift;
		}

		/// <summary>The shifted start of the day that time falls in.</summary>
		public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift)
		{
			return (time - dayStartShift).Date + dayStartShift;
		}

		/// <summary>The time on the shifted clock, whose days start at midnight.</summary>
		public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift)
		{
			return time - dayStartShift;
		}
	}

	public static class DateTimeHelper
	{
		/// <summary>The host's settings, whose day start shift is the current one.</summary>
		internal static GlobalAppSettings Settings { get; set; }

		/// <summary>The real time of a time on the shifted clock, with the current day start shift.</summary>
		public static DateTime FromUnshiftedDateTime(DateTime time)
		{
			return time + (Settings?.GetSnapshot().GetDayStartShiftAsTimeSpan() ?? TimeSpan.Zero);
		}
	}
}
