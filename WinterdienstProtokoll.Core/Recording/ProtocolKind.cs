namespace WinterdienstProtokoll.Core.Recording;

/// Art des Protokolls — fertiger Lauf oder Kontrollfahrt.
public enum ProtocolKind
{
    /// <summary>
    /// Explicit values, so stored numbers keep their meaning if members are added.
    /// </summary>
    Winterdienst = 0,
    Kontrollfahrt = 1,
}
