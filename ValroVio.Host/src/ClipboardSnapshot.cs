/*
 * Immutable record holding one clipboard capture: a payload kind, optional text, bytes or file
 * paths, and a sequence number.
 */
using System.Collections.Concurrent;
using ValroVio.Protocol;

namespace ValroVio.Host;

public sealed record ClipboardSnapshot(
    ClipboardPayloadKind Kind,
    string? Text,
    byte[]? BinaryData,
    IReadOnlyList<string>? FilePaths,
    uint SequenceNumber);
