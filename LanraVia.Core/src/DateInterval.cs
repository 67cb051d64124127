namespace LanraVia.Core;

/// <summary>A span of time, half-open: <see cref="Start"/> is inside it, <see cref="End"/> is not.</summary>
public readonly record struct DateInterval(DateTime Start, DateTime End)
{
    public bool Includes(DateTime date) => date >= Start && date < End;
}
