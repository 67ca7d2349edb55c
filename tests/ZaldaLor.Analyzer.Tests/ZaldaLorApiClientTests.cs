/*
 * Exercises ZaldaLorApiClient end to end against an in-process server hosted by
 * WebApplicationFactory, whose HttpClient carries every request. The helpers build on one another:
 * SignInAsync gets a user token, EnrollAsync uses it to enroll a bridge on the primary branch and
 * pick a machine, and EnrollAndBindAsync binds that machine and returns the bridge credential.
 * Configuration, heartbeat and result ingest calls authenticate with that credential alone, while
 * setup calls pass the lab code and user token.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using ZaldaLor.Analyzer.Cloud;
using ZaldaLor.Analyzer.Cloud.Models;
using ZaldaLor.Analyzer.Core.Models;
using ZaldaLor.Analyzer.Core.Protocol;

namespace ZaldaLor.Analyzer.Tests;

/// <summary>
/// Each test runs ZaldaLorApiClient against its own copy of the cloud stand-in (stubs/ZaldaLorCloud)
/// and its seeded lab.
/// </summary>
public sealed class ZaldaLorApiClientTests : IDisposable
{
    /// <summary>
    /// An https address, since the client refuses other schemes; the factory's HttpClient still
    /// routes each request to the in-process server.
    /// </summary>
    private const string Url = "https://localhost/";
    private const string Lab = "riverside-lab";
    /// <summary>
    /// Stable channel and standard diagnostics, both values the server accepts; a later test swaps
    /// in an unsupported channel.
    /// </summary>
    private static readonly WorkstationProfileUpsert Workstation = new("Bench PC", "linux", "x64", "1.0.0", "stable", "standard");
    /// <summary>
    /// xUnit creates a new instance for each test and calls Dispose after it, so each test starts
    /// and stops its own server.
    /// </summary>
    private readonly WebApplicationFactory<Program> cloud = new();
    private readonly ZaldaLorApiClient client;

    public ZaldaLorApiClientTests() => client = new ZaldaLorApiClient(cloud.CreateClient());

    public void Dispose() => cloud.Dispose();

    /// <summary>
    /// Signs in with the seeded account that needs no password change, so the access token is
    /// present.
    /// </summary>
    private async Task<string> SignInAsync() => (await client.LoginAsync(Url, Lab, "analyst", "Haem-2026!")).AccessToken!;

    private async Task<(string Token, BridgeEnrollmentCredentialResponse Bridge, BranchMachineOption Machine)> EnrollAsync()
    {
        var token = await SignInAsync();
        // Single throws unless exactly one listed branch is flagged primary.
        var branch = (await client.ListBranchesAsync(Url, Lab, token)).Single(branch => branch.IsPrimary);
        var bridge = await client.CreateBridgeEnrollmentAsync(Url, Lab, token, new BridgeEnrollmentCreate(Guid.NewGuid(), branch.Id, "1.0.0", "linux", "x64"));
        // Returns the first machine listed for that branch; the binding tests expect it to be
        // available.
        return (token, bridge, (await client.ListBranchMachinesAsync(Url, Lab, token, branch.Id))[0]);
    }

    private async Task<(string Credential, MachineBindingResponse Binding)> EnrollAndBindAsync()
    {
        var (token, bridge, machine) = await EnrollAsync();
        // Returns the bridge credential rather than the user token, because the later bridge-side
        // calls take only the credential.
        return (bridge.Credential, await client.BindMachineAsync(Url, Lab, token, new MachineBindingCreateRequest(bridge.Id, machine.Id, "mindray_bc20s_hl7", "1.0.0")));
    }

    [Fact]
    public async Task LoginAsync_returns_a_session()
    {
        var session = await client.LoginAsync(Url, Lab, "analyst", "Haem-2026!");

        Assert.False(session.PasswordChangeRequired);
        Assert.Equal("analyst", session.User!.Username);
        Assert.False(string.IsNullOrWhiteSpace(session.AccessToken));
    }

    [Fact]
    public async Task LoginAsync_reports_a_password_change_and_refuses_bad_credentials()
    {
        var change = await client.LoginAsync(Url, Lab, "newtech", "Welcome-1!");

        // An account that must change its password gets the flag and no access token.
        Assert.Equal((true, null), (change.PasswordChangeRequired, change.AccessToken));
        // A wrong password and an unknown lab both give 401 with the same message, so the reply
        // does not reveal which input was wrong.
        foreach (var (lab, password) in new[] { (Lab, "wrong"), ("other-lab", "Haem-2026!") })
        {
            var refused = await Assert.ThrowsAsync<ZaldaLorApiException>(() => client.LoginAsync(Url, lab, "analyst", password));
            Assert.Equal((HttpStatusCode.Unauthorized, "The lab code, username or password is not correct."), (refused.StatusCode, refused.Message));
        }
    }

    [Fact]
    public async Task GetWorkstationAsync_reads_null_until_SaveWorkstationAsync_saves_the_profile()
    {
        var token = await SignInAsync();
        var id = Guid.NewGuid();

        // Nothing exists for a new id. Two saves under the same id leave revision 2, and a read
        // returns what the last save returned.
        Assert.Null(await client.GetWorkstationAsync(Url, Lab, token, id));
        await client.SaveWorkstationAsync(Url, Lab, token, id, Workstation);
        var saved = await client.SaveWorkstationAsync(Url, Lab, token, id, Workstation with { UpdateChannel = "preview" });

        Assert.Equal((id, 2L, "preview", "Bench PC"), (saved.InstallationId, saved.Revision, saved.UpdateChannel, saved.WorkstationName));
        Assert.Equal(saved, await client.GetWorkstationAsync(Url, Lab, token, id));
    }

    [Fact]
    public async Task Bridge_is_enrolled_switched_to_ready_and_its_credential_rotated()
    {
        var (token, bridge, _) = await EnrollAsync();

        var state = await client.UpdateBridgeOperatingModeAsync(Url, Lab, token, bridge.Id, BridgeOperatingModes.Ready);
        var rotated = await client.RotateBridgeCredentialAsync(Url, Lab, token, bridge.Id);

        Assert.Equal(("active", "setup", "Central Laboratory"), (bridge.Status, bridge.OperatingMode, bridge.BranchName));
        Assert.Equal((bridge.Id, "ready"), (state.Id, state.OperatingMode));
        // After rotation the new credential works and the old one gets 401.
        Assert.Equal("ready", (await client.GetBridgeConfigurationAsync(Url, rotated.Credential)).OperatingMode);
        var old = await Assert.ThrowsAsync<ZaldaLorApiException>(() => client.GetBridgeConfigurationAsync(Url, bridge.Credential));
        Assert.Equal(HttpStatusCode.Unauthorized, old.StatusCode);
    }

    [Fact]
    public async Task BindMachineAsync_binds_an_available_machine_of_the_branch_once()
    {
        var (token, bridge, machine) = await EnrollAsync();
        var request = new MachineBindingCreateRequest(bridge.Id, machine.Id, "mindray_bc20s_hl7", "1.0.0");

        var binding = await client.BindMachineAsync(Url, Lab, token, request);
        // Repeating the same binding is refused with 409 Conflict, and afterwards the branch
        // listing marks the machine unavailable.
        var taken = await Assert.ThrowsAsync<ZaldaLorApiException>(() => client.BindMachineAsync(Url, Lab, token, request));

        Assert.Equal(["Central Laboratory", "North Clinic"], (await client.ListBranchesAsync(Url, Lab, token)).Select(branch => branch.Name));
        Assert.True(machine.Available);
        Assert.Equal((bridge.Id, machine.Id, "hl7_mllp"), (binding.BridgeEnrollmentId, binding.BranchMachineId, binding.Protocol));
        Assert.False((await client.ListBranchMachinesAsync(Url, Lab, token, bridge.BranchId)).Single(option => option.Id == machine.Id).Available);
        Assert.Equal((HttpStatusCode.Conflict, "The machine is not available on this Bridge's branch."), (taken.StatusCode, taken.Message));
    }

    [Fact]
    public async Task GetBridgeConfigurationAsync_returns_branch_mode_bindings_and_revision()
    {
        var (credential, binding) = await EnrollAndBindAsync();

        var configuration = await client.GetBridgeConfigurationAsync(Url, credential);

        // With one enrollment and one binding, the configuration is in setup mode at revision 2
        // and lists exactly that binding with mapping version 1.
        Assert.Equal((binding.BridgeEnrollmentId, "Central Laboratory", "setup", 2L), (configuration.EnrollmentId, configuration.BranchName, configuration.OperatingMode, configuration.ConfigurationRevision));
        var machine = Assert.Single(configuration.Machines);
        Assert.Equal((binding.Id, "mindray_bc20s_hl7", 1), (machine.Id, machine.DriverId, machine.Mapping.Version));
    }

    [Fact]
    public async Task SendHeartbeatAsync_is_accepted()
    {
        var (credential, binding) = await EnrollAndBindAsync();
        var machine = new MachineHeartbeat(binding.Id, "connected", true, DateTimeOffset.UtcNow, null, null, "127.0.0.1", 5100, 2, 0);

        // Sends one heartbeat entry for the bound machine; the server accepts it and answers with
        // a positive interval.
        var response = await client.SendHeartbeatAsync(Url, credential, new BridgeHeartbeatRequest("1.0.0", "linux", "x64", 0, null, null, [machine]));

        Assert.True(response.Accepted);
        Assert.True(response.HeartbeatIntervalSeconds > 0);
    }

    [Fact]
    public async Task IngestAnalyzerResultAsync_accepts_a_parsed_result_once_and_needs_a_credential()
    {
        var (credential, binding) = await EnrollAndBindAsync();
        // Parses the shared sample message from the HL7 tests and attaches the binding id, so the
        // result belongs to the bound machine.
        var parsed = new Hl7OruParser().Parse(Encoding.UTF8.GetBytes(Hl7Tests.Result), AnalyzerConnectionConfiguration.MindrayBc20S);
        var result = parsed.Result with { MachineBindingId = binding.Id };

        var first = await client.IngestAnalyzerResultAsync(Url, credential, result);
        // Sending the same result twice returns the same id, with status duplicate the second
        // time; a blank credential raises ArgumentException rather than an API error.
        var again = await client.IngestAnalyzerResultAsync(Url, credential, result);

        Assert.Equal("accepted", first.Status);
        Assert.Equal((first.Id, "duplicate"), (again.Id, again.Status));
        await Assert.ThrowsAsync<ArgumentException>(() => client.IngestAnalyzerResultAsync(Url, " ", result));
    }

    [Fact]
    public async Task ValidateBaseUrl_accepts_only_https_before_any_request()
    {
        // Surrounding spaces are trimmed and a trailing slash is added. Plain http, user info, a
        // query string and a missing scheme are all refused.
        Assert.Equal(new Uri("https://cloud.example/zaldalor/"), ZaldaLorApiClient.ValidateBaseUrl(" https://cloud.example/zaldalor "));
        foreach (var url in new[] { "http://cloud.example/", "https://user@cloud.example/", "https://cloud.example/?lab=1", "cloud.example" })
        {
            Assert.Throws<ArgumentException>(() => ZaldaLorApiClient.ValidateBaseUrl(url));
        }

        // LoginAsync applies the same check and also refuses a blank lab code, in both cases with
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => client.LoginAsync("http://localhost/", Lab, "analyst", "Haem-2026!"));
        await Assert.ThrowsAsync<ArgumentException>(() => client.LoginAsync(Url, " ", "analyst", "Haem-2026!"));
    }

    [Fact]
    public async Task Refused_requests_surface_the_server_error_detail_or_message()
    {
        var token = await SignInAsync();

        // The exception carries the server's status and text: 422 for an unsupported update
        // channel, and 401 when a valid token is used with another lab code.
        var detail = await Assert.ThrowsAsync<ZaldaLorApiException>(() => client.SaveWorkstationAsync(Url, Lab, token, Guid.NewGuid(), Workstation with { UpdateChannel = "nightly" }));
        var message = await Assert.ThrowsAsync<ZaldaLorApiException>(() => client.ListBranchesAsync(Url, "other-lab", token));

        Assert.Equal((HttpStatusCode.UnprocessableEntity, "The update channel or diagnostics level is not supported."), (detail.StatusCode, detail.Message));
        Assert.Equal((HttpStatusCode.Unauthorized, "Sign in to ZaldaLor first."), (message.StatusCode, message.Message));
    }
}
