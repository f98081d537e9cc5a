namespace WinterdienstProtokoll.Core.Recording;

/// Gewichtung eines Befunds — gut, ausreichend, schlecht.
/// Nur Bedeutung, keine Anzeige.
public enum FindingWeight
{
    /// <summary>
    /// Meaning only; how each weight is displayed is decided elsewhere.
    /// </summary>
    Good,
    Warning,
    Bad,
}
