/*
 * Shows one slide at a time as a schematic of its shapes, drawn onto a canvas. A service call
 * fetches the slide's shape layout off the UI thread, and the result becomes filled rectangles,
 * with sketched text bars inside script shapes. The window keeps its own filtered slide list and a
 * current position. The constructor picks the starting slide, the Loaded event triggers the first
 * fetch, and the mouse wheel moves the position and fetches again. A shared loading flag keeps
 * fetches from overlapping, and a button asks the service to jump to the current slide in the
 * presentation itself.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using ValdeVo.Models;
using ValdeVo.Services;

namespace ValdeVo.Views;

public partial class LayoutWindow : Window
{
    private readonly string _presentationPath;
    private readonly IReadOnlyList<SlideListItem> _slides;
    /// <summary>
    /// Position in _slides, not a slide number; the constructor fallback and the wheel's bounds
    /// check keep it inside the list.
    /// </summary>
    private int _currentIndex;
    /// <summary>
    /// Set for the whole duration of a fetch; both the loader and the wheel handler return early
    /// while it is true, so a second load never starts mid-flight.
    /// </summary>
    private bool _isLoading;

    // 다른 Window와 동일하게 다크 톤으로 맞춤.
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    public LayoutWindow(string presentationPath, IReadOnlyList<SlideListItem> slides, int initialSlideIndex)
    {
        InitializeComponent();
        _presentationPath = presentationPath;
        // Entries flagged IsAll are dropped, so only real slides can be stepped through.
        _slides = slides.Where(s => !s.IsAll).ToList();
        // Looks up the position by slide number; e.g. initialSlideIndex 5 with slides [3,5,7]
        // gives position 1, while an unknown number gives -1 and falls back to the first slide.
        _currentIndex = _slides.ToList().FindIndex(s => s.SlideIndex == initialSlideIndex);
        if (_currentIndex < 0) _currentIndex = 0;

        // The native handle exists only from SourceInitialized on, so the title-bar attribute is
        // applied here rather than in the constructor body.
        SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(this).Handle;
            int dark = 1;
            DwmSetWindowAttribute(h, 20, ref dark, sizeof(int));
        };

        // The first fetch waits until the window is loaded, so the canvas and header controls are
        // ready to be filled.
        Loaded += async (_, _) => await LoadCurrentSlideAsync();
    }

    private async Task LoadCurrentSlideAsync()
    {
        // With an empty list there is nothing to show, and a call made during a running fetch is
        // dropped rather than queued.
        if (_isLoading || _slides.Count == 0) return;
        _isLoading = true;

        var slide = _slides[_currentIndex];
        // The header is updated before the fetch, so it names the new slide while its layout is
        // still loading or if loading fails.
        SlideTitle.Text = $"{slide.SlideIndex}. {slide.Title}";
        SlideCounter.Text = $"{_currentIndex + 1} / {_slides.Count}";
        Title = "레이아웃 — " + slide.DisplayText;

        try
        {
            var svc = new PptComService();
            // The service call runs on a pool thread to keep the window responsive; after the
            // await, drawing continues on the UI thread.
            var layout = await Task.Run(() => svc.GetSlideLayout(_presentationPath, slide.SlideIndex));
            DrawLayout(layout);
        }
        catch (Exception ex)
        {
            // On failure the old drawing is removed and the error replaces the slide title, so a
            // stale layout never sits under the new header.
            LayoutCanvas.Children.Clear();
            SlideTitle.Text = "오류: " + ex.Message;
        }
        finally
        {
            _isLoading = false;
        }
    }

    private async void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_isLoading || _slides.Count == 0) return;
        // Scrolling down (negative Delta) moves to the next slide and scrolling up to the previous
        // one; there is no wrap-around at either end.
        int next = _currentIndex + (e.Delta < 0 ? 1 : -1);
        if (next < 0 || next >= _slides.Count) return;

        _currentIndex = next;
        // The event is marked handled only when the slide actually changes, so at either end it
        // keeps routing normally.
        e.Handled = true;
        await LoadCurrentSlideAsync();
    }

    private void GoToSlide_Click(object sender, RoutedEventArgs e)
    {
        if (_slides.Count == 0) return;
        var slide = _slides[_currentIndex];
        try
        {
            // Any exception from the navigation call is discarded, so a failed jump leaves the
            // window as it is.
            new PptComService().NavigateToSlide(_presentationPath, slide.SlideIndex);
        }
        catch { }
    }

    // 슬라이드의 모든 Shape를 Canvas에 그린다 — 스크립트는 회색, 이미지는 체크무늬, 그 외는 밝은 회색.
    // 회전되지 않은 스크립트 도형에는 텍스트 줄을 함께 그린다.
    private void DrawLayout(SlideLayout layout)
    {
        LayoutCanvas.Children.Clear();
        // The canvas takes the slide's own size, so shape coordinates from the layout are used
        // unscaled.
        LayoutCanvas.Width = layout.SlideWidth;
        LayoutCanvas.Height = layout.SlideHeight;
        LayoutCanvas.Background = new SolidColorBrush(Color.FromRgb(30, 30, 30));

        // Brushes are rebuilt on every draw; the checker brush marks images, and the flat mid-grey
        // fills any category that is neither script nor image.
        var imageBrush = CreateCheckerBrush();
        var scriptBrush = new SolidColorBrush(Color.FromRgb(68, 68, 68));
        var imageDot = new SolidColorBrush(Color.FromRgb(90, 90, 90));
        var border = new SolidColorBrush(Color.FromRgb(102, 102, 102));

        foreach (var shape in layout.Shapes)
        {
            bool isScript = shape.Category == ShapeCategory.Script;
            var fill = shape.Category switch
            {
                ShapeCategory.Script => (Brush)scriptBrush,
                ShapeCategory.Image => imageBrush,
                _ => imageDot
            };
            // Rotations within half a degree count as unrotated; only larger ones are shown in the
            // tooltip and applied as a transform.
            string tip = Math.Abs(shape.Rotation) > 0.5f
                ? $"  ↻{shape.Rotation:F0}°"
                : "";

            // Width and height are floored at 1, so zero-sized shapes still appear as a hairline
            // rectangle.
            var rect = new System.Windows.Shapes.Rectangle
            {
                Width = Math.Max(shape.Width, 1),
                Height = Math.Max(shape.Height, 1),
                Fill = fill,
                Stroke = border,
                StrokeThickness = 0.8,
                RadiusX = 2,
                RadiusY = 2,
                ToolTip = $"{shape.Name}\n{shape.Category}  {shape.Width:F0} × {shape.Height:F0}{tip}"
            };

            // PPT는 도형을 중심축 기준으로 회전시킨다 — 사각형의 중심을 축으로 돌린다.
            if (Math.Abs(shape.Rotation) > 0.5f)
            {
                rect.RenderTransformOrigin = new Point(0.5, 0.5);
                rect.RenderTransform = new RotateTransform(shape.Rotation);
            }

            Canvas.SetLeft(rect, shape.Left);
            Canvas.SetTop(rect, shape.Top);
            LayoutCanvas.Children.Add(rect);

            // 회전된 도형은 내부 줄 좌표를 신뢰할 수 없으니 사각형만 그린다.
            if (isScript && shape.Height > 8 && Math.Abs(shape.Rotation) < 0.5f)
                AddTextLines(shape);
        }
    }

    // 스크립트 도형 안의 텍스트를 줄 단위 막대로 그린다.
    private void AddTextLines(ShapeLayoutInfo shape)
    {
        // There are two drawing paths: when the layout supplies per-line data, each line becomes a
        // bar placed from that data; otherwise evenly spaced bars of pseudo-random width fill the
        // shape's height.
        var lineBrush = new SolidColorBrush(Color.FromRgb(187, 187, 187));
        var bulletBrush = new SolidColorBrush(Color.FromRgb(224, 160, 96));

        const float padX = 8, lineHeight = 1.5f, charH = 2f, dotW = 1f, bulletSize = 4f, markMargin = 6;
        // This is the usable width after 8 units of padding on both sides; e.g. a 200-wide shape
        // leaves 184.
        float innerWidth = shape.Width - padX * 2;
        const float glyphAspect = 0.55f; // 글리프 한 칸 가로폭 / 폰트 크기 근사

        // 실제 줄별 배치 정보가 있으면(폰트 크기/폭/글머리까지) 실제 텍스트 형태로 그린다.
        if (shape.TextLines is { Count: > 0 } lines)
        {
            bool hasBullet = lines.Any(l => l.HasBullet);
            // If any line has a bullet, every line shifts right by bullet plus margin (4 + 6 =
            // 10), so the text column stays aligned.
            float strokeX = hasBullet ? bulletSize + markMargin : 0;
            float textAvailWidth = innerWidth - strokeX;
            // The taller of bound height and shape height is used, so text that overflows its box
            // is spread over the full overflow.
            float boundH = shape.BoundHeight > shape.Height ? shape.BoundHeight : shape.Height;
            float pitch = lines.Count > 1
                ? Math.Clamp((boundH - padX * 2) / lines.Count, 8f, 18f) : 14f;
            float lineTop = shape.Top + padX + pitch * 0.4f;

            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                // Mark height approximates glyph height from font size, with a floor of 5; e.g.
                // size 18 gives 9.9 and size 6 gives 5.
                float glyphH = Math.Max(line.FontSize * glyphAspect, 5f);
                float w = Math.Max(textAvailWidth * line.WidthRatio, 6f);
                float textX = shape.Left + padX + strokeX;
                // Alignment 2 centres the bar and 3 right-aligns it; e.g. with 100 available and a
                // 40-wide bar they start 30 and 60 past textX, and any other value left-aligns.
                float x = line.Alignment switch
                {
                    2 => textX + (textAvailWidth - w) / 2, // 가운데
                    3 => textX + (textAvailWidth - w),     // 오른쪽
                    _ => textX
                };
                float cy = lineTop + lineHeight / 2;

                if (line.HasBullet)
                {
                    var dot = new System.Windows.Shapes.Ellipse
                    {
                        Width = bulletSize,
                        Height = bulletSize,
                        Fill = bulletBrush
                    };
                    // Bullets sit at the padded left edge, in the indent reserved by strokeX,
                    // centred vertically on the bar.
                    Canvas.SetLeft(dot, shape.Left + padX);
                    Canvas.SetTop(dot, cy - bulletSize / 2);
                    LayoutCanvas.Children.Add(dot);
                }

                // 이 줄 앞의 줄 나누기 표시: 3이면 좁은 막대, 그 외는 넓은 막대.
                int prevBreak = i == 0 ? 2 : lines[i - 1].BreakType;
                if (prevBreak >= 2)
                {
                    float markW = prevBreak == 3 ? dotW : charH;
                    var mark = new System.Windows.Shapes.Rectangle
                    {
                        Width = markW,
                        Height = glyphH,
                        Fill = lineBrush
                    };
                    Canvas.SetLeft(mark, x - markW);
                    Canvas.SetTop(mark, cy - glyphH / 2);
                    LayoutCanvas.Children.Add(mark);
                }

                var lineRect = new System.Windows.Shapes.Rectangle
                {
                    Width = w,
                    Height = lineHeight,
                    Fill = lineBrush
                };
                Canvas.SetLeft(lineRect, x);
                Canvas.SetTop(lineRect, lineTop);
                LayoutCanvas.Children.Add(lineRect);

                // 줄 끝에도 줄 나누기 표시를 붙인다.
                int br = line.BreakType;
                // A trailing mark is drawn right after the bar's end for break types 0 and 2 or
                // above; type 1 gets none.
                if (br == 0 || br >= 2)
                {
                    float markW = br == 3 ? dotW : charH;
                    var mark = new System.Windows.Shapes.Rectangle
                    {
                        Width = markW,
                        Height = glyphH,
                        Fill = lineBrush
                    };
                    Canvas.SetLeft(mark, x + w);
                    Canvas.SetTop(mark, cy - glyphH / 2);
                    LayoutCanvas.Children.Add(mark);
                }
                lineTop += pitch;
            }
            // Returning here skips the synthetic fallback below.
            return;
        }

        // 줄 계산이 없으면 높이만큼의 줄을 균일하게 합성한다.
        {
            float pitch = 14;
            float y = shape.Top + padX + 6;
            // Bars start 14 below the top and must begin above the bottom padding, so a shape 22
            // or less tall gets none; e.g. height 50 gets bars at offsets 14 and 28.
            float bottomLimit = shape.Top + shape.Height - padX;

            while (y < bottomLimit)
            {
                // The width ratio comes from the low byte of y's hash, mapping 0–255 onto 0.5–0.9
                // of the inner width; the same y gives the same width within a run, so redrawing a
                // slide repeats its pattern.
                float ratio = 0.5f + 0.4f * ((y.GetHashCode() & 0xFF) / 255f);
                var rect = new System.Windows.Shapes.Rectangle
                {
                    Width = Math.Max(innerWidth * ratio, 10),
                    Height = lineHeight,
                    Fill = lineBrush,
                    RadiusX = 0.75,
                    RadiusY = 0.75
                };
                Canvas.SetLeft(rect, shape.Left + padX);
                Canvas.SetTop(rect, y);
                LayoutCanvas.Children.Add(rect);
                y += pitch;
            }
        }
    }

    // 이미지 도형을 표시하는 체크무늬 브러시.
    private static DrawingBrush CreateCheckerBrush()
    {
        var dark = new SolidColorBrush(Color.FromRgb(58, 58, 58));
        var light = new SolidColorBrush(Color.FromRgb(74, 74, 74));

        var group = new DrawingGroup();
        // A 20-unit dark tile with two light 10-unit squares on the diagonal forms one checker
        // period.
        group.Children.Add(new GeometryDrawing(dark, null,
            new RectangleGeometry(new Rect(0, 0, 20, 20))));
        group.Children.Add(new GeometryDrawing(light, null,
            new RectangleGeometry(new Rect(0, 0, 10, 10))));
        group.Children.Add(new GeometryDrawing(light, null,
            new RectangleGeometry(new Rect(10, 10, 10, 10))));

        // Absolute viewport units keep the squares at 20 units whatever the size of the filled
        // shape.
        return new DrawingBrush(group)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 20, 20),
            ViewportUnits = BrushMappingMode.Absolute
        };
    }
}
