/*
 * Lists the presentations shown in a running PowerPoint instance and brings a chosen one to the
 * front, doing the COM work through RunOnSta. Both methods return quietly when no instance is
 * found. ActivatePresentation grants foreground permission before calling into COM.
 */
using System.IO;
using ValdeVo.Models;
using Microsoft.Win32;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
	public IReadOnlyList<OpenPresentationInfo> ListOpenWindows() => RunOnSta(() =>
	{
		var results = new List<OpenPresentationInfo>();

		dynamic? app = TryGetActiveInstance();
		if (app is null)
			return results;

		// Stays empty when no window is open or the query throws.
		string activePath = "";
		try
		{
			if ((int)app.Windows.Count > 0)
				activePath = (string)app.ActiveWindow.Presentation.FullName;
		}
		catch { }

		foreach (dynamic pres in app.Presentations)
		{
			// A failure while reading one presentation drops only that entry.
			try
			{
				// Presentations without a window are left out of the list.
				if ((int)pres.Windows.Count == 0)
					continue;

				string path = (string)pres.FullName;

				// PowerPoint reports an empty Path for a presentation that has never been saved.
				bool isSaved = ((string)pres.Path).Length > 0;
				bool isReadOnly = false;
				// If ReadOnly cannot be read, the entry is still added as writable.
				try { isReadOnly = (int)pres.ReadOnly == MsoTrue; } catch { }

				results.Add(new OpenPresentationInfo(
					Name: (string)pres.Name,
					Path: path,
					SlideCount: (int)pres.Slides.Count,
					IsActive: string.Equals(path, activePath, StringComparison.OrdinalIgnoreCase),
					IsSaved: isSaved,
					IsReadOnly: isReadOnly));
			}
			catch { }
		}

		return results;
	}, nameof(ListOpenWindows));

	public void ActivatePresentation(string presentationPath)
	{
		// Berechtigung erteilen, damit der PowerPoint-Prozess den Vordergrund stehlen darf
		try { AllowSetForegroundWindow(-1); } catch { /* nur Windows; ohne user32 wird nur das Fenster nicht nach vorn geholt */ }

		RunOnSta(() =>
		{
			dynamic? app = TryGetActiveInstance();
			if (app is null)
				return;

			var pres = FindOpenPresentation(app, presentationPath);
			if (pres is null)
				return;

			try
			{
				// COM-Seite: betroffenes Fenster sichtbar machen und nach vorn holen
				if ((int)pres.Windows.Count > 0)
				{
					// PowerPoint's COM collections start at 1, so this is the first window.
					pres.Windows[1].Activate();
				}
			}
			catch { }
		}, nameof(ActivatePresentation));
	}
}
