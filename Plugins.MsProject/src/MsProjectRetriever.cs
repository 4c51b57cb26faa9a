/*
 * Reports which Microsoft Project file is open when a WinProj process is tracked. CheckForProcess
 * selects the process by name. The GetDocumentInfo override then calls the private helper, which
 * attaches to the running Project COM object, reads the active project's full path and builds a
 * DocumentInfo from it. Results are stored per window title, so a busy Project reply can fall back
 * to the last known document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Common.Win32.COM;

namespace Plugins.MsProject;
[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.CacheAll)]
public class MsProjectRetriever : DocumentRetreiverBase
{
    private const uint RpcServerCallRetryLater = 2147549450u;

    /// <summary>
    /// Keyed by window title, with a null title stored under the empty string; entries are
    /// overwritten on each successful read and never removed.
    /// </summary>
    private readonly Dictionary<string, DocumentInfo> m_Cache =
        new Dictionary<string, DocumentInfo>();


    protected override bool CheckForProcess(ApplicationInfo application)
    {
        return string.Equals(application.ProcessName, "WinProj", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps each answer for its window; while Project answers "retry later", the window's last
    /// answer is given instead.
    /// </summary>
    protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
    {
        try
        {
            return m_Cache[application.WindowTitle ?? ""] = GetDocumentInfo();
        }
        catch (COMException ex) when ((uint)ex.ErrorCode == RpcServerCallRetryLater)
        {
            // With no earlier answer for this title, GetValueOrDefault yields null, so no document
            // is reported.
            return m_Cache.GetValueOrDefault(application.WindowTitle ?? "");
        }
    }

    private DocumentInfo GetDocumentInfo()
    {
        DocumentInfo result;
        dynamic app = null;

        try
        {
            app = MarshalEx.GetActiveObject("MSProject.Application");
            dynamic application = ReflectionDynamicWrapperExtension.ToDynamicWrapper(app).Application;
            dynamic activeProject = ReflectionDynamicWrapperExtension.ToDynamicWrapper(application).ActiveProject.FullName;

            // No project, or a project with no path, yields no document, and the finally block still
            // releases the COM reference.
            if (string.IsNullOrEmpty(activeProject))
            {
                return null;
            }

            result = new DocumentInfo
            {
                DocumentGroupName = System.IO.Path.GetFileNameWithoutExtension(activeProject),
                DocumentName = activeProject,
                DocumentType = "mpp"
            };
        }
        finally
        {
            if (app != null)
            {
                // Runs on success, early return or exception alike, dropping every reference count
                // on the COM object.
                Marshal.FinalReleaseComObject(app);
            }
        }

        return result;
    }

}
