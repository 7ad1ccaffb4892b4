namespace ValroVio.Client;

/// <summary>
/// Layout and input limits of the connect prompts (MainWindow.ShowModal).
/// </summary>
internal static class GuidedConnectPolicy
{
    /// <summary>Digits in an access code; the host generates six-digit codes.</summary>
    public const int ConnectCodeLength = 6;

    /// <summary>Top of a modal anchored to a control, as a share of the overlay height.</summary>
    public const double NewConnectModalTopRatio = 0.18;
}
