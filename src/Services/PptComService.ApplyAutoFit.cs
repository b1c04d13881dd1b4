/*
 * Shrinks a PowerPoint shape's text until it stops overflowing under the given rules. Font size
 * drops first, then line and after-paragraph spacing, and a forced trim runs last; each stage runs
 * only if overflow remains.
 */
using System.Collections.Concurrent;
using ValdeVo.Models;
namespace ValdeVo.Services {
    public partial class PptComService : IPptComService {
        /// <summary>
        /// Returns ForceTrim's result when shrinking could not fix the overflow, otherwise false.
        /// </summary>
        private static bool ApplyAutoFit(dynamic shape, PptRules rules) {
            while (IsOverflowing(shape, rules) && GetFontSize(shape) > rules.MinFontSize) {
                // With size 12 and minimum 10, the size goes 11, then 10, then the loop stops.
                shape.TextFrame2.TextRange.Font.Size = GetFontSize(shape) - 1f;
            }
            if (IsOverflowing(shape, rules)) {
                AdjustSpacing(shape, rules);
            }
            if (IsOverflowing(shape, rules)) {
                return ForceTrim(shape, rules);
            }
            return false;
        }

        // 넘치면 줄 간격, 그다음 문단 뒤 간격을 규칙의 단계만큼 최소값까지 줄인다.
        private static void AdjustSpacing(dynamic shape, PptRules rules) {
            dynamic format = shape.TextFrame2.TextRange.ParagraphFormat;
            // Checking before subtracting keeps SpaceWithin at or above SpacingMinimum, and a
            // non-positive step skips the loop instead of spinning.
            while (IsOverflowing(shape, rules) && rules.SpacingStep > 0 && (float)format.SpaceWithin - rules.SpacingStep >= rules.SpacingMinimum) {
                format.SpaceWithin = (float)format.SpaceWithin - rules.SpacingStep;
            }
            while (IsOverflowing(shape, rules) && rules.SpaceAfterStep > 0 && (float)format.SpaceAfter - rules.SpaceAfterStep >= rules.SpaceAfterMinimum) {
                format.SpaceAfter = (float)format.SpaceAfter - rules.SpaceAfterStep;
            }
        }
    }
}
