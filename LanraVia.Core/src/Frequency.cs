namespace LanraVia.Core;

/// <summary>How often a recurring entry repeats.</summary>
public enum Frequency
{
    /// <summary>Every 7 days.</summary>
    Weekly,

    /// <summary>The same day of each month.</summary>
    Monthly,

    /// <summary>The same day every three months.</summary>
    Quarterly,

    /// <summary>The same date each year.</summary>
    Yearly
}
