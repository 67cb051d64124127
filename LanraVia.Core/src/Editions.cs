namespace LanraVia.Core;

/// <summary>
/// Nomi e proprietà delle edizioni, da quella gratuita a quelle a pagamento.
/// </summary>
public static class Editions
{
    /// <summary>
    /// Any value that is not Pro or Advanced, including Base, shows the free name.
    /// </summary>
    public static string DisplayName(this Edition edition) => edition switch
    {
        Edition.Pro => L.T("Pro"),
        Edition.Advanced => L.T("Avanzato"),
        _ => L.T("Gratuito"),
    };

    /// <summary>
    /// Every edition except Base counts as paid, including values not listed in All.
    /// </summary>
    public static bool IsPaid(this Edition edition) => edition != Edition.Base;

    public static readonly IReadOnlyList<Edition> All = [Edition.Base, Edition.Pro, Edition.Advanced];
}
