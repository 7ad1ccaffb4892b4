using System.Text.Json.Nodes;
using ValroVio.Protocol;

namespace ValroVio.Host;

/// <summary>
/// What the clipboard sync controller needs from one viewer: its id and path, whether it and the
/// host allow clipboard files, its per-peer clipboard state, its file-transfer manager and a way to
/// send it a control message.
/// </summary>
internal sealed record HostClipboardViewerTarget(
    string PeerId,
    bool IsRelay,
    bool SupportsClipboardFiles,
    bool LocalClipboardFilesEnabled,
    HostPeerClipboardState State,
    FileTransferManager FileTransfer,
    Func<string, JsonNode?, Task> SendControlAsync);
