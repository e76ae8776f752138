// Stand-in for the host's helper classes that the plug-ins call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace Finkit.ManicTime.Shared.Helpers
{
	public static class IOHelper
	{
		/// <summary>Runs action, trying again a few times while the file is in use.</summary>
		public static void PerformIOActionWithRetry(Action action)
		{
			for (var attempt = 1; ; attempt++)
			{
				try
				{
					action();
					return;
				}
				catch (IOException) when (attempt < 3)
				{
					Thread.Sleep(100);
				}
			}
		}
	}

	public static class UrlHelper
	{
		private static readonly Regex Url = new Regex(@"\b(?:https?|ftp)://\S+", RegexOptions.IgnoreCase);

		/// <summary>The first absolute URL in text, or null.</summary>
		public static Uri ExtractUrl(string text)
		{
			var match = text == null ? Match.Empty : Url.Match(text);
			return match.Success && Uri.TryCreate(match.Value, UriKind.Absolute, out var url) ? url : null;
		}
	}

	public static class EnumerableExtensions
	{
		public static void Each<T>(this IEnumerable<T> items, Action<T> action)
		{
			foreach (var item in items)
			{
				action(item);
			}
		}
	}

	public static class ThreadHelper
	{
		public static void QueueUserWorkItem(Action action)
		{
			ThreadPool.QueueUserWorkItem(_ => action());
		}
	}

	public static class ColorHelper
	{
		/// <summary>The host's colour: 0xRRGGBB.</summary>
		public static int RgbValuesToColor(int red, int green, int blue)
		{
			return (red << 16) | (green << 8) | blue;
		}
	}

	public static class DateTimeExtensions
	{
		public static string FormatIso8601(this DateTime time)
		{
			return time.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}

namespace Finkit.ManicTime.Shared.Json
{
	public static class JsonSettings
	{
		public static Newtonsoft.Json.JsonSerializerSettings Default { get; } = new Newtonsoft.Json.JsonSerializerSettings();
	}
}
