/*
 * Records shared by the store: file or folder items with optional metadata, listing pages with a
 * continuation token, and search results with a truncation flag.
 */
using System.Text.Json.Serialization;

namespace Norvavan.Cloud;

/// <summary>
/// Serializes in JSON as the member name rather than a number.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CloudItemKind
{
    File,
    Folder
}

public sealed record CloudItem(
    string Root,
    string Path,
    string Name,
    CloudItemKind Kind,
    long? Size = null,
    DateTimeOffset? Modified = null,
    string ETag = null,
    string VersionId = null,
    string ContentType = null,
    IReadOnlyDictionary<string,string> Metadata = null);

/// <summary>
/// A null NextToken marks the last page.
/// </summary>
public sealed record CloudPage(IReadOnlyList<CloudItem> Items, string NextToken);

public sealed record SearchResult(IReadOnlyList<CloudItem> Items, bool Truncated);
