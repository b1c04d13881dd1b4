using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using Xunit;

// One PowerPoint stand-in instance and process-wide settings: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValdeVo.Tests;

static class TestEnvironment
{
    /// <summary>Keeps the program's %LOCALAPPDATA% (settings, libraries) in a folder of the test run.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // The process id keeps concurrent test runs from sharing one settings folder.
        var data = Path.Combine(Path.GetTempPath(), "valdevo-tests", "localappdata-" + Environment.ProcessId);
        Directory.CreateDirectory(data);
        // On Linux .NET resolves LocalApplicationData from XDG_DATA_HOME; the module initializer
        // sets it before any test touches the program.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Environment.SetEnvironmentVariable("VALDEVO_POWERPOINT", typeof(PowerPointStandIn.Application).AssemblyQualifiedName);

        // GDI+ (libgdiplus): the program asks for System.Drawing.Common 10, which exists only on Windows;
        // the 6.0 package in the test output still runs on Linux.
        AssemblyLoadContext.Default.Resolving += (context, name) => name.Name == "System.Drawing.Common"
            ? context.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "System.Drawing.Common.dll"))
            : null;
    }
}
