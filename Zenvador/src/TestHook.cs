using System.IO;
using System.Runtime.CompilerServices;

namespace Zenvador;

/// <summary>
/// Test hooks for driving and photographing the window.
/// Switched off in this build: every hook is inert.
/// </summary>
public static class TestHook
{
    static readonly string Dir = Path.Combine(Path.GetTempPath(), "zenvador-test");
    /// <summary>
    /// Write, Take and SendArgs all stop at this check, so with it false none touches the temp
    /// folder or command line.
    /// </summary>
    public static bool On => false;

    public static void Write(string name, string text)
    {
        if (!On) return;
        Directory.CreateDirectory(Dir);
        File.WriteAllText(Path.Combine(Dir, name), text);
    }

    /// <summary>Wait (bounded by the token) for a file the test wrote, read it, delete it.</summary>
    public static async Task<string?> Take(string name, CancellationToken ct)
    {
        if (!On) return null;
        var path = Path.Combine(Dir, name);
        while (!File.Exists(path)) await Task.Delay(100, ct);
        await Task.Delay(50, ct); // let the writer finish
        var text = File.ReadAllText(path).Trim();
        File.Delete(path);
        return text;
    }
    /// <summary>The file the window should open on start, or null.</summary>
    public static string? Demo() => null;

    /// <summary>Whether the screens show sample data instead of this machine's,
    /// so every look can be photographed on any machine.</summary>
    public static bool Sample() => false;

    /// <summary>Drive a send from the command line: peer name, then the file paths.</summary>
    public static (string peer, string[] files)? SendArgs()
    {
        if (!On) return null;
        var args = Environment.GetCommandLineArgs();
        var i = Array.IndexOf(args, "--test-send");
        // Needs a peer and at least one file after the flag, so i + 2 must be a valid index.
        if (i < 0 || i + 2 >= args.Length) return null;
        return (args[i + 1], args[(i + 2)..]);
    }
}
