/*
 * Wraps the ZaldaLor HTTP API for the analyzer. It covers user-session calls for sign-in,
 * workstation profiles, bridge enrollments, branches and machine bindings, and device calls a
 * bridge makes with its own credential for configuration, heartbeats and result ingest. Each
 * public method builds its request through CreateRequest (tenant header plus optional bearer
 * token) or CreateDeviceRequest (Device authorization, no tenant); both first pass the base URL
 * through ValidateBaseUrl. The response then goes to ReadAsync, which turns a non-success status
 * into ZaldaLorApiException using the message ReadErrorAsync finds in the body, and otherwise
 * deserializes the JSON with the shared options. No state is kept beyond the injected HttpClient,
 * so the base URL, tenant and credentials are passed on every call.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ZaldaLor.Analyzer.Cloud.Models;
using ZaldaLor.Analyzer.Core.Models;

namespace ZaldaLor.Analyzer.Cloud;

public sealed class ZaldaLorApiClient
{
    /// <summary>
    /// Web defaults write camelCase names and match property names case-insensitively when reading;
    /// types such as BridgeEnrollmentCreate set their own snake_case names with JsonPropertyName,
    /// which takes precedence.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Supplied by the caller and not disposed by this class; every request in this client goes out
    /// through it.
    /// </summary>
    private readonly HttpClient httpClient;

    public ZaldaLorApiClient(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<LoginResponse> LoginAsync(
        string baseUrl,
        string tenantSlug,
        string username,
        string password,
        CancellationToken cancellationToken = default)
    {
        // No access token is passed, so CreateRequest adds no Authorization header; the tenant
        // slug still goes out in X-Tenant.
        using var request = CreateRequest(
            HttpMethod.Post,
            baseUrl,
            "api/v1/auth/login",
            tenantSlug,
            accessToken: null);
        request.Content = JsonContent.Create(new LoginRequest(username, password), options: JsonOptions);

        // ResponseHeadersRead returns as soon as the headers arrive, and ReadAsync then streams
        // the body; the using declaration keeps the response open until that read has finished.
        using var response = await httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        var result = await ReadAsync<LoginResponse>(response, cancellationToken).ConfigureAwait(false);
        // A response that asks for a password change is returned even without a user or token, so
        // callers must check PasswordChangeRequired before using AccessToken. Otherwise a missing
        // user or a blank token is reported as 401, even though the server answered with a success
        // status.
        if (!result.PasswordChangeRequired && (result.User is null || string.IsNullOrWhiteSpace(result.AccessToken)))
        {
            throw new ZaldaLorApiException(System.Net.HttpStatusCode.Unauthorized, "ZaldaLor did not return a usable sign-in session.");
        }

        return result;
    }

    public async Task<WorkstationProfile?> GetWorkstationAsync(
        string baseUrl,
        string tenantSlug,
        string accessToken,
        Guid installationId,
        CancellationToken cancellationToken = default)
    {
        // The D format writes the GUID as hyphenated hex digits with no braces, which keeps it a
        // single path segment.
        using var request = CreateRequest(
            HttpMethod.Get,
            baseUrl,
            $"api/v1/analyzer/workstations/{installationId:D}",
            tenantSlug,
            accessToken);
        using var response = await httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        // A missing profile is an expected outcome here, so 404 becomes null before ReadAsync,
        // which would throw for any non-success status.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }

        return await ReadAsync<WorkstationProfile>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<WorkstationProfile> SaveWorkstationAsync(
        string baseUrl,
        string tenantSlug,
        string accessToken,
        Guid installationId,
        WorkstationProfileUpsert profile,
        CancellationToken cancellationToken = default)
    {
        // PUT to the same address that GetWorkstationAsync reads, returning the profile as the
        // server sends it back; unlike that method, a 404 here is thrown as ZaldaLorApiException.
        using var request = CreateRequest(
            HttpMethod.Put,
            baseUrl,
            $"api/v1/analyzer/workstations/{installationId:D}",
            tenantSlug,
            accessToken);
        request.Content = JsonContent.Create(profile, options: JsonOptions);
        using var response = await httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        return await ReadAsync<WorkstationProfile>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<DeviceIngestResponse> IngestAnalyzerResultAsync(
        string baseUrl,
        string deviceCredential,
        AnalyzerResult result,
        CancellationToken cancellationToken = default)
    {
        // Only this device call checks the credential before building the request, so a blank
        // value fails with ArgumentException before any network traffic.
        if (string.IsNullOrWhiteSpace(deviceCredential))
        {
            throw new ArgumentException("A Bridge device credential is required.", nameof(deviceCredential));
        }

        using var request = CreateDeviceRequest(
            HttpMethod.Post,
            baseUrl,
            "api/v1/analyzer/device/ingest",
            deviceCredential);
        // DeviceIngestRequest.From maps the analyzer result into the payload; device requests
        // carry no X-Tenant header, so the credential is the only identity on the request.
        request.Content = JsonContent.Create(DeviceIngestRequest.From(result), options: JsonOptions);
        using var response = await httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        return await ReadAsync<DeviceIngestResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<BridgeEnrollmentCredentialResponse> CreateBridgeEnrollmentAsync(
        string baseUrl,
        string tenantSlug,
        string accessToken,
        BridgeEnrollmentCreate enrollment,
        CancellationToken cancellationToken = default)
    {
        // Runs under the signed-in user's bearer token and tenant; RotateBridgeCredentialAsync
        // returns the same credential response type for an existing enrollment.
        using var request = CreateRequest(
            HttpMethod.Post,
            baseUrl,
            "api/v1/analyzer/bridges",
            tenantSlug,
            accessToken);
        request.Content = JsonContent.Create(enrollment, options: JsonOptions);
        using var response = await httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        return await ReadAsync<BridgeEnrollmentCredentialResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<BridgeEnrollmentStateResponse> UpdateBridgeOperatingModeAsync(
        string baseUrl,
        string tenantSlug,
        string accessToken,
        Guid enrollmentId,
        string operatingMode,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(
            HttpMethod.Patch,
            baseUrl,
            $"api/v1/analyzer/bridges/{enrollmentId:D}",
            tenantSlug,
            accessToken);
        // The PATCH body holds only the operating mode, wrapped in BridgeEnrollmentUpdate.
        request.Content = JsonContent.Create(new BridgeEnrollmentUpdate(operatingMode), options: JsonOptions);
        using var response = await httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        return await ReadAsync<BridgeEnrollmentStateResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<BridgeEnrollmentCredentialResponse> RotateBridgeCredentialAsync(
        string baseUrl,
        string tenantSlug,
        string accessToken,
        Guid enrollmentId,
        CancellationToken cancellationToken = default)
    {
        // Sent with no body; the enrollment id in the path alone names which enrollment is
        // rotated.
        using var request = CreateRequest(
            HttpMethod.Post,
            baseUrl,
            $"api/v1/analyzer/bridges/{enrollmentId:D}/rotate",
            tenantSlug,
            accessToken);
        using var response = await httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        return await ReadAsync<BridgeEnrollmentCredentialResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<BranchOption>> ListBranchesAsync(
        string baseUrl,
        string tenantSlug,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(
            HttpMethod.Get,
            baseUrl,
            "api/v1/analyzer/eligible-branches",
            tenantSlug,
            accessToken);
        using var response = await httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        // Arrays implement IReadOnlyList, so the deserialized array is returned directly; a JSON
        // null body throws in ReadAsync rather than giving an empty list.
        return await ReadAsync<BranchOption[]>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<BranchMachineOption>> ListBranchMachinesAsync(
        string baseUrl,
        string tenantSlug,
        string accessToken,
        Guid branchId,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(
            HttpMethod.Get,
            baseUrl,
            "api/v1/analyzer/available-machines?branch_id=" + Uri.EscapeDataString(branchId.ToString("D")),
            tenantSlug,
            accessToken);
        using var response = await httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        return await ReadAsync<BranchMachineOption[]>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<MachineBindingResponse> BindMachineAsync(
        string baseUrl,
        string tenantSlug,
        string accessToken,
        MachineBindingCreateRequest binding,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(
            HttpMethod.Post,
            baseUrl,
            "api/v1/analyzer/machines",
            tenantSlug,
            accessToken);
        request.Content = JsonContent.Create(binding, options: JsonOptions);
        using var response = await httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        return await ReadAsync<MachineBindingResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<BridgeConfigurationSnapshot> GetBridgeConfigurationAsync(
        string baseUrl,
        string deviceCredential,
        CancellationToken cancellationToken = default)
    {
        // Passes the credential to CreateDeviceRequest without a blank check of its own, unlike
        // IngestAnalyzerResultAsync.
        using var request = CreateDeviceRequest(
            HttpMethod.Get,
            baseUrl,
            "api/v1/analyzer/device/configuration",
            deviceCredential);
        using var response = await httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        return await ReadAsync<BridgeConfigurationSnapshot>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<BridgeHeartbeatResponse> SendHeartbeatAsync(
        string baseUrl,
        string deviceCredential,
        BridgeHeartbeatRequest heartbeat,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateDeviceRequest(
            HttpMethod.Post,
            baseUrl,
            "api/v1/analyzer/device/heartbeat",
            deviceCredential);
        request.Content = JsonContent.Create(heartbeat, options: JsonOptions);
        using var response = await httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        return await ReadAsync<BridgeHeartbeatResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Accepts only an absolute HTTPS URL with no user info, query or fragment, and returns it with
    /// exactly one trailing slash on the path. For example, a path of /zl// becomes /zl/, and a
    /// host-only URL, whose path is /, stays /.
    /// </summary>
    public static Uri ValidateBaseUrl(string value)
    {
        // Whitespace around the input is trimmed before parsing; any user info, query string or
        // fragment makes the URL invalid.
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new ArgumentException("Enter a valid ZaldaLor server URL.", nameof(value));
        }

        // Checked after parsing so that a well-formed http URL gets its own message instead of the
        // generic one.
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("ZaldaLor server must use HTTPS.", nameof(value));
        }

        var builder = new UriBuilder(uri);
        // The trailing slash matters because resolving a relative path replaces the base's last
        // segment when no slash ends it: a base of /zl turns api/v1/auth/login into
        // /api/v1/auth/login, while /zl/ gives /zl/api/v1/auth/login.
        builder.Path = builder.Path.TrimEnd('/') + "/";
        return builder.Uri;
    }

    private static HttpRequestMessage CreateRequest(
        HttpMethod method,
        string baseUrl,
        string relativePath,
        string tenantSlug,
        string? accessToken)
    {
        // The lab code is checked before the URL, so a blank tenant is reported even when the URL
        // is also invalid.
        if (string.IsNullOrWhiteSpace(tenantSlug))
        {
            throw new ArgumentException("Lab code is required.", nameof(tenantSlug));
        }

        var baseUri = ValidateBaseUrl(baseUrl);
        // Relative paths carry no leading slash, so they are appended under the base path instead
        // of replacing it.
        var request = new HttpRequestMessage(method, new Uri(baseUri, relativePath));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Trimmed here, so surrounding whitespace in the stored lab code never reaches the header.
        request.Headers.Add("X-Tenant", tenantSlug.Trim());
        // A null or blank token simply leaves Authorization unset; this is how LoginAsync sends an
        // unauthenticated request through the same builder.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        return request;
    }

    private static HttpRequestMessage CreateDeviceRequest(
        HttpMethod method,
        string baseUrl,
        string relativePath,
        string deviceCredential)
    {
        // Same URL validation as CreateRequest, but the credential goes under the custom Device
        // scheme, trimmed, and no X-Tenant header is added.
        var baseUri = ValidateBaseUrl(baseUrl);
        return new HttpRequestMessage(method, new Uri(baseUri, relativePath))
        {
            Headers =
            {
                Accept = { new MediaTypeWithQualityHeaderValue("application/json") },
                Authorization = new AuthenticationHeaderValue("Device", deviceCredential.Trim()),
            },
        };
    }

    /// <summary>
    /// Every public call funnels its response through here, so error handling and deserialization
    /// behave the same for all endpoints.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
        {
            // The body is read for a server message, and the exception keeps the real status code,
            // such as 403 or 409, for callers to branch on.
            var message = await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
            throw new ZaldaLorApiException(response.StatusCode, message);
        }

        // A body of JSON null deserializes to null and is reported with the success status.
        // Malformed JSON surfaces as the JsonException from ReadFromJsonAsync, not as
        // ZaldaLorApiException.
        var result = await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false);
        return result ?? throw new ZaldaLorApiException(response.StatusCode, "ZaldaLor returned an empty or invalid response.");
    }

    /// <summary>
    /// Recognizes two error shapes, tried in order: an error object holding a string message, then
    /// a top-level string detail. Anything else, including a body that is not valid JSON and so
    /// raises the caught JsonException, yields the generic message.
    /// </summary>
    private static async Task<string> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            var root = document.RootElement;
            if (root.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.Object
                && error.TryGetProperty("message", out var message)
                && message.ValueKind == JsonValueKind.String)
            {
                return message.GetString() ?? "ZaldaLor could not complete the request.";
            }

            if (root.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String)
            {
                return detail.GetString() ?? "ZaldaLor could not complete the request.";
            }
        }
        catch (JsonException)
        {
        }

        return "ZaldaLor could not complete the request.";
    }
}
