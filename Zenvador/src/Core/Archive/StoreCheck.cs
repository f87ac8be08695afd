/*
 * Round-trips a test file through an archive store by uploading, checking its size, reading it
 * back byte for byte and deleting it. It returns null only when every step succeeds, and otherwise
 * a message naming the failed step.
 */
using Norvavan.Cloud;

namespace Zenvador.Core.Archive;

/// A throwaway write through the store before anything is deleted against it.
public static class StoreCheck
{
    /// An empty answer means the store took, read and gave back a file.
    public static async Task<string?> Test(IArchiveStore store, CancellationToken ct = default)
    {
        // A fresh GUID keeps repeated runs from colliding.
        var key = $"zenvador-test/{System.Guid.NewGuid():N}.txt";
        var body = System.Text.Encoding.UTF8.GetBytes("Zenvador checks it can keep files here. Safe to delete.");
        // step records the stage reached so a thrown error names it.
        var step = "upload";
        try
        {
            await store.PutBytes(key, body, "text/plain", ct);
            step = "check";
            var head = await store.Head(key, ct);
            if (head is null) return "The test file wasn't there after the upload.";
            // A negative size is treated as unknown and isn't compared.
            if (head.Bytes >= 0 && head.Bytes != body.Length)
            {
                return $"The test file came back with {head.Bytes} bytes instead of {body.Length}.";
            }
            step = "read";
            var got = await store.GetBytes(key, ct);
            if (got is null || !got.AsSpan().SequenceEqual(body))
            {
                return "The test file read back differently.";
            }
            step = "delete";
            await store.Delete(key, ct);
            return null;
        }
        catch (Exception ex) when ((ex is S3Exception or CloudException or HttpRequestException || ex is TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // When ct was cancelled, the filter fails and the exception propagates instead of
            // becoming a message.
            return $"The {step} failed: {ex.Message}";
        }
    }
}
