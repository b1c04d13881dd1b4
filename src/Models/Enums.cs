namespace ValdeVo.Models;

/// <summary>도형 역할. 라벨 파일에 숫자로 저장되므로 순서를 바꾸지 않는다.</summary>
public enum ShapeRole
{
    /// <summary>
    /// Saved label files hold these positions: None is 0, Unknown 1, Chapter 2. Add new roles only
    /// after BulletIcon, or every stored label past the insert point changes meaning.
    /// </summary>
    None, Unknown, Chapter, Title,
    Outline1, Outline2, Outline3, Outline4, Outline5, Outline6, Outline7, Outline8, Outline9,
    ListItem, Body, Caption, PageNumber, Footer, ContentImage, DecorativeImage, BulletIcon,
}

public enum PictureFit { Cover, Contain, Stretch }

public enum PictureZ { None, Front, Back, Matched, Bottom }

public enum TextAlign { Left, Center, Right }

public enum TextShapeKind { Rectangle, RoundedRectangle, Diamond, Ellipse, Triangle, Chevron, Pentagon, RightArrow }

public enum ArrowHeads { None, Begin, End, Both }

/// <summary>줄이 끝나는 방식. TextLineLayout.BreakType의 0..3과 같은 순서.</summary>
public enum LineBreakType { None, AutoWrap, Enter, ShiftEnter, EndOfRun }

public enum ParagraphEditKind { Replace, Delete, Insert }

public enum ParagraphChangeKind { Replace, Clear, Insert }

public enum OpenedState { NotYet, Normal, ReadOnly, ProtectedView }

public enum AnalysisProgressKind { SlideStart, ShapeBatch, SlideCompleted, SlideHeader, Completed }

public enum ShapeCategory { Text, Image, Decoration, Other, Script }
