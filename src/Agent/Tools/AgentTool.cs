using System.Text.Json;
using ValdeVo.Agent.Cards;
using ValdeVo.Llm;
using ValdeVo.Services;

namespace ValdeVo.Agent.Tools;

/// <summary>모델이 부를 수 있는 도구 하나. ParametersSchema는 JSON Schema 텍스트, Writes면 문서를 고친다.</summary>
public sealed record AgentTool(
    string Name,
    string Description,
    string ParametersSchema,
    bool Writes,
    Func<AgentToolContext, JsonElement, CancellationToken, Task<string>> Execute)
{
    /// <summary>
    /// Execute is not part of the definition. Only name, description and schema go to the model.
    /// </summary>
    public LlmToolDefinition ToDefinition() => new(Name, Description, ParametersSchema);
}

/// <summary>도구가 한 세션 동안 함께 쓰는 상태: 작업 문서, 바꾼 내용, 슬라이드 출처, 모델 호출.</summary>
public sealed class AgentToolContext(IPptComService ppt, string workingPath)
{
    public IPptComService Ppt { get; } = ppt;
    public string WorkingPath { get; } = workingPath;
    public SlideOrigins Origins { get; } = new();
    public List<string> Changes { get; } = new();
    /// <summary>이번 세션에 추가한 도형 (슬라이드, 이름).</summary>
    public HashSet<(int Slide, string Name)> AddedShapes { get; } = new();

    /// <summary>(PNG 경로, 질문) → 그림 설명.</summary>
    public Func<string, string, CancellationToken, Task<string>>? DescribeImage { get; init; }
    /// <summary>(지시, 내용) → 요약.</summary>
    public Func<string, string, CancellationToken, Task<string>>? Summarize { get; init; }
    /// <summary>(지시, 내용) → 긴 글 쓰기. 없으면 Summarize를 쓴다.</summary>
    public Func<string, string, CancellationToken, Task<string>>? Write { get; init; }
    public ISourceLibrary? Sources { get; set; }
    /// <summary>비교 기준이 되는 원본 파일.</summary>
    public string? BaselinePath { get; init; }
    /// <summary>열린 PowerPoint의 원본에서 바로 작업하는지.</summary>
    public bool InPlace { get; init; }
    /// <summary>finish가 남긴 요약. null이면 아직 끝나지 않았다.</summary>
    public string? FinishSummary { get; set; }
    public string? UserRequest { get; set; }
    /// <summary>사용자가 요청에 적어 고쳐도 되는 원래 슬라이드 번호.</summary>
    public IReadOnlySet<int> PermittedOriginalSlides { get; set; } = new HashSet<int>();
    public IProgress<string>? Status { get; set; }
    /// <summary>카드 글을 외부 에이전트가 쓴다(붙여넣기를 기다린다).</summary>
    public bool ExternalWriter { get; set; }
    public bool LlmFit { get; set; }
    public PendingCards? PendingCards { get; set; }
    public UsageMeter? Meter { get; set; }
}

/// <summary>
/// 세션 동안 슬라이드 번호의 출처를 따른다. 복제로 쪽이 끼면 뒤 번호가 밀리므로, 지금 번호에서
/// 원본 문서의 번호와 복제 원본을 찾고, 고친 쪽을 지금 번호로 모은다.
/// </summary>
public sealed class SlideOrigins
{
    /// <summary>
    /// The key is the current number of a slide made this session; the value is its source's number
    /// in the original file. Other slides subtract the created slides before them: with {3→2},
    /// slide 5 is original 4 and slide 3 is original 2.
    /// </summary>
    private readonly SortedDictionary<int, int> _created = new();
    private readonly HashSet<int> _touched = new();

    /// <summary>이번 세션에 고친(만든) 쪽, 지금 번호.</summary>
    public IReadOnlyCollection<int> Touched => _touched;

    public void MarkTouched(int slide) => _touched.Add(slide);

    /// <summary>source 쪽을 복제해 newIndex에 넣었다. newIndex부터 뒤 번호는 1씩 밀린다.</summary>
    public void RecordDuplicate(int source, int newIndex)
    {
        // This is resolved before renumbering, while source still uses the old numbering. A copy
        // of a copy therefore points at the first original slide.
        int origin = OriginalIndexOf(source);
        var created = _created.ToList();
        _created.Clear();
        // Created and touched numbers at or after newIndex move up by one, matching the slides
        // that shifted.
        foreach (var (slide, from) in created) _created[slide >= newIndex ? slide + 1 : slide] = from;
        var touched = _touched.Select(s => s >= newIndex ? s + 1 : s).ToList();
        _touched.Clear();
        _touched.UnionWith(touched);
        _created[newIndex] = origin;
        _touched.Add(newIndex);
    }

    public bool IsCreated(int slide) => _created.ContainsKey(slide);

    /// <summary>원본 문서에서의 번호. 만든 쪽이면 복제 원본의 번호.</summary>
    public int OriginalIndexOf(int slide)
        => _created.TryGetValue(slide, out var origin) ? origin : slide - _created.Keys.Count(k => k < slide);

    /// <summary>만든 쪽이면 복제 원본의 원래 번호, 원래 있던 쪽이면 null.</summary>
    public int? BaselineOf(int slide) => _created.TryGetValue(slide, out var origin) ? origin : null;
}
