/*
 * Wraps a found file in display-ready properties for a search results list: a drive label, a
 * summary of location, size and date, the first matching line with highlight ranges shifted to fit
 * that line's shown text, and an icon glyph picked from the folder flag or the file kind. Every
 * property is computed again from the wrapped FoundFile each time it is read.
 */
using Microsoft.UI.Xaml;
using Zenvador.Core;

namespace Zenvador.Pages;

/// <summary>A FoundFile dressed for the finder list: icon glyph, where, when.</summary>
public sealed class SearchHit(FoundFile f)
{
    public FoundFile File { get; } = f;
    public string Path => File.Path;
    public string Name => File.Name;
    /// <summary>
    /// GetPathRoot gives a root such as "C:\", which becomes "C:"; a null root becomes an empty
    /// string.
    /// </summary>
    public string Drive => System.IO.Path.GetPathRoot(File.Path)?.TrimEnd('\\') ?? "";

    public string Where
    {
        get
        {
            string dir = System.IO.Path.GetDirectoryName(File.Path) ?? "";
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // A directory under the user profile is shown relative to it, so the profile's Docs
            // subfolder becomes "Your folder\Docs" and then "Your folder › Docs"; trimming removes
            // the dangling arrow that a root such as "C:\" would leave.
            string pretty = dir.StartsWith(home, StringComparison.OrdinalIgnoreCase)
                ? "Your folder" + dir[home.Length..] : dir;
            var parts = new List<string>
            {
                pretty.Replace("\\", " › ").TrimEnd(' ', '›'),
            };
            // Size is listed only for files, and the match count is added only when there is more
            // than one.
            if (!File.IsFolder)
                parts.Add(Bytes.Format(File.Size));
            parts.Add(File.ModifiedUtc.ToLocalTime().ToString("d MMM yyyy"));
            if (File.Count > 1)
                parts.Add($"{File.Count} matching lines");
            return string.Join(" · ", parts);
        }
    }

    public string Line => File.Lines.Count > 0
        ? $"line {File.Lines[0].Number}: {File.Lines[0].Text.Trim()}" : "";
    public Visibility LineVisibility =>
        File.Lines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Segoe Fluent Icons glyphs: folder / document / image / video.</summary>
    public string Glyph => File.IsFolder ? "\uE8B7" : File.Kind switch
    {
        FileKind.Document => "\uE8A5",
        FileKind.Image => "\uEB9F",
        FileKind.Video => "\uE714",
        FileKind.Audio => "\uE8D6",
        FileKind.Archive or FileKind.Installer => "\uE7B8",
        FileKind.Code => "\uE943",
        _ => "\uE7C3",
    };

    public IEnumerable<(int Start, int Length)> LineHighlights
    {
        get
        {
            if (File.Lines.Count == 0)
                yield break;
            var line = File.Lines[0];
            // "line N: " prefix shifts the highlight offsets
            int prefix = $"line {line.Number}: ".Length;
            int trimmed = line.Text.Length - line.Text.TrimStart().Length;
            int shift = prefix - trimmed;
            foreach (var (s, l) in line.Highlights)
                if (s + shift >= 0)
                    yield return (s + shift, l);
        }
    }
}
