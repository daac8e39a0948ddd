/// <summary>
/// Holds the literal/length and distance decoding trees that BuildTrees creates together.
/// </summary>
internal sealed class TreePair
{
    internal TreeNode LiteralTree;
    internal TreeNode DistanceTree;

    public TreePair()
    {
    }
}
