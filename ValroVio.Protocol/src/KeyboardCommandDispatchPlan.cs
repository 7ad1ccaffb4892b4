/*
 * Names the kinds of action a keyboard command can be dispatched as.
 */
namespace ValroVio.Protocol;

public enum KeyboardDispatchActionKind
{
    None,
    KeyCode,
    NonAsciiText,
}
