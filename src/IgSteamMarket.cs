/*
 * Converts price strings to integer hundredths.
 */
using UnityEngine;
using System;

public class IgSteamMarket : IgIMarket {
	public const string itemsListFileName = "steam.txt";

	private static readonly IgLocalizationTag languagesTags = IgLocTag.LANGUAGE_TAGS;

    /// <summary>
    /// A comma, or else a dot, marks the fraction, which is read as hundredths. "12" gives 1200 and
    /// "12.05" gives 1205, while a one-digit fraction is scaled by ten, so "12,5" gives 1250. Any
    /// parse failure, or a fraction of 100 or more such as "12.345", returns 0.
    /// </summary>
    public static int ConvertPrice(string price)
    {
        if (price == null)
            return 0;

        int sep = price.IndexOf(',');
        if (sep < 0)
            sep = price.IndexOf('.');

        if (sep < 0)
        {
            int val;
            if (!Int32.TryParse(price, out val))
                return 0;
            else
                return val * 100;
        }
        else
        {
            int main;
            if (!Int32.TryParse(price.Substring(0, sep), out main))
                return 0;

            int floating;
            if (!Int32.TryParse(price.Substring(sep + 1), out floating))
                return 0;
            if (floating < 0 || floating >= 100)
                return 0;

            if (price.Length - sep - 1 == 1)
                floating *= 10;

            return main * 100 + floating;
        }
    }
}
