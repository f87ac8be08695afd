/*
 * View models for a cleanup list shown in WinUI. Each CleanupRow wraps one item and its choice to
 * delete, keep or move it to the cloud. The row reads its starting choice from a
 * CleanupPreferences object and writes every change back to it. CleanupGroupRow builds one row per
 * item of a group, and all of those rows share the same preferences. From its rows it works out a
 * three-state check and the size text. A row never tells its group when it changes, so after
 * changing a single row the caller must call the group's Changed to refresh the group's Picked and
 * Size.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Zenvador.Core;

namespace Zenvador.Pages;

/// <summary>One file or folder in the list.</summary>
public sealed class CleanupRow : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Shared by every row of the group, so a choice saved here lasts longer than the row.
    /// </summary>
    readonly CleanupPreferences _preferences;
    CleanupChoice _choice;

    public CleanupRow(CleanupItem item, CleanupPreferences preferences)
    {
        _preferences = preferences;
        // The starting choice comes from the saved preferences, not from the item.
        _choice = preferences.Choice(item);
        Item = item;
    }

    public CleanupItem Item { get; }

    public string Size => Bytes.Format(Item.Bytes);
    /// <summary>
    /// Hidden when the item has no note; the three note texts below are then empty strings.
    /// </summary>
    public Visibility NoteVisibility => Item.Note is null ? Visibility.Collapsed : Visibility.Visible;
    public string NoteWhy => Item.Note?.Why ?? "";
    public string NoteQuestion => Item.Note?.Question ?? "";
    public string NoteSuggestion => Item.Note?.Suggestion ?? "";

    /// <summary>
    /// Only these three kinds show the unused tag.
    /// </summary>
    public Visibility UnusedVisibility => Item.Kind is CleanupKind.OldInstaller
        or CleanupKind.BuildOutput or CleanupKind.AndroidEmulator ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Only Delete counts as picked, so Keep and MoveToCloud both read false.
    /// </summary>
    public bool Picked
    {
        get => _choice == CleanupChoice.Delete;
        // nameof gives "Delete" or "Keep". "Keep" matches its arm in SetChoice and "Delete" falls
        // to the default arm. Unchecking a row set to move to the cloud turns it into Keep.
        set => SetChoice(value ? nameof(CleanupChoice.Delete) : nameof(CleanupChoice.Keep));
    }

    // What the button shows. One name per state, so nothing has to guess.
    public string ChoiceText => _choice switch
    {
        CleanupChoice.MoveToCloud => "Move to cloud",
        CleanupChoice.Keep => "Keep",
        _ => "Delete",
    };

    public CleanupChoice Choice => _choice;

    /// <summary>
    /// These labels must match ChoiceText and SetChoice word for word. If one is changed alone,
    /// picking that option falls back to Delete.
    /// </summary>
    public IReadOnlyList<string> ChoiceOptions =>
        CleanupPreferences.Choices(Item).Select(x => x switch
        {
            CleanupChoice.MoveToCloud => "Move to cloud",
            CleanupChoice.Keep => "Keep",
            _ => "Delete",
        }).ToList();

    public void SetChoice(string text)
    {
        // The discard arm also catches null, empty or any other unknown text, which all become
        // Delete.
        var picked = text switch
        {
            "Move to cloud" => CleanupChoice.MoveToCloud,
            "Keep" => CleanupChoice.Keep,
            _ => CleanupChoice.Delete,
        };
        // Picking the same choice again writes nothing and raises no events.
        if (_choice == picked) return;
        _choice = picked;
        // The preference is saved before the events go out, so handlers see the stored value.
        _preferences.SetChoice(Item, picked);
        // The parent group is not told here, so its Picked and Size stay stale until its Changed
        // runs.
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Picked)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ChoiceText)));
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>A whole rule (or one heavy folder) that can be picked together.</summary>
public sealed class CleanupGroupRow : System.ComponentModel.INotifyPropertyChanged
{
    public CleanupGroupRow(CleanupGroup group, CleanupPreferences preferences)
    {
        Group = group;
        // One row per item, in the group's order.
        Rows = group.Items.Select(i => new CleanupRow(i, preferences)).ToList();
    }

    public CleanupGroup Group { get; }
    public List<CleanupRow> Rows { get; }

    public const int ShownMax = 200;
    /// <summary>
    /// Only the first 200 rows go into the visible list. The rest stay in Rows and still count for
    /// picking and size. For example, with 250 rows Shown gives 200 and More reads "and 50 smaller
    /// items, picked with the group".
    /// </summary>
    public IEnumerable<CleanupRow> Shown => Rows.Take(ShownMax);
    public string More => Rows.Count <= ShownMax ? "" :
        $"and {Rows.Count - ShownMax:N0} smaller items, picked with the group";
    public Visibility MoreVisibility => Rows.Count > ShownMax ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The group check box appears only when the group as a whole can be removed.
    /// </summary>
    public Visibility CheckVisibility => Group.CanRemove ? Visibility.Visible : Visibility.Collapsed;

    public string Title => Group.Label;
    /// <summary>
    /// Any kind not listed gets the magnifier image.
    /// </summary>
    public string Art => Group.Kind switch
    {
        CleanupKind.Temp or CleanupKind.RecycleBin => "ms-appx:///Assets/Art/trash.png",
        CleanupKind.OldInstaller or CleanupKind.Docker => "ms-appx:///Assets/Art/package.png",
        CleanupKind.ErrorReport or CleanupKind.UpdateLeftover or CleanupKind.VirtualDisk => "ms-appx:///Assets/Art/laptop.png",
        CleanupKind.DevCache => "ms-appx:///Assets/Art/sparkles.png",
        CleanupKind.BuildOutput => "ms-appx:///Assets/Art/folder.png",
        CleanupKind.AndroidEmulator or CleanupKind.AndroidSdk => "ms-appx:///Assets/Art/phone.png",
        _ => "ms-appx:///Assets/Art/magnifier.png",
    };
    // One honest line about the group. Per-row notes say more.
    public string Reason => Group.Kind switch
    {
        CleanupKind.Temp => $"{Rows.Count:N0} left by apps, not used for 2+ days",
        CleanupKind.OldInstaller => ".exe and .msi in Downloads, older than 30 days",
        CleanupKind.ErrorReport => "crash reports older than a week",
        CleanupKind.DevCache => "packages tools download again when needed",
        CleanupKind.BuildOutput => "projects not built for 30+ days",
        CleanupKind.AndroidEmulator => "not started for 30+ days",
        CleanupKind.AndroidSdk => "parts no emulator or new build uses",
        CleanupKind.MoreCache => "big downloads, review one by one",
        CleanupKind.Docker => "removed by Docker itself, no undo",
        CleanupKind.UpdateLeftover => "remove in Settings > System > Storage",
        CleanupKind.VirtualDisk => "never shrink on their own; compact them as admin",
        CleanupKind.RecycleBin => "already deleted; empty it when you're sure",
        _ => "",
    };

    // The expanded note: the same words on every row, so it can't drift from the rule.
    public string FullReason => Group.CanRemove ? Group.Kind switch
    {
        CleanupKind.Temp => "Left behind by apps and not used for 2 days or more.",
        CleanupKind.OldInstaller => "Installers older than 30 days: the apps are most likely installed already.",
        CleanupKind.ErrorReport => "Reports Windows keeps after an app crashes, older than 7 days.",
        CleanupKind.DevCache => "Copies of packages kept by developer tools. They download them again when needed.",
        CleanupKind.BuildOutput => "Made from your projects' source by builds and installs, not touched for 30 days or more.",
        CleanupKind.AndroidEmulator => "Emulators not started for 30 days or more. Open a row's note before you pick one.",
        CleanupKind.AndroidSdk => "System images no emulator uses, and older build tools and platforms. Only the images are picked for you.",
        CleanupKind.MoreCache => "Downloads tools can get again, but not on their own. Not picked for you: open the notes.",
        CleanupKind.Docker => "Removed by Docker itself, so these can't be undone. Volumes and images are not picked for you.",
        _ => Rows[0].Item.Reason,
    }
    : Group.Kind == CleanupKind.VirtualDisk
        ? "Disk files of WSL and Docker Desktop. They keep their biggest size until compacted, which needs admin rights: open a row's note for the steps."
        : Rows[0].Item.Reason;

    bool _open;
    /// <summary>
    /// OpenVisibility and ChevronAngle are derived from _open, so they are raised along with
    /// IsOpen. All three are raised even when the value has not changed.
    /// </summary>
    public bool IsOpen { get => _open; set { _open = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsOpen))); PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(OpenVisibility))); PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ChevronAngle))); } }
    public Visibility OpenVisibility => _open ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The chevron turns 90 degrees to point down when the group is open.
    /// </summary>
    public double ChevronAngle => _open ? 90 : 0;

    // All of the group, true; none, false; some, null so the check shows a dash.
    public bool? Picked
    {
        get
        {
            // Rows whose item can't be removed are left out of the count.
            var removable = Rows.Where(r => r.Item.CanRemove).ToList();
            // With no removable rows the check reads false. With 3 removable rows and 1 picked,
            // neither test holds, so the result is null.
            if (removable.Count == 0 || removable.All(r => !r.Picked)) return false;
            return removable.All(r => r.Picked) ? true : null;
        }
    }
    /// <summary>
    /// A group that can't be removed always shows its total. Otherwise the picked rows' bytes are
    /// summed. When that sum differs from Group.Bytes the text reads "picked of total", for example
    /// "1.2 GB of 3 GB". When it is equal, only the total is shown.
    /// </summary>
    public string Size => !Group.CanRemove ? Bytes.Format(Group.Bytes) :
        (Rows.Where(r => r.Picked).Sum(r => r.Item.Bytes) is var picked && picked != Group.Bytes
            ? Bytes.Format(picked) + " of " + Bytes.Format(Group.Bytes)
            : Bytes.Format(Group.Bytes));

    /// <summary>
    /// Only removable rows are changed. Changed runs once at the end because the rows do not notify
    /// the group themselves.
    /// </summary>
    public void PickAll(bool on) { foreach (var r in Rows.Where(r => r.Item.CanRemove)) r.Picked = on; Changed(); }

    /// <summary>
    /// Call this after any single row changes, so the group's check and size update.
    /// </summary>
    public void Changed()
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Picked)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Size)));
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
