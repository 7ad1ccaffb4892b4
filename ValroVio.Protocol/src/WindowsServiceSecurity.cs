using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ValroVio.Protocol;

/// <summary>
/// Storage and IPC security for the host running as a Windows service: the service config lives
/// under %ProgramData%\ValroVio\service with a protected DACL granting only SYSTEM and
/// Administrators. ACLs exist only on Windows; the ACL and pipe calls throw
/// <see cref="PlatformNotSupportedException"/> elsewhere.
/// </summary>
public static class WindowsServiceSecurity
{
    private const string StatusPipeName = "ValroVioHostStatus";

    private const string NotWindowsMessage = "Windows ACLs are only available on Windows.";

    [SupportedOSPlatform("windows")]
    private static SecurityIdentifier[] StrictSids() =>
    [
        new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
        new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
    ];

    public static string GetServiceConfigDir() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValroVio", "service");

    public static string GetServiceLogPath() => Path.Combine(GetServiceConfigDir(), "host.log");

    public static string GetServiceRelayManifestCachePath()
        => Path.Combine(GetServiceConfigDir(), "relay-manifest-cache.json");

    /// <summary>
    /// Creates the directory if needed and replaces its DACL: inheritance cut, full control for
    /// SYSTEM and Administrators only, inherited by everything created inside.
    /// </summary>
    public static void ApplyStrictDirectoryAcl(string directoryPath)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(NotWindowsMessage);
        var dirInfo = Directory.CreateDirectory(directoryPath);
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in StrictSids())
        {
            security.AddAccessRule(new FileSystemAccessRule(
                sid,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }
        dirInfo.SetAccessControl(security);
    }

    /// <summary>Replaces the file's DACL with full control for SYSTEM and Administrators only.</summary>
    public static void ApplyStrictFileAcl(string filePath)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(NotWindowsMessage);
        var security = new FileSecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in StrictSids())
        {
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, AccessControlType.Allow));
        }
        new FileInfo(filePath).SetAccessControl(security);
    }

    /// <summary>
    /// Throws <see cref="UnauthorizedAccessException"/> when the file or directory inherits its
    /// DACL or allows any principal other than SYSTEM and Administrators.
    /// </summary>
    public static void VerifyPathStrictAcl(string path)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(NotWindowsMessage);
        FileSystemSecurity security = Directory.Exists(path)
            ? new DirectoryInfo(path).GetAccessControl()
            : new FileInfo(path).GetAccessControl();

        if (!security.AreAccessRulesProtected)
            throw new UnauthorizedAccessException($"ACL of {path} still inherits from its parent");

        var allowed = StrictSids();
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType == AccessControlType.Allow &&
                !allowed.Contains((SecurityIdentifier)rule.IdentityReference))
            {
                throw new UnauthorizedAccessException(
                    $"ACL of {path} grants {rule.FileSystemRights} to {rule.IdentityReference.Value}");
            }
        }
    }

    /// <summary>
    /// One async server instance of the local status pipe (JSON lines; any number of instances). The
    /// service (session 0) lets interactive users read and write, so the viewer on the desktop can
    /// reach it, but only SYSTEM and Administrators may create instances; a per-user host admits its
    /// own user besides those two.
    /// </summary>
    public static NamedPipeServerStream CreateStatusPipeServer(bool serviceMode)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(NotWindowsMessage);
        var security = new PipeSecurity();
        foreach (var sid in StrictSids())
        {
            security.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.FullControl, AccessControlType.Allow));
        }

        var clientSid = serviceMode
            ? new SecurityIdentifier(WellKnownSidType.InteractiveSid, null)
            : WindowsIdentity.GetCurrent().User!;
        security.AddAccessRule(new PipeAccessRule(
            clientSid,
            serviceMode ? PipeAccessRights.ReadWrite : PipeAccessRights.FullControl,
            AccessControlType.Allow));

        return NamedPipeServerStreamAcl.Create(
            StatusPipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 0,
            outBufferSize: 0,
            security);
    }

}
