using System.Globalization;
using System.Windows;
using WinterdienstProtokoll.Core.Recording;

namespace WinterdienstProtokoll.Viewer;

/// <summary>
/// Der Einstieg für die Auswertung: wer öffnet das Protokoll, und aus welchem Grund.
/// Geöffnet wird erst, wenn ein Anlass gewählt und in der Auswertungsliste festgehalten ist.
/// </summary>
public partial class EvaluationPrompt : Window
{
    private static readonly CultureInfo Deutsch = CultureInfo.GetCultureInfo("de-DE");

    private readonly ProtocolSummary _protokoll;
    private Anlass? _gewaehlt;

    public EvaluationPrompt(ProtocolSummary protokoll)
    {
        ArgumentNullException.ThrowIfNull(protokoll);
        InitializeComponent();
        _protokoll = protokoll;

        AnlassListe.ItemsSource = Anlass.Alle;
        EinrichtungText.Text = Anlass.Einrichtung.Anzeige;
        // OnAnlassGewaehlt reads the Anlass from Tag, the same way it does for the radio buttons
        // in the list.
        EinrichtungWahl.Tag = Anlass.Einrichtung;

        // A time range is shown only when both ends are known. The end is shown as a time only,
        // without a date.
        var fahrt = protokoll.FirstEntry is { } von && protokoll.LastEntry is { } bis
            ? $"{von.ToString("dd.MM.yyyy HH:mm", Deutsch)} bis {bis.ToString("HH:mm", Deutsch)} Uhr"
            : "Zeitraum unbekannt";
        var strecke = protokoll.DescribeRoute();
        DateiZeile.Text = strecke.Length > 0
            ? $"{protokoll.FileName} · Strecke {strecke} · {fahrt}"
            : $"{protokoll.FileName} · {fahrt}";
    }

    /// <summary>Unter dieser Nummer steht der Eintrag in der Auswertungsliste.</summary>
    public int Nummer { get; private set; }

    private void OnAnlassGewaehlt(object sender, RoutedEventArgs e)
    {
        _gewaehlt = (sender as FrameworkElement)?.Tag as Anlass;
        // Öffnen stays disabled until a radio button carrying an Anlass is checked.
        OeffnenButton.IsEnabled = _gewaehlt is not null;
    }

    private void OnOeffnenClicked(object sender, RoutedEventArgs e)
    {
        // This guards against Enter reaching the default button while nothing is chosen.
        if (_gewaehlt is not { } anlass) return;

        try
        {
            // The entry is written before the dialog closes. Nummer is set only when writing
            // succeeds and stays 0 otherwise.
            Nummer = EvaluationLog.Schreibe(
                anlass, veranlasstDurch: VeranlasstEintrag.Text,
                dateiname: _protokoll.FileName, strecke: _protokoll.Route,
                streckenbezeichnung: _protokoll.RouteLabel,
                von: _protokoll.FirstEntry, bis: _protokoll.LastEntry, fahrerkennung: _protokoll.Driver);
        }
        catch (Exception ex)
        {
            // Ohne Eintrag gibt es keine Auswertung — und ohne Anlass kein Anzeigen. Das Öffnen
            // endet hier, statt stillschweigend doch fortzufahren.
            MessageBox.Show(this,
                "Die Auswertung konnte nicht festgehalten werden; das Protokoll wird deshalb nicht " +
                $"geöffnet.\n\n{EvaluationLog.Pfad}\n\n{ex.Message}",
                "Streckenprotokoll", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Setting DialogResult closes the window and makes ShowDialog return true, which happens
        // only after the log entry exists.
        DialogResult = true;
    }

    /// <summary>
    /// Cancelling returns false and writes no log entry.
    /// </summary>
    private void OnAbbrechenClicked(object sender, RoutedEventArgs e) => DialogResult = false;
}
