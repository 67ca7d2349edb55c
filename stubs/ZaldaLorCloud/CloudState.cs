// Part of the stand-in for the ZaldaLor cloud (see Program.cs): the seeded lab and the in-memory
// state that the routes read and change, with the rules the client relies on.
using System.Security.Cryptography;
using System.Text.Json;
using ZaldaLor.Analyzer.Cloud.Models;
using ZaldaLor.Analyzer.Core.Models;

namespace ZaldaLorCloud;

public sealed record Seed(string LabCode, IReadOnlyList<SeedUser> Users, IReadOnlyList<SeedBranch> Branches);

public sealed record SeedUser(Guid Id, string Username, string Password, bool PasswordChangeRequired);

public sealed record SeedBranch(Guid Id, string Name, bool IsPrimary, bool IsActive, IReadOnlyList<SeedMachine> Machines);

public sealed record SeedMachine(Guid Id, string DisplayName, string Manufacturer, string ModelName, string SerialNumber);

public sealed class CloudState(Seed seed)
{
    private const string DevicePrefix = "Device ";
    private readonly object gate = new();
    private readonly Dictionary<string, string> labCodeByToken = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, WorkstationProfile> workstations = [];
    private readonly Dictionary<Guid, Enrollment> enrollments = [];
    private readonly HashSet<Guid> boundMachines = [];

    public static CloudState Load(string seedFile) =>
        new(JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedFile), new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })
            ?? throw new InvalidDataException("The seed file is empty."));

    public static IResult Error(int status, string message) => Results.Json(new { error = new { message } }, statusCode: status);

    private static IResult Detail(int status, string detail) => Results.Json(new { detail }, statusCode: status);

    private static string NewSecret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    private IEnumerable<SeedBranch> EligibleBranches => seed.Branches.Where(branch => branch.IsActive);

    public IResult Login(string? labCode, LoginRequest login)
    {
        var user = labCode == seed.LabCode
            ? seed.Users.FirstOrDefault(candidate => candidate.Username == login.Username && candidate.Password == login.Password)
            : null;
        if (user is null)
        {
            return Error(401, "The lab code, username or password is not correct.");
        }

        Console.WriteLine($"sign-in: {user.Username}{(user.PasswordChangeRequired ? " (password change required)" : string.Empty)}");
        if (user.PasswordChangeRequired)
        {
            return Results.Json(new LoginResponse(null, true, null));
        }

        var token = NewSecret();
        lock (gate)
        {
            labCodeByToken[token] = seed.LabCode;
        }

        return Results.Json(new LoginResponse(token, false, new LoginUser(user.Id, user.Username)));
    }

    public bool IsSignedIn(HttpRequest request)
    {
        var authorization = request.Headers.Authorization.ToString();
        lock (gate)
        {
            return authorization.StartsWith("Bearer ", StringComparison.Ordinal)
                && labCodeByToken.TryGetValue(authorization["Bearer ".Length..], out var labCode)
                && request.Headers["X-Tenant"] == labCode;
        }
    }

    public IResult GetWorkstation(Guid id)
    {
        lock (gate)
        {
            return workstations.TryGetValue(id, out var profile) ? Results.Json(profile) : Error(404, "No workstation profile has been saved.");
        }
    }

    public IResult SaveWorkstation(Guid id, WorkstationProfileUpsert profile)
    {
        if (!CloudConfigurationValues.IsUpdateChannel(profile.UpdateChannel) || !CloudConfigurationValues.IsDiagnosticsLevel(profile.DiagnosticsLevel))
        {
            return Detail(422, "The update channel or diagnostics level is not supported.");
        }

        lock (gate)
        {
            var revision = workstations.TryGetValue(id, out var current) ? current.Revision + 1 : 1;
            var saved = new WorkstationProfile(id, profile.WorkstationName, profile.Platform, profile.Architecture, profile.AppVersion, profile.UpdateChannel, profile.DiagnosticsLevel, revision, DateTimeOffset.UtcNow);
            workstations[id] = saved;
            return Results.Json(saved);
        }
    }

    public IResult ListBranches() =>
        Results.Json(EligibleBranches.Select(branch => new BranchOption(branch.Id, branch.Name, branch.IsPrimary, branch.IsActive)).ToArray());

    public IResult ListMachines(Guid branchId)
    {
        lock (gate)
        {
            return Results.Json(EligibleBranches
                .Where(branch => branch.Id == branchId)
                .SelectMany(branch => branch.Machines, (branch, machine) => new BranchMachineOption(
                    machine.Id, branch.Id, machine.DisplayName, machine.Manufacturer, machine.ModelName, machine.SerialNumber, !boundMachines.Contains(machine.Id)))
                .ToArray());
        }
    }

    public IResult Enroll(BridgeEnrollmentCreate request)
    {
        var branch = EligibleBranches.FirstOrDefault(candidate => candidate.Id == request.BranchId);
        if (branch is null)
        {
            return Error(409, "The branch is not eligible for a Bridge.");
        }

        var enrollment = new Enrollment(Guid.NewGuid(), request.WorkstationId, branch, NewSecret());
        lock (gate)
        {
            enrollments[enrollment.Id] = enrollment;
        }

        Console.WriteLine($"enrollment: Bridge {enrollment.Id} on {branch.Name} ({request.Platform} {request.Architecture}, {request.AppVersion})");
        return Results.Json(CredentialResponse(enrollment));
    }

    public IResult UpdateMode(Guid id, string operatingMode)
    {
        if (!BridgeOperatingModes.All.Contains(operatingMode))
        {
            return Detail(422, $"'{operatingMode}' is not a Bridge operating mode.");
        }

        lock (gate)
        {
            if (!enrollments.TryGetValue(id, out var enrollment))
            {
                return Error(404, "The Bridge enrollment does not exist.");
            }

            if (enrollment.OperatingMode != operatingMode)
            {
                enrollment.OperatingMode = operatingMode;
                enrollment.Revision++;
            }

            return Results.Json(new BridgeEnrollmentStateResponse(enrollment.Id, enrollment.Branch.Id, enrollment.Status, enrollment.OperatingMode));
        }
    }

    public IResult Rotate(Guid id)
    {
        lock (gate)
        {
            if (!enrollments.TryGetValue(id, out var enrollment))
            {
                return Error(404, "The Bridge enrollment does not exist.");
            }

            enrollment.Credential = NewSecret();
            return Results.Json(CredentialResponse(enrollment));
        }
    }

    public IResult Bind(MachineBindingCreateRequest request)
    {
        lock (gate)
        {
            if (!enrollments.TryGetValue(request.BridgeEnrollmentId, out var enrollment))
            {
                return Error(404, "The Bridge enrollment does not exist.");
            }

            var machine = enrollment.Branch.Machines.FirstOrDefault(candidate => candidate.Id == request.BranchMachineId);
            if (machine is null || !boundMachines.Add(machine.Id))
            {
                return Error(409, "The machine is not available on this Bridge's branch.");
            }

            var binding = new MachineBindingSnapshot(
                Guid.NewGuid(), machine.Id, enrollment.Branch.Id, machine.DisplayName, machine.Manufacturer, machine.ModelName,
                request.DriverId, request.DriverVersion, AnalyzerConnectionConfiguration.Hl7Mllp, "active", true,
                new MappingMetadataSnapshot(Guid.NewGuid(), 1, DateTimeOffset.UtcNow));
            enrollment.Bindings.Add(binding);
            enrollment.Revision++;
            Console.WriteLine($"binding: {machine.DisplayName} ({machine.SerialNumber}) to Bridge {enrollment.Id}");
            return Results.Json(new MachineBindingResponse(
                binding.Id, enrollment.Id, machine.Id, binding.BranchId, binding.MachineName, binding.Manufacturer, binding.ModelName,
                binding.DriverId, binding.DriverVersion, binding.Protocol, binding.Status, binding.AcquisitionEnabled));
        }
    }

    public IResult GetConfiguration(HttpRequest request) =>
        WithDevice(request, enrollment => Results.Json(new BridgeConfigurationSnapshot(
            enrollment.Id, enrollment.Branch.Id, enrollment.Branch.Name, enrollment.OperatingMode, enrollment.Revision, enrollment.Bindings.ToArray())));

    public IResult Heartbeat(HttpRequest request, BridgeHeartbeatRequest heartbeat) =>
        WithDevice(request, enrollment =>
        {
            Console.WriteLine($"heartbeat: Bridge {enrollment.Id}, {heartbeat.Machines.Count} machine(s), {heartbeat.PendingCount} pending");
            return Results.Json(new BridgeHeartbeatResponse(true, DateTimeOffset.UtcNow, 60));
        });

    public IResult Ingest(HttpRequest request, DeviceIngestRequest result) =>
        WithDevice(request, enrollment =>
        {
            if (!enrollment.Bindings.Any(binding => binding.Id == result.MachineBindingId))
            {
                return Error(409, "The result names a machine binding this Bridge does not hold.");
            }

            var status = "duplicate";
            if (!enrollment.ResultIdByHash.TryGetValue(result.MessageHash, out var id))
            {
                (id, status) = (Guid.NewGuid(), "accepted");
                enrollment.ResultIdByHash[result.MessageHash] = id;
            }

            Console.WriteLine($"result: sample {result.SampleNumber}, {result.Observations.Count} observation(s), {status}");
            return Results.Json(new DeviceIngestResponse(id, status));
        });

    private IResult WithDevice(HttpRequest request, Func<Enrollment, IResult> action)
    {
        var authorization = request.Headers.Authorization.ToString();
        lock (gate)
        {
            var enrollment = authorization.StartsWith(DevicePrefix, StringComparison.Ordinal)
                ? enrollments.Values.FirstOrDefault(candidate => candidate.Credential == authorization[DevicePrefix.Length..])
                : null;
            return enrollment is null ? Error(401, "The Bridge device credential is not valid.") : action(enrollment);
        }
    }

    private static BridgeEnrollmentCredentialResponse CredentialResponse(Enrollment enrollment) =>
        new(enrollment.Id, enrollment.WorkstationId, enrollment.Branch.Id, enrollment.Branch.Name, enrollment.Status, enrollment.OperatingMode, enrollment.Credential);

    private sealed class Enrollment(Guid id, Guid workstationId, SeedBranch branch, string credential)
    {
        public Guid Id { get; } = id;
        public Guid WorkstationId { get; } = workstationId;
        public SeedBranch Branch { get; } = branch;
        public string Status { get; } = "active";
        public string Credential { get; set; } = credential;
        public string OperatingMode { get; set; } = BridgeOperatingModes.Setup;
        public long Revision { get; set; } = 1;
        public List<MachineBindingSnapshot> Bindings { get; } = [];
        public Dictionary<string, Guid> ResultIdByHash { get; } = new(StringComparer.Ordinal);
    }
}
