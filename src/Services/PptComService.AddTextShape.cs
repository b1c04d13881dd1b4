using ValdeVo.Models;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    /// <summary>
    /// Adds a text-bearing autoshape to <paramref name="slide"/> as either a chip
    /// (rounded rectangle) or a plain single-line text box, mirroring the requested
    /// fill / border / weight. Returns the shape's Name as PowerPoint assigned it.
    /// </summary>
    private static string AddTextShapeOn(dynamic slide, TextShapeRequest request)
    {
        // The position given here is provisional. Top and Left are set again once sizing is done.
        dynamic shape = slide.Shapes.AddShape(AutoShapeType(request.Kind),
            request.Left, request.Top, request.Width, request.Height);

        if (!string.IsNullOrEmpty(request.Name)) shape.Name = request.Name;

        // msoShapeRoundedRectangle's corner-radius adjustment defaults to a small
        // fraction of min(width,height). 0.5 gives full half-height rounding so
        // small chips read as inline reference chips.
        if (request.Kind == TextShapeKind.RoundedRectangle)
        {
            try { shape.Adjustments[1] = 0.5f; } catch { /* preset without adjustments — safe fallback */ }
        }

        if (request.FillColor != null)
        {
            shape.Fill.Visible = MsoTrue;
            shape.Fill.Solid();
            shape.Fill.ForeColor.RGB = OleColor.FromHex(request.FillColor);
        }
        else
        {
            shape.Fill.Visible = MsoFalse;
        }

        if (request.LineColor != null)
        {
            shape.Line.Visible = MsoTrue;
            shape.Line.ForeColor.RGB = OleColor.FromHex(request.LineColor);
            shape.Line.Weight = request.LineWidth;
        }
        else
        {
            shape.Line.Visible = MsoFalse;
        }

        // Drop the soft drop-shadow PowerPoint ships on every newly inserted
        // autoshape. Best-effort: a failure here is non-fatal and the
        // remaining shape geometry / text still ships.
        try { shape.Shadow.Visible = MsoFalse; }
        catch { /* shadow not exposed on this PowerPoint build */ }

        dynamic textFrame = shape.TextFrame2;
        textFrame.MarginLeft = request.Padding;
        textFrame.MarginRight = request.Padding;
        textFrame.MarginTop = 0f;
        textFrame.MarginBottom = 0f;
        textFrame.VerticalAnchor = 3; // msoAnchorMiddle — paragraph text-metrics center
        // Without wrapping, an AutoWidth box grows sideways to fit its text.
        textFrame.WordWrap = request.AutoWidth ? MsoFalse : MsoTrue;

        dynamic range = textFrame.TextRange;
        range.Text = request.Text;
        range.ParagraphFormat.Alignment = AlignmentOf(request.Align);

        if (!string.IsNullOrEmpty(request.FontName))
        {
            range.Font.Name = request.FontName;
            range.Font.NameFarEast = request.FontName;
        }

        range.Font.Size = request.FontSize;
        range.Font.Bold = request.Bold ? MsoTrue : MsoFalse;
        range.Font.Fill.ForeColor.RGB = OleColor.FromHex(request.FontColor);

        if (request.AutoWidth)
        {
            // Shape-to-fit-text (1) resizes the box once to the text. Switching back to none (0)
            // stops later edits from resizing it. Fitting also changes the height, so the
            // requested height is put back.
            textFrame.AutoSize = 1;
            textFrame.AutoSize = 0;
            shape.Height = request.Height;
        }

        // Position is applied last because resizing can move the shape. With RightEdge, the right
        // side stays fixed: RightEdge 500 and width 80 give Left 420.
        shape.Top = request.Top;
        shape.Left = request.RightEdge is { } anchor
            ? anchor - (float)shape.Width
            : request.Left;

        return (string)shape.Name;
    }
}
