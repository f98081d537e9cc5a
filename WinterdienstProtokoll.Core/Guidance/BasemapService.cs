using System.Globalization;

using WinterdienstProtokoll.Core.Diagnostics;

namespace WinterdienstProtokoll.Core.Guidance;

/// <summary>
/// Kartenhintergrund der Einsatzkarte von basemap.de (WMS). Attribution ist Pflicht
/// (© basemap.de / BKG).
/// </summary>
public sealed class BasemapService : IBasemapService
{
    /// <summary>WMS-Endpunkt, HTTPS.</summary>
    public const string Endpoint = "https://sgx.geodatenzentrum.de/wms_basemapde";

    /// <summary>Pflicht-Attribution.</summary>
    public const string Attribution = "© basemap.de / BKG";

    /// <summary>Graustufen-Hintergrund.</summary>
    public const string Layer = "de_basemapde_web_raster_grau";

    /// <summary>Antwortzeit-Deckel je Abfrage; ein hängender Aufruf schlägt danach fehl.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    private HttpClient client;
    private DiagnosticLog? log;

    public BasemapService(HttpClient client, DiagnosticLog? log = null)
    {
        this.client = client;
        this.log = log;
    }

    /// <summary>
    /// GetMap als PNG-Bytes; <c>null</c> bei nicht verfügbarem Kartenhintergrund (Netz aus,
    /// Dienst ausgefallen, ungültige Eingabe, keine Bildantwort).
    /// </summary>
    public async Task<byte[]?> GetMapAsync(
        MapExtent extent, int widthPx, int heightPx, CancellationToken cancellationToken = default)
    {
        // Empty or reversed extents and non-positive pixel sizes are refused locally, so no
        // request is ever sent for a map that cannot be drawn.
        if (widthPx <= 0 || heightPx <= 0 || extent.Width <= 0 || extent.Height <= 0)
        {
            return null;
        }

        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken);
        // The linked source cancels on the caller's token or after 15 seconds, whichever comes
        // first, and both cases end in the catch below as null.
        timeout.CancelAfter(Timeout);

        try
        {
            string url = BuildUrl(extent, widthPx, heightPx);
            using HttpResponseMessage response = await this.client.GetAsync(url, timeout.Token);

            // An error page served with status 200 is also rejected, because only image media
            // types pass this check.
            if (!response.IsSuccessStatusCode
                || response.Content.Headers.ContentType?.MediaType?.StartsWith("image", StringComparison.Ordinal) != true)
            {
                this.log?.Write("Karte", $"Kartenhintergrund abgelehnt:"
                    + $" {(int)response.StatusCode} {response.Content.Headers.ContentType?.MediaType}");
                return null;
            }

            // The same timeout token also covers reading the body, so a stalled download still
            // ends after 15 seconds in total.
            return await response.Content.ReadAsByteArrayAsync(timeout.Token);
        }
        catch (Exception exception)
        {
            // Nur der Typname wird protokolliert, kein Exception-Objekt.
            this.log?.Write("Karte", $"Kartenhintergrund nicht geladen: {exception.GetType().Name}");
            // Every failure, including the caller's own cancellation, returns null rather than
            // throwing, so the map simply shows no background.
            return null;
        }
    }

    /// <summary>
    /// WMS-1.3-URL mit EPSG:3857-Bereich: <c>BBOX=minx,miny,maxx,maxy</c> in Metern,
    /// <c>WIDTH</c>/<c>HEIGHT</c> in Pixeln.
    /// </summary>
    internal static string BuildUrl(MapExtent extent, int widthPx, int heightPx)
    {
        // Invariant culture keeps the decimal point, because a German comma would break the
        // comma-separated BBOX. With 1.3.0 and EPSG:3857 the axis order is x,y, for example
        // "1113194.91,6446275.84,1224514.4,6621293.72".
        return Endpoint
            + "?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap"
            + "&STYLES=&LAYERS=" + Layer
            + "&CRS=EPSG:3857&BBOX="
            + string.Format(
                CultureInfo.InvariantCulture,
                "{0:0.##},{1:0.##},{2:0.##},{3:0.##}",
                extent.MinX, extent.MinY, extent.MaxX, extent.MaxY)
            + "&WIDTH=" + widthPx.ToString(CultureInfo.InvariantCulture)
            + "&HEIGHT=" + heightPx.ToString(CultureInfo.InvariantCulture)
            + "&FORMAT=image/png";
    }
}
