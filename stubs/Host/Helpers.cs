// Stand-in for the helper extensions of the host maker's shared and client libraries: strings,
// collections, colours, background work and date formats.
using System.Globalization;
using System.Windows.Media;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class StringHelper
    {
        public static bool IsAnyOfIgnoringCase(this string value, params string[] candidates) =>
            candidates.Any(candidate => string.Equals(value, candidate, StringComparison.OrdinalIgnoreCase));
    }

    public static class EnumerableHelper
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }
    }

    /// <summary>Colours as the host stores them: 0xRRGGBB, or 0xAARRGGBB where said.</summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(byte red, byte green, byte blue) => (red << 16) | (green << 8) | blue;

        /// <summary>"#RRGGBB" (or "#AARRGGBB") to 0xRRGGBB.</summary>
        public static int ToRgb(string color) => ToArgb(color) & 0xFFFFFF;

        /// <summary>"#RRGGBB" (opaque) or "#AARRGGBB" to 0xAARRGGBB.</summary>
        public static int ToArgb(string color)
        {
            var hex = color.TrimStart('#');
            var value = int.Parse(hex, NumberStyles.HexNumber);
            return hex.Length == 6 ? unchecked((int)0xFF000000) | value : value;
        }
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset value) => value.ToString("o", CultureInfo.InvariantCulture);
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static Color FromArgb(int argb) => Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}

namespace Finkit.ManicTime.Common
{
    public static class RandomColorGenerator
    {
        /// <summary>A colour (0xRRGGBB) that depends only on the text, so the same text always gets the same colour.</summary>
        public static int GetRandomColor(string text)
        {
            var hash = 17;
            foreach (var character in text)
            {
                hash = unchecked(hash * 31 + character);
            }

            return hash & 0xFFFFFF;
        }
    }
}
