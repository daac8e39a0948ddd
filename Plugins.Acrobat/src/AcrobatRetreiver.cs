/*
 * Reports the file open in Adobe Acrobat as the tracked document by asking the Windows shell,
 * through late-bound COM calls, for Acrobat's active document and converting its file URL to a
 * Windows path. Lookups are cached per window title, and each COM object obtained is released
 * afterwards, on success or failure.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Plugins.Acrobat
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Current)]
    public class AcrobatRetreiver : DocumentRetreiverBase
    {
        /// <summary>
        /// Title and result from the last lookup; a repeated title reuses the stored result,
        /// including a null one.
        /// </summary>
        private string myOldWindowTitle;
        private DocumentInfo myOldDocumentInfo;

        protected override bool CheckForProcess(ApplicationInfo application)
        {
            return string.Equals(application.ProcessName, "Acrobat", StringComparison.InvariantCultureIgnoreCase);
        }

        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            if (this.myOldWindowTitle == application.WindowTitle)
            {
                return this.myOldDocumentInfo;
            }

            this.myOldDocumentInfo = this.GetFileNameFromWindow();

            this.myOldWindowTitle = application.WindowTitle;

            return this.myOldDocumentInfo;
        }

        private DocumentInfo GetFileNameFromWindow()
        {
            object shellWindows = null;
            object windowObj = null;
            object appWnd = null;
            object activeDoc = null;
            object fullName = null;

            try
            {
                shellWindows = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
                // FindWindowSW is invoked with a null argument array; a null result is treated as
                // Acrobat not running.
                windowObj = InvokeMember(shellWindows, "FindWindowSW", BindingFlags.InvokeMethod, null);

                if (windowObj == null)
                {
                    ApplicationLog.WriteInfo("Window object is null. Acrobat is not running.");
                    return null;
                }

                // Walks application, active document, then FullName; the intermediate objects are
                // kept so the finally block can release them.
                appWnd = InvokeMember(windowObj, "Application", BindingFlags.InvokeMethod);
                activeDoc = InvokeMember(appWnd, "ActiveDoc", BindingFlags.InvokeMethod);
                fullName = InvokeMember(activeDoc, "FullName", BindingFlags.GetProperty);

                if (fullName != null)
                {
                    string filePath = fullName.ToString();

                    // Only file URLs yield a result; any other name falls through to the null
                    // return.
                    if (filePath.StartsWith("file:///"))
                    {
                        filePath = filePath.Substring(8, 1) + ":" + filePath.Substring(9);
                        filePath = filePath.Replace('/', '\\');

                        return new DocumentInfo()
                            {
                            DocumentGroupName = Path.GetFileName(filePath),
                            DocumentName = filePath,
                            DocumentType = "acrobat"
                        };
                    }
                }
            }
            catch (Exception exception)
            {
                // Errors are logged and swallowed, so the caller receives null rather than an
                // exception.
                ApplicationLog.WriteError(exception);
            }
            finally
            {
                // Releases the COM references in reverse order of acquisition; each check skips
                // objects never obtained because an earlier step failed or returned early.
                if (activeDoc != null)
                {
                    Marshal.ReleaseComObject(activeDoc);
                }

                if (appWnd != null)
                {
                    Marshal.ReleaseComObject(appWnd);
                }

                if (windowObj != null)
                {
                    Marshal.ReleaseComObject(windowObj);
                }

                if (shellWindows != null)
                {
                    Marshal.ReleaseComObject(shellWindows);
                }
            }

            return null;
        }

        private static object InvokeMember(object @object, string member, BindingFlags flags, params object[] arguments)
        {
            return @object.GetType().InvokeMember(member, flags, null, @object, arguments);
        }
    }
}
