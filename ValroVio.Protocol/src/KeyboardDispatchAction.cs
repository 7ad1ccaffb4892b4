namespace ValroVio.Protocol;

/// <summary>
/// KeyCode, Flags and Text default to 0, 0 and null, so callers only set the fields their kind
/// uses.
/// </summary>
public readonly record struct KeyboardDispatchAction(
    KeyboardDispatchActionKind Kind,
    uint KeyCode = 0,
    ulong Flags = 0,
    string? Text = null);
