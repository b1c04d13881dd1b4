using System.Collections.Concurrent;
using ValdeVo.Models;
namespace ValdeVo.Services {
    public partial class PptComService : IPptComService {
        private static bool ApplyAutoFit(dynamic shape, PptRules rules) {
            while (IsOverflowing(shape, rules) && GetFontSize(shape) > rules.MinFontSize) {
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
    }
}
