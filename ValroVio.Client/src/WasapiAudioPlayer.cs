using NAudio.Wave;

namespace ValroVio.Client;

/// <summary>
/// Plays the host's system audio (PCM16, as audioConfig announces) on the default render device.
/// Shared-mode WASAPI converts the stream to the engine mix format itself.
/// </summary>
internal sealed class WasapiAudioPlayer : IDisposable
{
    private readonly object _lock = new();
    private WasapiPlayer? _output;
    private BufferedWaveProvider? _buffer;
    private WaveFormat? _format;
    private volatile bool _isMuted;
    private bool _disposed;

    /// <summary>Muting drops what is queued and every frame that arrives until unmuted.</summary>
    public bool IsMuted
    {
        get => _isMuted;
        set
        {
            _isMuted = value;
            if (value)
                lock (_lock) _buffer?.ClearBuffer();
        }
    }

    /// <summary>
    /// Opens the output for the announced stream. Only PCM16 is sent by the host; any other codec
    /// leaves playback off. The same format again keeps the running output.
    /// </summary>
    public void Configure(string codec, int sampleRate, int channels)
    {
        lock (_lock)
        {
            if (_disposed) return;
            if (!string.Equals(codec, "pcm16", StringComparison.OrdinalIgnoreCase) ||
                sampleRate <= 0 || channels <= 0)
            {
                StopLocked();
                return;
            }

            if (_output is not null && _format is not null &&
                _format.SampleRate == sampleRate && _format.Channels == channels)
                return;

            StopLocked();
            try
            {
                _format = new WaveFormat(sampleRate, 16, channels);
                // Up to 1 s may queue; a longer backlog is dropped rather than played late.
                _buffer = new BufferedWaveProvider(_format, TimeSpan.FromSeconds(1))
                {
                    DiscardOnBufferOverflow = true,
                };
                _output = new WasapiPlayerBuilder().WithSharedMode().WithLatency(60).Build();
                _output.Init(_buffer);
                _output.Play();
            }
            catch
            {
                // No render device (or no audio service): the session goes on without sound.
                StopLocked();
            }
        }
    }

    public void EnqueueAudio(byte[] pcm)
    {
        if (_isMuted || pcm.Length == 0) return;
        lock (_lock)
        {
            if (_buffer is null || _format is null) return;
            // Only whole sample frames are queued, so the channels never swap.
            int usable = pcm.Length - pcm.Length % _format.BlockAlign;
            if (usable > 0) _buffer.AddSamples(pcm, 0, usable);
        }
    }

    public void Stop()
    {
        lock (_lock) StopLocked();
    }

    private void StopLocked()
    {
        var output = _output;
        _output = null;
        _buffer = null;
        _format = null;
        if (output is null) return;
        try { output.Stop(); } catch { }
        try { output.Dispose(); } catch { }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            StopLocked();
        }
    }
}
