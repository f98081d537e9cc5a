/*
 * Main window of the protocol viewer. A protocol file arrives from the command line, the open
 * dialog or drag and drop, and all three go through Oeffne. Oeffne reads the rows, builds a
 * summary, asks for confirmation in an evaluation prompt, and only then fills the key figures,
 * checks, history, legend and map. The confirmed rows, summary and signature result are kept in
 * three fields. The save-route and register-device handlers read those fields and do nothing until
 * a protocol has been confirmed. The map is written as HTML to a temporary file per process and
 * shown in a WebView2 control.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using WinterdienstProtokoll.Core.Recording;
using WinterdienstProtokoll.Core.Guidance;

namespace WinterdienstProtokoll.Viewer;

/// <summary>Kennzahlen, Prüfung und Verlauf zu einem geöffneten Protokoll.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Fixed German culture for dates and numbers, so output looks the same on any Windows locale;
    /// "0.#" formats 2.5 as "2,5".
    /// </summary>
    private static readonly CultureInfo Deutsch = CultureInfo.GetCultureInfo("de-DE");
    /// <summary>
    /// Waypoint intervals longer than this count as gaps in Pruefe. For example, waypoints at
    /// 10:00:00 and 10:00:45 are 45 s apart, which exceeds 30 s and counts unless a pause or
    /// standstill excuses it.
    /// </summary>
    private static readonly TimeSpan Taktluecke = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Built once when the type is initialised, in the user's temp folder; the process id in the
    /// name keeps two running viewers apart.
    /// </summary>
    private static readonly string KartenDatei = Path.Combine(Path.GetTempPath(), $"streckenprotokoll-karte-{Environment.ProcessId}.html");

    /// <summary>
    /// Green and amber are shared by the key figures, checks and history, so a good or warning
    /// finding looks the same in every column.
    /// </summary>
    private const string Gutfarbe = "#1B7F3B";
    private const string Warnfarbe = "#B26A00";

    public MainWindow()
    {
        // Must run before any named control such as Karte or Eckdaten is used.
        InitializeComponent();

        // „Öffnen mit …" und Doppelklick im Explorer übergeben den Pfad als Argument.
        var argumente = Environment.GetCommandLineArgs();
        // Only the first argument is considered, and only if it names an existing file; otherwise
        // the window simply opens empty.
        if (argumente.Length > 1 && File.Exists(argumente[1]))
        {
            // Opening is deferred until the window is loaded, because Oeffne shows dialogs owned
            // by this window and initialises the map control.
            Loaded += (_, _) => Oeffne(argumente[1]);
        }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Called here because the native window handle first exists at this point in the window's
        // startup.
        Titelleiste.FaerbeInMarkenfarben(this);
    }
    /// <summary>
    /// Starts as an empty array rather than null, so Count and Any in the handlers work before any
    /// file is opened; replaced only after the evaluation prompt is confirmed.
    /// </summary>
    private IReadOnlyList<ProtocolRow> _zeilen = Array.Empty<ProtocolRow>();
    /// <summary>
    /// Null until the first confirmed open; the save-route and register-device handlers return
    /// immediately while it is null.
    /// </summary>
    private ProtocolSummary? _zusammenfassung;
    /// <summary>
    /// Result of verifying the open protocol's signature; its verdict decides whether the
    /// register-device button is shown.
    /// </summary>
    private SignatureCheck? _signatur;

    /// <summary>Speichert die gefahrenen Erkennungsmetadaten des geöffneten Protokolls als Führungslinie.</summary>
    private void OnStreckeSpeichernClicked(object sender, RoutedEventArgs e)
    {
        // Returns without a message when no protocol is open; the button is also disabled until a
        // protocol with waypoints is loaded.
        if (_zusammenfassung is not { } protokoll) return;

        var strecke = protokoll.Route;
        // Both empty and whitespace-only route values are rejected, since the line could not be
        // assigned to any route.
        if (string.IsNullOrWhiteSpace(strecke))
        {
            MessageBox.Show(this,
                "Dieses Protokoll nennt keine Strecke — etwa eine freie Kontrollfahrt. " +
                "Eine Führungslinie lässt sich daraus nicht zuordnen.",
                "Als Strecke speichern", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Derives the line from all rows of the open protocol; the result can be empty, which is
        // checked before any dialog appears.
        var linie = RouteGeometry.FromProtocol(strecke, protokoll.RouteLabel, _zeilen, 8);
        // Stopping here ensures no empty line file is ever offered for saving.
        if (linie.IsEmpty)
        {
            MessageBox.Show(this,
                $"Aus diesem Protokoll ließ sich keine brauchbare Linie gewinnen. " +
                $"Punkte mit einer Ortungsgenauigkeit schlechter als {RouteGeometry.MaxAccuracyMeters:0} m " +
                $"bleiben außen vor — für eine Führungslinie taugen sie nicht.",
                "Als Strecke speichern", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The suggested file name comes from the route, so the saved file matches the route it was
        // built for.
        var dialog = new SaveFileDialog
        {
            Title      = "Streckenlinie speichern",
            FileName   = RouteGeometry.FileNameFor(strecke),
            Filter     = "Streckenlinie (*.strecke)|*.strecke",
        };
        // ShowDialog returns a nullable bool; cancelling or closing yields false or null, and both
        // leave without writing.
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // UTF-8 ohne Signatur, CRLF — wie es die Erkennerapp schreibt.
            File.WriteAllText(dialog.FileName, linie.Serialize(), CsvProtocol.FileEncoding);
            // The confirmation compares the line's support points with the number of waypoint
            // rows, so the thinning can be seen; the length is converted from metres to kilometres
            // with one decimal.
            MessageBox.Show(this,
                $"Strecke {strecke} gespeichert.{Environment.NewLine}{Environment.NewLine}" +
                $"{linie.Points.Count} Stützpunkte aus {_zeilen.Count(z => z.IsWaypoint)} Wegpunkten, " +
                $"{linie.LengthMeters / 1000:0.0} km.{Environment.NewLine}{Environment.NewLine}" +
                $"Die Datei gehört auf die Fahrzeuggeräte: Einstellungen → Strecken → Linie einlesen.",
                "Als Strecke speichern", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any write error, such as a locked or read-only target, is reported and nothing else
            // changes.
            MessageBox.Show(this, ex.Message, "Als Strecke speichern", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnOeffnenClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title  = "Streckenprotokoll öffnen",
            Filter = "Streckenprotokoll (*.csv)|*.csv|Alle Dateien (*.*)|*.*",
        };

        // A cancelled dialog leaves the currently shown protocol untouched.
        if (dialog.ShowDialog(this) == true)
        {
            Oeffne(dialog.FileName);
        }
    }

    /// <summary>„Auswertungen ansehen" — öffnet die Aufzeichnung mit dem passenden Programm.</summary>
    private void OnAuswertungenClicked(object sender, RoutedEventArgs e)
    {
        // If no log exists yet, the user is told where it will be created instead of getting a
        // shell error.
        if (!EvaluationLog.Vorhanden)
        {
            MessageBox.Show(this,
                "Es ist noch keine Auswertung festgehalten worden — auf diesem Rechner wurde mit " +
                "diesem Programm noch kein Protokoll geöffnet." +
                "\n\nAngelegt wird die Aufzeichnung unter:" +
                "\n" + EvaluationLog.Pfad,
                "Streckenprotokoll", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // UseShellExecute lets Windows open the file with its associated program; a missing
            // association or file ends up in the catch below.
            Process.Start(new ProcessStartInfo(EvaluationLog.Pfad) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Die Aufzeichnung konnte nicht geöffnet werden." +
                "\n\n" + EvaluationLog.Pfad + "\n\n" + ex.Message,
                "Streckenprotokoll", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnDatenUeberFenster(object sender, DragEventArgs e)
    {
        // Shows the copy cursor only for file drops; marking the event handled keeps the default
        // drag handling from overriding the effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDatenAbgelegt(object sender, DragEventArgs e)
    {
        // When several files are dropped, only the first is opened.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] dateien && dateien.Length > 0)
        {
            Oeffne(dateien[0]);
        }
    }

    /// <summary>
    /// async void so it can be called directly from event handlers. The map step catches its own
    /// errors, so exceptions do not escape. Every early return leaves the previously shown protocol
    /// and fields unchanged.
    /// </summary>
    private async void Oeffne(string pfad)
    {
        IReadOnlyList<ProtocolRow> zeilen;
        try
        {
            // Any read failure, such as a missing file, lack of access or malformed content, is
            // reported here and the previous display stays.
            zeilen = ProtocolReader.ReadAll(pfad);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Die Datei konnte nicht gelesen werden.\n\n" + ex.Message,
                "Streckenprotokoll", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A file without data rows is refused before a summary is built, so the columns never show
        // an empty protocol.
        if (zeilen.Count == 0)
        {
            MessageBox.Show(this, "Die Datei enthält keine Datenzeilen. Ist es wirklich ein Streckenprotokoll?",
                "Streckenprotokoll", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var protokoll = ProtocolSummary.From(pfad, zeilen);
        // The prompt is owned by this window; any answer other than an explicit confirmation
        // discards the freshly read protocol.
        if (new EvaluationPrompt(protokoll) { Owner = this }.ShowDialog() != true) return;

        // State is committed only after confirmation, so the handlers always work on the protocol
        // that is actually displayed.
        _zeilen        = zeilen;
        _zusammenfassung = protokoll;
        // A route line needs waypoints, so the button is enabled only when at least one row is a
        // waypoint.
        StreckeSpeichernButton.IsEnabled = zeilen.Any(z => z.IsWaypoint);

        DateiName.Text = protokoll.FileName;
        Title          = protokoll.FileName + " — Streckenprotokoll ansehen";

        Eckdaten.ItemsSource = BaueEckdaten(protokoll);

        // The signature is verified against the file on disk by its path, independently of the
        // rows already parsed.
        _signatur = ProtocolSignature.Verify(protokoll.FilePath);
        Pruefung.ItemsSource = Pruefe(protokoll, zeilen, _signatur);

        // Eintragen lässt sich nur ein gültig signierendes Gerät, das noch nicht in der Liste steht.
        GeraetEintragenButton.Visibility =
            _signatur.Verdict == SignatureVerdict.Valid
            && DeviceRegistry.NameFor(_signatur.PublicKey) is null
            ? Visibility.Visible
            : Visibility.Collapsed;

        // The history header switches between singular and plural: one event gives "1 EINTRAG",
        // three give "3 EINTRÄGE".
        Verlauf.ItemsSource = BaueVerlauf(protokoll);
        VerlaufKopf.Text    = protokoll.Events.Count == 1
            ? "VERLAUF · 1 EINTRAG"
            : $"VERLAUF · {protokoll.Events.Count} EINTRÄGE";

        // The legend entries are derived from the same rows as the map, then wrapped in the
        // window's own row type for binding.
        Legende.ItemsSource = MapPage.Legende(zeilen)
            .Select(l => new Legendeneintrag(l.Symbol, l.Text)).ToList();

        // Awaited last, so all columns are filled even when the map cannot be shown.
        await ZeigeKarteAsync(zeilen);
    }

    /// <summary>
    /// Überträgt das gewählte Gerät in die Geräteliste. Bestätigt wird erst, nachdem die Datei
    /// fehlerfrei geschrieben ist — bei einem Schreibfehler bleibt der Knopf stehen.
    /// </summary>
    private void OnGeraetEintragenClicked(object sender, RoutedEventArgs e)
    {
        // The pattern requires a stored result with a valid verdict; for an invalid or missing
        // signature the click does nothing.
        if (_signatur is not { Verdict: SignatureVerdict.Valid } signatur) return;

        // A device without a name in its signature is entered under a placeholder name.
        var name = signatur.Device.Length > 0 ? signatur.Device : "Unbenanntes Gerät";
        var antwort = MessageBox.Show(this,
            $"Das Gerät „{name}“ in die Geräteliste aufnehmen?{Environment.NewLine}{Environment.NewLine}" +
            "Danach meldet die Prüfung bei jedem Protokoll dieses Geräts, von wem es stammt." +
            $"{Environment.NewLine}{Environment.NewLine}Die Liste liegt unter:" +
            $"{Environment.NewLine}{DeviceRegistry.Pfad}" +
            $"{Environment.NewLine}{Environment.NewLine}Dort lässt sich der Name auch nachträglich ändern.",
            "Gerät eintragen", MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Anything other than Yes leaves the registry and the button unchanged.
        if (antwort != MessageBoxResult.Yes) return;

        try
        {
            // Stores the device's public key under the chosen name; a failure returns before the
            // button is hidden, so the user can retry.
            DeviceRegistry.Merke(signatur.PublicKey, name);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                $"Die Geräteliste ließ sich nicht schreiben:{Environment.NewLine}{ex.Message}",
                "Gerät eintragen", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Prüfung neu rechnen, damit der Befund das Gerät nennt, statt es als unbekannt zu melden.
        if (_zusammenfassung is { } protokoll)
        {
            Pruefung.ItemsSource = Pruefe(protokoll, _zeilen, signatur);
        }
        // Hidden only after a successful write, because the device is now known and a second entry
        // would be redundant.
        GeraetEintragenButton.Visibility = Visibility.Collapsed;
    }

    // ------------------------------------------------------------------
    // Spalten
    // ------------------------------------------------------------------

    private static List<Eintrag> BaueEckdaten(ProtocolSummary p)
    {
        // Local helpers show an em dash for an empty text or a missing time, so an absent value
        // never appears as a blank cell.
        string Text(string wert) => wert.Length > 0 ? wert : "—";
        string Moment(DateTimeOffset? wert) =>
            wert is { } t ? t.ToString("dd.MM.yyyy HH:mm:ss", Deutsch) : "—";

        // The base order of key figures; optional entries are inserted or appended afterwards.
        var eintraege = new List<Eintrag>
        {
            new("Strecke", Text(p.DescribeRoute())),
            new("Fahrer", Text(p.Driver)),
        };

        // The vehicle is shown in near-black when present and in the warning colour when missing;
        // the check column reports the missing vehicle as well.
        eintraege.Add(new Eintrag("Fahrzeug", Text(p.Vehicle),
            p.Vehicle.Length > 0 ? "#111111" : Warnfarbe));

        eintraege.Add(new Eintrag("Beginn", Moment(p.FirstEntry)));
        eintraege.Add(new Eintrag("Ende", Moment(p.LastEntry)));
        // A missing duration shows a dash; otherwise Dauer formats it, for example "2 h 5 min".
        eintraege.Add(new Eintrag("Dauer", p.Duration is { } d ? Dauer(d) : "—"));
        eintraege.Add(new Eintrag("Maßnahme",
            p.Measures.Count > 0 ? string.Join(", ", p.Measures) : "—"));
        eintraege.Add(new Eintrag("Streugut",
            p.Grit.Count > 0 ? string.Join(", ", p.Grit) : "—"));
        eintraege.Add(new Eintrag("Witterung",
            p.WeatherConditions.Count > 0 ? string.Join(", ", p.WeatherConditions) : "—"));
        eintraege.Add(new Eintrag("Temperatur", Temperatur(p)));
        eintraege.Add(new Eintrag("Wegpunkte", p.WaypointCount.ToString("N0", Deutsch)));
        // From 1000 m on, the distance is shown in kilometres with two decimals and a comma, so
        // 12345 m becomes "12,35 km"; 850 m stays "850 m".
        eintraege.Add(new Eintrag("Fahrstrecke",
            p.DistanceMeters >= 1000
                ? $"{p.DistanceMeters / 1000:0.00} km".Replace('.', ',')
                : $"{p.DistanceMeters:0} m"));

        // Protokollart und Aufbau zuerst — dann weiß man, was für ein Streckenprotokoll vor
        // einem liegt, bevor Angaben zur Fahrt folgen.
        if (p.Kind.Length > 0)
        {
            // Index 0 shifts every existing entry down by one, which is why the vehicle's position
            // is looked up by name below rather than assumed.
            eintraege.Insert(0, new Eintrag("Protokollart", p.Kind));
        }
        if (p.Equipment.Length > 0)
        {
            // "Fahrzeug" is always in the list, so the equipment entry lands directly after it
            // wherever the earlier insert moved it.
            eintraege.Insert(eintraege.FindIndex(e => e.Bezeichnung == "Fahrzeug") + 1,
                new Eintrag("Aufbau", p.Equipment));
        }
        if (p.RouteClass.Length > 0)
        {
            eintraege.Add(new Eintrag("Streckenklasse", p.RouteClass));
        }

        // The checksum is shown in groups, which makes it easier to read aloud or compare.
        if (p.Checksum.Length > 0)
        {
            eintraege.Add(new Eintrag("Prüfsumme", ProtocolChecksum.Grouped(p.Checksum)));
        }
        if (p.RoadConditions.Count > 0)
        {
            eintraege.Add(new Eintrag("Fahrbahnzustand", string.Join(", ", p.RoadConditions)));
        }

        // Schneehöhe und Handstreuung nur, wenn das Protokoll sie überhaupt führt —
        // ein Streckenprotokoll ohne solchen Eintrag soll keine leeren Felder zeigen.
        if (p.MinimumSnowDepthCm is { } minimum && p.MaximumSnowDepthCm is { } maximum)
        {
            // Values within 0.05 cm count as one depth: 3.0 and 3.02 give "3 cm", while 2.5 and 7
            // give "2,5 bis 7 cm".
            eintraege.Add(new Eintrag("Schneehöhe",
                Math.Abs(maximum - minimum) < 0.05
                    ? $"{minimum:0.#} cm".Replace('.', ',')
                    : $"{minimum:0.#} bis {maximum:0.#} cm".Replace('.', ',')));
        }
        if (p.HandSpreadingLocations.Count > 0)
        {
            // Hand-spreading locations get their own purple so they stand out from the green and
            // amber findings.
            eintraege.Add(new Eintrag("Handstreuung", string.Join(", ", p.HandSpreadingLocations),
                "#7B2D8E"));
        }

        return eintraege;
    }

    /// <summary>
    /// From one hour on, whole hours are shown with the minute component (1 h 25 min 40 s becomes
    /// "1 h 25 min"); below that, minutes and seconds (95 s becomes "1 min 35 s").
    /// </summary>
    private static string Dauer(TimeSpan d) => d.TotalHours >= 1
        ? $"{(int)d.TotalHours} h {d.Minutes} min"
        : $"{(int)d.TotalMinutes} min {d.Seconds} s";

    private static string Temperatur(ProtocolSummary p)
    {
        // Both limits must be present; if either is missing, only a dash is shown.
        if (p.MinimumTemperature is not { } min || p.MaximumTemperature is not { } max)
        {
            return "—";
        }
        // The same 0.05 tolerance as for snow depth applies: -2.3 and -2.3 give "-2,3 °C", while
        // -4 and 1.5 give "-4 °C bis 1,5 °C".
        return Math.Abs(max - min) < 0.05
            ? $"{min.ToString("0.#", Deutsch)} °C"
            : $"{min.ToString("0.#", Deutsch)} °C bis {max.ToString("0.#", Deutsch)} °C";
    }

    // ------------------------------------------------------------------
    // Prüfung
    // ------------------------------------------------------------------

    /// <summary>
    /// Übersetzt den Befund der gemeinsamen Signaturprüfung in eine Zeile der Prüfspalte.
    /// </summary>
    private static Befund Signaturbefund(SignatureCheck signatur)
    {
        // The registry lookup supplies a device name for the finding's text; it is null when the
        // key has not been entered.
        var befund = SignatureFindings.Describe(signatur, DeviceRegistry.NameFor(signatur.PublicKey));

        // Symbol und Farbe sind zwei Kennzeichen für dieselbe Aussage — beides hängt am Gewicht,
        // nicht am Freitext.
        var (symbol, farbe) = befund.Weight switch
        {
            FindingWeight.Good  => ("✓", Gutfarbe),
            FindingWeight.Bad   => ("✕", "#B3261E"),
            _                   => ("!", Warnfarbe),
        };

        return new Befund(symbol, befund.Text, farbe);
    }

    private static List<Befund> Pruefe(ProtocolSummary p, IReadOnlyList<ProtocolRow> zeilen,
        SignatureCheck signatur)
    {
        // The signature finding is always the first row of the check column, ahead of every
        // content check.
        var ergebnis = new List<Befund> { Signaturbefund(signatur) };

        // ------------------------------------------------------------------
        // Lücken im Takt
        //
        // Ein Wegpunkt folgt normalerweise dem anderen im Takt. Keine Lücke ist es, wenn zuvor
        // eine Maßnahme eingetragen wurde, die Wegpunkte aussetzen darf, oder wenn die Zeile eine
        // Standzeit abschließt.
        // ------------------------------------------------------------------
        var wegpunkte = zeilen.Where(z => z.IsWaypoint).ToList();

        // Gap count, longest gap, time of the last timed row, and a flag for whether a pausing
        // measure was seen since that row.
        var luecken = 0;
        var laengsteLuecke = TimeSpan.Zero;
        DateTimeOffset? vorher = null;
        var wechsel = false;

        foreach (var zeile in zeilen)
        {
            // Rows without a timestamp are skipped entirely; they neither set the flag nor restart
            // the interval.
            if (zeile.Timestamp is not { } jetzt) continue;

            // A non-waypoint row whose measure may pause waypoints excuses the next interval.
            if (!zeile.IsWaypoint && Measures.FromLabel(zeile.Measure) is { } massnahme &&
                Measures.MayPauseWaypoints(massnahme))
            {
                wechsel = true;
            }

            // Only waypoints and rows closing a standstill take part in the timing; other rows are
            // skipped here, after possibly setting the flag.
            if (!zeile.IsWaypoint && !zeile.ClosesStandstill) continue;

            if (vorher is { } frueher)
            {
                var abstand = jetzt - frueher;
                // For example, waypoint 10:00:00, then a pausing measure row, then waypoint
                // 10:05:00: no gap is counted. Without the measure row, it would count as one gap
                // with a longest gap of 5 min. An interval ending in a standstill row never
                // counts.
                if (abstand > Taktluecke && !wechsel && !zeile.ClosesStandstill)
                {
                    luecken++;
                    if (abstand > laengsteLuecke) laengsteLuecke = abstand;
                }
            }

            // Nach einer Standzeit oder nach einer Unterbrechung setzt die Taktzeit neu an.
            vorher = jetzt;
            // The flag is cleared at every timed row, so a pausing measure excuses only the single
            // interval that follows it.
            wechsel = false;
        }

        // Gaps are reported as a warning with their number and the longest one, formatted by
        // Dauer.
        ergebnis.Add(luecken == 0
            ? new Befund("✓", "Keine Lücke im Zehn-Sekunden-Takt.", Gutfarbe)
            : new Befund("!", $"{(luecken == 1 ? "1 Lücke im Takt" : $"{luecken} Lücken im Takt")}, " +
                              $"längste {Dauer(laengsteLuecke)}. Ortung ausgefallen oder Aufzeichnung unterbrochen.",
                         Warnfarbe));

        // ------------------------------------------------------------------
        // Zusammengefasste Standzeiten
        //
        // Die Erkennerapp fasst aufeinanderfolgende Standzeiten zu einem Eintrag zusammen;
        // der Takt setzt dabei nicht aus.
        // ------------------------------------------------------------------
        var stillstaende = zeilen.Where(z => z.ClosesStandstill).ToList();
        // The ticks of all standstill rows are summed: rows with 12 and 3 ticks give "2
        // Standzeiten zusammengefasst, 15 Takte".
        if (stillstaende.Count > 0)
        {
            var takte = stillstaende.Sum(z => z.StandstillTicks!.Value);
            ergebnis.Add(new Befund("✓",
                $"{stillstaende.Count} Standzeit{(stillstaende.Count == 1 ? "" : "en")} " +
                $"zusammengefasst, {takte} Takt{(takte == 1 ? "" : "e")}. Beginn und Ende stehen im " +
                $"Verlauf; der Takt hat dabei nicht ausgesetzt.", Gutfarbe));
        }

        // ------------------------------------------------------------------
        // Ortungsgenauigkeit
        // ------------------------------------------------------------------
        var genauigkeiten = wegpunkte.Where(z => z.AccuracyMeters is not null)
            .Select(z => z.AccuracyMeters!.Value).ToList();

        // Only waypoints that carry an accuracy are counted; if none does, no accuracy finding
        // appears at all.
        if (genauigkeiten.Count > 0)
        {
            // A mean of at most 25 m is good. Accuracies of 10, 20 and 90 m give a mean of 40 m,
            // so the result is a warning naming 1 point worse than 50 m.
            var mittel = genauigkeiten.Average();
            var schlechte = genauigkeiten.Count(g => g > 50);

            ergebnis.Add(mittel <= 25
                ? new Befund("✓", "Ortung im Mittel auf " + mittel.ToString("0", Deutsch) + " m genau.", Gutfarbe)
                : new Befund("!", "Ortung im Mittel nur auf " + mittel.ToString("0", Deutsch) + " m genau" +
                                  (schlechte > 0 ? $", {schlechte} Punkt{(schlechte == 1 ? "" : "e")} " +
                                      "schlechter als 50 m." : "."), Warnfarbe));
        }

        // ------------------------------------------------------------------
        // Vollständigkeit der Kopfangaben
        //
        // Was im Protokollkopf leer war, fällt hier auf.
        // ------------------------------------------------------------------
        var fehlend = new List<string>();
        // Temperature counts as missing when the minimum is absent; the other three entries are
        // checked for empty text or empty lists.
        if (p.Vehicle.Length == 0) fehlend.Add("Fahrzeug");
        if (p.WeatherConditions.Count == 0) fehlend.Add("Witterung");
        if (p.MinimumTemperature is null) fehlend.Add("Temperatur");
        if (p.Measures.Count == 0) fehlend.Add("Art der Maßnahme");

        ergebnis.Add(fehlend.Count == 0
            ? new Befund("✓", "Alle rechtlich geforderten Angaben sind vorhanden.", Gutfarbe)
            : new Befund("!", "Es fehlt: " + string.Join(", ", fehlend) +
                              ". Vermutlich ein Protokoll aus einer älteren Fassung der App.", Warnfarbe));

        // ------------------------------------------------------------------
        // Streugut — wurde gestreut, muss sichtbar sein, womit.
        // ------------------------------------------------------------------
        if (p.Measures.Any(m => m.Contains("Streuen", StringComparison.OrdinalIgnoreCase)))
        {
            // Checked only when some measure contains "Streuen" in any letter case; otherwise no
            // spreading-material finding appears.
            ergebnis.Add(p.Grit.Count > 0
                ? new Befund("✓", "Streugut angegeben: " + string.Join(", ", p.Grit) + ".", Gutfarbe)
                : new Befund("!", "Es wurde gestreut, aber kein Streugut angegeben.", Warnfarbe));
        }

        // ------------------------------------------------------------------
        // Vorkommnisse aus dem Verlauf
        // ------------------------------------------------------------------
        var vorkommnisse = p.Events.Count(e =>
            !e.Text.StartsWith("Aufzeichnung", StringComparison.Ordinal) &&
            !e.Text.StartsWith("Maßnahme gewechselt", StringComparison.Ordinal) &&
            !e.Text.StartsWith("Witterung", StringComparison.Ordinal) &&
            !e.Text.StartsWith("Streugut", StringComparison.Ordinal));

        // Events that do not start with one of the four routine prefixes above count as incidents;
        // these are the texts that mostly get the warning colour in the history.
        ergebnis.Add(vorkommnisse == 0
            ? new Befund("✓", "Keine besonderen Vorkommnisse vermerkt.", Gutfarbe)
            : new Befund("!", vorkommnisse == 1
                ? "1 besonderes Vorkommnis — im Verlauf unten nachlesen."
                : $"{vorkommnisse} besondere Vorkommnisse — im Verlauf unten nachlesen.", Warnfarbe));

        // Order of findings: signature, gaps, optional standstills, optional accuracy,
        // completeness, optional spreading material, incidents.
        return ergebnis;
    }

    // ------------------------------------------------------------------
    // Verlauf
    // ------------------------------------------------------------------

    private static List<Verlaufszeile> BaueVerlauf(ProtocolSummary p) =>
        p.Events.Select(e => new Verlaufszeile(
            e.At != default ? e.At.ToString("HH:mm:ss", Deutsch) : "—",
            e.Text,
            FarbeFuerEreignis(e.Text))).ToList();

    /// <summary>Ordnet einem Verlaufstext den passenden Akzentton zu.</summary>
    private static string FarbeFuerEreignis(string text)
    {
        // Matched by text prefix. Texts matching none of these, including other texts beginning
        // with "Aufzeichnung", get the warning colour.
        if (text.StartsWith("Aufzeichnung begonnen", StringComparison.Ordinal)) return Gutfarbe;
        if (text.StartsWith("Aufzeichnung beendet", StringComparison.Ordinal)) return "#C62828";
        if (text.StartsWith("Maßnahme gewechselt", StringComparison.Ordinal)) return "#16233F";
        if (text.StartsWith("Witterung", StringComparison.Ordinal) ||
            text.StartsWith("Streugut", StringComparison.Ordinal)) return "#8A8F98";
        return Warnfarbe;
    }

    // ------------------------------------------------------------------
    // Karte
    // ------------------------------------------------------------------

    /// <summary>
    /// Schreibt die Kartenseite in eine Datei und öffnet sie in WebView2.
    /// </summary>
    private async Task ZeigeKarteAsync(IReadOnlyList<ProtocolRow> zeilen)
    {
        // Any failure while setting up the control or writing the page is caught, and the hint
        // text is shown instead of the map.
        try
        {
            // WebView2 legt Cache und Cookies neben der Programmdatei ab, wenn es keinen Ordner
            // bekommt — deshalb ein eigener Ordner unter den lokalen Anwendungsdaten.
            var benutzerdaten = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Streckenprotokoll", "WebView2");

            // Die Umgebung nimmt das Steuerelement nur einmal an; ab dem zweiten Protokoll ist es
            // schon bereit.
            if (Karte.CoreWebView2 is null)
            {
                // The environment is created at most once, on the first protocol; later opens skip
                // straight to writing the page.
                var umgebung = await CoreWebView2Environment.CreateAsync(userDataFolder: benutzerdaten);
                await Karte.EnsureCoreWebView2Async(umgebung);
            }

            // Each viewer process has its own temp file, which is overwritten on every open.
            // Navigating to it shows the most recently written map.
            await File.WriteAllTextAsync(KartenDatei, MapPage.Build(zeilen), Encoding.UTF8);
            // AbsoluteUri turns the local path into an escaped file URI, so spaces or umlauts in
            // the temp path still navigate.
            Karte.CoreWebView2.Navigate(new Uri(KartenDatei).AbsoluteUri);
            // On success, a hint left over from an earlier failure is hidden.
            KarteHinweis.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // The exception message is placed between a fixed heading and a note naming the
            // runtime the map needs.
            KarteHinweis.Text = "Die Karte kann nicht angezeigt werden.\n\n" + ex.Message +
                "\n\nDafür wird die WebView2-Laufzeit benötigt; sie gehört bei Windows 11 zum Lieferumfang.";
            KarteHinweis.Visibility = Visibility.Visible;
        }
    }
}
