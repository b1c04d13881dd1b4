using System;
using System.Collections.Generic;
using System.Linq;

namespace ValdeVo.Models;

/// <summary>
/// 그림을 칸에 맞추는 계산 — 배치·자르기·초점 자르기·앵커·격자·나누기와
/// 자르기 객체(원본 크기·오프셋)와 crop 비율 사이의 변환.
/// </summary>
public static class PictureFitter
{
    public const float LowDpi = 150f;

    /// <summary>
    /// 칸 안의 배치·자르기. 결과는 도형 좌표와 보이는 부분의 비율(crop)이다.
    /// contain = 칸 안에 전부 담는다(남는 쪽은 가운데 정렬).
    /// cover = 칸을 빈 곳 없이 덮는다 — 넘치는 쪽을 양쪽에서 같게 잘라 낸다.
    /// stretch = 칸을 그대로 채운다(비율을 해친다).
    /// </summary>
    public static (BoxF box, CropFractions crop) Fit(
        float sourceWidth, float sourceHeight,
        CropFractions? userCrop, BoxF box, PictureFit fit)
    {
        // Both checks come first because the sizes below are used as divisors.
        if (sourceWidth <= 0 || sourceHeight <= 0)
            throw new ArgumentException("그림 크기가 0입니다.");
        if (box.Width <= 0 || box.Height <= 0)
            throw new ArgumentException("칸 크기는 0보다 커야 합니다.");

        var crop = userCrop ?? CropFractions.None;
        float cropW = 1 - crop.Left - crop.Right;
        float cropH = 1 - crop.Top - crop.Bottom;
        // Crops that keep 1% or less of either axis are refused, so the ratios below stay finite.
        if (cropW <= 0.01f || cropH <= 0.01f)
            throw new ArgumentException(
                "crop이 그림을 거의 다 잘라 냅니다(left+right, top+bottom은 1보다 작아야 합니다).");

        float visibleW = sourceWidth * cropW;
        float visibleH = sourceHeight * cropH;
        float visibleRatio = visibleW / visibleH;
        float boxRatio = box.Width / box.Height;

        if (fit == PictureFit.Contain)
        {
            float width = box.Width;
            float height = box.Height;
            // A wider visible part takes the full box width and loses height. For example, 200×100
            // in a 100×100 box becomes 100×50, placed 25 down.
            if (visibleRatio > boxRatio)
                height = box.Width / visibleRatio;
            else
                width = box.Height * visibleRatio;
            return (new BoxF(
                    box.Left + (box.Width - width) / 2,
                    box.Top + (box.Height - height) / 2,
                    width, height),
                crop);
        }

        if (fit == PictureFit.Stretch)
            return (box, crop);

        // Cover trims only the axis that overflows. The trim is split equally and added to the
        // existing crop on both sides.
        if (visibleRatio > boxRatio)
        {
            // This is the trim that brings the visible ratio down to the box ratio. For example,
            // an uncropped 400×100 picture in a square box gets extra = 0.375 per side, which
            // leaves 0.25 of the width (100 px).
            float extra = cropW * (1 - boxRatio / visibleRatio) / 2;
            return (box, crop with { Left = crop.Left + extra, Right = crop.Right + extra });
        }
        // The same trim applies on the vertical axis when the picture is taller than the box.
        // Equal ratios give zero, so the crop is unchanged.
        float extraY = cropH * (1 - visibleRatio / boxRatio) / 2;
        return (box, crop with { Top = crop.Top + extraY, Bottom = crop.Bottom + extraY });
    }

    /// <summary>
    /// 초점(focus)·확대(zoom)를 crop으로 푼다 — 칸 비율의 창을 보이는 부분 안에 가장 크게 잡고,
    /// 그 창을 zoom으로 나눈다. focus(0~1, x 0=왼쪽·1=오른쪽, y 0=위·1=아래)는 보이는 부분을
    /// 벗어나지 않게 맞추며, null이면 가운데로 둔다.
    /// </summary>
    public static CropFractions FocusCrop(
        float sourceWidth, float sourceHeight, CropFractions? userCrop,
        float boxRatio, FocusPoint? focus, float zoom)
    {
        if (sourceWidth <= 0 || sourceHeight <= 0)
            throw new ArgumentException("그림 크기가 0입니다.");
        if (boxRatio <= 0)
            throw new ArgumentException("칸 크기는 0보다 커야 합니다.");
        if (zoom < 1)
            throw new ArgumentException("zoom은 1 이상입니다(1 = 칸을 겨우 채움).");

        var user = userCrop ?? CropFractions.None;
        float cropW = 1 - user.Left - user.Right;
        float cropH = 1 - user.Top - user.Bottom;
        if (cropW <= 0.01f || cropH <= 0.01f)
            throw new ArgumentException(
                "crop이 그림을 거의 다 잘라 냅니다.");

        float visibleW = sourceWidth * cropW;
        float visibleH = sourceHeight * cropH;

        // 칸 비율을 유지한 채 보이는 부분 안에 드는 가장 큰 창
        float winW = visibleW;
        // Start from the full visible width and fall back to the full visible height when that is
        // too tall. For example, visible 400×300 with ratio 1 gives a 300×300 window.
        float winH = visibleW / boxRatio;
        if (winH > visibleH)
        {
            winH = visibleH;
            winW = visibleH * boxRatio;
        }

        // 창을 zoom으로 나눈 크기(원본 대비 비율)
        float windowW = winW / zoom / sourceWidth;
        float windowH = winH / zoom / sourceHeight;

        // The visible bounds and the window share units: fractions of the full source, the same as
        // the user crop. For example, zoom 2 on a 300-wide window of a 400-wide source gives
        // windowW 0.375.
        float visLeft = user.Left;
        float visRight = 1 - user.Right;
        float visTop = user.Top;
        float visBottom = 1 - user.Bottom;

        // 위치 — x: 0=왼쪽·1=오른쪽, y: 0=위·1=아래. null이면 가운데.
        var point = focus ?? new FocusPoint((visLeft + visRight) / 2, (visTop + visBottom) / 2);
        // The clamp keeps the window inside the visible bounds. Zoom ≥ 1 keeps the window no
        // larger than those bounds, so the lower clamp bound stays at or below the upper one.
        float cLeft = Math.Clamp(point.X, visLeft + windowW / 2, visRight - windowW / 2);
        float cTop = Math.Clamp(point.Y, visTop + windowH / 2, visBottom - windowH / 2);

        // The result replaces the user crop rather than adding to it, because it already lies
        // inside it.
        return new CropFractions(
            cLeft - windowW / 2,
            cTop - windowH / 2,
            1 - (cLeft + windowW / 2),
            1 - (cTop + windowH / 2));
    }

    /// <summary>
    /// PictureRequest → 도형 좌표 + 자르기. focus·zoom이 없으면 Fit, 있으면 fit=cover에서만
    /// 칸을 그대로 두고 FocusCrop으로 자른다.
    /// </summary>
    public static (BoxF box, CropFractions crop) Place(PictureRequest r, float sourceWidth, float sourceHeight)
    {
        var box = new BoxF(r.Left, r.Top, r.Width, r.Height);
        if (r.Focus == null && r.Zoom == null)
            return Fit(sourceWidth, sourceHeight, r.Crop, box, r.Fit);

        if (r.Fit != PictureFit.Cover)
            throw new ArgumentException("focus·zoom은 fit=cover일 때만 씁니다.");
        // This is checked here because FocusCrop sees only the ratio. A zero height would make
        // that ratio infinite, and it would pass the boxRatio test.
        if (box.Width <= 0 || box.Height <= 0)
            throw new ArgumentException("칸 크기는 0보다 커야 합니다.");
        // A missing zoom means 1, where the window just fills the box.
        return (box, FocusCrop(sourceWidth, sourceHeight, r.Crop, box.Width / box.Height, r.Focus, r.Zoom ?? 1f));
    }

    /// <summary>
    /// 이미 놓인 그림을 다시 자른다. KeepFrame이면 칸을 그대로 두고 그 안에서 맞추고(Reset = contain,
    /// focus·zoom = 초점 자르기, 그 밖 = cover), 아니면 원본 그림의 자리를 지킨 채 보이는 부분에
    /// 맞춰 도형을 옮기고 크기를 바꾼다.
    /// </summary>
    public static (BoxF box, CropFractions crop) Recrop(
        BoxF frame, float fullWidth, float fullHeight, CropFractions current, PictureCropRequest req)
    {
        if (fullWidth <= 0 || fullHeight <= 0)
            throw new ArgumentException("그림 크기를 읽지 못했습니다.");

        if (req.KeepFrame)
        {
            if (req.Reset)
                return Fit(fullWidth, fullHeight, null, frame, PictureFit.Contain);
            if (req.Focus != null || req.Zoom != null)
                return (frame, FocusCrop(fullWidth, fullHeight, req.Crop, frame.Width / frame.Height, req.Focus, req.Zoom ?? 1f));
            return Fit(fullWidth, fullHeight, req.Crop ?? CropFractions.None, frame, PictureFit.Cover);
        }

        // This is where the uncropped picture's top-left sits, with fullWidth and fullHeight in
        // frame units. For example, frame left 100 with a left crop of 0.1 on a 500-wide picture
        // gives 50.
        float originLeft = frame.Left - current.Left * fullWidth;
        float originTop = frame.Top - current.Top * fullHeight;

        CropFractions crop;
        if (req.Reset)
            crop = CropFractions.None;
        else if (req.Focus != null || req.Zoom != null)
            crop = FocusCrop(fullWidth, fullHeight, req.Crop, frame.Width / frame.Height, req.Focus, req.Zoom ?? 1f);
        else
            crop = req.Crop ?? CropFractions.None;

        // The shape is re-cut from that fixed origin, so the picture stays put. For example, a new
        // left crop of 0.2 moves the shape's left edge to 150.
        return (new BoxF(
                originLeft + crop.Left * fullWidth,
                originTop + crop.Top * fullHeight,
                fullWidth * (1 - crop.Left - crop.Right),
                fullHeight * (1 - crop.Top - crop.Bottom)),
            crop);
    }

    /// <summary>도형 폭(pt)과 자르기로 본 그림의 실제 DPI. 알 수 없으면 0.</summary>
    public static float EffectiveDpi(int pixelWidth, float shapeWidth, CropFractions crop)
    {
        float visible = 1 - crop.Left - crop.Right;
        if (pixelWidth <= 0 || shapeWidth <= 0 || visible <= 0)
            return 0f;
        // This is the whole picture's width in inches at 72 pt each. For example, 3000 px in a 360
        // pt shape showing half the width spans 10 in, which gives 300 DPI.
        return pixelWidth / (shapeWidth / visible / 72f);
    }

    /// <summary>유지할 사각형({x0,y0,x1,y1} 0~1)을 crop 비율로 바꾼다.</summary>
    public static CropFractions FromKeep(float x0, float y0, float x1, float y1)
        => new(x0, y0, 1 - x1, 1 - y1);

    /// <summary>
    /// 기준 도형 안의 모서리·가장자리·가운데에 그림 비율을 지킨 칸을 둔다. size는 기준 도형 폭에 대한
    /// 비율, margin은 가장자리에서 안쪽으로 들이는 거리다.
    /// </summary>
    public static BoxF Anchor(BoxF reference, string corner, float size, float margin, float aspect)
    {
        if (size <= 0 || size > 1)
            throw new ArgumentException("anchor.size는 0보다 크고 1 이하입니다(기준 도형 너비 대비).");
        if (aspect <= 0)
            throw new ArgumentException("그림 비율을 알 수 없습니다.");

        float width = reference.Width * size;
        float height = width / aspect;
        float room = reference.Height - 2 * margin;
        // Height is capped to the space between the top and bottom margins, and width narrows to
        // keep the aspect. The cap is skipped when the margins leave 1 unit or less.
        if (height > room && room > 1)
        {
            height = room;
            width = height * aspect;
        }

        float nearLeft = reference.Left + margin;
        float nearTop = reference.Top + margin;
        float farLeft = reference.Left + reference.Width - margin - width;
        float farTop = reference.Top + reference.Height - margin - height;
        float midLeft = reference.Left + (reference.Width - width) / 2;
        float midTop = reference.Top + (reference.Height - height) / 2;

        // Corner names are matched after trimming and ignoring case.
        return corner.Trim().ToLowerInvariant() switch
        {
            "top-left" => new BoxF(nearLeft, nearTop, width, height),
            "top-right" => new BoxF(farLeft, nearTop, width, height),
            "bottom-left" => new BoxF(nearLeft, farTop, width, height),
            "bottom-right" => new BoxF(farLeft, farTop, width, height),
            "center" => new BoxF(midLeft, midTop, width, height),
            "top" => new BoxF(midLeft, nearTop, width, height),
            "bottom" => new BoxF(midLeft, farTop, width, height),
            "left" => new BoxF(nearLeft, midTop, width, height),
            "right" => new BoxF(farLeft, midTop, width, height),
            _ => throw new ArgumentException(
                "anchor.corner는 top-left·top-right·bottom-left·bottom-right·center·top·bottom·left·right 중 하나입니다."),
        };
    }

    /// <summary>칸을 rows행 columns열로 나눈다(칸 사이 간격 gap). 행 순서로 돌려준다.</summary>
    public static IReadOnlyList<BoxF> Grid(BoxF box, int rows, int columns, float gap)
    {
        if (rows < 1 || columns < 1)
            throw new ArgumentException("rows·columns는 1 이상입니다.");

        // Gaps sit only between cells. For example, width 310, 3 columns and gap 5 give cells 100
        // wide.
        float cellW = (box.Width - gap * (columns - 1)) / columns;
        float cellH = (box.Height - gap * (rows - 1)) / rows;
        // Cells 1 unit or less in either direction are refused, including when the gaps take all
        // the room.
        if (cellW <= 1 || cellH <= 1)
            throw new ArgumentException("칸이 너무 좁아 나눌 수 없습니다(gap을 줄이세요).");

        var cells = new List<BoxF>(rows * columns);
        // Cells are added row by row, left to right.
        for (int row = 0; row < rows; row++)
            for (int column = 0; column < columns; column++)
                cells.Add(new BoxF(box.Left + column * (cellW + gap), box.Top + row * (cellH + gap), cellW, cellH));
        return cells;
    }

    /// <summary>
    /// 칸을 count개로 한 줄에 나눈다. horizontal이 없으면 칸이 가로로 넓을 때 가로로 나눈다.
    /// </summary>
    public static IReadOnlyList<BoxF> Split(BoxF box, int count, float gap, bool? horizontal = null)
    {
        if (count < 1)
            throw new ArgumentException("그림이 한 장 이상이어야 합니다.");

        // A square box splits across.
        bool across = horizontal ?? box.Width >= box.Height;
        float length = across ? box.Width : box.Height;
        float each = (length - gap * (count - 1)) / count;
        if (each <= 1)
            throw new ArgumentException("칸이 너무 좁아 나눌 수 없습니다(gap을 줄이세요).");

        return Enumerable.Range(0, count)
            .Select(i => across
                ? new BoxF(box.Left + i * (each + gap), box.Top, each, box.Height)
                : new BoxF(box.Left, box.Top + i * (each + gap), box.Width, each))
            .ToList();
    }

    /// <summary>원래 그림 크기·오프셋·도형 크기로 crop 비율을 푼다.</summary>
    public static CropFractions FromCropObject(
        float pictureWidth, float pictureHeight,
        float offsetX, float offsetY,
        float shapeWidth, float shapeHeight)
    {
        // An unknown picture size yields no crop instead of dividing by zero.
        if (pictureWidth <= 0 || pictureHeight <= 0)
            return CropFractions.None;
        // Offsets move the picture's centre against the shape. For example, a 200-wide picture
        // behind a 100-wide shape with offsetX 20 gives left 0.15 and right 0.35.
        float spareX = 1 - shapeWidth / pictureWidth;
        float deltaX = 2 * offsetX / pictureWidth;
        float spareY = 1 - shapeHeight / pictureHeight;
        float deltaY = 2 * offsetY / pictureHeight;
        return new CropFractions(
            (spareX - deltaX) / 2,
            (spareY - deltaY) / 2,
            (spareX + deltaX) / 2,
            (spareY + deltaY) / 2);
    }

    /// <summary>
    /// 도형 크기와 crop 비율로 자르기 전 원본 그림 크기와 오프셋을 푼다.
    /// </summary>
    public static (float pictureWidth, float pictureHeight, float offsetX, float offsetY)
        ToCropObject(BoxF shape, CropFractions crop)
    {
        float visibleW = 1 - crop.Left - crop.Right;
        float visibleH = 1 - crop.Top - crop.Bottom;
        // This is the inverse of FromCropObject. A 100-wide shape with crop 0.15 and 0.35 gives
        // back width 200 and offsetX 20.
        float pictureWidth = shape.Width / visibleW;
        float pictureHeight = shape.Height / visibleH;
        return (pictureWidth, pictureHeight,
            pictureWidth * (crop.Right - crop.Left) / 2,
            pictureHeight * (crop.Bottom - crop.Top) / 2);
    }
}
