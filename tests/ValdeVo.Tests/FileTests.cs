/*
 * Checks three file-level services. Settings are saved to JSON and reloaded, and an unreadable
 * settings file is kept as a backup before defaults replace it. Embedded fonts are removed from a
 * pptx according to each font's fsType value. Picture and file sizes are read straight from a pptx
 * package, and image headers from a stream.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using ValdeVo.Models;
using ValdeVo.PowerPoint;
using ValdeVo.Services;
using Xunit;

namespace ValdeVo.Tests;

public class FileTests
{
    [Fact]
    public void PptRules_round_trips_settings_json()
    {
        var rules = PptRules.Load();
        rules.MinFontSize = 9.5f;
        rules.ChatWindowBounds = "10,20,600,700";
        rules.ReplaceRules = [new ReplaceRule { Find = "및", Replace = "·" }];
        rules.Save();

        // Reload replaces PptRules.Current with a new instance read from disk.
        PptRules.Reload();
        var loaded = PptRules.Current;
        Assert.NotSame(rules, loaded);
        Assert.Equal((9.5f, "10,20,600,700"), (loaded.MinFontSize, loaded.ChatWindowBounds));
        Assert.Equal("·", Assert.Single(loaded.ReplaceRules).Replace);
        Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), PptRules.ConfigPath);
        Assert.EndsWith(Path.Combine("ZalreRel", "ValdeVo", "settings.json"), PptRules.ConfigPath);

        // 읽을 수 없는 설정 파일은 기본값으로 덮이기 전에 .bak으로 남는다.
        File.WriteAllText(PptRules.ConfigPath, "{ \"MinFontSize\": 9.5,");
        PptRules.Reload();
        Assert.Equal(8, PptRules.Current.MinFontSize);
        Assert.Equal("{ \"MinFontSize\": 9.5,", File.ReadAllText(PptRules.ConfigPath + ".bak"));
    }

    [Fact]
    public void RestrictedFontRemover_removes_only_fonts_that_forbid_editing()
    {
        var path = TestDeck.Create(Path.Combine(TestDeck.TempFolder(), "fonts.pptx"), [new TextBox("t", "글")]);
        using (var doc = PresentationDocument.Open(path, true))
        {
            var pres = doc.PresentationPart!;
            var list = new EmbeddedFontList();
            // Two fonts that differ only in their fsType value.
            foreach (var (name, fsType) in new[] { ("잠금체", (ushort)0x0002), ("편집체", (ushort)0x0008) })
            {
                var part = pres.AddFontPart(FontPartType.FontData);
                // 64-byte font data: its length at offset 0, a 32-bit value at offset 8 and the
                // fsType at offset 32, each little-endian or big-endian as BitConverter's platform
                // order gives.
                var eot = new byte[64];
                BitConverter.GetBytes((uint)eot.Length).CopyTo(eot, 0);
                BitConverter.GetBytes(0x00020001u).CopyTo(eot, 8);
                BitConverter.GetBytes(fsType).CopyTo(eot, 32);
                using (var s = new MemoryStream(eot)) part.FeedData(s);
                // The embedded font points to its data part through the part's relationship id.
                list.Append(new EmbeddedFont(new Font { Typeface = name }, new RegularFont { Id = pres.GetIdOfPart(part) }));
            }
            pres.Presentation.Append(list);
            pres.Presentation.Save();
        }

        // Of the two fonts, only the one with fsType 0x0002 is reported, and Remove drops just
        // that one.
        var found = Assert.Single(RestrictedFontRemover.Inspect(path));
        Assert.Equal(("잠금체", (ushort)0x0002), (found.Typeface, found.FsType));
        Assert.Single(RestrictedFontRemover.Remove(path));
        Assert.Empty(RestrictedFontRemover.Inspect(path));
        using var reopened = PresentationDocument.Open(path, false);
        Assert.Equal("편집체", reopened.PresentationPart!.Presentation.EmbeddedFontList!.Elements<EmbeddedFont>().Single().Font!.Typeface!.Value);
    }

    [Fact]
    public void PptxPictureReader_reads_document_size_and_image_headers()
    {
        var png = TestDeck.Png(40, 30);
        var path = TestDeck.Create(Path.Combine(TestDeck.TempFolder(), "pictures.pptx"),
            [new TextBox("t", "글")], [new Pic("사진 1", png), new Pic("사진 2", TestDeck.Png(8, 8))]);

        // The two pictures are on slide 2, and FileBytes is the package's length on disk.
        var size = PptxPictureReader.ReadDocumentSize(path)!;
        Assert.Equal(2, size.MediaCount);
        Assert.Equal(new FileInfo(path).Length, size.FileBytes);
        var first = size.Pictures[0];
        Assert.Equal((2, "사진 1", 40, 30), (first.Slide, first.ShapeName, first.PixelWidth, first.PixelHeight));
        // A path with a .ppt extension, which names no file here, gives null.
        Assert.Null(PptxPictureReader.ReadDocumentSize(Path.ChangeExtension(path, ".ppt")));

        Assert.Equal((40, 30), PptxPictureReader.ReadImageSize(new MemoryStream(png)));
        // Forty zero bytes are no known image header, so the result is null.
        Assert.Null(PptxPictureReader.ReadImageSize(new MemoryStream(new byte[40])));
    }
}
