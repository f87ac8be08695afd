namespace Zenvador.Core.Link;

/// <summary>One item to send: <c>Name</c> (no path), byte <c>Size</c>, hex <c>Sha256</c>, plus
/// a factory that opens a fresh read stream each time it is called.</summary>
public sealed record Outgoing(string Name, long Size, string Sha256, Func<Stream> Open)
{
    /// <summary>Builds an <see cref="Outgoing"/> for a file on disk.</summary>
    public static Outgoing FromFile(string path) => new(
        System.IO.Path.GetFileName(path),
        new System.IO.FileInfo(path).Length,
        ZenvadorLink.Sha256File(path),
        () => System.IO.File.OpenRead(path));
}
