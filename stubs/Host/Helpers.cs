// Stand-in for the helper extensions of the host maker's shared library.
namespace Finkit.ManicTime.Shared.Helpers
{
    public static class StringHelper
    {
        public static bool IsAnyOfIgnoringCase(this string value, params string[] candidates) =>
            candidates.Any(candidate => string.Equals(value, candidate, StringComparison.OrdinalIgnoreCase));
    }
}
