using System.Security.Cryptography;
using ValroVio.Protocol;

namespace ValroVio.Tests.Protocol;

public class StoreTests
{
    [Fact]
    public void Host_identity_is_created_protected_reloaded_and_migrated_to_the_service_copy()
    {
        using var dir = new TempDir();
        var userP = new TestSecretProtector();
        var machineP = new TestSecretProtector();
        var userPath = dir.File("user/identity.key.dpapi");

        string fp;
        using (var created = HostIdentityStore.LoadOrCreateAtPath(userPath, localMachine: false, applyStrictServiceAcl: false, userP))
            fp = created.FingerprintFormatted;
        // User-mode protection must use the shared entropy string with localMachine false;
        // migration is checked for true below.
        Assert.Contains((HostIdentityStore.DpapiEntropyString, false), userP.ProtectCalls);
        // The file now exists, so this call has to unprotect and reuse the key rather than
        // generate one. An equal fingerprint shows the load happened.
        using (var again = HostIdentityStore.LoadOrCreateAtPath(userPath, false, false, userP))
            Assert.Equal(fp, again.FingerprintFormatted);

        var servicePath = dir.File("svc/identity.key.dpapi");
        // Migration reads with the user protector and writes with the machine protector. The
        // result reports the same identity, not a new one.
        var migrated = HostIdentityStore.MigrateUserToService(userPath, servicePath, applyStrictServiceAcl: false, userP, machineP);
        Assert.True(migrated.MigratedFromUserMode);
        Assert.Equal(fp, migrated.FingerprintFormatted);
        Assert.Contains((HostIdentityStore.DpapiEntropyString, true), machineP.ProtectCalls);
        // The service copy opens with the machine protector alone, so the migrated blob no longer
        // depends on the user protector.
        using (var svc = HostIdentityStore.LoadOrCreateAtPath(servicePath, true, false, machineP))
            Assert.Equal(fp, svc.FingerprintFormatted);

        // A service copy already exists, so migrating again keeps it instead of overwriting it.
        // The fingerprint stays the same.
        var second = HostIdentityStore.MigrateUserToService(userPath, servicePath, false, userP, machineP);
        Assert.True(second.PreservedExistingServiceIdentity);
        Assert.Equal(fp, second.FingerprintFormatted);
    }

    [Fact]
    public void Host_identity_that_cannot_be_unprotected_is_replaced_and_failed_migration_says_so()
    {
        using var dir = new TempDir();
        var path = dir.File("identity.key.dpapi");
        string fp;
        using (var a = HostIdentityStore.LoadOrCreateAtPath(path, false, false, new TestSecretProtector()))
            fp = a.FingerprintFormatted;
        // Another protector (another user / machine) cannot open the blob: a fresh identity replaces it.
        using (var b = HostIdentityStore.LoadOrCreateAtPath(path, false, false, new TestSecretProtector()))
            Assert.NotEqual(fp, b.FingerprintFormatted);

        // The user blob cannot be opened by this protector, so migration falls back to a fresh
        // identity. It reports this through the fixed UI notice instead of failing.
        var result = HostIdentityStore.MigrateUserToService(path, dir.File("svc/id"), false, new TestSecretProtector(), new TestSecretProtector());
        Assert.True(result.GeneratedFreshIdentity);
        Assert.Equal(HostIdentityStore.MigrationFailedUiNotice, result.UiNotice);
    }

    /// <summary>
    /// The proof binds a device secret to the transcript hash, so only the matching grant's secret
    /// verifies.
    /// </summary>
    private static byte[] Proof(TrustedDeviceGrant g, byte[] th) => AuthV3Crypto.ComputeProof(g.DeviceSecret, th);

    [Fact]
    public void Trusted_devices_are_granted_persisted_verified_and_revoked()
    {
        using var dir = new TempDir();
        var p = new TestSecretProtector();
        var path = dir.File("trusted-devices.dpapi");
        var store = new HostTrustedDeviceStore(path, false, false, p);
        var t0 = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

        // The padded name is stored trimmed, as the "Laptop" lookup below shows. A fixed clock
        // makes the timestamps exactly comparable.
        Assert.True(store.TryIssueGrant("  Laptop  ", "Windows", null, out var g1, out _, out _, t0));
        Assert.True(store.TryIssueGrant("Phone", "iOS", null, out var g2, out _, out _, t0));
        Assert.True(AuthV3Crypto.IsValidTrustedDeviceId(g1!.TrustedDeviceID));
        Assert.Equal(32, g1.DeviceSecret.Length);
        // The device name must not appear as plain UTF-8 on disk, because the file goes through
        // the protector.
        Assert.DoesNotContain("Laptop", System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(path)));

        // A second instance (host restart) reads the same devices back.
        var reloaded = new HostTrustedDeviceStore(path, false, false, p);
        Assert.Equal(2, reloaded.Count);
        Assert.Contains(reloaded.ListMetadata(), d => d.DeviceName == "Laptop" && d.Platform == "Windows");

        var th = RandomNumberGenerator.GetBytes(32);
        var later = t0.AddDays(3);
        // A successful verify returns the stored secret and sets LastUsedAtUtc to the given time,
        // here three days after the grant.
        Assert.True(reloaded.TryVerifyAndTouch(g1.TrustedDeviceID, th, Proof(g1, th), out var secret, out var info, later));
        Assert.Equal(g1.DeviceSecret, secret);
        Assert.Equal(later, info!.LastUsedAtUtc);
        // After the touch, the touched device is listed first.
        Assert.Equal(g1.TrustedDeviceID, reloaded.ListMetadata()[0].TrustedDeviceID);
        // A valid proof made with another device's secret is refused for this id.
        Assert.False(reloaded.TryVerifyAndTouch(g1.TrustedDeviceID, th, Proof(g2!, th), out _, out _));
        // Ids match exactly, so the upper-cased form of a valid id is refused.
        Assert.False(reloaded.TryVerifyAndTouch(g1.TrustedDeviceID.ToUpperInvariant(), th, Proof(g1, th), out _, out _));

        Assert.True(reloaded.Revoke(g1.TrustedDeviceID));
        // Revoke is true only when something was removed, so repeating it returns false.
        Assert.False(reloaded.Revoke(g1.TrustedDeviceID));
        Assert.False(reloaded.TryVerifyAndTouch(g1.TrustedDeviceID, th, Proof(g1, th), out _, out _));
        // A fresh instance proves the revocation was saved, not just applied in memory.
        Assert.Equal(1, new HostTrustedDeviceStore(path, false, false, p).Count);

        // RevokeAll returns the ids it removed. On an empty store it returns an empty list.
        Assert.Equal(new[] { g2!.TrustedDeviceID }, reloaded.RevokeAll());
        Assert.Equal(0, new HostTrustedDeviceStore(path, false, false, p).Count);
        Assert.Empty(reloaded.RevokeAll());
    }

    [Fact]
    public void Trusted_device_limit_allows_replacement_and_rollback_restores_the_replaced_device()
    {
        using var dir = new TempDir();
        var store = new HostTrustedDeviceStore(dir.File("td"), false, false, new TestSecretProtector());
        TrustedDeviceGrant? first = null;
        // Fill the store to exactly the limit so the next plain pairing is over it.
        for (var i = 0; i < HostTrustedDeviceStore.MaxTrustedDevices; i++)
        {
            Assert.True(store.TryIssueGrant($"d{i}", "Windows", null, out var g, out _, out _));
            first ??= g;
        }

        // Over the limit the grant is null and the code names the limit, instead of evicting a
        // device.
        Assert.False(store.TryIssueGrant("one more", "Windows", null, out var none, out var code, out _));
        Assert.Null(none);
        Assert.Equal(HostTrustedDeviceStore.LimitReachedErrorCode, code);

        // Re-pairing names the credential it replaces, which is allowed at the limit.
        Assert.True(store.TryIssueGrant("d0 again", "Windows", first!.TrustedDeviceID, out var repl, out _, out _));
        Assert.True(repl!.ReplacedExisting);
        // The count stays at the limit because the replacement takes the named device's slot.
        Assert.Equal(HostTrustedDeviceStore.MaxTrustedDevices, store.Count);
        var th = RandomNumberGenerator.GetBytes(32);
        // The replaced credential stops verifying as soon as the replacement is issued.
        Assert.False(store.TryVerifyAndTouch(first.TrustedDeviceID, th, Proof(first, th), out _, out _));

        // If the grant cannot be delivered, rollback puts the old credential back.
        Assert.True(store.RollbackGrant(repl));
        Assert.True(store.TryVerifyAndTouch(first.TrustedDeviceID, th, Proof(first, th), out _, out _));
        // Rollback also removes the replacement, so only one of the two credentials is ever valid.
        Assert.False(store.TryVerifyAndTouch(repl.TrustedDeviceID, th, Proof(repl, th), out _, out _));
    }

    [Fact]
    public void Trusted_device_pairing_whose_save_fails_leaves_the_store_as_it_was()
    {
        using var dir = new TempDir();
        var path = dir.File("td");
        var store = new HostTrustedDeviceStore(path, false, false, new TestSecretProtector());
        Assert.True(store.TryIssueGrant("Laptop", "Windows", null, out var first, out _, out _));

        // A directory where the save writes its temp file makes every save fail.
        Directory.CreateDirectory(path + ".tmp");
        // Save failures surface as exceptions, not as a false return. Both the replacing and the
        // adding path are covered.
        Assert.Throws<UnauthorizedAccessException>(() => store.TryIssueGrant("Laptop", "Windows", first!.TrustedDeviceID, out _, out _, out _));
        Assert.Throws<UnauthorizedAccessException>(() => store.TryIssueGrant("Phone", "iOS", null, out _, out _, out _));
        Directory.Delete(path + ".tmp");

        // One device and a working first credential: the failed replacement did not drop it, and
        // the failed addition did not keep the new device in memory.
        Assert.Equal(1, store.Count);
        var th = RandomNumberGenerator.GetBytes(32);
        Assert.True(store.TryVerifyAndTouch(first!.TrustedDeviceID, th, Proof(first, th), out _, out _));
    }

    [Fact]
    public void Trusted_device_store_migrates_to_the_service_copy_once()
    {
        using var dir = new TempDir();
        var userP = new TestSecretProtector();
        var machineP = new TestSecretProtector();
        var user = new HostTrustedDeviceStore(dir.File("u/td"), false, false, userP);
        Assert.True(user.TryIssueGrant("Laptop", "Windows", null, out _, out _, out _));

        // The first migration copies the grants, re-protected for the machine.
        Assert.True(HostTrustedDeviceStore.TryMigrateUserToService(dir.File("u/td"), dir.File("s/td"), false, userP, machineP));
        Assert.Equal(1, new HostTrustedDeviceStore(dir.File("s/td"), true, false, machineP).Count);
        // Once the service copy exists, migrating again returns false and leaves that copy alone.
        Assert.False(HostTrustedDeviceStore.TryMigrateUserToService(dir.File("u/td"), dir.File("s/td"), false, userP, machineP));
    }

    // ---- ClientTrustStore ----

    private sealed record Challenge(byte[] Nonce, byte[] Eph, byte[] Sig, byte[] Key);

    /// <summary>
    /// The signature covers the nonce, the ephemeral key and the device id, so changing any of them
    /// invalidates it.
    /// </summary>
    private static Challenge Sign(HostIdentityKeyPair id, string deviceId = "123-456-789")
    {
        var nonce = RandomNumberGenerator.GetBytes(32);
        var eph = RandomNumberGenerator.GetBytes(32);
        return new Challenge(nonce, eph, id.SignChallenge(nonce, eph, deviceId), id.PublicKey65);
    }

    /// <summary>
    /// The defaults dial the undashed id while the challenge carries the dashed one. The store has
    /// to treat them as the same device.
    /// </summary>
    private static ClientChallengeDecisionKind Verify(ClientTrustStore s, Challenge c, string dialed = "123456789",
        string challengeId = "123-456-789", int? version = 3, bool relay = true, string? lan = null)
    {
        using var r = s.VerifyAuthChallenge(relay, dialed, lan, version, c.Nonce, c.Eph, challengeId, c.Key, c.Sig);
        return r.Decision;
    }

    [Fact]
    public void Client_trust_store_TOFU_then_pinned_with_credential_then_mismatch_refused()
    {
        using var dir = new TempDir();
        var store = new ClientTrustStore(dir.File("trusted-clients.dpapi"), new TestSecretProtector());
        using var host = AuthTests.NewIdentity();
        var c1 = Sign(host);

        // With no pin stored this is first use. The pin key is the dashed id whatever form was
        // dialed.
        using (var tofu = store.VerifyAuthChallenge(true, "123456789", null, 3, c1.Nonce, c1.Eph, "123-456-789", c1.Key, c1.Sig))
        {
            Assert.Equal(ClientChallengeDecisionKind.ProceedV3Tofu, tofu.Decision);
            Assert.Equal("123-456-789", tofu.PinKey);
            var deviceId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            store.CommitSuccessfulV3Session(tofu.PinKey!, null, tofu.NormalizedHostDeviceId, tofu.PresentedIdentityKey65!,
                deviceId, RandomNumberGenerator.GetBytes(32));
        }
        Assert.Equal(TrustStoreLookupStatus.Found, store.LookupPin("123-456-789").Status);
        Assert.True(store.HasSavedTrustedCredentialForTarget(true, "123456789", null));

        // Dialed and challenge forms are swapped from the first call and still resolve to the same
        // pin.
        using (var pinned = store.VerifyAuthChallenge(true, "123-456-789", null, 3, c1.Nonce, c1.Eph, "123456789", c1.Key, c1.Sig))
        {
            Assert.Equal(ClientChallengeDecisionKind.ProceedV3Pinned, pinned.Decision);
            Assert.NotNull(pinned.SavedCredential);
            Assert.Equal(host.FingerprintFormatted, pinned.SavedCredential!.HostFingerprint);
        }

        // Another key for the same device id: identity changed, with both fingerprints reported.
        using var impostor = AuthTests.NewIdentity();
        var ci = Sign(impostor);
        // The same device id with a different key is refused. Both fingerprints are reported so
        // the change can be shown.
        using (var changed = store.VerifyAuthChallenge(true, "123456789", null, 3, ci.Nonce, ci.Eph, "123-456-789", ci.Key, ci.Sig))
        {
            Assert.Equal(ClientChallengeDecisionKind.AbortIdentityChanged, changed.Decision);
            Assert.Equal(host.FingerprintFormatted, changed.PreviousFingerprint);
            Assert.Equal(impostor.FingerprintFormatted, changed.PresentedFingerprint);
        }

        // A pinned host that offers the old protocol is a downgrade.
        Assert.Equal(ClientChallengeDecisionKind.AbortAntiDowngrade, Verify(store, c1, version: 2));
        Assert.Equal(ClientChallengeDecisionKind.AbortAntiDowngrade, Verify(store, c1, version: null));

        store.RemoveTrustedCredential("123-456-789");
        Assert.False(store.HasSavedTrustedCredentialForTarget(true, "123456789", null));
        // Only after the reset does the previously refused key proceed as first use.
        store.ResetTrustForReTrust("123-456-789");
        Assert.Equal(ClientChallengeDecisionKind.ProceedV3Tofu, Verify(store, ci));
    }

    [Fact]
    public void Client_trust_store_refuses_bad_signatures_wrong_targets_versions_and_damaged_storage()
    {
        using var dir = new TempDir();
        var path = dir.File("trusted-clients.dpapi");
        var store = new ClientTrustStore(path, new TestSecretProtector());
        using var host = AuthTests.NewIdentity();
        var c = Sign(host);

        // A challenge for a different device than the one dialed is refused.
        Assert.Equal(ClientChallengeDecisionKind.AbortTargetMismatch, Verify(store, c, challengeId: "987-654-321"));
        // A signature from another challenge, with a different nonce and ephemeral key, does not
        // verify.
        Assert.Equal(ClientChallengeDecisionKind.AbortInvalidSignature, Verify(store, c with { Sig = Sign(host).Sig }));
        Assert.Equal(ClientChallengeDecisionKind.AbortInvalidSignature, Verify(store, c with { Nonce = new byte[16] }));
        Assert.Equal(ClientChallengeDecisionKind.AbortUnsupportedVersion, Verify(store, c, version: 4));
        Assert.Equal(ClientChallengeDecisionKind.ProceedLegacyV2, Verify(store, c, version: 2));

        // LAN: the address maps to the device id after the first v3 session.
        using (var lanTofu = store.VerifyAuthChallenge(false, null, "host.lan", 3, c.Nonce, c.Eph, "123-456-789", c.Key, c.Sig))
        {
            Assert.Equal(ClientChallengeDecisionKind.ProceedV3Tofu, lanTofu.Decision);
            // Committing with a LAN address maps that address to the device id. No credential is
            // saved here.
            store.CommitSuccessfulV3Session(lanTofu.PinKey!, "host.lan", lanTofu.NormalizedHostDeviceId, c.Key, null, default);
        }
        // The LAN address matches case-insensitively, and the dialed id is not needed once the
        // mapping exists.
        Assert.Equal(ClientChallengeDecisionKind.ProceedV3Pinned, Verify(store, c, dialed: "", relay: false, lan: "HOST.LAN"));
        var other = Sign(host, "111-222-333");
        // The address is bound to the first device id, so a host presenting another id there is
        // refused.
        Assert.Equal(ClientChallengeDecisionKind.AbortTargetMismatch, Verify(store, other, relay: false, lan: "host.lan", challengeId: "111-222-333"));

        // Three bytes cannot be opened by the protector. The store must report a storage error
        // instead of treating the file as empty, which would allow first use.
        File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
        Assert.Equal(ClientChallengeDecisionKind.AbortStorageError, Verify(store, c));
        Assert.Equal(TrustStoreLookupStatus.StorageOrIntegrityError, store.LookupPin("123-456-789").Status);
        // A commit over the damaged file throws instead of replacing it.
        Assert.ThrowsAny<CryptographicException>(() =>
            store.CommitSuccessfulV3Session("123-456-789", null, null, c.Key, null, default));
    }

    [Fact]
    public void Lan_host_paired_before_it_had_a_device_code_still_counts_as_saved_once_mapped()
    {
        using var dir = new TempDir();
        var store = new ClientTrustStore(dir.File("trusted-clients.dpapi"), new TestSecretProtector());
        using var host = AuthTests.NewIdentity();
        var c = Sign(host);
        var deviceId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        // The pin is keyed by address alone, as for a host with no device code yet.
        store.CommitSuccessfulV3Session("lan:host.lan", null, null, c.Key, deviceId, RandomNumberGenerator.GetBytes(32));

        // Now the host sends its device code: verification finds the "lan:" pin and the commit maps the address.
        using (var r = store.VerifyAuthChallenge(false, null, "host.lan", 3, c.Nonce, c.Eph, "123-456-789", c.Key, c.Sig))
        {
            Assert.Equal(ClientChallengeDecisionKind.ProceedV3Pinned, r.Decision);
            Assert.NotNull(r.SavedCredential);
            // This commit maps the address to the device id, which is what makes the host count as
            // saved.
            store.CommitSuccessfulV3Session(r.PinKey!, "host.lan", r.NormalizedHostDeviceId, c.Key, null, default);
        }
        Assert.True(store.HasSavedTrustedCredentialForTarget(false, null, "host.lan"));
    }

    /// <summary>
    /// Host names are trimmed and lower-cased. Port 9500 is left out of the key, and any other port
    /// is appended.
    /// </summary>
    [Theory]
    [InlineData("192.168.1.20", 9500, "192.168.1.20")]
    [InlineData(" Host.LAN ", 9500, "host.lan")]
    [InlineData("host.lan", 9600, "host.lan:9600")]
    [InlineData("", 9600, "")]
    public void Lan_address_keys_drop_the_default_port(string host, int port, string expected)
        => Assert.Equal(expected, ClientTrustStore.NormalizeLanAddressKey(host, port));
}
