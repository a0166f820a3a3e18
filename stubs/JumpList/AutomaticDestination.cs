// Stand-in for a jump-list reader library: opens an automatic jump list (an OLE compound file) and
// reads the path and time of each entry of its DestList stream.
using System.Text;
using OpenMcdf;

namespace JumpList.Automatic;

public class DestListEntry(string path, DateTime lastModified)
{
    /// <summary>The Windows path the entry names, e.g. C:\Temp\1.</summary>
    public string Path { get; } = path;

    /// <summary>When the entry was last used, in UTC.</summary>
    public DateTime LastModified { get; } = lastModified;
}

public class AutomaticDestination(IReadOnlyList<DestListEntry> destListEntries)
{
    private const int HeaderSize = 32;
    private const int LastModifiedOffset = 100;

    public IReadOnlyList<DestListEntry> DestListEntries { get; } = destListEntries;

    /// <summary>
    /// Reads an .automaticDestinations-ms file. The DestList header gives the format version
    /// (1 for Windows 7, later ones since Windows 10) and the entry count; the versions differ in
    /// where an entry's path starts and in a 4-byte tail after the path.
    /// </summary>
    public static AutomaticDestination Load(string file)
    {
        using var root = RootStorage.OpenRead(file);
        using var stream = root.OpenStream("DestList");
        using var reader = new BinaryReader(stream);
        var version = reader.ReadInt32();
        var count = reader.ReadInt32();
        var pathLengthOffset = version == 1 ? 112 : 128;
        var entries = new List<DestListEntry>();
        stream.Position = HeaderSize;
        for (var i = 0; i < count; i++)
        {
            var start = stream.Position;
            stream.Position = start + LastModifiedOffset;
            var lastModified = DateTime.FromFileTimeUtc(reader.ReadInt64());
            stream.Position = start + pathLengthOffset;
            var path = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadUInt16() * 2));
            if (version > 1)
                reader.ReadInt32();
            entries.Add(new DestListEntry(path, lastModified));
        }
        return new AutomaticDestination(entries);
    }
}
