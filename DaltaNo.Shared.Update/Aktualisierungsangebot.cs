namespace DaltaNo.Shared.Update;

/// <summary>
/// Was die Prüfung des signierten Manifests über die eigene Fassung ergeben hat.
/// </summary>
public enum Aktualisierungsstand
{
    /// <summary>
    /// Es ließ sich nicht feststellen, ob eine neuere Fassung vorliegt — etwa weil das Manifest fehlt,
    /// nicht gültig unterschrieben ist oder sich keine Fassung daraus lesen lässt.
    /// </summary>
    Unbekannt,

    /// <summary>
    /// Diese Fassung ist die freigegebene — es ist nichts zu spielen.
    /// </summary>
    Aktuell,

    /// <summary>
    /// Es liegt eine andere Fassung bereit, die noch aufzuspielen ist.
    /// </summary>
    Verfuegbar,
}

/// <summary>
/// Das Ergebnis von <see cref="Paketpruefung.Beurteile"/>: Stand, angebotene Fassung und Datei,
/// dazu eine Meldung für die Oberfläche.
/// </summary>
public sealed record Aktualisierungsangebot
{
    /// <summary>
    /// Der ermittelte Stand.
    /// </summary>
    public required Aktualisierungsstand Stand { get; init; }

    /// <summary>
    /// Version is set for both Aktuell and Verfuegbar, and stays empty for Unbekannt.
    /// </summary>
    public string Version { get; init; } = string.Empty;
    /// <summary>
    /// Pfad, Sha256 and Bytes are filled only for Verfuegbar. In every other state they keep "" and
    /// 0, so check LiegtVor before using them.
    /// </summary>
    public string Pfad { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public long Bytes { get; init; }

    /// <summary>
    /// Die Meldung, die zum Stand gehört.
    /// </summary>
    public required string Meldung { get; init; }

    /// <summary>
    /// Die Mindestfassung aus dem Manifest — leer, wenn das Manifest keine nennt.
    /// </summary>
    public string Mindestfassung { get; init; } = string.Empty;

    /// <summary>
    /// Ob die eigene Fassung unter der Mindestfassung steht.
    /// </summary>
    public bool UnterMindestfassung { get; init; }

    /// <summary>
    /// Ob eine neuere Fassung zum Aufspielen bereitliegt.
    /// </summary>
    public bool LiegtVor =>
        Stand == Aktualisierungsstand.Verfuegbar;
}
