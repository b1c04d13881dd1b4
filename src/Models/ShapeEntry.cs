/*
 * Record of one shape's address, naming, type, bounds and text preview.
 */
namespace ValdeVo.Models;

/// <summary>
/// Id and table sizes default to 0, Picture to null.
/// </summary>
public record ShapeEntry(
    string Address,
    string Name,
    string GroupPath,
    int Type,
    float Left,
    float Top,
    float Width,
    float Height,
    bool HasText,
    string TextPreview,
    int Id = 0,
    int TableRows = 0,
    int TableColumns = 0,
    PictureInfo? Picture = null);
