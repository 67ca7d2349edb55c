/*
 * Persists the bridge runtime configuration as one JSON file using a read-modify-write protocol.
 * Each public operation first takes a semaphore held by this instance, then an exclusive handle on
 * a lock file shared by all processes, and only then reads or writes. Loading normalizes older
 * files to the current schema and rewrites them. Unparseable files are moved aside and replaced in
 * memory by defaults, leaving a recovery notice that HasRecoveryNotice reports. Saving writes a
 * unique temporary file, copies the old file to a .previous backup, then moves the temporary file
 * over the target.
 */
using System.Text.Json;
using ZaldaLor.Analyzer.Core.Models;

namespace ZaldaLor.Analyzer.Core.Storage;

public sealed class BridgeConfigurationStore
{
    /// <summary>
    /// Bounds how long AcquireCrossProcessLockAsync keeps retrying. At 100 ms per retry this allows
    /// about 100 attempts before the IOException reaches the caller.
    /// </summary>
    private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(10);
    private readonly AppPaths _paths;
    /// <summary>
    /// Queues callers that share this instance without polling. Other instances and other processes
    /// are kept out only by the lock file.
    /// </summary>
    private readonly SemaphoreSlim _processGate = new(1, 1);
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. Reads and writes
    /// share these options so that saved files load back the same way.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public BridgeConfigurationStore(AppPaths paths)
    {
        _paths = paths;
    }

    /// <summary>
    /// Once a quarantine has happened this stays true, because nothing in this class deletes the
    /// recovery file.
    /// </summary>
    public bool HasRecoveryNotice => File.Exists(_paths.BridgeConfigurationRecoveryFile);

    public async Task<BridgeRuntimeConfiguration> LoadAsync(CancellationToken cancellationToken = default)
    {
        // Every public method takes the semaphore first and the file lock second. The await using
        // disposes the lock before the finally releases the semaphore.
        await _processGate.WaitAsync(cancellationToken);
        try
        {
            await using var crossProcessLock = await AcquireCrossProcessLockAsync(cancellationToken);
            return await LoadAndMigrateAsync(cancellationToken);
        }
        finally
        {
            _processGate.Release();
        }
    }

    public async Task SaveAsync(BridgeRuntimeConfiguration configuration, CancellationToken cancellationToken = default)
    {
        // Normalizing and validating before any lock means invalid input throws without waiting
        // and without touching the disk. UpdatedAt is kept as given; SaveFileAsync stamps it only
        // when it is default.
        var normalized = Normalize(configuration);
        normalized.Validate();
        await _processGate.WaitAsync(cancellationToken);
        try
        {
            await using var crossProcessLock = await AcquireCrossProcessLockAsync(cancellationToken);
            await SaveFileAsync(normalized, cancellationToken);
        }
        finally
        {
            _processGate.Release();
        }
    }

    /// <summary>
    /// Performs a same-process and cross-process serialised read-modify-write
    /// operation. The lock is released after the replacement file is durable.
    /// </summary>
    public async Task<BridgeRuntimeConfiguration> UpdateAsync(Func<BridgeRuntimeConfiguration, BridgeRuntimeConfiguration> update, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(update);

        await _processGate.WaitAsync(cancellationToken);
        try
        {
            await using var crossProcessLock = await AcquireCrossProcessLockAsync(cancellationToken);
            // Reading inside the same lock as the write stops another process from saving between
            // the read and the write, so its change is not overwritten unseen.
            var current = await LoadAndMigrateAsync(cancellationToken);
            // UpdatedAt is always replaced with the current time, whatever the callback returned.
            var next = Normalize(update(current)) with { UpdatedAt = DateTimeOffset.UtcNow };
            next.Validate();
            await SaveFileAsync(next, cancellationToken);
            return next;
        }
        finally
        {
            _processGate.Release();
        }
    }

    private async Task<BridgeRuntimeConfiguration> LoadAndMigrateAsync(CancellationToken cancellationToken)
    {
        _paths.EnsureCreated();
        // A missing file yields defaults without writing them; the file first appears on the next
        // save.
        if (!File.Exists(_paths.BridgeConfigurationFile))
        {
            return BridgeRuntimeConfiguration.CreateDefault();
        }

        try
        {
            await using var input = new FileStream(_paths.BridgeConfigurationFile, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous | FileOptions.SequentialScan);
            var loaded = await JsonSerializer.DeserializeAsync<BridgeRuntimeConfiguration>(input, JsonOptions, cancellationToken)
                ?? throw new InvalidDataException("The local Bridge configuration is invalid.");
            var migrated = Normalize(loaded);
            migrated.Validate();
            // Records compare by value, so the file is rewritten only when Normalize changed
            // something, such as an older SchemaVersion or an empty profile list. A non-empty
            // profile list is kept by reference, so an already-current file is not rewritten.
            if (migrated != loaded)
            {
                await SaveFileAsync(migrated, cancellationToken);
            }
            return migrated;
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException or NotSupportedException)
        {
            await QuarantineInvalidConfigurationAsync(cancellationToken);
            // The defaults are returned but not saved, so later loads find no file and keep
            // returning defaults until something is saved.
            return BridgeRuntimeConfiguration.CreateDefault();
        }
    }

    /// <summary>
    /// Upgrades an old shape: a null or empty MachineProfiles list becomes a single profile built
    /// from the legacy Connection, while a non-empty list is kept as it is.
    /// </summary>
    private static BridgeRuntimeConfiguration Normalize(BridgeRuntimeConfiguration configuration)
    {
        var profiles = configuration.MachineProfiles is { Count: > 0 }
            ? configuration.MachineProfiles
            : [AnalyzerMachineProfile.FromLegacy(configuration.Connection)];
        return configuration with
        {
            SchemaVersion = BridgeRuntimeConfiguration.CurrentSchemaVersion,
            MachineProfiles = profiles
        };
    }

    /// <summary>
    /// Opening the lock file with FileShare.None is the lock itself: any other open fails with
    /// IOException while this handle lives. The caller must dispose the returned stream to release
    /// it, and the file stays on disk afterwards.
    /// </summary>
    private async Task<FileStream> AcquireCrossProcessLockAsync(CancellationToken cancellationToken)
    {
        _paths.EnsureCreated();
        var deadline = DateTimeOffset.UtcNow + LockTimeout;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return new FileStream(_paths.BridgeConfigurationLockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.Asynchronous);
            }
            catch (IOException) when (DateTimeOffset.UtcNow < deadline)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken);
            }
        }
    }

    private async Task SaveFileAsync(BridgeRuntimeConfiguration configuration, CancellationToken cancellationToken)
    {
        _paths.EnsureCreated();
        var saved = configuration with
        {
            SchemaVersion = BridgeRuntimeConfiguration.CurrentSchemaVersion,
            UpdatedAt = configuration.UpdatedAt == default ? DateTimeOffset.UtcNow : configuration.UpdatedAt
        };
        // The process id plus a 32-digit GUID makes the name unique, and CreateNew refuses to
        // reuse a file that already exists.
        var temporaryFile = $"{_paths.BridgeConfigurationFile}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
        var backupFile = _paths.BridgeConfigurationFile + ".previous";
        try
        {
            // WriteThrough plus an explicit flush means the new content has been written before it
            // takes the real file name.
            await using (var output = new FileStream(temporaryFile, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(output, saved, JsonOptions, cancellationToken);
                await output.FlushAsync(cancellationToken);
            }

            if (File.Exists(_paths.BridgeConfigurationFile))
            {
                // The version being replaced is kept as .previous, overwriting any older backup.
                // The very first save has nothing to copy.
                File.Copy(_paths.BridgeConfigurationFile, backupFile, overwrite: true);
            }
            File.Move(temporaryFile, _paths.BridgeConfigurationFile, overwrite: true);
        }
        finally
        {
            // The temporary file still exists only if the move did not happen, for example after a
            // serialization failure or cancellation; the real file is then untouched.
            if (File.Exists(temporaryFile))
            {
                File.Delete(temporaryFile);
            }
        }
    }

    private async Task QuarantineInvalidConfigurationAsync(CancellationToken cancellationToken)
    {
        // The timestamp is UTC to the second. With overwrite set to false, an existing quarantined
        // file of the same name makes the Move throw instead of being replaced.
        var timestamp = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss");
        var invalidFile = Path.Combine(_paths.RootDirectory, "bridge-configuration.invalid-" + timestamp + ".json");
        if (File.Exists(_paths.BridgeConfigurationFile))
        {
            File.Move(_paths.BridgeConfigurationFile, invalidFile, overwrite: false);
        }
        var notice = new
        {
            OccurredAt = DateTimeOffset.UtcNow,
            Status = "configuration_quarantined",
            Message = "Invalid local configuration was quarantined. Bridge started paused and requires administrator review.",
            InvalidFileName = Path.GetFileName(invalidFile)
        };
        // FileMode.Create replaces any earlier notice, so only the latest quarantine is described.
        await using var output = new FileStream(_paths.BridgeConfigurationRecoveryFile, FileMode.Create, FileAccess.Write, FileShare.Read, 4096, FileOptions.Asynchronous | FileOptions.WriteThrough);
        await JsonSerializer.SerializeAsync(output, notice, JsonOptions, cancellationToken);
        await output.FlushAsync(cancellationToken);
    }
}
