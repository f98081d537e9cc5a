namespace WinterdienstProtokoll.Core.Guidance;

/// Wendung an einer Nahtstelle des Einsatzplans.
public enum TurnDirection { Straight, Left, Right }
