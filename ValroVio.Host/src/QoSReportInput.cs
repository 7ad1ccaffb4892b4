namespace ValroVio.Host;

/// <summary>One viewer QoS report as fed to <see cref="AdaptiveBitrateController.Evaluate"/>.</summary>
internal readonly record struct QoSReportInput(
    double RoundTripMillis,
    int CurrentSentBitrate,
    double PacketLossRate,
    double JitterMillis);
