/*
 * Clipboard content kinds: text, PNG image, RTF, files or unknown.
 */
namespace ValroVio.Protocol;

public enum ClipboardPayloadKind
{
    Text,
    PngImage,
    Rtf,
    Files,
    Unknown
}
