// A stand-in for the ZaldaLor cloud, written for running and testing ZaldaLorApiClient on this
// machine. It serves the twelve routes the client calls, on in-memory state seeded from seed.json.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Mvc;
using ZaldaLor.Analyzer.Cloud.Models;
using ZaldaLorCloud;

var builder = WebApplication.CreateBuilder(args);
// Only Kestrel runs this: it serves HTTPS with a certificate made at start, whose PEM a client
// process trusts with SSL_CERT_FILE.
builder.WebHost.ConfigureKestrel(kestrel =>
{
    var certificate = CreateCertificate(builder.Configuration["CertificateFile"] ?? Path.Combine(Path.GetTempPath(), "zaldalor-cloud.pem"));
    kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate);
});
var app = builder.Build();
var cloud = CloudState.Load(app.Configuration["Seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));

app.MapPost("api/v1/auth/login", ([FromHeader(Name = "X-Tenant")] string? labCode, LoginRequest login) => cloud.Login(labCode, login));

var user = app.MapGroup("api/v1/analyzer").AddEndpointFilter((context, next) =>
    cloud.IsSignedIn(context.HttpContext.Request) ? next(context) : ValueTask.FromResult<object?>(CloudState.Error(401, "Sign in to ZaldaLor first.")));
user.MapGet("workstations/{id:guid}", (Guid id) => cloud.GetWorkstation(id));
user.MapPut("workstations/{id:guid}", (Guid id, WorkstationProfileUpsert profile) => cloud.SaveWorkstation(id, profile));
user.MapGet("eligible-branches", () => cloud.ListBranches());
user.MapGet("available-machines", ([FromQuery(Name = "branch_id")] Guid branchId) => cloud.ListMachines(branchId));
user.MapPost("bridges", (BridgeEnrollmentCreate enrollment) => cloud.Enroll(enrollment));
user.MapPatch("bridges/{id:guid}", (Guid id, BridgeEnrollmentUpdate update) => cloud.UpdateMode(id, update.OperatingMode));
user.MapPost("bridges/{id:guid}/rotate", (Guid id) => cloud.Rotate(id));
user.MapPost("machines", (MachineBindingCreateRequest binding) => cloud.Bind(binding));

app.MapGet("api/v1/analyzer/device/configuration", (HttpRequest request) => cloud.GetConfiguration(request));
app.MapPost("api/v1/analyzer/device/heartbeat", (HttpRequest request, BridgeHeartbeatRequest heartbeat) => cloud.Heartbeat(request, heartbeat));
app.MapPost("api/v1/analyzer/device/ingest", (HttpRequest request, DeviceIngestRequest result) => cloud.Ingest(request, result));

app.Run();

static X509Certificate2 CreateCertificate(string pemFile)
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("localhost");
    names.AddIpAddress(IPAddress.Loopback);
    request.CertificateExtensions.Add(names.Build());
    var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    File.WriteAllText(pemFile, certificate.ExportCertificatePem());
    return certificate;
}
