/*
 * Builds a fixed set of file and folder paths under one per-machine root and creates the folders
 * on demand. Each storage class takes an instance and reads its file locations from it instead of
 * composing paths itself.
 */
namespace ZaldaLor.Analyzer.Core.Storage;

public sealed class AppPaths
{
    public AppPaths()
    {
        // Windows uses the all-users program data folder and other systems use the current user's
        // local application data folder. The Create option asks the runtime to create the folder
        // when it is missing.
        var root = OperatingSystem.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.Create)
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);

        // GetFolderPath returns an empty string when the folder cannot be resolved. Every path
        // below would then be relative, so construction fails instead.
        if (string.IsNullOrWhiteSpace(root))
        {
            throw new InvalidOperationException("The operating system did not provide a local application data directory.");
        }

        // Only strings are built here; nothing touches the disk until EnsureCreated runs.
        RootDirectory = Path.Combine(root, "ZaldaLor", "Bridge");
        InstallationFile = Path.Combine(RootDirectory, "installation.json");
        BridgeConfigurationFile = Path.Combine(RootDirectory, "bridge-configuration.json");
        BridgeConfigurationLockFile = Path.Combine(RootDirectory, "bridge-configuration.lock");
        BridgeConfigurationRecoveryFile = Path.Combine(RootDirectory, "bridge-configuration-recovery.json");
        DeviceCredentialFile = Path.Combine(RootDirectory, "device-credential.bin");
        QueueDatabaseFile = Path.Combine(RootDirectory, "bridge-outbox.sqlite");
        ServiceStatusFile = Path.Combine(RootDirectory, "service-status.json");
        BridgeEventsFile = Path.Combine(RootDirectory, "bridge-events.json");
        LogsDirectory = Path.Combine(RootDirectory, "logs");
    }

    public string RootDirectory { get; }
    public string InstallationFile { get; }
    public string BridgeConfigurationFile { get; }
    public string BridgeConfigurationLockFile { get; }
    public string BridgeConfigurationRecoveryFile { get; }
    public string DeviceCredentialFile { get;  }
    public string QueueDatabaseFile { get; }
    public string ServiceStatusFile { get; }
    public string BridgeEventsFile { get; }
    public string LogsDirectory { get;  }

    /// <summary>
    /// CreateDirectory does nothing for a folder that already exists, so the stores call this
    /// before each file operation. Creating LogsDirectory would also create RootDirectory on its
    /// own.
    /// </summary>
    public void EnsureCreated()
    {
        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(LogsDirectory);
    }
}
