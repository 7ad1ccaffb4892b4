/*
 * Immutable records for a cursor shape (PNG bytes, size, hotspot, hidden flag) and a shareable
 * window's identity and size.
 */
using System.Text.Json.Nodes;
using ValroVio.Protocol;

namespace ValroVio.Client;

public sealed record CursorShapeEvent(
    byte[] PngBytes,
    double Width,
    double Height,
    double HotSpotX,
    double HotSpotY,
    bool IsHidden);

public sealed record ShareableWindowItem(
    ulong WindowID,
    string Title,
    string AppName,
    int Width,
    int Height);
