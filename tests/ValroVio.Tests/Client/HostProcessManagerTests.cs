using System.Diagnostics;
using ValroVio.Client;
using ValroVio.Protocol;

namespace ValroVio.Tests.Client;

/// <summary>
/// Off Windows there is no status pipe and no service, so HostProcessManager sees a user-mode host
/// only through the status file such a host writes every 4 s.
/// </summary>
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
        var path = HostRuntimeStatus.StatusFilePath;
        var saved = File.Exists(path) ? File.ReadAllBytes(path) : null;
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
            if (saved is null) File.Delete(path); else File.WriteAllBytes(path, saved);
        }
    }

    private static int ExitedPid()
    {
        using var p = Process.Start(new ProcessStartInfo("dotnet", "--version") { RedirectStandardOutput = true })!;
        p.WaitForExit();
        return p.Id;
    }
}
