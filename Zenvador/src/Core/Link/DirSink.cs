using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zenvador.Core.Link;

/// <summary>The folder received files are moved into once complete.</summary>
public sealed class DirSink
{
    public DirSink(string dir)
    {
        Dir = dir;
    }

    public string Dir { get; }

    /// <summary>Free space on the drive that holds <see cref="Dir" />.</summary>
    public long FreeBytes()
    {
        // Creates the folder first so there is a path to find the drive root from.
        Directory.CreateDirectory(Dir);
        return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Dir))!).AvailableFreeSpace;
    }

    /// <summary>Move <paramref name="part" /> in under a name nothing in the folder uses yet.</summary>
    public string Save(string part, string name)
    {
        // Locked so two saves at once can't both choose the same free name.
        lock (this)
        {
            // Names are compared in lower case, so a name that differs only in case counts as
            // taken.
            HashSet<string> taken = Directory.EnumerateFileSystemEntries(Dir)
                .Select(p => Path.GetFileName(p).ToLowerInvariant())
                .ToHashSet();
            string unique = CleanName.Unique(name, n => taken.Contains(n.ToLowerInvariant()));
            File.Move(part, Path.Combine(Dir, unique));
            return unique;
        }
    }
}
