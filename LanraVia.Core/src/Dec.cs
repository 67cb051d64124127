namespace LanraVia.Core;

using System.Globalization;

/// <summary>
/// Formatting, parsing and rounding of monetary amounts held as decimals.
/// </summary>
public static class Dec
{
    /// <summary>
    /// Keeps up to 28 fraction digits, the largest decimal scale, and drops trailing zeros: 1.50m
    /// gives "1.5".
    /// </summary>
    public static string ToText(decimal value) => value.ToString("0.############################", CultureInfo.InvariantCulture);

    public static decimal? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        // Float allows a sign, a decimal point and an exponent but no thousands separator, so
        // "1,000" gives null.
        return decimal.TryParse(text!.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? d
            : null;
    }

    /// <summary>
    /// A midpoint rounds away from zero: 2.345 gives 2.35, and -2.345 gives -2.35.
    /// </summary>
    public static decimal Cents(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// This is a ceiling to cents, not only a midpoint rule: 2.341 gives 2.35, and -2.349 gives
    /// -2.34.
    /// </summary>
    public static decimal CentsUp(decimal value) => decimal.Round(value, 2, MidpointRounding.ToPositiveInfinity);
    public static decimal CentsDown(decimal value) => decimal.Round(value, 2, MidpointRounding.ToNegativeInfinity);
    public static double ToDouble(decimal value) => (double)value;

    /// <summary>Converts a double to decimal; NaN and infinities give zero, values beyond the decimal range saturate.</summary>
    public static decimal FromDouble(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return 0;
        }
        try
        {
            // A double beyond about ±7.9e28 throws here. A double too small for decimal becomes
            // zero.
            return (decimal)value;
        }
        catch (OverflowException)
        {
            return value > 0 ? decimal.MaxValue : decimal.MinValue;
        }
    }
}
