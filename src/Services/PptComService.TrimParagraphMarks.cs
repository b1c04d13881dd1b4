/*
 * Deletes trailing carriage-return paragraph marks from a late-bound text range, leaving text with
 * no trailing returns, or made only of returns, unchanged.
 */
using Microsoft.Win32;
using ValdeVo.Models;

namespace ValdeVo.Services
{
    public partial class PptComService : IPptComService
    {
        private static void TrimTrailingParagraphMarks(dynamic tr)
        {
            try
            {
                var text = (string)tr.Text;
                int newLen = text.TrimEnd('\r').Length;
                if (newLen == text.Length || newLen == 0) return;
                // Characters takes a 1-based start and a length, so "ab\r\r" gives newLen 2 and
                // deletes 2 characters starting at position 3.
                tr.Characters(newLen + 1, text.Length - newLen).Delete();
            }
            catch { }
        }
    }
}
