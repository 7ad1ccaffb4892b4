/*
 * Immutable record for one display: its identifier, name, width and height, origin coordinates,
 * and whether it is the main display.
 */
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.Win32.SafeHandles;
namespace ValroVio.Host;

public sealed record WinDisplayInfo(
    uint DisplayID,
    string Name,
    int Width,
    int Height,
    int OriginX,
    int OriginY,
    bool IsMain);
