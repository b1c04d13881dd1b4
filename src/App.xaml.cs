using System.Windows;
using ValdeVo.Application;
using ValdeVo.Services;

namespace ValdeVo;

/// <summary>트레이 프로그램의 시작점.</summary>
public partial class App : System.Windows.Application
{
    private AppCompositionRoot? _root;
    private TrayIcon? _trayIcon;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var options = StartupOptions.Parse(e.Args);
        // The root is kept in a field so OnExit can dispose it. The tray callbacks capture the
        // local copy.
        var root = _root = new AppCompositionRoot(Dispatcher, options);
        var mcpError = root.StartBackgroundServices(Dispatcher);
        // When MCP failed to start, the tooltip shows that error instead of the address.
        _trayIcon = new TrayIcon(
            mcpError ?? "MCP: " + root.McpAddress,
            $"claude mcp add --transport http valdevo {root.McpAddress}",
            () => root.ShowChatWindow(),
            root.OpenEditorWindow,
            Shutdown);
        root.ShowChatWindow();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The tray icon goes first so its menu cannot call into a disposed root.
        _trayIcon?.Dispose();
        _root?.Dispose();
        base.OnExit(e);
    }
}
