// Stand-in for the jump-list reader library, which no registry serves. Reads the entries of a
// real .automaticDestinations-ms file: a compound file whose DestList stream holds a 32-byte
// header (format version, entry count, ...) and then one record per entry; the record layout
// differs between format version 1 and versions 3 and later. The app id is the file's name
// without its extension.
using System.Text;
using JumpList.Automatic;
using JumpList.Common;
using OpenMcdf;

namespace JumpList
{
    public static class JumpList
    {
        public static AutomaticDestination LoadAutoJumplist(string path) => new(path);
    }
}

namespace JumpList.Common
{
    public class AppIdInfo(string appId)
    {
        public string AppId { get; } = appId;
    }
}

namespace JumpList.Automatic
{
    public class DestListEntry(string path, DateTimeOffset lastModified)
    {
        public string Path { get; } = path;

        public DateTimeOffset LastModified { get; } = lastModified;
    }

    public class AutomaticDestination
    {
        private const int HeaderSize = 32;

        public AutomaticDestination(string sourceFile)
        {
            SourceFile = sourceFile;
            AppId = new AppIdInfo(Path.GetFileNameWithoutExtension(sourceFile));
            using var root = RootStorage.OpenRead(sourceFile);
            using var stream = root.OpenStream("DestList");
            using var reader = new BinaryReader(stream, Encoding.Unicode);
            var version = reader.ReadInt32();
            var count = reader.ReadInt32();
            reader.ReadBytes(HeaderSize - 8);

            var entries = new List<DestListEntry>();
            for (var index = 0; index < count; index++)
            {
                // Checksum, four object and volume ids, NetBIOS name, entry number, an unknown
                // field and the access count come before the time stamp.
                reader.ReadBytes(8 + 64 + 16 + 4 + 4 + 4);
                var lastModified = DateTimeOffset.FromFileTime(reader.ReadInt64());
                reader.ReadInt32(); // pin status
                if (version >= 3)
                {
                    reader.ReadBytes(4 + 4 + 8);
                }

                var pathLength = reader.ReadUInt16();
                var path = new string(reader.ReadChars(pathLength));
                if (version >= 3)
                {
                    reader.ReadInt32();
                }

                entries.Add(new DestListEntry(path, lastModified));
            }

            DestListEntries = entries;
        }

        public string SourceFile { get; }

        public AppIdInfo AppId { get; }

        public IReadOnlyList<DestListEntry> DestListEntries { get; }
    }
}
