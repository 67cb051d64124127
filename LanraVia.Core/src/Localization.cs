using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;

namespace LanraVia.Core;

/// <summary>
/// Localization strings and translation. The language is chosen in the preferences; a key
/// missing from the active language's catalog is displayed unchanged.
/// </summary>
public static partial class L
{
    /// <summary>
    /// Language selected in the preferences ("it" or "en"). Defaults to the app's Italian.
    /// </summary>
    public static string Language { get; private set; } = "it";

    /// <summary>
    /// Culture for dates, numbers and currency. It defaults to the base (Italian) one; set by
    /// <see cref="SetLanguage"/> to the system culture when it matches the chosen language,
    /// otherwise to it-IT or en-GB.
    /// </summary>
    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("it-IT");

    /// <summary>
    /// All strings loaded from the catalogs (<c>LanraVia.Strings.json</c>, <c>LanraVia.Strings.windows.json</c>): maps language
    /// -> key -> node (<see cref="JsonValue"/> for simple strings, <see cref="JsonObject"/> for
    /// plurals). Immutable once loaded; <see cref="SetLanguage"/> changes the active language
    /// without reloading. Computed on first access, so after the resources are available.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, JsonNode>> Tables = LoadTables();

    /// <summary>
    /// Sets the language used for localization and the formatting culture, then resets the
    /// derived formatting caches.
    /// </summary>
    public static void SetLanguage(string language, CultureInfo? system = null)
    {
        // Any value other than "en", including null or a region form like "en-US", falls back to
        // Italian, so Language is only ever "it" or "en".
        Language = language == "en" ? "en" : "it";
        var runtime = system ?? CultureInfo.CurrentCulture;
        // A neutral culture such as "en" carries no region, so it is skipped in favour of a
        // specific one; a system "en-US" is kept when English is chosen, while a system "fr-FR"
        // yields it-IT or en-GB.
        Culture = runtime.TwoLetterISOLanguageName == Language && !runtime.IsNeutralCulture
            ? runtime
            : CultureInfo.GetCultureInfo(Language == "it" ? "it-IT" : "en-GB");
        // The cached money format was cloned from the previous culture and would keep its old
        // separators without this reset.
        Fmt.Reset();
    }

    /// <summary>The localized string for the key in the active language; if missing, the key itself.</summary>
    public static string T(string key) => Format(Lookup(key, null), Array.Empty<object>());

    /// <summary>
    /// The localized string for the key (the key itself when missing), with the placeholders
    /// ('%@', '%ld', '%lld', '%lu', '%llu', '%d', '%i', '%u', matched by <see cref="Placeholder"/>)
    /// replaced in order by the formatted arguments, in the current culture.
    /// The first integer argument drives the plural: the entry may be a string (same translation
    /// for singular and plural) or an object "one"/"other" ("one" for a count of 1 when present,
    /// otherwise "other").
    /// </summary>
    public static string F(string key, params object?[] args)
    {
        // Only int and long arguments count: a decimal or double amount never selects the plural
        // form, and with no integer the "other" form is used.
        long? count = null;
        foreach (var arg in args)
        {
            if (arg is int n) { count = n; break; }
            if (arg is long l) { count = l; break; }
        }
        return Format(Lookup(key, count), args);
    }

    /// <summary>Whether the English catalog contains the key.</summary>
    public static bool HasEnglish(string key) => Tables["en"].ContainsKey(key);

    /// <summary>
    /// The catalog's original English string for a key (entry or plural's "other"), <see langword="null"/>
    /// when missing. Internal, for the catalog round trip test.
    /// </summary>
    internal static string? English(string key) => Tables["en"].GetValueOrDefault(key) switch
    {
        JsonValue value => value.GetValue<string>(),
        JsonObject map => map["other"]?.GetValue<string>(),
        _ => null
    };

    /// <summary>Catalog keys in English (design-time test).</summary>
    internal static IEnumerable<string> EnglishKeys => Tables["en"].Keys;

    private static string Lookup(string key, long? count)
    {
        // A key missing from the active catalog is not looked up in the other language; the key
        // text itself is shown.
        if (!Tables.TryGetValue(Language, out var current) ||
            !current.TryGetValue(key, out var node)) return key;
        if (node is JsonValue text) return text.GetValue<string>();
        if (node is JsonObject map)
        {
            // Only an exact count of 1 picks "one"; 0, 2 and negative counts all use "other", as
            // does a count of 1 when the entry has no "one".
            var category = count == 1 && map.ContainsKey("one") ? "one" : "other";
            return map[category]?.GetValue<string>() ?? key;
        }
        return key;
    }

    /// <summary>'%@' or '%ld'/'%lld'/'%lu'/'%llu'/'%d'/'%i'/'%u' placeholder, with an optional positional
    /// index (for example 1$, 2$), or the escaped text "%%": an escaped argument must be replaced with a
    /// plain percent, never consuming an argument.</summary>
    [System.Text.RegularExpressions.GeneratedRegex("%%|%(?:(\\d+)\\$)?(@|lld|llu|ld|lu|d|i|u)")]
    private static partial System.Text.RegularExpressions.Regex Placeholder();

    /// <summary>Replaces the placeholders with the formatted arguments, in the current culture. Placeholders
    /// without a matching argument are left as they are.</summary>
    public static string Format(string template, object?[] args)
    {
        // Fast path: with no '%' there is nothing to replace or unescape, so the template is
        // returned unchanged.
        if (template.IndexOf('%') < 0) return template;
        var next = 0;
        return Placeholder().Replace(template, match =>
        {
            // "%%" is matched before the argument rules so it never advances the sequential
            // counter.
            if (match.Value == "%%") return "%";
            // Indexed placeholder: 1-based, independent of the sequential counter.
            var index = match.Groups[1].Success
                ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) - 1
                : next++;
            // A positional "0$" gives index -1 and an out-of-range index keeps the placeholder
            // text rather than throwing.
            if (index < 0 || index >= args.Length) return match.Value;
            return args[index] switch
            {
                null => "",
                string text => text,
                int number => number.ToString(Culture),
                long number => number.ToString(Culture),
                IFormattable formattable => formattable.ToString(null, Culture),
                var other => other.ToString() ?? ""
            };
        });
    }

    /// <summary>Loads all catalogs from the embedded resources: <c>LanraVia.Strings.json</c> first, then
    /// the Windows-specific keys of <c>LanraVia.Strings.windows.json</c>.</summary>
    private static Dictionary<string, Dictionary<string, JsonNode>> LoadTables()
    {
        // Only "en" and "it" tables exist; top-level catalog keys for other languages are ignored
        // below.
        var tables = new Dictionary<string, Dictionary<string, JsonNode>>
        {
            ["en"] = new(StringComparer.Ordinal),
            ["it"] = new(StringComparer.Ordinal),
        };
        var assembly = typeof(L).Assembly;
        // Windows-only keys (catalog file name, keys) added after the shared ones.
        foreach (var file in new[] { "LanraVia.Strings.json", "LanraVia.Strings.windows.json" })
        {
            // A missing resource is skipped, so an absent Windows catalog leaves only the shared
            // strings loaded.
            using var stream = assembly.GetManifestResourceStream(file);
            if (stream is null) continue;
            if (JsonNode.Parse(stream) is not JsonObject root) continue;
            foreach (var (key, node) in root)
            {
                if (node is not JsonObject values || !tables.TryGetValue(key, out var table)) continue;
                foreach (var (text, value) in values)
                    if (value is not null) table[text] = value.DeepClone();
            }
        }
        return tables;
    }
}

/// <summary>Number/date/amount formatting in the current localization culture, chosen by the user in the
/// preferences (defaults to the app's Italian). Derived caches are reset on
/// the culture change (<see cref="L.SetLanguage"/>).</summary>
public static class Fmt
{
    /// <summary>
    /// Built lazily from L.Culture and cleared by Reset, so it always matches the current culture
    /// after SetLanguage.
    /// </summary>
    private static NumberFormatInfo? money;

    /// <summary>Resets the derived caches (rebuilt on first use). Called by <see cref="L.SetLanguage"/>.</summary>
    internal static void Reset()
    {
        money = null;
    }

    /// <summary>Amounts in this app are in euros; the
    /// culture only changes the grouping/decimal separators, never the symbol.</summary>
    private static NumberFormatInfo Money
    {
        get
        {
            if (money is not null) return money;
            // The culture's NumberFormat may be read-only; cloning gives a writable copy so the
            // symbol can be changed without touching the shared culture.
            var info = (NumberFormatInfo)L.Culture.NumberFormat.Clone();
            info.CurrencySymbol = "€";
            info.CurrencyDecimalDigits = 2;
            return money = info;
        }
    }

    public static string Currency(decimal value) => value.ToString("C2", Money);

    /// <summary>Formats an amount in the given currency (for example "RSD"), using the code as the
    /// currency symbol with the current culture's separators and layout.</summary>
    public static string CurrencyIn(decimal value, string code)
    {
        // Cloned again so the per-call code does not overwrite the cached euro symbol.
        var info = (NumberFormatInfo)Money.Clone();
        info.CurrencySymbol = code;
        return value.ToString("C2", info);
    }

    /// <summary>
    /// Rounds first with AwayFromZero so 2.5 becomes 3 rather than the banker's 2.
    /// </summary>
    public static string CurrencyWhole(decimal value) => decimal.Round(value, 0, MidpointRounding.AwayFromZero).ToString("C0", Money);

    /// <summary>Amount with an explicit sign: "+€x" positive, "-€x" negative (sign before the symbol, for example in the
    /// amounts of a ticket or the net balance of the month). Zero with <paramref name="showZero"/> at false: the plain amount without sign.</summary>
    public static string CurrencySigned(decimal value, bool showZero = true)
    {
        // With showZero true, zero is shown as "+" followed by the zero amount.
        if (value == 0 && !showZero) return Currency(0);
        var text = Currency(Math.Abs(value));
        return (value < 0 ? "-" : "+") + text;
    }

    /// <summary>Editable value (for form fields): the culture's decimal separator and no thousands grouping.
    /// Default two decimals.</summary>
    public static string Editable(decimal value, int minFractions = 2, int maxFractions = 2)
    {
        // Rounding happens before formatting so "#" positions never show more than maxFractions
        // digits; for example 1.005 with two decimals gives 1.01.
        var clamped = decimal.Round(value, maxFractions, MidpointRounding.AwayFromZero);
        var pattern = "0." + new string('0', minFractions) + new string('#', Math.Max(0, maxFractions - minFractions));
        // With no decimals the pattern must not end in a bare '.'; the TrimEnd below also covers
        // minFractions equal to maxFractions being zero.
        if (maxFractions == 0) pattern = "0";
        var info = (NumberFormatInfo)L.Culture.NumberFormat.Clone();
        // Grouping is removed so the text can be typed back and parsed without separators; for
        // example 1234.5 becomes "1234,50" in it-IT.
        info.NumberGroupSeparator = "";
        return clamped.ToString(pattern.TrimEnd('.'), info);
    }

    /// <summary>Fraction (0.1234) as a rounded integer percentage: "12%", with "+" for positive values when
    /// <paramref name="signed"/> is true; negative values always carry "-".</summary>
    public static string Percent(double fraction, bool signed = false)
    {
        // Example: 0.125 gives 12.5, rounded away from zero to 13, shown as "13%".
        var percent = Math.Round(fraction * 100, MidpointRounding.AwayFromZero);
        var magnitude = Math.Abs(percent).ToString("0", L.Culture) + "%";
        // A fraction such as -0.004 rounds to -0 and still compares equal to zero, so no sign is
        // added.
        if (!signed) return (percent < 0 ? "-" : "") + magnitude;
        return percent switch { < 0 => "-" + magnitude, > 0 => "+" + magnitude, _ => magnitude };
    }

    /// <summary>Number in thousands/millions (compact, axes of the charts): "1,2 Mln", "890K" (rounded to integer
    /// from 10 units onwards), without decimals below the thousand.</summary>
    public static string Compact(double value)
    {
        var abs = Math.Abs(value);
        string Scaled(double divisor, string suffix)
        {
            var scaled = value / divisor;
            // The threshold uses the magnitude, so negatives follow the same rule: 1,250,000 gives
            // "1,3 Mln" in Italian, and 15,400 gives "15K".
            var digits = abs / divisor >= 10 ? "0" : "0.#";
            return scaled.ToString(digits, L.Culture) + suffix;
        }
        if (abs >= 1_000_000) return Scaled(1_000_000, L.Language == "it" ? " Mln" : "M");
        if (abs >= 1_000) return Scaled(1_000, "K");
        return value.ToString("0", L.Culture);
    }

    /// <summary>Whether the current culture writes the date month-first (month day, year): recognized
    /// from the short date pattern; otherwise day-month-year.</summary>
    private static bool MonthFirst => L.Culture.DateTimeFormat.ShortDatePattern.TrimStart().StartsWith('M');

    public static string DateLong(DateTime date) => date.ToString(MonthFirst ? "MMMM d, yyyy" : "d MMMM yyyy", L.Culture);

    public static string DateAbbreviated(DateTime date) => Trim(date.ToString(MonthFirst ? "MMM d, yyyy" : "d MMM yyyy", L.Culture));

    public static string DateTimeShort(DateTime date) => DateLong(date) + ", " + date.ToString(L.Culture.DateTimeFormat.ShortTimePattern, L.Culture);

    public static string MonthYear(DateTime date) => Capitalized(date.ToString("MMMM yyyy", L.Culture));

    public static string MonthAbbreviatedYear(DateTime date) => Trim(date.ToString("MMM yyyy", L.Culture));

    public static string MonthAbbreviated(DateTime date) => Trim(date.ToString("MMM", L.Culture));

    public static string MonthName(DateTime date) => date.ToString("MMMM", L.Culture);

    public static string DayMonth(DateTime date) => date.ToString(MonthFirst ? "MMMM d" : "d MMMM", L.Culture);

    public static string DayMonthAbbreviated(DateTime date) => Trim(date.ToString(MonthFirst ? "MMM d" : "d MMM", L.Culture));

    public static string Weekday(DateTime date) => date.ToString("dddd", L.Culture);

    public static string Time(DateTime date) => date.ToString(L.Culture.DateTimeFormat.ShortTimePattern, L.Culture);

    /// <summary>Removes the dots of the abbreviations ("jul 15" not "jul. 15").</summary>
    private static string Trim(string text) => text.Replace(".", "", StringComparison.Ordinal);

    /// <summary>
    /// Only the first character is upper-cased because Italian month names are lower case, for
    /// example "marzo 2024" becomes "Marzo 2024".
    /// </summary>
    private static string Capitalized(string text) => text.Length == 0 ? text : char.ToUpper(text[0], L.Culture) + text[1..];

    /// <summary>Key yyyy-MM-dd (invariant), independent from the display culture.</summary>
    public static string IsoDay(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Folds the text (lowercase, no diacritics) for searches: "TIM" matches "Tim",
    /// "café" matches "Cafè", with normalization independent from the culture.</summary>
    public static string Folded(string text)
    {
        var decomposed = text.Normalize(NormalizationForm.FormD);
        var builder = new System.Text.StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) builder.Append(ch);
        // Marks are dropped in the decomposed form and the rest recomposed before lowering, so "è"
        // and "é" both fold to "e".
        return builder.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }

    public static bool SameText(string a, string b) => Folded(a) == Folded(b);

    public static bool ContainsText(string text, string part) => Folded(text).Contains(Folded(part), StringComparison.Ordinal);
}
