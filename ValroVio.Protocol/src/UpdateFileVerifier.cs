using System.Security.Cryptography;

namespace ValroVio.Protocol;

/// <summary>
/// Verifies the SHA-256 of a downloaded installer while holding it open.
/// </summary>
public static class UpdateFileVerifier
{
    /// <summary>
    /// Verifies SHA-256, then keeps one read handle open through handoff so
    /// the candidate file cannot be swapped between hash and installer launch.
    /// </summary>
    public static bool TryLockAndVerifySha256(
        string filePath,
        string expectedSha256Hex,
        out FileStream? lockedStream,
        out string error)
    {
        lockedStream = null;
        error = string.Empty;
        // Rejects a bad expected hash before opening the file.
        if (!WindowsUpdateManifest.IsValidSha256Hex(expectedSha256Hex.ToLowerInvariant()))
        {
            error = "目标 SHA-256 格式无效";
            return false;
        }
        FileStream? fs = null;
        try
        {
            // FileShare.Read lets others read but denies writers while this handle is open.
            fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs)).ToLowerInvariant();
            // Rewound so the caller that receives the stream reads from the start.
            fs.Position = 0;
            // Both sides are compared as lowercase ASCII, so uppercase expected hashes still
            // match.
            if (!CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(hash),
                    System.Text.Encoding.ASCII.GetBytes(expectedSha256Hex.ToLowerInvariant())))
            {
                fs.Dispose();
                error = "安装包 SHA-256 校验不匹配";
                return false;
            }
            // Ownership moves to the caller, who must dispose it; every failure path disposes it
            // here.
            lockedStream = fs;
            return true;
        }
        catch (Exception ex)
        {
            fs?.Dispose();
            error = "无法锁定或校验安装包: " + ex.Message;
            return false;
        }
    }
}
