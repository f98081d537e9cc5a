using System.Security.Cryptography;

namespace WinterdienstProtokoll.Core.Recording;

/// <summary>
/// Pruefsumme (SHA-256) einer abgeschlossenen Protokolldatei, als Hex-Text.
/// </summary>
public static class ProtocolChecksum
{
  /// <summary>Leer, wenn die Datei fehlt oder unlesbar ist — der Aufrufer entscheidet, ob das fatal ist.</summary>
  public static string Of(string filePath)
  {
    // A blank path gives the same empty result as an unreadable file, and no exception is thrown.
    if (string.IsNullOrWhiteSpace(filePath))
      return string.Empty;

    try
    {
      using Stream stream = ProtocolVault.OpenRead(filePath);

      // The result is 64 uppercase hex characters, since SHA-256 produces 32 bytes.
      return Convert.ToHexString(SHA256.HashData(stream));
    }
    catch (IOException)
    {
      return string.Empty;
    }
    catch (UnauthorizedAccessException)
    {
      return string.Empty;
    }
  }

  /// <summary>Vier Hex-Zeichen je Gruppe, durch Leerzeichen getrennt.</summary>
  public static string Grouped(string checksum)
  {
    if (string.IsNullOrEmpty(checksum))
      return string.Empty;

    var groups = new List<string>();

    // Example: 64 characters give 16 groups of four. A length that is not a multiple of four
    // leaves a shorter last group.
    for (int i = 0; i < checksum.Length; i += 4)
      groups.Add(checksum.Substring(i, Math.Min(4, checksum.Length - i)));

    return string.Join(' ', groups);
  }
}
