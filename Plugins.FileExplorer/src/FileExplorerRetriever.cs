using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Plugins.FileExplorer
{
    /// <summary>
    /// Documents are cached per document group, so folders sharing a group name may reuse one
    /// cached entry.
    /// </summary>
    [DocumentRetreiverAttribute(DocumentCacheOption = DocumentCacheOption.SameDocumentGroup)]
    public class FileExplorerRetriever : DocumentRetreiverBase
    {
        private const uint RPC_E_SERVERCALL_RETRYLATER = 0x8001010A;

        protected override bool CheckForProcess(ApplicationInfo application)
        {
            // Only the file manager process is handled; the name match ignores case.
            return string.Equals(application.ProcessName, "explorer", StringComparison.OrdinalIgnoreCase);
        }

        private readonly Dictionary<string, DocumentInfo> directoryPathToDocuments = new Dictionary<string, DocumentInfo>();

        /// <summary>
        /// Keeps each answer for its window; while the shell answers "retry later", the window's
        /// last answer is given instead.
        /// </summary>
        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            try
            {
                return directoryPathToDocuments[application.WindowTitle ?? ""] = GetCurrentFolderPath(application);
            }
            catch (COMException ex) when ((uint)ex.ErrorCode == RPC_E_SERVERCALL_RETRYLATER)
            {
                return directoryPathToDocuments.GetValueOrDefault(application.WindowTitle ?? "");
            }
        }

        internal DocumentInfo GetCurrentFolderPath(ApplicationInfo application)
        {
            object shell = null;
            try
            {
                string directoryPath = null;

                var shellType = Type.GetTypeFromProgID("Shell.Application");
                if (shellType == null || (shell = Activator.CreateInstance(shellType)) == null)
                    return null;
                dynamic shellDynamic = shell;
                var windows = shellDynamic.Windows();
                int count = windows.Count;

                // Each window is read once through late-bound COM calls, so a missing member fails
                // at run time, not at build time.
                var shellWindowsInstances = Enumerable.Range(0, count)
                    .Select(x =>
                    {
                        var window = windows.Item(x);
                        return new
                        {
                            Path = (string) window.Path,
                            LocationUrl = (string) window.LocationUrl,
                            WindowHandle = (IntPtr) window.HWND,
                            IsBusy = (bool) window.Busy,
                            FileName = Path.GetFileName((string) window.FullName),
                        };
                    })
                    .Where(x =>
                        x.WindowHandle == application.WindowHandle &&
                        !x.IsBusy &&
                        x.FileName.EqualsIgnoringCase("explorer.exe") &&
                        !string.IsNullOrEmpty(x.LocationUrl))
                    .Select(x => new
                        {
                            Path = x.Path,
                            LocationUrl = new Uri(x.LocationUrl).LocalPath,
                        })
                    .ToArray();

                // Exactly one match means the path is used as is; zero matches yields no document.
                if (shellWindowsInstances.Length == 1)
                    directoryPath = shellWindowsInstances.Single().Path;
                else if (shellWindowsInstances.Length > 1)
                {
                    // When several shell windows share this handle, a title that parses as an
                    // absolute URI gives the folder directly.
                    if (Uri.TryCreate(application.WindowTitle, UriKind.Absolute, out var uri))
                        directoryPath = uri.LocalPath;
                    else
                    {
                        // Keeps windows whose location path equals the window title, merged by
                        // Path; one survivor picks that path, otherwise the raw title is used.
                        var shellWindowsFiltered = shellWindowsInstances
                            .Where(x => IsWindowTitle(x.LocationUrl))
                            .DistinctBy(x => x.Path)
                            .ToArray();

                        directoryPath = shellWindowsFiltered.Length == 1 ? shellWindowsFiltered.Single().Path : application.WindowTitle;
                    }
                }
                else
                    return null;

                if (string.IsNullOrEmpty(directoryPath))
                    return null;

                // For a drive root such as "C:\" the file name is empty, so the whole path becomes
                // the group name.
                string directoryName = Path.GetFileName(directoryPath);
                return new DocumentInfo
                {
                    DocumentGroupName = (!string.IsNullOrEmpty(directoryName) ? directoryName : directoryPath)?.TrimStart('\\'),
                    DocumentName = directoryPath,
                    DocumentType = "Folder",
                };
            }
            finally
            {
                // The shell object is released even when a COM call throws, including a
                // retry-later rejection from a busy shell.
                if (shell != null)
                    Marshal.ReleaseComObject(shell);
            }

            bool IsWindowTitle(string path)
            {
                return string.Equals(path, application.WindowTitle, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
