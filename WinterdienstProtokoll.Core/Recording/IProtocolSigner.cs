namespace WinterdienstProtokoll.Core.Recording;

/// Signiert ein abgeschlossenes Protokoll für den Nachweis gegenüber Betrieb und Behörde.
public interface IProtocolSigner
{
    /// Schreibt die signierte Datei.
    /// <returns><c>false</c>, wenn die Signatur fehlschlägt.</returns>
    bool Sign(string protocolPath);

    /// Der Schlüssel, mit dem sich die Signaturen prüfen lassen.
    string? PublicKey { get; }
}
