/*
 * Checks the AutoCAD, Inventor and Visio plug-ins' retrievers against a busy application: the
 * nested classes carry those applications' ProgIDs and throw a COMException with the retry-later
 * HRESULT when created. Through reflection, the test puts an answer for a title into the
 * retriever's Dictionary<string, DocumentInfo> field. It then expects null for another process,
 * that answer for the plug-in's process and title, and null for a title with no answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Xunit;
using static Plugins.Tests.TestHost;

namespace Plugins.Tests
{
	public class ComTrackerTests
	{
		/// <summary>
		/// RPC_E_SERVERCALL_RETRYLATER, the HRESULT of a busy COM server. The hex literal is above
		/// int.MaxValue, so unchecked is needed to keep its bits as a negative int.
		/// </summary>
		private const int ServerCallRetryLater = unchecked((int)0x8001010A);

		// Running applications that answer "busy, retry later" to every call.
		[ProgId("AutoCAD.Application")]
		public class BusyAutoCAD
		{
			public BusyAutoCAD() => throw new COMException("busy", ServerCallRetryLater);
		}

		[ProgId("Inventor.Application")]
		public class BusyInventor
		{
			public BusyInventor() => throw new COMException("busy", ServerCallRetryLater);
		}

		[ProgId("Visio.Application")]
		public class BusyVisio
		{
			public BusyVisio() => throw new COMException("busy", ServerCallRetryLater);
		}

		[Theory]
		[InlineData(typeof(AutoCAD.PluginRegistrator), "acad")]
		[InlineData(typeof(AutoDeskInventor.PluginRegistrator), "Inventor")]
		[InlineData(typeof(Visio.PluginRegistrator), "VISIO")]
		public void OtherProcessGivesNoDocument_BusyApplicationGivesTheAnswerKeptForTheTitle(Type plugin, string processName)
		{
			var retriever = Start(plugin).Retriever();
			var kept = new DocumentInfo { DocumentName = @"C:\Plans\Plan.dwg" };
			// Single throws unless the retriever has exactly one private instance field of this
			// type.
			var answers = (Dictionary<string, DocumentInfo>)retriever.GetType()
				.GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
				.Single(f => f.FieldType == typeof(Dictionary<string, DocumentInfo>))
				.GetValue(retriever);
			// The dictionary is keyed by window title.
			answers["Plan.dwg"] = kept;

			Assert.Null(retriever.GetDocument(Window("notepad", "Plan.dwg")));
			// Assert.Same proves the very instance put in the dictionary came back.
			Assert.Same(kept, retriever.GetDocument(Window(processName, "Plan.dwg")));
			// Even for the right process, a title with no entry gives null.
			Assert.Null(retriever.GetDocument(Window(processName, "Other.dwg")));
		}
	}
}
