using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Zenvador.Core;

namespace Zenvador.Pages;

// One tile in Explore.
public sealed class ExploreItem
{
    public required string Name { get; init; }

    // Extra line under the tile ("" hides the line).
    public string Under { get; init; } = "";

    /// <summary>
    /// Hiding the line when Under is empty means the tile loses the space for it, not just the
    /// text.
    /// </summary>
    public Visibility UnderVisibility => Under.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    // Files / folders search results. Path is what opening uses.
    public required string Path { get; init; }
    public bool IsFolder { get; init; }
    public long Size { get; init; }
    public DateTime ModifiedUtc { get; init; }
    public FileKind Kind { get; init; }

    // Content search only – the matching line; null for other results.
    public LineMatch? Match { get; init; }

    // Display text for files search.
    public string Modified => ModifiedUtc == default ? "" : ModifiedUtc.ToLocalTime().ToString("d MMM yyyy, HH:mm");
    /// <summary>
    /// Folders show no size, so Size is not read for them.
    /// </summary>
    public string SizeText => IsFolder ? "" : Bytes.Format(Size);

    /// <summary>
    /// A folder always reads "Folder". A known kind shows its enum name. Otherwise the extension is
    /// used without its dot, e.g. "report.pdf" gives "PDF file", and a name with no extension or
    /// ending in "." gives "File".
    /// </summary>
    public string KindText => IsFolder ? "Folder"
        : Kind != FileKind.Other ? Kind.ToString()
        : (System.IO.Path.GetExtension(Name) is { Length: > 1 } ext) ? ext[1..].ToUpperInvariant() + " file" : "File";

    // "line N: text" for a content-search match.
    public string Line => Match is null ? "" : $"line {Match.Number}: {Match.Text.Trim()}";

    /// <summary>
    /// Results with no Match collapse the line row entirely.
    /// </summary>
    public Visibility LineVisibility => Match is null ? Visibility.Collapsed : Visibility.Visible;

    // Icon fallback: a symbol per category –
    // document / image / video / music note / zip folder / code brackets.
    public string Glyph => IsFolder ? "\uE8B7" // folder
        : Kind switch
        {
            FileKind.Document => "\uE8A5", // document
            FileKind.Image => "\uEB9F",    // image
            FileKind.Video => "\uE714",    // video
            FileKind.Audio => "\uE8D6",    // music note
            FileKind.Archive or FileKind.Installer => "\uE7B8", // zip (folder)
            FileKind.Code => "\uE943",    // code brackets
            _ => "\uE7C3"                                         // file
        };

    /// <summary>
    /// Folders get their own colour, and every file kind shares the same grey.
    /// </summary>
    public Brush GlyphBrush => IsFolder ? Parts.Hex("#E8A33D")
        : Parts.Hex("#8A8A8E");
}
