using System.Diagnostics;
using ValroVio.Client;
using ValroVio.Protocol;

namespace ValroVio.Tests.Client;

/// <summary>
/// Off Windows there is no status pipe and no service, so HostProcessManager sees a user-mode host
/// only through the status file such a host writes every 4 s. The host's tests write that file too.
/// </summary>
[Collection("Host program")]
public class HostProcessManagerTests
{
    public enum Staleness { Fresh, Old, DeadProcess, NotRunning }

    [Theory]
    [InlineData(Staleness.Fresh, true)]
    [InlineData(Staleness.Old, false)]
    [InlineData(Staleness.DeadProcess, false)]
    [InlineData(Staleness.NotRunning, false)]
    public void Snapshot_reports_a_host_whose_status_file_is_fresh_and_whose_process_lives(Staleness s, bool running)
    {
        // No path redirect exists: the status file and the host settings the manager loads (and may
        // create) are the real per-user ones, so both are put back afterwards.
        var paths = new[] { HostRuntimeStatus.StatusFilePath, Path.Combine(ValroVioPaths.AppDataDir, "host-settings.json") };
        var saved = paths.Select(p => File.Exists(p) ? File.ReadAllBytes(p) : null).ToArray();
        try
        {
            new HostRuntimeStatus
            {
                Pid = s == Staleness.DeadProcess ? ExitedPid() : Environment.ProcessId,
                Running = s != Staleness.NotRunning,
                RelayConnected = true,
                DeviceID = "123456789",
                AccessCode = "654321",
                ActiveViewers = new List<string> { "Phone" },
                UpdatedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (s == Staleness.Old ? 60_000 : 0),
            }.Save();

            using var manager = new HostProcessManager();
            var (settings, status, isRunning) = manager.GetSnapshot();

            Assert.NotNull(settings);
            Assert.Equal(running, isRunning);
            if (running)
            {
                Assert.Equal("654321", status!.AccessCode);
                Assert.Equal(new[] { "Phone" }, status.ActiveViewers);
            }
            else
            {
                Assert.Null(status);
            }
        }
        finally
        {
            for (int i = 0; i < paths.Length; i++)
                if (saved[i] is null) File.Delete(paths[i]); else File.WriteAllBytes(paths[i], saved[i]!);
        }
    }

    private static int ExitedPid()
    {
        using var p = Process.Start(new ProcessStartInfo("dotnet", "--version") { RedirectStandardOutput = true })!;
        p.WaitForExit();
        return p.Id;
    }
}
