using System.Globalization;
using System.Net;
using System.Text;
using WinterdienstProtokoll.Core.Guidance;
using WinterdienstProtokoll.Core.Recording;

namespace WinterdienstProtokoll.Viewer;

/// <summary>
/// Die Kartenseite zu einem Protokoll: eine eigenständige HTML-Seite, die nichts aus dem Netz
/// lädt. Die Fahrspur steht als SVG darin (Mercator-Projektion), je Maßnahme in eigener Farbe,
/// mit einer Marke an Beginn und Ende und an jeder Zeile, deren Ereignis eine Position hat.
/// </summary>
/// <remarks>Ohne WPF-Typen, damit die Tests die Datei mitübersetzen können.</remarks>
public static class MapPage
{
    public const string Spur = "━";
    public const string Beginn = "●";
    public const string Ende = "■";
    public const string Ereignis = "▲";

    private const double Breite = 1000;
    private const double Hoehe = 700;
    private const double Rand = 40;

    /// <summary>Kleinste Ausdehnung in Metern, damit ein einzelner Punkt nicht unendlich vergrößert wird.</summary>
    private const double MindestAusdehnung = 100;

    private static readonly Dictionary<string, string> Farben = new(StringComparer.OrdinalIgnoreCase)
    {
        [Measures.Label(MeasureType.Raeumen)] = "#1565C0",
        [Measures.Label(MeasureType.Streuen)] = "#C62828",
        [Measures.Label(MeasureType.RaeumenUndStreuen)] = "#00838F",
        [Measures.Label(MeasureType.Handstreuung)] = "#7B2D8E",
        [Measures.Label(MeasureType.Kontrollfahrt)] = "#2E7D32",
        [Measures.Label(MeasureType.Wegstrecke)] = "#8A8F98",
    };

    private const string Fremdfarbe = "#444444";

    private static readonly Dictionary<string, string> Markenfarben = new()
    {
        [Beginn] = "#1B7F3B",
        [Ende] = "#C62828",
        [Ereignis] = "#B26A00",
    };

    /// <summary>Die Seite, die das Fenster in eine Datei schreibt und in WebView2 zeigt.</summary>
    public static string Build(IReadOnlyList<ProtocolRow> rows)
    {
        var spur = rows.Where(r => r.IsWaypoint).ToList();
        var ereignisse = Ereignisse(rows);
        var svg = new StringBuilder();

        if (spur.Count + ereignisse.Count > 0)
        {
            var punkt = Projektion(spur.Concat(ereignisse));

            foreach (var (massnahme, abschnitt) in Abschnitte(spur))
            {
                svg.Append("<polyline class=\"spur\" fill=\"none\" stroke=\"").Append(Farbe(massnahme))
                   .Append("\" stroke-width=\"4\" stroke-linejoin=\"round\" stroke-linecap=\"round\" points=\"")
                   .AppendJoin(' ', abschnitt.Select(punkt).Select(p => $"{Zahl(p.X)},{Zahl(p.Y)}"))
                   .Append("\"><title>").Append(Html(Bezeichnung(massnahme))).Append("</title></polyline>\n");
            }

            if (spur.Count > 0)
            {
                Marke(svg, punkt(spur[0]), Beginn, "Beginn " + Zeit(spur[0]));
                Marke(svg, punkt(spur[^1]), Ende, "Ende " + Zeit(spur[^1]));
            }

            foreach (var zeile in ereignisse)
            {
                Marke(svg, punkt(zeile), Ereignis, Zeit(zeile) + " " + zeile.Incident);
            }
        }

        var legende = new StringBuilder();
        foreach (var (symbol, text) in Legende(rows))
        {
            var farbe = symbol == Spur ? Farbe(text) : Markenfarben[symbol];
            legende.Append("<span><b style=\"color:").Append(farbe).Append("\">").Append(symbol)
                   .Append("</b> ").Append(Html(text)).Append("</span>\n");
        }

        var inhalt = svg.Length > 0
            ? $"<svg viewBox=\"0 0 {Breite} {Hoehe}\" preserveAspectRatio=\"xMidYMid meet\">\n{svg}</svg>"
            : "<p class=\"leer\">Dieses Protokoll enthält keine Zeile mit Position.</p>";

        return $$"""
            <!DOCTYPE html>
            <html lang="de">
            <head>
            <meta charset="utf-8">
            <title>Fahrstrecke</title>
            <style>
            body { margin: 0; background: #F7F7F7; color: #2E2E33; font-family: 'DejaVu Sans', 'Segoe UI', Arial, sans-serif; }
            svg { display: block; width: 100%; height: calc(100vh - 48px); }
            .legende { padding: 8px 12px; font-size: 13px; }
            .legende span { margin-right: 16px; }
            .leer { padding: 24px; color: #888888; }
            </style>
            </head>
            <body>
            {{inhalt}}
            <div class="legende">
            {{legende}}</div>
            </body>
            </html>
            """;
    }

    /// <summary>Genau die Zeichen, die <see cref="Build"/> für diese Zeilen zeichnet.</summary>
    public static IReadOnlyList<(string Symbol, string Text)> Legende(IReadOnlyList<ProtocolRow> rows)
    {
        var spur = rows.Where(r => r.IsWaypoint).ToList();
        var legende = Abschnitte(spur).Select(a => Bezeichnung(a.Massnahme)).Distinct()
            .Select(text => (Spur, text)).ToList();

        if (spur.Count > 0)
        {
            legende.Add((Beginn, "Beginn"));
            legende.Add((Ende, "Ende"));
        }

        if (Ereignisse(rows).Count > 0)
        {
            legende.Add((Ereignis, "Ereignis"));
        }

        return legende;
    }

    private static List<ProtocolRow> Ereignisse(IReadOnlyList<ProtocolRow> rows) =>
        rows.Where(r => r.Incident.Length > 0 && r.Latitude is not null && r.Longitude is not null).ToList();

    /// <summary>
    /// Die Wegpunkte, in Abschnitte gleicher Maßnahme geteilt; jeder Abschnitt beginnt am letzten
    /// Punkt des vorigen, damit die Linie nicht abreißt.
    /// </summary>
    private static List<(string Massnahme, List<ProtocolRow> Punkte)> Abschnitte(List<ProtocolRow> spur)
    {
        var abschnitte = new List<(string Massnahme, List<ProtocolRow> Punkte)>();
        foreach (var zeile in spur)
        {
            if (abschnitte.Count == 0 || abschnitte[^1].Massnahme != zeile.Measure)
            {
                var anfang = abschnitte.Count > 0 ? new List<ProtocolRow> { abschnitte[^1].Punkte[^1] } : [];
                abschnitte.Add((zeile.Measure, anfang));
            }

            abschnitte[^1].Punkte.Add(zeile);
        }

        return abschnitte;
    }

    /// <summary>Bildet Zeilen mit Position auf die Zeichenfläche ab, Norden oben.</summary>
    private static Func<ProtocolRow, (double X, double Y)> Projektion(IEnumerable<ProtocolRow> zeilen)
    {
        static (double X, double Y) Meter(ProtocolRow z) =>
            MapExtent.ToMercator(new GeoPoint(z.Latitude!.Value, z.Longitude!.Value));

        var alle = zeilen.Select(Meter).ToList();
        double minX = alle.Min(p => p.X), maxX = alle.Max(p => p.X);
        double minY = alle.Min(p => p.Y), maxY = alle.Max(p => p.Y);
        var massstab = Math.Min(
            (Breite - 2 * Rand) / Math.Max(maxX - minX, MindestAusdehnung),
            (Hoehe - 2 * Rand) / Math.Max(maxY - minY, MindestAusdehnung));
        double mitteX = (minX + maxX) / 2, mitteY = (minY + maxY) / 2;

        return z =>
        {
            var (x, y) = Meter(z);
            return (Breite / 2 + (x - mitteX) * massstab, Hoehe / 2 - (y - mitteY) * massstab);
        };
    }

    private static void Marke(StringBuilder svg, (double X, double Y) ort, string symbol, string titel)
    {
        svg.Append("<text class=\"marke\" x=\"").Append(Zahl(ort.X)).Append("\" y=\"").Append(Zahl(ort.Y))
           .Append("\" fill=\"").Append(Markenfarben[symbol])
           .Append("\" font-size=\"22\" text-anchor=\"middle\" dominant-baseline=\"central\">")
           .Append(symbol).Append("<title>").Append(Html(titel)).Append("</title></text>\n");
    }

    private static string Bezeichnung(string massnahme) =>
        massnahme.Length > 0 ? massnahme : "Maßnahme nicht erklärt";

    private static string Farbe(string massnahme) =>
        Farben.TryGetValue(massnahme, out var farbe) ? farbe : Fremdfarbe;

    private static string Zeit(ProtocolRow zeile) =>
        zeile.Timestamp?.ToString("HH:mm:ss", CultureInfo.InvariantCulture) ?? string.Empty;

    private static string Zahl(double wert) => wert.ToString("0.#", CultureInfo.InvariantCulture);

    private static string Html(string text) => WebUtility.HtmlEncode(text);
}
