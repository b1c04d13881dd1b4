/*
 * Opens the presentation on an STA thread and walks each shape of each slide. Shapes without a
 * text frame, or that IsOverflowing does not flag under the rules, are skipped. Each remaining
 * shape is recorded with its font size before and after ApplyAutoFit. The presentation is closed
 * in the finally block whether or not the walk succeeds.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ValdeVo.Models;

namespace ValdeVo.Services;

/// <summary>
/// PowerPoint COM 자동화: 프레젠테이션을 열어 슬라이드/도형을 순회하며
/// 텍스트가 넘치는 도형에 자동 맞춤을 적용하고,
/// 적용 전후의 폰트 크기를 읽어 결과로 돌려줌. 판정 기준은
/// PptRules 를 따른다. COM 호출은 전부 STA 스레드에서 수행.
/// </summary>
public partial class PptComService
{
    public Task<AutoFitResult> AutoFitAsync(string presentationPath, IProgress<string>? progress = null)
        => Task.Run(() => RunOnSta(() =>
        {
            // Rules are read once, so every shape in this run is judged by the same values.
            PptRules rules = PptRules.Current;
            dynamic app = GetOrCreateInstance();
            dynamic pres = OpenOwned(app, presentationPath, MsoFalse, MsoFalse, MsoFalse);
            try
            {
                var details = new List<AutoFitDetail>();
                foreach (dynamic slide in pres.Slides)
                {
                    int slideIdx = (int)slide.SlideIndex;
                    foreach (dynamic shape in slide.Shapes)
                    {
                        if ((int)shape.HasTextFrame != MsoTrue) continue;
                        if (!IsOverflowing(shape, rules)) continue;
                        string name = (string)shape.Name;
                        float before = 0f;
                        // If the font size cannot be read, the value stays 0 and the shape is
                        // still recorded.
                        try { before = GetFontSize(shape); } catch { }
                        progress?.Report($"슬라이드 {slideIdx} · {name}");
                        bool applied = ApplyAutoFit(shape, rules);
                        float after = 0f;
                        try { after = GetFontSize(shape); } catch { }
                        // Sizes are rounded to one decimal, so 17.96 is recorded as 18.0.
                        details.Add(new AutoFitDetail(slideIdx, name, (float)Math.Round(before, 1), (float)Math.Round(after, 1), applied));
                    }
                }
                // An exception during the loop skips this save, but the presentation is still
                // closed.
                SaveUnlessKept(pres);
                return new AutoFitResult(details.Count, details);
            }
            finally { SafeClose(pres); }
        }, nameof(AutoFitAsync)));
}
