/*
 * Adds a straight line to one slide through the shared OnSlide helper with save set, styles it
 * from the request and returns the shape's name.
 */
using ValdeVo.Models;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    public string AddLine(string presentationPath, int slideIndex, LineRequest request) =>
        OnSlide(presentationPath, slideIndex, save: true, slide =>
        {
            dynamic shape = slide.Shapes.AddLine(request.X1, request.Y1, request.X2, request.Y2);
            // Without a requested name, the returned name is whatever PowerPoint assigned.
            if (!string.IsNullOrEmpty(request.Name)) shape.Name = request.Name;
            shape.Line.ForeColor.RGB = OleColor.FromHex(request.Color);
            shape.Line.Weight = request.Width;
            if (request.Dashed) shape.Line.DashStyle = 4;
            // Both matches this check and the next, so each end gets an arrowhead.
            if (request.Arrows is ArrowHeads.End or ArrowHeads.Both) shape.Line.EndArrowheadStyle = 2;
            if (request.Arrows is ArrowHeads.Begin or ArrowHeads.Both) shape.Line.BeginArrowheadStyle = 2;
            return (string)shape.Name;
        }, nameof(AddLine));
}
