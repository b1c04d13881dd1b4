/*
 * Indexes PDF, PowerPoint, Markdown and plain-text files into a local SQLite database as numbered
 * pages, and answers the agent's searches, outlines, excerpts and page-range reads from that
 * index. Extraction turns each file into SourcePage records (page number, heading, text). Replace
 * stores them in source_pages and in a trigram FTS5 table whose rowids mirror the page rows.
 * AddFile skips this work when the stored SHA-256 hash for the path is unchanged. Every read goes
 * through ScopedDocuments, which applies the optional path scope and numbers documents D1, D2… in
 * name order, and ResolveDocument turns the agent's alias or file name into a document id.
 */
using System.IO;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using ValdeVo.Agent;
using ValdeVo.Agent.Tools;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using Microsoft.Data.Sqlite;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using A = DocumentFormat.OpenXml.Drawing;

namespace ValdeVo.Rag;

/// <summary>
/// 에이전트가 검색하는 원문 색인. 원본 파일은 건드리지 않고 사본을 로컬 SQLite(FTS5)에
/// 쪽 단위로 넣는다.
/// </summary>
public sealed class SourceLibrary : ISourceLibrary
{
    /// <summary>
    /// Extensions are compared case-insensitively, so ".PDF" is accepted. AddFile and AddFolder
    /// both filter with this set, and Extract treats every extension other than .pdf and .pptx as
    /// plain text.
    /// </summary>
    public static readonly IReadOnlySet<string> SupportedExtensions =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".pdf", ".pptx", ".md", ".markdown", ".txt" };

    /// <summary>
    /// Upper bound for one page cut from a Markdown section by ChunkAtBlankLines. It is not applied
    /// to PDF pages, slides, form-feed pages or pages split at page markers.
    /// </summary>
    public const int MaxSectionChars = 2_000;
    /// <summary>
    /// Width of a search hit's snippet in characters. Snippet starts about a quarter of this width
    /// before the match.
    /// </summary>
    const int SnippetChars = 400;
    const int SchemaVersion = 2;

    /// <summary>문서 하나를 한 번에 읽히는 양. 모델이 길면 이 크기로 나눠 읽는다.</summary>
    const int MaxReadPages = 10;

    /// <summary>
    /// Captures the heading text without the leading hashes or any closing hashes, e.g. "## Intro
    /// ##" gives "Intro".
    /// </summary>
    static readonly Regex HeadingLine = new(@"^#{1,6}\s+(.+?)\s*#*\s*$");

    /// <summary>
    /// 쪽 구분자가 없는 Markdown 원문에서 "## 3쪽", "## 42페이지", "## p.5"를
    /// 쪽 경계로 인식한다. 절 제목 "### 2.3"은 여기에 걸리지 않는다.
    /// </summary>
    static readonly Regex PageHeading =
        new(@"^#{1,6}\s*(?:(\d+)\s*(?:쪽|페이지)|(?:page|p\.)\s*(\d+))\s*$", RegexOptions.IgnoreCase);
    /// <summary>제목으로 볼 만한 짧은 줄: 번호(1., 1.2, 3.1.4)·장제(제 2 장)·가./A. 같은 표시.</summary>
    static readonly Regex SectionLine =
        new(@"^(?:제\s*\d+\s*[장절편]|\d{1,2}\.(?:\d{1,2}\.?){0,3}|[IVXⅠ-Ⅻ]+\.|[가-하]\.)\s*[가-힣A-Za-z(]");
    /// <summary>목차 줄: 점 선이나 줄 끝의 쪽 번호.</summary>
    static readonly Regex TocLeader = new(@"(?:\.{3,}|…|·{3,}|(?:\s\.){3,}|-{3,})\s*\d*\s*$|\s\d{1,3}$");
    /// <summary>검색어에 붙은 문서 별칭: "D3", "D3 표 13".</summary>
    static readonly Regex AliasPrefix = new(@"^\s*[Dd](\d+)(?:\b|\s|$)");
    /// <summary>머리말·꼬리말에만 있는 줄: 숫자만으로 된 쪽 번호.</summary>
    static readonly Regex PageNumberLine = new(@"^[-–—\s\d/]+$");

    /// <summary>
    /// Shared by every view made through WithScope, so scoped views read the same database file.
    /// </summary>
    readonly string _connectionString;

    /// <summary>
    /// 읽기를 특정 파일로 제한한다. 저장소를 공유하지만 문서가 섞이면 안 되는 호출자에게 준다.
    /// null이면 저장소 전체.
    /// </summary>
    readonly HashSet<string>? _scope;

    /// <summary>
    /// Only WithScope uses this constructor. It does not run Initialize; the public constructor has
    /// already done so for this connection string.
    /// </summary>
    SourceLibrary(string connectionString, HashSet<string>? scope) =>
        (_connectionString, _scope) = (connectionString, scope);

    /// <summary>
    /// Paths are made absolute because source_docs stores absolute paths (AddFile and Remove call
    /// Path.GetFullPath). Matching is case-insensitive.
    /// </summary>
    public SourceLibrary WithScope(IEnumerable<string> paths) => new(
        _connectionString, paths.Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Exact membership of the stored path; a null scope admits every stored document.
    /// </summary>
    bool InScope(string path) => _scope == null || _scope.Contains(path);

    public SourceLibrary(string databasePath)
    {
        // Creates the database's parent folder first, because SQLite creates a missing database
        // file but not missing directories.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath, Pooling = false }.ToString();
        // Ensures the schema exists before any other method opens a connection.
        Initialize();
    }

    public static string DefaultDatabasePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalreRel", "ValdeVo", "sources.db");

    /// <summary>
    /// 파일 하나를 색인한다. 내용이 그대로면(경로·해시) 건너뛰고, 바뀌었으면 다시 만든다.
    /// 출력: 문서의 쪽 수.
    /// </summary>
    public int AddFile(string path)
    {
        // The absolute path is the key in source_docs, so relative and absolute spellings of one
        // file map to the same row.
        path = Path.GetFullPath(path);
        if (!SupportedExtensions.Contains(Path.GetExtension(path)))
        {
            throw new NotSupportedException($"지원하지 않는 원문 형식입니다: {Path.GetFileName(path)}");
        }

        // The file is hashed before the database is queried. If the path and hash both match a
        // stored row, the stored page_count is returned without extracting again.
        var hash = Hash(path);
        using var connection = Open();
        using (var find = connection.CreateCommand())
        {
            find.CommandText = "SELECT page_count FROM source_docs WHERE path=$path AND hash=$hash";
            find.Parameters.AddWithValue("$path", path);
            find.Parameters.AddWithValue("$hash", hash);
            // ExecuteScalar yields null when no row matches; SQLite integers come back as long.
            if (find.ExecuteScalar() is long known)
            {
                return (int)known;
            }
        }

        // A new path or a changed file is extracted in full, and Replace swaps the old rows for
        // the new ones in one transaction.
        var pages = Extract(path);
        Replace(connection, path, hash, pages);
        return pages.Count;
    }

    /// <summary>폴더 안 지원 형식을 전부. (문서 수, 쪽 수) 튜플로 돌려준다.</summary>
    public (int Documents, int Pages) AddFolder(string folder)
    {
        int documents = 0, pages = 0;
        // Searches all subfolders and skips files whose names begin with "~$".
        var files = Directory
            .EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Where(f => SupportedExtensions.Contains(Path.GetExtension(f)))
            .Where(f => !Path.GetFileName(f).StartsWith("~$", StringComparison.Ordinal));
        foreach (var file in files)
        {
            // Each file goes through AddFile, so unchanged files still count toward both totals
            // without being re-extracted. An exception from any file stops the loop, but files
            // already added stay indexed because each AddFile commits on its own.
            pages += AddFile(file);
            documents++;
        }

        return (documents, pages);
    }

    public void Remove(string path)
    {
        using var connection = Open();
        // The transaction removes the FTS, page and document rows for the path together.
        using var transaction = connection.BeginTransaction();
        Delete(connection, transaction, Path.GetFullPath(path));
        transaction.Commit();
    }

    /// <summary>
    /// 검색 범위 안의 문서만. 별칭(D1…)을 파일별 목록에 붙인 것이라 범위에 따라 달라지므로,
    /// "어떤 원문이 있는지 보고 골라 검색한다"가 항상 맞게 된다.
    /// </summary>
    public IReadOnlyList<SourceDocument> Documents()
    {
        using var connection = Open();
        return ScopedDocuments(connection).Select(d => d.Document).ToList();
    }

    /// <summary>
    /// Lists documents in name order, keeps only those in scope, and numbers them by position in
    /// that filtered list. The same file can therefore carry a different alias in a differently
    /// scoped view.
    /// </summary>
    List<(long Id, SourceDocument Document)> ScopedDocuments(SqliteConnection connection)
    {
        using var list = connection.CreateCommand();
        list.CommandText = "SELECT id, name, path, page_count FROM source_docs ORDER BY name";
        using var reader = list.ExecuteReader();
        var rows = new List<(long Id, SourceDocument Document)>();
        while (reader.Read())
        {
            if (!InScope(reader.GetString(2)))
            {
                continue;
            }

            // rows.Count + 1 is the alias number, so the third in-scope document becomes D3.
            rows.Add((reader.GetInt64(0), new SourceDocument(reader.GetString(1), reader.GetString(2), reader.GetInt32(3), $"D{rows.Count + 1}")));
        }

        return rows;
    }

    public IReadOnlyList<SourceHit> Search(string query, int limit) => Search(query, limit, document: null);

    /// <summary>
    /// document를 주면 그 문서 안에서만 검색한다.
    /// </summary>
    public IReadOnlyList<SourceHit> Search(string query, int limit, string? document)
    {
        // Terms drops tokens shorter than two characters. A query such as "a" therefore yields no
        // terms and returns an empty result without touching the database.
        var terms = Terms(query);
        if (terms.Count == 0)
        {
            return Array.Empty<SourceHit>();
        }

        using var connection = Open();
        var scoped = ScopedDocuments(connection);
        if (document != null)
        {
            // ResolveDocument throws AgentToolException when the name matches nothing. The
            // exception reaches the caller rather than producing an empty list.
            var (id, _, _) = ResolveDocument(connection, document);
            scoped = scoped.Where(d => d.Id == id).ToList();
        }

        // Maps each allowed path to its Label. The SQL queries are not scoped, so rows from other
        // documents are dropped by this lookup.
        var byPath = scoped.ToDictionary(d => d.Document.Path, d => d.Document.Label, StringComparer.OrdinalIgnoreCase);
        // The total of in-scope pages is the N in the rarity weight used by Score and PhraseBonus.
        // With zero pages there is nothing to rank.
        var total = scoped.Sum(d => d.Document.PageCount);
        if (total == 0)
        {
            return Array.Empty<SourceHit>();
        }

        // 3글자 이상인 검색어는 FTS5(trigram) MATCH로 찾는다. trigram이 잡지 못하는
        // 더 짧은 검색어는 LIKE로 찾는다.
        var found = new Dictionary<long, (string Document, int Page, string Title, string Text, string Compact)>();
        // For each term, counts how many in-scope pages matched it. Rarer terms get a larger
        // weight.
        var df = new Dictionary<string, int>();
        foreach (var term in terms)
        {
            using var select = connection.CreateCommand();
            if (term.Length >= 3)
            {
                select.CommandText = """
                    SELECT p.rowid, d.name, p.page, p.heading, p.text, d.path, p.compact FROM source_fts f
                    JOIN source_pages p ON p.rowid = f.rowid JOIN source_docs d ON d.id = p.doc_id
                    WHERE source_fts MATCH $q
                    """;
                // The term is wrapped in double quotes, with inner quotes doubled, so FTS5 treats
                // it as one string rather than query syntax. It is matched against both indexed
                // columns: the heading and the whitespace-free compact text.
                select.Parameters.AddWithValue("$q", "\"" + term.Replace("\"", "\"\"") + "\"");
            }
            else
            {
                select.CommandText = """
                    SELECT p.rowid, d.name, p.page, p.heading, p.text, d.path, p.compact FROM source_pages p
                    JOIN source_docs d ON d.id = p.doc_id
                    WHERE p.compact LIKE $q ESCAPE '\' OR p.heading LIKE $q ESCAPE '\'
                    """;
                // EscapeLike neutralises % and _, so a two-character term matches literally
                // anywhere in the compact text or the heading.
                select.Parameters.AddWithValue("$q", "%" + EscapeLike(term) + "%");
            }

            using var reader = select.ExecuteReader();
            int matched = 0;
            while (reader.Read())
            {
                var docPath = reader.GetString(5);
                if (byPath.TryGetValue(docPath, out var label))
                {
                    matched++;
                    // Keyed by page rowid, so a page hit by several terms is stored once.
                    found[reader.GetInt64(0)] = (label, reader.GetInt32(2), reader.GetString(3), reader.GetString(4), reader.GetString(6));
                }
            }

            // After all terms are collected, each page is scored on its compacted heading and its
            // compact text. Pages scoring zero are dropped, and ties fall back to document label,
            // then page number. At least one hit is returned even when limit is 0 or negative.
            df[term] = matched;
        }

        // 찾은 쪽마다 검색어의 희귀도와 적중 수로 점수를 직접 매긴다.
        return found.Values
            .Select(c => (Candidate: c,
                          Score: Score(Compact(c.Title), c.Compact, terms, df, total)
                               + PhraseBonus(Compact(c.Title), c.Compact, terms, df, total)))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Candidate.Document)
            .ThenBy(x => x.Candidate.Page)
            .Take(Math.Max(1, limit))
            .Select(x => new SourceHit(x.Candidate.Document, x.Candidate.Page,
                                       (x.Candidate.Title.Length > 0 ? $"〈{x.Candidate.Title}〉 " : "") + Snippet(x.Candidate.Text, terms, df)))
            .ToList();
    }

    /// <summary>쪽마다 붙은 절 제목을 모아 한 문서의 구조를 드러낸다. document가 비면 원문 목록을 돌려준다.</summary>
    public string Outline(string? document)
    {
        // A blank document argument lists the documents with their aliases and page counts instead
        // of giving an outline.
        if (string.IsNullOrWhiteSpace(document))
        {
            var documents = Documents();
            return documents.Count == 0 ? "첨부된 원문이 없습니다."
                : "원문 목록 (document 인자에는 D1 같은 별칭을 쓴다)\n" + string.Join('\n', documents.Select(d => $"- {d.Alias}: {d.Name} ({d.PageCount}쪽)"));
        }

        using var connection = Open();
        var (id, name, count) = ResolveDocument(connection, document);
        using var find = connection.CreateCommand();
        find.CommandText = "SELECT page, heading FROM source_pages WHERE doc_id=$doc ORDER BY page";
        find.Parameters.AddWithValue("$doc", id);
        using var reader = find.ExecuteReader();
        var entries = new StringBuilder($"{name} 목차 (전체 {count}쪽)\n");
        // 같은 절이 여러 쪽에 걸치면 한 줄로 묶어 쪽 범위로 적는다. 제목 없는 쪽은 앞 절에 붙인다.
        // 150줄을 넘으면 나머지는 개수만 알린다.
        int start = 0, last = 0, sectionCount = 0;
        // current is the heading of the section being gathered; start and last are its first and
        // last pages.
        string? current = null;
        // Writes the pending section as one line. sectionCount keeps counting past 150 so the
        // closing note can report how many sections were left out.
        void Flush()
        {
            if (current is null || ++sectionCount > 150)
            {
                return;
            }

            entries.Append(start == last ? $"p.{start}" : $"p.{start}–{last}").Append(' ')
                .Append(current.Length == 0 ? "(제목 없음)" : current).Append('\n');
        }

        while (reader.Read())
        {
            var page = reader.GetInt32(0);
            var heading = reader.GetString(1);
            // A page whose heading equals the current one, or has no heading, extends the current
            // range. Headings A, "", A, B on pages 1–4 give "p.1–3 A" and "p.4 B". An empty
            // heading on the very first page starts its own section, printed with the untitled
            // label.
            if (heading == current || (heading.Length == 0 && current is not null))
            {
                last = page;
                continue;
            }

            Flush();
            (start, last, current) = (page, page, heading);
        }

        // Emits the last open section, which the loop never flushes.
        Flush();
        if (sectionCount > 150)
        {
            entries.Append($"…(절 {sectionCount - 150}개 더 있음. search_source로 절 제목을 검색하세요)\n");
        }

        return entries.ToString();
    }

    /// <summary>여러 검색어로 찾은 쪽을 모아 한 문서의 발췌를 만든다. 쪽마다 고르게 잘라
    /// maxChars 안에 맞춘다.</summary>
    public string Excerpts(string document, IReadOnlyList<string> queries, int pagesPerQuery, int maxChars)
    {
        // The SortedSet merges pages found by more than one query and orders the output by page
        // number.
        var pages = new SortedSet<int>();
        foreach (var query in queries)
        {
            // Each query is searched only within this document, keeping its top pagesPerQuery
            // pages.
            foreach (var hit in Search(query, pagesPerQuery, document))
            {
                pages.Add(hit.Page);
            }
        }

        if (pages.Count == 0)
        {
            return "";
        }

        using var connection = Open();
        var (id, name, _) = ResolveDocument(connection, document);
        var output = new StringBuilder($"{name}\n");
        // Each page's share of the budget, never below 800. For example, 6000 characters over 4
        // pages gives 1500 per page, while 2000 over 5 pages gives 800. In the second case the
        // final cut at maxChars drops the later pages.
        var each = Math.Max(800, maxChars / pages.Count);
        foreach (var page in pages)
        {
            using var select = connection.CreateCommand();
            select.CommandText = "SELECT heading, text FROM source_pages WHERE doc_id=$doc AND page=$page";
            select.Parameters.AddWithValue("$doc", id);
            select.Parameters.AddWithValue("$page", page);
            using var reader = select.ExecuteReader();
            // The length check runs before each page is appended, so the last page can overshoot
            // maxChars until the truncation below.
            while (reader.Read() && output.Length < maxChars)
            {
                var text = reader.GetString(1);
                output.Append($"\n--- p.{page} {reader.GetString(0)}\n")
                      .Append(text.Length <= each ? text : text[..each] + '…')
                      .Append('\n');
            }
        }

        return output.Length <= maxChars ? output.ToString() : output.ToString()[..maxChars];
    }

    /// <summary>연속한 쪽을 읽는다. 한 번에 MaxReadPages쪽까지.</summary>
    public string Read(string document, int fromPage, int toPage)
    {
        using var connection = Open();
        var (id, name, count) = ResolveDocument(connection, document);
        // The range is clamped to the document length and to at most MaxReadPages pages. With 30
        // pages, (0, 50) reads pages 1–10. A reversed range such as (25, 20) reads only page 25,
        // because toPage is first raised to fromPage.
        fromPage = Math.Max(1, fromPage);
        toPage = Math.Min(Math.Max(fromPage, toPage), Math.Min(count, fromPage + MaxReadPages - 1));
        // Only a start beyond the last page is an error; the message tells the agent how many
        // pages exist.
        if (fromPage > count)
        {
            throw new AgentToolException($"'{name}'은 {count}쪽까지 있습니다.");
        }

        using var select = connection.CreateCommand();
        // Page numbers inside the range that have no stored row are simply absent from the output.
        select.CommandText = "SELECT page, heading, text FROM source_pages WHERE doc_id=$doc AND page BETWEEN $from AND $to ORDER BY page";
        select.Parameters.AddWithValue("$doc", id);
        select.Parameters.AddWithValue("$from", fromPage);
        select.Parameters.AddWithValue("$to", toPage);
        using var reader = select.ExecuteReader();
        var output = new StringBuilder($"{name} p.{fromPage}–{toPage} (전체 {count}쪽)\n");
        while (reader.Read())
        {
            output.Append($"\n--- p.{reader.GetInt32(0)} {reader.GetString(1)}\n{reader.GetString(2)}\n");
        }

        return output.ToString();
    }

    // ---- 추출 ---------------------------------------------------------------

    /// <summary>확장자에 맞는 방법으로 원문을 쪽 단위로 꺼낸다.</summary>
    public static IReadOnlyList<SourcePage> Extract(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".pdf" => ExtractPdf(path),
        ".pptx" => ExtractPptx(path),
        _ => SplitText(File.ReadAllText(path)),
    };

    static IReadOnlyList<SourcePage> ExtractPdf(string path)
    {
        // Uses PdfPig's own page numbers and its content-order text extractor. Each page's text is
        // then normalized, and a section title is guessed from it.
        using var pdf = PdfDocument.Open(path);
        var pages = new List<SourcePage>();
        foreach (var page in pdf.GetPages())
        {
            var text = Normalize(ContentOrderTextExtractor.GetText(page));
            pages.Add(new SourcePage(page.Number, SectionTitle(text), text));
        }

        return pages;
    }

    /// <summary>슬라이드 하나가 한 쪽이다. 문단마다 한 줄로 잇고, 첫 줄을 제목으로 쓴다.</summary>
    static IReadOnlyList<SourcePage> ExtractPptx(string path)
    {
        using var document = PresentationDocument.Open(path, false);
        var presentation = document.PresentationPart;
        // A presentation without a slide list yields no pages rather than an error.
        var slideIds = presentation?.Presentation.SlideIdList?.Elements<SlideId>() ?? Array.Empty<SlideId>();
        var pages = new List<SourcePage>();
        foreach (var slideId in slideIds)
        {
            // Slides whose relationship id is missing, or does not resolve to a SlidePart, are
            // skipped. Numbering continues from pages.Count, so a page number is the slide's
            // position among the readable slides.
            if (slideId.RelationshipId?.Value is not { } relationshipId ||
                presentation!.GetPartById(relationshipId) is not SlidePart slide)
            {
                continue;
            }

            // Each paragraph becomes one line by concatenating its text runs; empty paragraphs are
            // dropped.
            var lines = slide.Slide.Descendants<A.Paragraph>()
                .Select(p => string.Concat(p.Descendants<A.Text>().Select(t => t.Text)).Trim())
                .Where(t => t.Length > 0)
                .ToList();
            var text = string.Join('\n', lines);
            // FirstLine skips page-number lines and caps the title at 80 characters.
            pages.Add(new SourcePage(pages.Count + 1, FirstLine(text), text));
        }

        return pages;
    }

    /// <summary>쪽 번호 없는 원문을 쪽 단위로 나눈다. FormFeed가 있으면 그것으로, "## 3쪽" 같은
    /// 쪽 표지가 셋 이상이면 그것으로, 아니면 Markdown 제목으로 절을 나눈다.</summary>
    public static IReadOnlyList<SourcePage> SplitText(string text)
    {
        // Normalizing CRLF first keeps every later split and the per-line regexes working on bare
        // \n.
        text = text.Replace("\r\n", "\n");
        if (text.Contains('\f'))
        {
            // Form feeds mark pages. Empty pages are dropped before numbering, so the numbers
            // count only non-empty pages.
            return text.Split('\f').Select(Normalize).Where(t => t.Length > 0)
                       .Select((t, i) => new SourcePage(i + 1, SectionTitle(t), t)).ToList();
        }

        // Page markers take precedence over Markdown headings whenever SplitPageHeadings finds
        // three or more.
        if (SplitPageHeadings(text) is { } markedPages)
        {
            return markedPages;
        }

        // Markdown 제목마다 절로 나누고, 긴 절은 빈 줄에서 MaxSectionChars 안으로 자른다.
        var sections = new List<(string Title, StringBuilder Text)>();
        // Text before the first Markdown heading forms a section with an empty title.
        var title = "";
        var current = new StringBuilder();
        foreach (var line in text.Split('\n'))
        {
            var match = HeadingLine.Match(line);
            if (match.Success)
            {
                // A section containing only whitespace is discarded when the next heading begins.
                if (current.ToString().Trim().Length > 0)
                {
                    sections.Add((title, current));
                }

                title = match.Groups[1].Value.Trim();
                current = new();
            }

            // The heading line itself is kept as the first line of its own section's text.
            current.Append(line).Append('\n');
        }

        if (current.ToString().Trim().Length > 0)
        {
            sections.Add((title, current));
        }

        var pages = new List<SourcePage>();
        foreach (var (sectionTitle, raw) in sections)
        {
            // 나누어진 쪽도 모두 같은 절 제목을 쓴다.
            foreach (var piece in ChunkAtBlankLines(raw.ToString(), MaxSectionChars))
            {
                // Pages are numbered consecutively across all sections and their chunks.
                pages.Add(new SourcePage(pages.Count + 1, sectionTitle, piece));
            }
        }

        return pages;
    }

    /// <summary>"## 3쪽" 같은 쪽 표지가 셋 이상이면 표지마다 쪽을 나눈다. 아니면 null.</summary>
    static IReadOnlyList<SourcePage>? SplitPageHeadings(string text)
    {
        var lines = text.Split('\n');
        var marks = new List<(int Line, int Page)>();
        for (int i = 0; i < lines.Length; i++)
        {
            var match = PageHeading.Match(lines[i]);
            if (match is { Success: true })
            {
                // Group 1 holds the number from the "3쪽" and "42페이지" forms; group 2 holds it from
                // the "page 5" and "p.5" forms.
                marks.Add((i, int.Parse(match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value)));
            }
        }

        // Fewer than three markers are treated as ordinary text, and SplitText falls back to
        // splitting at headings.
        if (marks.Count < 3)
        {
            return null;
        }

        var pages = new List<SourcePage>();
        for (int i = 0; i < marks.Count; i++)
        {
            // Each page runs from the line after its marker to the next marker, or to the end of
            // the text. Lines before the first marker are not kept.
            var end = i + 1 < marks.Count ? marks[i + 1].Line : lines.Length;
            // 본문 끝에 남은 '-' 구분선은 떼어 낸다.
            var body = Normalize(string.Join('\n', lines[(marks[i].Line + 1)..end]).Trim().TrimEnd('-').Trim());
            // 본문이 없는 쪽은 건너뛴다.
            if (body.Length > 0)
            {
                // The marker's own number becomes the page number, so skipped or repeated numbers
                // in the source are stored as they appear.
                pages.Add(new SourcePage(marks[i].Page, SectionTitle(body), body));
            }
        }

        return pages;
    }

    /// <summary>앞 40줄에서 절 제목처럼 보이는 짧은 줄(번호·장제 표시로 시작하고 목차 줄이 아닌 것)을
    /// 찾는다. 없으면 빈 문자열.</summary>
    public static string SectionTitle(string text)
    {
        // Only the first 40 lines are examined, each with inner whitespace collapsed to single
        // spaces.
        foreach (var raw in text.Split('\n').Take(40))
        {
            var line = Regex.Replace(raw.Trim(), @"\s+", " ");
            // Lines under 3 or over 60 characters are not titles, nor are table-of-contents lines
            // (dot leaders or trailing page numbers).
            if (line.Length is < 3 or > 60 || TocLeader.IsMatch(line))
            {
                continue;
            }

            var digits = line.Count(char.IsDigit);
            if (digits * 3 <= line.Length && SectionLine.IsMatch(line))
            {
                return line;
            }
        }

        return "";
    }

    /// <summary>한 덩이를 max자 안에서 빈 줄(문단 경계)로 나누고, 그래도 길면 글자로 자른다
    /// (PDF처럼 빈 줄이 없는 곳).</summary>
    static IEnumerable<string> ChunkAtBlankLines(string text, int max)
    {
        var current = new StringBuilder();
        // Paragraphs are packed greedily, with a blank line between them. With max 2000,
        // paragraphs of 1500 and 800 characters become two chunks, because 1500 + 800 + 2 exceeds
        // 2000.
        foreach (var piece in Regex.Split(text, @"\n\s*\n").Select(p => p.Trim()).Where(p => p.Length > 0))
        {
            if (current.Length > 0 && current.Length + piece.Length + 2 > max)
            {
                yield return current.ToString();
                current.Clear();
            }

            var rest = piece;
            // A single paragraph longer than max is cut at exact character positions. 4500
            // characters give two chunks of 2000, and the 500-character remainder starts the next
            // chunk.
            while (rest.Length > max)
            {
                if (current.Length > 0)
                {
                    yield return current.ToString();
                    current.Clear();
                }

                yield return rest[..max];
                rest = rest[max..];
            }

            if (current.Length > 0)
            {
                current.Append("\n\n");
            }

            current.Append(rest);
        }

        if (current.Length > 0)
        {
            yield return current.ToString();
        }
    }

    /// <summary>
    /// Turns every line break into \n and collapses runs of spaces and tabs to one space. It also
    /// squeezes three or more consecutive line breaks, including whitespace-only lines, into a
    /// single blank line, then trims.
    /// </summary>
    static string Normalize(string text) => Regex.Replace(
        Regex.Replace(text.Replace("\r\n", "\n").Replace('\r', '\n'), @"[ \t]+", " "),
        @"\n(?:\s*\n){2,}", "\n\n").Trim();

    // ---- 검색 ---------------------------------------------------------------

    public static IReadOnlyList<string> Terms(string query) => Regex
        .Split(query, @"[\s,.;:!?()\[\]{}""'·/]+")
        .Select(t => t.Trim())
        .Where(t => t.Length >= 2)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    /// Each term's weight is ln(1 + total/df). Text hits add weight × (1 + ln count), and a heading
    /// hit adds 2 × weight. With 100 pages and df 4, the weight is ln 26 ≈ 3.26, so three text hits
    /// add about 6.84 and a heading hit adds another 6.52.
    /// </summary>
    static double Score(string heading, string text, IReadOnlyList<string> terms, IReadOnlyDictionary<string, int> df, int total)
    {
        double score = 0;
        foreach (var term in terms)
        {
            var inText = Count(text, term);
            var inHeading = heading.Contains(term, StringComparison.OrdinalIgnoreCase);
            if (inText == 0 && !inHeading)
            {
                continue;
            }

            // 희귀한 검색어일수록 무게를 싣고, 제목에 든 검색어는 두 배로 친다.
            double weight = Math.Log(1 + total / (double)Math.Max(1, df.GetValueOrDefault(term)));
            if (inText > 0)
            {
                score += weight * (1 + Math.Log(inText));
            }

            if (inHeading)
            {
                score += 2 * weight;
            }
        }

        return score;
    }

    /// <summary>
    /// 검색어를 이어 붙인 구가 제목이나 본문에 그대로 있으면 보너스. 제목에 있으면 두 배.
    /// </summary>
    static double PhraseBonus(string heading, string text, IReadOnlyList<string> terms, IReadOnlyDictionary<string, int> df, int total)
    {
        // A single term cannot form a phrase, so it earns no bonus.
        if (terms.Count < 2)
        {
            return 0;
        }

        // Terms are joined without spaces to match the compact text, so "개요" and "설명" form "개요설명".
        // The bonus is the sum of every term's weight, doubled for a heading match.
        var phrase = string.Concat(terms);
        var inHeading = heading.Contains(phrase, StringComparison.OrdinalIgnoreCase);
        var inText = text.Contains(phrase, StringComparison.OrdinalIgnoreCase);
        if (!inHeading && !inText)
        {
            return 0;
        }

        double weight = terms.Sum(t => Math.Log(1 + total / (double)Math.Max(1, df.GetValueOrDefault(t))));
        return inHeading ? 2 * weight : weight;
    }

    /// <summary>가장 드문 검색어가 처음 나오는 곳 주변을 보여 준다. 검색어 글자 사이의 공백은
    /// 무시한다.</summary>
    static string Snippet(string text, IReadOnlyList<string> terms, IReadOnlyDictionary<string, int> df)
    {
        // The term with the lowest df is tried first. Each term becomes a pattern that allows
        // whitespace between its characters: matching was done on compact text, but the snippet is
        // cut from the original. With no match, the snippet starts at position 0.
        var at = terms
            .OrderBy(t => df.GetValueOrDefault(t))
            .Select(t => Regex.Match(text, string.Join(@"\s*", t.Select(ch => Regex.Escape(ch.ToString()))),
                                     RegexOptions.IgnoreCase))
            .FirstOrDefault(m => m.Success)?.Index ?? 0;
        // With a 3000-character text and a match at 1000, the snippet starts at 900, with "…" on
        // both sides. A match at 50 starts at 0, and a 300-character text is shown whole.
        var start = Math.Max(0, Math.Min(at - SnippetChars / 4, text.Length - SnippetChars));
        var piece = text.Substring(start, Math.Min(SnippetChars, text.Length - start)).Replace('\n', ' ');
        return (start > 0 ? "…" : "") + piece + (start + SnippetChars < text.Length ? "…" : "");
    }

    /// <summary>FTS 본문 색인용: 공백을 모두 없앤다.</summary>
    public static string Compact(string text) => Regex.Replace(text, @"\s+", "");

    /// <summary>
    /// Counts non-overlapping, case-insensitive occurrences, so "aa" is found once in "aaa".
    /// </summary>
    static int Count(string text, string term)
    {
        int count = 0;
        for (var at = text.IndexOf(term, StringComparison.OrdinalIgnoreCase);
             at >= 0; at = text.IndexOf(term, at + term.Length, StringComparison.OrdinalIgnoreCase))
        {
            count++;
        }

        return count;
    }

    (long Id, string Name, int Pages) ResolveDocument(SqliteConnection connection, string document)
    {
        // Tries, in order: a D-number alias, an exact label with any alias removed, the same
        // comparison without extensions, a unique substring of a label, and a character-overlap
        // guess. The first success wins.
        var scoped = ScopedDocuments(connection);
        if (AliasPrefix.Match(document) is { Success: true } alias)
        {
            // A D-number that no in-scope document carries falls through to the name comparisons.
            var hit = scoped.FirstOrDefault(d => d.Document.Alias == $"D{alias.Groups[1].Value}");
            if (hit.Document is not null)
            {
                return (hit.Id, hit.Document.Label, hit.Document.PageCount);
            }
        }

        var named = scoped
            .Select(d => (d.Id, Label: d.Document.Label, Path: d.Document.Path, d.Document.PageCount))
            .ToList();
        var exact = named.FirstOrDefault(d => StripAlias(d.Label).Equals(document, StringComparison.OrdinalIgnoreCase));
        if (exact.Label == null)
        {
            exact = named.FirstOrDefault(d => FileStem(StripAlias(d.Label)).Equals(FileStem(document), StringComparison.OrdinalIgnoreCase));
        }

        if (exact.Label == null)
        {
            // 별칭이나 파일명의 일부라면 유일하게 걸릴 때만 쓴다 — 애매하면 틀린 문서를 보여 주느니 다시 고르게 한다.
            var candidates = named.Where(d => d.Label.Contains(document, StringComparison.OrdinalIgnoreCase)).ToList();
            // A substring found in two or more labels resolves to nothing at this step.
            if (candidates.Count == 1)
            {
                exact = candidates[0];
            }
        }

        // 모델이 별칭과 파일명을 섞어 줄인 표시는 부분 문자열 검사에 걸리지 않는다.
        // 글자가 가장 많이 겹치는 문서가 70% 이상 겹칠 때만 그 문서로 본다.
        if (exact.Label is null && named.Count > 0 && document.Length >= 6)
        {
            // wanted is the set of distinct non-whitespace characters in the request. Rate is the
            // share of them found anywhere in a label, so 7 of 10 characters present gives 0.7,
            // which is accepted.
            var wanted = document.Where(c => !char.IsWhiteSpace(c)).ToHashSet();
            var best = named
                .Select(d => (d, Rate: wanted.Count(d.Label.Contains) / (double)wanted.Count))
                .OrderByDescending(x => x.Rate)
                .First();
            if (best.Rate >= 0.7)
            {
                exact = best.d;
            }
        }

        return exact.Label is null
            ? throw new AgentToolException($"원문 '{document}'를 찾지 못했습니다. D1 같은 별칭을 쓰세요. 있는 문서: {string.Join(", ", named.Select(d => d.Label))}")
            : (exact.Id, exact.Label, exact.PageCount);
    }

    /// <summary>모델이 섞어 쓰는 "D3" 같은 별칭을 뗀다.</summary>
    internal static string StripAlias(string n) => AliasPrefix.Replace(n, "").Trim();

    /// <summary>확장자를 뺀 파일명.</summary>
    internal static string FileStem(string n) => Path.GetFileNameWithoutExtension(n);

    /// <summary>
    /// Backslash is escaped first so that the escapes added for % and _ are not doubled. The
    /// backslash matches the ESCAPE '\' clause in Search.
    /// </summary>
    static string EscapeLike(string term) => term.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    // ---- 저장 ---------------------------------------------------------------

    void Replace(SqliteConnection connection, string path, string hash, IReadOnlyList<SourcePage> pages)
    {
        // Delete and the inserts share one transaction, so a failure leaves the previous rows for
        // this path intact.
        using var transaction = connection.BeginTransaction();
        Delete(connection, transaction, path);

        long docId;
        using (var insert = connection.CreateCommand())
        {
            insert.Transaction = transaction;
            insert.CommandText = """
                INSERT INTO source_docs (path, name, hash, page_count, indexed_utc) VALUES ($path, $name, $hash, $count, $now);
                SELECT last_insert_rowid();
                """;
            insert.Parameters.AddWithValue("$path", path);
            insert.Parameters.AddWithValue("$name", Path.GetFileName(path));
            insert.Parameters.AddWithValue("$hash", hash);
            // page_count stores the highest page number rather than the row count, or 0 when there
            // are no pages. Marked pages ending at "## 40쪽" store 40 even if some pages were
            // skipped.
            insert.Parameters.AddWithValue("$count", pages.Select(x => x.Page).DefaultIfEmpty().Max());
            insert.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
            // The second statement returns the new document id on the same connection.
            docId = (long)insert.ExecuteScalar()!;
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The FTS row takes the page row's rowid through last_insert_rowid. This ties search hits
        // back to source_pages and lets Delete find FTS rows through their page rows.
        command.CommandText = """
            INSERT INTO source_pages (doc_id, page, heading, text, compact) VALUES ($doc, $page, $heading, $text, $compact);
            INSERT INTO source_fts (rowid, heading, compact) VALUES (last_insert_rowid(), $heading, $compact);
            """;
        // Parameters are created once and their values reset for each page, so one command serves
        // the whole document.
        var d = command.Parameters.Add("$doc", SqliteType.Integer);
        var p = command.Parameters.Add("$page", SqliteType.Integer);
        var h = command.Parameters.Add("$heading", SqliteType.Text);
        var t = command.Parameters.Add("$text", SqliteType.Text);
        var c = command.Parameters.Add("$compact", SqliteType.Text);
        foreach (var page in pages)
        {
            (d.Value, p.Value, h.Value, t.Value, c.Value) = (docId, page.Page, page.Heading, page.Text, Compact(page.Text));
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    static void Delete(SqliteConnection connection, SqliteTransaction transaction, string path)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // FTS rows are deleted first because their rowids are found by joining through
        // source_pages and source_docs. Once those rows are gone, the join finds nothing.
        command.CommandText = """
            DELETE FROM source_fts WHERE rowid IN
              (SELECT p.rowid FROM source_pages p JOIN source_docs d ON d.id = p.doc_id WHERE d.path = $path);
            DELETE FROM source_pages WHERE doc_id IN (SELECT id FROM source_docs WHERE path = $path);
            DELETE FROM source_docs WHERE path = $path;
            """;
        command.Parameters.AddWithValue("$path", path);
        command.ExecuteNonQuery();
    }

    void Initialize()
    {
        using var connection = Open();
        using (var version = connection.CreateCommand())
        {
            version.CommandText = "PRAGMA user_version";
            // A new database reports user_version 0 and also takes this branch; with IF EXISTS,
            // dropping absent tables is harmless.
            if (Convert.ToInt32(version.ExecuteScalar()) < SchemaVersion)
            {
                // 이전 스키마를 지우고 새 구조로 다시 만든다. 원본 파일은 그대로다.
                version.CommandText = $"DROP TABLE IF EXISTS source_fts; DROP TABLE IF EXISTS source_pages; DROP TABLE IF EXISTS source_docs;\r\nPRAGMA user_version = {SchemaVersion};";
                version.ExecuteNonQuery();
            }
        }

        using var command = connection.CreateCommand();
        // The trigram tokenizer lets MATCH find any substring of three or more characters, which
        // is why Search falls back to LIKE for shorter terms.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS source_docs (
              id INTEGER PRIMARY KEY, path TEXT NOT NULL UNIQUE, name TEXT NOT NULL,
              hash TEXT NOT NULL, page_count INTEGER NOT NULL, indexed_utc TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS source_pages (
              doc_id INTEGER NOT NULL, page INTEGER NOT NULL, heading TEXT NOT NULL, text TEXT NOT NULL,
              compact TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS source_pages_doc ON source_pages (doc_id, page);
            CREATE VIRTUAL TABLE IF NOT EXISTS source_fts USING fts5 (heading, compact, tokenize = 'trigram');
            """;
        command.ExecuteNonQuery();
    }

    SqliteConnection Open()
    {
        // Each call opens a new connection that the caller must dispose; pooling is off in the
        // connection string.
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        // SHA-256 of the file bytes as an uppercase hex string, which AddFile compares to detect
        // changes.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>
    /// Skips blank lines and lines made only of digits, dashes, slashes and spaces, then cuts the
    /// first remaining line to 80 characters.
    /// </summary>
    static string FirstLine(string text) =>
        text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0 && !PageNumberLine.IsMatch(l)) is { } line
            ? line.Length <= 80 ? line : line[..80] : "";
}
