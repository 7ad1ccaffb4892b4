/*
 * Three tray host states numbered 0 Offline, 1 Idle, 2 Connected.
 */
namespace ValroVio.Client;

internal enum TrayHostState
{
    Offline = 0,
    Idle = 1,
    Connected = 2,
}
