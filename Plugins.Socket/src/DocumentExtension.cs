/*
 * Receives JSON messages over the WebSocket and stores each one in a shared static cache. Messages
 * are keyed by process id, or by lowercased process name when no id is sent.
 */
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Plugins.Socket;

public class DocumentExtension : WebSocketBehavior
{
	public DocumentExtension() => IgnoreExtensions = true;

	protected override void OnMessage(MessageEventArgs e)
	{
		var message = e.Data;
		var browserMessage = JsonConvert.DeserializeObject<BrowserMessage>(message)!;
		if (!browserMessage.ProcessId.HasValue)
		{
			// Name keys are lowercased here to match the lowercased lookup in GetBrowserMessage.
			DocumentSocketServer.DocumentCacheByProcessName![browserMessage.ProcessName!.ToLower()] = browserMessage;
			return;
		}
		DocumentSocketServer.DocumentCacheById![browserMessage.ProcessId.Value] = browserMessage;
	}

	protected override void OnOpen(){}
	protected override void OnClose(CloseEventArgs e){}
	protected override void OnError(WebSocketSharp.ErrorEventArgs e){}
}
