using System.Security.Cryptography;
using System.Text;

namespace Zenvetec.Licensing;

/// <summary>
/// Der <em>Aktivierungscode</em> wird gegen eine Lizenz eingelöst.
///
/// <para>Dies ist der Code, den der Anwender in der Oberfläche eingibt. Er ist eine
/// zufällige Zeichenfolge und trägt selbst keinen Hinweis auf Kunde oder SKU.</para>
///
/// <para>Das Zeichenalphabet ist das Crockford-Alphabet: ohne I/L/O/U, damit der
/// Code am Telefon diktiert und abgeschrieben werden kann.</para>
/// </summary>
public static class Aktivierungscode
{
    /// <summary>Die zulässigen Zeichen: Ziffern und Großbuchstaben ohne I, L, O und U.</summary>
    public const string Zeichenvorrat = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>25 Zeichen, also 125 Bit Entropie.</summary>
    public const int Laenge = 25;

    /// <summary>
    /// Bringt eine Eingabe auf die Normalform: Großbuchstaben (der Vorrat hat keine
    /// Kleinbuchstaben), ohne Leerraum, Bindestriche und Unterstriche.
    /// <para/>
    /// Die mehrdeutigen Buchstaben werden auf Ziffern abgebildet (O→0, I→1, L→1), damit
    /// Abschreibfehler den Code nicht unbrauchbar machen.
    /// </summary>
    public static string Normalisieren(string eingabe)
    {
        // Null, empty and whitespace-only input all give the empty string, which never has the
        // required length.
        if (string.IsNullOrWhiteSpace(eingabe))
            return "";

        var sb = new StringBuilder(eingabe.Length);
        foreach (var c in eingabe)
        {
            // Uppercase first, so that 'o', 'i' and 'l' also reach the digit mappings below.
            var zeichen = char.ToUpperInvariant(c);
            switch (zeichen)
            {
                // Separators are dropped, so "ABCDE-FGHJK" and "abcde fghjk" normalise alike.
                case ' ' or '-' or '_' or '\r' or '\n' or '\t':
                    continue;
                case 'O':
                    sb.Append('0');
                    continue;
                case 'I' or 'L':
                    sb.Append('1');
                    continue;
            }
            // Any other character, including 'U', is kept unchanged, so HatGueltigeForm rejects
            // it.
            sb.Append(zeichen);
        }
        return sb.ToString();
    }

    /// <summary>Hat die Eingabe die Form eines Codes (genaue, nach der Normalisierung gezählte Länge)?</summary>
    public static bool HatGueltigeForm(string eingabe)
    {
        var normal = Normalisieren(eingabe);
        // The length check runs on the normal form, so separators and case never affect it.
        return normal.Length == Laenge && normal.All(c => Zeichenvorrat.Contains(c, StringComparison.Ordinal));
    }

    /// <summary>
    /// Der Nachschlagewert des Codes: SHA-256 der Normalform, als Hex in Kleinbuchstaben.
    /// Gespeichert wird <em>nur</em> dieser Wert, nie der Code selbst.
    ///
    /// <para><b>Der Wert ist eine Schnittstelle</b>: wer hier die Normalform ändert,
    /// findet gespeicherte Codes nicht wieder.</para>
    /// </summary>
    public static string Nachschlagewert(string eingabe) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Normalisieren(eingabe)))).ToLowerInvariant();

    /// <summary>In Fünfergruppen, zum Lesen und Abschreiben.</summary>
    public static string Formatieren(string eingabe)
    {
        // Example: 25 characters give five groups; 7 characters give (7+4)/5 = 2 groups,
        // "ABCDE-FG".
        var normal = Normalisieren(eingabe);
        if (normal.Length == 0)
            return "";
        return string.Join('-', Enumerable.Range(0, (normal.Length + 4) / 5)
            .Select(i => normal.Substring(i * 5, Math.Min(5, normal.Length - i * 5))));
    }

    /// <summary>Erzeugt einen frischen Code (zur Anzeige beim Erzeugen, nie zur Speicherung).</summary>
    public static string Erzeugen() => RandomNumberGenerator.GetString(Zeichenvorrat, Laenge);
}
