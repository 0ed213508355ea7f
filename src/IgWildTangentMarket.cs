/*
 * Maps product ids to internal ids and exposes the current culture tag.
 */
using System;

public class IgWildTangentMarket : IgIMarket {
	public const string itemsListFileName = "wildtangent.txt";

    static string wildtangentProductPrefix = "item.";

    public static string CultureTag()
    {
        return IgLocTag.CULTURE_TAGS.tag;
    }

    /// <summary>
    /// The id is lowercased and prefixed, so "Gems_10" becomes "item.gems_10".
    /// </summary>
    public static string ProductIdToInternal(string id)
    {
        return wildtangentProductPrefix + id.ToLower();
    }
}
