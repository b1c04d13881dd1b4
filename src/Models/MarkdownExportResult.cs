namespace ValdeVo.Models;

/// <summary>
/// MD 내보내기 결과. Markdown export result.
/// 2층 배지용 WarningCount 함께 보유.
/// </summary>
public record MarkdownExportResult(string OutputPath, int SlideCount, int WarningCount);
