/*
 * Names four signature outcomes: missing, unreadable, valid or tampered.
 */
namespace WinterdienstProtokoll.Core.Recording;

public enum SignatureVerdict { Missing, Unreadable, Valid, Tampered }
