/*
 * Parses and authenticates a signed Windows release manifest. TryParseAndVerify walks the JSON
 * with a Utf8JsonReader and accepts only a flat object of known string fields, each appearing
 * once. It then checks required fields, line breaks, hash format and signature length. Next it
 * rebuilds the canonical bytes with BuildCanonicalSigningPayload and checks the Ed25519 signature
 * against the supplied 32-byte key. Only after the signature holds does it run semantic checks
 * through WindowsUpdatePolicy and IsValidHttpsUrl. It returns a record holding the lower-cased
 * hash and trimmed signature, and every failure returns false with a null manifest and a
 * user-facing message.
 */
using System.Text.Json;

namespace ValroVio.Protocol;

/// <summary>
/// Signed JSON describing a Windows client release. The signature covers a canonical,
/// fixed-layout payload (see <see cref="BuildCanonicalSigningPayload"/>) so key order,
/// whitespace, and escaping of the JSON document cannot alter what is verified.
/// </summary>
public sealed record WindowsUpdateManifest(
    string Version,
    string Build,
    string Url,
    string PortableUrl,
    string Sha256,
    string MinimumSystemVersion,
    string Notes,
    string Signature)
{
    /// <summary>
    /// 1 MiB (1,048,576 bytes). Larger input is rejected before parsing, as is empty input.
    /// </summary>
    public const int MaxManifestBytes = 1 * 1024 * 1024;
    /// <summary>
    /// The header is part of the signed bytes, so changing it invalidates every existing signature.
    /// </summary>
    private const string CanonicalHeader = "ValroVio-Windows-Update-Manifest-v1";

    /// <summary>
    /// Byte-exact signing payload. Any change here changes every signature — do not
    /// reorder or reformat. Field order is fixed: version, build, url, portableUrl,
    /// sha256, minimumSystemVersion, notes(base64 of UTF-8 bytes). Every line ends with
    /// a single LF terminator.
    /// </summary>
    public static byte[] BuildCanonicalSigningPayload(
        string version,
        string build,
        string url,
        string portableUrl,
        string sha256Lower,
        string minimumSystemVersion,
        string notes)
    {
        // Notes are base64-encoded so that free text containing newlines or "key=" cannot add
        // lines or fake fields to the payload. A null note becomes empty and encodes as a bare
        // "notes=".
        var notesB64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(notes ?? string.Empty));
        // The other fields go in raw, so the layout stays unambiguous only because the parser
        // rejects CR, LF and NUL in them. For example, version "1.2" and build "120" give
        // "version=1.2\nbuild=120\n".
        var canonicalText = $"{CanonicalHeader}\n" +
                 $"version={version}\n" +
                 $"build={build}\n" +
                 $"url={url}\n" +
                 $"portableUrl={portableUrl}\n" +
                 $"sha256={sha256Lower}\n" +
                 $"minimumSystemVersion={minimumSystemVersion}\n" +
                 $"notes={notesB64}\n";
        return System.Text.Encoding.UTF8.GetBytes(canonicalText);
    }

    /// <summary>
    /// The record stores the lower-cased hash and empty strings for absent optional fields, so this
    /// rebuilds exactly the bytes that were verified.
    /// </summary>
    public byte[] BuildCanonicalSigningPayload() =>
        BuildCanonicalSigningPayload(Version, Build, Url, PortableUrl, Sha256, MinimumSystemVersion, Notes);

    /// <summary>
    /// Parses strictly-typed JSON (duplicate/unknown fields rejected), enforces caller
    /// expectations, and verifies the Ed25519 signature against <paramref name="publicKey"/>
    /// over the canonical payload. Returns false with <paramref name="error"/> on any failure.
    /// </summary>
    public static bool TryParseAndVerify(
        ReadOnlySpan<byte> jsonUtf8,
        ReadOnlySpan<byte> publicKey,
        out WindowsUpdateManifest? manifest,
        out string error)
    {
        // Both outputs are set first, so every early return leaves manifest null.
        manifest = null;
        error = string.Empty;
        if (jsonUtf8.IsEmpty || jsonUtf8.Length > MaxManifestBytes)
        {
            error = "更新清单大小异常";
            return false;
        }
        // Ed25519 public keys are 32 bytes. Any other length is refused before the JSON is read.
        if (publicKey.Length != 32)
        {
            error = "内置更新公钥无效";
            return false;
        }

        string? version = null, build = null, url = null, canonicalPortableUrl = null;
        string? sha256 = null, minimumSystemVersion = null, notes = null, signature = null;
        try
        {
            // Comments and trailing commas are refused. A nested object or array under a known
            // field fails in ReadString, which accepts only strings or null.
            var reader = new Utf8JsonReader(jsonUtf8, new JsonReaderOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 8
            });
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                error = "更新清单 JSON 格式无效";
                return false;
            }
            // Ordinal comparison catches repeated names. A differently cased name such as
            // "Version" is not a duplicate, but it then fails as an unknown field.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject) break;
                if (reader.TokenType != JsonTokenType.PropertyName)
                {
                    error = "更新清单 JSON 结构无效";
                    return false;
                }
                var propName = reader.GetString() ?? string.Empty;
                if (!seen.Add(propName))
                {
                    error = "更新清单包含重复字段: " + propName;
                    return false;
                }
                // Moves to the value token. A false result means the input ended right after a
                // property name.
                if (!reader.Read())
                {
                    error = "更新清单 JSON 截断";
                    return false;
                }
                switch (propName)
                {
                    case "version":
                        version = ReadString(ref reader, allowNull: false, propName);
                        break;
                    case "build":
                        build = ReadString(ref reader, allowNull: false, propName);
                        break;
                    case "url":
                        url = ReadString(ref reader, allowNull: false, propName);
                        break;
                    case "portableUrl":
                        // portableUrl and notes accept JSON null, which ReadString maps to an
                        // empty string. For the other fields a null throws FormatException, which
                        // the catch below handles.
                        canonicalPortableUrl = ReadString(ref reader, allowNull: true, propName);
                        break;
                    case "sha256":
                        sha256 = ReadString(ref reader, allowNull: false, propName);
                        break;
                    case "minimumSystemVersion":
                        minimumSystemVersion = ReadString(ref reader, allowNull: false, propName);
                        break;
                    case "notes":
                        notes = ReadString(ref reader, allowNull: true, propName);
                        break;
                    case "signature":
                        signature = ReadString(ref reader, allowNull: false, propName);
                        break;
                    // Any name outside the eight known fields aborts the parse.
                    default:
                        error = "更新清单包含未授权字段: " + propName;
                        return false;
                }
            }
            // Once the closing brace has been read, any further token counts as extra data.
            if (reader.Read()) // trailing tokens must be nothing
            {
                error = "更新清单包含尾随无效数据";
                return false;
            }
        }
        catch (Exception)
        {
            // Malformed JSON from the reader and FormatException from ReadString both end up here
            // with one generic message.
            error = "更新清单解析失败";
            return false;
        }

        // An empty string counts as missing. portableUrl and notes are the only optional fields.
        if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(build) || string.IsNullOrEmpty(url)
            || string.IsNullOrEmpty(sha256) || string.IsNullOrEmpty(minimumSystemVersion) || string.IsNullOrEmpty(signature))
        {
            error = "更新清单缺少必填字段";
            return false;
        }
        canonicalPortableUrl ??= string.Empty;
        notes ??= string.Empty;
        // Notes are left out because they are base64-encoded in the payload. The signature is not
        // part of the payload.
        if (ContainsLineBreak(version) || ContainsLineBreak(build) || ContainsLineBreak(url)
            || ContainsLineBreak(canonicalPortableUrl) || ContainsLineBreak(sha256) || ContainsLineBreak(minimumSystemVersion))
        {
            error = "更新清单字段包含非法控制字符";
            return false;
        }

        // The hash is lower-cased before validation and signing, so an upper-case hex value in the
        // JSON verifies against the lower-case payload.
        var shaLower = sha256.ToLowerInvariant();
        if (!IsValidSha256Hex(shaLower))
        {
            error = "更新清单 SHA-256 格式无效";
            return false;
        }

        byte[] signatureBytes;
        // Whitespace around the Base64 text is trimmed, and a raw Ed25519 signature must decode to
        // exactly 64 bytes.
        try { signatureBytes = Convert.FromBase64String(signature.Trim()); }
        catch { error = "更新清单签名 Base64 格式无效"; return false; }
        if (signatureBytes.Length != 64)
        {
            error = "更新清单签名长度无效";
            return false;
        }

        // Absent, null and "" optional fields all become empty here, so they produce identical
        // signed bytes.
        var payload = BuildCanonicalSigningPayload(
            version, build, url, canonicalPortableUrl, shaLower, minimumSystemVersion, notes);
        if (!Ed25519.Verify(publicKey, payload, signatureBytes))
        {
            error = "更新清单 Ed25519 签名验证失败";
            return false;
        }

        // Defense-in-depth semantic validation after the signature is proven, so malformed
        // fields cannot be smuggled in under a valid signature.
        if (!WindowsUpdatePolicy.BuildNumber(build).HasValue)
        {
            error = "更新清单 build 号无效";
            return false;
        }
        // The download URL must be absolute HTTPS with a host and no user info. The portable URL
        // is checked only when present.
        if (!IsValidHttpsUrl(url))
        {
            error = "更新包下载链接必须为有效 HTTPS 地址";
            return false;
        }
        if (!string.IsNullOrEmpty(canonicalPortableUrl) && !IsValidHttpsUrl(canonicalPortableUrl))
        {
            error = "绿色版下载链接必须为有效 HTTPS 地址";
            return false;
        }
        // Accepts one to four dot-separated digit groups. For example, "10.0.19041" parses to
        // [10,0,19041,0].
        if (WindowsUpdatePolicy.ParseSystemVersion(minimumSystemVersion) is null)
        {
            error = "更新清单最低系统版本格式无效";
            return false;
        }

        // The stored signature is the trimmed text, and the stored hash is the lower-cased form
        // that was signed.
        manifest = new WindowsUpdateManifest(
            version, build, url, canonicalPortableUrl, shaLower, minimumSystemVersion,
            notes, signature.Trim());
        return true;
    }

    public static bool IsValidHttpsUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        return uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(uri.Host)
            && string.IsNullOrEmpty(uri.UserInfo);
    }

    /// <summary>
    /// 64 characters equal 32 bytes of SHA-256 in hex. Only lower-case digits pass, so callers
    /// lower-case first, and "ABCD…" fails.
    /// </summary>
    public static bool IsValidSha256Hex(string hex)
    {
        if (hex.Length != 64) return false;
        foreach (var ch in hex)
        {
            var isLowerHex = (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f');
            if (!isLowerHex) return false;
        }
        return true;
    }

    /// <summary>
    /// NUL is checked alongside CR and LF, and any of them makes the field invalid.
    /// </summary>
    private static bool ContainsLineBreak(string value)
        => value.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0;

    /// <summary>
    /// JSON null is accepted only when allowNull is true and becomes an empty string. Any other
    /// non-string token throws FormatException, naming the field.
    /// </summary>
    private static string ReadString(ref Utf8JsonReader reader, bool allowNull, string propName)
    {
        if (reader.TokenType == JsonTokenType.Null && allowNull) return string.Empty;
        if (reader.TokenType != JsonTokenType.String)
            throw new FormatException($"Field {propName} must be a string");
        return reader.GetString() ?? string.Empty;
    }
}
