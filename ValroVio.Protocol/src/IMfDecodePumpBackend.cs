/*
 * Abstracts a Media Foundation decode transform for a pump loop. It chooses an output type by
 * index, sets it and reads it back, and queries stream info. It feeds Annex B bytes with a sample
 * time in 100-nanosecond units and pulls decoded frames, and every call returns an int status.
 */
namespace ValroVio.Protocol;

public interface IMfDecodePumpBackend
{
    int GetOutputAvailableType(uint index, out MfOutputTypeCandidate candidate);
    int SetOutputType(MfOutputTypeCandidate candidate);
    int GetOutputCurrentType(out MfOutputTypeCandidate current);
    int GetOutputStreamInfo(out MfStreamInfoSnapshot streamInfo);
    int ProcessInput(byte[] annexB, long sampleTimeHns);
    int ProcessOutput(bool mftProvidesSamples, uint callerBufferBytes, out MfOutputFramePayload frame);
}
