namespace ValroVio.Host;

/// <summary>
/// Chooses the encode resolution scale (0.5..1.0) for a WAN viewer from the estimated bitrate.
/// Below the hard floor the picture shrinks at once so that pixels per bit stay roughly constant
/// (area follows the bitrate, so the scale follows its square root, in 1/8 steps). It grows back one
/// step at a time, and only after the bitrate has stayed at or above the restore headroom for a
/// while, so a recovering link does not flap between sizes.
/// </summary>
internal sealed class ResolutionScaleGovernor
{
    private const double MinScale = 0.5;
    private const double Step = 0.125;
    /// <summary>Minimum time between two downward moves.</summary>
    private const ulong DownIntervalMicros = 2_000_000;
    /// <summary>The bitrate must hold above the headroom this long before each step up.</summary>
    private const ulong RestoreHoldMicros = 5_000_000;

    private readonly int _hardFloorBps;
    private readonly int _restoreHeadroomBps;
    private readonly long _decoderBacklogThresholdPixels;
    private double _scale = 1.0;
    private ulong _lastDownMicros;
    private ulong _aboveSinceMicros;

    public ResolutionScaleGovernor(int hardFloorBps, int restoreHeadroomBps, long decoderBacklogThresholdPixels)
    {
        _hardFloorBps = Math.Max(1, hardFloorBps);
        _restoreHeadroomBps = Math.Max(_hardFloorBps, restoreHeadroomBps);
        _decoderBacklogThresholdPixels = decoderBacklogThresholdPixels;
    }

    public void Reset()
    {
        _scale = 1.0;
        _lastDownMicros = 0;
        _aboveSinceMicros = 0;
    }

    public double Update(int bitrate, ulong nowMicros)
    {
        double before = _scale;
        if (bitrate < _hardFloorBps)
        {
            _aboveSinceMicros = 0;
            double target = Math.Floor(Math.Sqrt(Math.Max(0, bitrate) / (double)_hardFloorBps) / Step) * Step;
            target = Math.Clamp(target, MinScale, 1.0);
            if (target < _scale && (_lastDownMicros == 0 || nowMicros - _lastDownMicros >= DownIntervalMicros))
            {
                _scale = target;
                _lastDownMicros = nowMicros;
            }
        }
        else if (bitrate >= _restoreHeadroomBps && _scale < 1.0)
        {
            if (_aboveSinceMicros == 0)
            {
                _aboveSinceMicros = nowMicros;
            }
            else if (nowMicros - _aboveSinceMicros >= RestoreHoldMicros)
            {
                _scale = Math.Min(1.0, _scale + Step);
                // The next step up needs another full hold period.
                _aboveSinceMicros = nowMicros;
            }
        }
        else
        {
            // Between the floor and the headroom the scale holds and the restore timer restarts.
            _aboveSinceMicros = 0;
        }

        if (_scale != before)
            HostLog.Info($"[BWE] Resolution scale {before:F3} -> {_scale:F3} at {bitrate / 1_000_000.0:F2}Mbps (floor={_hardFloorBps / 1_000_000.0:F1}Mbps restore={_restoreHeadroomBps / 1_000_000.0:F1}Mbps backlogPx={_decoderBacklogThresholdPixels})");
        return _scale;
    }
}
