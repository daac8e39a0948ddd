/*
 * Reports the project open in Microsoft Project as the current document for windows of the WINPROJ
 * process. GetDocumentInfo calls GetMsProject, which reads the running application's active
 * project through late-bound COM and builds a DocumentInfo from its full path. Each result is
 * stored by window title. When Project rejects the call as busy, the last result for that title is
 * returned instead.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.MsProject
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.AlwaysRetrieve)]
    public class MsProjectRetriever : DocumentRetreiverBase
    {
        private const uint ServerCallRetryLaterError = 0x8001010A;
        /// <summary>
        /// Keyed by window title; entries are only overwritten, never removed.
        /// </summary>
        private readonly Dictionary<string, DocumentInfo> _cache = new Dictionary<string, DocumentInfo>();

        protected override bool CheckForProcess(ApplicationInfo application)
        {
            return string.Equals(application.ProcessName, "WINPROJ", StringComparison.InvariantCultureIgnoreCase);
        }

        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            try
            {
                var documentInfo = GetMsProject();
                // A null result is stored too, so a later busy call for this title also yields
                // null.
                _cache[application.WindowTitle] = documentInfo;
                return documentInfo;
            }
            catch (COMException exception) when ((uint)exception.ErrorCode == ServerCallRetryLaterError)
            {
                // Project is busy; the document last seen under this title is reported instead.
                return _cache.GetValueOrDefault(application.WindowTitle);
            }
        }

        private DocumentInfo GetMsProject()
        {
            object projectApp = null;
            try
        {
            // Fails with an exception when Project is not running; GetDocumentInfo catches only
            // the busy error, so that exception reaches its caller.
            projectApp = MarshalEx.GetActiveObject("MSProject.Application");
            var  activeProject = projectApp.GetType().InvokeMember("ActiveProject", System.Reflection.BindingFlags.GetProperty, null, projectApp , null);
            var fullName = (string)activeProject.GetType().InvokeMember("FullName", System.Reflection.BindingFlags.GetProperty, null, activeProject , null);
            if(string.IsNullOrEmpty(fullName)) return null;
            var documentInfo = new DocumentInfo();         
            // For example, C:\Plans\Site.mpp gives the group name Site.mpp, while the document
            // name keeps the full path.
            documentInfo.DocumentGroupName = System.IO.Path.GetFileName(fullName);
            documentInfo.DocumentName = fullName;
            documentInfo.DocumentType = "Microsoft Project 365";
            return documentInfo;
        } 
        finally
        {
            if (projectApp != null)
            {
                Marshal.FinalReleaseComObject(projectApp);
            }
        }
        }
    }
}
