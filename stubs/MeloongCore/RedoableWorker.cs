// Replacement for the outside library MeloongCore.
namespace MeloongCore;

/// <summary>Start during a run cancels it and runs again once it has ended.</summary>
public class RedoableWorker
{
    private readonly Action<CancellationToken?, ProgressProvider?> Work;
    private readonly object Gate = new();
    private CancellationTokenSource? Current;
    private bool Redo;
    private CancellationToken? NextToken;
    private ProgressProvider? NextProgress;
    private TaskCompletionSource? Running;

    public RedoableWorker(Action<CancellationToken?, ProgressProvider?> work, string? name = null) => (Work, Name) = (work, name);

    public RedoableWorker(Action work, string? name = null) : this((_, _) => work(), name) { }

    public string? Name { get; }

    public bool LastSucceeded { get; private set; }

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
        new Thread(Loop) { IsBackground = true, Name = Name ?? nameof(RedoableWorker) }.Start();
    }

    public Task WaitIfRunningAsync(CancellationToken cancellationToken = default)
    {
        lock (Gate) return Running?.Task.WaitAsync(cancellationToken) ?? Task.CompletedTask;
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
            try { Work(source.Token, progress); }
            catch (Exception ex) { failure = ex; }
            TaskCompletionSource? done;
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
