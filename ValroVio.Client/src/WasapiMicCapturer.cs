using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ValroVio.Client;

/// <summary>
/// Captures the default microphone and hands out 20 ms frames of PCM16 48 kHz mono (1920 bytes),
/// the format micAudioConfig announces to the host. Shared-mode WASAPI converts the device format
/// to that one.
/// </summary>
internal sealed class WasapiMicCapturer : IDisposable
{
    private const int FrameBytes = 48000 / 50 * 2;

    private readonly object _lock = new();
    private WasapiRecorder? _recorder;
    private readonly byte[] _frame = new byte[FrameBytes];
    private int _frameFill;
    private bool _disposed;

    public event Action<byte[]>? MicFrameCaptured;

    public bool IsRunning
    {
        get { lock (_lock) return _recorder is not null; }
    }

    public void Start()
    {
        lock (_lock)
        {
            if (_disposed || _recorder is not null) return;
            WasapiRecorder? recorder = null;
            try
            {
                recorder = new WasapiRecorderBuilder()
                    .WithSharedMode()
                    .WithFormat(new WaveFormat(48000, 16, 1))
                    .Build();
                var r = recorder;
                r.DataAvailable += (buffer, flags, _, _) => OnDataAvailable(r, buffer, flags);
                r.RecordingStopped += OnRecordingStopped;
                _frameFill = 0;
                _recorder = r;
                r.StartRecording();
            }
            catch
            {
                // No microphone or access denied: stay stopped, so IsRunning reports it.
                _recorder = null;
                try { recorder?.Dispose(); } catch { }
            }
        }
    }

    public void Stop()
    {
        WasapiRecorder? recorder;
        lock (_lock)
        {
            recorder = _recorder;
            _recorder = null;
        }
        if (recorder is null) return;
        recorder.RecordingStopped -= OnRecordingStopped;
        try { recorder.StopRecording(); } catch { }
        try { recorder.Dispose(); } catch { }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // A device that went away ends the capture; IsRunning then turns false. The event comes
        // on the capture thread, so disposing happens on the thread pool.
        WasapiRecorder? recorder;
        lock (_lock)
        {
            if (sender is null || !ReferenceEquals(sender, _recorder)) return;
            recorder = _recorder;
            _recorder = null;
        }
        _ = Task.Run(() => { try { recorder.Dispose(); } catch { } });
    }

    private void OnDataAvailable(WasapiRecorder source, ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags)
    {
        List<byte[]>? frames = null;
        lock (_lock)
        {
            if (!ReferenceEquals(source, _recorder)) return;
            bool silent = (flags & AudioClientBufferFlags.Silent) != 0;
            int offset = 0;
            while (offset < buffer.Length)
            {
                int n = Math.Min(FrameBytes - _frameFill, buffer.Length - offset);
                // A packet flagged silent carries no meaningful samples.
                if (silent) Array.Clear(_frame, _frameFill, n);
                else buffer.Slice(offset, n).CopyTo(_frame.AsSpan(_frameFill));
                _frameFill += n;
                offset += n;
                if (_frameFill == FrameBytes)
                {
                    (frames ??= new()).Add((byte[])_frame.Clone());
                    _frameFill = 0;
                }
            }
        }

        // Raised outside the lock, so a handler may call Stop.
        if (frames is null) return;
        foreach (var frame in frames) MicFrameCaptured?.Invoke(frame);
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
        }
        Stop();
    }
}
