/*
 * Builds the tables a Deflate coder works from: the fixed Huffman code for literal/length and
 * distance symbols, base values and extra-bit counts for length and distance symbols, and decoding
 * trees for the fixed code. The static constructor fills all of them once. CreateNodes and
 * AssignCanonicalCodes turn code lengths into canonical codes, and BuildTrees turns those codes
 * into bit-by-bit decoding trees. FindLengthCode and FindDistanceCode map a match to a symbol plus
 * extra bits. EncodeCodeLengths run-length encodes a code-length sequence, and LimitCodeLengths
 * caps code lengths using package-merge.
 */
using System;

internal sealed class DeflateTables
{
    /// <summary>
    /// Fixed literal/length code, one Code/Length pair for each symbol 0–287, filled by the static
    /// constructor; WeightedCost reads its lengths.
    /// </summary>
    internal static CodeNode[] LiteralNodes;
    /// <summary>
    /// Fixed distance code: 32 symbols, each a 5-bit code equal to its index.
    /// </summary>
    internal static CodeNode[] DistanceNodes;
    /// <summary>
    /// Decoding trees for the two fixed codes, built once during type initialisation.
    /// </summary>
    internal static TreePair FixedTrees;
    internal static readonly int[] CodeLengthOrder;
    /// <summary>
    /// Indexed by length symbol minus 257 and sorted ascending, which the binary search in
    /// FindLengthCode relies on.
    /// </summary>
    internal static readonly int[] LengthBases;
    internal static readonly int[] LengthExtraBits;
    /// <summary>
    /// Indexed by distance code 0–29 and ascending, as FindDistanceCode's binary search requires.
    /// </summary>
    internal static readonly int[] DistanceBases;
    internal static readonly int[] DistanceExtraBits;

    static DeflateTables()
    {
        int i;

        LiteralNodes = new CodeNode[288];
        DistanceNodes = new CodeNode[32];

        //Order in which code length code lengths are written
        CodeLengthOrder = new int[19]
        {
            16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15
        };

        { //Length lookups, precomputed
            LengthBases = new int[29]
            {
                3,  4,  5,  6,  7,  8,  9,  10, 11, 13, 15, 17, 19,
                23, 27, 31, 35, 43, 51, 59, 67, 83, 99, 115, 131,
                163, 195, 227, 258
            };

            LengthExtraBits = new int[29];
            int extraBits = 0;
            // Indices 0–7 and index 28 (length 258) keep 0 extra bits; from index 8 the count
            // rises by one every four codes, so 8–11 get 1 and 24–27 get 5.
            for (int code = 8; code < 28; code++)
            {
                if (code % 4 == 0) extraBits++;
                LengthExtraBits[code] = extraBits;
            }
        }

        { //Distance lookups, precomputed
            DistanceBases = new int[30] { 1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193,
                257, 385, 513, 769, 1025, 1537, 2049, 3073, 4097, 6145, 8193, 12289, 16385, 24577 };

            DistanceExtraBits = new int[30];
            int extraBits = 0;
            // Indices 0–3 keep 0 extra bits; from index 4 the count rises every two codes, so 4–5
            // get 1 and 28–29 get 13.
            for (int code = 4; code < 30; code++)
            {
                if (code % 2 == 0) extraBits++;
                DistanceExtraBits[code] = extraBits;
            }
        }

        { //Fixed huffman tables
            // Symbols 0–143 get 8-bit codes 48–191, 144–255 get 9-bit codes 400–511, 256–279 get
            // 7-bit codes 0–23, and 280–287 get 8-bit codes 192–199.
            for (i = 0; i <= 143; i++)
            {
                LiteralNodes[i].Code = 48 + i;
                LiteralNodes[i].Length = 8;
            }
            for (i = 144; i <= 255; i++)
            {
                LiteralNodes[i].Code = 400 + i - 144;
                LiteralNodes[i].Length = 9;
            }
            for (i = 256; i <= 279; i++)
            {
                LiteralNodes[i].Code = i - 256;
                LiteralNodes[i].Length = 7;
            }
            for (i = 280; i <= 287; i++)
            {
                LiteralNodes[i].Code = 192 + i - 280;
                LiteralNodes[i].Length = 8;
            }

            for (i = 0; i <= 31; i++)
            {
                DistanceNodes[i].Code = i;
                DistanceNodes[i].Length = 5;
            }

            FixedTrees = BuildTrees(LiteralNodes, DistanceNodes);
        }
    }

    public DeflateTables()
    {
    }

    /// <summary>
    /// Sums left[i]*right[i] over the length of left, so right must be at least as long; for
    /// example, {2,3}·{4,5} = 23.
    /// </summary>
    internal static int DotProduct(int[] left, int[] right)
    {
        int sum = 0;
        for (int i = 0; i < left.Length; i++)
            sum += left[i] * right[i];
        return sum;
    }

    /// <summary>
    /// Bit cost of the counted symbols under the fixed codes, with extra bits excluded; the count
    /// arrays can be no longer than 288 and 32. For example, 10 literals of value 200 (9 bits each)
    /// plus one symbol 256 (7 bits) cost 97.
    /// </summary>
    internal static int WeightedCost(int[] literalCounts, int[] distanceCounts)
    {
        int cost = 0;
        for (int i = 0; i < literalCounts.Length; i++)
            cost += literalCounts[i] * LiteralNodes[i].Length;
        for (int i = 0; i < distanceCounts.Length; i++)
            cost += distanceCounts[i] * DistanceNodes[i].Length;
        return cost;
    }

    /// <summary>
    /// A length of 0 marks an unused symbol, which keeps code 0.
    /// </summary>
    internal static CodeNode[] CreateNodes(int[] lengths)
    {
        CodeNode[] nodes = new CodeNode[lengths.Length];
        for (int i = 0; i < lengths.Length; i++)
            nodes[i].Length = lengths[i];
        AssignCanonicalCodes(nodes);
        return nodes;
    }

    /// <summary>
    /// Canonical assignment counts the codes of each length, derives the first code of each length
    /// from the counts of shorter lengths, then hands out codes in symbol order. Lengths {2,1,3,3}
    /// give first codes 0, 2 and 6 for lengths 1, 2 and 3, so the symbols get 10, 0, 110 and 111 in
    /// binary. nodes[0] is read first, so the array must not be empty.
    /// </summary>
    internal static void AssignCanonicalCodes(CodeNode[] nodes)
    {
        int maxLength = nodes[0].Length;
        for (int i = 1; i < nodes.Length; i++)
            if (maxLength < nodes[i].Length) maxLength = nodes[i].Length;

        int[] lengthCounts = new int[maxLength + 1];
        for (int i = 0; i < nodes.Length; i++)
            lengthCounts[nodes[i].Length]++;

        int[] nextCodes = new int[maxLength + 1];
        int code = 0;
        // Unused symbols were counted under length 0; clearing that count stops them from shifting
        // the first 1-bit code.
        lengthCounts[0] = 0;
        for (int bits = 1; bits <= maxLength; bits++)
        {
            // Each length starts just past the codes of the previous length, then shifts left to
            // add one bit.
            code = (code + lengthCounts[bits - 1]) << 1;
            nextCodes[bits] = code;
        }

        for (int i = 0; i < nodes.Length; i++)
        {
            int length = nodes[i].Length;
            if (length != 0)
            {
                nodes[i].Code = nextCodes[length];
                nextCodes[length]++;
            }
        }
    }

    internal static TreePair BuildTrees(CodeNode[] literalNodes, CodeNode[] distanceNodes)
    {
        return new TreePair()
        {
            LiteralTree = BuildTree(literalNodes),
            DistanceTree = BuildTree(distanceNodes)
        };
    }

    /// <summary>
    /// Symbols with length 0 are left out. SymbolIndex records each symbol's position, because
    /// partitioning loses it.
    /// </summary>
    internal static TreeNode BuildTree(CodeNode[] nodes)
    {
        LeafEntry[] entries = new LeafEntry[nodes.Length];
        int entryCount = 0;
        for (int i = 0; i < nodes.Length; i++)
        {
            if (nodes[i].Length > 0)
            {
                LeafEntry entry = default(LeafEntry);
                entry.Node = nodes[i];
                entry.SymbolIndex = (ushort)i;
                entries[entryCount++] = entry;
            }
        }

        return BuildTreeNode(entries, entryCount, 0, 0);
    }

    /// <summary>
    /// Builds the subtree reached by reading `level` bits of currentCode. An entry whose full code
    /// equals that path makes this node a leaf; the remaining entries are split by their next bit,
    /// 0 to the left and 1 to the right. For fixed symbol 256 (code 0, 7 bits) the path is seven
    /// left branches.
    /// </summary>
    private static TreeNode BuildTreeNode(LeafEntry[] entries, int entryCount, int currentCode, int level)
    {
        LeafEntry[] leftEntries = new LeafEntry[entryCount];
        LeafEntry[] rightEntries = new LeafEntry[entryCount];
        var root = new TreeNode();
        root.IsLeaf = false;

        int rightCount = 0, leftCount = 0;
        for (int i = 0; i < entryCount; i++)
        {
            LeafEntry entry = entries[i];
            if (entry.Node.Length == level && entry.Node.Code == currentCode)
            {
                root.IsLeaf = true;
                root.Symbol = entry.SymbolIndex;
                continue;
            }

            // Codes are read most-significant bit first, so the bit for depth `level` sits at
            // position Length − level − 1.
            if (((entry.Node.Code >> (entry.Node.Length - level - 1)) & 1) != 0) rightEntries[rightCount++] = entry;
            else leftEntries[leftCount++] = entry;
        }

        // A leaf gets no children; with a prefix-free code, no other entry shares its path.
        if (!root.IsLeaf)
        {
            if (leftCount > 0)
                root.Left = BuildTreeNode(leftEntries, leftCount, currentCode << 1, level + 1);
            if (rightCount > 0)
                root.Right = BuildTreeNode(rightEntries, rightCount, (currentCode << 1) | 1, level + 1);
        }
        return root;
    }

    /// <summary>
    /// Maps length symbols 257–285 to a base length and an extra-bit count; for example, 265 gives
    /// base 11 with 1 extra bit, covering lengths 11–12.
    /// </summary>
    internal static void GetLengthInfo(int symbol, out int baseLength, out int extraBits)
    {
        baseLength = LengthBases[symbol - 257];
        extraBits = LengthExtraBits[symbol - 257];
    }

    internal static void FindLengthCode(int length, out int symbol, out int extraValue, out int extraBits)
    {
        // An exact hit returns its index. Otherwise ~index is the insertion point, and one less is
        // the largest base not above length. Length 12 falls between 11 and 13, giving symbol 265
        // with extra value 1 in 1 bit; 258 hits index 28, giving symbol 285 with no extra bits.
        // Length must be 3–258.
        int index = Array.BinarySearch(LengthBases, length);
        if (index < 0) index = ~index - 1;
        symbol = index + 257;
        extraValue = length - LengthBases[index];
        extraBits = LengthExtraBits[index];
    }

    internal static void FindDistanceCode(int distance, out int code, out int extraValue, out int extraBits)
    {
        // Same search over the distance bases: distance 6 falls between 5 and 7, giving code 4
        // with extra value 1 in 1 bit. Distance must be at least 1.
        int index = Array.BinarySearch(DistanceBases, distance);
        if (index < 0) index = ~index - 1;
        code = index;
        extraValue = distance - DistanceBases[index];
        extraBits = DistanceExtraBits[index];
    }

    /// <summary>
    /// Returns per-symbol code lengths no longer than maxBits; zero-frequency symbols get length 0.
    /// </summary>
    internal static int[] LimitCodeLengths(int[] frequencies, int maxBits)
    {
        return LengthLimiter.LimitLengths(frequencies, maxBits);
    }

    internal static int[] LimitCodeLengthsTo15(int[] frequencies)
    {
        return LengthLimiter.LimitLengths(frequencies, 15);
    }

    /// <summary>
    /// Repeat symbol 16 copies the previous length 3–6 times; 17 writes a run of 3–10 zeros, and 18
    /// a run of 11–138 zeros.
    /// </summary>
    internal static int GetCodeLengthExtraBits(int symbol)
    {
        switch (symbol)
        {
            case 16: return 2;
            case 17: return 3;
            case 18: return 7;
            default: return 0;
        }
    }

    /// <summary>
    /// Run-length encodes `count` lengths starting at offset into a flat list in which each 16, 17
    /// or 18 is followed by its extra value, and every other entry is a length written as is. For
    /// example, 8,8,8,8,8 becomes 8,16,1, and seven zeros become 17,4.
    /// </summary>
    internal static int[] EncodeCodeLengths(int[] lengths, int offset, int count)
    {
        IntList output = new IntList();
        int position = 0;
        while (position < count)
        {
            if (lengths[offset + position] == 0)
            {
                int zeroCount = 0;
                // Counts the zero run, capped at 138 and at the end of the range.
                do
                {
                    zeroCount++;
                }
                while (position + zeroCount < count && zeroCount < 138 && lengths[offset + position + zeroCount] == 0);

                // Runs of one or two zeros are written as plain zeros.
                if (zeroCount < 3)
                {
                    if (zeroCount >= 1) output.Add(0);
                    if (zeroCount >= 2) output.Add(0);
                }
                else if (zeroCount < 11)
                {
                    output.Add(17);
                    output.Add(zeroCount - 3);
                }
                else
                {
                    output.Add(18);
                    output.Add(zeroCount - 11);
                }
                position += zeroCount;
            }
            else
            {
                // A nonzero length is written once before any 16, because 16 repeats the previous
                // entry.
                int value = lengths[offset + position++];
                output.Add(value);

                int repeatCount = 0;
                while (position + repeatCount < count && repeatCount < 6 && lengths[offset + position + repeatCount] == value)
                    repeatCount++;

                // Two or fewer repeats are not consumed; the next passes write them as plain
                // lengths, so 5,5,5 stays 5,5,5.
                if (repeatCount >= 3)
                {
                    output.Add(16);
                    output.Add(repeatCount - 3);
                    position += repeatCount;
                }
            }
        }
        return output.ToArray();
    }

    private sealed class LengthLimiter
    {
        public LengthLimiter()
        {
        }

        /// <summary>
        /// Sorts a copy of the frequencies together with their symbol indices, drops the
        /// zero-frequency prefix, computes lengths for the rest in ascending-weight order, then
        /// writes each length back to its symbol. One used symbol gets length 1; no used symbols
        /// gives all zeros.
        /// </summary>
        internal static int[] LimitLengths(int[] frequencies, int maxBits)
        {
            int[] symbols = new int[frequencies.Length];
            for (int i = 0; i < symbols.Length; i++)
                symbols[i] = i;

            int[] sorted = new int[frequencies.Length];
            Array.Copy(frequencies, sorted, frequencies.Length);
            Array.Sort(sorted, symbols);

            int firstUsed = 0;
            while (firstUsed < sorted.Length && sorted[firstUsed] == 0)
                firstUsed++;

            int[] weights = new int[sorted.Length - firstUsed];
            Array.Copy(sorted, firstUsed, weights, 0, weights.Length);

            int[] codeLengths;
            if (weights.Length == 0) codeLengths = new int[0];
            else if (weights.Length == 1) codeLengths = new int[] { 1 };
            else codeLengths = PackageMerge(weights, maxBits);

            int[] result = new int[frequencies.Length];
            for (int i = 0; i < codeLengths.Length; i++)
                result[symbols[i + firstUsed]] = codeLengths[i];
            return result;
        }

        /// <summary>
        /// Each level merges the original weights with pairwise packages of the previous level.
        /// Walking back from the top, the first 2(n−1) items are scanned: each weight met adds a
        /// bit to its symbol, and each package met needs two items at the level below. Weights
        /// 1,1,2,4 with maxBits 3 give top row 1,1,2,2,4,4,10, which holds four weights and two
        /// packages. The next level yields three weights and one package, the bottom two weights,
        /// so the lengths are 3,3,2,1.
        /// </summary>
        private static int[] PackageMerge(int[] weights, int maxBits)
        {
            int symbolCount = weights.Length;
            int[][] levels = new int[maxBits][];
            levels[0] = weights;

            int[] packages = new int[weights.Length / 2];
            for (int i = 0; i < packages.Length; i++)
                packages[i] = weights[i * 2] + weights[i * 2 + 1];

            for (int level = 1; level < maxBits; level++)
            {
                int[] merged = MergeSorted(packages, weights);
                levels[level] = merged;
                packages = new int[merged.Length / 2];
                for (int i = 0; i < packages.Length; i++)
                    packages[i] = merged[i * 2] + merged[i * 2 + 1];
            }

            int[] codeLengths = new int[symbolCount];
            int taken = symbolCount - 1;
            for (int level = maxBits - 1; level >= 0; level--)
            {
                int[] row = levels[level];
                int packageCount = 0;
                int symbol = 0;
                for (int i = 0; i < taken * 2; i++)
                {
                    // Weights are matched by value in order; this works because MergeSorted places
                    // a weight before any package of equal sum.
                    if (symbol < weights.Length && weights[symbol] == row[i])
                    {
                        codeLengths[symbol]++;
                        symbol++;
                    }
                    else
                    {
                        packageCount++;
                    }
                }
                taken = packageCount;
            }
            return codeLengths;
        }

        /// <summary>
        /// Merges two ascending arrays; on a tie the item from right is taken first.
        /// </summary>
        private static int[] MergeSorted(int[] left, int[] right)
        {
            int[] result = new int[left.Length + right.Length];
            int leftIndex = 0, rightIndex = 0, resultIndex = 0;

            while (leftIndex < left.Length && rightIndex < right.Length)
            {
                if (left[leftIndex] < right[rightIndex]) result[resultIndex++] = left[leftIndex++];
                else result[resultIndex++] = right[rightIndex++];
            }
            while (leftIndex < left.Length)
                result[resultIndex++] = left[leftIndex++];
            while (rightIndex < right.Length)
                result[resultIndex++] = right[rightIndex++];
            return result;
        }
    }

    /// <summary>
    /// Keeps a code node together with its symbol number while BuildTreeNode partitions entries.
    /// </summary>
    private struct LeafEntry
    {
        internal CodeNode Node;
        internal ushort SymbolIndex;
    }
}
