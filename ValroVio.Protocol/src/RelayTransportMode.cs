/*
 * Selects the relay transport: raw TCP or TLS, and WebSocket, plain or secure.
 */
namespace ValroVio.Protocol;

public enum RelayTransportMode
{
    RawTcp = 0,
    Tls = 1,
    Ws = 2,
    Wss = 3,
}
