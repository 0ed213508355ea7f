/*
 * Holds item list locations and turns store product ids into localization tags.
 */
using UnityEngine;

public static class IgMarket {
	public const string itemsListDefault = "Data/itemslist.json";
	public const string itemsListURL		= "http://t1.market.example/MarketItems/";

	/// <summary>
	/// Keeps the number after the last underscore, prefixed with GEMS_ when the id contains GEMS in
	/// any case and with COINS_ otherwise. For example, coins_pack_100 gives COINS_100, whose tag
	/// is NAME_COINS_100. An id without an underscore is returned unchanged.
	/// </summary>
	private static string ItemNameByID(string id) {
		int lastIndex = id.LastIndexOf('_');
		if (lastIndex < 0) return id;

		string prefix = "COINS_";
		if (id.ToUpper().Contains("GEMS")) prefix = "GEMS_";

		return prefix + IgUtils.ParseInt(id.Substring(lastIndex + 1)).ToString();
	}

	public static IgLocalizationTag LocalizationItemNameByID(string id) {
		return new IgLocalizationTag("NAME_" + ItemNameByID(id).ToUpper());
	}
}
