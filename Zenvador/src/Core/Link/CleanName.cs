using System.Text;
using System.Text.RegularExpressions;

namespace Zenvador.Core.Link;

/// <summary>Makes a file name from another device safe to write on Windows.</summary>
public static class CleanName
{
    /// <summary>Longest name, in UTF-8 bytes.</summary>
    private const int MaxBytes = 200;
    /// <summary>
    /// Slashes are missing from this list because Split in Clean has already removed every path
    /// part before the last.
    /// </summary>
    private const string Bad = ":*?\"<>|";
    private static readonly Regex Reserved = new(@"^(con|prn|aux|nul|com[1-9]|lpt[1-9])(\..*)?$", RegexOptions.IgnoreCase);

    public static string Clean(string? raw)
    {
        // Keeps only the last path segment, so '../../x.txt' and 'a\b\c.txt' become 'x.txt' and
        // 'c.txt'; null becomes empty.
        string name = (raw ?? "").Split('/', '\\').Last();
        // Control characters, DEL and Windows-invalid characters each become '-', one for one, so
        // the length stays the same.
        name = new string(name.Select(c => c < ' ' || c == 127 || Bad.Contains(c) ? '-' : c).ToArray());
        // Leading dots are stripped, so '..' and '.env' lose them; trailing dots and spaces are
        // trimmed because Windows drops them silently.
        name = name.Trim().TrimStart('.').TrimEnd('.', ' ');
        // Reserved device names, with or without an extension, get a prefix.
        if (Reserved.IsMatch(name)) name = "_" + name;
        // Truncation comes after the reserved check; the prefix adds one byte that the cut still
        // counts.
        name = Cut(name);
        // A name that cleaned down to nothing becomes 'File'.
        return name.Length > 0 ? name : "File";
    }

    /// <summary>'report.pdf' -> 'report 2.pdf' -> 'report 3.pdf', until one is free.</summary>
    public static string Unique(string name, Func<string, bool> taken)
    {
        // The callback decides; with a callback that always says taken, the loop never ends.
        if (!taken(name)) return name;
        for (int n = 2; ; n++)
        {
            // The number goes to Cut as a tag it keeps whole, so a name at the limit loses stem
            // bytes, not the suffix: a 200-byte name keeps ' 2.pdf' whole.
            string candidate = Cut(name, $" {n}");
            if (!taken(candidate)) return candidate;
        }
    }

    /// <summary>UTF-8 bytes, so a multi-byte name cannot go past the limit; <paramref name="tag" /> goes whole between stem and extension.</summary>
    private static string Cut(string name, string tag = "")
    {
        (string stem, string ext) = Split(name);
        if (Encoding.UTF8.GetByteCount(name + tag) <= MaxBytes) return stem + tag + ext;
        // Extensions up to 99 bytes are kept whole; longer ones are dropped to leave room for the
        // stem.
        string keep = Encoding.UTF8.GetByteCount(ext) < 100 ? ext : "";   // a very long extension is dropped
        int budget = MaxBytes - Encoding.UTF8.GetByteCount(keep + tag);
        var sb = new StringBuilder();
        int used = 0;
        // Works in runes so a surrogate pair or multi-byte character is never split.
        foreach (Rune r in stem.EnumerateRunes())
        {
            if (used + r.Utf8SequenceLength > budget) break;
            sb.Append(r.ToString()); used += r.Utf8SequenceLength;
        }
        // Trimming here can shorten the name further but never lengthens it.
        return sb.ToString().TrimEnd('.', ' ') + tag + keep;
    }

    /// <summary>A leading dot is the name, not an extension: '.env' has no stem, 'report.pdf' does.</summary>
    private static (string Stem, string Ext) Split(string name)
    {
        int dot = name.LastIndexOf('.');
        // dot > 0 keeps a leading-dot name whole, and 'a.' splits into stem 'a' and extension '.'.
        return dot > 0 ? (name[..dot], name[dot..]) : (name, "");
    }
}
