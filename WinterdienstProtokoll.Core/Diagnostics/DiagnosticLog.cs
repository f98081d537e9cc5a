using System.Globalization;
using System.Text;

namespace WinterdienstProtokoll.Core.Diagnostics;

/// <summary>
/// The app's own diagnostic flight recorder.
///
/// <para>Every event is written at once, synchronously, so the last line says what the process had
/// done most recently.</para>
/// <para>Off by default — a logging backend failure is never allowed to cause or mask the failure it
/// records.</para>
/// </summary>
public sealed class DiagnosticLog
{
    /// <summary>About a megabyte of plain text; beyond that, the older half is dropped.</summary>
    private const long MaximumBytes = 1_000_000;

    /// <summary>Every line starts with its time in this format — fixed width, so reading it back to
    /// cut expired entries never guesses at where a stamp ends.</summary>
    private const string StampFormat = "yyyy-MM-dd HH:mm:ss.fff";

    /// <summary>
    /// One lock serializes every file access, so trimming, expiry and appends never interleave
    /// within this instance.
    /// </summary>
    private readonly Lock _gate = new();

    public DiagnosticLog(string filePath)
    {
        FilePath = filePath;
    }

    /// <summary>Full path of the log file.</summary>
    public string FilePath { get; }

    /// <summary>Whether events are written at all. Settable so a settings change takes effect at
    /// once, without a restart.</summary>
    public bool Enabled { get; set; }

    /// <summary>Writes one event; <paramref name="category"/> is a short fixed keyword such as
    /// <c>SERVICE</c>, <c>REFRESH</c> or <c>EXIT</c>.</summary>
    public void Write(string category, string message)
    {
        // The check happens before the stamp is built, so a disabled log costs almost nothing.
        if (!Enabled)
            return;

        Append($"{Stamp()} [{category}] {message}");
    }

    /// <summary>Writes an exception together with the chain of its inner exceptions and the top of its
    /// stack.</summary>
    public void WriteException(string category, Exception exception)
    {
        if (!Enabled)
            return;

        var text = new StringBuilder();
        text.Append(Stamp()).Append(" [").Append(category).AppendLine("] FEHLER");
        Exception? current = exception;
        int depth = 0;
        while (current is not null)
        {
            string indent = new(' ', 4 + (depth * 2));
            text.Append(indent).Append(current.GetType().FullName).Append(": ").AppendLine(current.Message);

            string? stack = current.StackTrace;
            // Only the outermost exception gets a stack, capped at 12 lines, so one error stays a
            // short block.
            if (stack is { Length: > 0 } && depth == 0)
            {
                text.Append(indent).AppendLine("  Aufrufliste:");
                foreach (string line in stack.Split('\n').Take(12))
                    text.Append(indent).Append("    ").AppendLine(line.TrimEnd());
            }

            current = current.InnerException;
            depth++;
        }

        // TrimEnd drops the final newline because Append adds its own.
        Append(text.ToString().TrimEnd());
    }

    /// <summary>Writes a multi-line block — for what a service call answered.</summary>
    public void WriteBlock(string category, string block)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(block))
            return;

        var text = new StringBuilder();
        text.Append(Stamp()).Append(" [").Append(category).AppendLine("]");
        foreach (string line in block.Replace("\r\n", "\n").Split('\n'))
        {
            if (line.Length > 0)
                text.Append("    ").AppendLine(line.TrimEnd());
        }

        Append(text.ToString().TrimEnd());
    }

    /// <summary>Reads the whole file; empty if there is none.</summary>
    public string ReadAll()
    {
        using Lock.Scope _ = _gate.EnterScope();
        // The file is read under the lock, so the read never sees a half-written append.
        return File.Exists(FilePath) ? File.ReadAllText(FilePath, Encoding.UTF8) : string.Empty;
    }

    /// <summary>Removes every entry.</summary>
    public void Clear()
    {
        using Lock.Scope _ = _gate.EnterScope();
        if (File.Exists(FilePath))
            File.Delete(FilePath);
    }

    /// <summary>The file's current size in bytes.</summary>
    public long SizeInBytes
    {
        get
        {
            using Lock.Scope _ = _gate.EnterScope();
            return File.Exists(FilePath) ? new FileInfo(FilePath).Length : 0;
        }
    }

    /// <summary>
    /// Drops every entry older than <paramref name="retention"/> and returns how many stamped lines
    /// were removed. <see cref="MaximumBytes"/> caps the log by size; this caps it by time as well.
    /// </summary>
    public int RemoveExpired(TimeSpan retention, DateTimeOffset now)
    {
        using Lock.Scope _ = _gate.EnterScope();
        if (!File.Exists(FilePath))
            return 0;

        DateTimeOffset cutoff = now - retention;
        string[] lines = File.ReadAllLines(FilePath, Encoding.UTF8);

        // A line without readable stamp shares its fate with the entry it belongs to: an exception
        // block is written as one block.
        var kept = new List<string>(lines.Length);
        int removed = 0;
        // Starts true, so lines before the first stamp are kept. An example is the marker line
        // written by the size trim.
        bool keepRest = true;
        foreach (string line in lines)
        {
            if (ReadStamp(line) is { } stamp)
            {
                // Every following unstamped line inherits this decision until the next stamp
                // appears.
                keepRest = stamp >= cutoff;
                if (!keepRest)
                {
                    removed++;
                    continue;
                }
            }

            if (keepRest)
                kept.Add(line);
        }

        // The file is left untouched when nothing expired, which avoids a rewrite on every call.
        if (removed == 0)
            return 0;

        // When nothing survives, the file is deleted rather than left empty, matching Clear.
        if (kept.Count == 0)
            File.Delete(FilePath);
        else
            File.WriteAllLines(FilePath, kept, Encoding.UTF8);
        return removed;
    }

    private static DateTimeOffset? ReadStamp(string line)
    {
        // A line shorter than the 23-character stamp cannot start with one.
        if (line.Length < StampFormat.Length)
            return null;

        // The stamp is written in local time without an offset, so it is read back as local time.
        // Lines written in another time zone compare shifted.
        return DateTimeOffset.TryParseExact(line[..StampFormat.Length], StampFormat,
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTimeOffset stamp)
            ? stamp
            : null;
    }

    private static string Stamp() =>
        DateTimeOffset.Now.ToString(StampFormat, CultureInfo.InvariantCulture);

    private void Append(string text)
    {
        using Lock.Scope _ = _gate.EnterScope();
        // Only I/O and access failures are swallowed; anything else still reaches the caller.
        try
        {
            string? directory = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // The size check runs before the write, so the file can exceed the limit by one entry
            // until the next append.
            TrimIfTooLarge();
            File.AppendAllText(FilePath, text + Environment.NewLine, Encoding.UTF8);
        }
        catch (IOException)
        {
            // A full or read-only volume must not take the rest of the application down with it.
        }
        catch (UnauthorizedAccessException)
        {
            // A data area that cannot be written — diagnostics stay silent.
        }
    }

    /// <summary>Keeps only the newer half of an over-large file.</summary>
    private void TrimIfTooLarge()
    {
        if (!File.Exists(FilePath) || new FileInfo(FilePath).Length <= MaximumBytes)
            return;

        string[] lines = File.ReadAllLines(FilePath, Encoding.UTF8);
        // Halving by line count, not bytes, can cut through an exception block and leave its tail
        // without a stamp. RemoveExpired then keeps or drops that tail together with whatever
        // entry precedes it.
        string[] keep = lines.Skip(lines.Length / 2).ToArray();
        File.WriteAllLines(FilePath, ["… ältere Einträge verworfen …", .. keep], Encoding.UTF8);
    }
}
