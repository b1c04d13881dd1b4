/*
 * Saves a tree of PptNode objects as JSON, one file per presentation, and rebuilds it later
 * against the shapes currently extracted. Save turns each root into nested NodeDto records through
 * ToDto. Load reads those records and resolves each saved Id through FromDto, using a map of the
 * current shapes keyed by slide index and shape name. A usedIds set shared across the whole walk
 * ensures each shape is placed at most once. Both methods swallow exceptions, and Load answers
 * null when there is no file or anything fails.
 */
using System.IO;
using System.Text.Json;
using ValdeVo.Models;

namespace ValdeVo.Services
{
    /// <summary>
    /// Persists the hand-built tree structure (which shapes are parented under which group)
    /// to a per-presentation file so a reordering done in the UI survives restarts,
    /// not just within a session.
    /// </summary>
    public static class TreeStructureStore
    {
        /// <summary>
        /// Per-user folder under local application data, holding one JSON file per presentation.
        /// </summary>
        private static readonly string StructureDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZalreRel", "ValdeVo", "structures");

        /// <summary>
        /// Null properties are omitted when writing, so an unset Role does not appear in the file
        /// at all.
        /// </summary>
        private static readonly JsonSerializerOptions _opts = new()
        {
            WriteIndented          = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };

        public static void Save(string presentationName,
                                System.Collections.ObjectModel.ObservableCollection<PptNode> rootNodes)
        {
            try
            {
                // Creating a folder that already exists does nothing, so this is safe to run on
                // every save.
                Directory.CreateDirectory(StructureDir);
                var doc  = new TreeDoc
                {
                    PresentationName = presentationName,
                    Nodes            = rootNodes.Select(ToDto).ToList()
                };
                // Overwrites any earlier file for the same presentation; a failed write is
                // silently ignored.
                File.WriteAllText(GetPath(presentationName), JsonSerializer.Serialize(doc, _opts));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Loads the saved structure and rebuilds it from the current extraction's shapes.
        /// Any shape that is new or renamed since the structure was saved is appended at the
        /// bottom of the tree (flat, at the root) so nothing is silently lost.
        /// </summary>
        public static System.Collections.ObjectModel.ObservableCollection<PptNode>? Load(
            string presentationName, IReadOnlyList<PptSlideInfo> allShapes)
        {
            try
            {
                var path = GetPath(presentationName);
                if (!File.Exists(path)) return null;
                var doc = JsonSerializer.Deserialize<TreeDoc>(File.ReadAllText(path), _opts);
                // An empty or malformed document is treated the same as a missing file.
                if (doc?.Nodes == null) return null;

                var shapeMap = new Dictionary<string, PptSlideInfo>();
                foreach (var s in allShapes)
                {
                    var key = $"{s.SlideIndex}:{s.ShapeName}";
                    // The first shape with a given key wins. Later shapes with the same slide and
                    // name are never reachable through a saved Id.
                    if (!shapeMap.ContainsKey(key)) shapeMap[key] = s;
                }

                var result  = new System.Collections.ObjectModel.ObservableCollection<PptNode>();
                var usedIds = new HashSet<string>();

                foreach (var dto in doc.Nodes)
                {
                    var node = FromDto(dto, null, shapeMap, usedIds);
                    if (node != null) result.Add(node);
                }

                foreach (var shape in allShapes)
                {
                    var key = $"{shape.SlideIndex}:{shape.ShapeName}";
                    // Add returns false for keys the saved tree already placed, and for a second
                    // shape sharing a key, so each key is appended at most once.
                    if (!usedIds.Add(key)) continue;
                    result.Add(new PptNode(shape, null));
                }

                return result;
            }
            catch (Exception) { return null; }
        }

        // ── Helpers ────────────────────────────────────────────────────────────

        private static string GetPath(string presentationName)
        {
            // Each invalid file-name character becomes "_". For example, "Q1/Plan" becomes
            // "Q1_Plan.json", the same file used for a presentation named "Q1_Plan".
            var safe = string.Join("_", presentationName.Split(Path.GetInvalidFileNameChars()));
            return Path.Combine(StructureDir, safe + ".json");
        }

        /// <summary>
        /// Role is written only for user-labelled shapes; otherwise it is null and dropped from the
        /// JSON.
        /// </summary>
        private static NodeDto ToDto(PptNode node) => new()
        {
            Id       = node.NodeId,
            Slide    = node.Shape.SlideIndex,
            Shape    = node.Shape.ShapeName,
            Role     = node.Shape.IsUserLabeled ? node.Shape.Role.ToString() : null,
            Children = node.Children.Select(ToDto).ToList()
        };

        private static PptNode? FromDto(NodeDto dto, PptNode? parent,
                                        Dictionary<string, PptSlideInfo> shapeMap,
                                        HashSet<string> usedIds)
        {
            // If a saved Id no longer matches any shape, its whole saved subtree is skipped. Its
            // children that still exist then reappear flat at the root through Load's append loop.
            if (!shapeMap.TryGetValue(dto.Id, out var shape)) return null;
            if (!usedIds.Add(dto.Id))                         return null; // duplicate

            var node = new PptNode(shape, parent);
            // The role is applied only when present and parseable; otherwise the node keeps the
            // role PptNode gives it.
            if (!string.IsNullOrEmpty(dto.Role) && Enum.TryParse<ShapeRole>(dto.Role, out var role))
                node.SetRole(role);

            foreach (var childDto in dto.Children)
            {
                var child = FromDto(childDto, node, shapeMap, usedIds);
                if (child != null) node.Children.Add(child);
            }
            return node;
        }

        // ── DTOs ───────────────────────────────────────────────────────────────

        private record TreeDoc
        {
            public string          PresentationName { get; init; } = "";
            public List<NodeDto>   Nodes            { get; init; } = new();
        }

        private record NodeDto
        {
            public string          Id       { get; init; } = "";
            public int             Slide    { get; init; }
            public string          Shape    { get; init; } = "";
            public string?         Role     { get; init; }
            public List<NodeDto>   Children { get; init; } = new();
        }
    }
}
