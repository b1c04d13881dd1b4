/*
 * Builds the application's shared services once on the UI thread and hands the same instances to
 * the chat window, the editor window and the background endpoints. The LLM client is built from
 * environment settings; when that fails a placeholder client carries the error message and options
 * stay null. The renderer and presentation service are shared by the approval and agent workflows.
 * Each window is a single instance recreated after it closes, and Dispose tears down the workflow,
 * client, endpoints, update service and temporary files.
 */
using ValdeVo.Infrastructure;
using ValdeVo.Llm;
using ValdeVo.Mcp;
using ValdeVo.PowerPoint;
using ValdeVo.Rag;
using ValdeVo.Services;
using ValdeVo.ViewModels;
using ValdeVo.Views;
using System.IO;
using System.Windows.Threading;

namespace ValdeVo.Application;

public sealed class AppCompositionRoot : IDisposable
{
    private readonly IUiDispatcher _uiDispatcher;
    private readonly IPptComService _pptService = new PptComService();
    private readonly ILlmClient _llmClient;
    private readonly DocumentSession _documentSession = new();
    private readonly TemporaryArtifactStore _temporaryArtifacts = new();
    private readonly ApprovalWorkflow _approvalWorkflow;
    private readonly AgentWorkflow _agentWorkflow;
    private readonly PptIndexer _pptIndexer;
    private readonly ExternalJobRegistry _externalJobs = new();
    private readonly UpdateService _updateService = new();
    private ExternalCommandEndpoint? _externalEndpoint;
    private readonly StartupOptions _startupOptions;
    private ValdeVoWindow? _editorWindow;
    private AgentChatWindow? _chatWindow;
    private McpServer? _mcpServer;

    /// <param name="dispatcher">UI 스레드 디스패처. 창이 쓰는 것과 같은 것이어야 한다.
    /// 반드시 UI 스레드에서 조립하고 이 값을 넘긴다.</param>
    public AppCompositionRoot(Dispatcher dispatcher, StartupOptions? startupOptions = null)
    {
        _startupOptions = startupOptions ?? StartupOptions.Empty;
        _uiDispatcher = new WpfDispatcher(dispatcher);
        // Stays null if loading settings fails, and the agent workflow receives that null.
        PeldatiaLlmOptions? options = null;
        try
        {
            options = PeldatiaLlmOptions.FromEnvironment(AppContext.BaseDirectory);
            _llmClient = new PeldatiaLlmClient(options);
        }
        catch (Exception ex)
        {
            // Construction does not fail on missing settings; IsLlmAvailable then reports false.
            _llmClient = new UnavailableLlmClient(ex.Message);
        }

        // The template database lives under the user's local application data folder.
        string databasePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZalreRel",
            "ValdeVo",
            "templates.db");
        var repository = new TemplateRepository(databasePath);
        var retriever = new TemplateRetriever(repository);
        _pptIndexer = new PptIndexer(repository);
        // One renderer serves both workflows and shares the temporary artifact store.
        var renderer = new RenderValidator(_pptService, _temporaryArtifacts);
        _approvalWorkflow = new ApprovalWorkflow(_pptService, renderer, new LayoutDecisionRouter(_pptService, retriever));
        _agentWorkflow = new AgentWorkflow(_llmClient, options, _pptService, renderer, new SourceLibrary(SourceLibrary.DefaultDatabasePath));
    }

    /// <summary>환경변수에 접속 정보가 잡혀 에이전트가 실제로 돌 수 있는지.</summary>
    public bool IsLlmAvailable => _llmClient is not UnavailableLlmClient;

    /// <summary>MCP 서버 주소. StartBackgroundServices 뒤에 채워진다.</summary>
    public string? McpAddress => _mcpServer?.Address;

    public AgentChatWindow ShowChatWindow()
    {
        // A closed window reports IsLoaded false and is rebuilt; otherwise the existing one is
        // restored from minimized and activated.
        if (_chatWindow is null || !_chatWindow.IsLoaded)
        {
            _chatWindow = new AgentChatWindow(
                _documentSession,
                _pptService,
                _llmClient,
                _approvalWorkflow,
                _agentWorkflow,
                _pptIndexer,
                _externalJobs,
                _updateService,
                OpenEditorWindow,
                initialDirectory: _startupOptions.ResolveInitialDirectory());
            // Clearing the field on close lets the next call create a new window.
            _chatWindow.Closed += (_, _) => _chatWindow = null;
            _chatWindow.Show();
        }

        if (_chatWindow.WindowState == System.Windows.WindowState.Minimized)
            _chatWindow.WindowState = System.Windows.WindowState.Normal;
        _chatWindow.Activate();
        return _chatWindow;
    }

    /// <summary>
    /// 외부 명령 창구와 MCP 서버를 띄운다. MCP 서버 시작 오류가 있으면 그 내용을 돌려준다.
    /// </summary>
    public string? StartBackgroundServices(Dispatcher dispatcher)
    {
        // Each external request is queued to the dispatcher and the handler returns at once,
        // without waiting for the window to accept it.
        _externalEndpoint = new ExternalCommandEndpoint(_externalJobs,
            request =>
            {
                dispatcher.BeginInvoke(() => ShowChatWindow().AcceptExternalRequest(request));
                return Task.CompletedTask;
            },
            () => dispatcher.BeginInvoke(() => ShowChatWindow()));
        _externalEndpoint.Start();

        // A start failure is reported through StartError rather than thrown, and returned to the
        // caller.
        _mcpServer = new McpServer(new McpToolCatalog(_pptService));
        _mcpServer.Start();
        return _mcpServer.StartError;
    }

    public void OpenEditorWindow()
    {
        // Reuses a live editor window; otherwise a fresh view model is created for the new window.
        if (_editorWindow is not null && _editorWindow.IsLoaded)
        {
            _editorWindow.Activate();
            return;
        }
        var viewModel = new ValdeVoViewModel(_pptService, _uiDispatcher);
        _editorWindow = new ValdeVoWindow(viewModel, _documentSession, _startupOptions.ResolveInitialDirectory());
        _editorWindow.Closed += (_, _) => _editorWindow = null;
        _editorWindow.Show();
    }

    public void Dispose()
    {
        // The agent workflow goes first, so its session is discarded before the shared client and
        // services are torn down.
        _agentWorkflow.Dispose();
        (_llmClient as IDisposable)?.Dispose();
        _externalEndpoint?.Dispose();
        _mcpServer?.Dispose();
        _updateService.Dispose();
        _temporaryArtifacts.Dispose();
    }
}

/// <summary>
/// Adapts a WPF dispatcher to IUiDispatcher; Post queues the action and returns without waiting for
/// it to run.
/// </summary>
public sealed class WpfDispatcher : IUiDispatcher
{
    private Dispatcher _dispatcher;
    public WpfDispatcher(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public void Post(Action action)
    {
        _dispatcher.BeginInvoke(action);
    }
}
