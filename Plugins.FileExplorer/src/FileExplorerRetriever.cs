using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Plugins.FileExplorer;

/// <summary>
/// Reports the folder shown in the focused File Explorer window, found among the shell's open
/// windows by its handle.
/// </summary>
[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Current)]
public class FileExplorerRetriever : DocumentRetreiverBase
{
    protected override bool CheckForProcess(ApplicationInfo application)
    {
        // Every explorer.exe window matches here, but one that is not in the shell's window list
        // finds nothing below and gives null.
        return string.Equals(application.ProcessName, "explorer", StringComparison.InvariantCultureIgnoreCase);
    }

    protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
    {
        object shell = null;
        object windows = null;

        try
        {
            // Each COM object taken from the shell is released in a finally block, so none is held
            // after the call.
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
            windows = InvokeMember(shell, "Windows", BindingFlags.InvokeMethod);
            int count = (int)InvokeMember(windows, "Count", BindingFlags.GetProperty);

            // Count is read only once, and an item that comes back null is skipped.
            for (int index = 0; index < count; index++)
            {
                object window = InvokeMember(windows, "Item", BindingFlags.InvokeMethod, index);
                if (window == null)
                {
                    continue;
                }

                try
                {
                    // Both sides are widened to 64 bits, so the comparison holds whatever integer
                    // type HWND comes back as.
                    if (Convert.ToInt64(InvokeMember(window, "HWND", BindingFlags.GetProperty)) == application.WindowHandle.ToInt64())
                    {
                        object folder = InvokeMember(InvokeMember(window, "Document", BindingFlags.GetProperty), "Folder", BindingFlags.GetProperty);
                        object folderItem = InvokeMember(folder, "Self", BindingFlags.GetProperty);

                        return new DocumentInfo()
                        {
                            DocumentGroupName = (string)InvokeMember(folder, "Title", BindingFlags.GetProperty),
                            DocumentName = (string)InvokeMember(folderItem, "Path", BindingFlags.GetProperty),
                            DocumentType = "File"
                        };
                    }
                }
                finally
                {
                    // This also runs when the matching window returns, before the result leaves
                    // the method.
                    Marshal.ReleaseComObject(window);
                }
            }
        }
        catch (Exception exception)
        {
            // Any COM or reflection failure is logged, and the method then gives null, the same as
            // when no window matches.
            ApplicationLog.WriteError(exception);
        }
        finally
        {
            if (windows != null)
            {
                Marshal.ReleaseComObject(windows);
            }

            if (shell != null)
            {
                Marshal.ReleaseComObject(shell);
            }
        }

        return null;
    }

    /// <summary>
    /// Late-bound call through reflection, so no interop assembly for the shell is needed.
    /// </summary>
    private static object InvokeMember(object @object, string member, BindingFlags flags, params object[] arguments)
    {
        // For a COM object the member is looked up by name at run time, so a missing member throws
        // here.
        return @object.GetType().InvokeMember(member, flags, null, @object, arguments);
    }
}
