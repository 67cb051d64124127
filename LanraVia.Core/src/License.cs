namespace LanraVia.Core;

/// <summary>
/// Il livello attivo, con i dati dell’attestato da cui deriva quando c’è.
/// </summary>
public sealed record License
{
    public static readonly License Free = new(Edition.Base);

    public License(Edition edition)
    {
        Edition = edition;
    }

    public License(LicenseInfo info)
    {
        Edition = info.Edition;
        Info = info;
    }

    public Edition Edition { get; }

    /// <summary>
    /// I dati dell’attestato, quando ce n’è uno.
    /// </summary>
    public LicenseInfo? Info { get; }

    /// <summary>
    /// This uses the enum order of Edition, so Advanced allows every Pro feature.
    /// </summary>
    public bool Allows(PaidFeature feature) => Edition >= feature.RequiredEdition();

    /// <summary>
    /// Vero quando c’è un attestato e questo non ha una data di scadenza.
    /// </summary>
    public bool IsPerpetual => Info is { ExpiresAt: null };

    /// <summary>
    /// Il titolo da mostrare per una licenza senza scadenza, se la sua edizione ne ha uno.
    /// </summary>
    public string? PerpetualTitle => IsPerpetual ? Edition switch
    {
        Edition.Pro => "Supporter ⚡\uFE0F",
        Edition.Advanced => "Founder ❤\uFE0F",
        _ => null,
    } : null;

    /// <summary>
    /// Quanti profili può avere questa copia, somma del diritto incluso nel livello e dei
    /// pacchetti extra che le appartengono.
    /// </summary>
    public int AllowedProfiles(IEnumerable<ProfileAddonInfo> addons)
    {
        // Editions without ManagedProfiles get 0, even if they have add-ons.
        if (!Allows(PaidFeature.ManagedProfiles)) return 0;
        // With no Info, only add-ons whose LicenseId is null are counted. For example, 1 included
        // profile plus add-ons of 2 and 3 gives 6.
        var extra = addons.Where(addon => addon.LicenseId == Info?.Id).Sum(addon => addon.Profiles);
        return IncludedProfiles + extra;
    }

    /// <summary>Quanti profili sono inclusi quando il livello permette di gestire i profili.</summary>
    public const int IncludedProfiles = 1;
}
