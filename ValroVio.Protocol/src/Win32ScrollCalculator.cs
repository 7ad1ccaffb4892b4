namespace ValroVio.Protocol;

/// <summary>
/// Converts scroll amounts into Win32 wheel deltas.
/// </summary>
public static class Win32ScrollCalculator
{
    /// <summary>
    /// One scroll unit maps to 40 wheel units, e.g. scrollY 1.5 gives 60.
    /// </summary>
    public const double ScaleFactor = 40.0;
    public const double Deadzone = 0.01;

    public static (int wheel, int wheelH) ComputeWheelDeltas(double scrollX, double scrollY)
    {
        // Vertical wheel.
        int wheel = 0;
        // Amounts of 0.01 or less in magnitude are dropped entirely so tiny jitter produces no
        // wheel event.
        if (Math.Abs(scrollY) > Deadzone)
        {
            wheel = (int)Math.Round(scrollY * ScaleFactor);
            // Small amounts past the deadzone that round to zero, e.g. 0.011 × 40 = 0.44, still
            // produce one unit in the scroll direction.
            if (wheel == 0)
            {
                wheel = scrollY > 0 ? 1 : -1;
            }
        }

        // Horizontal wheel: sign is inverted relative to scrollX.
        int wheelH = 0;
        if (Math.Abs(scrollX) > Deadzone)
        {
            // Negated so positive scrollX yields a negative horizontal delta, e.g. scrollX 0.5
            // gives -20.
            wheelH = (int)Math.Round(-scrollX * ScaleFactor);
            if (wheelH == 0)
            {
                // Minimum step keeps the same inverted sign as the scaled value.
                wheelH = scrollX > 0 ? -1 : 1;
            }
        }

        return (wheel, wheelH);
    }
}
