// Replacement for the outside library MeloongCore, written from the launcher's calls.
namespace MeloongCore;

/// <summary>
/// Runs one workload on a background thread. Start while a run is active cancels that run's token and runs
/// the workload again once it has ended, so the last Start always gets a full run.
/// </summary>
public class RedoableWorker
{
    private readonly Action<CancellationToken?, ProgressProvider?> Work;
    private readonly object Gate = new();
    private CancellationTokenSource? Current;
    private bool Redo;
    private CancellationToken? NextToken;
    private ProgressProvider? NextProgress;
    private TaskCompletionSource? Running;

    public RedoableWorker(Action<CancellationToken?, ProgressProvider?> work, string? name = null)
    {
        Work = work;
        Name = name;
    }

    public RedoableWorker(Action work, string? name = null) : this((_, _) => work(), name) { }

    public string? Name { get; }

    /// <summary>Whether the last finished run ended without an exception.</summary>
    public bool LastSucceeded { get; private set; }

    public bool IsRunning
    {
        get { lock (Gate) return Running is not null; }
    }

    public event Action? Started;
    public event Action? Stopped;
    public event Action? Canceled;
    public event Action<Exception>? Failed;

    public void Start(CancellationToken? cancellationToken = null, ProgressProvider? progress = null)
    {
        lock (Gate)
        {
            NextToken = cancellationToken;
            NextProgress = progress;
            if (Running is not null)
            {
                Redo = true;
                Current?.Cancel();
                return;
            }
            Running = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        var thread = new Thread(Loop) { IsBackground = true, Name = Name ?? nameof(RedoableWorker) };
        thread.Start();
    }

    /// <summary>Completes when no run is active (at once if none is).</summary>
    public Task WaitIfRunningAsync(CancellationToken cancellationToken = default)
    {
        Task? task;
        lock (Gate) task = Running?.Task;
        return task is null ? Task.CompletedTask : task.WaitAsync(cancellationToken);
    }

    private void Loop()
    {
        Started?.Invoke();
        while (true)
        {
            CancellationTokenSource source;
            ProgressProvider? progress;
            lock (Gate)
            {
                Redo = false;
                source = NextToken is { } token ? CancellationTokenSource.CreateLinkedTokenSource(token) : new CancellationTokenSource();
                progress = NextProgress;
                Current = source;
            }
            Exception? failure = null;
            try
            {
                Work(source.Token, progress);
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            TaskCompletionSource? done = null;
            lock (Gate)
            {
                Current = null;
                source.Dispose();
                if (Redo) continue;
                LastSucceeded = failure is null;
                done = Running;
                Running = null;
            }
            if (failure is OperationCanceledException or ThreadInterruptedException) Canceled?.Invoke();
            else if (failure is not null) Failed?.Invoke(failure);
            Stopped?.Invoke();
            done!.SetResult();
            return;
        }
    }
}
