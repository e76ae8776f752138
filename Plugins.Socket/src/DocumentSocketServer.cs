/*
 * Owns the WebSocket listener and two static caches of browser messages, and answers tracker
 * queries from them. The constructor creates both caches, starts the server, and runs a
 * five-second timer that calls EnsureServerStarted again. Lookups try the process id cache first
 * and fall back to the name cache. The message found is turned either into a DocumentInfo, with
 * plain URLs treated as websites, or into a privacy answer that defaults to private.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using WebSocketSharp.Server;

namespace Plugins.Socket;

public partial class DocumentSocketServer
{
	public static LruCache<int?, BrowserMessage>? DocumentCacheById { get; private set; }
	public static LruCache<string, BrowserMessage>? DocumentCacheByProcessName { get; private set; }
	/// <summary>
	/// Routes several browser executables to one cache key: "Chrome.exe" is lowercased to
	/// "chrome.exe", mapped to "brave.exe", and looked up under that name.
	/// </summary>
	public static Dictionary<string, string> _mapProcessNames = new()
	{
		["chrome.exe"] = "brave.exe",
		["msedge.exe"] = "brave.exe",
		["firefox.exe"] = "brave.exe",
		["comet.exe"] = "brave.exe",
	};

	private int _port;
	private WebSocketServer _webSocketServer;

	public DocumentSocketServer()
	{
		_port = 8080;
		var delay = TimeSpan.FromMinutes(5);
		// The properties are static, so constructing another instance replaces both caches and any
		// entries they held.
		DocumentCacheById = new LruCache<int?, BrowserMessage>(null, delay, null, null, null, true);
		DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(null, delay, null, null, null, true);

		// Start the WebSocket server
		EnsureServerStarted();

		// Calls EnsureServerStarted again every 5000 ms; the timer is kept in no field and is
		// never stopped here.
		var timer = new System.Timers.Timer
		{
			AutoReset = true,
			Interval = 5000
		};
		timer.Elapsed += OnCleaningTimerElapsed;
		timer.Start();
	}

	// Public providers
	public static DocumentInfo? GetDocument(string processName, int? processId)
	{
		var browserMessage = GetBrowserMessage(processName, processId);
		if (browserMessage is null) return null;

		return GetDocument(browserMessage);
	}

	private static DocumentInfo? GetDocument(BrowserMessage browserMessage)
	{
		// A message without DocumentType is reclassified and passed back in; by then DocumentType
		// is set, so this branch recurses only once.
		if (browserMessage.DocumentType is null)
		{
			return ClassifyAndGetDocument(browserMessage);
		}

		// A sent DocumentName wins; otherwise the name is derived from Document, and a null result
		// makes the whole lookup return null.
		var document = browserMessage.DocumentName ?? GetDocumentName(browserMessage.Document, browserMessage.DocumentType);
		if (document is null) return null;

		// The group likewise prefers the sent value; unlike the name, a null group still yields a
		// DocumentInfo.
		var group = browserMessage.DocumentGroup ?? GetDocumentGroup(document, browserMessage.DocumentType);

		var documentInfo = new DocumentInfo
		{
			DocumentGroupName = group,
			DocumentName = document,
			DocumentType = browserMessage.DocumentType,
			Title = browserMessage.Title
		};
		return documentInfo;
	}

	private static DocumentInfo? ClassifyAndGetDocument(BrowserMessage browserMessage)
	{
		// Overwrites DocumentType and Document on the passed message, replacing any Document it
		// carried with its Url.
		browserMessage.DocumentType = "website";
		browserMessage.Document = browserMessage.Url;
		return GetDocument(browserMessage);
	}

	/// <summary>
	/// For websites, returns the string form of the URL that UrlHelper extracts, or null when none
	/// is found; other types pass the path through unchanged.
	/// </summary>
	private static string? GetDocumentName(string? path, string documentType)
	{
		if (documentType == "website")
		{
			var url = UrlHelper.ExtractUrl(path);
			if (url is null) return null;

			return url.ToString();
		}

		return path;
	}

	private static string? GetDocumentGroup(string? path, string documentType)
	{
		if (documentType == "website")
		{
			var url = UrlHelper.ExtractUrl(path);
			if (url is null) return null;

			return url.Host;
		}
		else if (documentType == "document")
		{
			// Groups documents by file name, e.g. Path.GetFileName("C:\\docs\\a.txt") gives
			// "a.txt"; websites use the URL host, and other types use the path itself.
			return Path.GetFileName(path);
		}

		return path;
	}

	/// <summary>
	/// Only an explicit IsPrivate of false returns false; a missing message or a missing flag both
	/// count as private.
	/// </summary>
	public static bool IsPrivate(string processName, int? processId)
	{
		var browserMessage = GetBrowserMessage(processName, processId);
		if (browserMessage is null)
			return true; // inconclusive, mark as private until we know better

		if (browserMessage.IsPrivate.HasValue)
			return browserMessage.IsPrivate.Value;

		return true; // no privacy information, mark as private until we know better
	}

	// Private helpers
	private static BrowserMessage? GetBrowserMessage(string processName, int? processId)
	{
		// The id cache wins whenever it has an entry, and the name cache is consulted only
		// otherwise. Both caches stay null until a DocumentSocketServer has been constructed.
		var documentFromId = DocumentCacheById!.GetValueOrDefault(processId);
		if (documentFromId is null)
		{
			// The mapped name, or the lowercased input when unmapped, is lowercased to match the
			// keys DocumentExtension stores.
			return DocumentCacheByProcessName!.GetValueOrDefault(
				_mapProcessNames.GetValueOrDefault(processName.ToLower())?.ToLower() ??
				processName.ToLower()
			);
		}

		return documentFromId;
	}

	/// <summary>
	/// Each tick only re-runs EnsureServerStarted; no cache entries are removed here.
	/// </summary>
	private void OnCleaningTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
	{
		EnsureServerStarted();
	}
}
