/*
 * Defines S3 credential and connection records, a profile check and a loader that turns an S3
 * provider catalog file into presets. Validate throws CloudException with InvalidConfig when an
 * endpoint or required field fails its rules. Load reads the JSON catalog, keeps only rows whose
 * protocol is "s3", maps each addressing string to S3Addressing and returns the presets keyed by
 * id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Norvavan.Cloud;

/// <summary>Resolved S3 credentials. Values stay outside ordinary config JSON.</summary>
public sealed record CloudCredential(string AccessKeyId, string SecretAccessKey, string? SessionToken = null);

/// <summary>Generic S3 connection options. Provider names are display labels only.</summary>
public sealed record S3ConnectionConfig(
    string Provider,
    Uri Endpoint,
    string Region,
    string CredentialReference,
    string SigningRegion = null!,
    S3Addressing Addressing = S3Addressing.Path,
    string Root = null!,
    string SessionTokenReference = null!,
    bool AllowInsecureHttp = false)
{
    /// <summary>Reject insecure or incomplete profiles before constructing a client.</summary>
    public void Validate()
    {
        if (Endpoint.Scheme != Uri.UriSchemeHttps && (!AllowInsecureHttp || !Endpoint.IsLoopback))
            throw new CloudException(CloudErrorCode.InvalidConfig, "HTTPS is required; HTTP is allowed only for an explicit loopback development endpoint.");
        // Whitespace-only values count as missing.
        if (string.IsNullOrWhiteSpace(Region) || string.IsNullOrWhiteSpace(CredentialReference))
            throw new CloudException(CloudErrorCode.InvalidConfig, "Region and credential reference are required.");
    }
}

/// <summary>Catalog-backed setup template from providers.json.</summary>
public sealed record ProviderPreset(
    string Id,
    string Name,
    string Protocol,
    string Classification,
    [property: System.Text.Json.Serialization.JsonPropertyName("endpoint_template")] string? EndpointTemplate,
    string? Region,
    S3Addressing? Addressing,
    string Caveats);

/// <summary>Loads S3-family presets from the provider catalog.</summary>
public static class ProviderPresets
{
    /// <summary>Load the S3 presets from a providers.json file, keyed by id.</summary>
    public static IReadOnlyDictionary<string, ProviderPreset> Load(string providersJson)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(providersJson));
        var result = new Dictionary<string, ProviderPreset>(StringComparer.Ordinal);
        // A row without a "protocol" property makes GetProperty throw. Rows for other protocols
        // are skipped.
        foreach (var row in doc.RootElement.GetProperty("providers").EnumerateArray().Where(row => row.GetProperty("protocol").GetString() == "s3"))
        {
            // A null or unrecognized value maps to Unknown instead of failing.
            var addressing = row.GetProperty("addressing").GetString() switch
            {
                "path" => S3Addressing.Path,
                "virtual" => S3Addressing.Virtual,
                "both" => S3Addressing.Both,
                _ => S3Addressing.Unknown,
            };
            // Ids compare ordinally, so they are case-sensitive, and a later row with the same id
            // replaces the earlier one. A JSON null in caveats becomes an empty string.
            result[row.GetProperty("id").GetString()!] = new(
                row.GetProperty("id").GetString()!,
                row.GetProperty("name").GetString()!,
                "s3",
                row.GetProperty("classification").GetString()!,
                row.GetProperty("endpoint_template").ValueKind == JsonValueKind.Null ? null : row.GetProperty("endpoint_template").GetString(),
                row.GetProperty("region").ValueKind == JsonValueKind.Null ? null : row.GetProperty("region").GetString(),
                addressing,
                row.GetProperty("caveats").GetString() ?? "");
        }
        return result;
    }
}
