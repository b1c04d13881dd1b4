/*
 * Immutable records group a slide's shapes: optional panel and header, plus cards with container,
 * number, tag, title, labelled sections and member shapes.
 */
using System;
using System.Collections.Generic;
using ValdeVo.Models;

#nullable enable

namespace ValdeVo.PowerPoint;

public sealed record CardSection(string Label, string Role, ShapeEntry LabelShape, ShapeEntry Body);

public sealed record CardLayout(int Index, ShapeEntry Container, ShapeEntry Number, ShapeEntry Tag, ShapeEntry Title, IReadOnlyList<CardSection> Sections, IReadOnlyList<ShapeEntry> Members)
{
    /// <summary>
    /// Container's right edge; left 100 and width 250 give 350.
    /// </summary>
    public float Right => Container.Left + Container.Width;
}

public sealed record SlideCards(ShapeEntry? Panel, ShapeEntry? Header, IReadOnlyList<CardLayout> Cards);
