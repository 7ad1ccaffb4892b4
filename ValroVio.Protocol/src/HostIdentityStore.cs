/*
 * Persists the host's P-256 identity as a PKCS#8 private key, encrypted by an ISecretDataProtector
 * (DPAPI by default) with a fixed entropy value, at either a per-user path or the service config
 * path. LoadOrCreate picks the path and protection scope, and LoadOrCreateAtPath returns the
 * stored key when it decrypts and validates, otherwise generating and saving a new one.
 * MigrateUserToService tries the existing service identity first, then re-encrypts the user-mode
 * file with machine scope, then falls back to a fresh key, and reports which branch ran. Plaintext
 * key bytes are zeroed after each read or write, and files are written to a temp file and then
 * moved over the target.
 */
using System.Security.Cryptography;
using System.Text;

namespace ValroVio.Protocol;

/// <summary>
/// Each result built in MigrateUserToService sets exactly one of the three flags; UiNotice is
/// non-null only when a user identity file existed but could not be migrated.
/// </summary>
public sealed record IdentityMigrationResult(
    bool PreservedExistingServiceIdentity,
    bool MigratedFromUserMode,
    bool GeneratedFreshIdentity,
    string? FingerprintFormatted,
    string? UiNotice);

public static class HostIdentityStore
{
    private const string IdentityFileName = "identity.key.dpapi";

    /// <summary>
    /// The same entropy is passed to every Protect and Unprotect call, so with DPAPI a blob written
    /// under a different entropy string fails to decrypt and is treated as unreadable.
    /// </summary>
    private static readonly byte[] DpapiEntropyBytes =
        Encoding.UTF8.GetBytes(DpapiEntropyString);

    public const string DpapiEntropyString = "valrovio-host-identity-v1";

    public const string MigrationFailedUiNotice =
        "已切换到服务模式，原主机身份无法迁移，已生成新身份；已连接过的设备需要重新信任并输入访问码";

    public static string GetUserIdentityPath()
        => Path.Combine(ValroVioPaths.LocalAppDataDir, IdentityFileName);

    public static string GetServiceIdentityPath()
        => Path.Combine(WindowsServiceSecurity.GetServiceConfigDir(), IdentityFileName);

    public static HostIdentityKeyPair LoadOrCreate(bool serviceMode, ISecretDataProtector? protector = null)
    {
        var path = serviceMode ? GetServiceIdentityPath() : GetUserIdentityPath();
        // Service mode protects with machine scope and enforces the strict ACL; user mode uses
        // user scope and leaves ACLs untouched.
        return LoadOrCreateAtPath(path, localMachine: serviceMode, applyStrictServiceAcl: serviceMode, protector);
    }

    public static HostIdentityKeyPair LoadOrCreateAtPath(
        string path,
        bool localMachine,
        bool applyStrictServiceAcl,
        ISecretDataProtector? protector = null)
    {
        var p = protector ?? WindowsDpapiProtector.Instance;

        // A file that exists but fails to decrypt or validate falls through and is overwritten
        // with a new identity; IOException and UnauthorizedAccessException from the read are not
        // caught and propagate instead.
        if (File.Exists(path))
        {
            if (TryLoadExisting(path, p, out var existing))
            {
                return existing!;
            }
        }

        // On a successful save the key's ownership passes to the returned pair; on failure it is
        // disposed here before rethrowing.
        var key = HostIdentityP256.GenerateKeyPair();
        try
        {
            SavePrivateKey(key, path, localMachine, applyStrictServiceAcl, p);
            return new HostIdentityKeyPair(key);
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    /// <summary>
    /// 服务启动时：优先复用服务身份；否则迁移用户身份；都失败再生成新身份。
    /// </summary>
    public static IdentityMigrationResult MigrateUserToService(
        string userIdentityPath,
        string serviceIdentityPath,
        bool applyStrictServiceAcl = true,
        ISecretDataProtector? userProtector = null,
        ISecretDataProtector? machineProtector = null)
    {
        var userP = userProtector ?? WindowsDpapiProtector.Instance;
        var machineP = machineProtector ?? WindowsDpapiProtector.Instance;

        // The existing service key is loaded only to prove it decrypts and to read its
        // fingerprint, then disposed; the ACL is reapplied and verified on every run.
        if (File.Exists(serviceIdentityPath)
            && TryLoadExisting(serviceIdentityPath, machineP, out var existing)
            && existing != null)
        {
            using (existing)
            {
                if (applyStrictServiceAcl)
                {
                    WindowsServiceSecurity.ApplyStrictFileAcl(serviceIdentityPath);
                    WindowsServiceSecurity.VerifyPathStrictAcl(serviceIdentityPath);
                }

                return new IdentityMigrationResult(true, false, false, existing.FingerprintFormatted, null);
            }
        }

        var hasUser = !string.IsNullOrWhiteSpace(userIdentityPath) && File.Exists(userIdentityPath);
        if (hasUser)
        {
            byte[]? plain = null;
            try
            {
                // The decrypted user bytes are written as they are rather than re-exported, after
                // ImportValidatedP256Pkcs8 confirms they hold a single P-256 key; the pair exists
                // only to compute the fingerprint.
                var protectedBlob = File.ReadAllBytes(userIdentityPath);
                plain = userP.Unprotect(protectedBlob, DpapiEntropyBytes);
                using var userKey = ImportValidatedP256Pkcs8(plain);
                using var pair = new HostIdentityKeyPair(userKey);
                WriteEncryptedPkcs8(plain, serviceIdentityPath, localMachine: true, applyStrictServiceAcl, machineP);
                return new IdentityMigrationResult(
                    PreservedExistingServiceIdentity: false,
                    MigratedFromUserMode: true,
                    GeneratedFreshIdentity: false,
                    FingerprintFormatted: pair.FingerprintFormatted,
                    UiNotice: null);
            }
            catch
            {
                // 用户态密钥损坏或 DPAPI 作用域不匹配：降级为重新生成。
            }
            finally
            {
                if (plain != null)
                {
                    CryptographicOperations.ZeroMemory(plain);
                }
            }
        }

        // The fresh key is used only to save it and compute the fingerprint; it is disposed
        // whether or not the save succeeds.
        var fresh = HostIdentityP256.GenerateKeyPair();
        try
        {
            SavePrivateKey(fresh, serviceIdentityPath, localMachine: true, applyStrictServiceAcl, machineP);
            using var pair = new HostIdentityKeyPair(fresh);
            return new IdentityMigrationResult(
                PreservedExistingServiceIdentity: false,
                MigratedFromUserMode: false,
                GeneratedFreshIdentity: true,
                FingerprintFormatted: pair.FingerprintFormatted,
                UiNotice: hasUser ? MigrationFailedUiNotice : null);
        }
        finally
        {
            fresh.Dispose();
        }
    }

    /// <summary>
    /// Returns false for decryption, parsing or validation failures, but lets IOException and
    /// UnauthorizedAccessException escape so a locked or inaccessible file is not silently replaced
    /// by the callers.
    /// </summary>
    private static bool TryLoadExisting(
        string path,
        ISecretDataProtector protector,
        out HostIdentityKeyPair? pair)
    {
        pair = null;
        byte[]? plain = null;
        try
        {
            var blob = File.ReadAllBytes(path);
            plain = protector.Unprotect(blob, DpapiEntropyBytes);
            var key = ImportValidatedP256Pkcs8(plain);
            try
            {
                pair = new HostIdentityKeyPair(key);
                return true;
            }
            catch
            {
                key.Dispose();
                return false;
            }
        }
        catch (Exception ex) when (ex is not IOException and not UnauthorizedAccessException)
        {
            return false;
        }
        finally
        {
            if (plain != null)
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }
    }

    /// <summary>
    /// Rejects input with trailing bytes after the PKCS#8 structure or a key size other than 256
    /// bits; the public-key export is called only as a check, and any exception it raises rejects
    /// the key.
    /// </summary>
    private static ECDsa ImportValidatedP256Pkcs8(ReadOnlySpan<byte> pkcs8Der)
    {
        var key = ECDsa.Create();
        try
        {
            key.ImportPkcs8PrivateKey(pkcs8Der, out var bytesRead);
            if (bytesRead != pkcs8Der.Length || key.KeySize != 256)
            {
                throw new CryptographicException("Invalid P-256 PKCS#8 private key");
            }

            HostIdentityP256.ExportUncompressedPublicKey(key);
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    private static void SavePrivateKey(
        ECDsa key,
        string path,
        bool localMachine,
        bool applyStrictServiceAcl,
        ISecretDataProtector protector)
    {
        // The exported plaintext is zeroed in the finally block even when encryption or the write
        // fails.
        byte[] plain = key.ExportPkcs8PrivateKey();
        try
        {
            WriteEncryptedPkcs8(plain, path, localMachine, applyStrictServiceAcl, protector);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    private static void WriteEncryptedPkcs8(
        ReadOnlySpan<byte> pkcs8Plain,
        string path,
        bool localMachine,
        bool applyStrictServiceAcl,
        ISecretDataProtector protector)
    {
        // In the strict branch Directory.CreateDirectory is not called here; preparing the
        // directory is left to ApplyStrictDirectoryAcl.
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            if (applyStrictServiceAcl)
            {
                WindowsServiceSecurity.ApplyStrictDirectoryAcl(dir);
            }
            else
            {
                Directory.CreateDirectory(dir);
            }
        }

        var blob = protector.Protect(pkcs8Plain, DpapiEntropyBytes, localMachine);
        // Writing to "<path>.tmp" and then moving with overwrite replaces the target in one step;
        // the strict ACL is set on the temp file before the move and then reapplied and verified
        // on the final path.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, blob);
        if (applyStrictServiceAcl)
        {
            WindowsServiceSecurity.ApplyStrictFileAcl(tmp);
        }

        File.Move(tmp, path, overwrite: true);

        if (applyStrictServiceAcl)
        {
            WindowsServiceSecurity.ApplyStrictFileAcl(path);
            WindowsServiceSecurity.VerifyPathStrictAcl(path);
        }
    }
}
