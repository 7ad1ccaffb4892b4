using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ValroVio.Host;

/// <summary>
/// Captures what the host plays (WASAPI loopback on the default render device through NAudio) and
/// hands it on as 48 kHz stereo PCM16 in 20 ms blocks (960 frames, 3840 bytes), whatever the
/// device's mix format. A failed or lost device is retried, and the reason is shown to viewers
/// meanwhile.
/// </summary>
public sealed class WasapiLoopbackCapturer
{
    private const int TargetRate = 48000;
    private const int FramesPerBlock = TargetRate / 50;
    private const int RetryDelayMs = 5000;

    private readonly object _lock = new();
    private readonly short[] _block = new short[FramesPerBlock * 2];
    private Action<byte[]>? _onBlock;
    private WasapiLoopbackCapture? _capture;
    private WaveFormat? _format;
    private string? _unavailableReason;
    private int _blockFill;
    private double _resamplePos;
    private float _prevL, _prevR;

    /// <summary>Why viewers get no system audio right now, or null while capture runs.</summary>
    public string? AudioUnavailableReason => Volatile.Read(ref _unavailableReason);

    public void Start(Action<byte[]> onPcm16Block)
    {
        lock (_lock)
        {
            if (_onBlock is not null) return;
            _onBlock = onPcm16Block;
            StartCaptureLocked();
        }
    }

    private void StartCaptureLocked()
    {
        try
        {
            var capture = new WasapiLoopbackCapture();
            _format = capture.WaveFormat.AsStandardWaveFormat();
            if (_format.Encoding is not (WaveFormatEncoding.IeeeFloat or WaveFormatEncoding.Pcm))
                throw new NotSupportedException($"mix format {_format.Encoding} is not PCM or float");
            capture.DataAvailable += OnDataAvailable;
            capture.RecordingStopped += OnRecordingStopped;
            _resamplePos = 0;
            _prevL = _prevR = 0;
            _blockFill = 0;
            capture.StartRecording();
            _capture = capture;
            Volatile.Write(ref _unavailableReason, null);
            HostLog.Info($"[Audio] Loopback capture started ({_format.SampleRate} Hz, {_format.Channels} ch, {_format.BitsPerSample}-bit {_format.Encoding}) -> 48 kHz stereo PCM16");
        }
        catch (Exception ex)
        {
            Volatile.Write(ref _unavailableReason, "未检测到可用的音频输出设备，远端声音暂不可用");
            HostLog.Warn($"[Audio] Loopback capture unavailable: {ex.GetType().Name}: {ex.Message}; retrying in {RetryDelayMs / 1000}s");
            ScheduleRestart();
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        lock (_lock)
        {
            if (sender is WasapiLoopbackCapture stopped)
            {
                stopped.DataAvailable -= OnDataAvailable;
                stopped.RecordingStopped -= OnRecordingStopped;
                // Disposed off the capture thread that raised this event, which Dispose may join.
                _ = Task.Run(stopped.Dispose);
            }
            if (!ReferenceEquals(sender, _capture)) return;
            _capture = null;
            // A device that is unplugged or switched ends capture with an exception.
            Volatile.Write(ref _unavailableReason, "远端音频设备已变化，正在重新连接声音…");
            HostLog.Warn($"[Audio] Loopback capture stopped: {e.Exception?.Message ?? "no error"}; restarting");
            ScheduleRestart();
        }
    }

    private void ScheduleRestart() => _ = Task.Delay(RetryDelayMs).ContinueWith(_ =>
    {
        lock (_lock)
        {
            if (_capture is null) StartCaptureLocked();
        }
    }, TaskScheduler.Default);

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        var format = _format;
        var sink = _onBlock;
        if (format is null || sink is null || e.BytesRecorded <= 0) return;
        var data = e.Buffer.AsSpan(0, e.BytesRecorded);
        var channels = format.Channels;
        var bytesPerSample = format.BitsPerSample / 8;
        var frameBytes = bytesPerSample * channels;
        var step = (double)format.SampleRate / TargetRate;

        for (var off = 0; off + frameBytes <= data.Length; off += frameBytes)
        {
            var frame = data.Slice(off, frameBytes);
            var l = ReadSample(frame, 0, format);
            var r = channels > 1 ? ReadSample(frame, 1, format) : l;
            if (channels > 2)
            {
                // Centre channel of a surround mix goes into both sides at -3 dB.
                var c = ReadSample(frame, 2, format) * 0.7071f;
                l += c;
                r += c;
            }

            // Linear interpolation between the previous and this input frame, emitting output
            // frames every `step` input frames.
            while (_resamplePos <= 1.0)
            {
                var t = (float)_resamplePos;
                Emit(_prevL + (l - _prevL) * t, _prevR + (r - _prevR) * t, sink);
                _resamplePos += step;
            }
            _resamplePos -= 1.0;
            _prevL = l;
            _prevR = r;
        }
    }

    private static float ReadSample(ReadOnlySpan<byte> frame, int channel, WaveFormat format)
    {
        var bytes = format.BitsPerSample / 8;
        var s = frame.Slice(channel * bytes, bytes);
        if (format.Encoding == WaveFormatEncoding.IeeeFloat)
            return BitConverter.ToSingle(s);
        return format.BitsPerSample switch
        {
            16 => BitConverter.ToInt16(s) / 32768f,
            24 => ((s[2] << 24) | (s[1] << 16) | (s[0] << 8)) / 2147483648f,
            32 => BitConverter.ToInt32(s) / 2147483648f,
            _ => (s[0] - 128) / 128f,
        };
    }

    private void Emit(float l, float r, Action<byte[]> sink)
    {
        _block[_blockFill++] = ToPcm16(l);
        _block[_blockFill++] = ToPcm16(r);
        if (_blockFill < _block.Length) return;
        _blockFill = 0;
        var bytes = new byte[_block.Length * 2];
        Buffer.BlockCopy(_block, 0, bytes, 0, bytes.Length);
        try { sink(bytes); }
        catch (Exception ex) { HostLog.Warn($"[Audio] Block consumer failed: {ex.Message}"); }
    }

    private static short ToPcm16(float v) => (short)Math.Clamp((int)MathF.Round(v * 32767f), short.MinValue, short.MaxValue);
}
