/*
 * Turns game happenings such as missions, chests, purchases, upgrades, tutorials and challenges
 * into "Stats" events on IgGoogleAnalytics, packing the details into a label with MakeLabel. Event
 * actions are built from a mission or loot statistics_id plus a suffix. Most methods return early
 * when that id is empty or no mission has been won. Apart from StartSession, every method sends
 * only when the analytics singleton already exists, checked through isInstantiated.
 */
using System;
using System.Linq;

using UnityEngine;

internal static class IgStatistics
{
	public static void StartSession()
	{
		IgGoogleAnalytics.i.StartSession();
	}

	public static void EndSession()
	{
		if (IgGoogleAnalytics.isInstantiated)
		{
			IgGoogleAnalytics.i.EndSession();
		}
	}

	public static bool IsProcessing()
	{
		return IgGoogleAnalytics.isInstantiated && IgGoogleAnalytics.i.IsProcessing();
	}

	public static void Event(string token, params string[] prms)
	{
	}

	public static void EventA(string token, string[] prms)
	{
	}

	public static void EventBgn(string token)
	{
	}

	public static void EventEnd(string token)
	{
	}

	private static string MakeDifficultyString(IgMissionDifficulty difficulty)
	{
		// NORMAL is reported as "medium", and any value without a case is reported as "default".
		switch (difficulty)
		{
			case IgMissionDifficulty.CASUAL:
				return "casual";

			case IgMissionDifficulty.EASY:
				return "easy";

			case IgMissionDifficulty.NORMAL:
				return "medium";

			case IgMissionDifficulty.HARD:
				return "hard";

			default:
				return "default";
		}
	}

	public enum MissionEvent
	{
		Start,
		Win,
		Lost,
		Surrender
	}


	/// <summary>
	/// The suffix depends on history: A means never won, and for Start it means never started
	/// before. B means started before but not yet won for Start, and lost or surrendered after a
	/// win for the other events. C means started or won again after a win. Example: a mission
	/// started before but never won, raised with Start, gives statistics_id + "_started_B".
	/// </summary>
	public static void MissionStartEnd(IgDatabase.Mission mission, IgMissionDifficulty difficulty, MissionEvent ev)
	{
		if (mission == null)
		{
			return;
		}
		if (String.IsNullOrEmpty(mission.statistics_id))
		{
			return;
		}

		uint missionId = IgStats.i.GetId(mission.ident);
		// Counts as won if any recorded result for this mission id has victory set.
		bool alreadyWon = IgStats.i.common.missions.Any(e => e.mission == missionId && e.victory);

		string team = String.Empty;
		// Team stays empty when no BrideRia instance exists.
		if (BrideRia.isInstantiated)
		{
			team = MakeTeamString(BrideRia.i.missionParams);
		}

		string playMode = String.Empty;
		switch (ev)
		{
			case MissionEvent.Start:
				if (!IgStats.i.common.missionsStarted.Any(e => e.mission == missionId))
				{
					playMode = "_started_A";
				}
				else if (!alreadyWon)
				{
					playMode = "_started_B";
				}
				else
				{
					playMode = "_started_C";
				}
				break;

			case MissionEvent.Win:
				if (!alreadyWon)
				{
					playMode = "_win_A";
				}
				else
				{
					playMode = "_win_C";
				}
				break;

			case MissionEvent.Lost:
				if (!alreadyWon)
				{
					playMode = "_lost_A";
				}
				else
				{
					playMode = "_lost_B";
				}
				break;

			case MissionEvent.Surrender:
				if (!alreadyWon)
				{
					playMode = "_surrender_A";
				}
				else
				{
					playMode = "_surrender_B";
				}
				break;

			default:
				return; // not allowed other values
		}

		string[] prms = new string[] { "date", IgStats.i.common.startDate, "difficulty", MakeDifficultyString(difficulty), "team", team };

		if (IgGoogleAnalytics.isInstantiated)
		{
			IgGoogleAnalytics.i.Event("Stats", mission.statistics_id + playMode, IgGoogleAnalytics.MakeLabel(prms), 0);
		}
	}

	/// <summary>
	/// Returns the statistics_id of the last completed mission, in pack and mission order, that has
	/// one, or null if none qualifies.
	/// </summary>
	private static string HighestLevelWon()
	{
		string maxExtWon = null;
		foreach (IgDatabase.MissionPack mpack in IgDatabase.i.GetMissionPacks())
		{
			foreach (IgDatabase.Mission mission in mpack.missions)
			{
				if (IgPlayerProfile.i.IsMissionComplete(mission.ident) && !string.IsNullOrEmpty(mission.statistics_id))
				{
					maxExtWon = mission.statistics_id;
				}
			}
		}
		return maxExtWon;
	}

	public static void ChestOpen(BrideRiaEvent.ChestOpen chest)
	{
		Event("Chest Open", "chest", chest.id);

		// The Stats event needs a won mission and loot with a statistics_id; the plain chest event
		// above is raised in every case.
		string extId = HighestLevelWon();
		if (extId == null)
		{
			return;
		}

		IgDatabase.Loot loot = IgDatabase.i.GetLootByIndex(chest.lootId);
		if (loot == null)
		{
			return;
		}
		if (String.IsNullOrEmpty(loot.statistics_id))
		{
			return;
		}

		// Item is "0" when the chest has none, or else "1_" plus the item. Concatenation joins
		// money and mission with a space, e.g. 150 and "m3" give "150 m3".
		string[] prms = new string[] 
		{ 
			"Money", chest.money.ToString(),
			"Item", String.IsNullOrEmpty(chest.item) ? "0" : "1_" + chest.item,
			"Mission", extId,
			"Concatenation", chest.money.ToString() + " " + extId,
		};

		if (IgGoogleAnalytics.isInstantiated)
		{
			IgGoogleAnalytics.i.Event("Stats", loot.statistics_id + " chest opened", IgGoogleAnalytics.MakeLabel(prms), 0);
		}
	}

	/// <summary>
	/// Only money and gems are reported; any other currency skips the spending event.
	/// </summary>
	private static bool MakePriceIds(IgCurrencyConverter.Price price, out string suffix, out string currency)
	{
		if (price.curr == IgCurrency.Money)
		{
			currency = "Money";
			suffix = " Money spent";
			return true;
		}

		if (price.curr == IgCurrency.Gems)
		{
			// Gems are labelled "Ruby" in reports.
			currency = "Ruby";
			suffix = " ruby spendings";
			return true;
		}

		currency = null;
		suffix = null;
		return false;
	}

	public enum Purchase 
	{
		Item,
		Ammunition,
		Character,
        Pack,
	}

	/// <summary>
	/// Raises a per-type event first (Item and Character only), then a spending event. The spending
	/// event needs a positive count, a level and a Money or Gems price. The level comes from the
	/// running mission when there is one, or else from HighestLevelWon.
	/// </summary>
	public static void ItemPurchase(string id, int count, IgCurrencyConverter.Price price, Purchase type)
	{
		switch (type)
		{
			case Purchase.Item:
				string uuid = BrideRia.GameUUID();
				if (string.IsNullOrEmpty(uuid))
				{                    
					Event("Item Purchase", "item", id, "count", count.ToString());
				}
				else
				{
					// The mission uuid is added only when BrideRia.GameUUID is non-empty.
					Event("Item Purchase", "item", id, "count", count.ToString(), "mission_uuid", BrideRia.GameUUID());
				}
				break;

			case Purchase.Character:
				Event("Unit Purchase", "unit", id);
				break;
		}
        
		if (count <= 0)
		{
			return;
		}

		string level = null;
		if (BrideRia.isInstantiated && BrideRia.i.missionParams != null && BrideRia.i.missionParams.mission != null)
		{
			level = BrideRia.i.missionParams.mission.statistics_id;
		}
		else
		{
			level = HighestLevelWon();
		}

		if (level == null)
		{
			return;
		}

		string suffix;
		string currency;

		if (!MakePriceIds(price, out suffix, out currency))
		{
			return;
		}

		// Item is the id alone for a count of 1, or the count plus "_" for more, e.g. 3 grenades
		// give "3_grenade".
		string[] prms = new string[]
		{ 
            currency, price.price.ToString(),
            "Item", count == 1 ? id : (count.ToString() + "_" + id)
		};

		// Suffix codes are: Item none, Ammunition _A, Character _C and Pack _D (UpgradeUnit uses
		// _B). Example: Gems for ammunition in mission "m5" give "m5 ruby spendings_A".
		switch (type)
		{
			case Purchase.Item:
				break;

			case Purchase.Ammunition:
				suffix += "_A";
				break;

			case Purchase.Character:
				suffix += "_C";
				break;

			case Purchase.Pack:
				suffix += "_D";
				break;

			default:
				return;
		}

		// spendings
		if (IgGoogleAnalytics.isInstantiated)
		{
			IgGoogleAnalytics.i.Event("Stats", level + suffix, IgGoogleAnalytics.MakeLabel(prms), 0);
		}
	}

	/// <summary>
	/// Needs a won mission and a Money or Gems price. Example: Money gives the action extId + "
	/// Money spent_B".
	/// </summary>
	public static void UpgradeUnit(string unit, string id, int level, int cap, IgCurrencyConverter.Price price)
	{
		string extId = HighestLevelWon();
		if (extId == null)
		{
			return;
		}

		string suffix;
		string currency;
		if (!MakePriceIds(price, out suffix, out currency))
		{
			return;
		}
		suffix += "_B";

		string[] prms = new string[]
		{ 
            currency, price.price.ToString(),
            "unit", unit, 
            "id", id, 
            "level", level.ToString(), 
            "cap", cap.ToString(),
		};

		// spendings
		if (IgGoogleAnalytics.isInstantiated)
		{
			IgGoogleAnalytics.i.Event("Stats", extId + suffix, IgGoogleAnalytics.MakeLabel(prms), 0);
		}
	}

    public static void ItemUse(string id)
	{
		// Needs BrideRia and its missionParams to exist.
		string mission = BrideRia.i.missionParams.mission != null ? BrideRia.i.missionParams.mission.ident : String.Empty;
		Event("Item Use", "item", id, "mission", mission, "mission_uuid", BrideRia.GameUUID());
	}

	/// <summary>
	/// The label always holds ten pairs, "Item 1" to "Item 10". Used items beyond ten are dropped,
	/// and empty slots read "0". Example: three items used gives Items 4 to 10 as "0".
	/// </summary>
	public static void MissionUsedItems(IgDatabase.Mission mission)
	{
		if (mission == null)
		{
			return;
		}
		if (String.IsNullOrEmpty(mission.statistics_id))
		{
			return;
		}

		IgStats.ItemUsedEntry[] itemsUsed = IgStats.i.mission.itemsUsed;
		if (itemsUsed != null && itemsUsed.Length > 0)
		{
			string[] usedIds = new string[20]; // max 10 items without name
			const int elemsPerParam = 2;
			const int maxItems = 20 / elemsPerParam;
			for (int i = 0; i < maxItems; ++i)
			{
				usedIds[2 * i] = String.Format("Item {0}", i + 1);
				usedIds[2 * i + 1] = (i < itemsUsed.Length ? IgStats.i.GetIdString(itemsUsed[i].id) : "0");
			}

			if (IgGoogleAnalytics.isInstantiated)
			{
				IgGoogleAnalytics.i.Event("Stats", mission.statistics_id + " Item used", IgGoogleAnalytics.MakeLabel(usedIds), 0);
			}
		}
	}

	public static void MissionEnd(IgDatabase.Mission mission, IgMissionDifficulty difficulty, int lootMoney, bool specialReward)
	{
		if (mission == null)
		{
			return;
		}
		if (String.IsNullOrEmpty(mission.statistics_id))
		{
			return;
		}

		if (lootMoney != 0)
		{
			string[] money = new string[0];
			// Walks every integer value from CASUAL to HARD and reports loot only under the played
			// difficulty. Example: NORMAL with 200 gives casual 0, easy 0, medium 200 and hard 0.
			for (IgMissionDifficulty i = IgMissionDifficulty.CASUAL; i <= IgMissionDifficulty.HARD; ++i)
			{
				IgUtils.ArrayAppend(ref money, MakeDifficultyString(i));
				IgUtils.ArrayAppend(ref money, (difficulty == i ? lootMoney : 0).ToString());
			}

			if (IgGoogleAnalytics.isInstantiated)
			{
				IgGoogleAnalytics.i.Event("Stats", mission.statistics_id + " Money looted", IgGoogleAnalytics.MakeLabel(money), 0);
			}
		}

		// A special reward sends a separate "Coins win" event, whether or not any money was
		// looted.
		if (specialReward)
		{
			string[] special = new string[] { "date", IgStats.i.common.startDate, "mission", mission.statistics_id };

			if (IgGoogleAnalytics.isInstantiated)
			{
				IgGoogleAnalytics.i.Event("Stats", "Coins win", IgGoogleAnalytics.MakeLabel(special), 0);
			}
		}
	}

	public static void PlayTutorial(bool first)
	{
		string[] prms = new string[] { "date", IgStats.i.common.startDate, "first", first ? "YES" : "NO" };

		if (IgGoogleAnalytics.isInstantiated)
		{
			IgGoogleAnalytics.i.Event("Stats", "T_Yes", IgGoogleAnalytics.MakeLabel(prms), 0);
		}
	}

	public static void SkipTutorial(IgDatabase.Mission mission)
	{
		string mid = null;
		if (mission != null)
		{
			mid = mission.statistics_id;
		}

		// start is "YES" when the mission is null or has no statistics_id. The mission field is an
		// empty string rather than null.
		string[] prms1 = new string[] 
		{ 
			"date", IgStats.i.common.startDate,
			"start", String.IsNullOrEmpty(mid) ? "YES" : "NO",
			"mission", mid == null ? String.Empty : mid
		};

		if (IgGoogleAnalytics.isInstantiated)
		{
			IgGoogleAnalytics.i.Event("Stats", "T_Miss", IgGoogleAnalytics.MakeLabel(prms1), 0);
		}
	}

    public static void ChallengeComplete(string id, IgCurrencyConverter.Price price)
    {
        Event("Challenge Complete", "challenge", id, "mission_uuid", BrideRia.GameUUID());
        
        // Rewards that are free or negative raise only the challenge event above; a Money or Gems
        // reward sends e.g. "Ruby by challenge".
        if (price.price <= 0)
        {
            return;
        }

        string suffix;
        string currency;
        
        if (!MakePriceIds(price, out suffix, out currency))
        {
            return;
        }

        string[] prms = new string[]
		{ 
            "date", IgStats.i.common.startDate,
			currency, price.price.ToString(),
			
		};

        // spendings
        if (IgGoogleAnalytics.isInstantiated)
        {
            IgGoogleAnalytics.i.Event("Stats", currency + " by challenge", IgGoogleAnalytics.MakeLabel(prms), 0);
        }
    }

	/// <summary>
	/// Always returns three slots. They are filled in team order by the first units that have a
	/// statId, and the rest of the team is ignored. Only the filled prefix is sorted, so empty
	/// slots stay at the end. Example: "tank", "medic" gives ["medic","tank",""].
	/// </summary>
	public static string[] MakeTeamArray(IgMissionParameters missionParams)
	{
		string[] team = new string[] { String.Empty, String.Empty, String.Empty };
		if (missionParams == null)
		{
			return team;
		}

		int squadCount = 0;
		for (int i = 0; i < missionParams.team.Length && squadCount < team.Length; ++i)
		{
			IgUnitDesc unitDesc = missionParams.team[i];
			if (unitDesc != null && !String.IsNullOrEmpty(unitDesc.statId))
			{
				team[squadCount++] = unitDesc.statId;
			}
		}

		Array.Sort(team, 0, squadCount);

		return team;
	}

	/// <summary>
	/// Joins the non-empty slots with commas, e.g. "medic,tank", or returns an empty string for no
	/// units.
	/// </summary>
	public static string MakeTeamString(IgMissionParameters missionParams)
	{
		string[] team = MakeTeamArray(missionParams);

		string teamId = String.Empty;
		foreach (string statId in team)
		{
			if (String.IsNullOrEmpty(statId))
			{
				continue;
			}

			if (teamId.Length > 0)
			{
				teamId += ",";
			}
			teamId += statId;
		}

		return teamId;
	}
}
