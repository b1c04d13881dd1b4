namespace ValdeVo.Agent.Tools;

/// <summary>도구가 모델에게 그대로 돌려줄 오류.</summary>
public sealed class AgentToolException(string message) : Exception(message);
