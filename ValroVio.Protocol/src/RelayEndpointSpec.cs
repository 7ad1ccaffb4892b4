/*
 * Turns relay addresses from users or discovery into a host, port, transport mode and WebSocket
 * path, and renders them back as a canonical URL. Parse tries a scheme-prefixed URI first, then
 * the bracketed IPv6 form, then host:port, and finally treats the whole string as a host on the
 * default port. Every non-URI form is RawTcp with path /ws. NormalizedHost feeds MatchesHostPort
 * so that one host written in different ways compares equal.
 */
using System.Net;

namespace ValroVio.Protocol;

/// <summary>Normalized relay target: optional scheme://, host:port, optional WebSocket path.</summary>
public sealed record RelayEndpointSpec(string Host, int Port, RelayTransportMode Mode, string Path)
{
    public string NormalizedUrl
    {
        get
        {
            // A bare IPv6 host such as ::1 becomes [::1] so its colons are not read as the port
            // separator.
            string hostPart = Host.Contains(':') && !Host.StartsWith('[') ? $"[{Host}]" : Host;
            return Mode switch
            {
                RelayTransportMode.RawTcp => $"tcp://{hostPart}:{Port}",
                RelayTransportMode.Tls => $"tls://{hostPart}:{Port}",
                RelayTransportMode.Ws => $"ws://{hostPart}:{Port}{Path}",
                RelayTransportMode.Wss => $"wss://{hostPart}:{Port}{Path}",
                _ => $"{hostPart}:{Port}",
            };
        }
    }

    public bool IsTlsMode => Mode is RelayTransportMode.Tls or RelayTransportMode.Wss;

    /// <summary>Host normalized for comparison / pinning (lower-case, brackets stripped).</summary>
    public string NormalizedHost
    {
        get
        {
            // Strips whitespace, brackets and a trailing DNS dot, then reformats IP literals so
            // that spellings such as ::0001 and ::1 give the same text.
            string h = (Host ?? string.Empty).Trim().Trim('[', ']').TrimEnd('.');
            if (IPAddress.TryParse(h, out IPAddress? ip))
            {
                return ip.ToString().ToLowerInvariant();
            }

            return h.ToLowerInvariant();
        }
    }

    /// <summary>
    /// An empty normalized host never matches, not even another empty one.
    /// </summary>
    public bool MatchesHostPort(RelayEndpointSpec? other) =>
        other is not null
        && Port == other.Port
        && !string.IsNullOrEmpty(NormalizedHost)
        && string.Equals(NormalizedHost, other.NormalizedHost, StringComparison.Ordinal);

    /// <summary>
    /// Parse user/discovery input. Supports tcp:// tls:// ws:// wss:// and bare host:port (legacy → RawTcp).
    /// IPv6 bare hosts must use [::1]:port form when embedding a port.
    /// </summary>
    public static RelayEndpointSpec Parse(string? raw, int defaultPort = ValroVioConstants.DefaultRelayPort)
    {
        string s = (raw ?? string.Empty).Trim();

        int schemeIdx = s.IndexOf("://", StringComparison.Ordinal);
        if (schemeIdx > 0)
        {
            string scheme = s[..schemeIdx].ToLowerInvariant();
            (RelayTransportMode mode, int defPort) = scheme switch
            {
                "wss" or "https" => (RelayTransportMode.Wss, 443),
                "ws" or "http" => (RelayTransportMode.Ws, 80),
                "tls" or "tcps" => (RelayTransportMode.Tls, 443),
                _ => (RelayTransportMode.RawTcp, defaultPort),
            };

            if (Uri.TryCreate(s, UriKind.Absolute, out Uri? uri) && !string.IsNullOrWhiteSpace(uri.DnsSafeHost))
            {
                int port = uri.IsDefaultPort ? defPort : uri.Port;
                // A missing or root path becomes /ws, the same path the non-URI forms get.
                string path = string.IsNullOrEmpty(uri.AbsolutePath) || uri.AbsolutePath == "/"
                    ? "/ws"
                    : uri.AbsolutePath;
                return new RelayEndpointSpec(uri.DnsSafeHost, port, mode, path);
            }
        }

        if (s.StartsWith('['))
        {
            int close = s.IndexOf(']');
            if (close > 1)
            {
                string host = s[1..close];
                int port = defaultPort;
                // The length check ensures a character follows ']' before it is indexed. A missing
                // or out-of-range port keeps the default, e.g. [::1]:9000 gives host ::1 port
                // 9000, while [::1] gives the default port.
                if (close + 2 <= s.Length && s[close + 1] == ':' &&
                    int.TryParse(s[(close + 2)..], out int parsed) && parsed is > 0 and <= 65535)
                {
                    port = parsed;
                }
                return new RelayEndpointSpec(host, port, RelayTransportMode.RawTcp, "/ws");
            }
        }

        int lastColon = s.LastIndexOf(':');
        if (lastColon > 0 && !s.Contains(']') &&
            int.TryParse(s[(lastColon + 1)..], out int portNum) && portNum is > 0 and <= 65535)
        {
            string host = s[..lastColon];
            return new RelayEndpointSpec(host, portNum, RelayTransportMode.RawTcp, "/ws");
        }

        return new RelayEndpointSpec(s, defaultPort, RelayTransportMode.RawTcp, "/ws");
    }
}
