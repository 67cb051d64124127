namespace LanraVia.Core;

/// <summary>How a file writes day, month and year in its date values.</summary>
public enum DateOrder
{
    /// <summary>15/06/26 — day first, the way Italy writes dates.</summary>
    DayMonthYear,

    /// <summary>2026-06-15 — the format LanraVia writes itself.</summary>
    YearMonthDay,

    /// <summary>06/15/26 — month first.</summary>
    MonthDayYear,

    /// <summary>Not chosen: the importer guesses the order from the file's dates.</summary>
    Automatic
}
