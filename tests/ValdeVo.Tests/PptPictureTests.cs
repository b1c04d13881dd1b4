using ValdeVo.Models;
using ValdeVo.Services;
using Xunit;

namespace ValdeVo.Tests;

public class PptPictureTests
{
    [Fact]
    public void PlacePictures_fits_crops_orders_replaces_and_deletes()
    {
        var ppt = Ppt.Fresh();
        var path = Ppt.Deck([new TextBox("배경", "뒤에 깔린 글", 0, 0, 720, 540), new Pic("옛 그림", TestDeck.Png(10, 10), 400, 300, 100, 100),
            new TextBox("지울 상자", "x", 600, 20, 50, 20)]);
        var wide = TestDeck.PngFile(TestDeck.TempFolder(), "넓은.png", 200, 100);

        var placed = ppt.PlacePictures(path, 1, [
            new PictureRequest(wide, 20, 20, 100, 100, Name: "덮기"),
            new PictureRequest(wide, 150, 20, 100, 100, PictureFit.Contain, Name: "담기"),
            new PictureRequest(wide, 280, 20, 100, 100, PictureFit.Stretch, Name: "늘이기") { Z = PictureZ.Back },
            new PictureRequest(wide, 20, 150, 100, 100, Crop: new CropFractions(0.5f, 0, 0, 0), Name: "자르기")]);

        Assert.Equal((new BoxF(20, 20, 100, 100), 0.25f), (Box(placed[0]), placed[0].Crop.Left));
        Assert.Equal(new BoxF(150, 45, 100, 50), Box(placed[1]));
        Assert.Equal((new BoxF(280, 20, 100, 100), true), (Box(placed[2]), placed[2].Crop.IsNone));
        Assert.Equal(0.5f, placed[3].Crop.Left, 3);
        Assert.Equal((200, 100), (placed[0].PixelWidth, placed[0].PixelHeight));
        var shapes = ppt.ListShapes(path, 1);
        Assert.Equal("늘이기", shapes[0].Name);
        Assert.Equal(wide, shapes.Single(s => s.Name == "덮기").Picture!.SourcePath);

        var replaced = Assert.Single(ppt.PlacePictures(path, 1, [new PictureRequest(TestDeck.PngFile(TestDeck.TempFolder(), "새.png", 50, 50), 400, 300, 100, 100)],
            replaceAddress: "옛 그림", keepReplacedName: true, deleteAlso: ["지울 상자"]));
        Assert.Equal("옛 그림", replaced.Name);
        Assert.DoesNotContain(ppt.ListShapes(path, 1), s => s.Name == "지울 상자");
        Assert.Single(ppt.ListShapes(path, 1), s => s.Name == "옛 그림");
        Assert.Equal(5, PptxPictureReader.ReadDocumentSize(path)!.Pictures.Count);
    }

    static BoxF Box(PlacedPicture p) => new(MathF.Round(p.Left, 1), MathF.Round(p.Top, 1), MathF.Round(p.Width, 1), MathF.Round(p.Height, 1));

    [Fact]
    public void Pictures_are_recropped_read_back_and_replaced_by_position()
    {
        var ppt = Ppt.Fresh();
        var path = Ppt.Deck([new TextBox("t", "그림 쪽")]);
        var wide = TestDeck.PngFile(TestDeck.TempFolder(), "넓은.png", 200, 100);
        ppt.PlacePictures(path, 1, [new PictureRequest(wide, 20, 20, 100, 100, Name: "사진")]);

        var cropped = ppt.SetPictureCrop(path, 1, "사진", new PictureCropRequest(Crop: new CropFractions(0.1f, 0, 0.1f, 0)));
        Assert.Equal((20f, 20f, 100f, 100f), (cropped.Left, cropped.Top, cropped.Width, cropped.Height));
        var reset = ppt.SetPictureCrop(path, 1, "사진", new PictureCropRequest(Reset: true));
        Assert.True(reset.Crop.IsNone);
        Assert.Equal(50f, reset.Height, 1);
        Assert.Throws<InvalidOperationException>(() => ppt.SetPictureCrop(path, 1, "t", new PictureCropRequest(Reset: true)).Crop);

        var source = ppt.GetPictureSource(path, 1, "사진");
        Assert.Equal(File.ReadAllBytes(wide), source.Bytes);
        Assert.Equal(("원본 파일", 20f, 45f, 100f, 50f), (source.Origin, source.Frame.Left, MathF.Round(source.Frame.Top), source.Frame.Width, MathF.Round(source.Frame.Height)));
        File.Delete(wide);
        var stored = ppt.GetPictureSource(path, 1, "사진");
        Assert.Equal(("저장된 문서의 그림", (200, 100)), (stored.Origin, PptxPictureReader.ReadImageSize(new MemoryStream(stored.Bytes))!.Value));

        var other = TestDeck.PngFile(TestDeck.TempFolder(), "다른.png", 30, 60);
        ppt.ReplaceImage(path, 1, 20, 45, other);
        var now = Assert.Single(ppt.ListShapes(path, 1), s => s.Type == 13);
        Assert.Equal((30, 60), (PptxPictureReader.ReadDocumentSize(path)!.Pictures.Single().PixelWidth, PptxPictureReader.ReadDocumentSize(path)!.Pictures.Single().PixelHeight));
        Assert.Equal((20f, 100f), (now.Left, now.Width));
    }
}
