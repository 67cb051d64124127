namespace LanraVia.Infrastructure;

using System.Windows.Markup;
using LanraVia.Core;

/// Estensione di markup per usare L.T() in XAML: {l:T key}.
[MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension : MarkupExtension
{
    public TExtension() { }
    /// <summary>
    /// Supports the positional form {l:T SomeKey}. ConstructorArgument ties it to Key so XAML
    /// serialisation round-trips.
    /// </summary>
    public TExtension(string key) => Key = key;

    [ConstructorArgument("key")]
    public string Key { get; set; } = "";

    /// <summary>
    /// Resolved once, when the XAML loads. Changing the language afterwards does not update text
    /// that is already shown.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => L.T(Key);
}
