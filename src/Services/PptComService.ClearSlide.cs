/*
 * Deletes every shape on one slide except those the keep addresses point to, and returns how many
 * shapes were deleted. The addresses are first resolved into a set of shape ids. The slide's
 * shapes are then walked, and a group that holds a kept id is left whole.
 */
using System;
using System.Collections.Generic;
using ValdeVo.Models;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService
{
    public int ClearSlide(string presentationPath, int slideIndex,
        IReadOnlyCollection<string> keep)
    {
        return OnSlide(presentationPath, slideIndex, true, (dynamic slide) =>
        {
            var keepIds = new HashSet<int>();
            foreach (var address in keep)
            {
                dynamic key = ResolveShape(slide, ShapeAddress.Parse(address));
                // An address that resolves to null adds nothing and is skipped without error.
                if (key != null) keepIds.Add((int)key.Id);
            }

            int removed = 0;
            // Walks from the last shape down so a deletion never shifts the indices still to
            // visit. With three shapes, deleting shape 3 leaves shapes 1 and 2 where they were.
            for (int i = (int)slide.Shapes.Count; i >= 1; i--)
            {
                dynamic shape = slide.Shapes.Item(i);
                if (keepIds.Contains((int)shape.Id)) continue;
                // Grubun içindeki kimliği saklamak grubu saklamaktır.
                if ((int)shape.Type == 6 && ContainsAny(shape, keepIds)) continue;
                shape.Delete();
                removed++;
            }
            return removed;
        }, "ClearSlide");
    }

    /// <summary>Grubun öğelerinden biri verilen kimliklerden birini taşıyorsa true.</summary>
    private static bool ContainsAny(dynamic group, HashSet<int> ids)
    {
        // Stops at the first item whose id is in the set.
        foreach (dynamic child in group.GroupItems)
            if (ids.Contains((int)child.Id)) return true;
        return false;
    }
}
