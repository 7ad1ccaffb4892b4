namespace ValroVio.Host;

/// <summary>What <see cref="AdaptiveBitrateController.Evaluate"/> asks the encoder to do next.</summary>
internal readonly record struct BitrateRecommendation(
    int TargetBitrate,
    int TargetFrameRate,
    bool EnableFec,
    string Reason);
