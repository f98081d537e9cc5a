/*
 * Fetches the current weather and the official warnings for the configured location over HTTP,
 * then merges both JSON answers into one WeatherSnapshot. GetAsync reads the location once and
 * runs the two requests one after the other under a shared timeout. It passes both parsed
 * documents to Zusammensetzen, which maps the fields and copes with either document being missing.
 * Any failure on the way, including cancellation, is logged and becomes a null result.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using WinterdienstProtokoll.Core.Diagnostics;

namespace WinterdienstProtokoll.Core.Weather;

/// <summary>
/// <para>
/// Wetterdaten des Deutschen Wetterdienstes über die offene Schnittstelle unter
/// <see cref="BaseAddress"/>, frei und ohne Schlüssel, für den eingestellten Standort.
/// </para>
/// <para>
/// Nötig sind zwei Rufe: die aktuelle Messung und die amtlichen Warnungen. Beide
/// werden samt dem Namen des Ortes zu einer Auszeichnung zusammengesetzt.
/// </para>
/// <para>
/// <see cref="GetAsync"/> wirft nicht — bei einem Fehler liefert es <c>null</c>.
/// </para>
/// </summary>
public sealed class DwdWeatherService : IWeatherService
{
    private readonly HttpClient _client;
    /// <summary>
    /// This is called again on every read of Location, so a changed setting applies to the next
    /// request without rebuilding the service.
    /// </summary>
    private readonly Func<WeatherLocation?> _ort;
    /// <summary>
    /// Optional, because every write goes through ?. and a null log simply skips diagnostics.
    /// </summary>
    private readonly DiagnosticLog? _log;

    public const string BaseAddress = "https://api.brightsky.dev";

    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(12);

    public DwdWeatherService(HttpClient client, Func<WeatherLocation?> ort, DiagnosticLog? log = null)
    {
        _client = client;
        _ort = ort;
        _log = log;
    }

    public WeatherLocation? Location
    {
        get
        {
            var ort = _ort();
            // Implausible coordinates, such as the 0/0 point, are treated the same as having no
            // location.
            return ort is null || !ort.IsPlausible ? null : ort;
        }
    }

    public bool HasLocation => Location is not null;

    public async Task<WeatherSnapshot?> GetAsync(CancellationToken cancellationToken = default)
    {
        // The location is read once, so both requests use the same coordinates even if the setting
        // changes in between.
        var ort = Location;
        if (ort is null)
        {
            return null;
        }

        // Either the caller's token or the timeout cancels the requests, and both cases end in the
        // catch below with null.
        using var abbruch = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A single linked source is armed once, so the timeout covers both requests together, not
        // each one.
        abbruch.CancelAfter(Timeout);

        // For 52.52 and 13.405 this gives lat=52.52&lon=13.405, with a decimal point regardless of
        // culture.
        var query = ort.Query;

        try
        {
            using var messung = await LiesAsync(BaseAddress + "/current_weather?" + query, abbruch.Token);
            // This request also runs when the measurement came back null, so warnings alone can
            // still produce a snapshot.
            using var warnungen = await LiesAsync(BaseAddress + "/alerts?" + query, abbruch.Token);
            return Zusammensetzen(messung, warnungen);
        }
        catch (Exception ex)
        {
            // Kein Netz, offline-first: das Protokollieren wartet nie darauf.
            _log?.Write("Wetter", $"Abfrage fehlgeschlagen: {ex.GetType().Name} — {ex.Message}");
            return null;
        }
    }

    private async Task<JsonDocument?> LiesAsync(string url, CancellationToken cancellationToken)
    {
        using var antwort = await _client.GetAsync(url, cancellationToken);
        // A non-success status is logged and mapped to null rather than thrown, so the other
        // request can still contribute.
        if (!antwort.IsSuccessStatusCode)
        {
            _log?.Write("Wetter", $"{url} antwortete mit {(int)antwort.StatusCode}");
            return null;
        }

        var text = await antwort.Content.ReadAsStringAsync(cancellationToken);
        // The caller receives the JsonDocument and disposes it; Zusammensetzen only reads it.
        return JsonDocument.Parse(text);
    }

    /// <summary>
    /// Fügt einen Wetterbericht und die amtlichen Mitteilungen zu einer
    /// Auszeichnung zusammen. Fehlt beides, gibt es keine Auszeichnung.
    /// </summary>
    internal static WeatherSnapshot? Zusammensetzen(JsonDocument? messung, JsonDocument? warnungen)
    {
        // With only one document a snapshot is still built, and a missing part leaves its
        // properties as new WeatherSnapshot() sets them.
        if (messung is null && warnungen is null)
        {
            return null;
        }

        var snapshot = new WeatherSnapshot();

        if (messung is not null
            && messung.RootElement.TryGetProperty("weather", out var w)
            && w.ValueKind == JsonValueKind.Object)
        {
            // A missing or non-numeric field becomes null, and missing text becomes an empty
            // string. Humidity is truncated, so 87.6 becomes 87.
            snapshot = snapshot with
            {
                Timestamp = Zeit(w, "timestamp"),
                TemperatureCelsius = Zahl(w, "temperature"),
                DewPointCelsius = Zahl(w, "dew_point"),
                PrecipitationMm = Zahl(w, "precipitation_60"),
                // Die Sechzig-Minuten- vor der Zehn-Minuten-Spitze.
                WindGustKmh = Zahl(w, "wind_gust_speed_60") ?? Zahl(w, "wind_gust_speed_10"),
                VisibilityMeters = Zahl(w, "visibility"),
                RelativeHumidityPercent = Zahl(w, "relative_humidity") is { } relativ
                    ? (int)relativ
                    : null,
                RawCondition = Text(w, "condition"),
            };
        }

        if (warnungen is not null)
        {
            var root = warnungen.RootElement;

            if (root.TryGetProperty("location", out var ort) && ort.ValueKind == JsonValueKind.Object)
            {
                snapshot = snapshot with { LocationName = Text(ort, "name") };
            }

            if (root.TryGetProperty("alerts", out var warnungenArray) && warnungenArray.ValueKind == JsonValueKind.Array)
            {
                // The list is filled eagerly because GetAsync disposes the documents right after
                // this returns. German event and headline texts win unless they are empty.
                snapshot = snapshot with
                {
                    Alerts = new System.Collections.ObjectModel.ReadOnlyCollection<WeatherAlert>(
                        new List<WeatherAlert>(warnungenArray.EnumerateArray().Select(a => new WeatherAlert
                        {
                            Event = Text(a, "event_de") is { Length: > 0 } e ? e : Text(a, "event_en"),
                            Headline = Text(a, "headline_de") is { Length: > 0 } k ? k : Text(a, "headline_en"),
                            Severity = Text(a, "severity"),
                            Start = Zeit(a, "onset"),
                            End = Zeit(a, "expires"),
                        }))),
                };
            }
        }

        return snapshot;
    }

    private static string Zahl(double value) =>
        value.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only JSON numbers count, so a quoted "3.5" yields null.
    /// </summary>
    private static double? Zahl(JsonElement element, string name) =>
        element.TryGetProperty(name, out var wert) && wert.ValueKind == JsonValueKind.Number
            ? wert.GetDouble()
            : null;

    /// <summary>
    /// Never returns null, which lets callers test for { Length: &gt; 0 }.
    /// </summary>
    private static string Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out var wert) && wert.ValueKind == JsonValueKind.String
            ? wert.GetString() ?? string.Empty
            : string.Empty;

    /// <summary>
    /// With DateTimeStyles.None, text without an offset is taken as local time, and unparsable text
    /// gives null.
    /// </summary>
    private static DateTimeOffset? Zeit(JsonElement element, string name) =>
        element.TryGetProperty(name, out var wert)
        && wert.ValueKind == JsonValueKind.String
        && DateTimeOffset.TryParse(wert.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var zeit)
            ? zeit
            : null;
}
