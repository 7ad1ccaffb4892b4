/*
 * Keeps the host's list of paired controller devices, each with a random identifier and a 32-byte
 * secret. The whole list is persisted as one JSON document protected by an ISecretDataProtector,
 * with DPAPI as the default, and fixed entropy. Pairing issues a grant that is saved before it is
 * returned. Later connections go through TryVerifyAndTouch, which checks a proof in constant time
 * and refreshes the last-used time. Every instance operation runs under one lock and rewrites the
 * file through a temporary copy, with strict ACLs in service mode. A static helper copies a
 * user-scope store into the service location once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValroVio.Protocol;

/// <summary>
/// 已配对的控制端设备元数据（供针对主机的「已信任设备」窗口与持久化层使用）。
/// </summary>
public sealed class TrustedDeviceInfo
{
    /// <summary>
    /// Explicit names fix the JSON property names whatever naming policy the serializer options
    /// carry.
    /// </summary>
    [JsonPropertyName("trustedDeviceID")]
    public string TrustedDeviceID { get; set; } = string.Empty;

    [JsonPropertyName("deviceName")]
    public string DeviceName { get; set; } = string.Empty;

    [JsonPropertyName("platform")]
    public string Platform { get; set; } = "unknown";

    /// <summary>
    /// These defaults only apply to instances built elsewhere; ToInfo always copies both timestamps
    /// from the stored record.
    /// </summary>
    [JsonPropertyName("pairedAtUtc")]
    public DateTimeOffset PairedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("lastUsedAtUtc")]
    public DateTimeOffset LastUsedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// 主机侧临时签发结果。<see cref="DeviceSecret"/> 必须安全擦除并在确认前可回滚。
/// </summary>
public sealed class TrustedDeviceGrant : IDisposable
{
    public string TrustedDeviceID { get; }
    /// <summary>
    /// This is the same array that was passed into the constructor, and Dispose zeroes it, so read
    /// or copy it first. The store keeps its own Base64 copy, which disposal does not touch.
    /// </summary>
    public byte[] DeviceSecret { get; }
    public TrustedDeviceInfo Info { get; }
    /// <summary>若本次签发替换了已有设备，保存此前记录以便控制端 ACK 失败时回滚。</summary>
    public bool ReplacedExisting { get; }
    /// <summary>
    /// Holds a clone of the record this grant overwrote, or null for a new device. RollbackGrant
    /// puts it back.
    /// </summary>
    internal HostTrustedDeviceStore.StoredDevice? ReplacedSnapshot { get; private set; }

    internal TrustedDeviceGrant(
        string trustedDeviceId,
        byte[] deviceSecret,
        TrustedDeviceInfo info,
        bool replacedExisting,
        HostTrustedDeviceStore.StoredDevice? replacedSnapshot = null)
    {
        TrustedDeviceID = trustedDeviceId;
        DeviceSecret = deviceSecret;
        Info = info;
        ReplacedExisting = replacedExisting;
        ReplacedSnapshot = replacedSnapshot;
    }

    /// <summary>
    /// Dispose also clears ReplacedSnapshot. RollbackGrant called after Dispose would therefore
    /// remove the replacing record instead of restoring the old one, which is why rollback has to
    /// come first.
    /// </summary>
    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(DeviceSecret);
        ReplacedSnapshot = null;
    }
}

/// <summary>
/// Host-side durable store for trusted devices.
/// Records are protected with the configured secret data protector.
/// </summary>
public sealed class HostTrustedDeviceStore
{
    /// <summary>
    /// Enforced by TryIssueGrant for new devices and by LoadUnsafe, which stops taking records once
    /// this many valid ones are loaded.
    /// </summary>
    public const int MaxTrustedDevices = 64;
    /// <summary>
    /// Returned through errorCode, paired with LimitReachedReason as errorReason, when
    /// TryIssueGrant refuses a new device at the cap.
    /// </summary>
    public const string LimitReachedErrorCode = "trustedDeviceLimitReached";
    public const string LimitReachedReason =
        "主机已信任设备已达上限（64 台），请在主机设置中撤销不再使用的设备后再试";
    public const string DpapiEntropyString = "valrovio-host-trusted-devices-v1";

    public static string GetUserStorePath()
        => Path.Combine(ValroVioPaths.LocalAppDataDir, "trusted-devices.dpapi");

    public static string GetServiceStorePath()
        => Path.Combine(WindowsServiceSecurity.GetServiceConfigDir(), "trusted-devices.dpapi");

    /// <summary>
    /// Service mode selects the service-config path, machine-scope protection and strict ACLs
    /// together. User mode uses the per-user local app data path with none of them. The constructor
    /// loads the file immediately.
    /// </summary>
    public static HostTrustedDeviceStore LoadOrCreate(bool serviceMode, ISecretDataProtector? protector = null)
    {
        string path = serviceMode ? GetServiceStorePath() : GetUserStorePath();
        return new HostTrustedDeviceStore(path, localMachine: serviceMode, applyStrictServiceAcl: serviceMode, protector);
    }

    /// <summary>
    /// Guards _devices and every file write. All public instance members take it, so saves never
    /// interleave with list edits.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<StoredDevice> _devices = new();
    private readonly string _filePath;
    /// <summary>
    /// Passed as the localMachine scope on each Protect in SaveUnsafe.
    /// </summary>
    private readonly bool _localMachine;
    private readonly bool _applyStrictServiceAcl;
    private readonly ISecretDataProtector _protector;

    public HostTrustedDeviceStore(
        string filePath,
        bool localMachine,
        bool applyStrictServiceAcl,
        ISecretDataProtector? protector = null)
    {
        _filePath = filePath;
        _localMachine = localMachine;
        _applyStrictServiceAcl = applyStrictServiceAcl;
        // Loading runs before the store is usable. IO and access errors propagate out of the
        // constructor; other load failures leave the store empty.
        _protector = protector ?? WindowsDpapiProtector.Instance;
        LoadUnsafe();
    }

    public int Count
    {
        get { lock (_lock) return _devices.Count; }
    }

    /// <summary>
    /// Returns copies sorted most recently used first, and secrets never leave through this path.
    /// </summary>
    public List<TrustedDeviceInfo> ListMetadata()
    {
        lock (_lock)
            return _devices
                .OrderByDescending(d => d.LastUsedAtUtc)
                .Select(ToInfo)
                .ToList();
    }

    /// <summary>
    /// Issues a pending grant and stores it. The caller must invoke
    /// <see cref="TrustedDeviceGrant.Dispose"/> after the auth result is sent; if sending
    /// the auth result fails, call <see cref="RollbackGrant"/> before disposal so the
    /// controller never holds an orphan secret.
    /// </summary>
    /// <param name="replacesTrustedDeviceId">
    /// 可选：若该设备当前仍在列表中，本次签发在原位置替换其记录，
    /// 不计入 <see cref="MaxTrustedDevices"/>。设备 ID 无效或不存在时按新增处理。
    /// </param>
    public bool TryIssueGrant(
        string deviceName,
        string platform,
        string? replacesTrustedDeviceId,
        out TrustedDeviceGrant? grant,
        out string? errorCode,
        out string? errorReason,
        DateTimeOffset? now = null)
    {
        grant = null;
        errorCode = null;
        errorReason = null;

        DateTimeOffset t = now ?? DateTimeOffset.UtcNow;
        // Blank names become "Remote Controller" and blank platforms "unknown". Both are trimmed,
        // then cut to 120 and 40 characters; a 130-character name, for example, keeps its first
        // 120.
        string name = string.IsNullOrWhiteSpace(deviceName) ? "Remote Controller" : deviceName.Trim();
        if (name.Length > 120)
            name = name[..120];
        string plat = string.IsNullOrWhiteSpace(platform) ? "unknown" : platform.Trim();
        if (plat.Length > 40)
            plat = plat[..40];

        lock (_lock)
        {
            int replaceIndex = -1;
            // The replace id counts only if it is well-formed and currently stored. Otherwise
            // replaceIndex stays -1 and the request is handled as a new device.
            if (AuthV3Crypto.IsValidTrustedDeviceId(replacesTrustedDeviceId))
            {
                replaceIndex = _devices.FindIndex(d =>
                    string.Equals(d.TrustedDeviceID, replacesTrustedDeviceId, StringComparison.Ordinal));
            }

            // A replacement is allowed even at the cap because the count does not grow. A new
            // device with 64 entries already stored is refused before the list is touched.
            if (replaceIndex < 0 && _devices.Count >= MaxTrustedDevices)
            {
                errorCode = LimitReachedErrorCode;
                errorReason = LimitReachedReason;
                return false;
            }

            // A fresh id is issued even when replacing: 16 random bytes as 32 lowercase hex
            // characters. Once this save succeeds, the replaced id no longer matches any record.
            string trustedId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            byte[] secret = RandomNumberGenerator.GetBytes(32);
            var stored = new StoredDevice
            {
                TrustedDeviceID = trustedId,
                DeviceName = name,
                Platform = plat,
                PairedAtUtc = t,
                LastUsedAtUtc = t,
                DeviceSecretBase64 = Convert.ToBase64String(secret),
            };

            bool replacing = replaceIndex >= 0;
            // The snapshot is taken before the overwrite, so both the save-failure path below and
            // a later RollbackGrant can restore the replaced record.
            StoredDevice? snapshot = replacing ? _devices[replaceIndex].Clone() : null;
            if (replacing)
                _devices[replaceIndex] = stored;
            else
                _devices.Add(stored);

            // Persisted before the grant is returned; if saving throws, the in-memory change is
            // undone and the error goes on to the caller.
            try
            {
                SaveUnsafe();
            }
            catch
            {
                // RemoveAt(Count - 1) removes the entry just appended. The held lock keeps
                // anything else from adding in between.
                if (replacing)
                    _devices[replaceIndex] = snapshot!;
                else
                    _devices.RemoveAt(_devices.Count - 1);
                throw;
            }

            var info = ToInfo(stored);
            // The grant owns the raw secret array; the stored record holds only its Base64 form.
            grant = new TrustedDeviceGrant(trustedId, secret, info, replacing, snapshot);
            return true;
        }
    }

    /// <summary>Removes a previously issued pending grant after failing to send the auth result.</summary>
    public bool RollbackGrant(TrustedDeviceGrant grant)
    {
        // The lookup uses the grant's new id, so after a replacement the snapshot goes back into
        // the same slot with its original id and secret. It returns false when that entry is
        // already gone, for example revoked in the meantime.
        if (grant is null || !AuthV3Crypto.IsValidTrustedDeviceId(grant.TrustedDeviceID))
            return false;
        lock (_lock)
        {
            int index = _devices.FindIndex(d =>
                string.Equals(d.TrustedDeviceID, grant.TrustedDeviceID, StringComparison.Ordinal));
            if (index < 0)
                return false;
            if (grant.ReplacedSnapshot is not null)
                _devices[index] = grant.ReplacedSnapshot.Clone();
            else
                _devices.RemoveAt(index);
            SaveUnsafe();
            return true;
        }
    }

    /// <summary>
    /// Verifies <paramref name="candidateProof"/> against a stored trusted device. On match,
    /// updates <c>lastUsedAtUtc</c> and returns a fresh copy of the device secret (caller must
    /// <see cref="CryptographicOperations.ZeroMemory"/>).
    /// </summary>
    public bool TryVerifyAndTouch(
        string trustedDeviceId,
        ReadOnlySpan<byte> transcriptHash32,
        ReadOnlySpan<byte> candidateProof,
        out byte[]? deviceSecretCopy,
        out TrustedDeviceInfo? matchedInfo,
        DateTimeOffset? now = null)
    {
        deviceSecretCopy = null;
        matchedInfo = null;
        // Malformed ids and wrong-length inputs are rejected before the lock is taken.
        if (!AuthV3Crypto.IsValidTrustedDeviceId(trustedDeviceId))
            return false;
        if (transcriptHash32.Length != 32)
            return false;
        if (candidateProof.Length != 32)
            return false;

        lock (_lock)
        {
            StoredDevice? dev = _devices.FirstOrDefault(d =>
                string.Equals(d.TrustedDeviceID, trustedDeviceId, StringComparison.Ordinal));
            if (dev is null)
                return false;

            byte[] secret;
            try
            {
                // A record whose secret is not valid Base64 or not 32 bytes simply fails
                // verification. Each rejecting path zeroes any decoded buffer.
                secret = Convert.FromBase64String(dev.DeviceSecretBase64);
            }
            catch
            {
                return false;
            }
            if (secret.Length != 32)
            {
                CryptographicOperations.ZeroMemory(secret);
                return false;
            }

            // The decoded secret is checked against the transcript hash and the candidate proof by
            // AuthV3Crypto, in constant time.
            if (!AuthV3Crypto.VerifyProofConstantTime(secret, transcriptHash32, candidateProof))
            {
                CryptographicOperations.ZeroMemory(secret);
                return false;
            }

            // The new last-used time is saved before returning. Ownership of the secret array then
            // passes to the caller, who must zero it.
            dev.LastUsedAtUtc = now ?? DateTimeOffset.UtcNow;
            SaveUnsafe();

            deviceSecretCopy = secret;
            matchedInfo = ToInfo(dev);
            return true;
        }
    }

    public bool Revoke(string trustedDeviceId)
    {
        if (!AuthV3Crypto.IsValidTrustedDeviceId(trustedDeviceId))
            return false;
        lock (_lock)
        {
            int idx = _devices.FindIndex(d =>
                string.Equals(d.TrustedDeviceID, trustedDeviceId, StringComparison.Ordinal));
            if (idx < 0)
                return false;
            _devices.RemoveAt(idx);
            SaveUnsafe();
            return true;
        }
    }

    /// <summary>
    /// Returns the ids that were removed. An empty store returns an empty list and writes nothing.
    /// </summary>
    public List<string> RevokeAll()
    {
        lock (_lock)
        {
            var ids = _devices.Select(d => d.TrustedDeviceID).ToList();
            if (ids.Count == 0)
                return ids;

            _devices.Clear();
            SaveUnsafe();
            return ids;
        }
    }

    /// <summary>
    /// Copies the user-scope store to the service store once when the service copy is missing.
    /// Does not delete the user store.
    /// </summary>
    public static bool TryMigrateUserToService(
        string userStorePath,
        string serviceStorePath,
        bool applyStrictServiceAcl = true,
        ISecretDataProtector? userProtector = null,
        ISecretDataProtector? machineProtector = null)
    {
        // Runs at most once: an existing service file blocks migration, and a missing user file
        // leaves nothing to copy.
        if (File.Exists(serviceStorePath) || !File.Exists(userStorePath))
            return false;

        byte[]? plain = null;
        try
        {
            ISecretDataProtector userP = userProtector ?? WindowsDpapiProtector.Instance;
            ISecretDataProtector machineP = machineProtector ?? WindowsDpapiProtector.Instance;
            byte[] cipher = File.ReadAllBytes(userStorePath);
            // The user-scope ciphertext is unprotected with the user protector, and the same
            // plaintext is protected again in machine scope below. The document is only checked
            // for null; its device entries are copied as they are, and LoadUnsafe filters them
            // when the service store loads.
            plain = userP.Unprotect(cipher, DpapiEntropyBytes);
            var doc = JsonSerializer.Deserialize<StoredDocument>(plain, JsonOpts);
            if (doc is null)
                return false;

            string? dir = Path.GetDirectoryName(serviceStorePath);
            if (!string.IsNullOrEmpty(dir))
            {
                if (applyStrictServiceAcl)
                    WindowsServiceSecurity.ApplyStrictDirectoryAcl(dir);
                else
                    Directory.CreateDirectory(dir);
            }

            byte[] machineCipher = machineP.Protect(plain, DpapiEntropyBytes, localMachine: true);
            string tmp = serviceStorePath + ".tmp";
            File.WriteAllBytes(tmp, machineCipher);
            // The ACL is set on the temporary file before it replaces the target, then set again
            // on the final file and verified. Any failure, including verification, makes this
            // method return false, and the plaintext is zeroed in every case.
            if (applyStrictServiceAcl)
                WindowsServiceSecurity.ApplyStrictFileAcl(tmp);
            File.Move(tmp, serviceStorePath, overwrite: true);
            if (applyStrictServiceAcl)
            {
                WindowsServiceSecurity.ApplyStrictFileAcl(serviceStorePath);
                WindowsServiceSecurity.VerifyPathStrictAcl(serviceStorePath);
            }
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (plain is not null)
                CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// The same text as DpapiEntropyString. Instance saves and the migration helper both use it, so
    /// a file written by either path unprotects through the other.
    /// </summary>
    private static readonly byte[] DpapiEntropyBytes =
        Encoding.UTF8.GetBytes("valrovio-host-trusted-devices-v1");

    /// <summary>
    /// Compact output, because the file is stored only as ciphertext.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
    };

    private sealed class StoredDocument
    {
        /// <summary>
        /// Written as 1 on every save; LoadUnsafe does not read it back.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public List<StoredDevice> Devices { get; set; } = new();
    }

    internal sealed class StoredDevice
    {
        public string TrustedDeviceID { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public string Platform { get; set; } = "unknown";
        public DateTimeOffset PairedAtUtc { get; set; }
        public DateTimeOffset LastUsedAtUtc { get; set; }
        public string DeviceSecretBase64 { get; set; } = string.Empty;

        /// <summary>
        /// Copied field by field, and all the fields are strings or value types, so later edits to
        /// the original do not reach the clone.
        /// </summary>
        public StoredDevice Clone() => new()
        {
            TrustedDeviceID = TrustedDeviceID,
            DeviceName = DeviceName,
            Platform = Platform,
            PairedAtUtc = PairedAtUtc,
            LastUsedAtUtc = LastUsedAtUtc,
            DeviceSecretBase64 = DeviceSecretBase64,
        };
    }

    private void LoadUnsafe()
    {
        // The list is cleared first, so a load never mixes old and new entries.
        _devices.Clear();
        if (!File.Exists(_filePath))
            return;

        byte[]? plain = null;
        try
        {
            byte[] cipher = File.ReadAllBytes(_filePath);
            plain = _protector.Unprotect(cipher, DpapiEntropyBytes);
            var doc = JsonSerializer.Deserialize<StoredDocument>(plain, JsonOpts);
            if (doc?.Devices is null)
                return;
            foreach (StoredDevice d in doc.Devices)
            {
                // Records with a malformed id or an empty secret are dropped silently and do not
                // count toward the cap.
                if (!AuthV3Crypto.IsValidTrustedDeviceId(d.TrustedDeviceID) ||
                    string.IsNullOrWhiteSpace(d.DeviceSecretBase64))
                {
                    continue;
                }
                if (_devices.Count >= MaxTrustedDevices)
                    break;
                _devices.Add(d);
            }
        }
        catch (Exception ex) when (ex is not IOException and not UnauthorizedAccessException)
        {
            // Decryption or JSON failures leave an empty store rather than a partial one. IO and
            // access errors are excluded by the filter and propagate to the caller.
            _devices.Clear();
        }
        finally
        {
            if (plain is not null)
                CryptographicOperations.ZeroMemory(plain);
        }
    }

    private void SaveUnsafe()
    {
        string? dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir))
        {
            if (_applyStrictServiceAcl)
                WindowsServiceSecurity.ApplyStrictDirectoryAcl(dir);
            else
                Directory.CreateDirectory(dir);
        }

        // Serializes the live list directly, so it must run under _lock, which every caller holds.
        var doc = new StoredDocument { SchemaVersion = 1, Devices = _devices };
        byte[] plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(doc, JsonOpts));
        try
        {
            // The plaintext buffer is zeroed in finally even if Protect or the write throws.
            // Exceptions are not caught here and reach the public caller.
            byte[] cipher = _protector.Protect(plain, DpapiEntropyBytes, localMachine: _localMachine);
            string tmp = _filePath + ".tmp";
            File.WriteAllBytes(tmp, cipher);
            if (_applyStrictServiceAcl)
                WindowsServiceSecurity.ApplyStrictFileAcl(tmp);
            File.Move(tmp, _filePath, overwrite: true);
            if (_applyStrictServiceAcl)
            {
                WindowsServiceSecurity.ApplyStrictFileAcl(_filePath);
                WindowsServiceSecurity.VerifyPathStrictAcl(_filePath);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// Copies everything except the secret.
    /// </summary>
    private static TrustedDeviceInfo ToInfo(StoredDevice d) => new()
    {
        TrustedDeviceID = d.TrustedDeviceID,
        DeviceName = d.DeviceName,
        Platform = d.Platform,
        PairedAtUtc = d.PairedAtUtc,
        LastUsedAtUtc = d.LastUsedAtUtc,
    };
}
