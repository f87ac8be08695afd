namespace Zenvador.Core.Archive;

/// <summary>
/// Reports bytes as they are read so a progress bar moves during a large
/// archive upload instead of sitting at zero until it finishes.
/// </summary>
internal sealed class ProgressStream(Stream inner, IProgress<long> progress) : Stream
{
    /// <summary>
    /// Running total of bytes read, so each report is cumulative rather than per chunk.
    /// </summary>
    long _done;

    public override bool CanRead => true;
    /// <summary>
    /// Seeking passes through, so a resent request can rewind the file; the total is not reset, so
    /// reported bytes may exceed the length.
    /// </summary>
    public override bool CanSeek => inner.CanSeek;
    public override bool CanWrite => false;
    public override long Length => inner.Length;
    public override long Position { get => inner.Position; set => inner.Position = value; }
    /// <summary>
    /// Read-only, so there is nothing to flush.
    /// </summary>
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    public override int Read(byte[] buffer, int offset, int count) => Count(inner.Read(buffer, offset, count));

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        => Count(await inner.ReadAsync(buffer, ct));

    /// <summary>
    /// A read of 0 at end of stream still reports, repeating the final total.
    /// </summary>
    int Count(int n)
    {
        _done += n;
        progress.Report(_done);
        return n;
    }
}
