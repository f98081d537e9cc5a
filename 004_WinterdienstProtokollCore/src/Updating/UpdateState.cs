namespace WinterdienstProtokoll.Core.Updating;

/// <summary>
/// Unknown is the default value, so an unset state never reads as UpToDate.
/// </summary>
public enum UpdateState { Unknown, UpToDate, Available }
