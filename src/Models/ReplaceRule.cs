/*
 * Holds one find-and-replace text pair plus a case-sensitivity flag.
 */
namespace ValdeVo.Models;

/// <summary>문자열 치환 규칙.</summary>
public class ReplaceRule
{
    public string Find { get; set; } = "";
    public string Replace { get; set; } = "";
    /// <summary>
    /// Defaults to false.
    /// </summary>
    public bool CaseSensitive { get; set; }
}
