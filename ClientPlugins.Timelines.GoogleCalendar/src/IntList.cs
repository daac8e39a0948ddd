/*
 * Growable int list that starts with room for 16 items and doubles when full; Add returns the new
 * item's index, and ToArray copies out exactly Count items.
 */
using System;

internal class IntList
{
    private int[] Elements;
    private int Counter;

    public int Count => Counter;

    public int this[int index] => Elements[index];

    public IntList()
    {
        this.Elements = new int[16];
    }

    public int Add(int v)
    {
        if (Counter == Elements.Length)
        {
            int[] newElements = new int[Counter * 2];
            Array.Copy(Elements, 0, newElements, 0, Counter);
            Elements = newElements;
        }
        int index = Counter;
        Elements[Counter] = v;
        Counter = index + 1;
        return index;
    }

    public int[] ToArray()
    {
        int[] result = new int[Counter];
        Array.Copy(Elements, result, Counter);
        return result;
    }
}
