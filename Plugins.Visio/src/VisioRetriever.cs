using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.Visio;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.ProcessBased)]
public class VisioRetriever : DocumentRetreiverBase
{
	private const uint ServerCallRetryLater = 0x8001010Au;

	private readonly Dictionary<string, DocumentInfo> _cache = new();

	/// <summary>
	/// Process names are matched without regard to case, so "visio" and "VISIO" both count.
	/// </summary>
	protected override bool CheckForProcess(ApplicationInfo application)
	{
		return string.Equals(application.ProcessName, "VISIO", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Keeps each answer for its window; while Visio answers "retry later", the window's last
	/// answer is given instead.
	/// </summary>
	protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
	{
		try
		{
			return _cache[application.WindowTitle ?? ""] = GetComDocumentInfo();
		}
		catch (System.Runtime.InteropServices.COMException ex) when ((uint)ex.ErrorCode == ServerCallRetryLater)
		{
			return _cache.GetValueOrDefault(application.WindowTitle ?? "");
		}
	}

	private DocumentInfo? GetComDocumentInfo()
	{
		object? vsApp = null;
		try
		{
			// Attaches to the running Visio instance rather than starting one.
			vsApp = MarshalEx.GetActiveObject("Visio.Application");
			var activeDocument = vsApp.GetDynamicObject().ActiveDocument;
			var fullName = activeDocument.GetDynamicObject().FullName;
			// An unsaved or absent document yields no name, so nothing is reported.
			if (string.IsNullOrEmpty(fullName))
			{
				return null;
			}

			var documentInfo = new DocumentInfo();
			// For "C:\Plans\a.vsdx" the group becomes "C:\Plans" and the name stays the full path.
			documentInfo.DocumentGroupName = System.IO.Path.GetDirectoryName(fullName);
			documentInfo.DocumentName = fullName;
			documentInfo.DocumentType = "Visio";
			return documentInfo;
		}
		finally
		{
			// Releasing in finally frees the Visio reference even when a property read throws.
			if (vsApp != null)
			{
				System.Runtime.InteropServices.Marshal.ReleaseComObject(vsApp);
			}
		}
	}
}
