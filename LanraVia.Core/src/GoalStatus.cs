namespace LanraVia.Core;

/// <summary>Where a savings goal stands against its deadline and pace.</summary>
public enum GoalStatus
{
    /// <summary>The saved amount has reached the target.</summary>
    Completed,

    /// <summary>The goal has no deadline, so it is never on or off pace.</summary>
    NoDeadline,

    /// <summary>At the goal's current monthly saving pace it is reached on time.</summary>
    OnTrack,

    /// <summary>At the current pace it is not reached until after the deadline.</summary>
    Behind,

    /// <summary>The deadline has passed and the goal is still unfinished.</summary>
    Overdue
}
