/*
 * Runs the host's network entry points: a TCP accept loop on the control port, a UDP datagram
 * listener on a companion media port, and a Windows named-pipe status channel. ControlLoopAsync
 * binds the UDP socket first and starts the listener on it. It then accepts TCP clients and hands
 * each one, together with that same UDP socket (or null if binding failed), to a handler on the
 * thread pool. The UDP listener sorts each datagram by its leading bytes and finds the
 * authenticated, non-relay viewer in ActiveViewers whose session ID matches. It then either drives
 * that viewer's LAN tracker or passes the packet to the fast-control or reverse-media handlers.
 * Cancelling the token stops the TCP listener and disposes the UDP socket, which in turn ends the
 * UDP loop.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ValroVio.Protocol;

namespace ValroVio.Host;

public static partial class Program
{
    private enum InputWorkKind
    {
        InputEvent,
        SystemCommand,
        RebindDesktop,
        ReleaseAllInputs,
        CheckStuckMouseButtons
    }

    #region 管控并发引擎 (control loop: TCP accept and LAN UDP media listener)
    private static async Task ControlLoopAsync(List<WinDisplayInfo> displays, HostOptions opts, string mac, CancellationToken ct)
    {
        // Boot v3 LAN direct media listener (UDP port = ControlPort + 1)
        UdpClient? lanUdpServer = null;
        try
        {
            // With the default control port the media port is the DefaultMediaPort constant; any
            // other control port P gives P + 1, so control port 7000 would bind UDP 7001.
            var lanUdpPort = opts.ControlPort == ValroVioConstants.DefaultControlPort ? ValroVioConstants.DefaultMediaPort : opts.ControlPort + 1;
            lanUdpServer = new UdpClient(lanUdpPort);
            HostLog.Info($"[LAN] Authenticated UDP media listener bound on udp://0.0.0.0:{lanUdpPort} (LAN_HELLO v3)");
            // The UDP receive loop runs unawaited; the same UdpClient instance is also passed to
            // every TCP client handler below.
            _ = Task.Run(() => LanUdpMediaListenerAsync(lanUdpServer, displays, ct), ct);
        }
        catch (Exception ex)
        {
            // On failure lanUdpServer stays null, and that null is what each client handler
            // receives.
            HostLog.Warn($"[LAN] Unable to bind UDP media port {(opts.ControlPort == ValroVioConstants.DefaultControlPort ? ValroVioConstants.DefaultMediaPort : opts.ControlPort + 1)} ({ex.Message}); LAN v3 sessions will use encrypted TCP mediaTunnel");
        }

        var listener = new TcpListener(IPAddress.Any, opts.ControlPort);
        listener.Start();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Cancellation surfaces here as OperationCanceledException and ends the loop;
                    // any other accept exception leaves the loop and passes through the finally
                    // block.
                    var client = await listener.AcceptTcpClientAsync(ct);
                    // Each client is served on its own unawaited task, so a slow handshake does
                    // not hold up the next accept.
                    _ = Task.Run(() => HandleClientAsync(client, lanUdpServer, displays, opts, mac, ct), ct);
                }
                catch (OperationCanceledException) { break; }
            }
        }
        finally
        {
            listener.Stop();
            // Disposing the UDP socket makes a pending ReceiveAsync throw ObjectDisposedException,
            // which is how the UDP listener loop exits.
            try { lanUdpServer?.Dispose(); } catch { }
        }
    }

    private static async Task LanUdpMediaListenerAsync(UdpClient udpServer, List<WinDisplayInfo> displays, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Any exception while parsing or dispatching one datagram, such as a slice past the
            // end of a short packet, is caught at the bottom so the loop moves on to the next
            // datagram.
            try
            {
                UdpReceiveResult res;
                try
                {
                    res = await udpServer.ReceiveAsync(ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch
                {
                    // Receive errors other than cancellation or disposal are skipped, and the
                    // socket keeps receiving.
                    continue;
                }

                var packet = res.Buffer;
                var srcEp = res.RemoteEndPoint;

                if (P2PAuthV3.IsSspvPacket(packet))
                {
                    // Bytes 16 through 27 must all be zero, otherwise the packet is dropped.
                    if (packet.AsSpan(16, 12).ContainsAnyExcept((byte)0))
                    {
                        continue;
                    }

                    // The session ID is read big-endian from bytes 28–31; a zero ID never matches
                    // a viewer and is discarded.
                    var sid = BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(28, 4));
                    if (sid == 0)
                    {
                        continue;
                    }

                    // This is a linear scan; if several viewers carry the same SessionID, the
                    // first one enumerated wins.
                    var peer = ActiveViewers.Values
                        .FirstOrDefault(v => !v.IsRelay && v.Authenticated && v.SessionID == sid);

                    var tracker = peer?.LanUdpTracker;
                    if (peer == null || tracker == null)
                    {
                        continue;
                    }

                    string packetEndpointKey = P2PReturnRoutabilityTracker.NormalizeEndpointKey(srcEp);
                    // The viewer's tracker validates the packet against the normalized source
                    // endpoint and chooses the action; a false return drops the packet with no
                    // reply.
                    if (!tracker.HandleIncomingPacket(packetEndpointKey, packet, out var action))
                    {
                        continue;
                    }

                    switch (action.Kind)
                    {
                        case P2PIncomingActionKind.LanHelloReceived:
                            // Send failures on the reply are ignored, and the rest of the case
                            // still runs.
                            if (action.ReplyAck != null)
                            {
                                try
                                {
                                    await udpServer.SendAsync(action.ReplyAck, action.ReplyAck.Length, srcEp);
                                }
                                catch
                                {
                                }
                            }

                            var normalizedIp = P2PReturnRoutabilityTracker.NormalizeIp(srcEp.Address);
                            // Only when the UDP source IP equals the viewer's recorded TCP remote
                            // IP is the endpoint marked validated straight away and media moved
                            // off TCP. A hello from another address only triggers a challenge and
                            // is not latched.
                            if (peer.LanTcpRemoteIp != null && normalizedIp.Equals(peer.LanTcpRemoteIp))
                            {
                                // Matches TCP source exactly: auto-validate and latch UDP
                                tracker.MarkValidated(packetEndpointKey);
                                peer.ValidatedLanUdpEndPoint = srcEp;
                                peer.IsTcpMedia = false;
                                peer.IsDirectUdpActive = true;
                                peer.DirectUdpTier = 4;
                                peer.DirectUdpLinkLabel = "LAN";
                                HostLog.Info($"[LAN] Authenticated LAN_HELLO (v3) from {srcEp} matched TCP IP for peer={peer.PeerId} sid={sid}; UDP media latched");
                            }
                            else if (action.ReverseChallengePunch != null)
                            {
                                // Different IP (e.g. Thunderbolt bridge or dual router bridge):
                                // send reverse UDP punch challenge to validate cross IP reachability
                                try
                                {
                                    // The endpoint is latched only later, when a matching
                                    // PUNCH_ACK comes back and the tracker reports
                                    // PunchAckValidated.
                                    await udpServer.SendAsync(action.ReverseChallengePunch, action.ReverseChallengePunch.Length, srcEp);
                                }
                                catch
                                {
                                }
                                HostLog.Info($"[LAN] Authenticated LAN_HELLO (v3) from different IP {srcEp} (tcp={peer.LanTcpRemoteIp}) for peer={peer.PeerId}; sent reverse PUNCH challenge");
                            }
                            break;
                        case P2PIncomingActionKind.PunchAckValidated:
                            // Sets the same five latch fields as the matching-IP hello branch, but
                            // makes no MarkValidated call here.
                            peer.ValidatedLanUdpEndPoint = srcEp;
                            peer.IsTcpMedia = false;
                            peer.IsDirectUdpActive = true;
                            peer.DirectUdpTier = 4;
                            peer.DirectUdpLinkLabel = "LAN";
                            HostLog.Info($"[LAN] Validated reverse PUNCH_ACK from {srcEp} for peer={peer.PeerId} sid={sid}; UDP media latched");
                            break;
                        case P2PIncomingActionKind.PunchReceived:
                            // A received punch is answered with an ack and, if the tracker built
                            // one, a reverse challenge; it changes no viewer fields.
                            if (action.ReplyAck != null)
                            {
                                try
                                {
                                    await udpServer.SendAsync(action.ReplyAck, action.ReplyAck.Length, srcEp);
                                }
                                catch
                                {
                                }
                            }
                            if (action.ReverseChallengePunch != null)
                            {
                                try
                                {
                                    await udpServer.SendAsync(action.ReverseChallengePunch, action.ReverseChallengePunch.Length, srcEp);
                                }
                                catch
                                {
                                }
                            }
                            break;
                        case P2PIncomingActionKind.KeepaliveReceived:
                            // A keepalive only gets an ack echoed to its source.
                            if (action.ReplyAck != null)
                            {
                                try
                                {
                                    await udpServer.SendAsync(action.ReplyAck, action.ReplyAck.Length, srcEp);
                                }
                                catch
                                {
                                }
                            }
                            break;
                    }
                }
                else if (packet.Length >= 30 && packet[0] == 0x53 && packet[1] == 0x43)
                {
                    // Second packet shape: at least 30 bytes with a fixed two-byte prefix. The
                    // session ID comes from CryptoSession's peek, and a missing or zero ID is
                    // ignored.
                    var sidOpt = CryptoSession.PeekFastDatagramSessionID(packet);
                    if (sidOpt.HasValue && sidOpt.Value != 0)
                    {
                        var peer = ActiveViewers.Values.FirstOrDefault(v => !v.IsRelay && v.Authenticated && v.SessionID == sidOpt.Value);
                        if (peer != null)
                        {
                            // The reply callback starts a send to the datagram's source without
                            // awaiting it, so failures of that send are not observed here.
                            HandleIncomingFastControlDatagram(peer, packet, (resp) => _ = udpServer.SendAsync(resp, resp.Length, srcEp), displays);
                        }
                    }
                }
                else if (packet.Length >= 28 && packet[0] == 0x53 && packet[1] == 0x53 && packet[2] >= 2)
                {
                    // Third packet shape: at least 28 bytes, a fixed two-byte prefix and a third
                    // byte of 2 or more; the session ID is big-endian at bytes 24–27.
                    uint sid = BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(24, 4));
                    if (sid != 0)
                    {
                        var peer = ActiveViewers.Values.FirstOrDefault(v => !v.IsRelay && v.Authenticated && v.SessionID == sid);
                        if (peer != null)
                        {
                            HandleIncomingReverseMedia(peer, packet);
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Serves the local status pipe on Windows only and returns at once on other systems. A fresh
    /// pipe server instance is created for each connection, and the connected one is handed to its
    /// own task so the loop can wait for the next client.
    /// </summary>
    private static async Task LocalStatusPipeLoopAsync(HostOptions opts, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) return;
        HostLog.Info($"[IPC] Local status channel listening on \\\\.\\pipe\\{"ValroVioHostStatus"} (serviceMode={_useServiceConfig})");
        
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? pipeServer = null;
            try
            {
                pipeServer = WindowsServiceSecurity.CreateStatusPipeServer(_useServiceConfig);
                await pipeServer.WaitForConnectionAsync(ct);

                // Ownership of the connected pipe moves to the client task. Nulling the local
                // keeps the catch blocks from disposing a pipe that task is still using.
                NamedPipeServerStream connectedPipe = pipeServer;
                pipeServer = null;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await HandleLocalStatusPipeClientAsync(connectedPipe, opts, ct);
                    }
                    catch (Exception ex)
                    {
                        HostLog.Warn($"[IPC] Status pipe client error: {ex.Message}");
                    }
                }, CancellationToken.None);
            }
            catch (Exception ex) when (ex is OperationCanceledException && ct.IsCancellationRequested)
            {
                // On shutdown only the pipe still waiting for a connection is disposed; pipes
                // already handed off are left to their tasks.
                pipeServer?.Dispose();
                break;
            }
            catch (Exception ex)
            {
                pipeServer?.Dispose();
                HostLog.Warn($"[IPC] Status pipe error: {ex.GetType().Name}: {ex.Message}");
                // After other errors the loop waits one second before creating a new pipe. If
                // cancellation interrupts that wait, the loop exits.
                try { await Task.Delay(1000, ct); } catch { break; }
            }
        }
    }
    #endregion
}
