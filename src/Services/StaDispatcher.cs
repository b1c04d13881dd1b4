using System.Collections.Concurrent;
using System.Diagnostics;

namespace ValdeVo.Services;

/// <summary>
/// One background STA thread runs all PowerPoint COM work strictly in queue order.
/// </summary>
public sealed class StaDispatcher : IDisposable
{
    public static readonly StaDispatcher Instance = new StaDispatcher();
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(45);

    private readonly BlockingCollection<(Action Work, TaskCompletionSource Completion)> _queue = new();
    private readonly Thread _thread;
    /// <summary>A previous job blew its time budget and is still (potentially) stuck inside PowerPoint COM
    /// on the STA thread. We refuse new work instead of stacking more COM calls behind it and hanging the app.</summary>
    private volatile bool _isHealthy = true;
    /// <summary>
    /// False while a timed-out job is still running, and after Dispose.
    /// </summary>
    public bool IsHealthy => _isHealthy && !_queue.IsAddingCompleted;
    /// <summary>Fired once the stuck work finally returns.</summary>
    public event Action? Recovered;

    private StaDispatcher()
    {
        _thread = new Thread(Run)
        {
            Name = "COM-STA",
            IsBackground = true
        };
        // The apartment state can only be set before Start, and only on Windows.
        if (OperatingSystem.IsWindows()) _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    private void Run()
    {
        // Blocks until work arrives. After CompleteAdding, it drains the remaining jobs and the
        // thread ends.
        foreach (var (work, completion) in _queue.GetConsumingEnumerable())
        {
            try
            {
                work();
                completion.SetResult();
            }
            catch (Exception ex)
            {
                // Each job's exception goes to its own task, so one failing job never ends the
                // thread.
                completion.SetException(ex);
            }
        }
    }

    public Task InvokeAsync(Action action)
    {
        if (!_isHealthy)
        {
            throw new PptComUnavailableException("이전 PowerPoint 작업이 아직 끝나지 않았습니다. 끝나면 자동으로 다시 쓸 수 있으니 잠시 뒤 다시 시도해 주세요.");
        }
        if (_queue.IsAddingCompleted)
        {
            throw new ObjectDisposedException(nameof(StaDispatcher));
        }
        // Asynchronous continuations keep awaiting code from running on the STA thread inside
        // SetResult, where it would hold up the queue.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _queue.Add((action, completion));
        return completion.Task;
    }

    public async Task<T> InvokeAsync<T>(Func<T> func)
    {
        // value is written on the STA thread and read only after the job has completed.
        var value = default(T)!;
        await InvokeAsync(() => { value = func(); }).ConfigureAwait(false);
        return value;
    }

    /// <summary>Queues a cleanup release without letting a completion source pile up after the dispatcher closes.
    /// Post is only for finalizer-style cleanup; normal work should use InvokeAsync.</summary>
    public void Post(Action action)
    {
        if (_queue.IsAddingCompleted)
        {
            PptDiagnosticLog.Write("sta-post-rejected", "Dispatcher is disposed; cleanup was not queued.");
            return;
        }
        try
        {
            // Post skips the health check, so cleanup still queues behind a stuck job. Its
            // completion source is never observed.
            _queue.Add((action, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)));
        }
        catch (InvalidOperationException ex)
        {
            PptDiagnosticLog.Write("sta-post-rejected", ex.ToString());
        }
    }

    public T Invoke<T>(Func<T> func)
        => WaitWithTimeout(InvokeAsync(func));

    public void Invoke(Action action) => WaitWithTimeout(InvokeAsync(action));

    /// <summary>Call with a caller-chosen time budget instead of the 45s common one.</summary>
    public T Invoke<T>(Func<T> func, TimeSpan timeout)
        => WaitWithTimeout(InvokeAsync(func), timeout);

    private T WaitWithTimeout<T>(Task<T> task) => WaitWithTimeout(task, DefaultTimeout);

    private T WaitWithTimeout<T>(Task<T> task, TimeSpan timeout)
    {
        try
        {
            // The timeout only stops the wait. The job keeps running on the STA thread.
            return task.WaitAsync(timeout).GetAwaiter().GetResult();
        }
        catch (TimeoutException ex)
        {
            // Quarantine runs before the throw, so the next caller is refused right away.
            Quarantine(task);
            throw new PptComTimeoutException(timeout, ex);
        }
    }

    private void WaitWithTimeout(Task task)
    {
        try
        {
            task.WaitAsync(DefaultTimeout).GetAwaiter().GetResult();
        }
        catch (TimeoutException ex)
        {
            Quarantine(task);
            throw new PptComTimeoutException(DefaultTimeout, ex);
        }
    }

    /// <summary>Caller stops waiting, but the STA thread is still inside PowerPoint COM. Do not queue the
    /// next job behind it (that hangs the app) - refuse until the same job really completes, then recover.</summary>
    private void Quarantine(Task stuck)
    {
        _isHealthy = false;
        var watch = Stopwatch.StartNew();
        PptDiagnosticLog.Event("sta-quarantined", new
        {
            graceSeconds = DefaultTimeout.TotalSeconds,
            queueDepth = _queue.Count
        });
        // Runs on the thread pool when the stuck job ends in any state, and only then accepts new
        // work again.
        stuck.ContinueWith(completed =>
        {
            _isHealthy = true;
            PptDiagnosticLog.Event("sta-recovered", new
            {
                elapsedMs = watch.ElapsedMilliseconds,
                outcome = completed.Status.ToString(),
                exception = completed.Exception?.ToString(),
                queueDepth = _queue.Count
            });
            // Raised on a thread-pool thread; UI handlers must marshal to their own thread.
            Recovered?.Invoke();
        }, TaskScheduler.Default);
    }

    public void Dispose()
    {
        // Queued jobs still run. Join waits at most 5 seconds, and the background thread never
        // blocks process exit.
        _queue.CompleteAdding();
        _thread.Join(TimeSpan.FromSeconds(5));
    }
}

/// <summary>PowerPoint did not finish a COM job within the time budget.</summary>
public sealed class PptComTimeoutException : TimeoutException
{
    public PptComTimeoutException(TimeSpan timeout, Exception? inner = null)
        : base($"PowerPoint COM 작업이 {timeout.TotalSeconds:0}초 안에 완료되지 않았습니다. 그 작업이 끝날 때까지 새 작업을 받지 않습니다.", inner)
    {
    }
}

/// <summary>The dispatcher refuses new work while an earlier timed-out job is still running.</summary>
public sealed class PptComUnavailableException : InvalidOperationException
{
    public PptComUnavailableException(string message)
        : base(message)
    {
    }
}

/// <summary>The user selected or edited something in PowerPoint, so the work stopped.</summary>
public sealed class PptUserInterventionException : Exception
{
    public PptUserInterventionException()
        : base("PowerPoint에서 도형이나 글을 선택(편집)해 작업을 멈췄습니다. 조작을 마친 뒤 이어서 요청해 주세요.")
    {
    }
}
