using System.Globalization;
using System.IO;
using System.Text;
using WinterdienstProtokoll.Core.Recording;

namespace WinterdienstProtokoll.Viewer;

/// <summary>
/// Hält fest, aus welchem Grund eine Strecke ausgewertet wird.
///
/// <para>Festgehalten werden neben dem Anlass der Name des Rechners, der die Anzeige geöffnet hat,
/// sowie des angemeldeten Benutzers.</para>
///
/// <para>Die Einträge stehen in <c>auswertungen.csv</c> neben der Geräteliste, fortlaufend
/// nummeriert.</para>
/// </summary>
public static class EvaluationLog
{
    private static readonly CultureInfo Deutsch = CultureInfo.GetCultureInfo("de-DE");

    private static readonly string Ordner = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zenvetec", "Winterdienst");

    private static readonly string Datei = Path.Combine(Ordner, "auswertungen.csv");

    /// <summary>Der volle Pfad — zum Nachlesen, zum Auswerten oder für den Fall der Fälle.</summary>
    public static string Pfad => Datei;

    public static bool Vorhanden => File.Exists(Datei);

    /// <summary>Hält eine Auswertung fest und liefert ihre fortlaufende Nummer.</summary>
    public static int Schreibe(
        Anlass anlass, string veranlasstDurch, string dateiname, string strecke, string streckenbezeichnung,
        DateTimeOffset? von, DateTimeOffset? bis, string fahrerkennung)
    {
        // A null Anlass would leave the Anlass column without a letter.
        ArgumentNullException.ThrowIfNull(anlass);
        Directory.CreateDirectory(Ordner);

        // The number is the highest number in the file plus one. For example, existing 1, 2 and 7
        // give 8; gaps are not refilled.
        var nummer = NaechsteNummer();
        var zeile = string.Join(';', new[]
        {
            nummer.ToString(CultureInfo.InvariantCulture),
            DateTimeOffset.Now.ToString("dd.MM.yyyy HH:mm", Deutsch),
            Sauber(Environment.UserName),
            Sauber(Environment.MachineName),
            anlass.Buchstabe,
            Sauber(anlass.Text),
            Sauber(veranlasstDurch),
            Sauber(dateiname),
            Sauber(strecke),
            Sauber(streckenbezeichnung),
            von?.ToString("dd.MM.yyyy HH:mm", Deutsch) ?? string.Empty,
            bis?.ToString("dd.MM.yyyy HH:mm", Deutsch) ?? string.Empty,
            Sauber(fahrerkennung)
        });

        // The header and BOM are written only when the file is created. Later appends carry no
        // BOM, so it appears only at the start of the file.
        if (!File.Exists(Datei))
            File.WriteAllText(Datei, Kopf + "\r\n", new UTF8Encoding(true)); // BOM: Excel soll Umlaute lesen
        File.AppendAllText(Datei, zeile + "\r\n", new UTF8Encoding(false));
        return nummer;
    }

    private const string Kopf =
        "Nummer;Zeitpunkt;Benutzer;Rechner;Anlass;Anlass_Text;Veranlasst_durch;Datei;Strecke;" +
        "Streckenbezeichnung;Fahrt_von;Fahrt_bis;Fahrerkennung";

    private static int NaechsteNummer()
    {
        if (!File.Exists(Datei)) return 1;
        var hoechste = 0;
        try
        {
            // Skip(1) passes over the header line.
            foreach (var zeile in File.ReadLines(Datei, Encoding.UTF8).Skip(1))
            {
                var erstes = zeile.IndexOf(';');
                // A line without ';' is parsed as a whole. Lines whose first field is not an
                // integer are ignored for numbering.
                if (int.TryParse((erstes > 0 ? zeile[..erstes] : zeile).Trim(),
                                 NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                    && n > hoechste)
                    hoechste = n;
            }
        }
        catch (IOException)
        {
            // Unlesbar heißt für die Nummer: von vorn — der Eintrag selbst gilt trotzdem.
        }
        return hoechste + 1;
    }

    /// <summary>
    /// ';' becomes ',' so a value cannot add a column. Line breaks become spaces so each entry
    /// stays on one CSV line.
    /// </summary>
    private static string Sauber(string? wert)
        => (wert ?? string.Empty).Replace(';', ',').Replace('\r', ' ').Replace('\n', ' ').Trim();
}

/// <summary>
/// Der Anlass, aus dem eine Strecke ausgewertet wird.
/// </summary>
public sealed record Anlass(string Buchstabe, string Text)
{
    /// <summary>Für Einrichtungs- und Testfahrten, die kein Einsatzprotokoll sind.</summary>
    public static readonly Anlass Einrichtung =
        new("—", "Kein Einsatzprotokoll — Einrichtung, Testfahrt oder Vorführung");

    public static readonly IReadOnlyList<Anlass> Alle =
    [
        new("a", "Schadensmeldung, Anspruchsschreiben oder Klage im Zusammenhang mit dem Winterdienst"),
        new("b", "Beschwerde über einen nicht oder unzureichend behandelten Streckenabschnitt"),
        new("c", "Anfrage einer Versicherung, Aufsichtsbehörde oder eines Gerichts"),
        new("d", "Prüfung eines konkreten technischen Fehlers am Gerät oder am Verfahren"),
        new("e", "Antrag eines Beschäftigten auf Einsicht in die eigenen Protokolle"),
    ];

    /// <summary>Der Text, wie er zur Auswahl angezeigt wird.</summary>
    public string Anzeige => Buchstabe == "—" ? Text : $"{Buchstabe})  {Text}";
}
