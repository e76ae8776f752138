/*
 * Checks the Acrobat plug-in's retriever three times: it returns null for every window, writes
 * nothing to the log for a non-Acrobat process, writes an error on the first Acrobat window, and
 * adds nothing more on a later Acrobat window.
 */
using Xunit;
using static Plugins.Tests.TestHost;

namespace Plugins.Tests
{
	public class AcrobatTests
	{
		[Fact]
		public void AcrobatGivesNoDocumentHere_LogsTheComFailureOnceAndStopsAsking()
		{
			var retriever = Start(typeof(Acrobat.PluginRegistrator)).Retriever();
			using var log = CaptureLog();

			Assert.Null(retriever.GetDocument(Window("notepad", "Report.pdf - Adobe Acrobat")));
			Assert.Equal("", log.ToString());

			Assert.Null(retriever.GetDocument(Window("Acrobat", "Report.pdf - Adobe Acrobat")));
			var logged = log.ToString();
			Assert.Contains("ERROR", logged);

			Assert.Null(retriever.GetDocument(Window("acrobat", "Other.pdf - Adobe Acrobat")));
			Assert.Equal(logged, log.ToString());
		}
	}
}
