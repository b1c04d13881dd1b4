using System.Globalization;

namespace ValdeVo.Agent.Tools;

/// <summary>모델이 숫자 자리에 적어 보내는 간단한 식("20+4", "(720-40)/3")을 푼다.</summary>
public static class Arithmetic
{
    /// <summary>
    /// Recursive descent with the usual precedence, parentheses and unary minus. It returns false
    /// on leftover characters, an unclosed parenthesis, an empty number or a non-finite result such
    /// as 1/0.
    /// </summary>
    public static bool TryEvaluate(string text, out float value)
    {
        int pos = 0;
        string s = text.Replace(" ", "");
        try
        {
            value = (float)Sum(s, ref pos);
            return pos == s.Length && float.IsFinite(value);
        }
        catch (FormatException)
        {
            value = 0;
            return false;
        }
    }

    private static double Sum(string s, ref int pos)
    {
        double left = Product(s, ref pos);
        while (pos < s.Length && s[pos] is '+' or '-')
            left = s[pos++] == '+' ? left + Product(s, ref pos) : left - Product(s, ref pos);
        return left;
    }

    private static double Product(string s, ref int pos)
    {
        double left = Factor(s, ref pos);
        while (pos < s.Length && s[pos] is '*' or '/')
            left = s[pos++] == '*' ? left * Factor(s, ref pos) : left / Factor(s, ref pos);
        return left;
    }

    private static double Factor(string s, ref int pos)
    {
        if (pos < s.Length && s[pos] == '-') { pos++; return -Factor(s, ref pos); }
        if (pos < s.Length && s[pos] == '(')
        {
            pos++;
            double inner = Sum(s, ref pos);
            if (pos >= s.Length || s[pos++] != ')') throw new FormatException();
            return inner;
        }
        int start = pos;
        while (pos < s.Length && (char.IsDigit(s[pos]) || s[pos] == '.')) pos++;
        // An empty or malformed number such as "1.2.3" throws FormatException, which TryEvaluate
        // turns into false.
        return double.Parse(s.AsSpan(start, pos - start), CultureInfo.InvariantCulture);
    }
}
