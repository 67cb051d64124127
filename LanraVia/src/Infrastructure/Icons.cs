/*
 * Maps symbol names to a glyph string and the icon font that draws it. For checks the Fluent table
 * first, then the Segoe UI Symbol table, and otherwise falls back to the Fluent code point also
 * used for "tag". Every answer, including the fallback, is memoised in Cache under the requested
 * name.
 */
namespace LanraVia.Infrastructure;

using System.Windows.Media;

/// <summary>
/// Text holds the character or characters to render and Font the family to render them in; as a
/// record struct it compares by value.
/// </summary>
public readonly record struct Glyph(string Text, FontFamily Font);

public static class Icons
{
    /// <summary>
    /// A comma-separated family name is a WPF fallback chain: glyphs missing from Segoe Fluent
    /// Icons are looked up in Segoe MDL2 Assets.
    /// </summary>
    public static readonly FontFamily Fluent = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    public static readonly FontFamily Symbol = new("Segoe UI Symbol");

    /// <summary>
    /// Private-use code points for the Fluent family. Several names share one code point, such as
    /// outline and filled variants, so they draw the same glyph. Keys use the default comparer, so
    /// lookups are case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, int> FluentGlyphs = new()
    {
        ["trash"] = 0xE74D, ["pencil"] = 0xE70F, ["checkmark"] = 0xE73E, ["checkmark.circle"] = 0xE930, ["checkmark.circle.fill"] = 0xEC61,
        ["checkmark.seal"] = 0xEB95, ["checkmark.seal.fill"] = 0xEB95, ["person.crop.circle"] = 0xE77B, ["person.crop.circle.fill"] = 0xEA8C,
        ["person.fill"] = 0xEA8C, ["person"] = 0xE77B, ["person.badge.clock"] = 0xE823, ["person.badge.plus"] = 0xE8FA, ["person.2.badge.plus"] = 0xE8FA,
        ["person.2"] = 0xE716, ["person.2.fill"] = 0xE716,
        ["minus.circle"] = 0xECC9, ["minus"] = 0xE738, ["plus.circle"] = 0xECC8, ["plus"] = 0xE710,
        ["exclamationmark.triangle"] = 0xE7BA, ["exclamationmark.triangle.fill"] = 0xE7BA, ["exclamationmark.circle"] = 0xE783, ["exclamationmark.circle.fill"] = 0xE783,
        ["xmark.octagon"] = 0xEA39, ["xmark"] = 0xE711, ["xmark.circle.fill"] = 0xEB90,
        ["arrow.triangle.2.circlepath"] = 0xE895, ["repeat"] = 0xE8EE, ["repeat.circle"] = 0xE8EE, ["plus.arrow.trianglehead.clockwise"] = 0xE8EE,
        ["arrow.clockwise"] = 0xE72C, ["lock"] = 0xE72E, ["lock.fill"] = 0xE72E, ["key"] = 0xE8D7,
        ["arrow.left.arrow.right"] = 0xE8AB, ["wand.and.stars"] = 0xF6C7,
        ["sparkles"] = 0xE794, ["target"] = 0xF272,
        ["gearshape"] = 0xE713, ["ellipsis.circle"] = 0xE712, ["ellipsis"] = 0xE712,
        ["chart.line.uptrend.xyaxis"] = 0xEAFC, ["chart.pie.fill"] = 0xEB05,
        ["building.columns"] = 0xE825, ["building.columns.fill"] = 0xE825, ["building.2"] = 0xE731,
        ["square.and.arrow.down"] = 0xE896, ["square.and.arrow.up"] = 0xE898, ["square.and.arrow.up.on.square"] = 0xE72D,
        ["paperclip"] = 0xE723, ["magnifyingglass"] = 0xE721,
        ["house"] = 0xE80F, ["house.fill"] = 0xEA8A,
        ["doc.on.doc"] = 0xE8C8, ["doc"] = 0xE8A5,
        ["cross.case"] = 0xE95E, ["calendar.badge.clock"] = 0xEC92, ["calendar"] = 0xE787,
        ["briefcase"] = 0xE821, ["briefcase.fill"] = 0xEB4E,
        ["bell.badge.fill"] = 0xEA8F, ["bell"] = 0xEA8F, ["bell.slash"] = 0xE7ED,
        ["arrow.right"] = 0xE72A, ["arrow.left"] = 0xE72B,
        ["wrench.and.screwdriver"] = 0xEC7A, ["tray.full.fill"] = 0xE7B8, ["tag"] = 0xE8EC, ["tag.fill"] = 0xE8EC,
        ["star"] = 0xE734, ["star.fill"] = 0xE735, ["star.circle"] = 0xE734, ["star.circle.fill"] = 0xE735,
        ["square.stack.3d.up"] = 0xE81E, ["slider.horizontal.3"] = 0xE9E9, ["plus.rectangle.on.rectangle"] = 0xECCD,
        ["paintpalette"] = 0xE790, ["music.note"] = 0xE8D6, ["list.bullet"] = 0xE8FD,
        ["line.3.horizontal.decrease"] = 0xE71C, ["line.3.horizontal.decrease.circle"] = 0xE71C,
        ["info.circle"] = 0xE946, ["gauge.with.dots.needle.67percent"] = 0xEC4A,
        ["folder.badge.plus"] = 0xE8F4, ["folder"] = 0xE8B7,
        ["figure.run"] = 0xE805, ["eye"] = 0xE890, ["externaldrive.badge.timemachine"] = 0xE81C, ["equal"] = 0xE94E,
        ["cup.and.saucer"] = 0xEC32, ["clock.badge.exclamationmark"] = 0xE823, ["clock"] = 0xE823,
        ["chevron.up"] = 0xE70E, ["chevron.down"] = 0xE70D, ["chevron.left"] = 0xE76B, ["chevron.right"] = 0xE76C,
        ["cart"] = 0xE7BF, ["car"] = 0xE804, ["bolt"] = 0xE945, ["arrowtriangle.up.fill"] = 0xE935, ["arrowtriangle.down.fill"] = 0xE936,
        ["arrow.up.right"] = 0xE8AD, ["arrow.up.circle.fill"] = 0xE74A, ["arrow.down.circle.fill"] = 0xE74B,
        ["arrow.down.right.circle.fill"] = 0xE741, ["arrow.down.left"] = 0xE742,
        ["arrow.up.arrow.down.square"] = 0xE8CB, ["arrow.up.arrow.down"] = 0xE8CB,
        ["bag"] = 0xE719, ["basket"] = 0xEC09, ["drop"] = 0xEB42, ["flame"] = 0xECAD, ["wifi"] = 0xE701, ["phone"] = 0xE717,
        ["bus"] = 0xE806, ["tram"] = 0xE7C0, ["airplane"] = 0xE709, ["gamecontroller"] = 0xE7FC, ["book"] = 0xE82D,
        ["graduationcap"] = 0xE7BE, ["heart"] = 0xEB51, ["leaf"] = 0xE8BE, ["scissors"] = 0xE8C6, ["creditcard"] = 0xE8C7, ["printer"] = 0xE749,
        ["arrow.uturn.backward"] = 0xE7A7, ["questionmark.circle"] = 0xE9CE, ["envelope"] = 0xE715, ["link"] = 0xE71B, ["globe"] = 0xE774,
        ["power"] = 0xE7E8, ["arrow.down.doc"] = 0xE896, ["photo"] = 0xE91B, ["camera"] = 0xE722, ["laptopcomputer"] = 0xE7F8, ["eye.slash"] = 0xED1A
    };

    /// <summary>
    /// Standard Unicode code points drawn with Segoe UI Symbol; most are above 0xFFFF, so
    /// ConvertFromUtf32 returns a two-char surrogate pair for them.
    /// </summary>
    private static readonly Dictionary<string, int> SymbolGlyphs = new()
    {
        ["fork.knife"] = 0x1F374, ["eurosign.circle"] = 0x20AC, ["bitcoinsign.circle"] = 0x20BF, ["wallet.bifold"] = 0x1F45B, ["tshirt"] = 0x1F455,
        ["theatermasks"] = 0x1F3AD, ["fuelpump"] = 0x26FD, ["bicycle"] = 0x1F6B2, ["wineglass"] = 0x1F377, ["film"] = 0x1F3AC, ["pills"] = 0x1F48A,
        ["pawprint"] = 0x1F43E, ["gift"] = 0x1F381, ["banknote"] = 0x1F4B5, ["hammer"] = 0x1F528, ["umbrella"] = 0x2602, ["sailboat"] = 0x26F5,
        ["chart.bar.fill"] = 0x1F4CA
    };

    /// <summary>
    /// Grows by one entry per distinct name requested; unknown names are cached with the fallback
    /// as well.
    /// </summary>
    private static readonly Dictionary<string, Glyph> Cache = [];

    public static Glyph For(string symbol)
    {
        // Null becomes the empty key, which neither table contains, so it gets the fallback glyph
        // instead of a Dictionary null-key exception.
        symbol ??= "";
        if (Cache.TryGetValue(symbol, out var cached)) return cached;

        Glyph result;
        // Fluent is checked first, so a name present in both tables would use the Fluent glyph.
        if (FluentGlyphs.TryGetValue(symbol, out var fluent))
        {
            // All Fluent values are below 0x10000, so each converts to a single char.
            result = new Glyph(char.ConvertFromUtf32(fluent), Fluent);
        }
        else if (SymbolGlyphs.TryGetValue(symbol, out var legacy))
        {
            result = new Glyph(char.ConvertFromUtf32(legacy), Symbol);
        }
        else
        {
            // Unknown names get the same code point as "tag", in the Fluent family.
            result = new Glyph(char.ConvertFromUtf32(0xE8EC), Fluent);
        }

        // The assignment stores the result and returns it in one expression.
        return Cache[symbol] = result;
    }
}
