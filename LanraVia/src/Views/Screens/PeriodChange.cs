namespace LanraVia.Views.Screens;

/// <summary>How much a figure changed from one period to the next.</summary>
public static class PeriodChange
{
    /// <summary>The change as a fraction of the earlier figure (0.1 is 10% more); null when there was nothing before to compare with.</summary>
    public static double? Change(decimal before, decimal now) =>
        before == 0 ? null : (double)((now - before) / Math.Abs(before));
}
