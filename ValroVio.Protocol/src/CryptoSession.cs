using System;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace ValroVio.Protocol;

/// <summary>
/// L.C.P.V2 encrypted-session state machine used by both the Host ("controlled")
/// and Controller ("controller") sides. Provides:
///
///   * X25519 key agreement expanded into directional AES keys.
///   * AES-256-GCM AEAD on the control channel, the media datagram channel
///     and the fast datagram channel.
///   * Direction-tagged 96-bit nonces so the same key cannot reuse
///     a (key, nonce) pair across directions or channels.
///   * Replay protection on the control channel: the frame counter is part
///     of the AEAD AAD, and decrypt fails if the counter is not strictly
///     greater than the highest counter already accepted.
/// </summary>
public sealed class CryptoSession : IDisposable
{
    /// <summary>
    /// Compared against the literal "controlled". Any other string, including a misspelling, takes
    /// the controller key directions and nonce direction bytes.
    /// </summary>
    private readonly string _role;  // "controller" or "controlled"
    private AesGcm? _sendControl, _recvControl, _sendMedia, _recvMedia;
    private readonly object _sendLock = new();
    private readonly object _recvLock = new();

    // Each direction maintains its own monotonic counter; starts at 1
    // (0 is the implicit high-watermark on recv, so the first valid frame is 1).
    private ulong _sendControlCounter = 1;
    /// <summary>
    /// The receive high-watermark starts at 0, so the first control frame accepted carries counter
    /// 1. Every later frame must carry a counter strictly above the last one accepted.
    /// </summary>
    private ulong _recvControlCounter = 0;

    // Fast datagrams may arrive out-of-order (UDP) and some may be lost.
    // Use a 64-bit sliding window receive counter instead.
    private ulong _sendFastCounter = 1;           // Separate counter for fast datagrams
    /// <summary>
    /// Highest fast-datagram counter seen so far. The bitmap records which of the 64 counters below
    /// it have already arrived.
    /// </summary>
    private ulong _recvFastHighest = 0;           // Highest counter accepted so far
    private ulong _recvFastBitmap = 0;            // Bitmap of previously received counters

    public byte[] PrivateKey { get; }
    public byte[] PublicKey { get; }
    /// <summary>
    /// Reads 2 until an EstablishV3 call sets it to 3.
    /// </summary>
    public int AuthVersion { get; private set; } = 2;
    public uint SessionID { get; private set; }
    public bool RequireEncryptedMedia { get; private set; }
    public bool IsEstablished { get; private set; }
    private byte[]? _p2pAuthKey;

    /// <summary>
    /// True only while a V3 establishment has stored a 32-byte key. Establish and Dispose both
    /// clear it.
    /// </summary>
    public bool HasP2PAuthKey => _p2pAuthKey is { Length: 32 };

    /// <summary>Constructs a fresh ephemeral CryptoSession with its own X25519 keypair.</summary>
    public CryptoSession(string role = "controller")
    {
        _role = role;
        // A fresh keypair per instance means the shared secret, and so every derived key, differs
        // per session.
        var kp = X25519.GenerateKeyPair();
        PrivateKey = kp.privateKey;
        PublicKey = kp.publicKey;
    }

    /// <summary>Constructs a CryptoSession using an explicit X25519 private key.</summary>
    public CryptoSession(string role, ReadOnlySpan<byte> privateKey)
    {
        // X25519 scalars are exactly 32 bytes. Rejecting other lengths here keeps a wrong-size key
        // from reaching the agreement step.
        if (privateKey.Length != 32)
            throw new ArgumentException("Invalid X25519 private key length");
        _role = role;
        PrivateKey = privateKey.ToArray();
        PublicKey = X25519.PublicKeyFromPrivate(PrivateKey);
    }

    /// <summary>
    /// L.C.P.V2 access-code proof: <c>HMAC-SHA256(access_code_utf8, nonce || clientPub || hostPub)</c>.
    /// </summary>
    public static byte[] ComputeAccessCodeProof(string accessCode, byte[] nonce, byte[] clientPub, byte[] hostPub)
    {
        // A null access code is treated as empty.
        var codeBytes = System.Text.Encoding.UTF8.GetBytes(accessCode ?? string.Empty);
        // An empty code is replaced by a single zero byte, so an HMAC key is always present. This
        // means an empty code and a code of one NUL byte give the same proof.
        if (codeBytes.Length == 0) codeBytes = new byte[] { 0 };
        // Message is nonce || clientPub || hostPub with no length prefixes. Both sides must
        // concatenate in this exact order.
        byte[] concat = new byte[nonce.Length + clientPub.Length + hostPub.Length];
        Buffer.BlockCopy(nonce, 0, concat, 0, nonce.Length);
        Buffer.BlockCopy(clientPub, 0, concat, nonce.Length, clientPub.Length);
        Buffer.BlockCopy(hostPub, 0, concat, nonce.Length + clientPub.Length, hostPub.Length);
        return HMACSHA256.HashData(codeBytes, concat);
    }

    /// <summary>SHA-256 hex (lowercase) over arbitrary bytes, used for fingerprints/receipts.</summary>
    public static string Sha256Hex(ReadOnlySpan<byte> data)
    {
        var hash = SHA256.HashData(data);
        // Lowercase hex, 64 characters for the 32-byte digest. Callers comparing fingerprints must
        // not expect uppercase.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public void Establish(byte[] peerPublicKey, byte[] nonce, uint sessionID)
    {
        if (peerPublicKey.Length != 32)
            throw new ArgumentException("Invalid X25519 peer public key length");

        // The raw agreement output is never used as a key directly. It only feeds HKDF and is
        // zeroed in the finally block.
        var shared = X25519.ComputeSharedSecret(PrivateKey, peerPublicKey);
        byte[]? h2c = null;
        byte[]? c2h = null;
        byte[]? h2cMedia = null;
        byte[]? c2hMedia = null;
        try
        {
            // Expand the X25519 shared secret into four directional 32-byte AES keys
            // using HKDF-SHA256 with the per-session nonce as salt, so keys differ
            // per session even when a keypair is reused.
            h2c = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, nonce, System.Text.Encoding.UTF8.GetBytes($"valrovio-v2-h2c-control-{sessionID}"));
            // The info string binds direction, channel and session ID. For example, session 7
            // controller-to-host control uses "valrovio-v2-c2h-control-7", so no two of the four
            // keys coincide.
            c2h = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, nonce, System.Text.Encoding.UTF8.GetBytes($"valrovio-v2-c2h-control-{sessionID}"));
            h2cMedia = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, nonce, System.Text.Encoding.UTF8.GetBytes($"valrovio-v2-h2c-media-{sessionID}"));
            c2hMedia = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, nonce, System.Text.Encoding.UTF8.GetBytes($"valrovio-v2-c2h-media-{sessionID}"));

            // Both locks are taken, always send then receive, so no encrypt or decrypt can run
            // while ciphers are swapped. Every method that takes both must keep this order to
            // avoid deadlock.
            lock (_sendLock)
            lock (_recvLock)
            {
                // Old ciphers and any V3 P2P key are released before new ones are created. A
                // re-establish therefore never leaves keys from the previous session in use.
                DisposeCiphers();
                // The host sends with h2c keys and receives with c2h keys. The controller does the
                // reverse, so each side's send key is the peer's receive key.
                if (_role == "controlled")
                {
                    _sendControl = new AesGcm(h2c, AuthV3Crypto.GcmTagLength);
                    _recvControl = new AesGcm(c2h, AuthV3Crypto.GcmTagLength);
                    _sendMedia = new AesGcm(h2cMedia, AuthV3Crypto.GcmTagLength);
                    _recvMedia = new AesGcm(c2hMedia, AuthV3Crypto.GcmTagLength);
                }
                else
                {
                    _sendControl = new AesGcm(c2h, AuthV3Crypto.GcmTagLength);
                    _recvControl = new AesGcm(h2c, AuthV3Crypto.GcmTagLength);
                    _sendMedia = new AesGcm(c2hMedia, AuthV3Crypto.GcmTagLength);
                    _recvMedia = new AesGcm(h2cMedia, AuthV3Crypto.GcmTagLength);
                }

                SessionID = sessionID;
                AuthVersion = 2;
                // V2 sessions still accept plaintext media datagrams; only V3 rejects them.
                RequireEncryptedMedia = false;
                // Counters restart with the new keys. Reuse is avoided because the keys themselves
                // changed, not because of the counters.
                _sendControlCounter = 1;
                _recvControlCounter = 0;
                _sendFastCounter = 1;
                _recvFastHighest = 0;
                _recvFastBitmap = 0;
                IsEstablished = true;
            }
        }
        finally
        {
            // Local key copies are wiped even if derivation or AesGcm construction throws. The
            // AesGcm instances hold their own key material.
            CryptographicOperations.ZeroMemory(shared);
            if (h2c is not null) CryptographicOperations.ZeroMemory(h2c);
            if (c2h is not null) CryptographicOperations.ZeroMemory(c2h);
            if (h2cMedia is not null) CryptographicOperations.ZeroMemory(h2cMedia);
            if (c2hMedia is not null) CryptographicOperations.ZeroMemory(c2hMedia);
        }
    }

    public void EstablishV3(
        ReadOnlySpan<byte> peerPublicKey,
        ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> secret,
        ReadOnlySpan<byte> transcriptHash,
        uint sessionID = 0)
    {
        // Unlike Establish, the peer key length is not checked here before agreement.
        var shared = X25519.ComputeSharedSecret(PrivateKey, peerPublicKey);
        try
        {
            EstablishV3FromSharedSecret(shared, nonce, secret, transcriptHash, sessionID);
        }
        finally
        {
            // The shared secret is zeroed whether or not establishment succeeds.
            CryptographicOperations.ZeroMemory(shared);
        }
    }

    public void EstablishV3FromSharedSecret(
        ReadOnlySpan<byte> sharedSecret,
        ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> secret,
        ReadOnlySpan<byte> transcriptHash,
        uint sessionID = 0)
    {
        // The derived key set is disposed at the end of this method. The P2P key is cloned below
        // so it outlives that disposal.
        using var keys = AuthV3Crypto.DeriveSessionKeys(sharedSecret, nonce, secret, transcriptHash);

        lock (_sendLock)
        lock (_recvLock)
        {
            DisposeCiphers();
            if (_role == "controlled")
            {
                _sendControl = new AesGcm(keys.KH2cControl, AuthV3Crypto.GcmTagLength);
                _recvControl = new AesGcm(keys.KC2hControl, AuthV3Crypto.GcmTagLength);
                _sendMedia = new AesGcm(keys.KH2cMedia, AuthV3Crypto.GcmTagLength);
                _recvMedia = new AesGcm(keys.KC2hMedia, AuthV3Crypto.GcmTagLength);
            }
            else
            {
                _sendControl = new AesGcm(keys.KC2hControl, AuthV3Crypto.GcmTagLength);
                _recvControl = new AesGcm(keys.KH2cControl, AuthV3Crypto.GcmTagLength);
                _sendMedia = new AesGcm(keys.KC2hMedia, AuthV3Crypto.GcmTagLength);
                _recvMedia = new AesGcm(keys.KH2cMedia, AuthV3Crypto.GcmTagLength);
            }

            // A private copy of the key, wiped by DisposeCiphers on re-establish or Dispose.
            _p2pAuthKey = (byte[])keys.KP2pAuth.Clone();
            SessionID = sessionID;
            AuthVersion = 3;
            // V3 requires every media datagram to carry the IsEncrypted flag.
            RequireEncryptedMedia = true;
            _sendControlCounter = 1;
            _recvControlCounter = 0;
            _sendFastCounter = 1;
            _recvFastHighest = 0;
            _recvFastBitmap = 0;
            IsEstablished = true;
        }
    }

    /// <summary>
    /// Only the stored ID changes, not the keys. The ID feeds the media header stamp and the
    /// fast-datagram prefix.
    /// </summary>
    public void UpdateSessionID(uint sessionID)
    {
        lock (_sendLock)
        lock (_recvLock)
        {
            SessionID = sessionID;
        }
    }

    public bool TryCopyP2PAuthKey(Span<byte> destination)
    {
        lock (_sendLock)
        {
            // Returns false rather than throwing when no V3 key exists or the destination cannot
            // hold 32 bytes.
            if (_p2pAuthKey is not { Length: 32 } || destination.Length < 32)
                return false;
            _p2pAuthKey.CopyTo(destination);
            return true;
        }
    }

    public byte[] BuildP2PAuthPacket(P2PAuthPacketType packetType, ReadOnlySpan<byte> challenge8, ReadOnlySpan<byte> contextId16)
    {
        P2PSenderRole senderRole;
        byte[] key, packet;
        lock (_sendLock)
        {
            key = _p2pAuthKey ?? throw new InvalidOperationException("P2P auth key not established");
            if (key.Length != 32)
                throw new InvalidOperationException("P2P auth key not established");
            // The sender role is derived from our own role, so the peer can reject a packet
            // reflected back from itself.
            senderRole = _role == "controlled" ? P2PSenderRole.Host : P2PSenderRole.Controller;
            packet = P2PAuthV3.BuildPacket(_p2pAuthKey, packetType, senderRole, challenge8, contextId16);
        }
        return packet;
    }

    public bool TryVerifyPeerP2PAuthPacket(
        ReadOnlySpan<byte> datagram,
        ReadOnlySpan<byte> expectedContextId16,
        out P2PAuthPacket packet)
    {
        lock (_recvLock)
        {
            var key = _p2pAuthKey;
            if (key is not { Length: 32 })
            {
                packet = default;
                return false;
            }

            // Only packets claiming the opposite role are accepted, which rejects our own packets
            // echoed back.
            var expectedSender = _role == "controlled" ? P2PSenderRole.Controller : P2PSenderRole.Host;
            return P2PAuthV3.TryVerifyPacket(datagram, _p2pAuthKey, expectedContextId16, expectedSender, out packet);
        }
    }

    // 12-byte nonce: [dirByte || 'C' || 2 zero bytes || 8-byte counter BE].
    // dirByte: 0x02 = controller->host (c2h), 0x01 = host->controller (h2c).
    private static void WriteControlNonce(Span<byte> nonce, byte dirByte, ulong counter)
    {
        nonce[0] = dirByte;
        nonce[1] = (byte)'C';
        nonce[2] = 0; nonce[3] = 0;
        BinaryPrimitives.WriteUInt64BigEndian(nonce.Slice(4, 8), counter);
    }

    // Media nonce derived from the packet header:
    // [dirByte || 'M' || header[8..9] || header[20..23] || header[4..7]].
    private static void WriteMediaNonce(Span<byte> nonce, byte dirByte, ReadOnlySpan<byte> header)
    {
        nonce[0] = dirByte;
        nonce[1] = (byte)'M';
        nonce[2] = header[8]; nonce[3] = header[9];
        nonce[4] = header[20]; nonce[5] = header[21]; nonce[6] = header[22]; nonce[7] = header[23]; // PacketSequence
        nonce[8] = header[4]; nonce[9] = header[5]; nonce[10] = header[6]; nonce[11] = header[7];
    }

    // Control frame: [8-byte BE counter || ciphertext][16-byte GCM tag], AAD = dirByte || counter.
    public byte[] EncryptControl(ReadOnlySpan<byte> plaintext)
    {
        lock (_sendLock)
        {
            if (_sendControl is null)
                throw new InvalidOperationException("Control key not established");

            // Taken and incremented under the send lock, so no two frames share a counter.
            ulong counter = _sendControlCounter++;
            byte dirByte = _role == "controlled" ? (byte)0x01 : (byte)0x02;
            Span<byte> nonce = stackalloc byte[12];
            WriteControlNonce(nonce, dirByte, counter);
            Span<byte> aad = stackalloc byte[8 + 1];
            aad[0] = dirByte;
            BinaryPrimitives.WriteUInt64BigEndian(aad.Slice(1, 8), counter);

            var output = new byte[8 + plaintext.Length + 16];
            BinaryPrimitives.WriteUInt64BigEndian(output.AsSpan(0, 8), counter);
            _sendControl.Encrypt(nonce,
                plaintext,
                output.AsSpan(8, plaintext.Length),
                output.AsSpan(8 + plaintext.Length, 16),
                aad);
            return output;
        }
    }

    public byte[] DecryptControl(ReadOnlySpan<byte> framedCiphertext)
    {
        lock (_recvLock)
        {
            if (_recvControl is null)
                throw new InvalidOperationException("Control key not established");
            // The smallest frame is an 8-byte counter plus a 16-byte tag, which is an empty
            // payload.
            if (framedCiphertext.Length < 8 + 16)
                throw new CryptographicException("Encrypted control frame too short");

            ulong counter = BinaryPrimitives.ReadUInt64BigEndian(framedCiphertext.Slice(0, 8));
            // The replay check runs before decryption, so a replayed frame is rejected without any
            // AEAD work.
            if (counter <= _recvControlCounter)
                throw new CryptographicException($"Replayed control counter {counter}");

            // The receive direction byte is the peer's send direction: 0x02 when we are the host,
            // 0x01 when we are the controller.
            byte dirByte = _role == "controlled" ? (byte)0x02 : (byte)0x01;
            Span<byte> nonce = stackalloc byte[12];
            WriteControlNonce(nonce, dirByte, counter);
            Span<byte> aad = stackalloc byte[8 + 1];
            aad[0] = dirByte;
            BinaryPrimitives.WriteUInt64BigEndian(aad.Slice(1, 8), counter);

            var payloadLen = framedCiphertext.Length - 8 - 16;
            var plaintext = new byte[payloadLen];
            // Decrypt throws on tag mismatch. In that case the watermark below is not advanced, so
            // a forged frame cannot push it forward.
            _recvControl.Decrypt(nonce,
                framedCiphertext.Slice(8, payloadLen),
                framedCiphertext.Slice(8 + payloadLen, 16),
                plaintext,
                aad);
            // The watermark moves only after authentication succeeds. Counters skipped by a jump
            // are then permanently refused.
            _recvControlCounter = counter;
            return plaintext;
        }
    }

    public byte[] EncryptMedia(ReadOnlySpan<byte> datagram, uint? overridePacketSequence = null)
    {
        if (_sendMedia is null)
            throw new InvalidOperationException("Media key not established");

        // Only v2 headers (version byte 2 or higher, 28 bytes) can be encrypted here. The nonce
        // reads bytes up to offset 23, and the session ID sits at 24..27.
        if (datagram.Length < 28 || datagram[0] != (byte)'S' || datagram[1] != (byte)'S' || datagram[2] < 2)
            throw new ArgumentException("Media encryption requires v2 header");

        // Copy the 28-byte header so we can flag it as encrypted (bit 5, 0x20) and still use it as AAD and nonce source.
        var hdr = datagram.Slice(0, 28).ToArray();
        // The flag is set before the header is used as AAD. The receiver therefore authenticates
        // the header exactly as sent, flag included.
        hdr[3] |= ValroVioConstants.FlagEncrypted;

        if (overridePacketSequence.HasValue)
            BinaryPrimitives.WriteUInt32BigEndian(hdr.AsSpan(20, 4), overridePacketSequence.Value);

        // Ensure SessionID is populated (non-zero) to prevent nonce reuse across sessions.
        // If the caller left it zero, stamp in our current session ID.
        if (BinaryPrimitives.ReadUInt32BigEndian(hdr.AsSpan(24, 4)) == 0)
            BinaryPrimitives.WriteUInt32BigEndian(hdr.AsSpan(24, 4), SessionID);

        // Media direction bytes 0x11/0x12 differ from control (0x01/0x02) and fast (0x21/0x22).
        // The same media key is therefore never given the same nonce by two channels.
        byte dirByte = _role == "controlled" ? (byte)0x11 : (byte)0x12;
        Span<byte> nonce = stackalloc byte[12];
        WriteMediaNonce(nonce, dirByte, hdr);

        var payload = datagram.Slice(28);
        var ct = new byte[28 + payload.Length + 16];
        Buffer.BlockCopy(hdr, 0, ct, 0, 28);
        lock (_sendLock)
        {
            if (_sendMedia is null)
                throw new InvalidOperationException("Media key not established");
            _sendMedia.Encrypt(nonce,
                payload,
                ct.AsSpan(28, payload.Length),
                ct.AsSpan(28 + payload.Length, 16),
                hdr); // AAD = modified 28-byte header (with IsEncrypted flag)
        }
        return ct;
    }

    // Wire: [header with IsEncrypted flag set || ct || tag]
    // The receiver decrypts using the header as AAD + nonce seed.
    public byte[] DecryptMedia(ReadOnlySpan<byte> datagram)
    {
        if (datagram.Length < 20 || datagram[0] != (byte)'S' || datagram[1] != (byte)'S')
            throw new CryptographicException("Invalid media packet header");

        // Version byte 1 means a 20-byte header; any other version is treated as 28 bytes.
        int headerLen = datagram[2] == 1 ? 20 : 28;
        if ((datagram[3] & ValroVioConstants.FlagEncrypted) == 0)
        {
            // V3 sessions refuse plaintext media outright, so the IsEncrypted flag cannot be
            // stripped to bypass authentication.
            if (RequireEncryptedMedia)
                throw new CryptographicException("Unencrypted media datagram rejected in v3 session");
            // V2 passes plaintext datagrams through unchanged as a copy.
            return datagram.ToArray();
        }

        if (datagram.Length < headerLen + 16)
            throw new CryptographicException("Encrypted media packet too short");

        if (_recvMedia is null)
            throw new InvalidOperationException("Media key not established");

        var headerSlice = datagram.Slice(0, headerLen);
        // The receive direction byte mirrors the peer's EncryptMedia choice.
        byte dirByte = _role == "controlled" ? (byte)0x12 : (byte)0x11;
        Span<byte> nonce = stackalloc byte[12];
        WriteMediaNonce(nonce, dirByte, headerSlice);

        int ctLen = datagram.Length - headerLen - 16;
        var plainHeader = new byte[headerLen + ctLen];
        headerSlice.CopyTo(plainHeader);
        // The flag is cleared only in the returned copy. The AAD below still uses the received
        // header with the flag set.
        plainHeader[3] = (byte)(plainHeader[3] & ~ValroVioConstants.FlagEncrypted); // clear IsEncrypted so callers see normal v1/v2 framing

        lock (_recvLock)
        {
            if (_recvMedia is null)
                throw new InvalidOperationException("Media key not established");
            _recvMedia.Decrypt(nonce,
                datagram.Slice(headerLen, ctLen),
                datagram.Slice(headerLen + ctLen, 16),
                plainHeader.AsSpan(headerLen, ctLen),
                headerSlice);
        }
        return plainHeader;
    }

    // ---------------------------------------------------------------- Fast datagram (audio/SafeUDP) channel
    //
    // Wire format for encrypted fast datagram:
    //   [2:  0x53 0x43  'S' 'C' — magic identifying encrypted SafeUDP]
    //   [4:  sessionID BE — stamped BEFORE encryption so the receiver can
    //        switch to the correct CryptoSession via a cheap peek while
    //        the datagram is still encrypted]
    //   [8:  sender counter BE — stamped BEFORE encryption so the receiver
    //        can derive the nonce without decrypting first]
    //   [N:  AES-256-GCM ciphertext of the plaintext]
    //   [16: GCM auth tag]
    //
    // AAD = the 14-byte prefix (magic + sessionID + counter) — authenticated and bound to nonce.
    // Nonce: [dirByte || 'F' || 0x00 0x00 || 8-byte BE counter]

    /// <summary>
    /// Returns the SessionID embedded in an encrypted fast datagram, or null if the
    /// datagram is not in encrypted fast format. Used to select the correct
    /// CryptoSession (current vs previous) before decrypting.
    /// </summary>
    public static uint? PeekFastDatagramSessionID(ReadOnlySpan<byte> datagram)
    {
        // The minimum is a 14-byte prefix plus a 16-byte tag. Anything shorter, or without the 'S'
        // 'C' magic, is not treated as encrypted fast format.
        if (datagram.Length < 2 + 4 + 8 + 16 || datagram[0] != (byte)'S' || datagram[1] != (byte)'C')
            return null;
        // The ID is read before authentication, so it only chooses a session. It becomes
        // trustworthy only after decryption succeeds.
        return BinaryPrimitives.ReadUInt32BigEndian(datagram.Slice(2, 4));
    }

    // Nonce for fast datagram: [dirByte || 'F' || 0x00 0x00 || 8-byte BE counter]
    private static void WriteFastNonce(Span<byte> nonce, byte dirByte, ulong seq)
    {
        nonce[0] = dirByte;
        nonce[1] = (byte)'F';
        nonce[2] = 0; nonce[3] = 0;
        BinaryPrimitives.WriteUInt64BigEndian(nonce.Slice(4, 8), seq);
    }

    /// <summary>
    /// Encrypt a plaintext datagram for the fast UDP path.
    /// Wire layout: [2B magic 0x53 0x43] [4B sessionID] [8B counter] [ciphertext] [16B tag].
    /// AAD = the 14-byte prefix (magic + sessionID + counter) bound to the nonce.
    /// </summary>
    public byte[] EncryptFastDatagram(ReadOnlySpan<byte> plaintext)
    {
        lock (_sendLock)
        {
            // Fast datagrams reuse the media send key. Their separate direction bytes and 'F'
            // marker keep their nonces apart from media nonces.
            if (_sendMedia is null)
                throw new InvalidOperationException("Fast datagram key not established");

            // The counter is taken and incremented under the send lock, so concurrent senders
            // never share a counter.
            ulong counter = _sendFastCounter++;
            uint sessionID = SessionID;
            byte dirByte = _role == "controlled" ? (byte)0x21 : (byte)0x22;

            // Layout: [magic:2][sessionID:4][counter:8][ciphertext:N][tag:16]
            var output = new byte[14 + plaintext.Length + 16];
            output[0] = (byte)'S';
            output[1] = (byte)'C';
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(2, 4), sessionID);
            BinaryPrimitives.WriteUInt64BigEndian(output.AsSpan(6, 8), counter);

            Span<byte> nonce = stackalloc byte[12];
            WriteFastNonce(nonce, dirByte, counter);

            // The AAD covers the magic, session ID and counter. Altering any of them makes the tag
            // check fail at the receiver.
            var aad = output.AsSpan(0, 14);               // magic + sessionID + counter (authenticated + nonce-bound)
            var ctSpan = output.AsSpan(14, plaintext.Length);
            var tagSpan = output.AsSpan(14 + plaintext.Length, 16);

            _sendMedia.Encrypt(nonce, plaintext, ctSpan, tagSpan, aad);
            return output;
        }
    }

    /// <summary>
    /// Decrypts a datagram built by the peer's <see cref="EncryptFastDatagram"/> and returns the
    /// plaintext with its counter. Counters more than 64 below the highest accepted one, and
    /// counters already accepted, are refused as replays.
    /// </summary>
    public (byte[] plaintext, ulong seq) DecryptFastDatagram(ReadOnlySpan<byte> datagram)
    {
        lock (_recvLock)
        {
            if (_recvMedia is null)
                throw new InvalidOperationException("Fast datagram key not established");
            if (datagram.Length < 14 + 16 || datagram[0] != (byte)'S' || datagram[1] != (byte)'C')
                throw new CryptographicException("Invalid encrypted fast datagram");

            ulong counter = BinaryPrimitives.ReadUInt64BigEndian(datagram.Slice(6, 8));
            // Senders start at 1, so counter 0 is never valid. The window check runs before the
            // AEAD work, like the control channel's replay check.
            if (counter == 0)
                throw new CryptographicException("Invalid fast datagram counter 0");
            if (counter <= _recvFastHighest)
            {
                // Bit (age - 1) stands for counter highest - age; the highest itself is always taken.
                ulong age = _recvFastHighest - counter;
                if (age == 0 || age > 64 || (_recvFastBitmap & (1UL << (int)(age - 1))) != 0)
                    throw new CryptographicException($"Replayed or stale fast datagram counter {counter}");
            }

            // The receive direction byte is the peer's send direction.
            byte dirByte = _role == "controlled" ? (byte)0x22 : (byte)0x21;
            Span<byte> nonce = stackalloc byte[12];
            WriteFastNonce(nonce, dirByte, counter);

            int ctLen = datagram.Length - 14 - 16;
            var plaintext = new byte[ctLen];
            _recvMedia.Decrypt(nonce,
                datagram.Slice(14, ctLen),
                datagram.Slice(14 + ctLen, 16),
                plaintext,
                datagram.Slice(0, 14));

            // The window moves only after the tag verified. On a new highest, the old highest
            // (if any) becomes the bit at its age below the new one.
            if (counter > _recvFastHighest)
            {
                ulong shift = counter - _recvFastHighest;
                ulong moved = shift >= 64 ? 0 : _recvFastBitmap << (int)shift;
                if (_recvFastHighest != 0 && shift <= 64)
                    moved |= 1UL << (int)(shift - 1);
                _recvFastBitmap = moved;
                _recvFastHighest = counter;
            }
            else
            {
                _recvFastBitmap |= 1UL << (int)(_recvFastHighest - counter - 1);
            }
            return (plaintext, counter);
        }
    }

    private void DisposeCiphers()
    {
        _sendControl?.Dispose();
        _sendControl = null;
        _recvControl?.Dispose();
        _recvControl = null;
        _sendMedia?.Dispose();
        _sendMedia = null;
        _recvMedia?.Dispose();
        _recvMedia = null;
        // The P2P key is wiped, not just dropped, because it is a plain byte array.
        if (_p2pAuthKey is not null)
        {
            CryptographicOperations.ZeroMemory(_p2pAuthKey);
            _p2pAuthKey = null;
        }
    }

    public void Dispose()
    {
        lock (_sendLock)
        lock (_recvLock)
        {
            DisposeCiphers();
            // The private key is zeroed in place, so this instance can no longer agree keys after
            // disposal.
            CryptographicOperations.ZeroMemory(PrivateKey);
            IsEstablished = false;
        }
    }
}
