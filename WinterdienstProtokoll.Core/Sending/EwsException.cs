using System;

namespace WinterdienstProtokoll.Core.Sending;

/// <summary>
/// EWS hat eine Anfrage abgewiesen — der Grund liegt als SOAP-Fehlerantwort im
/// Rumpf, nicht im HTTP-Kopf.
/// </summary>
public sealed class EwsException : Exception
{
    public EwsException(string operation, string? responseCode, string? messageText)
        : base($"Exchange hat {operation} abgewiesen: {responseCode} — {messageText}")
    {
        Operation = operation;
        ResponseCode = responseCode;
        MessageText = messageText;
    }

    /// <summary>Der Vorgang, den Exchange abgewiesen hat.</summary>
    public string Operation { get; }

    /// <summary>Exchanges <c>ResponseCode</c> — die stabile Angabe fürs Postfach.</summary>
    public string? ResponseCode { get; }

    /// <summary>
    /// Exchanges <c>MessageText</c> — der lesbare Grund. Der reine Code steht in
    /// <see cref="ResponseCode"/>.
    /// </summary>
    public string? MessageText { get; }
}
