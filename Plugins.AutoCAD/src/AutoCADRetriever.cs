/*
 * Reports the drawing open in a running AutoCAD instance as document info when the tracked process
 * name matches the configured AutoCAD name. The overriding GetDocumentInfo calls the parameterless
 * helper, which attaches to the COM object, reads ActiveDocument.FullName and then releases that
 * object. Each answer is stored by window title, so a busy-server COM error can be answered from
 * the stored entry.
 */
using System;
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Common.Win32.COM;
using Plugins.AutoCAD.Properties;

namespace Plugins.AutoCAD
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Enabled)]
    public class AutoCADRetriever : DocumentRetreiverBase
    {
        /// <summary>
        /// COMException.ErrorCode is a signed int, so the catch casts it to uint before comparing
        /// with this value.
        /// </summary>
        const uint ServerCallRetryLaterErrorCode = 0x8001010A;

        /// <summary>
        /// Keyed by window title. Entries are added or overwritten but never removed, and null
        /// answers are stored as well.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, DocumentInfo> cache = new System.Collections.Generic.Dictionary<string, DocumentInfo>();

        protected override bool CheckForProcess(ApplicationInfo application)
        {
            return String.Equals(application.ProcessName, Resources.ACADProcessName, StringComparison.OrdinalIgnoreCase);
        }

        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            try
            {
                var documentInfo = GetDocumentInfo();
                // A null answer is stored too, so a later busy error for this title returns null.
                cache[application.WindowTitle] = documentInfo;
                return documentInfo;
            }
            catch (COMException ex) when ((uint)ex.ErrorCode == ServerCallRetryLaterErrorCode)
            {
                // AutoCAD is busy, so the answer kept for this window title is given instead.
                cache.TryGetValue(application.WindowTitle, out var documentInfo);
                // When the title has no entry, TryGetValue leaves documentInfo null. Other COM
                // errors propagate.
                return documentInfo;
            }
        }
        
        DocumentInfo GetDocumentInfo()
        {
            DocumentInfo result;
            dynamic comObject = null;
            
            try
            {
                // Only this top-level reference is released in the finally block; activeDocument
                // is not released here.
                comObject = MarshalEx.GetActiveObject(Resources.ACADComObject);

                var activeDocument = ReflectionDynamicWrapperExtension
                    .ToReflectionDynamicWrapper(comObject)
                    .ActiveDocument;

                var fullPath = ReflectionDynamicWrapperExtension
                    .ToReflectionDynamicWrapper(activeDocument)
                    .FullName;
                
                // The finally block still runs on this early return, so the COM object is
                // released.
                if (String.IsNullOrEmpty(fullPath))
                {
                    return null;
                }
                
                // For example, the path C:\Plans\Floor.dwg gives the group name "Floor", and the
                // full path becomes the document name.
                result = new DocumentInfo
                {
                    DocumentGroupName = System.IO.Path.GetFileNameWithoutExtension(fullPath),
                    DocumentName = fullPath,
                    DocumentType = Resources.ACADDocumentType
                };
            }
            finally
            {
                if (comObject != null)
                {
                    Marshal.ReleaseComObject(comObject);
                }
            }
            
            return result;
        }
    }
}
