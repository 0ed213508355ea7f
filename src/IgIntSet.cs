/*
 * Integer set filled from an array; null or empty input leaves it empty.
 */
using System.Collections.Generic;

public class IgIntSet : HashSet<int> {
    public IgIntSet(int[] arr)
    {
        if (arr == null || arr.Length == 0)
            return;

        for (int i = 0; i < arr.Length; i++)
            Add(arr[i]);
    }

    public IgIntSet()
    {
    }
}
