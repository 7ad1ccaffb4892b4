using System.Security.Cryptography;
using System.Text.Json.Nodes;
using ValroVio.Protocol;

namespace ValroVio.Host;

/// <summary>
/// The host's half of an accepted v3 authResponse, run as one transaction: optionally issue a
/// trusted-device grant, derive the v3 session keys, commit the peer, then send the authResult
/// sealed under the new control key. If anything fails after the grant was stored, the grant is
/// rolled back, so the viewer never holds a secret the host forgot and the host never keeps a
/// device the viewer never learned about. The commit is undone when the send fails.
/// </summary>
internal static class AuthV3PairingTransaction
{
    public static async Task<AuthV3GrantEstablishResult> ExecuteAsync(
        CryptoSession crypto,
        byte[] sharedSecret,
        byte[] nonce,
        byte[] secret,
        byte[] transcriptHash,
        uint sid,
        JsonObject authResult,
        Func<bool> isDisposed,
        Action<string?> commit,
        Action rollback,
        Func<byte[], Task> sendRaw,
        HostTrustedDeviceStore? trustedDeviceStore,
        bool issueGrant,
        string deviceName,
        string platform,
        string? replacesTrustedDeviceId,
        Action<TrustedDeviceGrant>? onGrantCommitted)
    {
        if (isDisposed())
            return new AuthV3GrantEstablishResult(AuthV3GrantEstablishStatus.PeerDisposed);

        TrustedDeviceGrant? grant = null;
        bool committed = false;
        bool succeeded = false;
        try
        {
            if (issueGrant && trustedDeviceStore != null)
            {
                // The store checks its 64-device limit before saving anything, so a refusal here
                // leaves nothing to roll back.
                if (!trustedDeviceStore.TryIssueGrant(deviceName, platform, replacesTrustedDeviceId, out grant, out var errorCode, out var errorReason) || grant == null)
                    return new AuthV3GrantEstablishResult(AuthV3GrantEstablishStatus.GrantLimitReached, null, errorCode, errorReason);
                authResult["trustedDeviceGrant"] = new JsonObject
                {
                    ["trustedDeviceID"] = grant.TrustedDeviceID,
                    ["deviceSecret"] = Convert.ToBase64String(grant.DeviceSecret),
                };
            }

            try
            {
                crypto.EstablishV3FromSharedSecret(sharedSecret, nonce, secret, transcriptHash, sid);
            }
            catch (Exception ex)
            {
                return new AuthV3GrantEstablishResult(AuthV3GrantEstablishStatus.EstablishFailed, ex);
            }

            // Checked again after the key derivation: a peer torn down meanwhile gets no commit.
            if (isDisposed())
                return new AuthV3GrantEstablishResult(AuthV3GrantEstablishStatus.PeerDisposed);

            // Committed before the send so the peer is authenticated by the time the viewer can
            // react to the authResult (its P2P punches need the bound key at once).
            commit(grant?.TrustedDeviceID);
            committed = true;

            var plain = ValroVioConstants.BuildControlJson("authResult", authResult);
            byte[] wire;
            try
            {
                wire = crypto.EncryptControl(plain);
            }
            finally
            {
                // The plaintext may carry the device secret.
                CryptographicOperations.ZeroMemory(plain);
            }

            try
            {
                await sendRaw(wire).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return new AuthV3GrantEstablishResult(AuthV3GrantEstablishStatus.SendFailed, ex);
            }

            succeeded = true;
            if (grant != null)
            {
                try { onGrantCommitted?.Invoke(grant); }
                catch (Exception ex) { HostLog.Warn($"[AuthV3] onGrantCommitted handler failed: {ex.Message}"); }
            }
            return new AuthV3GrantEstablishResult(AuthV3GrantEstablishStatus.Succeeded);
        }
        finally
        {
            if (!succeeded)
            {
                if (committed)
                    rollback();
                if (grant != null && trustedDeviceStore != null && !trustedDeviceStore.RollbackGrant(grant))
                    HostLog.Warn($"[AuthV3] Rollback of trusted-device grant {grant.TrustedDeviceID[..8]} found nothing to undo");
            }
            grant?.Dispose();
            authResult.Remove("trustedDeviceGrant");
        }
    }
}
