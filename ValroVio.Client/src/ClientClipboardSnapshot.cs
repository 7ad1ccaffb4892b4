namespace ValroVio.Client;

/// <summary>Clipboard content read from the Windows host / client PC (WPF only).</summary>
public sealed record ClientClipboardSnapshot(
    ValroVio.Protocol.ClipboardPayloadKind Kind,
    string Text,
    byte[] BinaryData,
    System.Collections.Generic.IReadOnlyList<string>? FilePaths,
    uint SequenceNumber);
