// The caller's part of the ZaldaLor Analyzer Bridge, through the two libraries: sign in, enroll
// this workstation and bind a machine, then replay an analyzer capture, ingest its results and
// write back the acknowledgements.
using System.Runtime.InteropServices;
using System.Text.Json;
using ZaldaLor.Analyzer.Cloud;
using ZaldaLor.Analyzer.Cloud.Models;
using ZaldaLor.Analyzer.Core.Models;
using ZaldaLor.Analyzer.Core.Protocol;
using ZaldaLor.Analyzer.Core.Storage;

// Exactly six positional arguments are required. Any other count prints the usage and exits with
// code 2, which is kept apart from the code 1 used for the later stops.
if (args.Length != 6)
{
    Console.WriteLine("usage: BridgeExample <server-url> <lab-code> <username> <password> <capture-file> <ack-file>");
    return 2;
}

var (url, lab, username, password, captureFile, ackFile) = (args[0], args[1], args[2], args[3], args[4], args[5]);
var paths = new AppPaths();
var configurationStore = new BridgeConfigurationStore(paths);
var configuration = await configurationStore.LoadAsync();
// Only the first effective machine profile is used: its driver id and version go into the binding,
// its analyzer model into the parser, and its host and port into the heartbeat.
var profile = configuration.EffectiveMachineProfiles[0];
Console.WriteLine($"1. Local configuration loaded from {paths.BridgeConfigurationFile}: mode {configuration.OperatingMode}, {configuration.EffectiveMachineProfiles.Count} machine profile(s)");
if (configurationStore.HasRecoveryNotice)
{
    using var notice = JsonDocument.Parse(await File.ReadAllTextAsync(paths.BridgeConfigurationRecoveryFile));
    Console.WriteLine($"   Recovery notice: {notice.RootElement.GetProperty("message").GetString()}");
}

var client = new ZaldaLorApiClient(new HttpClient());
var session = await client.LoginAsync(url, lab, username, password);
// A sign-in that requires a password change carries no token or user. The program therefore stops
// with 1 before the null-forgiving reads of AccessToken and User below.
if (session.PasswordChangeRequired)
{
    Console.WriteLine($"2. {username} must change the password in ZaldaLor before signing in here.");
    return 1;
}

var token = session.AccessToken!;
Console.WriteLine($"2. Signed in to {lab} as {session.User!.Username}");

// A fresh installation id is made on every run, so each run saves a new workstation profile and
// creates a new enrollment instead of updating earlier ones.
var identity = new WorkstationIdentity(Guid.NewGuid(), RuntimeInformation.OSDescription, RuntimeInformation.OSArchitecture.ToString(), "1.0.0");
var workstation = await client.SaveWorkstationAsync(url, lab, token, identity.InstallationId, new WorkstationProfileUpsert(
    Environment.MachineName, identity.Platform, identity.Architecture, identity.AppVersion, CloudConfigurationValues.Stable, CloudConfigurationValues.Standard));
Console.WriteLine($"3. Workstation {workstation.WorkstationName} ({workstation.Platform}, {workstation.Architecture}) saved, revision {workstation.Revision}");

// First throws if no listed branch is marked primary. The enrollment then ties this installation
// to that branch.
var branch = (await client.ListBranchesAsync(url, lab, token)).First(option => option.IsPrimary);
var enrollment = await client.CreateBridgeEnrollmentAsync(url, lab, token, new BridgeEnrollmentCreate(
    identity.InstallationId, branch.Id, identity.AppVersion, identity.Platform, identity.Architecture));
// Only a machine reported as Available is taken. The server in stubs marks a machine unavailable
// once any enrollment has bound it, so a second run against the same server process can end here.
var machine = (await client.ListBranchMachinesAsync(url, lab, token, branch.Id)).FirstOrDefault(option => option.Available);
if (machine is null)
{
    Console.WriteLine($"4. Enrolled on {branch}, but no machine of the branch is available to bind.");
    return 1;
}

// The binding needs the enrollment id from the step before and the local profile's driver. The
// binding id it returns is what each ingested result and the heartbeat name later.
var binding = await client.BindMachineAsync(url, lab, token, new MachineBindingCreateRequest(enrollment.Id, machine.Id, profile.DriverId, profile.DriverVersion));
Console.WriteLine($"4. Enrolled Bridge {enrollment.Id} on {branch} and bound {machine} ({binding.DriverId} {binding.DriverVersion})");

// From here on, calls use the enrollment's device credential instead of the user token; the
// configuration, ingest and heartbeat calls all take it.
var credential = enrollment.Credential;
var snapshot = await client.GetBridgeConfigurationAsync(url, credential);
// The with-expression copies only the cloud-side fields and keeps the rest of the loaded
// configuration. The stored result replaces the local variable, so the printout below shows what
// was saved.
configuration = await configurationStore.UpdateAsync(current => current with
{
    EnrollmentId = snapshot.EnrollmentId,
    BranchId = snapshot.BranchId,
    BranchName = snapshot.BranchName,
    CloudOperatingMode = snapshot.OperatingMode,
    CloudConfigurationRevision = snapshot.ConfigurationRevision,
});
Console.WriteLine($"5. Cloud configuration revision {configuration.CloudConfigurationRevision} recorded: branch {configuration.BranchName}, cloud mode {configuration.CloudOperatingMode}, {snapshot.Machines.Count} machine(s)");

var parser = new Hl7OruParser();
var events = new BridgeEventStore(paths);
var heartbeats = 0;
DateTimeOffset? lastResultAt = null;
// Both files are disposed when the block ends, so the acknowledgement file is complete before the
// heartbeat is sent.
await using (var capture = File.OpenRead(captureFile))
await using (var acknowledgements = File.Create(ackFile))
{
    Console.WriteLine($"6. Reading {captureFile}");
    // Events are read until EndOfStream. Heartbeat events are only counted, and every other event
    // is treated as a frame.
    while (await MllpStream.ReadEventAsync(capture, CancellationToken.None) is { Kind: not MllpReadEventKind.EndOfStream } readEvent)
    {
        if (readEvent.Kind == MllpReadEventKind.Heartbeat)
        {
            heartbeats++;
            continue;
        }

        // The envelope is read first: the parser zeroes the frame.
        var envelope = Hl7MessageEnvelopeParser.Parse(readEvent.Frame);
        string acknowledgement, status;
        // There are three outcomes. A parsed and ingested message gives an accept. An
        // InvalidDataException from the parser gives a reject carrying its text. A
        // ZaldaLorApiException from the ingest call gives an error acknowledgement.
        try
        {
            var parsed = parser.Parse(readEvent.Frame, profile.AnalyzerModel);
            // The binding id is set on a copy of the parsed result, because the server matches it
            // against the bindings this credential holds.
            var ingested = await client.IngestAnalyzerResultAsync(url, credential, parsed.Result with { MachineBindingId = binding.Id });
            (acknowledgement, status) = (Hl7Acknowledgement.BuildAccept(envelope), $"sample {parsed.Result.SampleNumber}: {ingested.Status}");
            // Only a successful ingest moves lastResultAt, which the heartbeat reports as the time
            // of the last result and which stays null if nothing was ingested.
            lastResultAt = DateTimeOffset.UtcNow;
        }
        catch (InvalidDataException exception)
        {
            (acknowledgement, status) = (Hl7Acknowledgement.BuildReject(envelope, exception.Message), "rejected: " + exception.Message);
        }
        catch (ZaldaLorApiException exception)
        {
            (acknowledgement, status) = (Hl7Acknowledgement.BuildError(envelope, exception.Message), "cloud refused: " + exception.Message);
        }

        // Acknowledgements are written as MLLP frames, one per message and in the order the
        // messages were read.
        await MllpStream.WriteFrameAsync(acknowledgements, acknowledgement, CancellationToken.None);
        // The level is taken from the acknowledgement text. An MSA|AA| segment means accepted, and
        // AE or AR acknowledgements are logged as warnings.
        var level = acknowledgement.Contains("MSA|AA|") ? BridgeEventLevel.Information : BridgeEventLevel.Warning;
        await events.AppendAsync(level, "analyzer", "hl7_message", $"Message {envelope.MessageControlId}, {status}");
        // Index 1 is the MSA segment, because the acknowledgement puts MSH first and MSA second,
        // as the tests check.
        Console.WriteLine($"   {acknowledgement.Split('\r')[1]}  {status}");
    }
}

Console.WriteLine($"   {heartbeats} heartbeat byte(s); acknowledgements written to {ackFile}");

// A single heartbeat is sent after the capture. Its one machine entry reports the binding as
// connected with its acquisition flag, the last result time, the local profile's host and port,
// and the cloud configuration revision.
var heartbeat = await client.SendHeartbeatAsync(url, credential, new BridgeHeartbeatRequest(
    identity.AppVersion, identity.Platform, identity.Architecture, 0, null, null,
    [new MachineHeartbeat(binding.Id, "connected", binding.AcquisitionEnabled, DateTimeOffset.UtcNow, lastResultAt, null, profile.Connection.Host, profile.Connection.Port, snapshot.ConfigurationRevision, 0)]));
Console.WriteLine($"7. Heartbeat {(heartbeat.Accepted ? "accepted" : "not accepted")} at {heartbeat.ServerTime:u}, next in {heartbeat.HeartbeatIntervalSeconds} s. Latest events:");
// This lists the five latest local events, which include the per-message entries appended in the
// loop.
foreach (var bridgeEvent in await events.ReadLatestAsync(5))
{
    Console.WriteLine($"   {bridgeEvent.Timestamp:u} {bridgeEvent.Level} {bridgeEvent.Component}/{bridgeEvent.EventCode}: {bridgeEvent.Message}");
}

return 0;
