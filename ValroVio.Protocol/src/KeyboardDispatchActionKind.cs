/*
 * Names five actions a keyboard event can map to, including ignoring it.
 */
namespace ValroVio.Protocol;

public enum KeyboardDispatchActionKind
{
    Ignore = 0,
    SendKeyDown = 1,
    SendKeyUp = 2,
    SendUnicodeText = 3,
    ApplyModifierFlags = 4,
}
