/*
 * Finds a shape on a slide from a ShapeAddress. When the address has an Id, it matches by Id,
 * first over the list built by FlattenShapesWithPath and then over the groups found by
 * GroupsWithPath. Otherwise it hands (path, name) candidates to address.Select, retrying with
 * groups only. GroupsWithPath walks nested groups recursively and records each group's chain of
 * ancestor names.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValdeVo.Models;

namespace ValdeVo.Services
{
    public partial class PptComService : IPptComService
    {
        private static object? ResolveShape(dynamic slide, ShapeAddress address)
        {
            List<(dynamic Shape, IReadOnlyList<string> Path)> withPaths = FlattenShapesWithPath(slide.Shapes);
            // When an Id is given, name matching is skipped entirely, and null is returned if no
            // Id matches.
            if (address.Id is int id)
            {
                foreach (var (s, _) in withPaths)
                {
                    // Shapes whose Id cannot be read are skipped rather than aborting the search.
                    try { if ((int)s.Id == id) return s; } catch { }
                }
                List<(dynamic Shape, IReadOnlyList<string> Path)> groupsOnly = GroupsWithPath(slide.Shapes);
                foreach (var (g, _) in groupsOnly)
                {
                    try { if ((int)g.Id == id) return g; } catch { }
                }
                return null;
            }

            var candidates = withPaths
                .Select(s => (s.Path, Name: (string)s.Shape.Name))
                .ToList();
            // Candidate indexes line up with withPaths, so a non-negative result picks the shape
            // directly.
            var idx = address.Select(candidates);
            if (idx >= 0) return withPaths[idx].Shape;

            // 深い階層で見つからない場合は、グループのみ展開して再試行
            List<(dynamic Shape, IReadOnlyList<string> Path)> groups = GroupsWithPath(slide.Shapes);
            var groupCandidates = groups
                .Select(x => (x.Path, Name: (string)x.Shape.Name))
                .ToList();
            var groupIdx = address.Select(groupCandidates);
            if (groupIdx >= 0) return groups[groupIdx].Shape;

            return null;
        }

        private static List<(dynamic Shape, IReadOnlyList<string> Path)> GroupsWithPath(
            dynamic shapeCollection, IReadOnlyList<string>? parent = null)
        {
            parent ??= Array.Empty<string>();
            var list = new List<(dynamic, IReadOnlyList<string>)>();
            foreach (dynamic s in (System.Collections.IEnumerable)shapeCollection)
            {
                int type = 0;
                // If Type cannot be read, it stays 0 and the shape is treated as a non-group.
                try { type = (int)s.Type; } catch { }
                if (type == 6 /* msoGroup */)
                {
                    list.Add((s, parent));
                    // Children get the parent path plus this group's name, so groups inside group
                    // "A" carry path ["A"]. An unreadable GroupItems drops only that subtree.
                    try { list.AddRange(GroupsWithPath(s.GroupItems, parent.Append((string)s.Name).ToArray())); }
                    catch { }
                }
            }
            return list;
        }
    }
}
