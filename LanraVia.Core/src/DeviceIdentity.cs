using System.Security.Cryptography;
using System.Text;

namespace LanraVia.Core;

/// <summary>
/// The identity of the Mac for licenses and activations. The licensing service must derive
/// the same code from the same UUID, otherwise it does not recognize the device as the one
/// activated. If you change a character here, change it in sync everywhere.
/// </summary>
public static class DeviceIdentity
{
    /// <summary>
    /// Device code: the first 80 bits of SHA-256 made from the platform UUID,
    /// deterministic and without exposing the original identifier.
    /// Hexadecimal upper case, 20 characters.
    /// </summary>
    public static string Code(string platformUuid) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes("LanraVia-device:" + platformUuid.ToUpperInvariant())),
        0, 10);

    /// <summary>Code in groups of four characters, easier to read and to type.</summary>
    public static string Formatted(string code)
    {
        // Example: a 20-character code gives five groups, "AAAA-BBBB-CCCC-DDDD-EEEE"; a length not
        // divisible by four leaves a shorter last group.
        var groups = new List<string>();
        // An empty code yields no groups and returns an empty string.
        for (var index = 0; index < code.Length; index += 4)
            groups.Add(code.Substring(index, Math.Min(4, code.Length - index)));
        return string.Join("-", groups);
    }

    /// <summary>Keeps of a free text only hexadecimal characters, in upper case.</summary>
    public static string Normalized(string text) => new(text.ToUpperInvariant().Where(Uri.IsHexDigit).ToArray());

    /// <summary>A valid code is 20 hexadecimal upper characters; it does not accept grouping.</summary>
    public static bool IsValid(string code) => code.Length == 20
        && code.All(c => Uri.IsHexDigit(c) && !char.IsLower(c));
}
