/*
 * Declares the JSON shapes for an external service: a generic reply envelope, the login request
 * and reply, branch records, and notices that chip codes were added to or removed from a branch.
 * JsonPropertyName pins every key, so renaming a C# property leaves the wire format unchanged.
 */
using System.Text.Json.Serialization;

namespace ZalleRen.Models;

public sealed class GalmevelEnvelope<T>
{
    /// <summary>
    /// The envelope, login and branch types use hyphenated keys such as status-code. The chip
    /// messages use camelCase keys like branchId. Each key must match the JSON it is read from.
    /// </summary>
    [JsonPropertyName("status-code")]
    public int StatusCode { get; set; }

    [JsonPropertyName("data")]
    public T? Data { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}

public sealed class GalmevelLoginRequest
{
    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    [JsonPropertyName("password")]
    public string Password { get; set; } = string.Empty;
}

public sealed class GalmevelLoginData
{
    [JsonPropertyName("user-name")]
    public string? UserName { get; set; }

    [JsonPropertyName("role")]
    public string? Role { get; set; }

    [JsonPropertyName("branch-ids")]
    public List<string>? BranchIds { get; set; }

    [JsonPropertyName("account-id")]
    public string? AccountId { get; set; }

    /// <summary>
    /// Non-nullable strings start empty, so a reply that omits access-token yields an empty token
    /// rather than null.
    /// </summary>
    [JsonPropertyName("access-token")]
    public string AccessToken { get; set; } = string.Empty;
}

public sealed class GalmevelBranch
{
    [JsonPropertyName("address")]
    public string? Address { get; set; }

    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
}

public sealed class ChipsDeletedMessage
{
    [JsonPropertyName("at")]
    public DateTime At { get; set; }

    [JsonPropertyName("branchId")]
    public string BranchId { get; set; } = string.Empty;

    [JsonPropertyName("chipCodes")]
    public List<string> ChipCodes { get; set; } = new();
}

public sealed class ChipsAddedMessage
{
    [JsonPropertyName("at")]
    public DateTime At { get; set; }

    [JsonPropertyName("branchId")]
    public string BranchId { get; set; } = string.Empty;

    [JsonPropertyName("chipCodes")]
    public List<string> ChipCodes { get; set; } = new();
}
