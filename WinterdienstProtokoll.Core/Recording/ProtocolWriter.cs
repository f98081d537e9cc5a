namespace WinterdienstProtokoll.Core.Recording;

/// <summary>
/// The write-ahead log of a live tour: one CSV row per waypoint, written as it
/// happens. Every row is flushed and committed to disk before the next one
/// begins, so a power cut loses at most the row in progress.
/// </summary>
public sealed class ProtocolWriter : IDisposable
{
    private readonly FileStream _stream;
    private readonly StreamWriter _writer;
    private bool _disposed;

    private ProtocolWriter(string filePath, FileStream stream, StreamWriter writer, int count)
    {
        FilePath = filePath;
        _stream = stream;
        _writer = writer;
        Count = count;
    }

    public string FilePath { get; }

    /// <summary>Number of data rows written so far; the header row is not counted.</summary>
    public int Count { get; private set; }

    /// <summary>Creates the file at <paramref name="filePath"/> and writes the header row.</summary>
    public static ProtocolWriter Create(string filePath)
    {
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // FileMode.Create truncates an existing file of the same name; FileShare.Read lets a
        // viewer open the protocol while the tour is still writing it.
        var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.Read);
        try
        {
            // CSV rows end in CRLF.
            var writer = new StreamWriter(stream, CsvProtocol.FileEncoding) { NewLine = CsvProtocol.NewLine };
            // Column order here must match what CsvProtocol.FormatLine writes per row; 21 columns,
            // separated by semicolons.
            writer.Write(CsvProtocol.Header);
            writer.Write(CsvProtocol.NewLine);
            writer.Flush();
            // Flushing the writer only hands bytes to the stream; flushToDisk forces them past the OS
            // cache, so the header survives a power cut too.
            stream.Flush(flushToDisk: true);
            return new ProtocolWriter(filePath, stream, writer, 0);
        }
        catch
        {
            // If the header cannot be written, the handle is released instead of keeping the file
            // locked.
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Writes one row and commits it to disk before returning.
    /// </summary>
    public void Append(GpsRecord record)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        _writer.Write(CsvProtocol.FormatLine(record));
        _writer.Write(CsvProtocol.NewLine);
        // Both flushes are needed in this order: writer into stream, then stream onto disk. Count
        // rises only after the row is committed.
        _writer.Flush();
        _stream.Flush(flushToDisk: true);
        Count++;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before disposing, so a second Dispose returns early and an Append after Dispose
        // throws instead of writing to a closed stream.
        _disposed = true;
        _writer.Dispose();
        _stream.Dispose();
    }
}
