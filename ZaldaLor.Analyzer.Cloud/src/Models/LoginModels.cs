using System.Text.Json.Serialization;

namespace ZaldaLor.Analyzer.Cloud.Models;

/// <summary>
/// Request body for signing in to a lab.
/// </summary>
public sealed record LoginRequest(
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("password")] string Password);

/// <summary>
/// Sign-in answer; the token and user are absent while a password change is required.
/// </summary>
public sealed record LoginResponse(
    [property: JsonPropertyName("access_token")] string? AccessToken,
    [property: JsonPropertyName("password_change_required")] bool PasswordChangeRequired,
    [property: JsonPropertyName("user")] LoginUser? User);

public sealed record LoginUser(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("username")] string Username);
