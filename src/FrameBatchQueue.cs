namespace EndpointPilot;

// Delivers screen frames in batches to a single consumer. A full frame discards everything queued before it; when the backlog exceeds its caps it is dropped and the queue waits for the next full frame. Dropped video frames are signalled to the consumer by a leading VideoGap entry.
internal sealed class FrameBatchQueue
{
    private const int MaximumPendingFrames = 120;
    private const int MaximumPendingBytes = 16 * 1024 * 1024;
    private readonly object _gate = new();
    private List<byte[]> _pending = [];
    private int _pendingBytes;
    private bool _awaitingFullFrame;
    private bool _videoGap;
    private TaskCompletionSource? _signal;
    private bool _completed;
    private Exception? _error;

    // True when the frame was dropped while waiting for a full frame, or when the backlog overflowed and was discarded.
    public bool Add(byte[] frame)
    {
        lock (_gate)
        {
            if (_completed)
            {
                return false;
            }
            // Any frame that is neither a region nor a video counts as a full frame.
            if (!RemoteScreenFrames.IsRegion(frame) && !RemoteScreenFrames.IsVideo(frame))
            {
                // A full frame supersedes everything queued before it.
                DropPending();
                _awaitingFullFrame = false;
            }
            else if (_awaitingFullFrame)
            {
                // Partial frames are dropped until the next full frame arrives.
                _videoGap |= RemoteScreenFrames.IsVideo(frame);
                return true;
            }
            _pending.Add(frame);
            _pendingBytes += frame.Length;
            // The consumer is woken before the overflow check, so after a drop it may wake to find
            // nothing pending and simply wait again.
            Wake();
            if (_pending.Count > MaximumPendingFrames || _pendingBytes > MaximumPendingBytes)
            {
                // Partial frames build on each other and can't be shed individually, so the whole backlog is discarded until the next full frame.
                DropPending();
                _awaitingFullFrame = true;
                return true;
            }
            return false;
        }
    }

    private void DropPending()
    {
        // Discarded video frames are remembered so the next batch starts with VideoGap.
        _videoGap |= _pending.Any(RemoteScreenFrames.IsVideo);
        _pending.Clear();
        _pendingBytes = 0;
    }

    public void Complete(Exception? error = null)
    {
        lock (_gate)
        {
            _completed = true;
            // The first error is kept; later calls to Complete don't replace it.
            _error ??= error;
            Wake();
        }
    }

    // Null when completed and drained; a completion error is rethrown here.
    public async Task<List<byte[]>?> TakeAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            Task signal;
            lock (_gate)
            {
                // Pending frames are handed out before completion is reported, so frames queued
                // before Complete are still delivered.
                if (_pending.Count > 0)
                {
                    List<byte[]> batch = _pending;
                    _pending = [];
                    _pendingBytes = 0;
                    if (_videoGap)
                    {
                        _videoGap = false;
                        batch.Insert(0, RemoteScreenFrames.VideoGap);
                    }
                    return batch;
                }
                if (_completed)
                {
                    if (_error is not null)
                    {
                        throw _error;
                    }
                    return null;
                }
                // One shared signal serves all waiters, and Wake replaces it so a later wait can't
                // see a stale completed task.
                _signal ??= new(TaskCreationOptions.RunContinuationsAsynchronously);
                signal = _signal.Task;
            }
            // Waiting happens outside the lock. A spurious or early wake just loops and checks the
            // state again.
            await signal.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    // Caller holds _gate.
    private void Wake()
    {
        _signal?.TrySetResult();
        _signal = null;
    }
}
