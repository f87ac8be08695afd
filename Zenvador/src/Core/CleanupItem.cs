namespace Zenvador.Core;

/// <summary>One thing the cleanup scan found: where it is, what it is, how big, and why it may go.
/// Also holds paths that go along with it (an emulator's .ini), Command the docker arguments that
/// remove it instead of the Recycle Bin, and PickedByDefault whether a run without changes takes it.</summary>
public sealed record CleanupItem(
    string Path,
    string Name,
    long Bytes,
    CleanupKind Kind,
    string Reason,
    bool CanRemove = true,
    string[]? Also = null,
    string[]? Command = null,
    CheckNote? Note = null,
    bool PickedByDefault = true);
