using Norvavan.Cloud;

namespace Zenvador.Core.Cloud;

/// <summary>
/// The provider menu, read from a providers file. A file that fails to read is treated as no file at all, because the menu is
/// not worth failing startup over.
/// </summary>
public static class CloudPresets
{
    /// <summary>
    /// The id of the catch-all, which Load always appends last.
    /// </summary>
    public const string OtherId = "other";

    /// <summary>
    /// The menu, alphabetical, with the catch-all last. Covers the shapes the account form has a place for: a single region, and a
    /// hostname ending in a region. A service still asking for another placeholder gets an empty endpoint from EndpointFor.
    /// </summary>
    public static IReadOnlyList<ProviderPreset> Load(string? providersJson)
    {
        List<ProviderPreset> presets = [];
        if (providersJson is not null && File.Exists(providersJson))
            try
            {
                // Sorted case-insensitively so names with different casing sit together.
                presets.AddRange(ProviderPresets.Load(providersJson).Values.OrderBy(p => p.Name,
                    StringComparer.OrdinalIgnoreCase));
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException
                                           or KeyNotFoundException or InvalidOperationException)
            {
                // An unreadable file leaves only the catch-all.
            }

        // Added after the file's entries, so it is always last and present even with no file.
        presets.Add(new ProviderPreset(OtherId, "Other S3-compatible", "s3", "compatible_by_protocol", null, null,
            S3Addressing.Virtual, "Any service that speaks the S3 protocol over https."));
        return presets;
    }

    /// <summary>
    /// An unknown id falls back to the last preset, the catch-all, so this never returns null.
    /// </summary>
    public static ProviderPreset Find(IReadOnlyList<ProviderPreset> presets, string id) =>
        presets.FirstOrDefault(p => p.Id == id) ?? presets[^1];

    /// <summary>The endpoint for a region, or empty when the rest of the endpoint still has to be typed.</summary>
    public static string EndpointFor(ProviderPreset p, string region)
    {
        var template = p.EndpointTemplate ?? "";
        if (template.Length == 0) return "";
        // A blank region leaves the placeholder in, and the check below then returns empty.
        var endpoint = region.Trim().Length > 0 ? template.Replace("<region>", region.Trim()) : template;
        // Any placeholder still left means the user must type the rest, e.g. a template holding an
        // account id.
        return endpoint.Contains('<') ? "" : endpoint;
    }

    /// <summary>The provider's own region to fill in, empty when there is none.</summary>
    public static string DefaultRegion(ProviderPreset p)
    {
        var region = (p.Region ?? "").Trim();
        // A region holding a space or semicolon is a note or a list, not one region to fill in.
        return region.Length > 0 && !region.Contains(' ') && !region.Contains(';') ? region : "";
    }

    /// <summary>A region note written as words, capitalized and ended with a period, or empty when it is a plain region.</summary>
    public static string RegionHint(ProviderPreset p)
    {
        var region = (p.Region ?? "").Trim();
        // Non-empty is guaranteed below: a region with a space has at least one character.
        if (!region.Contains(' ')) return "";
        return char.ToUpperInvariant(region[0]) + region[1..] + ".";
    }

    /// <summary>
    /// Anything but Path, including unset values, falls back to Virtual.
    /// </summary>
    public static S3Addressing DefaultAddressing(ProviderPreset p) =>
        p.Addressing == S3Addressing.Path ? S3Addressing.Path : S3Addressing.Virtual;
}
