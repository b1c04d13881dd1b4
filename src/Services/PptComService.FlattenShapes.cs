/*
 * Lists the non-group shapes of a collection, descending into groups, either lazily or as a list
 * pairing each shape with its enclosing group names, outermost first.
 */
using Microsoft.Win32;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService {
    static IEnumerable<object> FlattenShapes(dynamic shapeCollection) {
        foreach (var shape in (System.Collections.IEnumerable)shapeCollection) {
            int type = 0;
            // If Type can't be read, the shape counts as a leaf.
            try { type = (int)((dynamic)shape).Type; } catch { }
            if (type == 6 /* msoGroup */) {
                IEnumerable<object> children;
                // Only reading GroupItems is guarded; the lazy recursion runs later, outside this
                // try.
                try { children = FlattenShapes(((dynamic)shape).GroupItems); }
                catch { continue; }
                foreach (var c in children) yield return c;
            } else yield return shape;
        }
    }

    static List<(object shape, IReadOnlyList<string> path)> FlattenShapesWithPath(
        dynamic shapeCollection, IReadOnlyList<string>? parent = null) {
        // Top-level shapes get an empty path.
        parent ??= Array.Empty<string>();
        var result = new List<(object, IReadOnlyList<string>)>();
        foreach (var shape in (System.Collections.IEnumerable)shapeCollection) {
            int type = 0;
            try { type = (int)((dynamic)shape).Type; } catch { }
            if (type == 6 /* msoGroup */) {
                IReadOnlyList<string> childParent = [.. parent, (string)((dynamic)shape).Name];
                // If the recursion fails, this group adds nothing and the loop goes on.
                try { result.AddRange(FlattenShapesWithPath(((dynamic)shape).GroupItems, childParent)); }
                catch { }
            } else result.Add((shape, parent));
        }
        return result;
    }
}
