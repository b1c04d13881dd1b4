namespace ValdeVo.Views;

public sealed record OpenFileItem(string Name, string Path, string Folder, int SlideCount, bool IsCurrent, bool IsSaved)
{
    public string SlideText => IsSaved ? $"{SlideCount}쪽" : "저장 안 됨";
}
