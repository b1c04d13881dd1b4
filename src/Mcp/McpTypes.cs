using System.Text.Json;
using System.Text.Json.Nodes;

namespace ValdeVo.Mcp;

/// <summary>MCP로 내놓는 도구 하나: 이름, 설명, 입력 스키마, 실행.</summary>
public sealed record McpTool(
    string Name,
    string Description,
    JsonObject InputSchema,
    Func<JsonElement, CancellationToken, Task<McpToolResult>> Call);

/// <summary>도구 호출 결과. IsError면 모델에게 오류로 보인다.</summary>
public sealed record McpToolResult(IReadOnlyList<McpContent> Content, bool IsError = false)
{
    public static McpToolResult Ok(string text) => new([McpContent.FromText(text)]);

    /// <summary>
    /// IsError is set true, so the model reads this text as a failed call rather than a normal
    /// answer.
    /// </summary>
    public static McpToolResult Error(string text) => new([McpContent.FromText(text)], true);
}

/// <summary>결과의 한 조각: 글(Text) 또는 PNG 그림(Png).</summary>
public sealed record McpContent(string? Text, byte[]? Png)
{
    public static McpContent FromText(string text) => new(text, null);

    /// <summary>
    /// Text stays null here, so readers must check which of Text or Png is set.
    /// </summary>
    public static McpContent FromImage(byte[] png) => new(null, png);
}
