// Placeholder: the string table that ResourceStrings reads, and the decoder of that table, are
// hidden and not part of this source. Every lookup therefore stops here.
using System.IO;

internal static class StreamHelper
{
    public static Stream fx(Stream stream) =>
        throw new NotSupportedException("The string table is hidden and not part of this source.");
}
