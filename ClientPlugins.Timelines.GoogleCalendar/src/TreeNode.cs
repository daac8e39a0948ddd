/// <summary>
/// Decoding-tree node: leaves carry Symbol; inner nodes branch Left on bit 0 and Right on bit 1.
/// </summary>
internal sealed class TreeNode
{
    internal bool IsLeaf;
    internal ushort Symbol;
    internal TreeNode Left;
    internal TreeNode Right;

    public TreeNode()
    {
    }
}
