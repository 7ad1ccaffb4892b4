using ValroVio.Host;

namespace ValroVio.Tests.Host;

public class HostBandwidthTests
{
    /// <summary>
    /// The defaults describe a clean link (30 ms RTT, 2 ms jitter, 60 Mbit/s sent), so each case
    /// changes only loss or one field.
    /// </summary>
    private static QoSReportInput Report(double loss, double rtt = 30, double jitter = 2, int sent = 60_000_000) =>
        new(RoundTripMillis: rtt, CurrentSentBitrate: sent, PacketLossRate: loss, JitterMillis: jitter);

    [Fact]
    public void Bitrate_falls_under_loss_with_fec_then_recovers_on_a_clean_link()
    {
        long now = 0;
        // `now` is the millisecond clock behind the settle and FEC timers.
        var bwe = new AdaptiveBitrateController(1_200_000, 12_000_000, 60_000_000, 60, () => now);

        var lossy = bwe.Evaluate(Report(0.20));
        // 20% loss cuts 12 Mbit/s by 10%, to 10.8 Mbit/s, and turns FEC on.
        Assert.Equal(10_800_000, lossy.TargetBitrate);
        Assert.True(lossy.EnableFec);
        Assert.StartsWith("loss(20%)", lossy.Reason);
        // Sustained 30% loss pins the rate at the 1.2 Mbit/s floor and halves the frame rate to
        // 30.
        for (var i = 0; i < 30; i++) lossy = bwe.Evaluate(Report(0.30));
        Assert.Equal(1_200_000, lossy.TargetBitrate);
        Assert.Equal(30, lossy.TargetFrameRate);

        // Right after a cut a clean report only settles; once settled the rate probes up and FEC
        // switches off five seconds after the last lossy report.
        Assert.StartsWith("settle", bwe.Evaluate(Report(0)).Reason);
        now += 2_000;
        var clean = bwe.Evaluate(Report(0));
        Assert.StartsWith("probe", clean.Reason);
        // After settling, a clean report probes from 1.2 to 1.45 Mbit/s (+250 kbit/s). FEC stays
        // on because the last loss was under 5 s ago.
        Assert.Equal(1_450_000, clean.TargetBitrate);
        Assert.True(clean.EnableFec);
        now += 3_000;
        // A reported send rate of 25 Mbit/s caps the climb there.
        for (var i = 0; i < 60; i++) clean = bwe.Evaluate(Report(0, sent: 25_000_000));
        Assert.False(clean.EnableFec);
        Assert.Equal(25_000_000, clean.TargetBitrate);
        Assert.Contains("+viewerCap", clean.Reason);
        Assert.Equal(60, clean.TargetFrameRate);
    }

    [Fact]
    public void Light_loss_holds_rising_delay_cuts_and_frame_drops_cap_the_rate()
    {
        long now = 10_000;
        var bwe = new AdaptiveBitrateController(1_200_000, 12_000_000, 60_000_000, 60, () => now);
        // 5% loss holds the starting 12 Mbit/s.
        Assert.Equal(12_000_000, bwe.Evaluate(Report(0.05)).TargetBitrate);
        bwe.Evaluate(Report(0.0, rtt: 30));
        // An RTT jump from 30 to 120 ms reads as delay and cuts the rate.
        var delayed = bwe.Evaluate(Report(0.0, rtt: 120));
        Assert.StartsWith("delay", delayed.Reason);
        Assert.True(delayed.TargetBitrate < 12_000_000);

        bwe.ResetBaseline(12_000_000, 35_000_000);
        // A frame drop sets the rate straight to the given value and turns FEC on for the next
        // report.
        bwe.NotifyFrameDrop(5_000_000);
        Assert.Equal(5_000_000, bwe.Bitrate);
        Assert.StartsWith("frameDrop", bwe.LastReason);
        Assert.True(bwe.Evaluate(Report(0)).EnableFec);
    }

    [Fact]
    public void Resolution_scale_drops_with_bitrate_and_restores_one_step_per_hold()
    {
        var gov = new ResolutionScaleGovernor(8_000_000, 15_000_000, 10_000_000);
        ulong t = 1_000_000;
        Assert.Equal(1.0, gov.Update(10_000_000, t));
        Assert.Equal(0.625, gov.Update(4_000_000, t));       // sqrt(0.5) = 0.707 -> 5/8
        Assert.Equal(0.625, gov.Update(1_000_000, t + 1));    // next cut waits 2 s
        Assert.Equal(0.5, gov.Update(1_000_000, t += 2_000_000));

        Assert.Equal(0.5, gov.Update(16_000_000, t += 1));
        Assert.Equal(0.5, gov.Update(10_000_000, t += 4_000_000)); // below headroom restarts the hold
        Assert.Equal(0.5, gov.Update(16_000_000, t += 1));
        // After 5 s above headroom the scale rises one step at a time: 0.5, then 0.625, then 0.75.
        Assert.Equal(0.625, gov.Update(16_000_000, t += 5_000_000));
        Assert.Equal(0.75, gov.Update(16_000_000, t += 5_000_000));

        gov.Reset();
        // After a reset the scale is full again, even at 9 Mbit/s.
        Assert.Equal(1.0, gov.Update(9_000_000, t));
    }

    [Fact]
    public void Dxgi_backoff_doubles_to_five_seconds_and_rebuild_or_success_clears_it()
    {
        var backoff = new DxgiRetryBackoff();
        Assert.True(backoff.ShouldAttempt(0));
        long now = 1_000;
        // Waits double from 250 ms and cap at 5 s. One millisecond early is still refused.
        foreach (var wait in new[] { 250, 500, 1_000, 2_000, 4_000, 5_000, 5_000 })
        {
            backoff.RecordFailure(now);
            Assert.False(backoff.ShouldAttempt(now + wait - 1));
            Assert.True(backoff.ShouldAttempt(now += wait));
        }

        backoff.RecordFailure(now);
        // A rebuild trigger drops the pending wait.
        backoff.TriggerImmediateRebuild();
        Assert.True(backoff.ShouldAttempt(now));

        // A lost notice waits only 100 ms. A failure after it restarts at 250 ms, so 100 + 250 =
        // 350.
        backoff.NotifyLost(now);
        Assert.False(backoff.ShouldAttempt(now + 99));
        Assert.True(backoff.ShouldAttempt(now + 100));
        backoff.RecordFailure(now + 100);
        Assert.True(backoff.ShouldAttempt(now + 350));
        backoff.RecordSuccess();
        Assert.True(backoff.ShouldAttempt(0));
    }

    [Theory]
    [InlineData(1u, false, unchecked((int)0x887A0004), false, true)]  // DXGI_ERROR_UNSUPPORTED
    [InlineData(1u, true, unchecked((int)0x887A0004), true, false)]   // ... but it once worked
    [InlineData(0u, false, 0, false, true)]                           // session 0
    [InlineData(1u, false, unchecked((int)0x887A0026), false, false)] // ACCESS_LOST is transient
    public void Dxgi_errors_are_permanent_only_where_duplication_can_never_work(uint session, bool rdp, int hr, bool everSucceeded, bool permanent)
    {
        Assert.Equal(permanent, DxgiErrorClassifier.TryGetPermanentDisableReason(session, rdp, hr, everSucceeded, out var reason));
        Assert.Equal(permanent, reason != null);
        // Of these codes, only ACCESS_LOST counts as an expected desktop-switch error.
        Assert.Equal(hr == unchecked((int)0x887A0026), DxgiErrorClassifier.IsExpectedDesktopSwitchError(hr));
    }
}
