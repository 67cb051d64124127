/*
 * Represents license status as nested cases: free, awaiting activation with license info, or
 * active with its activation.
 */
namespace LanraVia.ViewModels;

public abstract record LicenseState
{
    public sealed record Free : LicenseState;
    public sealed record NeedsActivation(Core.LicenseInfo Info) : LicenseState;
    public sealed record Active(Core.LicenseInfo Info, Core.Activation Activation) : LicenseState;
}
