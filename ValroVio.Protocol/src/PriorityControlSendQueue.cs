/*
 * Runs queued async send delegates one at a time on a single background loop that the constructor
 * starts, taking from the high queue before the bulk queue on every dequeue. Each enqueue returns
 * a task that completes when its delegate finishes, faults with its exception, or completes unrun
 * when pending work is cleared or the queue is disposed. A lock guards both queues and the
 * disposed flag, and a semaphore wakes the loop.
 */
namespace ValroVio.Protocol;

/// <summary>
/// Serializes WebSocket-style control sends with input (high) ahead of bulk media (fileChunk, screenshot, hostWallpaper).
/// </summary>
public sealed class PriorityControlSendQueue : IDisposable
{
    private readonly object _sync = new();
    private readonly Queue<(Func<Task> Send, TaskCompletionSource Done)> _high = new();
    private readonly Queue<(Func<Task> Send, TaskCompletionSource Done)> _bulk = new();
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _worker;
    private bool _disposed;

    public static bool IsBulkControlType(string type) =>
        type == "fileChunk" || type == "hostWallpaper" || type == "screenshot";

    public static ControlSendPriority PriorityForControlType(string type) =>
        IsBulkControlType(type) ? ControlSendPriority.Bulk : ControlSendPriority.High;

    public PriorityControlSendQueue()
    {
        _worker = Task.Run(DrainLoopAsync);
    }

    public Task EnqueueAsync(ControlSendPriority priority, Func<Task> sendAction)
    {
        ArgumentNullException.ThrowIfNull(sendAction);
        // Asynchronous continuations keep callers' code from running inline on the drain loop when
        // TrySetResult is called.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_sync)
        {
            if (_disposed)
            {
                // After disposal the send is never run; the caller just sees completion.
                tcs.TrySetResult();
                return tcs.Task;
            }

            if (priority == ControlSendPriority.High)
                _high.Enqueue((sendAction, tcs));
            else
                _bulk.Enqueue((sendAction, tcs));
        }

        // There is one release per item, but the inner loop drains everything, so surplus releases
        // only cause empty passes.
        _signal.Release();
        return tcs.Task;
    }

    public void ClearPending()
    {
        // Sources are collected under the lock and completed outside it, so continuations never
        // run while the lock is held.
        var pending = new List<TaskCompletionSource>();
        lock (_sync)
        {
            while (_high.Count > 0)
                pending.Add(_high.Dequeue().Done);
            while (_bulk.Count > 0)
                pending.Add(_bulk.Dequeue().Done);
        }

        foreach (var done in pending)
            done.TrySetResult();
    }

    private async Task DrainLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                await _signal.WaitAsync(_cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            while (!_cts.IsCancellationRequested)
            {
                (Func<Task> Send, TaskCompletionSource Done) item;
                lock (_sync)
                {
                    if (_high.Count > 0)
                        item = _high.Dequeue();
                    else if (_bulk.Count > 0)
                        item = _bulk.Dequeue();
                    else
                        break;
                }

                try
                {
                    await item.Send().ConfigureAwait(false);
                    item.Done.TrySetResult();
                }
                catch (Exception ex)
                {
                    // Only that caller's task faults; the loop carries on with the next item.
                    item.Done.TrySetException(ex);
                }
            }
        }

        // Items still queued when the loop exits complete without being sent.
        ClearPending();
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
        }

        // Cancelling first stops the loop's wait before pending items are released.
        try { _cts.Cancel(); } catch { /* ignore */ }
        ClearPending();
        try { _cts.Dispose(); } catch { /* ignore */ }
        try { _signal.Dispose(); } catch { /* ignore */ }
    }
}
