/// <summary>
/// Parses the binary recent-files list into records: a header of a uint, an int64 and a uint item
/// count, then for each item a skipped int64 and bool, followed by length-prefixed folder and file
/// name strings, an int64 tick count, an int32 and two more strings, the last one trimmed.
/// </summary>
internal class DocumentRecord(string folder, string fileName, DateTime lastWriteUtc, int number, string category, string comment)
{
    public string Folder { get; } = folder;
    public string FileName { get; } = fileName;
    public DateTime LastWriteUtc { get; } = lastWriteUtc;
    public int Number { get; } = number;
    public string Category { get; } = category;
    public string Comment { get; } = comment;
}

internal static class DocumentReader
{
    public static DocumentRecord[] ReadDocumentList(BinaryReader reader)
    {
        _ = reader.ReadUInt32();
        _ = reader.ReadInt64();
        // Each record advances the shared reader, so records must be read in order; ToArray runs
        // the whole read while the caller's stream is still open.
        var itemCount = reader.ReadUInt32();

        return Enumerable.Range(0, (int)itemCount).Select(index =>
        {
            _ = reader.ReadInt64();
            _ = reader.ReadBoolean();
            return ReadDocumentRecord(reader);
        }).ToArray();
    }

    private static DocumentRecord ReadDocumentRecord(BinaryReader reader)
    {
        var folder = reader.ReadString();
        var fileName = reader.ReadString();
        // new DateTime(ticks) gives a value whose Kind is Unspecified.
        var lastWriteUtc = new DateTime(reader.ReadInt64());
        var number = reader.ReadInt32();
        var category = reader.ReadString();
        var comment = reader.ReadString().Trim();

        return new(folder, fileName, lastWriteUtc, number, category, comment);
    }
}
