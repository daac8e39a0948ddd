/// <summary>
/// One symbol's Huffman code: the code's bits and how many of them there are. A zero length means
/// the symbol has no code.
/// </summary>
internal struct CodeNode
{
    internal int Code;
    internal int Length;
}
