using System.Text.Json;
using ValdeVo.Models;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace ValdeVo.Services;

/// <summary>
/// Connects to the running PowerPoint instance through its COM API (late-binding).
/// Calls are marshalled onto an STA thread.
/// </summary>
public partial class PptComService : IPptComService
{
	/// <summary>
	/// Returns an empty list when no PowerPoint instance is running. If the protected-view windows
	/// cannot be enumerated, the windows read so far are returned.
	/// </summary>
	public IReadOnlyList<ProtectedViewInfo> ListProtectedViews()
	{
		return RunOnSta<IReadOnlyList<ProtectedViewInfo>>(() =>
		{
			var result = new List<ProtectedViewInfo>();
			var pptApp = TryGetActiveInstance();
			if (pptApp == null)
			{
				return result;
			}

			try
			{
				foreach (dynamic pv in (System.Collections.IEnumerable)pptApp.ProtectedViewWindows)
				{
					try
					{
						// If the presentation behind the window cannot be read, the window caption
						// is used with an empty full path. A window where both reads fail is left
						// out.
						result.Add(new ProtectedViewInfo((string)pv.Presentation.Name, (string)pv.Presentation.FullName));
					}
					catch
					{
						try
						{
							result.Add(new ProtectedViewInfo((string)pv.Caption, ""));
						}
						catch
						{
						}
					}
				}
			}
			catch
			{
			}

			return result;
		}, "ListProtectedViews");
	}

	/// <summary>
	/// Closes every protected-view window whose presentation full path matches, ignoring case. A
	/// window that fails to close is skipped.
	/// </summary>
	private static void CloseProtectedView(string path)
	{
		RunOnSta(() =>
		{
			var pptApp = TryGetActiveInstance();
			if (pptApp == null)
			{
				return;
			}

			// Deux passes : on collecte d'abord les vues a fermer, puis on les ferme
			// (fermer pendant l'enumeration invaliderait l'enumerateur).
			var toClose = new List<dynamic>();
			try
			{
				foreach (dynamic pv in (System.Collections.IEnumerable)pptApp.ProtectedViewWindows)
				{
					try
					{
						if (string.Equals((string)pv.Presentation.FullName, path, StringComparison.OrdinalIgnoreCase))
						{
							toClose.Add(pv);
						}
					}
					catch
					{
					}
				}
			}
			catch
			{
			}

			foreach (var pv in toClose)
			{
				try
				{
					pv.Close();
				}
				catch
				{
				}
			}
		}, "CloseProtectedView");
	}

	/// <summary>
	/// Detecte si <paramref name="path"/> est deja ouvert dans PowerPoint.
	/// On teste d'abord une presentation ouverte avec au moins une fenetre
	/// (lecture seule ou non), puis les vues protegees. Retourne son
	/// <see cref="ValdeVo.Models.OpenedState"/> et le nombre de diapositives actuel
	/// (0 pour une vue protegee), ou <c>null</c> si le fichier n'est pas ouvert.
	/// </summary>
	private static (OpenedState State, int SlideCount)? ProbeOpened(string path)
	{
		// Cancellation still propagates. Any other failure is reported as "not open" (null).
		try
		{
			return RunOnSta<(OpenedState, int)?>(() =>
			{
				var pptApp = TryGetActiveInstance();
				if (pptApp == null)
				{
					return null;
				}

				dynamic? pres = FindOpenPresentation(pptApp, path);
				// A presentation found without any window is not counted as open here, so the
				// check falls through to the protected views.
				if (pres != null && (int)pres.Windows.Count > 0)
				{
					bool isReadOnly = false;
					try
					{
						isReadOnly = (int)pres.ReadOnly == MsoTrue;
					}
					catch
					{
					}
					return ((isReadOnly ? OpenedState.ReadOnly : OpenedState.Normal), (int)pres.Slides.Count);
				}

				try
				{
					foreach (dynamic pv in (System.Collections.IEnumerable)pptApp.ProtectedViewWindows)
					{
						try
						{
							if (string.Equals((string)pv.Presentation.FullName, path, StringComparison.OrdinalIgnoreCase))
							{
								// The slide count is reported as 0 because the slides of a
								// protected view are not read.
								return (OpenedState.ProtectedView, 0);
							}
						}
						catch
						{
						}
					}
				}
				catch
				{
				}

				// The default of the nullable tuple is null, which means "not open".
				return default;
			}, "ProbeOpened");
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			return null;
		}
	}
}
