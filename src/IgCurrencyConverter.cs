/*
 * Builds Price values for units, mission packs, ammunition, chests and rewards, mostly in coins,
 * by multiplying gem amounts from database records by fixed per-gem rates. It also checks, spends
 * and credits a Price against the player profile singleton. SpentCurrency calls CheckCurrency
 * itself, so any Price from a Get method can be passed straight to it. The chest helpers swap the
 * item a chest yields, based on open and loss counts from the stats singleton.
 */
using System.Collections.Generic;
using UnityEngine;

public class IgCurrencyConverter
{
	[SaveGameSerialize]
	public class Price
	{
		public IgCurrency curr;

		public int price;

		/// <summary>
		/// If either side is null the result is false, so two null prices are not equal.
		/// </summary>
		public static bool IsEqual(Price a, Price b)
		{
			if (a == null || b == null)
			{
				return false;
			}
			return a.curr == b.curr && a.price == b.price;
		}

		/// <summary>
		/// Compares by amount alone, ignoring currency; the sign follows a.price - b.price, e.g.
		/// 300 against 500 gives -200.
		/// </summary>
		public static int Compare(Price a, Price b)
		{
			return a.price - b.price;
		}

		/// <summary>
		/// A null operand returns the other instance itself. With mismatched currencies the right
		/// operand is returned and a is dropped. Otherwise a new Price holds the sum, e.g. 100 +
		/// 250 coins gives 350.
		/// </summary>
		public static Price operator +(Price a, Price b)
		{
			if (a == null)
			{
				return b;
			}
			if (b == null)
			{
				return a;
			}
			if (a.curr != b.curr)
			{
				return b;
			}
			return new Price
			{
				curr = a.curr,
				price = a.price + b.price
			};
		}
	}

	/// <summary>
	/// Coins per gem for each kind of price; the methods below multiply gem amounts by them.
	/// </summary>
	public static readonly int convertion_unitcap = 7500;

	public static readonly int convertion_unitbuy = 10000;

	public static readonly int convertion_mispbuy = 15000;

	public static readonly int convertion_ammobuy = 7500;

	public static readonly int convertion_opchest = 20000;

	public static readonly int convertion_geminch_green = 32000;

	public static readonly int convertion_geminch_gold = 15000;

	public static readonly int convertion_challengemark = 7500;

	public static readonly int convertion_sharemark = 7500;

	private static Dictionary<string, int> api;

	/// <summary>
	/// Only Gems maps to "GEM"; every other currency falls through to "COIN".
	/// </summary>
	public static string IconTagByPrice(IgCurrency p)
	{
		switch (p)
		{
		case IgCurrency.Gems:
			return "GEM";
		default:
			return "COIN";
		}
	}

	/// <summary>
	/// Every currency other than Gems is checked against money; the test is &gt;=, so an exact
	/// balance passes.
	/// </summary>
	public static bool CheckCurrency(Price p)
	{
		switch (p.curr)
		{
		case IgCurrency.Gems:
			return IgSingletonClassic<IgPlayerProfile>.instance.gems >= p.price;
		default:
			return IgSingletonClassic<IgPlayerProfile>.instance.money >= p.price;
		}
	}

	/// <summary>
	/// When the balance is short it returns false without touching the profile; r is passed on to
	/// the profile's spend call.
	/// </summary>
	public static bool SpentCurrency(Price p, IgReasonForSpending r)
	{
		if (!CheckCurrency(p))
		{
			return false;
		}
		switch (p.curr)
		{
		case IgCurrency.Gems:
			IgSingletonClassic<IgPlayerProfile>.instance.SpentGems(p.price, r);
			break;
		default:
			IgSingletonClassic<IgPlayerProfile>.instance.SpentMoney(p.price, r);
			break;
		}
		return true;
	}

	/// <summary>
	/// There is no balance or sign check, and every currency other than Gems is added to money.
	/// </summary>
	public static void AddCurrency(Price p)
	{
		switch (p.curr)
		{
		case IgCurrency.Gems:
			IgSingletonClassic<IgPlayerProfile>.instance.AddGems(p.price);
			break;
		default:
			IgSingletonClassic<IgPlayerProfile>.instance.AddMoney(p.price);
			break;
		}
	}

	public static Price GetUnitCapPrice(int capLevel)
	{
		Price price = new Price();
		int cap_unlock_gems_step = IgSingletonClassic<IgDatabase>.instance.GetGeneralVariables().cap_unlock_gems_step;
		price.curr = IgCurrency.Money;
		// Linear in capLevel: a step of 2 at level 3 gives 2 * 3 * 7500 = 45000 coins.
		price.price = cap_unlock_gems_step * capLevel * convertion_unitcap;
		return price;
	}

	public static Price GetUnitBuyPrice(string statId)
	{
		Price price = new Price();
		// A unit already bought gets a zero price.
		if (IgSingletonClassic<IgPlayerProfile>.instance.UnitWasBuy(statId))
		{
			return price;
		}
		IgDatabase.Stat statById = IgSingletonClassic<IgDatabase>.instance.GetStatById(statId);
		if (statById == null)
		{
			return price;
		}
		int num = statById.price;
		price.curr = IgCurrency.Money;
		// A stat price of 3 gives 30000 coins.
		price.price = num * convertion_unitbuy;
		return price;
	}

	public static Price GetMissionPackBuyPrice(IgDatabase.MissionPack.Ident id)
	{
		IgDatabase.MissionPack missionPackByIdentificator = IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator(id);
		return GetMissionPackBuyPrice(missionPackByIdentificator);
	}

	public static Price GetMissionPackBuyPrice(IgDatabase.MissionPack pack)
	{
		Price price = new Price();
		if (pack == null)
		{
			return price;
		}
		int num = pack.price_buy;
		price.curr = IgCurrency.Money;
		// A price_buy of 2 gives 30000 coins.
		price.price = num * convertion_mispbuy;
		return price;
	}

	public static Price GetMissionPackUnlockPrice(IgDatabase.MissionPack.Ident id)
	{
		IgDatabase.MissionPack missionPackByIdentificator = IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator(id);
		return GetMissionPackUnlockPrice(missionPackByIdentificator);
	}

	public static Price GetMissionPackUnlockPrice(IgDatabase.MissionPack pack)
	{
		Price price = new Price();
		if (pack == null)
		{
			return price;
		}
		// Copied without conversion, and curr is not set to Money here.
		price.price = pack.price_unlock;
		return price;
	}

	public static Price GetAmmunitionBasePrice(string id)
	{
		return GetAmmunitionBasePrice(IgSingletonClassic<IgDatabase>.instance.FindAmmunitionById(id));
	}

	/// <summary>
	/// The result is always in Money. Gem-priced ammo is converted, e.g. 4 gems gives 30000;
	/// coin-priced ammo is copied as is.
	/// </summary>
	public static Price GetAmmunitionBasePrice(IgDatabase.Ammunition ammo)
	{
		Price price = new Price();
		if (ammo == null)
		{
			return price;
		}
		price.curr = IgCurrency.Money;
		switch (ammo.price_type)
		{
		case IgCurrency.Gems:
			price.price = ammo.price * convertion_ammobuy;
			break;
		default:
			price.price = ammo.price;
			break;
		}
		return price;
	}

	public static Price GetAmmunitionSalePrice(string id)
	{
		return GetAmmunitionSalePrice(IgSingletonClassic<IgDatabase>.instance.FindAmmunitionById(id));
	}

	public static Price GetAmmunitionSalePrice(IgDatabase.Ammunition ammo)
	{
		Price price = new Price();
		if (ammo == null)
		{
			return price;
		}
		// Sums the discounts of earlier entries in the prev chain that share ammo's price type and
		// that the player has bought.
		int num = 0;
		for (IgDatabase.Ammunition ammunition = ammo.prev; ammunition != null; ammunition = ammunition.prev)
		{
			if (ammunition.price_type == ammo.price_type && IgSingletonClassic<IgPlayerProfile>.instance.AmmunitionWasBuyed(ammunition.id))
			{
				num += ammunition.discount;
			}
			// The walk stops after an entry whose own prev lists it as child, so entries before
			// that link are not counted.
			if (ammunition.prev != null && ammunition.prev.child == ammunition)
			{
				break;
			}
		}
		price.curr = IgCurrency.Money;
		price.price = GetAmmunitionBasePrice(ammo).price;
		switch (ammo.price_type)
		{
		case IgCurrency.Gems:
			price.price -= num * convertion_ammobuy;
			break;
		default:
			price.price -= num;
			break;
		}
		// A base of 30000 with bought gem discounts of 2 and 3 gives 30000 - 5 * 7500 = -7500,
		// which the floor raises to 100.
		price.price = Mathf.Max(price.price, 100);
		return price;
	}

	public static Price GetChestOpenPrice(IgDatabase.Loot loot)
	{
		Price price = new Price();
		// loot is read without a null check.
		int open_price = loot.open_price;
		price.curr = IgCurrency.Money;
		switch (loot.open_currency)
		{
		case IgCurrency.Gems:
			price.price = open_price * convertion_opchest;
			break;
		default:
			price.price = open_price;
			break;
		}
		return price;
	}

	/// <summary>
	/// lct classifies each item id, and items it calls GEMS are renamed "coins_spec" in place,
	/// which changes the loot passed in. Null, Money-type or empty loot is left as it is.
	/// </summary>
	public static void ConvertLootVariants(IgDatabase.Loot loot, System.ActionR<IgDatabase.LootChestType, string> lct)
	{
		if (loot == null || loot.type == IgDatabase.LootType.Money || loot.items == null || loot.items.Count == 0)
		{
			return;
		}
		for (int i = 0; i < loot.items.Count; i++)
		{
			if (lct(loot.items[i].id) == IgDatabase.LootChestType.GEMS)
			{
				loot.items[i].id = "coins_spec";
			}
		}
	}

	public static int GetLootCoinsSpecial(string chestId)
	{
		switch (chestId)
		{
		// Only "chest_gold" uses the gold rate; any other id uses the green one, e.g. 2 green gems
		// give 64000.
		default:
			return convertion_geminch_green * IgSingletonClassic<IgDatabase>.instance.GetGeneralVariables().chest_green_gems;
		case "chest_gold":
			return convertion_geminch_gold * IgSingletonClassic<IgDatabase>.instance.GetGeneralVariables().chest_gold_gems;
		}
	}

	public static void CheckFirstOpenChest(string chestId, ref IgDatabase.ChestItem chestItem)
	{
		// Replaces the caller's reference with a copy of id and chance, so the object passed in is
		// not edited. For the three named chests, opens 0, 1 and 2 get a fixed id, and later opens
		// keep the copied id.
		IgDatabase.ChestItem chestItem2 = new IgDatabase.ChestItem();
		chestItem2.id = chestItem.id;
		chestItem2.chance = chestItem.chance;
		chestItem = chestItem2;
		int openChestCount = IgSingletonClassic<IgStats>.instance.GetOpenChestCount(chestId);
		if (chestId == "chest_brown" && openChestCount < 3)
		{
			switch (openChestCount)
			{
			case 0:
				chestItem.id = "i_dmg_boost_small";
				break;
			case 1:
				chestItem.id = "coins";
				break;
			case 2:
				chestItem.id = "i_armorshard";
				break;
			}
		}
		if (chestId == "chest_green" && openChestCount < 3)
		{
			switch (openChestCount)
			{
			case 0:
				chestItem.id = "i_drop3";
				break;
			case 1:
				chestItem.id = "coins_spec";
				break;
			case 2:
				chestItem.id = "i_ap_boost_medium";
				break;
			}
		}
		// Written as an early return, with the same effect as the two blocks above.
		if (!(chestId == "chest_gold") || openChestCount >= 3)
		{
			return;
		}
		switch (openChestCount)
		{
		case 0:
			chestItem.id = "coins_spec";
			break;
		case 1:
			chestItem.id = "i_hp_boost_big";
			break;
		case 2:
			chestItem.id = "i_drop6";
			break;
		}
	}

	public static void CheckFirstRemoveChest(string chestId, ref IgDatabase.ChestItem chestItem)
	{
		// Same copy-first pattern, keyed by loss count: brown is changed only at count 0, green
		// and gold at counts 0 and 1.
		IgDatabase.ChestItem chestItem2 = new IgDatabase.ChestItem();
		chestItem2.id = chestItem.id;
		chestItem2.chance = chestItem.chance;
		chestItem = chestItem2;
		int lostChestCount = IgSingletonClassic<IgStats>.instance.GetLostChestCount(chestId);
		if (chestId == "chest_brown" && lostChestCount < 1)
		{
			chestItem.id = "i_dmg_boost_small";
		}
		if (chestId == "chest_green" && lostChestCount < 2)
		{
			if (lostChestCount == 1)
			{
				chestItem.id = "i_drop3";
			}
			else
			{
				chestItem.id = "i_ap_boost_medium";
			}
		}
		if (chestId == "chest_gold" && lostChestCount < 2)
		{
			if (lostChestCount == 1)
			{
				chestItem.id = "coins_spec";
			}
			else
			{
				chestItem.id = "i_hp_boost_big";
			}
		}
	}

	public static Price GetChallengeReward(IgDatabase.AwardMark chalMark)
	{
		Price price = new Price();
		price.curr = IgCurrency.Money;
		// 3 gems give 22500 coins.
		price.price = convertion_challengemark * chalMark.gems;
		return price;
	}

	public static Price GetShareSpecialReward(int rub)
	{
		Price price = new Price();
		price.curr = IgCurrency.Money;
		// A rub of 2 gives 15000 coins.
		price.price = rub * convertion_sharemark;
		return price;
	}
}
