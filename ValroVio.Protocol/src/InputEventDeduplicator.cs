/*
 * Drops replayed or out-of-order input events by sequence number, under one lock. Pointer motion
 * kinds must strictly exceed the last pointer sequence. Discrete kinds are rejected only if the
 * same sequence appears among the last 256 discrete events. Sequence 0 and unknown kinds are
 * always accepted.
 */
namespace ValroVio.Protocol;

public sealed class InputEventDeduplicator
{
    private readonly object _lock = new();
    private const int MaxDiscreteHistory = 256;

    public ulong LastPointerSeq
    {
        get
        {
            lock (_lock)
            {
                return _lastPointerSeq;
            }
        }
    }

    private readonly HashSet<ulong> _seenDiscrete = new();
    private readonly Queue<ulong> _discreteOrder = new();
    private ulong _lastPointerSeq;

    public bool ShouldAccept(string kind, ulong seq)
    {
        if (seq == 0) return true;
        lock (_lock)
        {
            switch (kind)
            {
                case "mouseMove":
                case "mouseDrag":
                case "mouseMoveRelative":
                case "scroll":
                case "penMove":
                    // An equal sequence counts as stale, so a duplicate motion event is dropped as
                    // well.
                    if (seq <= _lastPointerSeq) return false;
                    _lastPointerSeq = seq;
                    return true;

                case "mouseDown":
                case "mouseUp":
                case "keyDown":
                case "keyUp":
                case "penDown":
                case "penUp":
                case "flagsChanged":
                case "text":
                    if (!_seenDiscrete.Add(seq))
                        return false;
                    _discreteOrder.Enqueue(seq);
                    // Eviction is FIFO and keeps the set at 256 entries. A sequence older than
                    // that window would be accepted again.
                    while (_discreteOrder.Count > MaxDiscreteHistory)
                        _seenDiscrete.Remove(_discreteOrder.Dequeue());
                    // Button and pen up/down events also raise the pointer watermark, so a motion
                    // event numbered before a click and arriving after it is dropped.
                    if (kind is "mouseDown" or "mouseUp" or "penDown" or "penUp" && seq > _lastPointerSeq)
                        _lastPointerSeq = seq;
                    return true;

                default:
                    return true;
            }
        }
    }
}
