namespace ValdeVo.Services;

/// <summary>백그라운드에서 일어난 일을 UI 스레드로 돌려보냅니다.</summary>
public interface IUiDispatcher
{
    /// <summary>
    /// Returns nothing, so the caller cannot wait for the action or see an exception it throws.
    /// </summary>
    void Post(Action action);
}
