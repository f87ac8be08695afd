using System.Text.Json;

namespace Zenvador.Core.Archive;

/// <summary>
/// The only addresses the embedded page may load, and the rule that decides which
/// window messages count as the user leaving.
/// </summary>
public static class SpaceHost
{
    public const string PageUrl = "https://app.portal.example/#/app/space";
    public const string Origin = "app.portal.example";

    // Stripe and hCaptcha frames are served off one of these roots.
    static readonly string[] Suffixes = ["stripe.com", "stripe.network", "hcaptcha.com"];

    /// <summary>
    /// Allows about:, blob: and data: documents, and https on the default port to the
    /// page's own origin or any host under one of the framed roots.
    /// </summary>
    public static bool Allowed(Uri uri)
    {
        if (uri is null) return false;
        if (uri.Scheme is "about" or "blob" or "data") return true;
        // Any other scheme, plain http, or an explicit non-default port is refused.
        if (uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort) return false;

        // IdnHost gives the punycode form, so look-alike Unicode hosts cannot match a root by
        // display text.
        var host = uri.IdnHost.ToLowerInvariant();
        if (host == Origin) return true;
        foreach (var s in Suffixes)
            if (host == s || host.EndsWith("." + s, StringComparison.Ordinal)) return true;
        return false;
    }

    public static bool Allowed(string url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) && Allowed(uri);

    /// <summary>
    /// True when a message comes from the Space page's own origin.
    /// </summary>
    public static bool FromPage(string source)
        => Uri.TryCreate(source, UriKind.Absolute, out var uri)
           && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort
           && uri.IdnHost.Equals(Origin, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Replies to the Space's handoff request with the link's existing credential.
    /// </summary>
    public static string TokenMessage(string token)
        => JsonSerializer.Serialize(new { token });

    /// <summary>
    /// Returns SpaceMessage.None for anything it does not recognise, so a page that
    /// changes shape can only mean we stay put, never that we close with whatever a
    /// changed message happens to carry.
    /// </summary>
    public static SpaceMessage Read(string? json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json ?? "");
            var r = doc.RootElement;
            // A message sent as a JSON string holding JSON is unwrapped and read again.
            if (r.ValueKind == JsonValueKind.String) return Read(r.GetString());
            if (r.ValueKind != JsonValueKind.Object) return SpaceMessage.None;

            // Only a literal true counts; "true" as a string or 1 is ignored. Checks run in this
            // order, so ready wins when several are set.
            if (True(r, "ready")) return SpaceMessage.Ready;
            if (True(r, "done")) return SpaceMessage.Done;
            if (True(r, "close")) return SpaceMessage.Close;

            if (r.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                return e.GetString() == "signed_out" ? SpaceMessage.SignedOut : SpaceMessage.Error;

            return SpaceMessage.None;
        }
        catch (JsonException) { return SpaceMessage.None; }
    }

    static bool True(JsonElement r, string name)
        => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}
