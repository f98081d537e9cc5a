using System.Globalization;

namespace DaltaNo.Shared.Update;

/// <summary>
/// Beurteilt, was die signierten Angaben zur Aktualisierung über die eigene Fassung erzählen.
/// </summary>
public static class Paketpruefung
{
    /// <summary>
    /// Prüft, ob das signierte Manifest eine neuere Fassung des Postens verspricht, als hier läuft.
    /// </summary>
    /// <param name="manifestToken">Das signierte Manifest.</param>
    /// <param name="eigeneVersion">Die Fassung des laufenden Programms.</param>
    /// <param name="paketkennung">Der Posten im Manifest, um den es geht.</param>
    /// <param name="oeffentlicherSchluesselPem">
    /// Der Schlüssel zur Prüfung der Signatur — ohne Angabe <see cref="UpdatePublicKey.Pem"/>.
    /// </param>
    /// <returns>
    /// Ein Angebot — immer. Lässt sich nichts feststellen, steht es im Stand
    /// <see cref="Aktualisierungsstand.Unbekannt"/>.
    /// </returns>
    public static Aktualisierungsangebot Beurteile(
        string manifestToken,
        string eigeneVersion,
        string paketkennung,
        string? oeffentlicherSchluesselPem = null)
    {
        if (string.IsNullOrWhiteSpace(manifestToken))
        {
            return Unbekannt("Es ließ sich nicht feststellen, ob eine neuere Fassung vorliegt.");
        }

        // Surrounding whitespace is trimmed before verification, since any extra character breaks
        // the signed text. Without a given key, the embedded one is used.
        if (!ManifestSigner.TryVerify(manifestToken.Trim(), oeffentlicherSchluesselPem ?? UpdatePublicKey.Pem, out var manifest) ||
            manifest is null)
        {
            return Unbekannt("Die Angaben zur Aktualisierung sind nicht gültig unterschrieben.");
        }

        // Je Paketkennung wird genau ein Eintrag erwartet.
        if (!manifest.Components.TryGetValue(paketkennung, out var eintraege) || eintraege.Count == 0)
        {
            return Unbekannt($"Das Manifest führt zu {paketkennung} keine Fassung.");
        }

        // Several files for one package are treated as unknown rather than picking one of them.
        if (eintraege.Count > 1)
        {
            return Unbekannt(
                $"Das Manifest führt zu {paketkennung} {eintraege.Count} Dateien — erwartet wird eine.");
        }

        var eintrag = eintraege[0];
        if (VersionAus(eintrag.Path) is not { } angebotene)
        {
            return Unbekannt($"Aus „{eintrag.Path}“ lässt sich keine Fassung lesen.");
        }

        if (VersionAus(eigeneVersion) is not { } eigene)
        {
            return Unbekannt($"Die eigene Fassung „{eigeneVersion}“ lässt sich nicht lesen.");
        }

        var mindest = VersionAus(manifest.MinimumVersion);
        // Tuples compare element by element from the left, so 2024.12.31.2359 counts as lower than
        // 2025.01.01.0000. The minimum is only checked when the manifest names a readable one.
        var unterMindest = mindest is { } u && Comparer<(int, int, int, int)>.Default.Compare(eigene, u) < 0;
        var mindestText = mindest is { } u2 ? Text(u2) : string.Empty;
        var anmerkung = unterMindest
            ? $" Diese Fassung wird nicht mehr unterstützt — gefordert ist mindestens {mindestText}."
            : string.Empty;

        // An offered version equal to or lower than the own one counts as Aktuell, so a downgrade
        // is never offered. In that case Pfad, Sha256 and Bytes stay empty.
        if (Comparer<(int, int, int, int)>.Default.Compare(angebotene, eigene) <= 0)
        {
            return new Aktualisierungsangebot
            {
                Stand = Aktualisierungsstand.Aktuell,
                Version = Text(angebotene),
                Mindestfassung = mindestText,
                UnterMindestfassung = unterMindest,
                Meldung = $"Diese App ist auf dem neuesten Stand ({eigeneVersion}).{anmerkung}",
            };
        }

        return new Aktualisierungsangebot
        {
            Stand = Aktualisierungsstand.Verfuegbar,
            Version = Text(angebotene),
            Pfad = eintrag.Path,
            Sha256 = eintrag.Sha256.ToLowerInvariant(),
            Bytes = eintrag.Size,
            Mindestfassung = mindestText,
            UnterMindestfassung = unterMindest,
            Meldung =
                $"Fassung {Text(angebotene)} liegt bereit ({Groesse(eintrag.Size)}). " +
                $"Auf diesem Gerät läuft {eigeneVersion}.{anmerkung}",
        };
    }

    private static Aktualisierungsangebot Unbekannt(string meldung) =>
        new()
        {
            Stand = Aktualisierungsstand.Unbekannt,
            Meldung = meldung,
        };

    /// <summary>
    /// Prüft, ob die Mindestfassung lesbar ist und nicht über der ausgelieferten Fassung liegt.
    /// </summary>
    /// <returns><see langword="null"/>, wenn alles stimmt, sonst eine Fehlermeldung.</returns>
    public static string? PruefeMindestfassung(string? mindestfassung, string releasefassung)
    {
        if (VersionAus(mindestfassung) is not { } erf)
        {
            return $"Die Mindestfassung „{mindestfassung}“ lässt sich nicht als Fassung lesen " +
                   "(erwartet wird JJJJ.MM.TT.hhmm).";
        }

        if (VersionAus(releasefassung) is not { } aus)
        {
            return $"Die ausgelieferte Fassung „{releasefassung}“ lässt sich nicht als Fassung lesen " +
                   "(erwartet wird JJJJ.MM.TT.hhmm).";
        }

        // A minimum equal to the release version is accepted. Only a minimum strictly above it is
        // reported.
        return Comparer<(int, int, int, int)>.Default.Compare(erf, aus) <= 0
            ? null
            : $"Die Mindestfassung {Text(erf)} liegt ÜBER der ausgelieferten Fassung {Text(aus)}. " +
              "Damit wäre auch diese Auslieferung selbst nicht mehr " +
              "betriebsfähig, und kein Gerät käme aus dem Pflichthinweis heraus.";
    }

    /// <summary>
    /// Liest eine vierstellige Fassung aus einer Versionsangabe oder einem Dateipfad.
    /// </summary>
    internal static (int, int, int, int)? VersionAus(string? wert)
    {
        if (string.IsNullOrWhiteSpace(wert))
        {
            return null;
        }

        // 1) Verzeichnisse und eine Dateiendung wegschneiden.
        var pfad = wert.Replace('\\', '/');
        // When there is no slash, LastIndexOf returns -1, so the slice starts at 0 and the whole
        // value is kept.
        pfad = pfad[(pfad.LastIndexOf('/') + 1)..];
        var letzter = pfad.LastIndexOf('.');
        // The extension is stripped only when the name does not end in a digit.
        // "app-2024.05.01.1230.zip" becomes "app-2024.05.01.1230", while a bare "2024.05.01.1230"
        // keeps its last field.
        if (letzter > 0 && !char.IsDigit(pfad[^1]))
        {
            pfad = pfad[..letzter];
        }

        // 2) Alles bis einschließlich des letzten Bindestrichs wegschneiden.
        var bindestrich = pfad.LastIndexOf('-');
        if (bindestrich >= 0)
        {
            // After this cut, "app-2024.05.01.1230" yields "2024.05.01.1230". A hyphen inside the
            // version itself would cut the version apart.
            pfad = pfad[(bindestrich + 1)..];
        }

        // 3) Genau vier Zahlenstellen.
        var stelle = pfad.Split('.');
        if (stelle.Length != 4)
        {
            return null;
        }

        var zahl = new int[4];
        for (var i = 0; i < 4; i++)
        {
            // NumberStyles.None rejects signs, spaces and thousands separators, so "+1" or " 5"
            // make the value unreadable.
            if (!int.TryParse(stelle[i], NumberStyles.None, CultureInfo.InvariantCulture, out zahl[i]))
            {
                return null;
            }
        }

        return (zahl[0], zahl[1], zahl[2], zahl[3]);
    }

    /// <summary>
    /// Fields are zero-padded. For example, (2024, 5, 1, 930) becomes "2024.05.01.0930".
    /// </summary>
    private static string Text((int, int, int, int) v) =>
        $"{v.Item1:0000}.{v.Item2:00}.{v.Item3:00}.{v.Item4:0000}";

    /// <summary>
    /// Sizes from 1,048,576 bytes are shown as MB with one decimal and a German comma, e.g. "1,0
    /// MB". Smaller sizes are shown as whole KB, e.g. 2048 becomes "2 KB".
    /// </summary>
    private static string Groesse(long bytes) =>
        bytes >= 1_048_576
            ? string.Format(Deutsch, "{0:0.0} MB", bytes / 1_048_576d)
            : string.Format(Deutsch, "{0:0} KB", bytes / 1024d);

    private static readonly CultureInfo Deutsch = CultureInfo.GetCultureInfo("de-DE");
}
