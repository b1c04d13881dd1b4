using System.Runtime.CompilerServices;

namespace ValdeVo.Tests;

static class TestEnvironment
{
    /// <summary>Keeps the program's %LOCALAPPDATA% (settings, libraries) in a folder of the test run.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var data = Path.Combine(Path.GetTempPath(), "valdevo-tests", "localappdata-" + Environment.ProcessId);
        Directory.CreateDirectory(data);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
    }
}
