/*
 * Writes timestamped trace lines to a per-day log file, named by UTC date, in a data directory.
 * Lines are written either directly on the caller's thread or through a bounded queue that one
 * background thread drains. Note builds each line, Append does all file work, and Dispose stops
 * new lines and then waits briefly for the drain thread. Each day's file is rotated once it grows
 * past the size limit, keeping one previous copy. File errors are swallowed.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;

namespace HamCommandCenter.Core;

/// <summary>Append-only FT8 operating trace for RF lab analysis.</summary>
public sealed class Ft8QsoJournal : IFt8QsoTrace, IDisposable
{
    /// <summary>
    /// Size limit in bytes for one day's file. Past it, the file becomes the .prev.log copy and any
    /// older copy is deleted.
    /// </summary>
    private const long RotateBytes = 2_000_000;
    private readonly string _directory;
    /// <summary>
    /// The queue holds 4096 lines. TryAdd without a timeout drops a line when the queue is full, so
    /// Note does not block.
    /// </summary>
    private readonly BlockingCollection<string> _lines = new(4096);
    private readonly bool _synchronous;
    private readonly Thread? _thread;
    private int _disposed;

    public Ft8QsoJournal(string? directory = null, bool synchronous = false)
    {
        _directory = string.IsNullOrWhiteSpace(directory)
            ? Path.Combine(DigiEngineHost.DataRoot(), "log")
            : directory;
        _synchronous = synchronous;
        if (_synchronous) return;
        _thread = new Thread(Drain) { IsBackground = true, Name = "ft8-qso-log" };
        _thread.Start();
    }

    public void Note(string kind, string detail)
    {
        if (Volatile.Read(ref _disposed) == 1) return;
        var line = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
            + " " + (kind ?? "").Trim() + " " + (detail ?? "").Trim();
        if (_synchronous) { Append(line); return; }
        // Bounded blocking collection never grows without limit; Dispose releases
        // the drain thread instead of stranding it forever on an empty queue. A Dispose that
        // completes the queue after the check above drops the line.
        try { _lines.TryAdd(line); } catch (InvalidOperationException) { }
    }

    public void Dispose()
    {
        // Exchange makes a second Dispose do nothing.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        _lines.CompleteAdding();
        // Join waits at most two seconds, so lines still queued after that may not be written.
        try { _thread?.Join(TimeSpan.FromSeconds(2)); } catch { }
    }

    private void Drain()
    {
        try
        {
            foreach (var line in _lines.GetConsumingEnumerable())
                Append(line);
        }
        catch { }
    }

    private void Append(string line)
    {
        try
        {
            Directory.CreateDirectory(_directory);
            var day = DateTime.UtcNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            var path = Path.Combine(_directory, "ft8-qso-" + day + ".log");
            // Size is checked before the append, so a file can end slightly above RotateBytes.
            if (File.Exists(path) && new FileInfo(path).Length > RotateBytes)
            {
                var rotated = Path.Combine(_directory, "ft8-qso-" + day + ".prev.log");
                try { File.Delete(rotated); } catch { }
                try { File.Move(path, rotated); } catch { }
            }
            File.AppendAllText(path, line + Environment.NewLine);
        }
        catch { }
    }
}
