/*
 * Reads every length-prefixed string of an embedded resource once, on first use, into a table
 * keyed by a number computed from each string's stream offset, and answers lookups by that number.
 */
using System.IO;
using System.Collections.Generic;
using System.Reflection;

internal sealed class ResourceStrings
{
    public static string GetString(int id) => ResourceTable.Instance.Lookup(id);

    private sealed class ResourceTable
    {
        public static readonly ResourceTable Instance = new();

        private readonly Dictionary<int, string> _strings;

        private ResourceTable()
        {
            var stream = StreamHelper.fx(Assembly.GetExecutingAssembly().GetManifestResourceStream(""));
            var length = stream.Length;
            var reader = new BinaryReader(stream);
            _strings = new Dictionary<int, string>();
            while (stream.Position < length)
            {
                // The key is computed from the position before the string is read, so ids depend
                // on the exact byte layout of the resource.
                _strings.Add(((int)stream.Position + 92) ^ 32610, reader.ReadString());
            }
        }

        /// <summary>
        /// An unknown id throws KeyNotFoundException.
        /// </summary>
        public string Lookup(int id) => _strings[id];
    }
}
