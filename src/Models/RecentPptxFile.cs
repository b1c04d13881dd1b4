namespace ValdeVo.Models;

/// <summary>
/// Recent .pptx 파일 정보
/// </summary>
public record RecentPptxFile(string Name, string FullPath, DateTime ModifiedAt, long FileSizeBytes)
{
    /// <summary>
    /// The '/' is the current culture's date separator, and the year is left out, so entries from
    /// different years can look alike.
    /// </summary>
    public string ModifiedText => ModifiedAt.ToString("MM/dd HH:mm");
    // 양수 = 진짜 로컬 파일(FileInfo), -1 = shell 목록에서 온 항목(Documents/OneDrive — 크기 조회 생략)
    public bool IsAvailableLocally => FileSizeBytes > 0;
    /// <summary>조판 결함 수. null이면 아직 분석 전.</summary>
    public int? OverflowCount { get; init; }

    /// <summary>확인 필요 표시. null=분석 전, 0=정상, N>0=결함 의심 건수.</summary>
    public string StatusIcon => OverflowCount switch
    {
        null => "···",
        0 => "✅",
        var n => $"⚠️ {n}개"
    };
}
