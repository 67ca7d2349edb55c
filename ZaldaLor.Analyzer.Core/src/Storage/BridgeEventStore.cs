/*
 * Keeps a short rolling history of bridge diagnostic events in one JSON array file, capped at
 * MaximumEvents entries. Appends are serialized across processes by a named mutex; while holding
 * it they read, add, trim and atomically replace the file. Readers take no lock and rely on the
 * file only ever being replaced whole. Every text field must be short, non-empty and free of
 * control characters. This is checked when an event is created and again when events are read
 * back, and entries that fail are dropped.
 */
using System.Text.Json;
using ZaldaLor.Analyzer.Core.Models;

namespace ZaldaLor.Analyzer.Core.Storage;

public sealed class BridgeEventStore
{
    private readonly AppPaths _paths;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// The upper bound both on stored events and on the count ReadLatestAsync accepts.
    /// </summary>
    public const int MaximumEvents = 200;

    public BridgeEventStore(AppPaths paths)
    {
        _paths = paths;
    }

    public async Task AppendAsync(BridgeEventLevel level, string component, string eventCode, string message, CancellationToken cancellationToken = default)
    {
        // Validation runs before the lock, so bad arguments throw to the caller and the file is
        // not touched.
        var bridgeEvent = CreateSafeEvent(level, component, eventCode, message);
        // A mutex is owned by a thread, so the wait, the blocking read and write, and the release
        // all run synchronously on one pool thread. Awaiting inside could resume on another thread
        // and make ReleaseMutex fail.
        await Task.Run(() =>
        {
            // Every process that opens this name gets the same mutex.
            using var mutex = new Mutex(initiallyOwned: false, @"ZaldaLor_Bridge_EventStore_v1");
            var lockTaken = false;
            try
            {
                try
                {
                    lockTaken = mutex.WaitOne(TimeSpan.FromSeconds(5));
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex is still acquired by this thread. The previous owner may
                    // have stopped mid-append, but the file was only ever replaced whole.
                    lockTaken = true;
                }
                if (!lockTaken)
                {
                    // After five seconds without the lock, the event is dropped without an error.
                    return;
                }
                var events = ReadInternalAsync(cancellationToken, forAppend: true).GetAwaiter().GetResult().ToList();
                events.Add(bridgeEvent);
                // Reads are already capped at 200, so at most one entry is extra: with 201
                // entries, RemoveRange(0, 1) drops the oldest.
                if (events.Count > MaximumEvents)
                {
                    events.RemoveRange(0, events.Count - MaximumEvents);
                }
                WriteAtomicAsync(events, cancellationToken).GetAwaiter().GetResult();
            }
            finally
            {
                if (lockTaken)
                {
                    mutex.ReleaseMutex();
                }
            }
        });
    }

    public async Task<IReadOnlyList<BridgeEvent>> ReadLatestAsync(int maximum = MaximumEvents, CancellationToken cancellationToken = default)
    {
        // Only 1 to 200 is accepted; 0 or 201 throws.
        if (maximum is < 1 or > MaximumEvents)
        {
            throw new ArgumentOutOfRangeException(nameof(maximum));
        }
        return (await ReadInternalAsync(cancellationToken)).TakeLast(maximum).ToArray();
    }

    private async Task<IReadOnlyList<BridgeEvent>> ReadInternalAsync(CancellationToken cancellationToken, bool forAppend = false)
    {
        if (!File.Exists(_paths.BridgeEventsFile))
        {
            return Array.Empty<BridgeEvent>();
        }
        try
        {
            // A shared handle lets readers proceed while another process
            // holds the file open.
            await using var input = new FileStream(
                _paths.BridgeEventsFile,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 4096,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            var loaded = await JsonSerializer.DeserializeAsync<List<BridgeEvent>>(input, JsonOptions, cancellationToken)
                ?? new List<BridgeEvent>();
            // Entries that fail the field rules are skipped and only the newest 200 are kept, so
            // oversized or multi-line text in the file never reaches readers.
            return loaded.Where(IsSafeEvent).TakeLast(MaximumEvents).ToArray();
        }
        catch (JsonException)
        {
            // A corrupt file reads as empty. For an append, the next write then replaces the file
            // with only the new event.
            return Array.Empty<BridgeEvent>();
        }
        catch (IOException) when (!forAppend)
        {
            // Diagnostics are non-critical; a locking conflict yields no events to a reader, while an
            // append lets it surface rather than replace the history it could not read.
            return Array.Empty<BridgeEvent>();
        }
    }

    /// <summary>
    /// Uses the same temporary-file-then-move pattern as the configuration store, but without
    /// write-through or a backup copy.
    /// </summary>
    private async Task WriteAtomicAsync(IReadOnlyList<BridgeEvent> events, CancellationToken cancellationToken)
    {
        _paths.EnsureCreated();
        var temporaryFile = $"{_paths.BridgeEventsFile}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var output = new FileStream(temporaryFile, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(output, events, JsonOptions, cancellationToken);
                await output.FlushAsync(cancellationToken);
            }
            File.Move(temporaryFile, _paths.BridgeEventsFile, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryFile))
            {
                File.Delete(temporaryFile);
            }
        }
    }

    private static BridgeEvent CreateSafeEvent(BridgeEventLevel level, string component, string eventCode, string message) =>
        new(
            DateTimeOffset.UtcNow,
            level,
            ValidateSafeField(component, nameof(component), 48),
            ValidateSafeField(eventCode, nameof(eventCode), 80),
            ValidateSafeField(message, nameof(message), 180));

    private static string ValidateSafeField(string value, string name, int maximumLength)
    {
        // Length is checked before trimming. Whitespace-only text and control characters such as
        // tabs and newlines are rejected. For example, "  disk full  " (13 characters) passes and
        // is stored as "disk full".
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximumLength || value.Any(char.IsControl))
        {
            throw new ArgumentException("Bridge event fields must be short, non-empty plain text.", name);
        }
        return value.Trim();
    }

    /// <summary>
    /// Turns the throwing check into a filter. A null field fails IsNullOrWhiteSpace, so that event
    /// is dropped too.
    /// </summary>
    private static bool IsSafeEvent(BridgeEvent bridgeEvent)
    {
        try
        {
            ValidateSafeField(bridgeEvent.Component, nameof(bridgeEvent.Component), 48);
            ValidateSafeField(bridgeEvent.EventCode, nameof(bridgeEvent.EventCode), 80);
            ValidateSafeField(bridgeEvent.Message, nameof(bridgeEvent.Message), 180);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
