namespace TeldeFen.Engine;

/// <summary>
/// The roundings the calculation needs, named for what they do. Standard mode
/// rounds exact decimals; Legacy mode first snaps values to IEEE single
/// precision.
/// </summary>
public static class Money
{
    /// <summary>Cents, MidpointRounding.AwayFromZero.</summary>
    public static decimal Round2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>Four decimals, rounded away from zero.</summary>
    public static decimal Round4(decimal value) => Math.Round(value, 4, MidpointRounding.AwayFromZero);

    /// <summary>Three decimals, rounded away from zero.</summary>
    public static decimal Round3(decimal value) => Math.Round(value, 3, MidpointRounding.AwayFromZero);

    /// <summary>Cents, rounded toward negative infinity.</summary>
    public static decimal RoundDown2(decimal value) => Math.Floor(value * 100m) / 100m;

    /// <summary>The given number of decimals, rounded away from zero.</summary>
    public static decimal RoundTo(decimal value, int digits)
        => Math.Round(value, digits, MidpointRounding.AwayFromZero);

    /// <summary>
    /// TRUNCATE: discard the decimals beyond the kept digits, toward zero.
    /// </summary>
    public static decimal TruncateTo(decimal value, int digits)
    {
        var factor = Pow10(digits);
        // TruncateTo(-1.239, 2) gives -1.23: toward zero, not down.
        return Math.Truncate(value * factor) / factor;
    }

    /// <summary>
    /// The next multiple of one unit at the given places, AWAY from zero.
    /// </summary>
    public static decimal RoundUpTo(decimal value, int digits)
    {
        var factor = Pow10(digits);
        // Ceiling works on the magnitude, so RoundUpTo(-1.231, 2) gives -1.24.
        var magnitude = Math.Ceiling(Math.Abs(value) * factor) / factor;
        return value < 0 ? -magnitude : magnitude;
    }

    private static decimal Pow10(int digits)
    {
        var factor = 1m;
        for (var index = 0; index < digits; index++) factor *= 10m;
        return factor;
    }

    /// <summary>Equal after rounding to cents.</summary>
    public static bool SameCents(decimal a, decimal b) => Round2(a) == Round2(b);

    /// <summary>Cents rounding under the selected mode.</summary>
    public static decimal Round2(decimal value, RoundingMode mode)
        => mode == RoundingMode.Legacy ? Round2(SevenSignificantDigits(Binary32(value))) : Round2(value);

    /// <summary>Four-decimal rounding under the selected mode.</summary>
    public static decimal Round4(decimal value, RoundingMode mode)
        => mode == RoundingMode.Legacy ? Round4(SevenSignificantDigits(Binary32(value))) : Round4(value);

    /// <summary>
    /// Legacy mode snaps the value to IEEE single precision; Standard mode never
    /// snaps.
    /// </summary>
    public static decimal Snap(decimal value, RoundingMode mode)
        => mode == RoundingMode.Legacy ? Binary32(value) : value;

    /// <summary>
    /// Legacy mode snaps the value to single precision and keeps seven
    /// significant digits; Standard mode leaves it alone.
    /// </summary>
    public static decimal Printed(decimal value, RoundingMode mode)
        => mode == RoundingMode.Legacy ? SevenSignificantDigits(Binary32(value)) : value;

    /// <summary>
    /// The nearest value with a 24-bit mantissa, ties to even. Magnitudes below
    /// 1E-20 are returned unchanged.
    /// </summary>
    public static decimal Binary32(decimal value)
    {
        var magnitude = value < 0 ? -value : value;
        // Zero and tiny values return early; the doubling loop below would never finish for zero.
        if (magnitude < 1E-20m) return value;

        var exponent = 0;
        // These two loops bring the magnitude into [2^23, 2^24), so rounding to an integer keeps
        // exactly 24 bits.
        while (magnitude >= TwoPow24) { magnitude /= 2m; exponent++; }
        while (magnitude < TwoPow23) { magnitude *= 2m; exponent--; }

        // Ties go to even, as in IEEE round-to-nearest.
        var mantissa = Math.Round(magnitude, 0, MidpointRounding.ToEven);
        for (; exponent > 0; exponent--) mantissa *= 2m;
        for (; exponent < 0; exponent++) mantissa /= 2m;
        return value < 0 ? -mantissa : mantissa;
    }

    /// <summary>
    /// Rounds to seven significant digits, away from zero, without trailing zeros.
    /// </summary>
    public static decimal SevenSignificantDigits(decimal value)
    {
        var magnitude = value < 0 ? -value : value;
        if (magnitude == 0) return 0m;

        var exponent = 0;
        // The exponent is the power of ten of the leading digit: 3 for 1234.5 and -2 for 0.0123.
        for (var scaled = magnitude; scaled >= 10m; scaled /= 10m) exponent++;
        for (var scaled = magnitude; scaled < 1m; scaled *= 10m) exponent--;

        var factor = 1m;
        for (var index = exponent - 6; index > 0; index--) factor *= 10m;

        // 12345678.9 has exponent 7 and factor 10, giving 12345680. 0.0123456789 is rounded to 8
        // decimals, giving 0.01234568. Min keeps the scale within 28.
        var rounded = factor > 1m
            ? Math.Round(value / factor, 0, MidpointRounding.AwayFromZero) * factor
            : Math.Round(value, Math.Min(6 - exponent, 28), MidpointRounding.AwayFromZero);

        // Dividing by one at scale 28 strips the trailing zeros.
        return rounded / 1.0000000000000000000000000000m;
    }

    private const decimal TwoPow23 = 8388608m;
    private const decimal TwoPow24 = 16777216m;
}
