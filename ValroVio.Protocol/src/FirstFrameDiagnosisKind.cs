/*
 * Enumerates seven first-frame diagnosis states, from waiting through codec, config, decoder and
 * packet problems to a rendered frame.
 */
namespace ValroVio.Protocol;

public enum FirstFrameDiagnosisKind
{
    Waiting = 0,
    CodecFallbackInProgress = 1,
    NoVideoConfig = 2,
    DecoderInitFailed = 3,
    PacketsReceivedNoFramesDecoded = 4,
    NoVideoPacketsReceived = 5,
    FirstFrameRendered = 6,
}
