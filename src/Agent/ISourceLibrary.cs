namespace ValdeVo.Agent;

/// <summary>에이전트 도구가 읽는 첨부 원문. SourceLibrary가 구현한다.</summary>
public interface ISourceLibrary
{
    string Outline(string? document);
    /// <summary>
    /// pagesPerQuery and maxChars bound the result; BriefSource passes 2 pages per query and 14,000
    /// characters.
    /// </summary>
    string Excerpts(string document, IReadOnlyList<string> queries, int pagesPerQuery, int maxChars);
    IReadOnlyList<SourceHit> Search(string query, int limit);
    string Read(string document, int fromPage, int toPage);
}

/// <summary>검색으로 찾은 한 쪽.</summary>
public sealed record SourceHit(string Document, int Page, string Snippet);
