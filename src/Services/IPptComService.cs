using System.Diagnostics.CodeAnalysis;
using ValdeVo.Models;

namespace ValdeVo.Services;

/// <summary>
/// PowerPoint 문서를 다루는 서비스.
/// 구현체는 PowerPoint COM 을 사용하며, 테스트에서는 가짜로 대체할 수 있습니다.
/// </summary>
public interface IPptComService
{
    /// <summary>
    /// Reports whether PowerPoint is running at the moment this property is read.
    /// </summary>
    bool IsPowerPointRunning { get; }

    /// <summary>
    /// Lists the presentations that PowerPoint has open at the time of the call.
    /// </summary>
    IReadOnlyList<PptPresentation> GetOpenPresentations();

    ActivePresentationInfo GetActivePresentation();

    /// <summary>
    /// Shows the slide at slideIndex in the presentation opened from presentationPath.
    /// </summary>
    void GoToSlide(string presentationPath, int slideIndex);

    /// <summary>지금 창으로 열려 있는 문서의 목록(스냅샷).</summary>
    IReadOnlyList<OpenPresentationInfo> ListOpenWindows();

    /// <summary>지정한 문서 창을 앞으로 가져옵니다.</summary>
    void ActivatePresentation(string presentationPath);

    /// <summary>
    /// 문서를 분석해 슬라이드·도형 폰트 정보를 모읍니다.
    /// </summary>
    PresentationAnalysis AnalyzePresentation(
        string presentationPath,
        IProgress<SlideAnalysisProgress>? slideProgress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes Markdown to outputPath. The token lets a caller cancel a long export.
    /// </summary>
    MarkdownExportResult ExportMarkdown(string presentationPath, string outputPath, CancellationToken cancellationToken = default);

    /// <summary>문서를 PDF 로 내보냅니다.</summary>
    PdfExportResult ExportPdf(PdfExportRequest request);

    /// <summary>문서의 텍스트 상자에서 넘친 글을 자동으로 맞춥니다.</summary>
    Task<AutoFitResult> AutoFitAsync(string presentationPath, IProgress<string>? progress = null);

    /// <summary>선택한 슬라이드의 도형 문제를 고칩니다.</summary>
    Task FixShapeAsync(string presentationPath, int slideIndex, string shapeName, IProgress<string>? progress = null);

    /// <summary>선택한 슬라이드의 도형 하나로 PowerPoint 화면을 옮깁니다.</summary>
    Task NavigateToShapeAsync(string presentationPath, int slideIndex, string shapeName);

    /// <summary>PowerPoint 에서 지정한 슬라이드로 이동합니다.</summary>
    void NavigateToSlide(string presentationPath, int slideIndex);

    /// <summary>파일을 PowerPoint에서 엽니다.</summary>
    void OpenPptxInPowerPoint(string filePath);

    /// <summary>
    /// 파일을 열고, PowerPoint 가 열기를 끝낼 때까지 기다립니다.
    /// </summary>
    OpenPresentationResult OpenAndWait(string filePath, bool unblock, TimeSpan timeout, CancellationToken cancellationToken = default);

    /// <summary>지금 보호된 보기로 열려 있는 PowerPoint 창과 그 파일 경로를 모두 찾습니다.</summary>
    IReadOnlyList<ProtectedViewInfo> ListProtectedViews();

    /// <summary>문서를 열린 채로 유지합니다.</summary>
    IDisposable KeepOpen(string presentationPath, bool readOnly);

    /// <summary>
    /// 문서가 창으로 열려 있는지 확인합니다.
    /// </summary>
    bool IsOpenInWindow(string presentationPath);

    /// <summary>
    /// 사용자의 활동을 감시합니다.
    /// </summary>
    IDisposable WatchUserActivity(string presentationPath);

    /// <summary>편집하기 전에 선택을 내려놓습니다.</summary>
    void ClearSelection(string presentationPath);

    /// <summary>
    /// 작업 폴더에 있는 채로 PowerPoint 에 열려 있는 문서를 닫고,
    /// 닫은 문서의 경로를 되돌려 줍니다.
    /// </summary>
    IReadOnlyList<string> CloseOrphanedPresentations(string workDirectory, IEnumerable<string>? alsoPaths);

    /// <summary>
    /// Lists the fonts used on one slide, given by slideIndex.
    /// </summary>
    IReadOnlyList<PptFontInfo> ListSlideFonts(string presentationPath, int slideIndex);

    /// <summary>
    /// Returns each slide as an index and name pair.
    /// </summary>
    IReadOnlyList<(int Index, string Name)> ListSlides(string presentationPath);

    /// <summary>
    /// 문서의 도형 텍스트에서 찾아 바꿉니다.
    /// </summary>
    int ReplaceText(
        string presentationPath,
        string find,
        string replace,
        IReadOnlyList<(int SlideIndex, string Name)>? targets = null);

    /// <summary>
    /// Returns an int count.
    /// </summary>
    int NormalizeFonts(string presentationPath);

    /// <summary>
    /// The picture to replace is found by its left and top position, not by shape name, so callers
    /// pass the coordinates they read earlier.
    /// </summary>
    void ReplaceImage(string presentationPath, int slideIndex, float targetLeft, float targetTop, string newImagePath);

    void SetShapeText(string presentationPath, int slideIndex, string shapeName, string newText);

    /// <summary>
    /// Both the source slide and the slide to insert after are given as indexes.
    /// </summary>
    int DuplicateSlide(string presentationPath, int sourceSlideIndex, int insertAfterSlideIndex);

    /// <summary>
    /// Copies a slide from sourcePath into targetPath after insertAfterSlideIndex.
    /// </summary>
    int ImportSlide(string sourcePath, int sourceSlideIndex, string targetPath, int insertAfterSlideIndex);

    (int Count, int FirstInsertedIndex) ImportSlides(
        string sourcePath,
        int fromSlide,
        int toSlide,
        string targetPath,
        int insertAfterSlideIndex);

    /// <summary>
    /// All indexes go in one call. OldIndex refers to the numbering before the call, because
    /// removing a slide shifts every later slide down.
    /// </summary>
    IReadOnlyList<(int OldIndex, string Name)> DeleteSlides(
        string presentationPath,
        IReadOnlyCollection<int> slideIndexes);

    /// <summary>
    /// slideIndex is the slide's current position and newIndex is its destination.
    /// </summary>
    void MoveSlide(string presentationPath, int slideIndex, int newIndex);
    string DescribeState();

    /// <summary>
    /// 표 셀의 글자를 행별로 읽어 돌려줍니다.
    /// </summary>
    IReadOnlyList<IReadOnlyList<string>> ReadTable(string presentationPath, int slideIndex, string address);

    /// <summary>
    /// Each tuple holds one shape's text before and after the rules ran, keyed by slide index and
    /// shape name, so a caller can list what changed.
    /// </summary>
    IReadOnlyList<(int SlideIndex, string Name, string Before, string After)> ApplyRules(
        string presentationPath,
        IReadOnlyList<ReplaceRule> rules);

    /// <summary>
    /// markRed chooses whether edited paragraphs are marked in red. RestoreParagraphColors takes
    /// snapshots to bring back the earlier colours.
    /// </summary>
    ParagraphEditResult SetParagraphTexts(string presentationPath, IReadOnlyList<ParagraphEdit> edits, bool markRed);

    /// <summary>글자를 바꾸기 전의 문단 색을 되돌립니다.</summary>
    void RestoreParagraphColors(string presentationPath, IReadOnlyList<ParagraphColorSnapshot> snapshots);

    /// <summary>
    /// Looks up one shape by its name on the given slide.
    /// </summary>
    PptSlideInfo GetShapeInfo(string presentationPath, int slideIndex, string shapeName);

    SlideLayout GetSlideLayout(string presentationPath, int slideIndex);

    /// <summary>
    /// The thumbnail comes back as a string, not as bytes.
    /// </summary>
    Task<string> GetSlideThumbnailAsync(string presentationPath, int slideIndex);

    IReadOnlyList<RecentPptxFile> GetRecentFiles();

    /// <summary>
    /// 도형 텍스트의 줄 바꿈 정보를 읽어 냅니다.
    /// </summary>
    IReadOnlyList<TextLineInfo> GetTextLineBreaks(string presentationPath, int slideIndex, string shapeName);

    /// <summary>
    /// 도형 텍스트의 서식(글꼴·크기·굵게·기울임·밑줄·색상·정렬)을 지정한 범위에 적용합니다.
    /// </summary>
    void SetTextFormat(string presentationPath, int slideIndex, string address, TextFormatPatch patch);

    /// <summary>
    /// Reads the format of the range named by address. SetTextFormat is the method that writes it.
    /// </summary>
    TextFormatInfo GetTextFormat(string presentationPath, int slideIndex, string address);

    /// <summary>
    /// Places several pictures in one call. With replaceAddress set, that shape is replaced, and
    /// keepReplacedName decides whether the new picture takes over its name. deleteAlso names
    /// further shapes to remove.
    /// </summary>
    IReadOnlyList<PlacedPicture> PlacePictures(
        string presentationPath,
        int slideIndex,
        IReadOnlyList<PictureRequest> requests,
        string? replaceAddress = null,
        bool keepReplacedName = false,
        IReadOnlyCollection<string>? deleteAlso = null);

    /// <summary>창이 없는 채로 열려 있는 문서를 돌려줍니다.</summary>
    IReadOnlyList<OpenPresentationInfo> ListWindowlessPresentations();

    /// <summary>
    /// The output size scales with pixelsPerPoint. For example, a slide 960 points wide at 2 comes
    /// out 1920 pixels wide.
    /// </summary>
    Task<RenderedSlide> RenderSlideAsync(string presentationPath, int slideIndex, float pixelsPerPoint);
    /// <summary>
    /// Writes text into the slide notes, at the paragraph picked by marker.
    /// </summary>
    void SetNotesParagraph(string presentationPath, int slideIndex, string marker, string text);

    /// <summary>지정한 그림의 자르기를 설정합니다.</summary>
    PlacedPicture SetPictureCrop(string presentationPath, int slideIndex, string address, PictureCropRequest request);

    /// <summary>검증용. 지정한 그림에 보이는 사각형·잘라 둔 방식을 돌려줍니다(수정은 하지 않음).</summary>
    PictureSource GetPictureSource(string presentationPath, int slideIndex, string address);

    /// <summary>지정한 도형의 텍스트에서 찾아 바꿉니다.</summary>
    int ReplaceTextInShape(string presentationPath, int slideIndex, string address, string find, string replace);

    // -------- 도형 단위 편집 --------------------------------------------

    /// <summary>슬라이드의 모든 도형을 나열합니다.</summary>
    IReadOnlyList<ShapeEntry> ListShapes(string presentationPath, int slideIndex);

    /// <summary>도형 이름을 바꿉니다.</summary>
    void RenameShape(string presentationPath, int slideIndex, string address, string newName);

    /// <summary>도형 위치·크기를 바꿉니다.</summary>
    void SetShapeGeometry(string presentationPath, int slideIndex, string address, ShapeGeometry geometry);

    /// <summary>도형을 지웁니다.</summary>
    void DeleteShape(string presentationPath, int slideIndex, string address);

    /// <summary>슬라이드에 텍스트 상자를 추가합니다. 만든 이름을 돌려줍니다.</summary>
    string AddTextShape(string presentationPath, int slideIndex, TextShapeRequest request);

    /// <summary>텍스트 상자 여럿을 한 번의 호출로 추가합니다. 만든 이름을 항목 순서대로 돌려줍니다.</summary>
    IReadOnlyList<string> AddTextShapes(string presentationPath, int slideIndex, IReadOnlyList<TextShapeRequest> requests);

    /// <summary>슬라이드에 직선·화살표를 추가합니다.</summary>
    string AddLine(string presentationPath, int slideIndex, LineRequest request);

    /// <summary>슬라이드에 표를 추가합니다.</summary>
    TableLayout AddTable(string presentationPath, int slideIndex, TableRequest request);

    /// <summary>도형을 묶습니다. 만들어진 그룹의 이름을 돌려줍니다.</summary>
    string GroupShapes(string presentationPath, int slideIndex, IReadOnlyList<string> addresses, string name);

    /// <summary>그룹을 풉니다. 풀린 도형의 이름을 돌려줍니다.</summary>
    IReadOnlyList<string> UngroupShape(string presentationPath, int slideIndex, string address);

    /// <summary>슬라이드의 도형에서 지정한 이름 밖의 것을 모두 지웁니다.</summary>
    int ClearSlide(string presentationPath, int slideIndex, IReadOnlyCollection<string> keep);

    /// <summary>도형의 글자 색을 바꿉니다.</summary>
    int SetTextColor(string presentationPath, int slideIndex, string address, string find, string color);
}
