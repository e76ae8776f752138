using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Plugins.Visio;

/// <summary>
/// Sets document info for processes that matches 'Visio' process name.
/// 
/// You can change this as you like and retrieve more document information specific for process.
/// For more information reflect on existing classes extending this one for existing document
/// understanding.
/// 
/// This example works for Visio.
/// </summary>
[DocumentRetreiver( DocumentCacheOption = DocumentCacheOption.CacheByTitle )]
public class VisioRetriever : DocumentRetreiverBase
{
	private const uint RpcServerCallRetryLater = 0x8001010A;

	/// <inheritdoc />
	protected override bool CheckForProcess( ApplicationInfo application )
	{
		return string.Equals( application.ProcessName, "Visio", StringComparison.OrdinalIgnoreCase );
	}

	/// <inheritdoc />
	protected override DocumentInfo GetDocumentInfo( ApplicationInfo application )
	{
		try
		{
			var di = GetActiveVisioDoc();
			fileDocuments[application.WindowTitle] = di;
			return di;
		}
		catch ( COMException ex ) when ( (uint) ex.ErrorCode == RpcServerCallRetryLater )
		{
			// Visio is busy: the document kept for this window title is given instead.
			fileDocuments.TryGetValue( application.WindowTitle, out var di );
			return di;
		}
	}

	private DocumentInfo GetActiveVisioDoc()
	{
		dynamic activeComObject = null;
		try
		{
			activeComObject = MarshalEx.GetActiveObject( "Visio.Application" );
			var applicationWrapper = new ReflectionDynamicWrapper( activeComObject );
			var windows = applicationWrapper.Windows;
			var windowsWrapper = new ReflectionDynamicWrapper( windows );
			var activeWindow = windowsWrapper.ActiveWindow;

			if ( string.IsNullOrWhiteSpace( activeWindow ) )
			{
				return null;
			}

			var di = new DocumentInfo
			{
				DocumentGroupName = Path.GetFileNameWithoutExtension( activeWindow ),
				DocumentName = activeWindow,
				DocumentType = "Visio"
			};
			return di;
		}
		finally
		{
			if ( activeComObject != null )
			{
				Marshal.ReleaseComObject( activeComObject );
			}
		}
	}

	private readonly Dictionary<string, DocumentInfo> fileDocuments = new();
}
