namespace Zenvador.Core.Archive;

using System.Text.Json.Serialization;

/// <summary>One plan from <c>GET /api/plans</c>, storage in bytes.</summary>
public sealed record Plan(
	[property: JsonPropertyName("id")] string Id,
	[property: JsonPropertyName("name")] string Name,
	[property: JsonPropertyName("storage_bytes")] long StorageBytes);

/// <summary>
/// The device's archive state, from <c>GET /api/desktop/archive</c>:
/// its plan, whether a card is on file, and which bucket holds its archive.
/// </summary>
public sealed record ArchiveStatus(string? Plan, bool CardOnFile, string? Bucket);
