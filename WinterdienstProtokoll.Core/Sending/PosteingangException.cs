using System;

namespace WinterdienstProtokoll.Core.Sending;

/// <summary>
/// Macht einen Posteingangsfehler typisiert, damit Rückmeldungen außerhalb des Senders gleichlautend ausgesteuert werden.
/// </summary>
public sealed class PosteingangException : Exception
{
    /// <summary>
    /// Keeps the underlying exception as the inner exception, so the original cause stays available
    /// beside the worded message.
    /// </summary>
    public PosteingangException(string meldung, Exception ursache) : base(meldung, ursache) { }
}
