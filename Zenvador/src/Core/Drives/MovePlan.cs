namespace Zenvador.Core.Drives;

/// <summary>
/// One file of a move: where it is, where its copy goes, its size, and why it cannot go as it is
/// (null when it can).
/// </summary>
public sealed record MovePlanItem(string Source, string Destination, long Bytes, MovePlanProblem? Problem, string? Message);

/// <summary>The files of a move; RequiredBytes sums the items without a problem.</summary>
public sealed record MovePlan(IReadOnlyList<MovePlanItem> Items, long RequiredBytes, long FreeBytes);

/// <summary>How far a move is: the file being copied (1-based) and the bytes copied of all files.</summary>
public sealed record MoveProgress(int FileNumber, int FileCount, string Source, long TotalBytesCopied, long TotalBytes);

/// <summary>What became of one file; Error says why when it did not move.</summary>
public sealed record MoveFileResult(MovePlanItem Item, MoveFileStatus Status, string? Error);

/// <summary>
/// The outcome of a move, in plan order; a move stopped by a removed drive has no result for the files
/// after it. OriginalPaths are the originals that went to the Recycle Bin, which Undo puts back.
/// </summary>
public sealed record MoveReceipt(IReadOnlyList<MoveFileResult> Results, IReadOnlyList<string> OriginalPaths, DateTime StartedUtc);
