/*
 * Tests DailyCheck: its settings file, the plan that splits cleanup items into ones cleared
 * automatically and ones only studied, and its short activity log. Each test works inside a
 * CleanupTree temp area, building paths through its P helper.
 */
using Zenvador.Core;

namespace Zenvador.Tests;

public class DailyCheckTests
{
    [Fact]
    public void SettingsReadBackAndDefaultWhenMissingOrBroken()
    {
        using var t = new CleanupTree();
        var path = t.P("app/daily-check.json");
        // A missing file reads as off, 09:00, a 5 GiB value and the last flag off. A truncated
        // JSON file reads as Defaults too.
        Assert.Equal(new DailyCheckSettings(false, "09:00", 5L * 1024 * 1024 * 1024, false), DailyCheck.ReadSettings(path));
        var set = new DailyCheckSettings(true, "07:30", 10L * 1024 * 1024 * 1024, true);
        DailyCheck.WriteSettings(set, path);
        Assert.Equal(set, DailyCheck.ReadSettings(path));
        File.WriteAllText(path, "{\"Enabled\":");
        Assert.Equal(DailyCheck.Defaults, DailyCheck.ReadSettings(path));
    }

    [Fact]
    public void PlanClearsOnlySafeItemsAndOnlyWithAutomaticDeleteOn()
    {
        using var t = new CleanupTree();
        CleanupItem I(string name, CleanupKind kind) => new("/x/" + name, name, 1, kind, "why");
        var temp = I("temp", CleanupKind.Temp);
        var kept = I("kept", CleanupKind.BuildOutput);
        var items = new List<CleanupItem>
        {
            temp, kept, I("gradle", CleanupKind.MoreCache) with { PickedByDefault = false },
            I("cache", CleanupKind.Docker) with { Command = ["builder", "prune"] }, I("bin", CleanupKind.RecycleBin) with { CanRemove = false },
        };
        var preferences = new CleanupPreferences(t.P("prefs.json"));
        preferences.SetChoice(kept, CleanupChoice.Keep);

        // With automatic delete on, only temp is cleared. The others are excluded: kept has a Keep
        // choice, gradle is not picked by default, cache carries a command, and bin cannot be
        // removed. Every item after temp is studied.
        var (clear, studied) = DailyCheck.Plan(items, preferences, true);
        Assert.Equal([temp], clear);
        Assert.Equal(items.Skip(1), studied);
        (clear, studied) = DailyCheck.Plan(items, preferences, false);
        // With automatic delete off, nothing is cleared and every item is studied.
        Assert.Empty(clear);
        Assert.Equal(items, studied);
    }

    [Fact]
    public void ActivitiesAreNewestFirstAndKeptShort()
    {
        using var t = new CleanupTree();
        var log = t.P("app/daily-log.json");
        Assert.Empty(DailyCheck.Activities(log));
        // Thirty-one records keep only the newest 30, newest first, so the first has RemovedCount
        // 30 and record 0 is gone.
        for (var i = 0; i < 31; i++) DailyCheck.Record(new DailyCheckActivity(DateTime.UtcNow, i, 2, 3, i), log);
        var all = DailyCheck.Activities(log);
        Assert.Equal(30, all.Count);
        Assert.Equal(30, all[0].RemovedCount);
        Assert.Equal(1, all[^1].RemovedCount);
    }
}
