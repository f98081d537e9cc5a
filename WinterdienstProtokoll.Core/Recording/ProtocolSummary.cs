using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;

namespace WinterdienstProtokoll.Core.Recording;

/// <summary>
/// Zusammenfassung eines Fahrprotokolls: Kopfangaben aus der ersten Zeile, gezählte
/// Wegpunkte, Zeitspanne, vorgekommene Werte und Störungen.
///
/// <para>
/// Die Zusammenfassung liest das Protokoll nur; sie verändert nichts.
/// </para>
/// </summary>
public sealed record ProtocolSummary
{
    /// <summary>Vollständiger Pfad des Protokolls.</summary>
    public required string FilePath { get; init; }

    /// <summary>Dateiname ohne Verzeichnis.</summary>
    public required string FileName { get; init; }

    /// <summary>Fahrer aus der ersten Zeile, sonst leer.</summary>
    public required string Driver { get; init; }

    /// <summary>Fahrzeug aus der ersten Zeile, sonst leer.</summary>
    public required string Vehicle { get; init; }

    /// <summary>Die Fahrroute aus der ersten Zeile, sonst leer.</summary>
    public required string Route { get; init; }

    /// <summary>Gerät aus der ersten Zeile, sonst leer.</summary>
    public string Equipment { get; init; } = string.Empty;

    /// <summary>Die Bezeichnung der Route.</summary>
    public string RouteLabel { get; init; } = string.Empty;

    /// <summary>Klasse der Route.</summary>
    public string RouteClass { get; init; } = string.Empty;

    /// <summary>Prüfsumme der Protokolldatei.</summary>
    public string Checksum { get; init; } = string.Empty;

    /// <summary>Art der Fahrt.</summary>
    public string Kind { get; init; } = string.Empty;

    /// <summary>Route mit Bezeichnung, sofern eine vorhanden ist.</summary>
    public string DescribeRoute() => RouteLabel.Length == 0 ? Route : Route + " — " + RouteLabel;

    /// <summary>Anzahl der Zeilen, die Wegpunkte sind.</summary>
    public required int WaypointCount { get; init; }

    /// <summary>Erster und letzter Zeitstempel. Fehlen, wenn wirklich kein Zeitstempel vorkam.</summary>
    public DateTimeOffset? FirstEntry { get; init; }
    public DateTimeOffset? LastEntry { get; init; }

    /// <summary>Alle in der Fahrt vorgekommenen Maßnahmen, in der Reihenfolge ihres ersten Auftretens.</summary>
    public IReadOnlyList<string> Measures { get; init; } = Array.Empty<string>();

    /// <summary>Alle Streugüter der Fahrt, in der Reihenfolge ihres ersten Auftretens.</summary>
    public IReadOnlyList<string> Grit { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Alle in der Fahrt gemeldeten Witterungszustände, in der Reihenfolge ihres ersten
    /// Auftretens.
    /// </summary>
    public IReadOnlyList<string> WeatherConditions { get; init; } = Array.Empty<string>();

    /// <summary>Die niedrigste und die höchste gemeldete Temperatur.</summary>
    public double? MinimumTemperature { get; init; }
    public double? MaximumTemperature { get; init; }

    /// <summary>Alle gemeldeten Fahrbahnzustände, in der Reihenfolge ihres ersten Auftretens.</summary>
    public IReadOnlyList<string> RoadConditions { get; init; } = Array.Empty<string>();

    /// <summary>Alle gemeldeten Handstreu-Stellen, in der Reihenfolge ihres ersten Auftretens.</summary>
    public IReadOnlyList<string> HandSpreadingLocations { get; init; } = Array.Empty<string>();

    /// <summary>Die geringste und die größte gemeldete Schneelage in Zentimetern.</summary>
    public double? MinimumSnowDepthCm { get; init; }
    public double? MaximumSnowDepthCm { get; init; }

    /// <summary>Alle vorgekommenen Störungen mit ihrem Zeitpunkt.</summary>
    public IReadOnlyList<ProtocolEvent> Events { get; init; } = Array.Empty<ProtocolEvent>();

    /// <summary>Gefahrene Strecke in Metern.</summary>
    public double DistanceMeters { get; init; }

    /// <summary>
    /// Dauer zwischen erstem und letztem Zeitstempel; ohne beide Ränder gibt es nichts zu rechnen.
    /// </summary>
    public TimeSpan? Duration =>
        FirstEntry is { } first && LastEntry is { } last ? last - first : null;

    /// <summary>Liest ein Protokoll von der Platte und fasst es zusammen.</summary>
    public static ProtocolSummary Read(string filePath) => From(filePath, ProtocolReader.ReadAll(filePath));

    /// <summary>Fasst Zeilen zusammen, die schon im Arbeitsspeicher liegen.</summary>
    public static ProtocolSummary From(string filePath, IReadOnlyList<ProtocolRow> rows)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(rows);

        // Driver, vehicle, equipment, route, label, class and kind come only from the first row;
        // later rows never change them, and an empty log leaves them all empty.
        ProtocolRow? first = rows.Count > 0 ? rows[0] : null;
        var measures = new List<string>();
        var grit = new List<string>();
        var weather = new List<string>();
        var roadConditions = new List<string>();
        var handSpreadingLocations = new List<string>();
        var events = new List<ProtocolEvent>();

        DateTimeOffset? firstEntry = null;
        DateTimeOffset? lastEntry = null;
        double? minimumTemperature = null;
        double? maximumTemperature = null;
        double? minimumSnowDepth = null;
        double? maximumSnowDepth = null;
        var waypointCount = 0;

        foreach (var row in rows)
        {
            if (row.Timestamp is { } timestamp)
            {
                // The first timestamp is kept and the last one seen overwrites earlier ones, so
                // these follow file order rather than being the minimum and maximum; rows out of
                // order can make Duration negative.
                firstEntry ??= timestamp;
                lastEntry = timestamp;
            }

            if (row.IsWaypoint)
            {
                waypointCount++;
            }

            AddDistinct(measures, row.Measure);
            AddDistinct(weather, row.Weather);
            AddGrit(grit, row);
            AddDistinct(roadConditions, row.RoadCondition);
            AddDistinct(handSpreadingLocations, row.HandSpreadingLocation);

            if (row.TemperatureCelsius is { } temperature)
            {
                minimumTemperature = minimumTemperature is { } min ? Math.Min(min, temperature) : temperature;
                maximumTemperature = maximumTemperature is { } max ? Math.Max(max, temperature) : temperature;
            }

            if (row.SnowDepthCm is { } depth)
            {
                minimumSnowDepth = minimumSnowDepth is { } min ? Math.Min(min, depth) : depth;
                maximumSnowDepth = maximumSnowDepth is { } max ? Math.Max(max, depth) : depth;
            }

            if (row.Incident.Length > 0)
            {
                // An incident on a row without a timestamp is still recorded, with the default
                // DateTimeOffset as its time.
                events.Add(new ProtocolEvent(row.Timestamp ?? default, row.Incident));
            }
        }

        return new ProtocolSummary
        {
            FilePath = filePath,
            FileName = Path.GetFileName(filePath),
            Driver = first?.Driver ?? string.Empty,
            Vehicle = first?.Vehicle ?? string.Empty,
            Equipment = first?.Equipment ?? string.Empty,
            Route = first?.Route ?? string.Empty,
            RouteLabel = first?.RouteLabel ?? string.Empty,
            RouteClass = first?.RouteClass ?? string.Empty,
            Kind = first?.Kind ?? string.Empty,
            Checksum = ProtocolChecksum.Of(filePath),
            WaypointCount = waypointCount,
            FirstEntry = firstEntry,
            LastEntry = lastEntry,
            Measures = measures,
            Grit = grit,
            WeatherConditions = weather,
            RoadConditions = roadConditions,
            HandSpreadingLocations = handSpreadingLocations,
            MinimumTemperature = minimumTemperature,
            MaximumTemperature = maximumTemperature,
            MinimumSnowDepthCm = minimumSnowDepth,
            MaximumSnowDepthCm = maximumSnowDepth,
            Events = events,
            DistanceMeters = ProtocolReader.TotalDistanceMeters(rows),
        };
    }

    static void AddGrit(List<string> target, ProtocolRow row)
    {
        string kind = row.GritType;
        // Both an empty grit type and GritTypes.None ("kein Streugut") mean nothing was spread, so
        // neither enters the list.
        if (kind.Length == 0 || kind == GritTypes.None)
        {
            return;
        }

        string entry = row.DescribeGrit();
        if (row.GritAmountGramsPerSquareMeter is null)
        {
            // Ohne Menge nur aufnehmen, wenn dieselbe Art nicht schon mit Menge eingetragen ist.
            if (target.Any(vorhanden => vorhanden.StartsWith(kind + ",", StringComparison.Ordinal)))
            {
                return;
            }
        }
        else
        {
            // When an amount arrives, any earlier entry that is just the bare kind is dropped, so
            // the kind is not listed both with and without an amount.
            target.Remove(kind);
        }

        // Different amounts of the same kind give different texts and so each stays in the list.
        AddDistinct(target, entry);
    }

    static void AddDistinct(List<string> target, string value)
    {
        // Comparison is ordinal and case-sensitive, so "Salz" and "salz" are both kept; empty
        // values are never added.
        if (value.Length > 0 && !target.Contains(value, StringComparer.Ordinal))
        {
            target.Add(value);
        }
    }
}

/// <summary>
/// Verschlüsselt Protokolldateien auf dem Gerät und stellt ihren Inhalt lesbar bereit —
/// als Strom, als Bytes oder als entschlüsselte Kopie in einem eigenen Ordner.
/// </summary>
public static class ProtocolVault
{
    /// <summary>Der Unterordner, in dem entschlüsselte Kopien liegen.</summary>
    public const string KlartextOrdner = "zenvetec-klartext";

    static readonly byte[] Kennung = Encoding.ASCII.GetBytes("ZENVETEC-WD-VERSCHLUESSELT-1\n");

    /// <summary>Der Schlüssel des Geräts. <c>null</c> heißt: nicht eingestellt — und dann bleiben die Dateien unberührt.</summary>
    public static IProtocolCipher? Cipher { get; set; }

    /// <summary>Ist ein Schlüssel eingestellt?</summary>
    public static bool IsAvailable => Cipher is not null;

    /// <summary>Beginnt die Datei mit der Kennung? Prüft nur den Kopf.</summary>
    public static bool IsProtected(string path)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        using FileStream lesen = File.OpenRead(path);
        byte[] kopf = new byte[Kennung.Length];
        // A file shorter than the marker reads fewer bytes and counts as unprotected instead of
        // throwing.
        return lesen.ReadAtLeast(kopf, kopf.Length, throwOnEndOfStream: false) == kopf.Length
            && kopf.AsSpan().SequenceEqual(Kennung);
    }

    /// <summary>
    /// Verschlüsselt die Datei, falls ein Schlüssel eingestellt ist, über eine Zwischendatei.
    /// Fehler werden nicht geworfen; dann bleibt die Datei, wie sie war.
    /// </summary>
    public static bool Protect(string path)
    {
        // Cipher is read once into a local, so a concurrent change of the property cannot swap the
        // key partway through this call.
        IProtocolCipher? cipher = Cipher;
        if (cipher is null || !File.Exists(path))
        {
            return false;
        }

        // An already protected file is reported as success and left alone, so calling this twice
        // never encrypts twice.
        if (IsProtected(path))
        {
            return true;
        }

        // The encrypted content goes to a side file first and only replaces the original after it
        // is complete, so a failure leaves the original bytes untouched.
        string neu = path + ".neu";
        try
        {
            byte[] klartext = File.ReadAllBytes(path);
            byte[] chiffrat = cipher.Protect(klartext);
            using (FileStream schreiben = new(neu, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                schreiben.Write(Kennung);
                schreiben.Write(chiffrat);
            }

            // With overwrite, the move replaces the plain file in one step.
            File.Move(neu, path, overwrite: true);
            return true;
        }
        catch (Exception)
        {
            try
            {
                // Cleanup of the side file is best effort; if even that fails, false is still
                // returned.
                File.Delete(neu);
            }
            catch (IOException)
            {
            }

            return false;
        }
    }

    /// <summary>
    /// Der Inhalt, wie man ihn lesen kann: unverschlüsselte Dateien unverändert, verschlüsselte
    /// entschlüsselt. Fehlt der Schlüssel, wird <see cref="InvalidOperationException"/> geworfen.
    /// </summary>
    public static byte[] ReadAllBytes(string path)
    {
        byte[] roh = File.ReadAllBytes(path);
        // A file without the full marker at its start is returned as it is, with no key needed.
        if (roh.Length < Kennung.Length || !roh.AsSpan(0, Kennung.Length).SequenceEqual(Kennung))
        {
            return roh;
        }

        IProtocolCipher? cipher = Cipher;
        if (cipher is null)
        {
            throw new InvalidOperationException(
                $"„{Path.GetFileName(path)}“ ist verschlüsselt, auf diesem Gerät steht aber kein Schlüssel zur Verfügung.");
        }

        // Only the bytes after the marker are passed to the cipher; the marker itself is not part
        // of the ciphertext.
        return cipher.Unprotect(roh[Kennung.Length..]);
    }

    /// <summary>
    /// Ein Strom auf den Inhalt. Unverschlüsselte Dateien werden direkt geöffnet, verschlüsselte
    /// im Arbeitsspeicher entschlüsselt.
    /// </summary>
    public static Stream OpenRead(string path)
    {
        // A protected file is decrypted wholly into memory; a plain file is streamed and opened
        // with ReadWrite sharing, so it can still be written while being read.
        return IsProtected(path)
            ? new MemoryStream(ReadAllBytes(path), writable: false)
            : new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
    }

    /// <summary>Wurzel für entschlüsselte Kopien; vorgabemäßig das temporäre Verzeichnis.</summary>
    internal static string KlartextWurzel { get; set; } = System.IO.Path.GetTempPath();

    // Wie oft jede Kopie in diesem Prozess gerade ausgegeben ist.
    static readonly Dictionary<string, int> EigeneKopien = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="eigenerPfad">Löscht, was diese Kopie schrieb. <c>false</c> heißt: das
    /// Protokoll war ohnehin lesbar, und der Pfad ist der der Datei selbst.</param>
    public sealed class Klartext(string pfad, bool eigenerPfad) : IDisposable
    {
        public string Path { get; } = pfad;

        // Ein zweites Dispose desselben Halters gibt nichts mehr frei.
        int freigegeben;

        public void Dispose()
        {
            // A copy handed out more than once is only deleted when its last holder releases it;
            // for the protocol's own path nothing is ever deleted.
            if (!eigenerPfad || Interlocked.Exchange(ref freigegeben, 1) == 1)
            {
                return;
            }

            // Freigeben und Löschen unter derselben Sperre, unter der SchreibeKopie eine neue Kopie
            // ausgibt — sonst träfe das Löschen die Kopie eines neuen Halters.
            lock (EigeneKopien)
            {
                if (!GibFrei(Path))
                {
                    return;
                }

                try
                {
                    // A copy that cannot be deleted, for example because it is still open, is left
                    // for CleanupMaterialized.
                    File.Delete(Path);
                    System.IO.Directory.Delete(System.IO.Path.GetDirectoryName(Path)!);
                    return;
                }
                catch (System.IO.IOException)
                {
                }
            }
        }
    }

    static bool GibFrei(string kopie)
    {
        lock (EigeneKopien)
        {
            if (!EigeneKopien.TryGetValue(kopie, out int anzahl))
            {
                // A path with no count, such as one already removed by an earlier release, is
                // treated as the last holder so its file may be deleted.
                return true;
            }

            // Example: with a count of 2 this release lowers it to 1 and keeps the file; the next
            // release removes the entry and allows deletion.
            if (anzahl > 1)
            {
                EigeneKopien[kopie] = anzahl - 1;
                return false;
            }

            EigeneKopien.Remove(kopie);
            return true;
        }
    }

    /// <summary>
    /// Ein lesbarer Pfad: bei unverschlüsselten Dateien die Datei selbst, sonst eine
    /// entschlüsselte Kopie, die beim Freigeben gelöscht wird.
    /// </summary>
    public static Klartext Materialize(string path)
    {
        if (!IsProtected(path))
        {
            return new Klartext(path, eigenerPfad: false);
        }

        return new Klartext(SchreibeKopie(path), eigenerPfad: true);
    }

    // Die Kopie trägt den Dateinamen des Protokolls.
    static string SchreibeKopie(string path)
    {
        // All copies share one folder under the root, so they can be found and cleaned up
        // together. Inside it each protocol has a subfolder named after its full path, so two
        // protocols with the same name in different folders get copies of their own.
        string ordner = System.IO.Path.Combine(KlartextWurzel, KlartextOrdner, Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(System.IO.Path.GetFullPath(path))))[..16]);

        string kopie = System.IO.Path.Combine(ordner, System.IO.Path.GetFileName(path));
        string schreiben = kopie + ".neu";
        byte[] inhalt = ReadAllBytes(path);

        // Schreiben, Verschieben und Zählen unter einer Sperre: weder Dispose noch
        // CleanupMaterialized löschen dazwischen, was gerade ausgegeben wird.
        lock (EigeneKopien)
        {
            System.IO.Directory.CreateDirectory(ordner);
            // Writing to a side file and then moving it means a reader of the copy's path never
            // sees a half-written file.
            System.IO.File.WriteAllBytes(schreiben, inhalt);

            System.IO.File.Move(schreiben, kopie, overwrite: true);

            // Each handout raises the count by one, so every Klartext returned must be disposed
            // for the copy to be deleted.
            EigeneKopien[kopie] = EigeneKopien.TryGetValue(kopie, out int anzahl) ? anzahl + 1 : 1;
        }

        return kopie;
    }

    /// <summary>
    /// Löscht aus dem Ordner der Kopien alles, was dieser Prozess nicht gerade ausgegeben hat.
    /// </summary>
    public static void CleanupMaterialized()
    {
        string ordner = System.IO.Path.Combine(KlartextWurzel, KlartextOrdner);
        if (!System.IO.Directory.Exists(ordner))
        {
            return;
        }

        // Anything in the folder not counted here is deleted, including copies left by earlier
        // runs and leftover side files.
        foreach (string kopie in System.IO.Directory.GetFiles(ordner, "*", SearchOption.AllDirectories))
        {
            // The lock is taken per file and held until it is deleted, so copies handed out during
            // the loop are checked as it goes.
            lock (EigeneKopien)
            {
                if (EigeneKopien.ContainsKey(kopie))
                {
                    continue;
                }

                try
                {
                    // Failures to delete are ignored; the file stays until a later cleanup.
                    System.IO.File.Delete(kopie);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
