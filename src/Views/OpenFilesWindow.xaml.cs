/*
 * Lists the presentations open in PowerPoint and marks the one whose path matches the session's
 * current presentation, ignoring case. Choose sets the session's presentation to the selected file
 * and sets a true dialog result.
 */
using System.IO;
using System.Windows;
using ValdeVo.Application;
using ValdeVo.Models;

namespace ValdeVo.Views;

/// <summary>
/// PowerPoint에 열린 문서 가운데 하나를 대화의 대상으로 고르는 창.
/// </summary>
public partial class OpenFilesWindow : Window
{
    private readonly DocumentSession _session;

    public OpenFilesWindow(IEnumerable<OpenPresentationInfo> files, DocumentSession session)
    {
        InitializeComponent();
        _session = session;
        // A path with no directory part gets an empty folder.
        FilesList.ItemsSource = files.Select(f => new OpenFileItem(f.Name, f.Path, Path.GetDirectoryName(f.Path) ?? "",
            f.SlideCount, string.Equals(f.Path, session.Presentation?.Path, StringComparison.OrdinalIgnoreCase), f.IsSaved)).ToList();
    }

    private void Choose_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens without a selection.
        if (FilesList.SelectedItem is not OpenFileItem item) return;
        _session.Presentation = new PptPresentation(item.Name, item.Path, item.SlideCount);
        DialogResult = true;
    }
}

public sealed record OpenFileItem(string Name, string Path, string Folder, int SlideCount, bool IsCurrent, bool IsSaved)
{
    /// <summary>
    /// An unsaved file shows "저장 안 됨" instead of its slide count.
    /// </summary>
    public string SlideText => IsSaved ? $"{SlideCount}쪽" : "저장 안 됨";
}
