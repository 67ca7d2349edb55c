/*
 * Tests the file-backed stores under AppPaths: the bridge configuration store's defaults, round
 * trip, schema migration, quarantine and validation rules, plus the bounded event log and the
 * device credential store. Each test class derives from StorageTestBase, so each store starts with
 * no files. Assertions check both the returned values and what is or is not left on disk.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using ZaldaLor.Analyzer.Core.Models;
using ZaldaLor.Analyzer.Core.Storage;

namespace ZaldaLor.Analyzer.Tests;

/// <summary>
/// AppPaths resolves under the user's local application data, which on Linux is XDG_DATA_HOME:
/// the whole test process points it at one temporary folder, and each storage test starts empty.
/// </summary>
[Collection("AppPaths")]
public abstract class StorageTestBase
{
    /// <summary>
    /// Runs once when the test assembly loads, before any test class is constructed, so the
    /// variable is already set when any AppPaths in the process is created.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataHome() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("zaldalor-tests-").FullName);

    /// <summary>
    /// xUnit builds a new instance for each test, and the Paths initializer has already run when
    /// this body starts, so the root folder and all its files are deleted before every test.
    /// </summary>
    protected StorageTestBase()
    {
        if (Directory.Exists(Paths.RootDirectory))
        {
            Directory.Delete(Paths.RootDirectory, recursive: true);
        }
    }

    protected AppPaths Paths { get; } = new();
}

public sealed class BridgeConfigurationStoreTests : StorageTestBase
{
    /// <summary>
    /// A fixed past timestamp: UpdatedAt values are compared against it to tell whether the store
    /// restamped them with the current time.
    /// </summary>
    private static readonly DateTimeOffset Earlier = new(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);

    [Fact]
    public async Task LoadAsync_without_a_file_returns_defaults_and_writes_nothing()
    {
        var store = new BridgeConfigurationStore(Paths);

        var configuration = await store.LoadAsync();

        // The defaults are local mode paused, cloud mode setup, schema version 2, and exactly one
        // effective profile holding the default analyzer connection; loading them creates no file
        // and sets no recovery notice.
        Assert.Equal(("paused", "setup", 2), (configuration.OperatingMode, configuration.CloudOperatingMode, configuration.SchemaVersion));
        Assert.Equal(AnalyzerConnectionConfiguration.MindrayBc20SDefault(), Assert.Single(configuration.EffectiveMachineProfiles).Connection);
        Assert.False(File.Exists(Paths.BridgeConfigurationFile));
        Assert.False(store.HasRecoveryNotice);
    }

    [Fact]
    public async Task SaveAsync_then_LoadAsync_round_trips_the_configuration()
    {
        var store = new BridgeConfigurationStore(Paths);
        var saved = BridgeRuntimeConfiguration.CreateDefault() with
        {
            CloudBaseUrl = "https://cloud.example/",
            EnrollmentId = Guid.NewGuid(),
            BranchId = Guid.NewGuid(),
            CloudConfigurationRevision = 7,
            UpdatedAt = Earlier,
        };

        await store.SaveAsync(saved);
        var loaded = await new BridgeConfigurationStore(Paths).LoadAsync();

        // The profiles are compared element by element first, and the record comparison then
        // reuses the loaded list, because record equality compares a list or array property by
        // reference and would fail even on equal contents.
        Assert.Equal(saved.MachineProfiles, loaded.MachineProfiles);
        Assert.Equal(saved with { MachineProfiles = loaded.MachineProfiles }, loaded);
    }

    [Fact]
    public async Task LoadAsync_migrates_a_single_connection_file_to_machine_profiles_and_writes_it_back()
    {
        var connection = AnalyzerConnectionConfiguration.MindrayBc20SDefault() with { Host = "192.0.2.10" };
        Paths.EnsureCreated();
        // Writes a schema-1 file with a single Connection property and camel-case names from the
        // web serializer defaults, which is the layout the store has to migrate.
        await File.WriteAllTextAsync(Paths.BridgeConfigurationFile, JsonSerializer.Serialize(
            new { SchemaVersion = 1, Connection = connection, CloudBaseUrl = "", UpdatedAt = Earlier },
            new JsonSerializerOptions(JsonSerializerDefaults.Web)));

        var loaded = await new BridgeConfigurationStore(Paths).LoadAsync();

        var profile = Assert.Single(loaded.MachineProfiles!);
        Assert.Equal((connection, "mindray_bc20s_hl7", false), (profile.Connection, profile.DriverId, profile.CloudReady));
        using var written = JsonDocument.Parse(await File.ReadAllTextAsync(Paths.BridgeConfigurationFile));
        // The rewritten file uses camel-case names and schema version 2, and holds the same local
        // profile id as the profile returned by the load.
        Assert.Equal(2, written.RootElement.GetProperty("schemaVersion").GetInt32());
        Assert.Equal(profile.LocalProfileId, written.RootElement.GetProperty("machineProfiles")[0].GetProperty("localProfileId").GetGuid());
    }

    /// <summary>
    /// Both inputs are refused: text that is not JSON, and well-formed JSON that the store still
    /// rejects. Parse failure and validation failure therefore both lead to quarantine.
    /// </summary>
    [Theory]
    [InlineData("{ not json")]
    [InlineData("""{"connection":{"analyzerModel":"other","host":"h","port":1,"protocol":"hl7_mllp"},"cloudBaseUrl":""}""")]
    public async Task LoadAsync_quarantines_an_invalid_file_and_leaves_a_recovery_notice(string content)
    {
        Paths.EnsureCreated();
        await File.WriteAllTextAsync(Paths.BridgeConfigurationFile, content);
        var store = new BridgeConfigurationStore(Paths);

        var configuration = await store.LoadAsync();

        Assert.Equal("paused", configuration.OperatingMode);
        Assert.True(store.HasRecoveryNotice);
        Assert.False(File.Exists(Paths.BridgeConfigurationFile));
        // The file is moved aside under a name matching bridge-configuration.invalid-*.json.
        // Exactly one such file exists, and it keeps the original text unchanged.
        var quarantined = Assert.Single(Directory.GetFiles(Paths.RootDirectory, "bridge-configuration.invalid-*.json"));
        Assert.Equal(content, await File.ReadAllTextAsync(quarantined));
    }

    [Fact]
    public async Task UpdateAsync_applies_the_change_and_restamps_UpdatedAt()
    {
        var store = new BridgeConfigurationStore(Paths);
        await store.SaveAsync(BridgeRuntimeConfiguration.CreateDefault() with { UpdatedAt = Earlier });

        // The callback sets UpdatedAt back to Earlier, yet the result is later, so the store
        // stamps the time after applying the callback; the following load shows that the stamped
        // value was saved.
        var updated = await store.UpdateAsync(current => current with { CloudOperatingMode = BridgeOperatingModes.Ready, UpdatedAt = Earlier });

        Assert.True(updated.UpdatedAt > Earlier);
        Assert.Equal(updated, await store.LoadAsync() with { MachineProfiles = updated.MachineProfiles });
    }

    /// <summary>
    /// Each case changes one thing in the default configuration. SaveAsync must then refuse it with
    /// a message containing the given text and write no file.
    /// </summary>
    [Theory]
    [InlineData("duplicate profile", "profile IDs must be unique")]
    [InlineData("binding used twice", "bound only once")]
    [InlineData("active endpoint shared", "same analyzer endpoint")]
    [InlineData("unknown operating mode", "Bridge operating mode is invalid")]
    [InlineData("unknown cloud operating mode", "cloud Bridge operating mode is invalid")]
    [InlineData("enrollment without branch", "exactly one branch")]
    [InlineData("relative cloud URL", "cloud URL is invalid")]
    [InlineData("model mismatch", "do not match")]
    [InlineData("port out of range", "connection configuration is invalid")]
    [InlineData("blank driver", "machine profile is invalid")]
    public async Task SaveAsync_refuses_a_configuration_that_breaks_a_rule(string rule, string message)
    {
        var configuration = BridgeRuntimeConfiguration.CreateDefault();
        var profile = configuration.MachineProfiles![0];
        var second = AnalyzerMachineProfile.FromLegacy(profile.Connection with { Host = "192.0.2.20" });
        var active = profile.Connection with { AcquisitionEnabled = true };
        // In the shared-endpoint case both profiles have acquisition enabled, and the second host
        // is the first lower-cased and padded with spaces, yet they still count as one endpoint. A
        // capitalised "Ready" is refused as a mode. Port 65536 is one past the largest TCP port,
        // 65535. The default arm blanks the driver id.
        configuration = rule switch
        {
            "duplicate profile" => configuration with { MachineProfiles = [profile, second with { LocalProfileId = profile.LocalProfileId }] },
            "binding used twice" => configuration with { MachineProfiles = [profile with { MachineBindingId = Guid.Empty }, second with { MachineBindingId = Guid.Empty }] },
            "active endpoint shared" => configuration with { MachineProfiles = [profile with { Connection = active }, second with { Connection = active with { Host = " " + active.Host.ToLowerInvariant() + " " } }] },
            "unknown operating mode" => configuration with { OperatingMode = "Ready" },
            "unknown cloud operating mode" => configuration with { CloudOperatingMode = "live" },
            "enrollment without branch" => configuration with { EnrollmentId = Guid.NewGuid() },
            "relative cloud URL" => configuration with { CloudBaseUrl = "cloud/api" },
            "model mismatch" => configuration with { MachineProfiles = [profile with { AnalyzerModel = "mindray_bc30" }] },
            "port out of range" => configuration with { MachineProfiles = [profile with { Connection = profile.Connection with { Port = 65536 } }] },
            _ => configuration with { MachineProfiles = [profile with { DriverId = " " }] },
        };
        var store = new BridgeConfigurationStore(Paths);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => store.SaveAsync(configuration));

        Assert.Contains(message, error.Message);
        Assert.False(File.Exists(Paths.BridgeConfigurationFile));
    }

    [Fact]
    public void CloudConfigurationValues_accept_only_the_exact_channels_and_levels()
    {
        Assert.True(CloudConfigurationValues.IsUpdateChannel("stable") && CloudConfigurationValues.IsUpdateChannel("preview"));
        Assert.False(CloudConfigurationValues.IsUpdateChannel("Stable") || CloudConfigurationValues.IsUpdateChannel(" stable") || CloudConfigurationValues.IsUpdateChannel(null!));
        Assert.True(CloudConfigurationValues.IsDiagnosticsLevel("standard") && CloudConfigurationValues.IsDiagnosticsLevel("verbose"));
        Assert.False(CloudConfigurationValues.IsDiagnosticsLevel("debug") || CloudConfigurationValues.IsDiagnosticsLevel("Verbose"));
    }
}

public sealed class BridgeEventAndCredentialStoreTests : StorageTestBase
{
    [Fact]
    public async Task AppendAsync_keeps_the_latest_200_events_oldest_first()
    {
        var store = new BridgeEventStore(Paths);
        // Makes MaximumEvents + 1 appends, indexes 0 through MaximumEvents, so the first event
        // must be dropped; the messages are padded with spaces and read back trimmed.
        for (var index = 0; index <= BridgeEventStore.MaximumEvents; index++)
        {
            await store.AppendAsync(BridgeEventLevel.Information, "test", "event", $" event {index} ");
        }

        var all = await store.ReadLatestAsync();
        // A fresh store over the same paths still reads the events back, and a count of 2 returns
        // the two newest, oldest first.
        var latest = await new BridgeEventStore(Paths).ReadLatestAsync(2);

        Assert.Equal(BridgeEventStore.MaximumEvents, all.Count);
        Assert.Equal(("event 1", "event 200"), (all[0].Message, all[^1].Message));
        Assert.Equal(["event 199", "event 200"], latest.Select(bridgeEvent => bridgeEvent.Message));
        Assert.Equal(BridgeEventLevel.Information, latest[0].Level);
    }

    [Fact]
    public async Task Event_store_refuses_unsafe_fields_and_an_out_of_range_count()
    {
        var store = new BridgeEventStore(Paths);

        // These are refused: a line break in the message, a blank third argument and a
        // 49-character second argument. Counts of 0 and MaximumEvents + 1 are out of range, and
        // the final empty read shows that no refused append was stored.
        await Assert.ThrowsAsync<ArgumentException>(() => store.AppendAsync(BridgeEventLevel.Error, "test", "event", "line\nbreak"));
        await Assert.ThrowsAsync<ArgumentException>(() => store.AppendAsync(BridgeEventLevel.Error, "test", " ", "message"));
        await Assert.ThrowsAsync<ArgumentException>(() => store.AppendAsync(BridgeEventLevel.Error, new string('c', 49), "event", "message"));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => store.ReadLatestAsync(0));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => store.ReadLatestAsync(BridgeEventStore.MaximumEvents + 1));
        Assert.Empty(await store.ReadLatestAsync());
    }

    [Fact]
    public async Task DeviceCredentialStore_reads_no_file_as_null_and_refuses_to_save_off_windows()
    {
        var store = new DeviceCredentialStore(Paths);

        // With no credential file LoadAsync returns null, and SaveAsync throws on platforms other
        // than Windows and leaves no file behind.
        Assert.Null(await store.LoadAsync());
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => store.SaveAsync("device-secret"));
        Assert.False(File.Exists(Paths.DeviceCredentialFile));
    }
}
