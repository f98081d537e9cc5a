/*
 * Formats a count with its singular or plural noun.
 */
namespace WinterdienstProtokoll.Core;

public static class Zaehlwort
{
    /// <summary>
    /// Only exactly 1 takes the singular, so 0 gives "0 Wegpunkte".
    /// </summary>
    public static string Von(int anzahl, string einzahl, string mehrzahl)
        => $"{anzahl} {(anzahl == 1 ? einzahl : mehrzahl)}";

    public static string Wegpunkte(int anzahl) => Von(anzahl, "Wegpunkt", "Wegpunkte");

    public static string WegpunkteDativ(int anzahl) => Von(anzahl, "Wegpunkt", "Wegpunkten");
}
