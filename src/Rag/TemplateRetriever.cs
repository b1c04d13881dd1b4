/*
 * Ranks stored slides against a query by word overlap. Search tokenizes the query, scores every
 * repository row, keeps positive scores, orders them by score then file path, and returns at most
 * limit candidates.
 */
using System.Text.RegularExpressions;

namespace ValdeVo.Rag;

/// <summary>SQLite에 저장된 원본 PPT 슬라이드를 개별 후보로 간단히 검색한다.</summary>
public sealed class TemplateRetriever
{
    private readonly TemplateRepository repository;
    public TemplateRetriever(TemplateRepository repository) => this.repository = repository;
    public IReadOnlyList<TemplateCandidate> Search(string query, int limit = 5)
    {
        var queryTokens = Tokenize(query);
        // An empty token set returns early, which also stops the score from dividing by zero.
        if (queryTokens.Count == 0) return Array.Empty<TemplateCandidate>();
        return repository.ReadAll().Select(slide => ToCandidate(slide, queryTokens)).Where(candidate => candidate.Score > 0).OrderByDescending(candidate => candidate.Score).ThenBy(candidate => candidate.FilePath, StringComparer.OrdinalIgnoreCase).Take(limit).ToList();
    }
    private static TemplateCandidate ToCandidate(IndexedSlide slide, HashSet<string> queryTokens)
    {
        var titleTokens = Tokenize(slide.Title);
        var allTokens = Tokenize(slide.Title + " " + slide.Text + " " + slide.Category);
        var matched = queryTokens.Count(token => allTokens.Contains(token));
        var titleMatched = queryTokens.Count(token => titleTokens.Contains(token));
        var score = (double)matched / queryTokens.Count;
        var titleBonus = (double)titleMatched / queryTokens.Count * 0.25;
        var structureBonus = slide.TextShapeCount is >= 2 and <= 12 ? 0.05 : 0;
        // Example: 4 query tokens, 2 found anywhere, 1 in the title and 3 text shapes give 0.5*0.7
        // + 0.0625 + 0.05 = 0.4625.
        score = Math.Min(1.0, score * 0.7 + titleBonus + structureBonus);
        var reason = $"키워드 {matched}/{queryTokens.Count} 일치 · {slide.Category} · 텍스트 영역 {slide.TextShapeCount}개";
        return new(slide.FilePath, slide.SlideIndex, slide.Category, slide.Title, slide.Text, score, reason);
    }
    internal static HashSet<string> Tokenize(string text)
    {
        // Lowercases the text, then keeps runs of two or more letters or digits, so single
        // characters and punctuation never match and repeated words count once.
        return Regex.Matches(text.ToLowerInvariant(), "[\\p{L}\\p{N}]{2,}")
            .Select(match => match.Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}
