namespace WinterdienstProtokoll.Core.Recording;

/// Verschlüsselt ein Protokoll für den Versand an den Betrieb.
///
/// Der zweite Weg neben <see cref="IProtocolSigner"/>: dort soll jeder es lesen
/// können, hier niemand außer dem Betrieb.
public interface IProtocolCipher
{
    /// Verschlossenes Protokoll.
    byte[] Protect(byte[] plain);

    /// Öffnet ein solches Protokoll wieder.
    byte[] Unprotect(byte[] ciphertext);
}
