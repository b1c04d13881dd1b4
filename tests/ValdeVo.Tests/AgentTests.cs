/*
 * Checks two startup helpers on Korean input. OpenFileMatcher picks one open presentation from the
 * words of a request, or reports several candidates as ambiguous, or none. StartupOptions reads
 * the sync-folder flag in its spaced form and in its upper-case, quoted = form; it gives no
 * initial directory for a folder that does not exist, and gives Empty for a bare flag with no
 * value.
 */
using ValdeVo.Application;
using ValdeVo.Models;
using Xunit;

namespace ValdeVo.Tests;

public class AgentTests
{
    [Fact]
    public void OpenFileMatcher_and_StartupOptions_pick_the_named_file_and_sync_folder()
    {
        OpenPresentationInfo Open(string path, bool saved = true) => new(Path.GetFileName(path), path, 3, false, saved);
        var open = new[] { Open("/d/대표본.pptx"), Open("/d/표본.pptx"), Open("/d/보고서_초안.pptx"), Open("/d/보고서_최종.pptx"), Open("새 프레젠테이션", saved: false) };

        // 표본.pptx is also the end of 대표본.pptx, so this expects the file whose name is exactly the
        // one written, not the file that contains it.
        var one = OpenFileMatcher.Match("표본.pptx에서 2쪽 제목을 고쳐 줘", open);
        Assert.Equal((FileMatchKind.One, "/d/표본.pptx"), (one.Kind, one.File!.Path));
        Assert.Equal("/d/보고서_최종.pptx", OpenFileMatcher.Match("최종 파일 3쪽", open).File!.Path);
        var ambiguous = OpenFileMatcher.Match("보고서 파일을 열어", open);
        Assert.Equal((FileMatchKind.Ambiguous, 2), (ambiguous.Kind, ambiguous.Candidates.Count));
        Assert.Equal(FileMatchKind.None, OpenFileMatcher.Match("이 파일의 제목", open).Kind);

        var folder = TestDeck.TempFolder();
        Assert.Equal(folder, StartupOptions.Parse(["--x", "--sync-folder", folder]).ResolveInitialDirectory());
        Assert.Equal("C:\\동기화", StartupOptions.Parse(["--SYNC-FOLDER=\"C:\\동기화\""]).SyncFolder);
        Assert.Null(StartupOptions.Parse(["--sync-folder=" + Path.Combine(folder, "없음")]).ResolveInitialDirectory());
        Assert.Same(StartupOptions.Empty, StartupOptions.Parse(["--sync-folder"]));
    }
}
