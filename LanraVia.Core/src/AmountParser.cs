namespace LanraVia.Core;

/// <summary>
/// Parses a formatted amount whose decimal and thousands separators may follow
/// either European or US convention.
/// </summary>
public static class AmountParser
{
    /// <summary>
    /// One or two digits after the last separator make it the decimal separator;
    /// exactly three digits make it a thousands separator. Thousands groups
    /// before must be a leading group of one to three digits followed by groups
    /// of three. Anything else fails the parse.
    /// </summary>
    public static decimal? Parse(string? text)
    {
        // Drop whitespace and the euro sign between digits.
        var s = new string((text ?? "").Where(c => !char.IsWhiteSpace(c) && c != '€').ToArray());
        // A sign or a letter fails the check, so a negative amount gives null.
        if (s.Length == 0 || !s.All(c => char.IsAsciiDigit(c) || IsSeparator(c)))
        {
            return null;
        }

        // With ',' and '.' we don't know yet which one is decimal separator.
        var fraction = "";
        var integer = s;
        // Only the last separator decides whether it is the decimal or the thousands mark.
        var lastSeparator = s.LastIndexOfAny(new[] { ',', '.' });
        if (lastSeparator >= 0)
        {
            var numDigits = s.Length - lastSeparator - 1;
            // "1.234,56" splits into fraction "56" and integer "1.234". A separator at the end, or
            // four digits after it, gives null.
            if (numDigits == 1 || numDigits == 2)
            {
                // Exactly one or two digits after: Cents.
                fraction = s[(lastSeparator + 1)..];
                integer = s[..lastSeparator];
                // A decimal separator may occur only once, so "1,234,56" gives null.
                if (integer.Contains(s[lastSeparator]))
                {
                    return null;
                }
            }
            else if (numDigits != 3)
            {
                return null;
            }
        }

        // The integer part carries all thousands separators.
        var groups = integer.Split(',').SelectMany(part => part.Split('.')).ToList();
        // ",123" has an empty leading group and "1,23.456" has a short group, so both fail.
        if (groups.Count > 1 && (groups[0].Length < 1 || groups[0].Length > 3 || !groups.Skip(1).All(group => group.Length == 3)))
        {
            return null;
        }

        var intPart = string.Concat(groups);
        // An empty integer part becomes "0", so ".5" gives 0.5. A value beyond the decimal range
        // fails TryParse and gives null.
        return decimal.TryParse((intPart.Length == 0 ? "0" : intPart) + "." + (fraction.Length == 0 ? "0" : fraction), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? d
            : null;
    }

    internal static bool IsSeparator(char character) => character == ',' || character == '.';
}
