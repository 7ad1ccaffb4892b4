namespace ValroVio.Protocol;

/// <summary>
/// Thread-safe tracker of host mouse button down/up state.
/// Lets the host release buttons that are still held when a session ends during a drag,
/// so no button stays stuck on the host.
/// </summary>
/// <remarks>
/// <para><b>Stuck-button timeout safety net:</b> every pressed button record carries the
/// timestamp of its last press or move/drag observed by the host. Callers MAY sweep on a
/// timer with <see cref="DrainExpiredButtons"/> for buttons that have been down for longer
/// than the configured timeout (default <see cref="DefaultStuckTimeoutMs"/>) and
/// synthesise an up for each.
/// </para>
/// </remarks>
public sealed class MouseButtonStateTracker
{
    /// <summary>Default time-based timeout for <see cref="DrainExpiredButtons"/> sweeps.</summary>
    public const long DefaultStuckTimeoutMs = 30_000;

    private readonly long _stuckTimeoutMs;
    private readonly object _lock = new();

    /// <summary>Button code → last press/move timestamp in milliseconds.</summary>
    private readonly Dictionary<int, long> _pressedButtons = new();

    /// <param name="stuckTimeoutMs">Per-button timeout used by
    /// <see cref="DrainExpiredButtons"/>. Defaults to <see cref="DefaultStuckTimeoutMs"/>.</param>
    public MouseButtonStateTracker(long stuckTimeoutMs = DefaultStuckTimeoutMs)
    {
        // A zero or negative timeout is raised to 1 ms, so every sweep still needs a measurable
        // age before it releases a button.
        _stuckTimeoutMs = Math.Max(1, stuckTimeoutMs);
    }

    /// <summary>True when at least one mouse button is currently held. Cheap, lock-only.</summary>
    public bool HasPressedButtons { get { lock (_lock) { return _pressedButtons.Count > 0; } } }

    /// <summary>
    /// Record a mouse button down. Returns the events the caller must emit. If
    /// <paramref name="button"/> is already recorded as down, a synthetic up is emitted
    /// before the new down.
    /// </summary>
    public IReadOnlyList<(int button, bool down)> OnMouseDown(int button, long nowMs)
    {
        lock (_lock)
        {
            // A duplicate down means no up was recorded, so the host may still hold the button;
            // the extra up keeps host state balanced.
            if (_pressedButtons.ContainsKey(button))
            {
                // Re-pressing without an intervening up — emit a synthetic
                // up first so the host sees a single logical press.
                // Update the timestamp to the new down.
                _pressedButtons[button] = nowMs;
                // Up comes first so the host never sees two downs in a row for one button.
                return new[] { (button, false), (button, true) };
            }
            _pressedButtons[button] = nowMs;
            return new[] { (button, true) };
        }
    }

    /// <summary>
    /// Record a mouse button release. Always returns the single up event the caller should emit.
    /// </summary>
    public IReadOnlyList<(int button, bool down)> OnMouseUp(int button)
    {
        lock (_lock)
        {
            // Removing an absent button is a no-op, yet an up is still returned so the host gets
            // released even if tracking missed the down.
            _pressedButtons.Remove(button);
            return new[] { (button, false) };
        }
    }

    /// <summary>
    /// Update the last-seen timestamp of all currently pressed buttons. Called on mouse
    /// move/drag events handled by the host. Keeps the stuck-button timeout safety net
    /// from firing for still-active drags.
    /// </summary>
    public void OnMouseMoveOrDrag(long nowMs)
    {
        lock (_lock)
        {
            if (_pressedButtons.Count == 0) { return; }
            // Keys are copied first because writing to the dictionary while walking its live key
            // collection would throw.
            foreach (var k in _pressedButtons.Keys.ToList())
            {
                _pressedButtons[k] = nowMs;
            }
        }
    }

    /// <summary>
    /// Sweep for buttons that have been pressed at least as long as the configured
    /// timeout, remove them, and return them as a list of <c>(button, age_ms)</c> entries
    /// ordered by button code. The caller should emit a synthetic mouse-up for each
    /// returned entry.
    /// </summary>
    public List<(int button, long ageMs)> DrainExpiredButtons(long nowMs)
    {
        var expired = new List<(int, long)>();
        lock (_lock)
        {
            // Sorting and snapshotting before removal keeps the output ordered by button and lets
            // entries be removed mid-loop.
            foreach (var kv in _pressedButtons.OrderBy(k => k.Key).ToList())
            {
                // Age is measured from the last press or move, e.g. pressed at 1,000 and swept at
                // 31,000 gives 30,000, which meets the default timeout.
                long age = nowMs - kv.Value;
                if (age >= _stuckTimeoutMs)
                {
                    _pressedButtons.Remove(kv.Key);
                    expired.Add((kv.Key, age));
                }
            }
        }
        // The list is built under the lock but returned outside it, so callers emit ups without
        // holding the tracker.
        return expired;
    }

    /// <summary>
    /// Force-release every currently pressed button. Clears all records and returns the
    /// button codes, ordered, that the caller should emit a synthetic mouse-up for.
    /// </summary>
    public List<int> ReleaseAll()
    {
        lock (_lock)
        {
            // An empty tracker returns a fresh empty list rather than null.
            if (_pressedButtons.Count == 0) { return new List<int>(); }
            var result = _pressedButtons.Keys.OrderBy(b => b).ToList();
            _pressedButtons.Clear();
            return result;
        }
    }
}
