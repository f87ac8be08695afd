/*
 * Tests FileSearch against a throwaway folder tree that the constructor builds: plain files, a
 * folder named after the search word, a skipped folder, a hidden folder and a small .docx. Each
 * test builds a SearchQuery, and Find pins its places to the tree and collects every result. The
 * tests cover name matching under each option, reading inside files, bad patterns and
 * cancellation.
 */
using System.IO.Compression;
using Zenvador.Core;

namespace Zenvador.Tests;

public sealed class SearchTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "zs-" + Guid.NewGuid().ToString("N"));

    public SearchTests()
    {
        // Creates any parent folder first, so names such as "Invoices/empty.txt" get their
        // subfolder.
        void Put(string name, string text) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_root, name))!); File.WriteAllText(Path.Combine(_root, name), text); }
        Put("Invoice 2025.txt", "first\n  Pay the invoice today\nno\nINVOICE and invoice\ninvoice\ninvoice");
        Put("notes.md", "invoices are due");
        Put("photo-invoice.jpg", "invoice");
        // Holds the word but also NUL bytes; no expected result ever lists this file.
        Put("blob.dat", "invoice\0\0");
        Put("Invoices/empty.txt", "");
        Put("node_modules/invoice.js", "invoice");
        Put(".hidden/invoice.txt", "invoice");
        // Sets the Hidden attribute on the folder as well as giving it a dot name.
        File.SetAttributes(Path.Combine(_root, ".hidden"), FileAttributes.Directory | FileAttributes.Hidden);
        // The using declarations dispose in reverse order when the constructor ends. The writer
        // flushes into the entry before the archive closes and is written out.
        using var zip = ZipFile.Open(Path.Combine(_root, "report.docx"), ZipArchiveMode.Create);
        using var xml = new StreamWriter(zip.CreateEntry("word/document.xml").Open());
        xml.Write("<w:document xmlns:w='urn:w'><w:body><w:p><w:r><w:t>Lease</w:t></w:r></w:p><w:p><w:r><w:t xml:space='preserve'>The </w:t></w:r>"
            + "<w:r><w:t>invoice is paid</w:t></w:r></w:p></w:body></w:document>");
    }

    public void Dispose() => Directory.Delete(_root, true);

    private async Task<List<FoundFile>> Find(SearchQuery q, CancellationToken ct = default)
    {
        var all = new List<FoundFile>();
        // Replaces the query's places with the temp root, so results come only from this tree.
        await foreach (var f in FileSearch.Search(q with { Places = [_root] }, ct)) all.Add(f);
        return all;
    }

    // Flags: i look inside, w whole words, c match case, p pattern, h hidden, s no skipped folders, k images only.
    [Theory]
    [InlineData("invoice", "", "Invoice 2025.txt|Invoices|photo-invoice.jpg")]
    [InlineData("invoice", "c", "photo-invoice.jpg")]
    [InlineData("invoice", "w", "Invoice 2025.txt|photo-invoice.jpg")]
    [InlineData(@"^invoice.*\.txt$", "p", "Invoice 2025.txt")]
    [InlineData("invoice", "k", "photo-invoice.jpg")]
    [InlineData("invoice", "h", ".hidden/invoice.txt|Invoice 2025.txt|Invoices|photo-invoice.jpg")]
    [InlineData("invoice", "s", "Invoice 2025.txt|Invoices|node_modules/invoice.js|photo-invoice.jpg")]
    [InlineData("invoice", "i", "Invoice 2025.txt|notes.md|report.docx")]
    [InlineData("invoice", "iw", "Invoice 2025.txt|report.docx")]
    [InlineData("INVOICE", "ic", "Invoice 2025.txt")]
    public async Task Search_HonoursEachOption(string text, string flags, string expected)
    {
        var q = new SearchQuery(text)
        {
            LookInside = flags.Contains('i'), ExactWords = flags.Contains('w'), MatchCase = flags.Contains('c'),
            IsPattern = flags.Contains('p'), IncludeHidden = flags.Contains('h'),
            Kinds = flags.Contains('k') ? new HashSet<FileKind> { FileKind.Image } : new HashSet<FileKind>(),
        };
        // Empties the skip list so node_modules is searched, as the "s" row expects.
        if (flags.Contains('s')) q = q with { SkipFolders = [] };
        // Turns results into relative, slash-separated paths sorted ordinally, so the expected
        // strings hold on any platform. ".hidden" sorts before "Invoice" and "Invoice 2025.txt"
        // before "Invoices".
        var found = (await Find(q)).Select(f => Path.GetRelativePath(_root, f.Path).Replace('\\', '/')).Order(StringComparer.Ordinal);
        Assert.Equal(expected, string.Join('|', found));
    }

    [Fact]
    public async Task Content_KeepsLinesPerFile_CountsAll_MarksEachMatch_ReadsDocx_StopsAtReadLimit()
    {
        var hits = await Find(new SearchQuery("invoice") { LookInside = true, ExactWords = true, MaxLinesPerFile = 2 });
        var txt = hits.Single(h => h.Name == "Invoice 2025.txt");
        Assert.Equal(4, txt.Count);
        Assert.Equal([(2, "  Pay the invoice today"), (4, "INVOICE and invoice")], txt.Lines.Select(l => (l.Number, l.Text)));
        // Each highlight is (start, length): "INVOICE and invoice" matches at 0 and at 12, both 7
        // long, and case is ignored.
        Assert.Equal([(0, 7), (12, 7)], txt.Lines[1].Highlights);
        Assert.Equal(FileKind.Document, txt.Kind);
        var docx = hits.Single(h => h.Name == "report.docx").Lines.Single();
        // The docx hit is the second paragraph, with its text runs joined: "The " + "invoice is
        // paid".
        Assert.Equal((2, "The invoice is paid", (4, 7)), (docx.Number, docx.Text, docx.Highlights.Single()));

        var limited = await Find(new SearchQuery("invoice") { LookInside = true, MaxReadBytes = 30 });
        // The first 30 bytes are "first\n" (6) plus "  Pay the invoice today\n" (24), so only one
        // match is read.
        Assert.Equal(1, limited.Single(h => h.Name == "Invoice 2025.txt").Count);
    }

    [Fact]
    public async Task BadPattern_Throws()
    {
        await Assert.ThrowsAsync<BadPatternException>(() => Find(new SearchQuery("(unclosed") { IsPattern = true }));
    }

    [Fact]
    public async Task Cancel_StopsAtOnce()
    {
        using var cts = new CancellationTokenSource();
        var seen = 0;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(async () =>
        {
            await foreach (var _ in FileSearch.Search(new SearchQuery("i") { Places = [_root], IncludeHidden = true }, cts.Token))
            {
                seen++;
                // Cancels inside the first iteration; seen staying 1 shows no further result is
                // yielded after that.
                cts.Cancel();
            }
        });
        Assert.Equal(1, seen);
    }
}
