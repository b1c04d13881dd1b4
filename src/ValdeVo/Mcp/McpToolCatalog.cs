using ValdeVo.Agent.Tools;
using ValdeVo.Services;

namespace ValdeVo.Mcp;

public sealed partial class McpToolCatalog
{
    private const string FileDescription = "대상 PPT. 절대 경로나 PowerPoint에 열린 문서 이름 조각. 비우면 PowerPoint에서 지금 보고 있는 문서";
    private readonly IPptComService _ppt;
    private readonly ToolRegistry _agentTools;

    public const int MaxSeparateRenders = 12;
    public const int MaxSheetRenders = 60;
    public const int MaxSheetImages = 40;
    private const string CreditMarker = "그림 출처:";
}
