namespace ValdeVo.Infrastructure;

/// <summary>잠깐 쓰고 버리는 파일(렌더 이미지 등)을 모아 두었다가 Dispose 때 지운다.</summary>
public sealed class TemporaryArtifactStore : IDisposable
{
    private readonly List<string> _paths = new();

    public string Track(string path)
    {
        lock (_paths) _paths.Add(path);
        return path;
    }

    public void Dispose()
    {
        lock (_paths)
        {
            foreach (var path in _paths)
            {
                try { if (File.Exists(path)) File.Delete(path); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            _paths.Clear();
        }
    }
}
