using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ValroVio.Host;

/// <summary>
/// Plays the viewer's microphone (PCM16 in the format announced by micAudioConfig) on the host's
/// default render device through a shared-mode NAudio WasapiOut fed from a BufferedWaveProvider;
/// shared mode converts rate and channel count to the device's mix format.
/// </summary>
public sealed class WasapiMicPlaybackRenderer
{
    /// <summary>The viewer's default: 48 kHz mono.</summary>
    private const int DefaultRate = 48000;
    private const int DefaultChannels = 1;
    /// <summary>Queued audio beyond this is dropped so the voice stays close to real time.</summary>
    private static readonly TimeSpan MaxQueued = TimeSpan.FromMilliseconds(300);
    private const long RetryIntervalMs = 5000;

    private readonly object _lock = new();
    private WasapiOut? _output;
    private BufferedWaveProvider? _buffer;
    private int _rate = DefaultRate;
    private int _channels = DefaultChannels;
    private long _lastFailureMs = long.MinValue;

    public void Configure(int sampleRate, int channels)
    {
        lock (_lock)
        {
            sampleRate = sampleRate is >= 8000 and <= 192000 ? sampleRate : DefaultRate;
            channels = channels is 1 or 2 ? channels : DefaultChannels;
            if (_output is not null && sampleRate == _rate && channels == _channels) return;
            _rate = sampleRate;
            _channels = channels;
            CloseLocked();
            OpenLocked();
        }
    }

    public void EnqueuePcm16(byte[] pcm16)
    {
        if (pcm16.Length == 0) return;
        lock (_lock)
        {
            if (_output is null)
            {
                // Opening is retried at most every 5 s while no render device works.
                if (_lastFailureMs != long.MinValue && Environment.TickCount64 - _lastFailureMs < RetryIntervalMs) return;
                OpenLocked();
                if (_output is null) return;
            }
            if (_buffer!.BufferedDuration > MaxQueued) _buffer.ClearBuffer();
            _buffer.AddSamples(pcm16, 0, pcm16.Length - pcm16.Length % _buffer.WaveFormat.BlockAlign);
        }
    }

    private void OpenLocked()
    {
        try
        {
            _buffer = new BufferedWaveProvider(new WaveFormat(_rate, 16, _channels), TimeSpan.FromSeconds(1))
            {
                DiscardOnBufferOverflow = true,
            };
            var output = new WasapiOut(AudioClientShareMode.Shared, true, 60);
            output.PlaybackStopped += OnPlaybackStopped;
            output.Init(_buffer);
            output.Play();
            _output = output;
            _lastFailureMs = long.MinValue;
            HostLog.Info($"[MicReturn] Playback started ({_rate} Hz, {_channels} ch)");
        }
        catch (Exception ex)
        {
            _lastFailureMs = Environment.TickCount64;
            _output = null;
            HostLog.Warn($"[MicReturn] No playback device: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        lock (_lock)
        {
            if (!ReferenceEquals(sender, _output)) return;
            // Device lost or switched: the next block reopens on the current default device.
            HostLog.Warn($"[MicReturn] Playback stopped: {e.Exception?.Message ?? "no error"}");
            // Released off the playback thread that raised this event, which Dispose may join.
            var output = _output;
            _output = null;
            output!.PlaybackStopped -= OnPlaybackStopped;
            _ = Task.Run(output.Dispose);
        }
    }

    private void CloseLocked()
    {
        var output = _output;
        _output = null;
        if (output is null) return;
        output.PlaybackStopped -= OnPlaybackStopped;
        try { output.Stop(); } catch { }
        output.Dispose();
    }
}
