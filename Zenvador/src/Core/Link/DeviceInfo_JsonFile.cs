/*
 * DeviceInfo turns a device record into a JSON object and back, and JsonFile keeps a small JSON
 * document on disk. Update reads the document, lets the caller edit it in memory, then writes it
 * to a temporary file and moves that over the real one, all under one lock.
 */
using System.Text.Json.Nodes;

namespace Zenvador.Core.Link;

public sealed record DeviceInfo(string Id, string Name, string Os, string App, string Fp = "")
{
    public JsonObject Json() => new()
    {
        ["v"] = ZenvadorLink.V,
        ["id"] = Id,
        ["name"] = Name,
        ["os"] = Os,
        ["app"] = App,
        ["fp"] = Fp,
    };

    public static DeviceInfo From(JsonObject o) => new(
        Str(o, "id"), Str(o, "name"), Str(o, "os"), Str(o, "app"), Str(o, "fp")
    );

    /// <summary>
    /// Gives the fallback when the key is missing, its value is not a JSON string, or the object is
    /// null.
    /// </summary>
    internal static string Str(JsonObject o, string key, string fallback = "") => (o?[key] as JsonValue)?.TryGetValue(out string? s) == true ? s! : fallback;
}

/// <summary>Small JSON file, read and replaced whole under a lock.</summary>
public sealed class JsonFile
{
    private string _path;
    private readonly object _lock;

    public JsonFile(string path)
    {
        _path = path;
        _lock = new object();
    }

    public JsonObject Read()
    {
        lock (_lock)
        {
            if (!File.Exists(_path)) return new JsonObject();
            return JsonNode.Parse(File.ReadAllText(_path)) as JsonObject ?? new JsonObject();
        }
    }

    public void Update(Action<JsonObject> change)
    {
        lock (_lock)
        {
            // Read takes the same lock again; C# locks are reentrant on one thread, so this does
            // not deadlock.
            JsonObject doc = Read();
            change(doc);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            string tmp = _path + ".tmp";
            File.WriteAllText(tmp, doc.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            // The old file is replaced only after the new text is fully written, so a failed write
            // leaves it unchanged.
            File.Move(tmp, _path, overwrite: true);
        }
    }
}
