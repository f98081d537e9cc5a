using System.Diagnostics.CodeAnalysis;

namespace WinterdienstProtokoll.Core.Updating;

/// <summary>
/// Wie der Update-Besuch ausgegangen ist.
///
/// Ein Ergebnis statt einer Ausnahme — Januar, 6:10, auf der Streudienst-Fahrt:
/// Netz weg ist kein Fehler, sondern ein normaler Zustand. Die App sagt es dem
/// Fahrer und macht weiter. Eine Prüfung darf nie etwas zum Scheitern bringen,
/// das man gerade braucht: den Einsatz selbst.
/// </summary>
public sealed record UpdateOffer
{
    /// <summary>
    /// Every offer must state its outcome, including Unknown, which carries no version data.
    /// </summary>
    public required UpdateState State { get; init; }

    /// <summary>
    /// Die neue Fassung in der Zahl — nur bei <see cref="UpdateState.Available"/>.
    /// </summary>
    public string Version { get; init; } = string.Empty;

    /// <summary>Wo die im Manifest eingetragene Datei liegt.</summary>
    public string Path { get; init; } = string.Empty;

    /// <summary>
    /// Set only for Available, where UpdateCheck stores it lower-cased. Otherwise it stays empty.
    /// </summary>
    public string Sha256 { get; init; } = string.Empty;

    public long Bytes { get; init; }

    /// <summary>Der Satz, den die App dem Fahrer zeigt.</summary>
    public required string Message { get; init; }

    /// <summary>
    /// Only Available counts, so Unknown is never treated as an update.
    /// </summary>
    public bool HasUpdate => State == UpdateState.Available;
}

public enum UpdateState
{
    /// <summary>Neuer Stand am Gerät — oder aus dem Verteiler nichts zu nennen.</summary>
    UpToDate,

    /// <summary>Im Verteiler liegt eine neuere Fassung.</summary>
    Available,

    /// <summary>
    /// Der Stand ließ sich nicht feststellen — offline, Verteiler nicht
    /// angelegt, Datei fehlt oder defekt. Die App behält die jetzige
    /// Fassung und meldet das beim Einsatz-Anlegen höchstens leise.
    /// </summary>
    Unknown,
}
