/*
 * Tests the basemap and weather services against an HttpClient whose handler is defined here. The
 * handler records each requested URL and answers with the first _answers entry whose key occurs in
 * the URL. When no key matches it throws HttpRequestException, which the tests use as a lost
 * network. Basemap tests check the WMS request and which answers are refused. Weather tests check
 * how measurement and alert answers are merged, parsed and turned into a suggested protocol word
 * and hints.
 */
using System.Net;
using System.Text;
using WinterdienstProtokoll.Core.Diagnostics;
using WinterdienstProtokoll.Core.Guidance;
using WinterdienstProtokoll.Core.Weather;

namespace WinterdienstProtokoll.Tests;

/// <summary>
/// C13 and C14: the basemap and weather services, with an HttpClient whose handler answers as the
/// remote service would; nothing leaves this machine.
/// </summary>
public sealed class ServiceTests : IDisposable
{
    private readonly TempFolder _folder = new();
    /// <summary>
    /// Every URL the handler saw, in request order.
    /// </summary>
    private readonly List<string> _requests = [];
    private readonly Dictionary<string, HttpResponseMessage> _answers = [];

    public void Dispose() => _folder.Dispose();

    private sealed class Remote(ServiceTests test) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var url = request.RequestUri!.ToString();
            test._requests.Add(url);
            var answer = test._answers.FirstOrDefault(a => url.Contains(a.Key)).Value;
            return answer is null ? throw new HttpRequestException("kein Netz") : Task.FromResult(answer);
        }
    }

    private HttpClient Client() => new(new Remote(this));

    /// <summary>
    /// Builds a response with a body and a Content-Type header. The basemap tests rely on the
    /// header as well as on the status.
    /// </summary>
    private static HttpResponseMessage Answer(HttpStatusCode status, string mediaType, byte[] body) =>
        new(status) { Content = new ByteArrayContent(body) { Headers = { { "Content-Type", mediaType } } } };

    private static HttpResponseMessage Json(string json) => Answer(HttpStatusCode.OK, "application/json", Encoding.UTF8.GetBytes(json));

    // ---------------------------------------------------------------- C13

    private static readonly MapExtent Extent = new(1113194.91, 6446275.84, 1224514.4, 6621293.72);

    [Fact]
    public async Task Basemap_ReturnsTheImage_FromAWmsGetMap()
    {
        // The body is only compared for being handed back unchanged.
        byte[] png = [0x89, 0x50, 0x4E, 0x47];
        _answers["wms_basemapde"] = Answer(HttpStatusCode.OK, "image/png", png);

        var map = await new BasemapService(Client()).GetMapAsync(Extent, 800, 600);

        Assert.Equal(png, map);
        // The request is a WMS 1.3.0 GetMap on the grey layer in EPSG:3857, with the extent as
        // minX, minY, maxX, maxY, then the pixel size and PNG format.
        Assert.Equal(BasemapService.Endpoint + "?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap&STYLES=&LAYERS=de_basemapde_web_raster_grau" +
                     "&CRS=EPSG:3857&BBOX=1113194.91,6446275.84,1224514.4,6621293.72&WIDTH=800&HEIGHT=600&FORMAT=image/png",
            Assert.Single(_requests));
    }

    [Theory]
    [InlineData("no size", 0)]
    [InlineData("reversed", 0)]
    [InlineData("error page", 1)]
    [InlineData("server error", 1)]
    [InlineData("no network", 1)]
    public async Task Basemap_RefusesWhatCannotBeDrawn_AndAnythingButAnImage(string situation, int requests)
    {
        var log = new DiagnosticLog(_folder["diagnose.log"]) { Enabled = true };
        // The key wms matches any basemap URL. The server error keeps an image type but returns a
        // 503 status; the other cases get a 200 HTML maintenance page.
        _answers["wms"] = situation == "server error"
            ? Answer(HttpStatusCode.ServiceUnavailable, "image/png", [1])
            : Answer(HttpStatusCode.OK, "text/html", "<html>Wartung</html>"u8.ToArray());
        if (situation == "no network")
        {
            // With no answer left, the handler throws as if the network were gone.
            _answers.Clear();
        }

        var extent = situation == "reversed" ? Extent with { MaxX = Extent.MinX - 1 } : Extent;
        // A zero width, or an extent whose MaxX lies below MinX, is refused before any request,
        // hence zero requests. The other three cases make one request and still return null.
        var map = await new BasemapService(Client(), log).GetMapAsync(extent, situation == "no size" ? 0 : 800, 600);

        Assert.Null(map);
        Assert.Equal(requests, _requests.Count);
        if (situation == "error page")
        {
            // With logging enabled, the refusal names the status code and the media type.
            Assert.Contains("[Karte] Kartenhintergrund abgelehnt: 200 text/html", log.ReadAll());
        }
    }

    [Fact]
    public void Mercator_PutsZeroAtTheOrigin_AndTheDateLineAtHalfTheWorld()
    {
        // In Web Mercator the equator maps to y 0, 180° east maps to half the equator's
        // circumference, and 48.9°N maps to about 6,257,910 m.
        Assert.Equal(0, MapExtent.ToMercator(new GeoPoint(0, 0)).Y, 6);
        Assert.Equal(20037508.34, MapExtent.ToMercator(new GeoPoint(0, 180)).X, 2);
        Assert.Equal(6_257_910, MapExtent.ToMercator(new GeoPoint(48.9, 10)).Y, 0);
        // CacheKey rounds each bound to whole metres and joins them with underscores; for example,
        // 1113194.91 becomes 1113195.
        Assert.Equal("1113195_6446276_1224514_6621294", Extent.CacheKey);
    }

    // ---------------------------------------------------------------- C14

    private const string Current = """
        {"weather": {"timestamp": "2026-01-15T05:00:00+00:00", "temperature": -2.5, "dew_point": -3.4,
          "precipitation_60": 0, "wind_gust_speed_60": 35.3, "wind_gust_speed_10": 50, "visibility": 800,
          "relative_humidity": 93.6, "condition": "dry"}}
        """;

    /// <summary>
    /// The second alert has empty German texts and an onset that is not a time. The service must
    /// fall back to the English event and headline and leave Start null.
    /// </summary>
    private const string Alerts = """
        {"location": {"name": "Tannheim"}, "alerts": [
          {"event_de": "GLÄTTE", "event_en": "slippery roads", "headline_de": "Amtliche WARNUNG vor GLÄTTE",
           "severity": "minor", "onset": "2026-01-15T04:00:00+00:00", "expires": "2026-01-15T10:00:00+00:00"},
          {"event_de": "", "event_en": "wind gusts", "headline_de": "", "headline_en": "Official WARNING of WIND GUSTS",
           "severity": "minor", "onset": "kaputt"}]}
        """;

    private DwdWeatherService Weather(double latitude = 48.1, double longitude = 11.5) =>
        new(Client(), () => WeatherLocation.Round(latitude, longitude));

    [Fact]
    public async Task Weather_JoinsMeasurementAndAlerts_IntoOneSnapshot()
    {
        _answers["current_weather"] = Json(Current);
        _answers["alerts"] = Json(Alerts);

        var snapshot = (await Weather().GetAsync())!;

        // Asks for the measurement first, then the alerts, both with the rounded place.
        Assert.Equal([DwdWeatherService.BaseAddress + "/current_weather?lat=48.1&lon=11.5",
            DwdWeatherService.BaseAddress + "/alerts?lat=48.1&lon=11.5"], _requests);
        // Humidity 93.6 comes out as 93, and the gust is the 60-minute value 35.3, not the
        // 10-minute 50. The place name comes from the alert answer.
        Assert.Equal((-2.5, 35.3, 93, "Tannheim"), (snapshot.TemperatureCelsius!.Value, snapshot.WindGustKmh!.Value,
            snapshot.RelativeHumidityPercent!.Value, snapshot.LocationName));
        Assert.Equal(["GLÄTTE", "wind gusts"], snapshot.Alerts.Select(a => a.Event));
        Assert.Equal("Official WARNING of WIND GUSTS", snapshot.Alerts[1].Headline);
        Assert.Null(snapshot.Alerts[1].Start);
        // Only the icy-road alert counts as a winter alert, not the wind gusts.
        Assert.Equal("GLÄTTE", Assert.Single(snapshot.WinterAlerts).Event);
        // A dew point of -3.4 against -2.5 °C gives Reifglätte. The hints follow from that same
        // closeness, the 35 km/h gust in frost and the 800 m visibility.
        Assert.Equal("Reifglätte", snapshot.SuggestedWeather);
        Assert.Equal(["Reifglätte möglich — Taupunkt dicht an der Lufttemperatur, auch ohne Niederschlag.",
            "Verwehungen möglich — Böen bis 35 km/h bei Frost.", "Sichtweite nur 800 m."], snapshot.Hints);
    }

    [Theory]
    [InlineData("alerts fail")]
    [InlineData("measurement fails")]
    [InlineData("both fail")]
    [InlineData("broken json")]
    public async Task Weather_UsesWhatever_AnswerCame(string situation)
    {
        // A bad status from one endpoint keeps the other's data. Unparsable measurement JSON, or
        // both endpoints failing, gives no snapshot at all.
        _answers["current_weather"] = situation is "measurement fails" or "both fail"
            ? Answer(HttpStatusCode.InternalServerError, "text/plain", [])
            : Json(situation == "broken json" ? "{\"weather\": " : Current);
        _answers["alerts"] = situation is "alerts fail" or "both fail"
            ? Answer(HttpStatusCode.BadGateway, "text/plain", [])
            : Json(Alerts);

        var snapshot = await Weather().GetAsync();

        switch (situation)
        {
            case "alerts fail":
                // Without alerts the place name is empty.
                Assert.Equal((-2.5, "", 0), (snapshot!.TemperatureCelsius!.Value, snapshot.LocationName, snapshot.Alerts.Count));
                break;
            case "measurement fails":
                Assert.Equal((null, "Tannheim", 2), (snapshot!.TemperatureCelsius, snapshot.LocationName, snapshot.Alerts.Count));
                break;
            default:
                Assert.Null(snapshot);
                break;
        }
    }

    [Theory]
    [InlineData(0, 0)]
    [InlineData(91, 11.5)]
    public async Task Weather_WithoutAPlausiblePlace_AsksNothing(double latitude, double longitude)
    {
        // 0,0 and a latitude of 91 count as no plausible place, so nothing is requested.
        var service = Weather(latitude, longitude);

        Assert.False(service.HasLocation);
        Assert.Null(await service.GetAsync());
        Assert.Empty(_requests);
    }

    /// <summary>
    /// Snow with 1.0 mm is heavy snowfall and with 0.4 mm plain snowfall; rain at 0.5 °C is
    /// freezing rain and at 4 °C plain rain. With no condition, 400 m visibility means fog, and a
    /// 45 km/h gust means drifting snow at -6 °C but nothing at 8 °C. Conditions are matched
    /// ignoring case.
    /// </summary>
    [Theory]
    [InlineData("snow", 1.0, -1.0, null, null, null, "starker Schneefall")]
    [InlineData("SNOW", 0.4, -1.0, null, null, null, "Schneefall")]
    [InlineData("rain", 2.0, 0.5, null, null, null, "gefrierender Regen (Blitzeis)")]
    [InlineData("rain", 2.0, 4.0, null, null, null, "Regen")]
    [InlineData("hail", null, 4.0, null, null, null, "Schneeregen")]
    [InlineData("dry", null, 8.0, 2.0, null, null, "trocken")]
    [InlineData("", null, 8.0, 2.0, null, 400.0, "Nebel")]
    [InlineData("", null, 0.0, -6.0, 45.0, null, "Schneeverwehungen")]
    [InlineData("", null, 8.0, 2.0, 45.0, null, null)]
    public void SuggestedWeather_NamesTheProtocolWord(string condition, double? precipitation, double? temperature,
        double? dewPoint, double? gust, double? visibility, string? word)
    {
        var snapshot = new WeatherSnapshot
        {
            RawCondition = condition,
            PrecipitationMm = precipitation,
            TemperatureCelsius = temperature,
            DewPointCelsius = dewPoint,
            WindGustKmh = gust,
            VisibilityMeters = visibility,
        };

        Assert.Equal(word, snapshot.SuggestedWeather);
    }

    [Fact]
    public void WeatherLocation_IsRoundedToThreeDecimals_AndAskedWithADecimalPoint()
    {
        var location = WeatherLocation.Round(48.12345, 11.56789);

        // Rounds to three decimals: 48.12345 becomes 48.123 and 11.56789 becomes 11.568. The query
        // uses a decimal point, the display a comma.
        Assert.Equal("lat=48.123&lon=11.568", location.Query);
        Assert.Equal("48,123 · 11,568", location.Display);
    }
}
