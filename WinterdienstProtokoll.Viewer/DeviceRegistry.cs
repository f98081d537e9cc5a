using System.IO;
using System.Text;

namespace WinterdienstProtokoll.Viewer;

/// <summary>
/// Merkt sich, welcher Name zu welchem öffentlichen Geräteschlüssel gehört.
///
/// <para>Was hier steht, ist nur eine <b>Zuordnung zum Anzeigen</b>, nie ein Nachweis.</para>
/// </summary>
public static class DeviceRegistry
{
    private static readonly string Ordner = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zenvetec", "Winterdienst");

    private static readonly string Datei = Path.Combine(Ordner, "geraete.txt");

    /// <summary>Wo die Zuordnungen stehen — zum Nachlesen und zum händischen Ergänzen.</summary>
    public static string Pfad => Datei;

    /// <summary>Der Name des Geräts, zu dem der Schlüssel schon gesehen worden ist.</summary>
    public static string? NameFor(string? publicKeySpkiBase64)
    {
        if (string.IsNullOrWhiteSpace(publicKeySpkiBase64)) return null;
        // Lookup is ordinal and case-sensitive, on the trimmed key only; blank or null keys never
        // match.
        return Lies().TryGetValue(publicKeySpkiBase64.Trim(), out var name) ? name : null;
    }

    /// <summary>Merkt sich den Namen zu einem Geräteschlüssel.</summary>
    public static void Merke(string publicKeySpkiBase64, string name)
    {
        var schluessel = publicKeySpkiBase64.Trim();
        if (schluessel.Length == 0) return;

        var geraete = Lies(fehlerWeitergeben: true);
        geraete[schluessel] = Sauber(name);

        Directory.CreateDirectory(Ordner);

        // Jedes Mal die vollständige Liste schreiben. Was schon drinsteht, bleibt also immer drin —
        // einzeln anzuhängen würde einen doppelt geratenen oder geänderten Namen stehen lassen.
        var inhalt = new StringBuilder();
        inhalt.AppendLine("# Geräteliste für die Prüfung der Streckenprotokolle.");
        inhalt.AppendLine("# Je Zeile: <Name des Geräts>=<öffentlicher Schlüssel>");
        inhalt.AppendLine("# Einträge ergänzen, nicht ersetzen — sonst werden ältere");
        inhalt.AppendLine("# Protokolle desselben Geräts unprüfbar.");
        inhalt.AppendLine();
        // Entries are sorted by name so the file is easy to read. Keys stay unique because they
        // are dictionary keys.
        foreach (var (eintragSchluessel, eintragName) in geraete.OrderBy(e => e.Value, StringComparer.OrdinalIgnoreCase))
            inhalt.Append(eintragName).Append('=').AppendLine(eintragSchluessel);

        // The whole file is rewritten each time, so hand edits survive only as far as Lies could
        // parse them.
        File.WriteAllText(Datei, inhalt.ToString(), new UTF8Encoding(false));
    }

    private static Dictionary<string, string> Lies(bool fehlerWeitergeben = false)
    {
        var geraete = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!File.Exists(Datei)) return geraete;

        try
        {
            foreach (var zeile in File.ReadAllLines(Datei, Encoding.UTF8))
            {
                if (zeile.StartsWith('#')) continue; // Kommentare macht die Datei nicht kaputt
                var trenner = zeile.IndexOf('=');
                // Lines without '=' are skipped, and so are lines starting with '=', which have no
                // name.
                if (trenner <= 0) continue;
                // The name is the text before the first '=' and the key is the rest, so Base64
                // padding '=' stays in the key. A later line with the same key overrides an
                // earlier one.
                geraete[zeile[(trenner + 1)..].Trim()] = zeile[..trenner].Trim();
            }
        }
        catch (IOException) when (!fehlerWeitergeben)
        {
            // Unlesbare Datei heißt beim Nachschlagen keine Zuordnung. Merke bricht dagegen ab,
            // statt die Liste mit nur dem neuen Eintrag zu überschreiben.
        }
        return geraete;
    }

    /// <summary>
    /// '=' is replaced because the first '=' on a line separates name from key. Line breaks would
    /// split one entry into two lines. A leading '#' would make the line a comment.
    /// </summary>
    private static string Sauber(string wert)
    {
        var sauber = wert.Replace('\r', ' ').Replace('\n', ' ').Replace('=', '-').Trim();
        return sauber.StartsWith('#') ? "-" + sauber[1..] : sauber;
    }
}
