using System.Collections.Generic;
using System.Linq;
using ValdeVo.Models;

namespace ValdeVo.Services
{
    public partial class PptComService
    {
        public string GroupShapes(string presentationPath, int slideIndex,
            IReadOnlyList<string> addresses, string name)
        {
            return OnSlide(presentationPath, slideIndex, save: true, slide =>
            {
                // The two-address minimum is checked before any slide access, so a short list
                // fails without reading shapes.
                if (addresses.Count < 2)
                    throw new System.ArgumentException("묶을 도형이 두 개 이상이어야 합니다.");

                int count = (int)slide.Shapes.Count;

                // 한 번에 도형의 이름과 ID를 같이 탁 긁어와서 로컬 메모리에 들고 있어
                List<(int Index, int Id, string Name)> shapes = new List<(int, int, string)>(count);
                // Shapes are 1-based, and the stored Index is that 1-based position, which is what
                // Shapes.Range expects later.
                for (int i = 1; i <= count; i++)
                {
                    dynamic shp = slide.Shapes.Item(i);
                    shapes.Add((i, (int)shp.Id, (string)shp.Name));
                }

                // 깊이로 헤매지 않고 평면 검색으로 짝을 맞춰
                HashSet<int> ids = new HashSet<int>();
                IReadOnlyList<string> empty = System.Array.Empty<string>();
                foreach (string raw in addresses)
                {
                    ShapeAddress addr = ShapeAddress.Parse(raw);
                    // An address with an Id is matched by id; otherwise it is matched by name
                    // against top-level shapes only, each paired with an empty parent path.
                    int pos = addr.Id is { } id
                        ? shapes.FindIndex(t => t.Id == id)
                        : addr.Select(shapes.Select(t => (empty, t.Name)).ToList());

                    // A negative pos falls back to RequireShape, which can resolve a shape the
                    // flat list does not hold, such as one inside a group.
                    if (pos < 0)
                        ids.Add((int)RequireShape(slide, slideIndex, raw).Id);
                    else
                        ids.Add(shapes[pos].Id);
                }

                List<int> indices = shapes
                    .Where(t => ids.Contains(t.Id))
                    .Select(t => t.Index)
                    .ToList();

                // Ids from that fallback have no top-level index: three ids with only two indices
                // means one shape sits inside a group, so grouping is refused.
                if (indices.Count != ids.Count)
                    throw new System.InvalidOperationException(
                        "그룹 안에 든 도형은 묶을 수 없습니다. 그룹 이름으로 가리키세요.");

                dynamic group = slide.Shapes.Range(indices.ToArray()).Group();
                if (!string.IsNullOrEmpty(name))
                    group.Name = name;
                // The returned name is the one passed in, or the group's existing name when that
                // argument is empty.
                return (string)group.Name;
            }, "GroupShapes");
        }

        public IReadOnlyList<string> UngroupShape(string presentationPath, int slideIndex, string address)
        {
            return OnSlide(presentationPath, slideIndex, save: true, slide =>
            {
                dynamic shape = RequireShape(slide, slideIndex, address);
                if ((int)shape.Type != 6 /* msoGroup */)
                    throw new System.InvalidOperationException($"'{address}'는 그룹이 아닙니다.");

                // Ungroup yields the former members, whose names are collected in the order it
                // returns them.
                dynamic members = shape.Ungroup();

                var names = new List<string>();
                foreach (dynamic member in (System.Collections.IEnumerable)members)
                    names.Add((string)member.Name);
                return names;
            }, "UngroupShape");
        }
    }
}
