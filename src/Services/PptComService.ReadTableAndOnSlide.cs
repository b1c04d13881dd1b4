/*
 * Reads every cell's text from a table shape on one slide and returns it as rows of strings. The
 * read runs through OnSlide, which runs the work through RunOnSta, reuses a presentation that is
 * already open or opens one itself, and passes the slide at slideIndex to a callback.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    public IReadOnlyList<IReadOnlyList<string>> ReadTable(string presentationPath, int slideIndex, string address)
    {
        return OnSlide<IReadOnlyList<IReadOnlyList<string>>>(presentationPath, slideIndex, false, slide =>
        {
            dynamic shape = RequireShape(slide, slideIndex, address);
            if (shape.HasTable != MsoTrue) throw new InvalidOperationException($"{slideIndex}쪽 '{address}'는 표가 아닙니다.");
            dynamic table = shape.Table;
            var rows = new List<IReadOnlyList<string>>();
            // Loop bounds start at 1 and include Count; a 2×3 table yields two lists of three
            // strings.
            for (var r = 1; r <= (int)table.Rows.Count; r++)
            {
                var row = new List<string>();
                for (var c = 1; c <= (int)table.Columns.Count; c++)
                {
                    var value = "";
                    // A cell whose text can't be read stays empty, so each row keeps the full
                    // column count.
                    try { value = (string)table.Cell(r, c).Shape.TextFrame2.TextRange.Text; } catch { }
                    row.Add(value);
                }
                rows.Add(row);
            }
            return rows;
        });
    }

    private static T OnSlide<T>(string presentationPath, int slideIndex, bool save, Func<dynamic, T> work, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        return RunOnSta<T>(() =>
        {
            dynamic app = GetOrCreateInstance();
            dynamic pres = FindOpenPresentation(app, presentationPath);
            // Only a presentation this call opened is closed in the finally block.
            var owned = pres == null;
            if (owned) pres = OpenOwned(app, presentationPath, save ? MsoFalse : MsoTrue, MsoFalse, MsoFalse);
            try
            {
                // Saving happens only after work returns normally; an exception skips
                // SaveUnlessKept.
                if (save) CheckUserActivity(pres);
                T result = work(pres.Slides[slideIndex]);
                if (save) SaveUnlessKept(pres);
                return result;
            }
            finally
            {
                if (owned) SafeClose(pres);
            }
        }, caller);
    }
}
