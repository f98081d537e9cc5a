namespace WinterdienstProtokoll.Core.Recording;

/// <summary>
/// A one-line statement about a journal file's signature check,
/// carrying its own weight so a caller colours it without re-deriving the
/// distinction between "verified" and "present but unreadable".
/// </summary>
public sealed record SignatureFinding(FindingWeight Weight, string Text);

/// <summary>
/// Turns a <see cref="SignatureCheck"/> into the sentence printed under a file.
/// </summary>
/// <remarks>
/// The phrasings decide whether a changed recording is presented as intact or
/// as forged, and that distinction is the whole point of the signature.
/// </remarks>
public static class SignatureFindings
{
    /// <summary>
    /// Returns Good only for a valid signature from a named device. Tampered is always Bad, and
    /// every other verdict is a Warning, including verdicts this switch does not list.
    /// </summary>
    public static SignatureFinding Describe(SignatureCheck check, string? deviceName)
    {
        // Only the check is null-guarded. A valid signature with a null or blank device name lands
        // in the warning arm before deviceName.Trim() is reached.
        ArgumentNullException.ThrowIfNull(check);

        // Arm order matters here. The blank-name guard must stay above the plain Valid arm,
        // because otherwise deviceName.Trim() would run on a blank name and the missing device
        // would be shown as a good result.
        return check.Verdict switch
        {
            SignatureVerdict.Valid when string.IsNullOrWhiteSpace(deviceName) =>
                // Not a mismatch finding but not fully reassuring either: the
                // signing device is not in the device list.
                new(FindingWeight.Warning,
                    "Die Datei ist seit der Aufzeichnung unverändert, aber das Gerät steht nicht in der "
                    + "Geräteliste. Solange es dort fehlt, belegt die Signatur nur, dass irgendwer unterschrieben hat."),
            SignatureVerdict.Valid =>
                new(FindingWeight.Good, "Von " + deviceName.Trim() + " signiert und seither unverändert."),
            SignatureVerdict.Tampered =>
                new(FindingWeight.Bad, "VERÄNDERT. Die Signatur passt nicht zum Inhalt: Diese Datei wurde nach der Aufzeichnung bearbeitet."),
            SignatureVerdict.Unreadable =>
                new(FindingWeight.Warning, "Signatur nicht prüfbar: " + check.Message),
            _ =>
                new(FindingWeight.Warning, "Keine Signatur vorhanden. Die Datei stammt aus einer älteren Fassung der App "
                    + "oder wurde ohne ihre Begleitdatei (…csv.sig) weitergegeben."),
        };
    }
}
