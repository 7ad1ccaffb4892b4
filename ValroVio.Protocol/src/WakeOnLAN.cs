/*
 * Builds a Wake-on-LAN packet from a MAC address written with or without ':' or '-' separators.
 * The packet is 6 bytes of 0xFF followed by the 6-byte MAC repeated 16 times, 102 bytes in all,
 * and it is sent as one UDP broadcast.
 */
using System.Net.Sockets;

namespace ValroVio.Protocol;

public static class WakeOnLAN
{
    public static void SendMagicPacket(string macAddress, string broadcast = "255.255.255.255", int port = 9)
    {
        string normalized = macAddress.Trim().Replace(":", "").Replace("-", "");
        if (normalized.Length != 12)
            throw new ArgumentException("Invalid MAC address");
        byte[] mac = Convert.FromHexString(normalized);
        var packet = new byte[102];
        Array.Fill(packet, (byte)0xFF, 0, 6);
        for (int i = 0; i < 16; i++)
            Buffer.BlockCopy(mac, 0, packet, 6 + i * 6, 6);
        using var client = new UdpClient { EnableBroadcast = true };
        client.Send(packet, packet.Length, broadcast, port);
    }
}
