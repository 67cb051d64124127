using System.Text.Json.Nodes;

namespace LanraVia.Core;

/// <summary>
/// un periodo di disoccupazione; la fine `null` significa ancora aperto,
/// e il giorno di inizio e quello di fine sono compresi nel periodo
/// </summary>
public sealed record UnemploymentPeriod
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateTime Start { get; init; }
    public DateTime? End { get; init; }
    public string Note { get; init; } = "";

    /// <summary>se il giorno sta dentro il periodo, estremi compresi</summary>
    public bool Contains(DateTime date)
    {
        // Compares whole days, so any time on the end day is inside.
        var day = Cal.StartOfDay(date);
        if (day < Cal.StartOfDay(Start)) return false;
        return End is DateTime end ? day <= Cal.StartOfDay(end) : true;
    }

    /// <summary>se il periodo comprende oggi</summary>
    public bool IsCurrent => Contains(Cal.Now);

    /// <summary>se il periodo ha giorni in comune con l'intervallo, aperto alla fine</summary>
    public bool Overlaps(DateInterval interval)
    {
        var periodStart = Cal.StartOfDay(Start);
        // The end is moved to the start of the next day so the half-open comparison includes the
        // whole last day; an open period runs to the distant future.
        DateTime periodEnd = End is DateTime end
            ? Cal.AddDaysSafe(Cal.StartOfDay(end), 1)
            : Cal.DistantFuture;
        // Both ranges are half-open, so a period ending the day before the interval starts does
        // not overlap.
        return periodStart < interval.End && periodEnd > interval.Start;
    }

    public JsonObject ToJson() => J.Obj(
        ("id", J.Id(Id)), ("start", J.Date(Start)), ("end", J.OptDate(End)), ("note", J.Str(Note)));

    /// <summary>
    /// A missing note reads as empty and a missing end as an open period; id and start are
    /// required.
    /// </summary>
    public static UnemploymentPeriod FromJson(JsonObject json) => new()
    {
        Id = J.ReqId(json, "id"),
        Start = J.ReqDate(json, "start"),
        End = J.GetDate(json, "end"),
        Note = J.GetStr(json, "note") ?? ""
    };
}
