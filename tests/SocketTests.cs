/*
 * Checks the socket plug-in by acting as a browser extension: WebSocket clients connect to a local
 * port and send JSON messages describing a page. SendAndWait sends a message and then polls the
 * host's document retriever for the given window, retrying when the connection dropped before
 * anything arrived. Every client goes into a list and is disposed only in Dispose, so connections
 * stay open while a test waits. Status asks the host's application status provider how a process
 * is classified.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Xunit;
using static Plugins.Tests.TestHost;

namespace Plugins.Tests
{
	public class SocketTests : IDisposable
	{
		private readonly PluginHost _host = Start(typeof(Socket.PluginRegistrator));
		private readonly List<ClientWebSocket> _clients = new List<ClientWebSocket>();

		// The connections stay open while the test waits: as a browser's do, so no message is
		// cut off by the close. A message that comes while the server is still opening the
		// connection is lost with the connection, so where the connection was dropped and no
		// document came, connect again and send again, as a browser's extension does.
		private async Task<DocumentInfo> SendAndWait(string message, ApplicationInfo window)
		{
			for (var attempt = 0; attempt < 3; attempt++)
			{
				var client = new ClientWebSocket();
				_clients.Add(client);
				await client.ConnectAsync(new Uri("ws://127.0.0.1:8080/"), CancellationToken.None);
				// This receive is started before sending and is not awaited; it completes only
				// once the server sends or closes, which marks a dropped connection.
				var dropped = client.ReceiveAsync(new byte[16], CancellationToken.None);
				await client.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
				var document = WaitForDocument(window);
				// It retries only when no document came and the connection is already gone; after
				// three such attempts the result is null.
				if (document != null || !dropped.IsCompleted)
				{
					return document;
				}
			}
			return null;
		}

		public void Dispose()
		{
			_clients.ForEach(client => client.Dispose());
		}

		private DocumentInfo WaitForDocument(ApplicationInfo window)
		{
			// Up to 100 polls 50 ms apart, about five seconds, before giving up with null.
			for (var i = 0; i < 100; i++)
			{
				var document = _host.Retriever().GetDocument(window);
				if (document != null)
				{
					return document;
				}
				Thread.Sleep(50);
			}
			return null;
		}

		private ApplicationStatus? Status(string processName, int processId)
		{
			var process = new ActiveProcess { ProcessName = processName, ProcessId = processId };
			// No window handle is passed, only the process name and id.
			return _host.Services.GetInstance<IApplicationStatusProvider>().GetApplicationStatus(process, IntPtr.Zero);
		}

		[Fact]
		public async Task BrowserMessageGivesTheWebsiteAndPrivacyOfItsProcess()
		{
			// Before any message, the browser process counts as private.
			Assert.Equal(ApplicationStatus.Private, Status("brave.exe", 4242));

			var document = await SendAndWait("{\"ProcessName\":\"brave.exe\",\"ProcessId\":4242,\"Url\":\"https://example.org/a?b=1\",\"Title\":\"A\",\"IsPrivate\":false}",
				Window("brave.exe", "A", 4242));

			Assert.Equal(("example.org", "https://example.org/a?b=1", "website", "A"),
				(document.DocumentGroupName, document.DocumentName, document.DocumentType, document.Title));
			// A non-private message for id 4242 sets that process to need classification; a window
			// with another id gets no document and stays private.
			Assert.Equal(ApplicationStatus.NeedsClassification, Status("brave.exe", 4242));
			Assert.Null(_host.Retriever().GetDocument(Window("brave.exe", "B", 4243)));
			Assert.Equal(ApplicationStatus.Private, Status("brave.exe", 4243));
		}

		[Fact]
		public async Task MessageWithoutProcessIdIsFoundByMappedProcessName_DocumentTypeDocumentGroupsByFileName()
		{
			// The message has no process id, and the expected document is found for a chrome.exe
			// window from "Brave.exe"; the group is the file name taken from the document path.
			var document = await SendAndWait("{\"ProcessName\":\"Brave.exe\",\"DocumentType\":\"document\",\"Document\":\"C:/Docs/report.docx\",\"Title\":\"R\"}",
				Window("chrome.exe", "R", 77));

			Assert.Equal(("report.docx", "C:/Docs/report.docx", "document"),
				(document.DocumentGroupName, document.DocumentName, document.DocumentType));
			// Mapping by name leaves that window's process private.
			Assert.Equal(ApplicationStatus.Private, Status("chrome.exe", 77));
		}
	}
}
