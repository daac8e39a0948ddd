using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.AutoCAD
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.PerProcess)]
    public class AutoCADRetriever : DocumentRetreiverBase
    {
        private const uint RpcServerCallRetryLater = 0x8001010A;

        private readonly Dictionary<string, DocumentInfo> dictionary = new();

        protected override bool CheckForProcess(ApplicationInfo application)
        {
            // Matches the process name without extension or case, so "ACAD" and "acad" both
            // qualify.
            return string.Equals(application.ProcessName, "acad", StringComparison.OrdinalIgnoreCase);
        }

        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            try
            {
                var documentInfo = GetObject();
                dictionary[application.WindowTitle] = documentInfo;
                return documentInfo;
            }
            catch (COMException exception) when ((uint)exception.ErrorCode == RpcServerCallRetryLater)
            {
                // AutoCAD is busy; the document last seen under this title is reported instead.
                return dictionary.GetValueOrDefault(application.WindowTitle);
            }
        }

        private DocumentInfo? GetObject()
        {
            DocumentInfo? result = null;
            dynamic? application = null;

            try
            {
                application = MarshalEx.GetActiveObject("AutoCAD.Application");
                dynamic doc = application.ActiveDocument;
                var fullName = doc.FullName as string;

                // An unsaved drawing has no path, so no document is reported rather than one with
                // an empty name.
                if (string.IsNullOrEmpty(fullName))
                {
                    return null;
                }

                result = new DocumentInfo();
                // The folder becomes the group, so "C:\Jobs\A\plan.dwg" groups under "C:\Jobs\A".
                result.DocumentGroupName = System.IO.Path.GetDirectoryName(fullName);
                result.DocumentName = fullName;
            }
            finally
            {
                // Released even on early return or exception; the document object itself is not
                // released here.
                if (application != null)
                {
                    Marshal.ReleaseComObject(application);
                }
            }

            return result;
        }

    }
}
