namespace Zenvador.Pages;

/// <summary>One step of the breadcrumb path.</summary>
public sealed record Crumb(string Name, string Path)
{
    /// <summary>
    /// Gives the crumb's name wherever it is shown as text.
    /// </summary>
    public override string ToString() => Name;
}
