using System.Text.Json.Serialization;

namespace Zenvador.Core.Archive;

/// <summary>
/// What the browser was asked to confirm and where to send it.
/// </summary>
public sealed record LinkStart(
    [property: JsonPropertyName("device_code")] string DeviceCode,
    [property: JsonPropertyName("user_code")] string UserCode,
    [property: JsonPropertyName("verify_url")] string VerifyUrl,
    [property: JsonPropertyName("interval")] int Interval,
    [property: JsonPropertyName("expires_in")] int ExpiresIn);

/// <summary>
/// Token and Email are null unless the poll state carries them.
/// </summary>
public sealed record LinkPoll(
    LinkState State,
    string? Token = null,
    string? Email = null);
