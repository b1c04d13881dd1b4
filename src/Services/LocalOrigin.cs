using System.Net;

namespace ValdeVo.Services;

/// <summary>
/// 이 PC의 HTTP 창구(디버그 API, MCP 서버, 외부 명령 창구)가 함께 쓰는 출처 확인.
/// 프로그램·스크립트는 Origin을 보내지 않는다; 이 PC가 아닌 페이지를 가리키는 Origin은 브라우저 페이지가 보낸 요청이다.
/// </summary>
public static class LocalOrigin
{
    /// <summary>
    /// No Origin header counts as local; an Origin that fails to parse as an absolute URI or is not
    /// loopback counts as foreign.
    /// </summary>
    public static bool IsForeign(HttpListenerRequest request)
        => request.Headers["Origin"] is { } origin && !(Uri.TryCreate(origin, UriKind.Absolute, out var from) && from.IsLoopback);
}
