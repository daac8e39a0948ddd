// Placeholder: the table of constants that ConstantTable reads is hidden and not part of this
// source. Every lookup therefore stops here.
internal static class ConstantTable
{
    public static int GetInt(int id) =>
        throw new NotSupportedException("The constant table is hidden and not part of this source.");
}
