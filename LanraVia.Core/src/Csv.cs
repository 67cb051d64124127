/*
 * Turns raw CSV bytes into text, splits that text into rows of fields, and writes rows back out.
 * Decode produces the string that Parse reads. Parse strips a leading BOM and, when no delimiter
 * is given, asks DetectDelimiter, which scans only up to the first unquoted line break. Line
 * reverses Parse's quoting by doubling quotes inside quoted fields.
 */
namespace LanraVia.Core;

using System.Text;

/// <summary>
/// CSV helpers: decoding, BOM, RFC 4180 quoting, delimiter detection
/// (';' and ',' and tab).
/// </summary>
public static class Csv
{
    private static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);

    /// <summary>
    /// Decodes UTF-8 strictly, falling back to Windows-1252 for any byte
    /// sequence that is not valid UTF-8.
    /// </summary>
    public static string Decode(byte[] data)
    {
        try
        {
            // The strict encoder throws on invalid bytes instead of substituting them, and that
            // exception is what triggers the Windows-1252 fallback.
            return StrictUtf8.GetString(data);
        }
        catch (DecoderFallbackException)
        {
            // On .NET Core, code page 1252 can only be fetched after this provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1252).GetString(data);
        }
    }

    /// <summary>
    /// Picks the delimiter from the first line, counting only outside quoted
    /// fields.
    /// </summary>
    public static char DetectDelimiter(string text)
    {
        var counts = new Dictionary<char, int>() { [';'] = 0, [','] = 0, ['\t'] = 0 };
        var inQuotes = false;
        foreach (var character in text)
        {
            // A quote flips the state wherever it appears, so a line break inside quotes does not
            // end the first line.
            if (character == '"')
            {
                inQuotes = !inQuotes;
            }
            if (!inQuotes && IsNewline(character))
            {
                break;
            }
            if (!inQuotes && counts.ContainsKey(character))
            {
                counts[character]++;
            }
        }
        // Ties go to ';', and tab or ',' wins only with a strictly higher count. For example,
        // "a;b,c" counts one each and yields ';'. A line with none of them yields ','.
        var best = ';';
        foreach (var candidate in new[] { '\t', ',' })
        {
            if (counts[candidate] > counts[best])
            {
                best = candidate;
            }
        }
        return counts[best] <= 0 ? ',' : best;
    }

    public static List<List<string>> Parse(string text, char? delimiter = null)
    {
        if (text.StartsWith('\uFEFF'))
        {
            text = text[1..];
        }
        var separator = delimiter ?? DetectDelimiter(text);
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();

        void EndRow()
        {
            row.Add(field.ToString());
            // Rows whose fields are all empty or blank, such as blank lines or ";;", are dropped.
            if (row.Any(item => item.Trim(' ', '\t').Length > 0))
            {
                rows.Add(row);
            }
            // A fresh list is needed because the finished row object may now be held by rows.
            row = [];
            field.Clear();
        }

        var quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            var character = text[i];
            char? next = i + 1 < text.Length ? text[i + 1] : null;
            if (quoted)
            {
                if (character == '"')
                {
                    // Inside quotes, a doubled quote stands for one literal quote, and the second
                    // one is skipped.
                    if (next == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted = false;
                    }
                }
                else
                {
                    field.Append(character);
                }
                continue;
            }
            // A quote opens quoting only at the start of a field; a quote in mid-field is kept as
            // text.
            if (character == '"' && field.Length == 0)
            {
                quoted = true;
                continue;
            }
            if (character == separator)
            {
                row.Add(field.ToString());
                field.Clear();
                continue;
            }
            if (IsNewline(character))
            {
                // CRLF counts as a single line end rather than producing an extra empty row.
                if (character == '\r' && next == '\n')
                {
                    i++;
                }
                EndRow();
                continue;
            }
            field.Append(character);
        }
        // Text that ends with a line break leaves both empty here, so no extra row is added.
        if (field.Length > 0 || row.Count > 0)
        {
            EndRow();
        }
        return rows;
    }

    /// <summary>
    /// The characters treated as line terminators.
    /// </summary>
    internal static bool IsNewline(char character) => character switch
    {
        '\n' or '\v' or '\f' or '\r' or '\u0085' or '\u2028' or '\u2029' => true,
        _ => false,
    };

    /// <summary>
    /// Fields holding the delimiter, a quote or a line terminator are wrapped in quotes with inner
    /// quotes doubled, so say "hi" becomes "say ""hi""".
    /// </summary>
    public static string Line(IEnumerable<string> fields, char delimiter)
        => string.Join(delimiter, fields.Select(field => field.Any(character => character == delimiter || character == '"' || IsNewline(character))
            ? "\"" + field.Replace("\"", "\"\"") + "\""
            : field));
}
