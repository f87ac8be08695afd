using Microsoft.UI.Xaml;
using Zenvador.Core;

namespace Zenvador.Pages;

/// <summary>A row in the folder tree; drives that can be ejected show the eject button.</summary>
public sealed record TreeEntry(string Name, string Path, string Glyph, DriveRow? Drive = null)
{
    /// <summary>
    /// Only drives marked external show eject; rows with no drive never do.
    /// </summary>
    public Visibility EjectVisibility =>
        Drive is { IsExternal: true } ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The name is returned so a control showing the record as text shows its name.
    /// </summary>
    public override string ToString() => Name;
}
