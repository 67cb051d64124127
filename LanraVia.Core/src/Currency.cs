using System.Text.Json.Nodes;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Xml;

namespace LanraVia.Core;

/// <summary>le monete supportate oltre all'euro</summary>
public static class Currencies
{
    /// <summary>le monete con il cambio dell'euro</summary>
    public static readonly IReadOnlyList<string> Supported =
    [
        "USD", "GBP", "CHF", "JPY", "CAD", "AUD", "NZD", "SEK", "NOK", "DKK", "PLN", "CZK",
        "HUF", "RON", "BGN", "ISK", "TRY", "CNY", "HKD", "SGD", "KRW", "INR", "IDR", "MYR",
        "PHP", "THB", "ILS", "MXN", "BRL", "ZAR"
    ];
}

/// <summary>
/// i cambi della BCE: per ogni giorno, quante unità di ciascuna moneta vale un euro
/// </summary>
public sealed class ExchangeRates(Dictionary<string, Dictionary<string, decimal>>? days = null)
{
    /// <summary>
    /// Keyed by ISO day text, then by currency code; each value is units of that currency per euro.
    /// </summary>
    public Dictionary<string, Dictionary<string, decimal>> Days { get; } = days ?? [];

    /// <summary>quante unità della moneta vale un euro, il cambio del giorno o il più vicino nei sette giorni prima</summary>
    public decimal? Rate(string currency, DateTime date)
    {
        if (currency == "EUR") return 1;
        // Walks back up to seven days (eight dates counting today) to cover weekends and holidays
        // without published rates.
        for (var step = 0; step <= 7; step++)
        {
            var day = Fmt.IsoDay(date.AddDays(-step));
            if (Days.TryGetValue(day, out var rates) && rates.TryGetValue(currency, out var rate)) return rate;
        }
        return null;
    }

    /// <summary>l'importo in euro, arrotondato ai centesimi</summary>
    public static decimal Euros(decimal original, decimal rate) =>
        rate > 0 ? Dec.Cents(original / rate) : 0;

    /// <summary>
    /// legge il file XML dei cambi della BCE; da un documento rotto restano i cambi letti fin lì
    /// </summary>
    public static ExchangeRates ParseEcb(Stream stream)
    {
        var days = new Dictionary<string, Dictionary<string, decimal>>();
        // Daily Cube elements carry "time" and enclose the per-currency Cube elements, so each
        // rate is filed under the last day seen; rates before any day are dropped.
        string? day = null;
        try
        {
            // Ignoring the DTD lets documents with a doctype load without processing it.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore };
            using var reader = XmlReader.Create(stream, settings);
            while (reader.Read())
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Cube")
                {
                    if (reader.GetAttribute("time") is { } time) day = time;
                    else if (day is not null && reader.GetAttribute("currency") is { } currency
                        && decimal.TryParse(reader.GetAttribute("rate"), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out var rate))
                    {
                        if (!days.TryGetValue(day, out var rates)) days[day] = rates = [];
                        rates[currency] = rate;
                    }
                }
        }
        catch (XmlException) { }
        return new ExchangeRates(days);
    }

    public static ExchangeRates ParseEcb(byte[] data) => ParseEcb(new MemoryStream(data));

    public static readonly Uri EcbUrl = new("https://www.ecb.europa.eu/stats/eurofxref/eurofxref-hist-90d.xml");

    /// <summary>scarica i cambi della Banca centrale europea degli ultimi novanta giorni</summary>
    public static async Task<ExchangeRates> FetchEcbAsync(HttpClient? client = null,
        CancellationToken cancellation = default)
    {
        using var response = await (client ?? Http.Shared).GetAsync(EcbUrl, cancellation).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK) throw new HttpRequestException("Risposta inattesa dalla BCE");
        var rates = ParseEcb(await response.Content.ReadAsByteArrayAsync(cancellation).ConfigureAwait(false));
        // An empty result is treated as failure so callers never store an empty rate set.
        if (rates.Days.Count == 0) throw new FormatException("Cambi della BCE illeggibili");
        return rates;
    }
}

/// <summary>il client HTTP condiviso</summary>
public static class Http
{
    /// <summary>
    /// One shared client; each request gives up after 20 seconds.
    /// </summary>
    public static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromSeconds(20) };
}
