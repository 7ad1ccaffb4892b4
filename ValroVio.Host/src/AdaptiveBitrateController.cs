namespace ValroVio.Host;

/// <summary>
/// Loss- and delay-based bandwidth estimator for a WAN direct-UDP viewer, fed by the viewer's QoS
/// reports. Heavy loss cuts the rate in proportion to the loss, a rising RTT or jitter cuts it by
/// 15 %, light loss holds it, and a clean report probes upwards by 8 % once the last cut has
/// settled. The rate stays within [min, ceiling] and never above what the viewer asks for.
/// </summary>
internal sealed class AdaptiveBitrateController
{
    private const double HeavyLossRate = 0.10;
    private const double LightLossRate = 0.02;
    private const double FecLossRate = 0.01;
    private const double DelayDecreaseFactor = 0.85;
    private const double ProbeIncreaseFactor = 1.08;
    private const int MinProbeStepBps = 250_000;
    private const double MinRttRiseMs = 40;
    private const double MaxJitterMs = 40;
    /// <summary>No upward probe within this time after a cut.</summary>
    private const long SettleAfterDecreaseMs = 2_000;
    /// <summary>FEC stays on this long after the last lossy report or frame drop.</summary>
    private const long FecHoldMs = 5_000;
    /// <summary>Below this rate the frame rate is capped so each frame keeps enough bits.</summary>
    private const int LowBitrateFpsThreshold = 2_500_000;
    private const int LowBitrateMaxFps = 30;

    private readonly object _lock = new();
    private readonly int _minBitrate;
    private readonly int _maxFps;
    private readonly Func<long> _nowMs;
    private int _ceiling;
    private int _bitrate;
    private double _baselineRttMs = double.NaN;
    private long _lastDecreaseMs = long.MinValue / 2;
    private long _fecUntilMs = long.MinValue / 2;
    private string _lastReason = "init";

    public AdaptiveBitrateController(int minBitrate, int initialBitrate, int maxBitrate, int maxFps, Func<long>? nowMs = null)
    {
        _minBitrate = Math.Max(1, minBitrate);
        _ceiling = Math.Max(_minBitrate, maxBitrate);
        _bitrate = Math.Clamp(initialBitrate, _minBitrate, _ceiling);
        _maxFps = Math.Max(1, maxFps);
        _nowMs = nowMs ?? (() => Environment.TickCount64);
    }

    public int Bitrate { get { lock (_lock) return _bitrate; } }
    public string LastReason { get { lock (_lock) return _lastReason; } }

    /// <summary>Starts a new WAN path: new start rate and ceiling, RTT baseline and FEC hold forgotten.</summary>
    public void ResetBaseline(int initialBitrate, int ceilingBitrate)
    {
        lock (_lock)
        {
            _ceiling = Math.Max(_minBitrate, ceilingBitrate);
            _bitrate = Math.Clamp(initialBitrate, _minBitrate, _ceiling);
            _baselineRttMs = double.NaN;
            _lastDecreaseMs = long.MinValue / 2;
            _fecUntilMs = long.MinValue / 2;
            _lastReason = $"reset({_bitrate / 1_000_000.0:F1}Mbps)";
        }
    }

    /// <summary>
    /// The viewer dropped a frame on the WAN path: the rate falls to at most
    /// <paramref name="ceilingBps"/> (and by at least the delay cut), and FEC is held on.
    /// </summary>
    public void NotifyFrameDrop(int ceilingBps)
    {
        lock (_lock)
        {
            long now = _nowMs();
            int cut = (int)Math.Min(_bitrate * DelayDecreaseFactor, ceilingBps);
            _bitrate = Math.Clamp(cut, _minBitrate, _ceiling);
            _lastDecreaseMs = now;
            _fecUntilMs = now + FecHoldMs;
            _lastReason = $"frameDrop({_bitrate / 1_000_000.0:F1}Mbps)";
        }
    }

    public BitrateRecommendation Evaluate(QoSReportInput report)
    {
        lock (_lock)
        {
            long now = _nowMs();
            double loss = Math.Clamp(report.PacketLossRate, 0.0, 1.0);
            double rtt = report.RoundTripMillis;
            // The baseline is the lowest RTT seen, creeping up 0.5 ms per report so a route change
            // to a longer path is eventually accepted as the new normal.
            if (rtt > 0)
                _baselineRttMs = double.IsNaN(_baselineRttMs) ? rtt : Math.Min(rtt, _baselineRttMs + 0.5);
            bool delayRising = rtt > 0 && rtt > _baselineRttMs + Math.Max(MinRttRiseMs, _baselineRttMs * 0.5);
            bool jittery = report.JitterMillis > MaxJitterMs;

            double next = _bitrate;
            string reason;
            if (loss >= HeavyLossRate)
            {
                next = _bitrate * (1.0 - 0.5 * loss);
                _lastDecreaseMs = now;
                reason = $"loss({loss * 100:F0}%)";
            }
            else if (delayRising || jittery)
            {
                next = _bitrate * DelayDecreaseFactor;
                _lastDecreaseMs = now;
                reason = delayRising ? $"delay(rtt={rtt:F0}ms,base={_baselineRttMs:F0}ms)" : $"jitter({report.JitterMillis:F0}ms)";
            }
            else if (loss >= LightLossRate)
            {
                reason = $"hold(loss={loss * 100:F1}%)";
            }
            else if (now - _lastDecreaseMs < SettleAfterDecreaseMs)
            {
                reason = "settle";
            }
            else
            {
                next = Math.Max(_bitrate * ProbeIncreaseFactor, _bitrate + MinProbeStepBps);
                reason = "probe";
            }

            if (report.CurrentSentBitrate > 0 && next > report.CurrentSentBitrate)
            {
                next = report.CurrentSentBitrate;
                reason += "+viewerCap";
            }
            _bitrate = (int)Math.Round(Math.Clamp(next, _minBitrate, _ceiling));

            if (loss >= FecLossRate)
                _fecUntilMs = now + FecHoldMs;
            bool fec = now < _fecUntilMs;
            int fps = _bitrate < LowBitrateFpsThreshold ? Math.Min(_maxFps, LowBitrateMaxFps) : _maxFps;
            _lastReason = $"{reason}({_bitrate / 1_000_000.0:F1}Mbps)";
            return new BitrateRecommendation(_bitrate, fps, fec, _lastReason);
        }
    }
}
