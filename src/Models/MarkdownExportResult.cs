namespace ValdeVo.Models;

/// <summary>
/// MD 내보내기 결과 — PLAN v3.0 DD-4. Markdown export result.
/// 친화 §1.8 2층 배지용 WarningCount 함께 보유.
/// </summary>
public record MarkdownExportResult(string OutputPath, int SlideCount, int WarningCount);
