// Stand-in for the host's application log: writes each entry as one line to Writer.
using System;
using System.IO;

namespace Finkit.ManicTime.Shared.Logging
{
	public static class ApplicationLog
	{
		private static readonly object Gate = new object();

		public static TextWriter Writer { get; set; } = Console.Error;

		public static void WriteError(Exception exception)
		{
			Write($"ERROR {exception.GetType().Name}: {exception.Message}");
		}

		public static void WriteInfo(string format, params object[] args)
		{
			Write("INFO " + string.Format(format, args));
		}

		private static void Write(string line)
		{
			lock (Gate)
			{
				Writer.WriteLine(line);
			}
		}
	}
}
