namespace WinterdienstProtokoll.Core.Recording;

/// Art einer Maßnahme — entscheidet, welche Bedienschritte ein Einsatzfall
/// erfordert.
public enum MeasureType
{
    /// Nur Beobachten: nur Zustände, ohne Einsatzstart/-ende.
    Kontrollfahrt = 0,
    /// Einsatzfall: Einsatzstart → Zustände → Einsatzende.
    Raeumen = 1,
    /// Einsatzfall: Einsatzstart → Zustände → Einsatzende.
    Streuen = 2,
    /// Einsatzfall: Einsatzstart → Zustände → Einsatzende.
    RaeumenUndStreuen = 3,
    /// «Wegstrecke frei, Straße noch nicht frei» — ein Zustandswechsel, kein
    /// Fahrtende.
    Wegstrecke = 4,
    /// Einsatzfall: Einsatzstart → Zustände → Einsatzende.
    Handstreuung = 5,
}
