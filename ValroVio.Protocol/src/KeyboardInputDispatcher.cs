/*
 * Turns remote keyboard events of kind "flagsChanged", "keyDown", "keyUp" or "text" into ordered
 * KeyboardDispatchAction lists, remembering which modifiers and keys it has sent down so each can
 * later get a matching up. ResolveSequence holds the logic, and the private helpers append
 * modifier downs and ups to its list. The Resolve overloads run it and keep one action. Modifier
 * state sits in four parallel arrays indexed by ModSlot and regular keys in two sets, all touched
 * only under one lock. Reset drops that state silently, while ReleaseAllHeldKeys emits the ups
 * first.
 */
namespace ValroVio.Protocol;

public sealed class KeyboardInputDispatcher
{
    public const ulong FlagShift = 0x0002_0000;
    public const ulong FlagControl = 0x0004_0000;
    public const ulong FlagAlt = 0x0008_0000;
    public const ulong FlagCommandWin = 0x0010_0000;
    /// <summary>
    /// Shift is left out, so a key pressed with only Shift still counts as typing and can go out as
    /// literal text.
    /// </summary>
    public const ulong ShortcutModifierMask =
        FlagControl | FlagAlt | FlagCommandWin;

    public const uint KeyCodeLeftCtrl = 59;
    public const uint KeyCodeRightCtrl = 62;
    public const uint KeyCodeLeftShift = 56;
    public const uint KeyCodeRightShift = 60;
    public const uint KeyCodeLeftAlt = 58;
    public const uint KeyCodeRightAlt = 61;
    public const uint KeyCodeLeftWin = 55;
    public const uint KeyCodeRightWin = 54;
    public const uint KeyCodeCapsLock = 57;

    /// <summary>
    /// The enum order must match ModifierDefs and the initial _activeModKeyCode entries, since
    /// (int)slot indexes all of them; HasShortcutModifier also hard-codes 0, 2 and 3 as Ctrl, Alt
    /// and Win.
    /// </summary>
    private enum ModSlot { Ctrl, Shift, Alt, Win }

    private static readonly (ModSlot Slot, ulong Flag, uint LeftKeyCode)[] ModifierDefs =
    [
        (ModSlot.Ctrl, FlagControl, KeyCodeLeftCtrl),
        (ModSlot.Shift, FlagShift, KeyCodeLeftShift),
        (ModSlot.Alt, FlagAlt, KeyCodeLeftAlt),
        (ModSlot.Win, FlagCommandWin, KeyCodeLeftWin),
    ];

    private static bool TryGetModSlot(uint macKeyCode, out ModSlot slot)
    {
        switch (macKeyCode)
        {
            case KeyCodeLeftCtrl or KeyCodeRightCtrl: slot = ModSlot.Ctrl; return true;
            case KeyCodeLeftShift or KeyCodeRightShift: slot = ModSlot.Shift; return true;
            case KeyCodeLeftAlt or KeyCodeRightAlt: slot = ModSlot.Alt; return true;
            case KeyCodeLeftWin or KeyCodeRightWin: slot = ModSlot.Win; return true;
            default: slot = ModSlot.Ctrl; return false;
        }
    }

    private static bool IsShortcutModifierKeyCode(uint macKeyCode)
    {
        return macKeyCode is KeyCodeLeftWin or KeyCodeRightWin
            or KeyCodeLeftAlt or KeyCodeRightAlt
            or KeyCodeLeftCtrl or KeyCodeRightCtrl;
    }

    private readonly object _lock = new();

    /// <summary>
    /// _injectedMod is true while a down for that slot has gone out with no up yet; _explicitMod
    /// marks a slot held by a modifier key event; _autoSyncedMod marks one pressed only to match a
    /// keyDown's flags.
    /// </summary>
    private readonly bool[] _injectedMod = new bool[4];
    private readonly bool[] _explicitMod = new bool[4];
    private readonly bool[] _autoSyncedMod = new bool[4];

    /// <summary>
    /// The side actually sent down for each slot, so the up names the same key: after a right Ctrl
    /// keyDown, a left Ctrl keyUp still releases KeyCodeRightCtrl.
    /// </summary>
    private readonly uint[] _activeModKeyCode =
    [
        KeyCodeLeftCtrl, KeyCodeLeftShift, KeyCodeLeftAlt, KeyCodeLeftWin,
    ];

    /// <summary>
    /// Regular keys sent as SendKeyDown; when this set empties on a keyUp, auto-synced modifiers
    /// are released.
    /// </summary>
    private readonly HashSet<uint> _pressedKeyCodes = [];
    /// <summary>
    /// Keys whose down went out as SendUnicodeText; their keyUp is swallowed because no key down
    /// was injected for them.
    /// </summary>
    private readonly HashSet<uint> _literalPressedKeyCodes = [];

    public void Reset()
    {
        lock (_lock)
        {
            // Emits nothing, unlike ReleaseAllHeldKeys.
            Array.Clear(_injectedMod);
            Array.Clear(_explicitMod);
            Array.Clear(_autoSyncedMod);
            _activeModKeyCode[0] = KeyCodeLeftCtrl;
            _activeModKeyCode[1] = KeyCodeLeftShift;
            _activeModKeyCode[2] = KeyCodeLeftAlt;
            _activeModKeyCode[3] = KeyCodeLeftWin;
            _pressedKeyCodes.Clear();
            _literalPressedKeyCodes.Clear();
        }
    }

    public List<KeyboardDispatchAction> ReleaseAllHeldKeys()
    {
        var actions = new List<KeyboardDispatchAction>();
        lock (_lock)
        {
            // Sorted so the output order doesn't depend on HashSet order; literal keys get no up
            // since none was injected.
            foreach (var keyCode in _pressedKeyCodes.OrderBy(k => k))
            {
                actions.Add(new KeyboardDispatchAction(
                    KeyboardDispatchActionKind.SendKeyUp,
                    keyCode,
                    0,
                    null));
            }

            _pressedKeyCodes.Clear();
            _literalPressedKeyCodes.Clear();

            // Modifiers go after the regular keys, in order Win, Alt, Shift, Ctrl, each released
            // with the side recorded at press time.
            for (var slot = ModifierDefs.Length - 1; slot >= 0; slot--)
            {
                if (_injectedMod[slot])
                {
                    actions.Add(new KeyboardDispatchAction(
                        KeyboardDispatchActionKind.SendKeyUp,
                        _activeModKeyCode[slot],
                        0,
                        null));
                    _injectedMod[slot] = false;
                }

                _explicitMod[slot] = false;
                _autoSyncedMod[slot] = false;
            }
        }

        return actions;
    }

    public KeyboardDispatchAction Resolve(System.Text.Json.Nodes.JsonObject ev)
    {
        // Keeps one action from the full sequence: the first for keyUp, which is the key's own up
        // since auto-synced releases follow it, and the last otherwise, since modifier syncing
        // comes before the key's down or text. Example: keyDown with FlagControl and no Ctrl down
        // yields [down KeyCodeLeftCtrl, down key] and returns the key down; the dropped actions
        // still count as sent in the state.
        var sequence = ResolveSequence(ev);
        if (sequence.Count == 0)
            return new KeyboardDispatchAction(KeyboardDispatchActionKind.Ignore, 0, 0, null);

        return ev?["kind"]?.GetValue<string>() == "keyUp"
            ? sequence[0]
            : sequence[^1];
    }

    public KeyboardDispatchAction Resolve(
        string kind,
        uint keyCode,
        ulong flags,
        string? text,
        bool literal)
    {
        // Flags always count as present here, so even flags 0 makes a regular keyDown release
        // modifiers still down.
        var sequence = ResolveSequence(kind, keyCode, flags, hasFlags: true, text, literal);
        if (sequence.Count == 0)
            return new KeyboardDispatchAction(KeyboardDispatchActionKind.Ignore, 0, 0, null);

        return kind == "keyUp"
            ? sequence[0]
            : sequence[^1];
    }

    public IReadOnlyList<KeyboardDispatchAction> ResolveSequence(
        System.Text.Json.Nodes.JsonObject? ev)
    {
        if (ev is null)
            return Array.Empty<KeyboardDispatchAction>();

        var kind = ev["kind"]?.GetValue<string>();
        // Absent fields default to key code 0, no text and literal false; a field of the wrong
        // type makes GetValue throw.
        var keyCode = ev["keyCode"]?.GetValue<uint>() ?? 0;
        // Absent flags differ from zero flags: only present flags make a keyDown sync or release
        // modifiers, and without them the modifiers already down decide whether a key is a
        // shortcut.
        var hasFlags = ev["flags"] != null;
        var flags = hasFlags ? ev["flags"]?.GetValue<ulong>() ?? 0 : 0UL;
        var text = ev["text"]?.GetValue<string>();
        var literal = ev["literal"]?.GetValue<bool>() ?? false;

        return ResolveSequence(kind, keyCode, flags, hasFlags, text, literal);
    }

    public IReadOnlyList<KeyboardDispatchAction> ResolveSequence(
        string? kind,
        uint keyCode,
        ulong flags,
        bool hasFlags,
        string? text,
        bool literal)
    {
        var actions = new List<KeyboardDispatchAction>(6);

        lock (_lock)
        {
            switch (kind)
            {
                case "flagsChanged":
                    // CapsLock passes its flags through and touches no slot state.
                    if (keyCode == KeyCodeCapsLock)
                    {
                        actions.Add(new KeyboardDispatchAction(
                            KeyboardDispatchActionKind.ApplyModifierFlags,
                            keyCode,
                            flags,
                            null));
                        break;
                    }

                    if (TryGetModSlot(keyCode, out var slotChange))
                    {
                        var slot = (int)slotChange;
                        // The slot's own bit decides press or release. A press emits a down only
                        // if the slot isn't down yet, so pressing the second side while the first
                        // is held emits nothing; a release of a slot never sent down just applies
                        // the flags.
                        var pressed = (flags & ModifierDefs[slot].Flag) != 0;
                        _explicitMod[slot] = pressed;
                        _autoSyncedMod[slot] = false;
                        if (pressed)
                        {
                            if (!_injectedMod[slot])
                            {
                                _activeModKeyCode[slot] = keyCode;
                                _injectedMod[slot] = true;
                                actions.Add(new KeyboardDispatchAction(
                                    KeyboardDispatchActionKind.SendKeyDown,
                                    keyCode,
                                    flags,
                                    null));
                            }
                        }
                        else if (_injectedMod[slot])
                        {
                            _injectedMod[slot] = false;
                            actions.Add(new KeyboardDispatchAction(
                                KeyboardDispatchActionKind.SendKeyUp,
                                _activeModKeyCode[slot],
                                flags,
                                null));
                        }
                        else
                        {
                            actions.Add(new KeyboardDispatchAction(
                                KeyboardDispatchActionKind.ApplyModifierFlags,
                                keyCode,
                                flags,
                                null));
                        }
                    }
                    else
                    {
                        actions.Add(new KeyboardDispatchAction(
                            KeyboardDispatchActionKind.ApplyModifierFlags,
                            keyCode,
                            flags,
                            null));
                    }

                    break;

                case "keyDown":
                    // An explicit modifier keyDown always emits a down, even if the slot is
                    // already down, and clears the auto-synced mark so the last regular key's up
                    // won't release it.
                    if (TryGetModSlot(keyCode, out var slotDown))
                    {
                        var slot = (int)slotDown;
                        _explicitMod[slot] = true;
                        _autoSyncedMod[slot] = false;
                        _activeModKeyCode[slot] = keyCode;
                        _injectedMod[slot] = true;
                        actions.Add(new KeyboardDispatchAction(
                            KeyboardDispatchActionKind.SendKeyDown,
                            keyCode,
                            flags,
                            null));
                        break;
                    }

                    // Example: flags FlagShift with literal text "A" is not a shortcut and goes
                    // out as text; flags FlagControl with text "a" goes out as a key down after
                    // syncing Ctrl.
                    var shortcutDown = (hasFlags
                            ? (flags & ShortcutModifierMask) != 0
                            : HasShortcutModifier(0))
                        || IsShortcutModifierKeyCode(keyCode);

                    if (literal && !string.IsNullOrEmpty(text) && !shortcutDown)
                    {
                        // No shortcut bit is set, so any Ctrl, Alt or Win still down is stale and
                        // is released before the text; Shift stays down.
                        if (hasFlags)
                            ReleaseStaleShortcutModifiersLocked(actions);

                        _pressedKeyCodes.Remove(keyCode);
                        _literalPressedKeyCodes.Add(keyCode);
                        actions.Add(new KeyboardDispatchAction(
                            KeyboardDispatchActionKind.SendUnicodeText,
                            keyCode,
                            flags,
                            text));
                        break;
                    }

                    // Syncing comes first so the key's own down is the last action, the one
                    // Resolve returns.
                    if (hasFlags)
                        SyncModifiersForKeyDownLocked(flags, actions);

                    _literalPressedKeyCodes.Remove(keyCode);
                    _pressedKeyCodes.Add(keyCode);
                    actions.Add(new KeyboardDispatchAction(
                        KeyboardDispatchActionKind.SendKeyDown,
                        keyCode,
                        flags,
                        null));
                    break;

                case "keyUp":
                    if (TryGetModSlot(keyCode, out var slotUp))
                    {
                        var slot = (int)slotUp;
                        _explicitMod[slot] = false;
                        _autoSyncedMod[slot] = false;
                        // If the slot isn't down, the event's own code is still sent up.
                        var release = _injectedMod[slot] ? _activeModKeyCode[slot] : keyCode;
                        _injectedMod[slot] = false;
                        actions.Add(new KeyboardDispatchAction(
                            KeyboardDispatchActionKind.SendKeyUp,
                            release,
                            flags,
                            null));
                        break;
                    }

                    // Once no regular key remains, modifiers pressed only for flag syncing are
                    // released after the key's up.
                    if (_pressedKeyCodes.Remove(keyCode))
                    {
                        actions.Add(new KeyboardDispatchAction(
                            KeyboardDispatchActionKind.SendKeyUp,
                            keyCode,
                            flags,
                            null));
                        if (_pressedKeyCodes.Count == 0)
                            ReleaseAutoSyncedModifiersLocked(actions);
                        break;
                    }

                    if (_literalPressedKeyCodes.Remove(keyCode))
                        break;

                    // An untracked up carrying literal text and no shortcut modifier is dropped
                    // like a literal up; any other untracked up is still sent.
                    if (literal
                        && !string.IsNullOrEmpty(text)
                        && !HasShortcutModifier(flags)
                        && !IsShortcutModifierKeyCode(keyCode))
                    {
                        break;
                    }

                    actions.Add(new KeyboardDispatchAction(
                        KeyboardDispatchActionKind.SendKeyUp,
                        keyCode,
                        flags,
                        null));
                    if (_pressedKeyCodes.Count == 0)
                        ReleaseAutoSyncedModifiersLocked(actions);
                    break;

                case "text":
                    // Empty or missing text yields an empty sequence; text never changes state.
                    if (!string.IsNullOrEmpty(text))
                    {
                        actions.Add(new KeyboardDispatchAction(
                            KeyboardDispatchActionKind.SendUnicodeText,
                            0,
                            flags,
                            text));
                    }

                    break;
            }
        }

        return actions;
    }

    /// <summary>
    /// Two passes: ups for slots down but absent from flags, Win to Ctrl, then downs for wanted
    /// slots not yet down, Ctrl to Win, always with the left key code and marked auto-synced.
    /// Example: flags FlagControl | FlagShift with only Alt down gives [up Alt, down
    /// KeyCodeLeftCtrl, down KeyCodeLeftShift].
    /// </summary>
    private void SyncModifiersForKeyDownLocked(
        ulong flags,
        List<KeyboardDispatchAction> actions)
    {
        for (var slot = ModifierDefs.Length - 1; slot >= 0; slot--)
        {
            var wanted = (flags & ModifierDefs[slot].Flag) != 0;
            if (_injectedMod[slot] && !wanted)
            {
                _injectedMod[slot] = false;
                _explicitMod[slot] = false;
                _autoSyncedMod[slot] = false;
                actions.Add(new KeyboardDispatchAction(
                    KeyboardDispatchActionKind.SendKeyUp,
                    _activeModKeyCode[slot],
                    flags,
                    null));
            }
        }

        for (var slot = 0; slot < ModifierDefs.Length; slot++)
        {
            if ((flags & ModifierDefs[slot].Flag) != 0 && !_injectedMod[slot])
            {
                _injectedMod[slot] = true;
                _autoSyncedMod[slot] = true;
                _activeModKeyCode[slot] = ModifierDefs[slot].LeftKeyCode;
                actions.Add(new KeyboardDispatchAction(
                    KeyboardDispatchActionKind.SendKeyDown,
                    ModifierDefs[slot].LeftKeyCode,
                    flags,
                    null));
            }
        }
    }

    /// <summary>
    /// Releases every down Ctrl, Alt and Win slot, explicit or auto-synced, with flags 0; Shift is
    /// kept.
    /// </summary>
    private void ReleaseStaleShortcutModifiersLocked(List<KeyboardDispatchAction> actions)
    {
        for (var slot = ModifierDefs.Length - 1; slot >= 0; slot--)
        {
            if (ModifierDefs[slot].Slot != ModSlot.Shift && _injectedMod[slot])
            {
                _injectedMod[slot] = false;
                _explicitMod[slot] = false;
                _autoSyncedMod[slot] = false;
                actions.Add(new KeyboardDispatchAction(
                    KeyboardDispatchActionKind.SendKeyUp,
                    _activeModKeyCode[slot],
                    0,
                    null));
            }
        }
    }

    /// <summary>
    /// Only slots pressed for flag syncing, still down and not held by an explicit modifier event
    /// are released.
    /// </summary>
    private void ReleaseAutoSyncedModifiersLocked(List<KeyboardDispatchAction> actions)
    {
        for (var slot = ModifierDefs.Length - 1; slot >= 0; slot--)
        {
            if (_autoSyncedMod[slot] && _injectedMod[slot] && !_explicitMod[slot])
            {
                _injectedMod[slot] = false;
                _autoSyncedMod[slot] = false;
                actions.Add(new KeyboardDispatchAction(
                    KeyboardDispatchActionKind.SendKeyUp,
                    _activeModKeyCode[slot],
                    0,
                    null));
            }
        }
    }

    /// <summary>
    /// Injected state counts too, so an event without shortcut bits is still a shortcut while Ctrl,
    /// Alt or Win is down.
    /// </summary>
    private bool HasShortcutModifier(ulong eventFlags)
    {
        return (eventFlags & ShortcutModifierMask) != 0
            || _injectedMod[0]
            || _injectedMod[2]
            || _injectedMod[3];
    }
}
