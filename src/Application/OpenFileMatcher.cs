using System.IO;
using System.Text.RegularExpressions;
using ValdeVo.Models;

namespace ValdeVo.Application;

/// <summary>
/// 요청문에서 찾은 파일 언급과 그에 맞는 열린 프레젠테이션입니다.
/// </summary>
public sealed record FileMatch(
    FileMatchKind Kind,
    OpenPresentationInfo? File,
    string Token,
    IReadOnlyList<OpenPresentationInfo> Candidates);

public enum FileMatchKind { None, One, Ambiguous }

/// <summary>
/// 요청문에서 "….pptx"나 "…파일" 같은 표현을 찾아, 저장된 열린 프레젠테이션 가운데
/// 이름이 맞는 파일을 고릅니다.
/// </summary>
public static class OpenFileMatcher
{
    private static readonly Regex Mention = new(
        // 공백·따옴표·괄호가 없는 두 글자 이상의 토막 뒤에 확장자나 "파일"류의 말이 오는 곳을 찾습니다.
        @"([^\s""'“”‘’()\[\]]{2,})\s*(?:\.pptx?|\.pptm|파일|문서|피피티|ppt|PPT)(?![A-Za-z])",
        RegexOptions.Compiled);

    public static FileMatch Match(string request, IReadOnlyList<OpenPresentationInfo> open)
    {
        var saved = open.Where(o => o.IsSaved).ToList();
        foreach (Match item in Mention.Matches(request))
        {
            var token = Regex.Replace(item.Groups[1].Value, "(에서|에|의|을|를|은|는|이|가)$", "");
            if (token.Length < 2 || Regex.IsMatch(token, @"^\d+$")
                // 지시어 토막은 건너뜁니다.
                || token is "이" or "그" or "저" or "현재" or "열린" or "선택된")
            {
                continue;
            }

            // 포함 관계로 잡는 것은 "대표본.pptx"의 "표본"처럼 부분이 같아도 다른 파일까지
            // 잡으니, 정확히 같은 이름이 있으면 그쪽만 고릅니다.
            var candidates = saved.Where(o => Path.GetFileNameWithoutExtension(o.Path)
                .Contains(token, StringComparison.OrdinalIgnoreCase)).ToList();
            if (candidates.Count == 1)
            {
                return new FileMatch(FileMatchKind.One, candidates[0], token, candidates);
            }

            if (candidates.Count > 1)
            {
                var exact = candidates.Where(o =>
                    string.Equals(Path.GetFileNameWithoutExtension(o.Path), token, StringComparison.OrdinalIgnoreCase)).ToList();
                return exact.Count == 1
                    ? new FileMatch(FileMatchKind.One, exact[0], token, candidates)
                    : new FileMatch(FileMatchKind.Ambiguous, null, token, candidates);
            }
        }

        return new FileMatch(FileMatchKind.None, null, "", Array.Empty<OpenPresentationInfo>());
    }
}
