/*
 * Fixed palette of named colours, each built from a 24-bit RGB value passed to Theme.Hex with 255
 * as the second argument.
 */
namespace LanraVia.Infrastructure;

using System.Windows.Media;

public static class Tints
{
    /// <summary>
    /// Static readonly fields are computed once, when the class is first used.
    /// </summary>
    public static readonly Color Blue = Theme.Hex(0x007AFF, 255);
    public static readonly Color Purple = Theme.Hex(0xAF52DE, 255);
    public static readonly Color Red = Theme.Hex(0xFF3B30, 255);
    public static readonly Color Gray = Theme.Hex(0x8E8E93, 255);
    public static readonly Color Orange = Theme.Hex(0xFF9500, 255);
    public static readonly Color Pink = Theme.Hex(0xFF2D55, 255);
    public static readonly Color Teal = Theme.Hex(0x30B0C7, 255);
    public static readonly Color Indigo = Theme.Hex(0x5856D6, 255);
    public static readonly Color Green = Theme.Hex(0x34C759, 255);
    public static readonly Color Mint = Theme.Hex(0x00C7BE, 255);
    public static readonly Color Cyan = Theme.Hex(0x32ADE6, 255);
    public static readonly Color Yellow = Theme.Hex(0xF5B800, 255);
    public static readonly Color Brown = Theme.Hex(0xA2845E, 255);
}
