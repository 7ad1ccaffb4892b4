using System.Diagnostics;
using System.Security.Principal;

namespace ValroVio.Host;

/// <summary>Who the host process runs as: account name, whether it is LocalSystem, and its session.</summary>
internal sealed record HostProcessIdentityInfo(string UserName, bool IsSystem, int SessionId)
{
    public static HostProcessIdentityInfo GetCurrent()
    {
        using var identity = WindowsIdentity.GetCurrent();
        using var process = Process.GetCurrentProcess();
        return new HostProcessIdentityInfo(identity.Name, identity.IsSystem, process.SessionId);
    }
}
