/*
 * Splits a formatted price into its numeric part and a currency text that stands either before or
 * after the number.
 */
using UnityEngine;

public static class IgSplitPrice {
    private static bool isPriceSymbol(char c)
    {
        return (c >= '0') && (c <= '9');
    }

    /// <summary>
    /// The numeric part runs from the first digit to the last. Text only after it is a suffix
    /// currency: "30 RUB" returns "30" with currency RUB. Text only before it is a prefix: in "RUB
    /// 30.2" the digits span indices 4..7, so the call returns "30.2" with currency RUB. Null,
    /// digit-free strings, bare numbers and strings with text on both sides come back unchanged
    /// with an empty currency.
    /// </summary>
    public static string SplitPrice(string id, out string currency)
    {
        currency = string.Empty;

        if (id == null)
            return id;

        int firstPriceSymIndex = -1;
        for (int i = 0; i < id.Length; ++i)
        {
            if (isPriceSymbol(id[i]))
            {
                firstPriceSymIndex = i;
                break;
            }
        }

        if (firstPriceSymIndex < 0)
            return id;

        int lastPriceSymIndex = -1;
        for (int i = id.Length - 1; i >= 0; --i)
        {
            if (isPriceSymbol(id[i]))
            {
                lastPriceSymIndex = i;
                break;
            }
        }

        if (lastPriceSymIndex < 0)
            return id;

        lastPriceSymIndex += 1;


        if (firstPriceSymIndex == 0)
        {
            if (lastPriceSymIndex < id.Length)
            {
                currency = id.Substring(lastPriceSymIndex).Trim(' ');
                return id.Substring(0, lastPriceSymIndex);
            }
        }
        else if (lastPriceSymIndex == id.Length && firstPriceSymIndex > 0)
        {
            currency = id.Substring(0, firstPriceSymIndex).Trim(' ');
            return id.Substring(firstPriceSymIndex);
        }

        return id;
    }

    private static void TestSplitPrice()
    {
        string currency;
        string s = SplitPrice("RUB 30.2", out currency);
        s = SplitPrice("RUB 30", out currency);
        s = SplitPrice("30 RUB", out currency);
        s = SplitPrice("30.0 RUB", out currency);
        currency = s;
    }
}
