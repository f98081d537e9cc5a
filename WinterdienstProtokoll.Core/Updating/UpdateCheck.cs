using System;
using System.Collections.Generic;
using System.Globalization;
using DaltaNo.Shared.Update;

namespace WinterdienstProtokoll.Core.Updating;

/// <summary>
/// Die Prüfung „gibt es eine neuere Fassung?" — gegen dieselben Schienen wie
/// jeder Besuch der App, also gegen das <strong>signierte</strong> Manifest
/// des zentralen Update-Verteilers.
/// </summary>
public static class UpdateCheck
{
    /// <summary>
    /// Prüft gegen ein signiertes Manifest.
    ///
    /// <paramref name="ownVersion"/> ist die Fassung, die der Fahrer am Gerät
    /// hat — damit rät die App weder eine Fassung, die schon läuft, noch
    /// meldet sie „neu" über einer neueren.
    /// </summary>
    public static UpdateOffer Evaluate(
        string manifestToken,
        string ownVersion,
        string packageId,
        string? publicKeyPem = null)
    {
        // A blank token ends as Unknown rather than an exception, so a failed fetch never stops
        // the caller.
        if (string.IsNullOrWhiteSpace(manifestToken))
        {
            return Unbekannt("Es ließ sich nicht feststellen, ob eine neuere "
                             + "Fassung vorliegt.");
        }

        // The token is trimmed before it is verified, and the built-in key applies when none is
        // passed. A failed verification and a null manifest both give Unknown.
        if (!ManifestSigner.TryVerify(
                manifestToken.Trim(),
                publicKeyPem ?? UpdatePublicKey.Pem,
                out ReleaseManifest? manifest)
            || manifest is null)
        {
            return Unbekannt("Die Angaben zur Aktualisierung sind nicht gültig unterschrieben.");
        }

        if (!manifest.Components.TryGetValue(packageId, out var files) || files.Count == 0)
        {
            return Unbekannt($"Das Manifest führt zu {packageId} keine Fassung.");
        }
        // More than one file is refused rather than picking one.
        if (files.Count > 1)
        {
            return Unbekannt(
                $"Das Manifest führt zu {packageId} {files.Count} Dateien — erwartet wird eine.");
        }

        UpdateFileEntry entry = files[0];
        if (VersionAus(entry.Path) is not { } theirs)
        {
            return Unbekannt($"Aus „{entry.Path}“ lässt sich keine Fassung lesen.");
        }
        // Both versions must parse. If either fails the result is Unknown, never UpToDate.
        if (VersionAus(ownVersion) is not { } mine)
        {
            return Unbekannt($"Die eigene Fassung „{ownVersion}“ lässt sich nicht lesen.");
        }

        // Tuples compare element by element, so (1,2026,719,1200) beats (1,2026,71,9999). An equal
        // version counts as up to date.
        bool newer = Comparer<(int, int, int, int)>.Default.Compare(theirs, mine) > 0;
        return newer
            ? new UpdateOffer
            {
                State = UpdateState.Available,
                Version = FormatVersion(theirs),
                Path = entry.Path,
                Sha256 = entry.Sha256.ToLowerInvariant(),
                Bytes = entry.Size,
                Message = $"Fassung {FormatVersion(theirs)} liegt bereit ({FormatBytes(entry.Size)}). "
                          + $"Auf diesem Gerät läuft {ownVersion}.",
            }
            : new UpdateOffer
            {
                State = UpdateState.UpToDate,
                Version = FormatVersion(theirs),
                Message = $"Diese App ist auf dem neuesten Stand ({ownVersion}).",
            };
    }

    private static UpdateOffer Unbekannt(string meldung) => new()
    {
        State = UpdateState.Unknown,
        Message = meldung,
    };

    /// <summary>
    /// <c>1.2026.719.1200.apk</c> → (1, 2026, 719, 1200). Tolerant gegen Pfad,
    /// Endung und den Namensteil vor der Fassung.
    /// </summary>
    internal static (int, int, int, int)? VersionAus(string? wert)
    {
        if (string.IsNullOrWhiteSpace(wert))
        {
            return null;
        }

        string name = wert.Replace('\\', '/');
        // Backslashes are normalised first so Windows paths work too, and then only the last path
        // segment is kept.
        name = name[(name.LastIndexOf('/') + 1)..];
        if (name.EndsWith(".apk", StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^4];
        }

        // „app-v1.2026.719.1200" oder „WinterdienstApp-1.2026.…"
        int bindestrich = name.LastIndexOf('-');
        // Only the text after the last hyphen is kept, without a leading 'v'.
        if (bindestrich >= 0)
        {
            name = name[(bindestrich + 1)..].TrimStart('v');
        }

        string[] teile = name.Split('.');
        // Exactly four parts are required, so "1.2.3" returns null.
        if (teile.Length != 4)
        {
            return null;
        }

        var zahlen = new int[4];
        for (int i = 0; i < 4; i++)
        {
            // NumberStyles.None rejects signs, spaces and separators, and a value above
            // int.MaxValue also fails.
            if (!int.TryParse(teile[i], NumberStyles.None, CultureInfo.InvariantCulture, out zahlen[i]))
            {
                return null;
            }
        }

        return (zahlen[0], zahlen[1], zahlen[2], zahlen[3]);
    }

    /// <summary>
    /// Example: (1,2026,719,1200) is shown as "0001.2026.719.1200".
    /// </summary>
    private static string FormatVersion((int a, int b, int c, int d) v)
        => $"{v.a:0000}.{v.b:00}.{v.c:00}.{v.d:0000}";

    private static string FormatBytes(long bytes)
    {
        // From 1 MiB the size is shown in MB with German formatting, so 1,572,864 bytes appear as
        // "1,5 MB".
        if (bytes >= 1024 * 1024)
        {
            return string.Format(German, "{0:0.0} MB", bytes / 1_048_576.0);
        }
        return string.Format(German, "{0:0} KB", bytes / 1024.0);
    }

    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");
}
