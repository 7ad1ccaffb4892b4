/*
 * Defines a storage contract for file transfers with four members. ResolveCurrentDownloadRoot
 * produces a resolution that the other three take as their target: running an action under a user
 * context, setting ownership and ACLs, and migrating legacy system-profile files.
 */
using System;

namespace ValroVio.Protocol;

public interface IFileTransferStoragePolicy
{
    TransferDirectoryResolution ResolveCurrentDownloadRoot();
    T ExecuteWithUserContext<T>(TransferDirectoryResolution target, Func<T> action);
    void EnsureUserOwnershipAndAcl(string path, TransferDirectoryResolution target);
    void TryMigrateLegacySystemProfileFiles(TransferDirectoryResolution target);
}
