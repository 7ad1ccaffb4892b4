/*
 * Keeps a client-side record of which host identity keys it has trusted, as JSON encrypted through
 * ISecretDataProtector, and uses it to decide whether a host's auth challenge may proceed.
 * VerifyAuthChallenge loads the file, works out the expected host binding (pin key), checks the
 * P-256 challenge signature for version 3 and compares the presented key with any stored pin; it
 * writes nothing. After the session succeeds, the caller passes the result's values to
 * CommitSuccessfulV3Session, which persists the pin, the LAN-address-to-device mapping and any
 * granted credential. Every public method reads the whole file, edits it in memory and rewrites it
 * while holding one lock. A file that exists but cannot be read or validated blocks every decision
 * rather than being treated as empty.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValroVio.Protocol;

/// <summary>当前可信配对记录投影；指纹为唯一真相，<see cref="PinKey"/> 仅作检索引用。</summary>
public sealed record PinnedHostInfo(string PinKey, byte[] HostIdentityKey65, string FingerprintFormatted, DateTimeOffset PinnedAtUtc);

/// <summary>已成功建链后使用的 TrustedDevice 凭据（带明文密钥，需 Dispose/清零）。</summary>
public sealed class ClientTrustedCredential : IDisposable
{
    public string PinKey { get; }
    public string HostFingerprint { get; }
    public string TrustedDeviceID { get; }
    /// <summary>
    /// The constructor keeps the array it is given, not a copy, so Dispose zeroes that same buffer
    /// and any later read sees zeros.
    /// </summary>
    public byte[] DeviceSecret { get; }

    /// <summary>
    /// Internal, so outside code cannot build one; in this file only TryDecodeCredential does, and
    /// the new object owns the freshly decoded secret array.
    /// </summary>
    internal ClientTrustedCredential(string pinKey, string hostFingerprint, string trustedDeviceId, byte[] deviceSecret)
    {
        PinKey = pinKey;
        HostFingerprint = hostFingerprint;
        TrustedDeviceID = trustedDeviceId;
        DeviceSecret = deviceSecret;
    }

    /// <summary>
    /// Zeroes the secret in place; calling it again just zeroes it again.
    /// </summary>
    public void Dispose() => CryptographicOperations.ZeroMemory(DeviceSecret);
}

/// <summary>单次挑战校验的结论；具体 send/close 由调用方处理。</summary>
public sealed class ClientChallengeVerificationResult : IDisposable
{
    /// <summary>
    /// The only member every result sets; which of the others are filled depends on the decision,
    /// e.g. an abort for storage, version or signature reasons carries just an ErrorMessage.
    /// </summary>
    public ClientChallengeDecisionKind Decision { get; init; }
    /// <summary>中止或存储错误时的人类可读原因（signature/target/storage 失败）。</summary>
    public string? ErrorMessage { get; init; }
    /// <summary>此次连接在本次成功验证后应落盘的信任索引键（主要用于日志与调用方对接）。</summary>
    public string? PinKey { get; init; }
    /// <summary>承载信任绑定的设备码（来自可选绑定的 ChallengeHostDeviceID）。</summary>
    public string? NormalizedHostDeviceId { get; init; }
    /// <summary>
    /// A fresh copy of the presented key; set on ProceedV3Tofu, ProceedV3Pinned and
    /// AbortIdentityChanged, so the caller can hand it to CommitSuccessfulV3Session.
    /// </summary>
    public byte[]? PresentedIdentityKey65 { get; init; }
    public string? PresentedFingerprint { get; init; }
    /// <summary>
    /// The fingerprint already stored for this pin key; set on AbortIdentityChanged and
    /// ProceedV3Pinned, null on TOFU.
    /// </summary>
    public string? PreviousFingerprint { get; init; }

    /// <summary>ProceedV3Pinned 时已载入的可选 TrustedDevice 材料；调用方成功在线后须释放副本。</summary>
    public ClientTrustedCredential? SavedCredential { get; init; }

    /// <summary>
    /// Only the saved credential holds secret bytes; results without one do nothing here.
    /// </summary>
    public void Dispose() => SavedCredential?.Dispose();
}

/// <summary>客户端本地 TOFU/Trust 持久化（DPAPI 加密的 JSON）。</summary>
public sealed class ClientTrustStore
{
    /// <summary>
    /// These messages are what ErrorMessage carries for the matching abort decisions.
    /// </summary>
    public const string StorageIntegrityErrorMessage = "本地信任存储读取或校验失败，已阻止连接";
    public const string TargetMismatchErrorMessage = "主机返回的设备码与连接目标不一致，已拒绝连接";
    public const string InvalidSignatureErrorMessage = "主机身份签名无效，已拒绝连接";
    public const string IdentityChangedErrorMessage = "主机身份已变化，可能有人冒充";
    public const string AntiDowngradeErrorMessage = "主机已绑定安全身份，但本次握手尝试降级为旧版协议，已拒绝连接";

    public const string DpapiEntropyString = "valrovio-client-trust-store-v1";

    /// <summary>
    /// Passed to both Protect and Unprotect; changing it makes existing files fail to decrypt,
    /// which the loader reports as a storage error.
    /// </summary>
    private static readonly byte[] DpapiEntropyBytes = Encoding.UTF8.GetBytes(DpapiEntropyString);

    /// <summary>
    /// Case-insensitive property matching when reading; written compactly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    private readonly string _filePath;
    private readonly ISecretDataProtector _protector;
    /// <summary>
    /// Held around each load-modify-save so calls on one instance do not interleave; it does not
    /// coordinate separate instances or processes using the same file.
    /// </summary>
    private readonly object _lock = new();

    public static string GetDefaultPath() =>
        Path.Combine(ValroVioPaths.LocalAppDataDir, "trusted-clients.dpapi");

    /// <summary>
    /// The whole document is serialized and rewritten on every save; loading rejects any
    /// SchemaVersion other than 1.
    /// </summary>
    private sealed class StoredTrustDocument
    {
        public int SchemaVersion { get; set; } = 1;
        /// <summary>键为 PinKey；值承载 HostIdentityKey 及其指纹。</summary>
        public Dictionary<string, StoredPin> PinnedHosts { get; set; } =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Maps a normalized LAN address key to a normalized device code; filled by
        /// CommitSuccessfulV3Session and used so a LAN target resolves to its device-code pin.
        /// </summary>
        public Dictionary<string, string> LanAddressMap { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>键 <c>fingerprintFormatted|pinKey</c>。</summary>
        public Dictionary<string, StoredCredential> TrustedCredentials { get; set; } =
            new(StringComparer.Ordinal);
    }

    /// <summary>
    /// The fingerprint is stored beside the key, but loading recomputes it from the key and rejects
    /// the entry on any difference.
    /// </summary>
    private sealed class StoredPin
    {
        public string HostIdentityKeyBase64 { get; set; } = string.Empty;
        public string FingerprintFormatted { get; set; } = string.Empty;
        public DateTimeOffset PinnedAtUtc { get; set; }
    }

    /// <summary>
    /// GrantedAtUtc is written on commit but not read back by this class.
    /// </summary>
    private sealed class StoredCredential
    {
        public string PinKey { get; set; } = string.Empty;
        public string HostFingerprint { get; set; } = string.Empty;
        public string TrustedDeviceID { get; set; } = string.Empty;
        public string DeviceSecretBase64 { get; set; } = string.Empty;
        public DateTimeOffset GrantedAtUtc { get; set; }
    }

    /// <summary>
    /// A null, empty or whitespace path selects the default location; a null protector selects the
    /// Windows DPAPI instance.
    /// </summary>
    public ClientTrustStore(string? filePath = null, ISecretDataProtector? protector = null)
    {
        _filePath = string.IsNullOrWhiteSpace(filePath) ? GetDefaultPath() : filePath;
        _protector = protector ?? WindowsDpapiProtector.Instance;
    }

    /// <summary>
    /// LAN address key 区分端口（127.0.0.1 / 127.0.0.1:9511 / 127.0.0.1:9512 是不同 key）。
    /// </summary>
    public static string NormalizeLanAddressKey(string host, int port = ValroVioConstants.DefaultControlPort)
    {
        // Example: host " Box.LAN " with port 9512 gives "box.lan:9512"; the same host on the
        // default control port gives just "box.lan". A null or blank host gives an empty key.
        string h = (host ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(h)) return string.Empty;
        // 默认端口 9500 只用主机名；其它端口拼进 key。
        return port == ValroVioConstants.DefaultControlPort ? h : $"{h}:{port}";
    }

    /// <summary>
    /// Distinguishes a missing pin (NotFound) from a file or entry that fails validation
    /// (StorageOrIntegrityError with a message).
    /// </summary>
    public (TrustStoreLookupStatus Status, PinnedHostInfo? Pin, string? Error) LookupPin(string pinKey)
    {
        lock (_lock)
        {
            if (!TryLoadDocumentFailClosed(out StoredTrustDocument? doc, out string? loadError))
                return (TrustStoreLookupStatus.StorageOrIntegrityError, null, loadError);

            if (!doc!.PinnedHosts.TryGetValue(pinKey, out StoredPin? sp))
                return (TrustStoreLookupStatus.NotFound, null, null);

            // The loader already checks every pin, so this mostly turns the entry into a
            // PinnedHostInfo with decoded key bytes.
            if (!TryDecodeAndValidatePin(pinKey, sp, out PinnedHostInfo? info))
                return (TrustStoreLookupStatus.StorageOrIntegrityError, null, StorageIntegrityErrorMessage);

            return (TrustStoreLookupStatus.Found, info, null);
        }
    }

    /// <summary>在此问询上下文中是否已保存本设备对应、且该指纹的 <see cref="ClientTrustedCredential"/>。供 UI 区分已配对与 TOFU 临时连接（不解码密钥字节）。</summary>
    public bool HasSavedTrustedCredentialForTarget(bool isRelay, string? dialedDeviceId, string? lanAddressKey)
    {
        lock (_lock)
        {
            // Here a storage failure reads the same as having no credential, since the answer only
            // feeds display.
            if (!TryLoadDocumentFailClosed(out StoredTrustDocument? doc, out string? loadErr))
                return false;

            // Resolves the key the same way as ResolveKnownPinKey: dialed device code for relay,
            // otherwise the mapped device code or "lan:<address>".
            string? pinKey = ResolveKnownPinKey(doc!, isRelay, dialedDeviceId, lanAddressKey);
            if (string.IsNullOrEmpty(pinKey)) return false;

            if (!doc!.PinnedHosts.TryGetValue(pinKey!, out StoredPin? pin))
            {
                // As in verification, a LAN host pinned as "lan:<address>" before the address was
                // mapped to a device code is found under that older key.
                string ln = (lanAddressKey ?? string.Empty).Trim().ToLowerInvariant();
                pinKey = "lan:" + ln;
                if (isRelay || string.IsNullOrEmpty(ln) || !doc.PinnedHosts.TryGetValue(pinKey, out pin)) return false;
            }
            // The credential key uses the stored pin's fingerprint, so a credential saved under a
            // different fingerprint for the same pin key does not count.
            string credKey = MakeCredentialKey(pin.FingerprintFormatted, pinKey!);
            return doc.TrustedCredentials.ContainsKey(credKey);
        }
    }

    /// <summary>选择用于 HELLO 的 PinKey（远程优先绑定主机设备码，否则用 published LAN key）。</summary>
    private static string? ResolveKnownPinKey(
        StoredTrustDocument doc, bool isRelay, string? dialedDeviceId, string? lanAddressKey)
    {
        // For relay only the dialed device code matters; the LAN address is ignored and a blank
        // code gives null.
        if (isRelay)
        {
            return NonEmpty(AuthV3Crypto.NormalizeDeviceId(dialedDeviceId));
        }

        string ln = (lanAddressKey ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(ln)) return null;
        // A LAN address learned earlier resolves to the device code it was mapped to on commit.
        if (doc.LanAddressMap.TryGetValue(ln, out string? dev) && !string.IsNullOrWhiteSpace(dev))
            return AuthV3Crypto.NormalizeDeviceId(dev);

        // Unmapped LAN address: fall back to the address-based pin key.
        return "lan:" + ln;
    }

    /// <summary>
    /// 读取并解析信任文档。三态契约：
    /// <list type="bullet">
    /// <item><description>文件不存在 → <c>doc=空文档, return true</c>（首次配对或用户主动 reset，下游按 UnknownHost 走 TOFU）。</description></item>
    /// <item><description>文件存在但读失败（解密失败 / I/O 异常 / 内容为空 / schema 错）→ <c>error=StorageIntegrityError, doc=null, return false</c>（fail-closed）。</description></item>
    /// <item><description>文件存在且成功解析 → <c>doc=已加载文档, return true</c>。</description></item>
    /// </list>
    /// 真正的 StorageIntegrityError 由 <paramref name="error"/> 区分。
    /// </summary>
    private bool TryLoadDocumentFailClosed(out StoredTrustDocument? doc, out string? error)
    {
        doc = null;
        error = null;
        // A missing file is the only case that yields an empty document.
        if (!File.Exists(_filePath))
        {
            // 首次配对 / 用户 reset 后的全新态：不视为损坏。
            doc = new StoredTrustDocument();
            return true;
        }

        byte[]? plain = null;
        try
        {
            byte[] blob = File.ReadAllBytes(_filePath);
            // An empty file is treated as corrupt, not as a fresh store.
            if (blob.Length == 0) { error = StorageIntegrityErrorMessage; return false; }
            // Decryption errors throw and are turned into the integrity error by the catch below.
            plain = _protector.Unprotect(blob, DpapiEntropyBytes);
            StoredTrustDocument? d = JsonSerializer.Deserialize<StoredTrustDocument>(plain, JsonOpts);
            // Also catches JSON that explicitly sets a collection to null, which would otherwise
            // pass deserialization.
            if (d is null || d.SchemaVersion != 1 || d.PinnedHosts is null || d.LanAddressMap is null || d.TrustedCredentials is null)
            { error = StorageIntegrityErrorMessage; return false; }
            // One malformed pin makes the whole file unusable, so every later decision aborts
            // until the trust is reset.
            foreach (KeyValuePair<string, StoredPin> kv in d.PinnedHosts)
            {
                if (!TryDecodeAndValidatePin(kv.Key, kv.Value, out _))
                { error = StorageIntegrityErrorMessage; return false; }
            }
            doc = d;
            return true;
        }
        catch
        {
            // Any exception (I/O, decryption, base64, JSON) is reported the same way; the details
            // are not surfaced.
            error = StorageIntegrityErrorMessage;
            return false;
        }
        finally
        {
            // The decrypted JSON is wiped whether loading succeeded or not.
            if (plain is not null) CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// Takes no lock itself; every caller in this class already holds _lock.
    /// </summary>
    private void SaveDocumentUnsafe(StoredTrustDocument doc)
    {
        string dir = Path.GetDirectoryName(_filePath)!;
        // GetDirectoryName yields an empty string for a bare file name, in which case no directory
        // is created.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        byte[] plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(doc, JsonOpts));
        try
        {
            byte[] cipher = _protector.Protect(plain, DpapiEntropyBytes, false);
            // Writing a temporary file and moving it over the target means a failed write leaves
            // the previous file in place rather than a truncated one.
            string tmp = _filePath + ".tmp";
            File.WriteAllBytes(tmp, cipher);
            File.Move(tmp, _filePath, overwrite: true);
        }
        finally
        {
            // Plaintext JSON is zeroed even when Protect or the file write throws.
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    private static bool TryDecodeAndValidatePin(string pinKey, StoredPin stored, out PinnedHostInfo? info)
    {
        info = null;
        // A missing or blank key string counts as invalid, never as an empty pin.
        if (stored is null || string.IsNullOrWhiteSpace(stored.HostIdentityKeyBase64)) return false;
        try
        {
            byte[] raw = Convert.FromBase64String(stored.HostIdentityKeyBase64);
            // A leading 0x04 is the uncompressed point marker for SEC1 public keys; compressed or
            // wrong-length keys are rejected.
            if (raw.Length != HostIdentityP256.PublicKeyLength || raw[0] != 4) return false;
            string expectFp = HostIdentityP256.FormatFingerprint(raw);
            // Ordinal comparison: the stored fingerprint must match FormatFingerprint's output
            // exactly.
            if (!string.Equals(expectFp, stored.FingerprintFormatted, StringComparison.Ordinal)) return false;
            info = new PinnedHostInfo(pinKey, raw, expectFp, stored.PinnedAtUtc);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Example: fingerprint "AB:CD" and pin key "lan:box" give "AB:CD|lan:box", so one pin key can
    /// hold credentials for several fingerprints.
    /// </summary>
    private static string MakeCredentialKey(string fingerprintFormatted, string pinKey) =>
        fingerprintFormatted + "|" + pinKey;

    /// <summary>
    /// 验签 + 信任决策：<list type="number">
    /// <item><b>V3</b>（<c>authVersion==3</c>）：目标一致性预检 → P-256 挑战验签 → TOFU/Pinned。</item>
    /// <item><b>V2 backcompat</b>（<c>authVersion</c> 为空或 2）：跳过验签与目标预检；反降级检查本机 pins 与 LAN map；
    ///       成则 <see cref="ClientChallengeDecisionKind.ProceedLegacyV2"/>。</item>
    /// <item>其它 <c>authVersion</c>：<see cref="ClientChallengeDecisionKind.AbortUnsupportedVersion"/>。</item>
    /// </list>
    /// </summary>
    public ClientChallengeVerificationResult VerifyAuthChallenge(
        bool isRelay,
        string? dialedDeviceId,
        string? lanAddressKey,
        int? challengeAuthVersion,
        ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> hostEphemeralPublicKey,
        string? challengeHostDeviceId,
        ReadOnlySpan<byte> hostIdentityKey,
        ReadOnlySpan<byte> identitySignature)
    {
        lock (_lock)
        {
            if (!TryLoadDocumentFailClosed(out StoredTrustDocument? doc, out string? loadErr))
            {
                return new ClientChallengeVerificationResult
                {
                    Decision = ClientChallengeDecisionKind.AbortStorageError,
                    ErrorMessage = loadErr ?? StorageIntegrityErrorMessage
                };
            }

            // The LAN key is trimmed and lowercased here so it matches keys stored in
            // LanAddressMap and "lan:" pins.
            string ln = (lanAddressKey ?? string.Empty).Trim().ToLowerInvariant();
            // Example: relay to dialed code "X" gives mapped = normalized "X"; LAN "box" mapped to
            // "Y" gives normalized "Y"; an unmapped LAN address gives null.
            string? mapped = isRelay
                ? NonEmpty(AuthV3Crypto.NormalizeDeviceId(dialedDeviceId))
                : (string.IsNullOrEmpty(ln) ? null :
                    doc!.LanAddressMap.TryGetValue(ln, out string? mv) ? NonEmpty(AuthV3Crypto.NormalizeDeviceId(mv)) : null);

            string? normalizedHostDeviceId = NonEmpty(AuthV3Crypto.NormalizeDeviceId(challengeHostDeviceId));

            if (challengeAuthVersion == 3)
            {
                // When the target is known, the host must announce that same device code; a
                // missing code in the challenge also counts as a mismatch.
                if (!string.IsNullOrEmpty(mapped) &&
                    !string.Equals(normalizedHostDeviceId, mapped, StringComparison.Ordinal))
                {
                    return new ClientChallengeVerificationResult
                    {
                        Decision = ClientChallengeDecisionKind.AbortTargetMismatch,
                        ErrorMessage = TargetMismatchErrorMessage
                    };
                }

                // Priority: mapped target, then the host's own announced code, then
                // "lan:<address>". Example: unmapped LAN "box" with host code "Z" binds to "Z".
                string expectedHostBinding = mapped ?? normalizedHostDeviceId ?? (!string.IsNullOrEmpty(ln) ? "lan:" + ln : string.Empty);
                if (string.IsNullOrEmpty(expectedHostBinding))
                {
                    return new ClientChallengeVerificationResult
                    {
                        Decision = ClientChallengeDecisionKind.AbortTargetMismatch,
                        ErrorMessage = TargetMismatchErrorMessage
                    };
                }

                // Wrong sizes are reported as an invalid signature before any verification, e.g. a
                // 31-byte nonce or a key not starting with 0x04.
                if (nonce.Length != 32 ||
                    hostEphemeralPublicKey.Length != 32 ||
                    hostIdentityKey.Length != HostIdentityP256.PublicKeyLength ||
                    hostIdentityKey[0] != 4 ||
                    identitySignature.Length != HostIdentityP256.SignatureLength)
                {
                    return new ClientChallengeVerificationResult
                    {
                        Decision = ClientChallengeDecisionKind.AbortInvalidSignature,
                        ErrorMessage = InvalidSignatureErrorMessage
                    };
                }

                // The raw, not normalized, device code from the challenge goes into verification,
                // so the signature binds it together with nonce and ephemeral key.
                if (!HostIdentityP256.VerifyChallenge(
                        hostIdentityKey,
                        nonce,
                        hostEphemeralPublicKey,
                        challengeHostDeviceId,
                        identitySignature))
                {
                    return new ClientChallengeVerificationResult
                    {
                        Decision = ClientChallengeDecisionKind.AbortInvalidSignature,
                        ErrorMessage = InvalidSignatureErrorMessage
                    };
                }

                // Copied out of the span because the result and the fingerprint outlive this call.
                byte[] presented = hostIdentityKey.ToArray();
                string fp = HostIdentityP256.FormatFingerprint(presented);

                // If nothing is pinned under the device code, a LAN pin made under "lan:<address>"
                // before the address was mapped is used, and the binding switches to that older
                // key.
                if (!doc!.PinnedHosts.TryGetValue(expectedHostBinding, out StoredPin? pinnedRaw)
                    && !isRelay
                    && !string.IsNullOrEmpty(ln)
                    && doc.PinnedHosts.TryGetValue("lan:" + ln, out StoredPin? legacyLanPin))
                {
                    pinnedRaw = legacyLanPin;
                    expectedHostBinding = "lan:" + ln;
                }

                // First contact: nothing is written here; the caller commits the pin only after
                // the session succeeds.
                if (pinnedRaw is null)
                {
                    return new ClientChallengeVerificationResult
                    {
                        Decision = ClientChallengeDecisionKind.ProceedV3Tofu,
                        PinKey = expectedHostBinding,
                        NormalizedHostDeviceId = normalizedHostDeviceId,
                        PresentedIdentityKey65 = presented,
                        PresentedFingerprint = fp
                    };
                }

                // A stored entry that fails validation aborts instead of being replaced by the new
                // key.
                if (!TryDecodeAndValidatePin(expectedHostBinding, pinnedRaw, out PinnedHostInfo? pinned))
                {
                    return new ClientChallengeVerificationResult
                    {
                        Decision = ClientChallengeDecisionKind.AbortStorageError,
                        ErrorMessage = StorageIntegrityErrorMessage
                    };
                }

                // Compared in constant time; any byte or length difference means the host key
                // changed and the connection aborts with both fingerprints.
                if (!CryptographicOperations.FixedTimeEquals(pinned!.HostIdentityKey65, presented))
                {
                    return new ClientChallengeVerificationResult
                    {
                        Decision = ClientChallengeDecisionKind.AbortIdentityChanged,
                        ErrorMessage = IdentityChangedErrorMessage,
                        PinKey = expectedHostBinding,
                        NormalizedHostDeviceId = normalizedHostDeviceId,
                        PresentedIdentityKey65 = presented,
                        PresentedFingerprint = fp,
                        PreviousFingerprint = pinned.FingerprintFormatted
                    };
                }

                // Pinned connections may proceed without a credential; it is looked up by the
                // presented fingerprint and the binding.
                ClientTrustedCredential? savedCredential = null;
                string credKeyForLoad = MakeCredentialKey(fp, expectedHostBinding);
                if (doc.TrustedCredentials.TryGetValue(credKeyForLoad, out StoredCredential? sc))
                {
                    // A credential that exists but cannot be decoded aborts the connection rather
                    // than being skipped.
                    if (!TryDecodeCredential(sc, out savedCredential))
                    {
                        return new ClientChallengeVerificationResult
                        {
                            Decision = ClientChallengeDecisionKind.AbortStorageError,
                            ErrorMessage = StorageIntegrityErrorMessage
                        };
                    }
                }

                return new ClientChallengeVerificationResult
                {
                    Decision = ClientChallengeDecisionKind.ProceedV3Pinned,
                    PinKey = expectedHostBinding,
                    NormalizedHostDeviceId = normalizedHostDeviceId,
                    PresentedIdentityKey65 = presented,
                    PresentedFingerprint = fp,
                    PreviousFingerprint = pinned.FingerprintFormatted,
                    SavedCredential = savedCredential
                };
            }

            // Version 2 or no version: no signature to check, so only local pins decide.
            if (challengeAuthVersion is null or 2)
            {
                // 反降级检查：本机是否对此目标握手方向持有任何 pins。
                // V2 路径下 challenge 未绑定，无法证明 host 身份是否在攻击者手中，故只能依靠本地持久标记 deny。
                string? expectedHostBinding = mapped ?? normalizedHostDeviceId ?? (!string.IsNullOrEmpty(ln) ? "lan:" + ln : null);
                bool havePin = false;
                if (!string.IsNullOrEmpty(expectedHostBinding) && doc!.PinnedHosts.ContainsKey(expectedHostBinding!)) havePin = true;
                // An older "lan:<address>" pin also blocks the downgrade on LAN.
                if (!havePin && !isRelay && !string.IsNullOrEmpty(ln) && doc!.PinnedHosts.ContainsKey("lan:" + ln))
                    havePin = true;

                if (havePin)
                {
                    // Any pin for this target means the host once proved a version 3 identity, so
                    // a legacy handshake is refused.
                    return new ClientChallengeVerificationResult
                    {
                        Decision = ClientChallengeDecisionKind.AbortAntiDowngrade,
                        ErrorMessage = AntiDowngradeErrorMessage,
                        PinKey = expectedHostBinding
                    };
                }

                return new ClientChallengeVerificationResult
                {
                    Decision = ClientChallengeDecisionKind.ProceedLegacyV2,
                    PinKey = expectedHostBinding,
                    NormalizedHostDeviceId = normalizedHostDeviceId
                };
            }

            // Any other value, such as 1 or 4, is rejected before any trust data is used.
            return new ClientChallengeVerificationResult
            {
                Decision = ClientChallengeDecisionKind.AbortUnsupportedVersion,
                ErrorMessage = $"不支持的握手协议版本 (authVersion={challengeAuthVersion})"
            };
        }
    }

    /// <summary>在鉴权成功且会话密钥已匹配后调用；写入 TOFU / 可选 TrustedDevice 到磁盘。</summary>
    public void CommitSuccessfulV3Session(
        string pinKey,
        string? lanAddressKey,
        string? normalizedHostDeviceId,
        ReadOnlySpan<byte> hostIdentityKey65,
        string? grantedTrustedDeviceId,
        ReadOnlySpan<byte> grantedDeviceSecret32,
        DateTimeOffset? now = null)
    {
        // Arguments are checked before taking the lock or touching the file.
        if (string.IsNullOrWhiteSpace(pinKey)) throw new ArgumentException("pinKey is required", nameof(pinKey));
        if (hostIdentityKey65.Length != HostIdentityP256.PublicKeyLength || hostIdentityKey65[0] != 4)
            throw new ArgumentException("Invalid 65-byte P-256 identity key", nameof(hostIdentityKey65));

        DateTimeOffset ts = now ?? DateTimeOffset.UtcNow;

        string fp = HostIdentityP256.FormatFingerprint(hostIdentityKey65);
        string b64 = Convert.ToBase64String(hostIdentityKey65);

        lock (_lock)
        {
            if (!TryLoadDocumentFailClosed(out StoredTrustDocument? doc, out string? loadErr))
                throw new CryptographicException(loadErr ?? StorageIntegrityErrorMessage);

            // An existing pin is never overwritten, even with a different key; replacing it
            // requires ResetTrustForReTrust first.
            if (!doc!.PinnedHosts.ContainsKey(pinKey))
            {
                doc.PinnedHosts[pinKey] = new StoredPin
                {
                    HostIdentityKeyBase64 = b64,
                    FingerprintFormatted = fp,
                    PinnedAtUtc = ts
                };
            }

            string ln = (lanAddressKey ?? string.Empty).Trim().ToLowerInvariant();
            string? normalizedDeviceId = NonEmpty(AuthV3Crypto.NormalizeDeviceId(normalizedHostDeviceId));
            // The address mapping is written only when both address and device code are present; a
            // newer code replaces the old one.
            if (!string.IsNullOrEmpty(ln) && !string.IsNullOrEmpty(normalizedDeviceId))
                doc.LanAddressMap[ln] = normalizedDeviceId;

            // An invalid id or a secret that is not 32 bytes is skipped without error; the pin is
            // still saved.
            if (AuthV3Crypto.IsValidTrustedDeviceId(grantedTrustedDeviceId) && grantedDeviceSecret32.Length == 32)
            {
                string credKey = MakeCredentialKey(fp, pinKey);
                doc.TrustedCredentials[credKey] = new StoredCredential
                {
                    PinKey = pinKey,
                    HostFingerprint = fp,
                    TrustedDeviceID = grantedTrustedDeviceId!,
                    DeviceSecretBase64 = Convert.ToBase64String(grantedDeviceSecret32),
                    GrantedAtUtc = ts
                };
            }

            // The file is rewritten even when nothing changed.
            SaveDocumentUnsafe(doc);
        }
    }

    public void ResetTrustForReTrust(string pinKey)
    {
        // A blank pin key is ignored rather than rejected.
        if (string.IsNullOrWhiteSpace(pinKey)) return;

        lock (_lock)
        {
            if (!TryLoadDocumentFailClosed(out StoredTrustDocument? doc, out string? loadErr))
                throw new CryptographicException(loadErr ?? StorageIntegrityErrorMessage);

            // Only the pin and its credentials go; LanAddressMap entries stay, so the address
            // still resolves to the same device code.
            doc!.PinnedHosts.Remove(pinKey);

            // Matches on the credential's stored PinKey, not its dictionary key, and copies the
            // keys to a list first so the dictionary is not modified while being enumerated.
            foreach (string credentialKey in doc.TrustedCredentials.Where(kv => string.Equals(kv.Value.PinKey, pinKey, StringComparison.Ordinal)).Select(kv => kv.Key).ToList())
                doc.TrustedCredentials.Remove(credentialKey);

            SaveDocumentUnsafe(doc);
        }
    }

    public void RemoveTrustedCredential(string pinKey)
    {
        if (string.IsNullOrWhiteSpace(pinKey)) return;

        lock (_lock)
        {
            // Unlike ResetTrustForReTrust, a load failure here returns silently instead of
            // throwing.
            if (!TryLoadDocumentFailClosed(out StoredTrustDocument? doc, out string? loadErr) || doc is null)
                return;

            List<string> credentialKeys = doc.TrustedCredentials.Where(kv => string.Equals(kv.Value.PinKey, pinKey, StringComparison.Ordinal)).Select(kv => kv.Key).ToList();
            // Nothing matched, so the file is left untouched.
            if (credentialKeys.Count == 0) return;

            foreach (string credentialKey in credentialKeys)
                doc.TrustedCredentials.Remove(credentialKey);

            SaveDocumentUnsafe(doc);
        }
    }

    private static bool TryDecodeCredential(StoredCredential sc, out ClientTrustedCredential? cred)
    {
        cred = null;
        if (sc is null || !AuthV3Crypto.IsValidTrustedDeviceId(sc.TrustedDeviceID) ||
            string.IsNullOrWhiteSpace(sc.DeviceSecretBase64))
            return false;
        try
        {
            byte[] sec = Convert.FromBase64String(sc.DeviceSecretBase64);
            // A decoded secret of the wrong length is wiped before being rejected.
            if (sec.Length != 32)
            {
                CryptographicOperations.ZeroMemory(sec);
                return false;
            }
            cred = new ClientTrustedCredential(sc.PinKey, sc.HostFingerprint, sc.TrustedDeviceID, sec);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Turns null, empty or whitespace into null so later ?? chains skip it.
    /// </summary>
    private static string? NonEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}
