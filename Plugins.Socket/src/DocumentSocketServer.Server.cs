using System;
using Finkit.ManicTime.Shared.Logging;
using WebSocketSharp.Server;

namespace Plugins.Socket;

public partial class DocumentSocketServer
{
	// Called from the constructor and by the timer, so a server that failed to start is tried again.
	private void EnsureServerStarted()
	{
		if (_webSocketServer is { IsListening: true }) return;

		try
		{
			var webSocketServer = new WebSocketServer(_port);
			webSocketServer.AddWebSocketService<DocumentExtension>("/");
			webSocketServer.Start();
			_webSocketServer = webSocketServer;
		}
		catch (Exception ex)
		{
			ApplicationLog.WriteError(ex);
		}
	}
}
