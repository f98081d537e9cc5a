using System.IO;

namespace WinterdienstProtokoll.Core.Recording;

/// <summary>
/// Verwaltet die Protokolldateien auf dem Gerät.
/// </summary>
public sealed class ProtocolStorage
{
    /// <summary>
    /// Open recordings live here; a file that is still here at startup marks a session that was not
    /// completed.
    /// </summary>
    private readonly string _sessionDirectory;
    private readonly string _outboxDirectory;
    private readonly IProtocolSigner? _signer;

    /// <param name="baseDirectory">
    /// Basisverzeichnis der App, z. B. <c>FileSystem.AppDataDirectory</c>.
    /// </param>
    public ProtocolStorage(string baseDirectory, IProtocolSigner? signer = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);

        _sessionDirectory = Path.Combine(baseDirectory, "aufzeichnung");
        _outboxDirectory = Path.Combine(baseDirectory, "ausgang");
        _signer = signer;

        Directory.CreateDirectory(_sessionDirectory);
        Directory.CreateDirectory(_outboxDirectory);
    }

    public string OutboxDirectory => _outboxDirectory;

    /// <summary>
    /// Startet ein neues Protokoll: Kopfzeile wird geschrieben, die Datei liegt
    /// unter <c>aufzeichnung/</c> und darf (als einzige) weiter beschrieben werden.
    /// </summary>
    /// <param name="route">Tourbezeichnung; geht in den Dateinamen ein.</param>
    /// <param name="startedAt">Beginn der Aufzeichnung; geht in den Dateinamen ein.</param>
    /// <param name="kind">Art des Protokolls.</param>
    public ProtocolWriter Begin(string route, DateTimeOffset startedAt, ProtocolKind kind = ProtocolKind.Winterdienst)
    {
        string fileName = ProtocolFileName.For(route, startedAt, kind);
        // The writer creates the file here; it moves to the outbox only through Complete or
        // startup recovery.
        return ProtocolWriter.Create(Path.Combine(_sessionDirectory, fileName));
    }

    /// <summary>
    /// Schließt das Protokoll ab: Inhalt auf die Platte, danach Verlegung
    /// in <c>ausgang/</c>.
    /// </summary>
    /// <returns>Neuer Pfad der Datei im Ausgangspostfach.</returns>
    public string Complete(ProtocolWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);

        string path = writer.FilePath;
        // Disposed before the move so that the file is complete and no longer held open when
        // File.Move runs.
        writer.Dispose();

        return MoveToOutbox(path);
    }

    /// <summary>
    /// Legt einen bereits fertigen Protokoll-Inhalt direkt im Postfach ab — für Protokolle
    /// ohne laufende Aufzeichnung.
    /// </summary>
    public string Deposit(string fileName, string content)
    {
        string path = Path.Combine(_sessionDirectory, fileName);
        // Written to the session folder first so that it takes the same move, signing and
        // protection path as a recorded protocol.
        File.WriteAllText(path, content, CsvProtocol.FileEncoding);

        return MoveToOutbox(path);
    }

    /// <summary>
    /// Verwirft eine Aufzeichnung, ohne sie in den Ausgang zu verlegen.
    /// </summary>
    public void Discard(ProtocolWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);

        string path = writer.FilePath;
        writer.Dispose();

        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>
    /// Holt beim App-Start verwaiste Aufzeichnungen in den Ausgang zurück.
    /// Liegt in <c>aufzeichnung/</c> beim Start noch eine Datei, wurde die Sitzung nicht
    /// sauber abgeschlossen. Aufzeichnungen ohne Datenzeile werden gelöscht.
    /// </summary>
    /// <returns>Pfade der zurückgeholten Dateien im Ausgang.</returns>
    public IReadOnlyList<string> RecoverAbandonedSessions()
    {
        // Runs before the scan, whatever CleanupMaterialized removes, so that leftovers from the
        // last run are gone first.
        ProtocolVault.CleanupMaterialized();

        var recovered = new List<string>();

        foreach (string path in Directory.GetFiles(_sessionDirectory, "*.csv"))
        {
            // A file with only a header, or an empty one, holds no events and is deleted instead
            // of being sent.
            if (!HasRows(path))
            {
                File.Delete(path);
                continue;
            }

            recovered.Add(MoveToOutbox(path));
        }

        return recovered;
    }

    /// <summary>
    /// Liste der noch nicht erfolgreich versendeten Protokolle (ältestes zuerst).
    /// </summary>
    public IReadOnlyList<string> PendingProtocols()
        => Directory.GetFiles(_outboxDirectory, "*.csv")
                    .OrderBy(File.GetLastWriteTimeUtc)
                    .ToList();

    /// <summary>
    /// Markiert ein Protokoll als erfolgreich versendet: Datei wird
    /// aus dem Postfach entfernt.
    /// </summary>
    public void MarkAsSent(string protocolPath)
    {
        // The protocol is deleted before its signature; a failure in between leaves a signature
        // without a protocol, never the other way round.
        if (File.Exists(protocolPath))
            File.Delete(protocolPath);

        // Ohne das Protokoll hat die Begleitdatei nichts mehr zu belegen.
        string? signature = ProtocolSignature.FindFor(protocolPath);
        if (signature is not null)
            File.Delete(signature);
    }

    /// <summary>Pfad der Signaturdatei zu einem Protokoll, sofern vorhanden.</summary>
    public static string? SignatureFor(string protocolPath)
        => ProtocolSignature.FindFor(protocolPath);

    /// <summary>
    /// Ob nach der Kopfzeile mindestens eine nicht leere Datenzeile folgt.
    /// </summary>
    private static bool HasRows(string path)
    {
        using Stream source = ProtocolVault.OpenRead(path);
        using var reader = new StreamReader(source, CsvProtocol.FileEncoding);

        // Skips the header; on an empty file this returns null and the loop below does not run, so
        // the result is false.
        reader.ReadLine(); // Kopf

        for (string? line = reader.ReadLine(); line is not null; line = reader.ReadLine())
        {
            if (line.Length == 0)
                continue;

            return true; // mindestens eine Datenzeile existiert
        }

        return false;
    }

    private string MoveToOutbox(string sourcePath)
    {
        string destinationPath = FindFreeName(Path.Combine(_outboxDirectory, Path.GetFileName(sourcePath)));
        File.Move(sourcePath, destinationPath);
        // Signing happens after the move, so the signature is made over the final bytes in the
        // outbox, and the file name it records is the outbox name, which may carry a _n suffix.
        _signer?.Sign(destinationPath);
        // Protect runs after signing; Verify later reads the file bytes, so protection must not
        // change what was signed.
        ProtocolVault.Protect(destinationPath);

        return destinationPath;
    }

    private static string FindFreeName(string desiredPath)
    {
        if (!File.Exists(desiredPath))
            return desiredPath;

        string directory = Path.GetDirectoryName(desiredPath)!;
        string baseName = Path.GetFileNameWithoutExtension(desiredPath);
        string extension = Path.GetExtension(desiredPath);

        // An existing name is never overwritten: "tour.csv" becomes "tour_2.csv", then
        // "tour_3.csv" and so on; the check and the move are not atomic.
        for (int n = 2; ; n++)
        {
            string candidate = Path.Combine(directory, $"{baseName}_{n}{extension}");
            if (!File.Exists(candidate))
                return candidate;
        }
    }
}

/// <summary>Ein Ereignis im Protokoll.</summary>
/// <param name="At">Zeitpunkt des Ereignisses.</param>
/// <param name="Text">Beschreibung des Ereignisses.</param>
public sealed record ProtocolEvent(DateTimeOffset At, string Text);
