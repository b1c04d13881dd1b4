/*
 * Draws a drop indicator over the adorned element during drag and drop. It draws a line along the
 * top or bottom edge of TargetRect, or a tinted and outlined rectangle for Inside. Position and
 * TargetRect are plain properties, so whoever sets them must also cause a re-render for the change
 * to show.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace ValdeVo.Views
{
    /// <summary>
    /// Visual drag-and-drop indicator shown over the element being hovered.
    /// </summary>
    public class DropGuideAdorner : Adorner
    {
        public enum DropPosition { None, Above, Inside, Below }

        public DropPosition Position { get; set; } = DropPosition.None;
        /// <summary>
        /// The rectangle is in the adorned element's coordinate space, which is the space OnRender
        /// draws in.
        /// </summary>
        public Rect TargetRect { get; set; }

        private readonly Pen _linePen;
        private readonly Brush _highlightBrush;

        public DropGuideAdorner(UIElement adornedElement) : base(adornedElement)
        {
            IsHitTestVisible = false; // transparent to mouse clicks/movements

            // The pen and the fill use the same blue, and the fill has an alpha of 50 out of 255
            // so the hovered content stays visible underneath.
            _linePen = new Pen(new SolidColorBrush(Color.FromRgb(0x00, 0x7A, 0xCC)), 2.0);
            _highlightBrush = new SolidColorBrush(Color.FromArgb(50, 0x00, 0x7A, 0xCC));
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The None state draws nothing, so the adorner can stay attached while it is idle.
            if (Position == DropPosition.None) return;

            switch (Position)
            {
                case DropPosition.Above:
                    dc.DrawLine(_linePen,
                        new Point(TargetRect.Left, TargetRect.Top),
                        new Point(TargetRect.Right, TargetRect.Top));
                    break;
                case DropPosition.Below:
                    dc.DrawLine(_linePen,
                        new Point(TargetRect.Left, TargetRect.Bottom),
                        new Point(TargetRect.Right, TargetRect.Bottom));
                    break;
                case DropPosition.Inside:
                    dc.DrawRectangle(_highlightBrush, _linePen, TargetRect);
                    break;
            }
        }
    }
}
