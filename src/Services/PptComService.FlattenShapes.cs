using Microsoft.Win32;

namespace ValdeVo.Services;

public partial class PptComService : IPptComService {
    static System.Collections.Generic.IEnumerable<object> FlattenShapes(dynamic shapeCollection) {
        foreach (var shape in (System.Collections.IEnumerable)shapeCollection) {
            int type = 0;
            try { type = (int)((dynamic)shape).Type; } catch { }
            if (type == 6 /* msoGroup */) {
                System.Collections.Generic.IEnumerable<object> children;
                try { children = FlattenShapes(((dynamic)shape).GroupItems); }
                catch { continue; }
                foreach (var c in children) yield return c;
            } else yield return shape;
        }
    }

    static System.Collections.Generic.List<(object shape, System.Collections.Generic.IReadOnlyList<string> path)> FlattenShapesWithPath(
        dynamic shapeCollection, System.Collections.Generic.IReadOnlyList<string>? parent = null) {
        parent ??= System.Array.Empty<string>();
        var result = new System.Collections.Generic.List<(object, System.Collections.Generic.IReadOnlyList<string>)>();
        foreach (var shape in (System.Collections.IEnumerable)shapeCollection) {
            int type = 0;
            try { type = (int)((dynamic)shape).Type; } catch { }
            if (type == 6 /* msoGroup */) {
                System.Collections.Generic.IReadOnlyList<string> childParent = [.. parent, (string)((dynamic)shape).Name];
                try { result.AddRange(FlattenShapesWithPath(((dynamic)shape).GroupItems, childParent)); }
                catch { }
            } else result.Add((shape, parent));
        }
        return result;
    }
}
