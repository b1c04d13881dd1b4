using ValdeVo.Models;
using System.Windows.Threading;

namespace ValdeVo.Services
{
    public partial class PptComService : IPptComService
    {
        /// <summary>
        /// Tolerance is added to shape height, so height 100 with tolerance 2 flags overflow only
        /// above 102.
        /// </summary>
        private static bool IsOverflowing(dynamic shape, PptRules rules)
        {
            // Se a área real de texto for maior que a área padrão do marcador,
            // considerando uma pequena tolerância.
            return ((float)shape.TextFrame2.TextRange.BoundHeight) > ((float)shape.Height) + rules.OverflowTolerance;
        }

        private static float GetFontSize(dynamic shape)
        {
            return (float)shape.TextFrame2.TextRange.Font.Size;
        }
    }
}
