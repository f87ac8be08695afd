using System.Text.Json;
using System.Text.Json.Serialization;
using Zenvador.Core.Mcp;

namespace Zenvador.Core;

/// <summary>What the user chose for each cleanup item, kept between runs, and the machine profiles ticked in
/// Settings. A small JSON file in the app's data folder.</summary>
public sealed class CleanupPreferences
{
    private static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() } };

    private readonly string _path;
    private Stored _stored;

    public CleanupPreferences(string? path = null)
    {
        _path = path ?? Path.Combine(McpSettings.DataDirectory, "cleanup-preferences.json");
        _stored = Load();
    }

    /// <summary>The developer kinds whose items are files or folders on this PC, which the Cloud page can take.</summary>
    private static readonly HashSet<CleanupKind> CloudKinds =
        [CleanupKind.DevCache, CleanupKind.BuildOutput, CleanupKind.AndroidEmulator, CleanupKind.AndroidSdk, CleanupKind.MoreCache];

    /// <summary>The stored choice, else Delete for an item picked by default and Keep for the rest.</summary>
    public CleanupChoice Choice(CleanupItem item) =>
        _stored.Choices.TryGetValue(Key(item), out var c) ? c : item.PickedByDefault ? CleanupChoice.Delete : CleanupChoice.Keep;

    /// <summary>The options a row offers: Delete and Keep, and Move to cloud for developer files and folders.</summary>
    public static IReadOnlyList<CleanupChoice> Choices(CleanupItem item) =>
        CloudKinds.Contains(item.Kind) && item.Command is null
            ? [CleanupChoice.Delete, CleanupChoice.MoveToCloud, CleanupChoice.Keep]
            : [CleanupChoice.Delete, CleanupChoice.Keep];

    public void SetChoice(CleanupItem item, CleanupChoice choice) => Change(s => s.Choices[Key(item)] = choice);

    /// <summary>The machine profiles ticked in Settings; none until some are.</summary>
    public IReadOnlyList<MachineProfile> Profiles => _stored.Profiles;

    public void SetProfiles(IEnumerable<MachineProfile> profiles)
    {
        var list = profiles.Distinct().ToList();
        Change(s => s.Profiles = list);
    }

    private static string Key(CleanupItem item) => item.Kind + "|" + item.Path;

    /// <summary>Reads the file again before changing it, so a choice made through another instance (the
    /// Settings page and the Cleanup page each hold one) is not written over.</summary>
    private void Change(Action<Stored> change)
    {
        _stored = Load();
        change(_stored);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_stored, Options));
            File.Move(tmp, _path, overwrite: true);
        }
        // A choice that can't be kept still holds for this run.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private Stored Load()
    {
        try
        {
            return File.Exists(_path) ? JsonSerializer.Deserialize<Stored>(File.ReadAllText(_path), Options) ?? new() : new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    private sealed class Stored
    {
        public Dictionary<string, CleanupChoice> Choices { get; set; } = [];
        public List<MachineProfile> Profiles { get; set; } = [];
    }
}
