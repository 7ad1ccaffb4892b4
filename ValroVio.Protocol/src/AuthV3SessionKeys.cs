/*
 * Holds the seven byte arrays derived for one authenticated session: a key for each direction of
 * control and media traffic, a P2P auth key, and the bind and input keying values. The internal
 * constructor stores the caller's arrays by reference without copying them, and Dispose wipes
 * them.
 */
using System.Security.Cryptography;

namespace ValroVio.Protocol;

/// <summary>
/// 一方向一密钥会话材料（HKDF-SHA256 分层派生）。
/// 服务端与客户端均使用本类型描述同一会话上的派生结果。
/// </summary>
public sealed class AuthV3SessionKeys : IDisposable
{
    public byte[] AuthBind { get; }
    public byte[] SessionIkm { get; }

    /// <summary>H→C control 密钥。</summary>
    public byte[] KH2cControl { get; }

    /// <summary>C→H control 密钥。</summary>
    public byte[] KC2hControl { get; }

    /// <summary>H→C media 密钥。</summary>
    public byte[] KH2cMedia { get; }

    /// <summary>C→H media 密钥。</summary>
    public byte[] KC2hMedia { get; }

    /// <summary>
    /// P2P 数据通道认证密钥。
    /// </summary>
    public byte[] KP2pAuth { get; }

    internal AuthV3SessionKeys(
        byte[] authBind,
        byte[] sessionIkm,
        byte[] kH2cControl,
        byte[] kC2hControl,
        byte[] kH2cMedia,
        byte[] kC2hMedia,
        byte[] kP2pAuth)
    {
        AuthBind = authBind;
        SessionIkm = sessionIkm;
        KH2cControl = kH2cControl;
        KC2hControl = kC2hControl;
        KH2cMedia = kH2cMedia;
        KC2hMedia = kC2hMedia;
        KP2pAuth = kP2pAuth;
    }

    /// <summary>
    /// Zeroes each array in place, so any other holder of the same arrays sees the wiped contents
    /// too. Properties still return those arrays after Dispose, so reading one gives zeroed bytes
    /// rather than an exception.
    /// </summary>
    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(AuthBind);
        CryptographicOperations.ZeroMemory(SessionIkm);
        CryptographicOperations.ZeroMemory(KH2cControl);
        CryptographicOperations.ZeroMemory(KC2hControl);
        CryptographicOperations.ZeroMemory(KH2cMedia);
        CryptographicOperations.ZeroMemory(KC2hMedia);
        CryptographicOperations.ZeroMemory(KP2pAuth);
    }
}
