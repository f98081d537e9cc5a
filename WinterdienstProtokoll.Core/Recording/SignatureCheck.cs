using System;

namespace WinterdienstProtokoll.Core.Recording;

/// <summary>
/// Aussage über die Unverfälschtheit <b>einer</b> CSV-Datei aus einem Protokollordner.
/// </summary>
public sealed record SignatureCheck
{
    /// <summary>Ergebnis.</summary>
    public required SignatureVerdict Verdict { get; init; }

    /// <summary>
    /// Öffentlicher Schlüssel der Geräteidentität; leer, wenn die Datei keine Identität trägt.
    /// </summary>
    public string PublicKey { get; init; } = string.Empty;

    /// <summary>
    /// Gerätename aus der Signatur; leer, wenn die Datei nicht signiert ist.
    /// </summary>
    public string Device { get; init; } = string.Empty;

    /// <summary>
    /// Zeitpunkt der Signatur (UTC). <c>null</c>, wenn nicht signiert oder nicht lesbar.
    /// </summary>
    public DateTimeOffset? CreatedAt { get; init; }

    /// <summary>Deutsche Zeile für Anzeige und Export.</summary>
    public required string Message { get; init; }

    /// <summary>True, nur bei <see cref="SignatureVerdict.Valid"/>: der Inhalt ist wie aufgezeichnet.</summary>
    public bool IsIntact => Verdict == SignatureVerdict.Valid;
}
