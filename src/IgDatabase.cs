/*
 * Reads one signed, encrypted JSON game-data resource when the object is constructed and turns it
 * into typed tables: unit stats, skills, drop objects, ammunition and its sources, shop items,
 * upgrades, missions and mission packs, loot, bank and exchange offers, sound types and animation
 * events. Load reads the sections in dependency order, because later records hold direct
 * references to earlier ones. Drop objects and skills come before the stats that point at skills,
 * ammunition records exist before their next/child links, and missions before the packs that chain
 * them. Most scalar fields are filled by reflection in ReadObjectFields, which matches JSON keys
 * to public field names and parses the text by field type. Lookups then scan the arrays linearly
 * or use the shop-item and animation-event dictionaries, and the nested serializer classes save
 * skills and drop objects by id and resolve them back through FindSkill and FindDropObject.
 */
using UnityEngine;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;


using Field = System.Reflection.FieldInfo;

using Object = UnityEngine.Object;


public class IgDatabase : IgSingletonClassic<IgDatabase>
{
	/// <summary>
	/// Resource path handed to Resources.Load in LoadJson and repeated in its error messages.
	/// </summary>
	public static readonly string databasePath = "Data/Gamedata.json";
	
	/// <summary>
	/// LoadJson concatenates the two parts in both orders to build the keys of its two decryption
	/// passes: keyPartB + keyPartA for the first pass over the decoded bytes, keyPartA + keyPartB
	/// for the second.
	/// </summary>
	public static readonly string keyPartA = "KEY_PART_A_PLACEHOLDER";
    public static readonly string keyPartB = "KEY_PART_B_PLACEHOLDER";

    public static readonly bool encryptionSupported = true;

	public static float ap_mod_static = 5f;

	/// <summary>
	/// Filled from the bank section. Entries with a non-zero get_gems go to gemsBMList and all
	/// others go here; both lists are then sorted by descending shop_priority.
	/// </summary>
	public List<BankItem>					coinsBMList;
	public List<BankItem>					gemsBMList;
	/// <summary>
	/// Sorted by ExchangeItem.CompareTo, so the highest priority comes first.
	/// </summary>
	public List<ExchangeItem>				exchangeList;
	public List<TwitterPost>				twPosts;
	/// <summary>
	/// Built by GetPrimaryUpgrades and only for stats that have an entry in primary_upgrade. It has
	/// no initializer, so it stays null when that section is missing, and GetPrimaryUpgrade then
	/// throws.
	/// </summary>
	private List<PrimaryUpgrade>			primaryUpgrades;
	private List<SecondaryUpgrade>			secondaryUpgrades;
	/// <summary>
	/// Records from the "Ammunition" section. Their next, child and prev links are wired in a
	/// second pass once every record exists.
	/// </summary>
	public Ammunition[]						ammunitions;
	/// <summary>
	/// Body sources first, then weapon sources, in one array. FindAmmunitionSource returns the
	/// first id match, so a body and a weapon with the same id resolve to the body.
	/// </summary>
	public AmmunitionSource[]				ammunitionSources;
	/// <summary>
	/// One ShopItem per run of consecutive item packs sharing a contains_id, built by
	/// CreateAllShopItem.
	/// </summary>
	public List<ShopItem>					AllShopItems;
	/// <summary>
	/// Null until Load reaches the loot section, so the loot accessors throw if called earlier.
	/// </summary>
	private List<Loot>						loot;
	private List<LootCollection>			lootCollection;

	/// <summary>
	/// Compatibility matrix read from skills_coexistence; CheckSkillsCoexistence answers from it.
	/// </summary>
	private readonly SkillsCoexistence		skillsCoexistence	= new SkillsCoexistence();
	/// <summary>
	/// These start out empty rather than null, so lookups that run before Load replaces them see
	/// empty arrays.
	/// </summary>
	private ShopItemPack[]					shopItemPacks		= new ShopItemPack[0];
	public SoundType[]						soundTypes			= new SoundType[0];
	public List<AwardMark>					challengeMarks		= new List<AwardMark>();
	public List<AwardMark>					sharingMarks		= new List<AwardMark>();
	private Stat[]							stats				= new Stat[0];
	private Skill[]							skills				= new Skill[0];
	private DropObject[]					dropObjects			= new DropObject[0];
	private GeneralVariables				generalVariables	= new GeneralVariables();
	private MissionVariables[]				missionVariables	= new MissionVariables[0];
	private Mission[]						missions			= new Mission[0];
	private MissionPack[]					missionPacks		= new MissionPack[0];

	/// <summary>
	/// Maps ShopItem.id to its item. It is rebuilt from AllShopItems on each Load, and when two
	/// items share an id the later one overwrites the earlier.
	/// </summary>
	private readonly Dictionary<string, ShopItem> shopItemsIndex = new Dictionary<string, ShopItem>();
	/// <summary>
	/// Model name → clip name → events sorted by time. LoadAnimationEvents stores both names
	/// exactly as written, while GetAnimationEvents lowercases them before the lookup, so only
	/// entries written in lowercase can be found.
	/// </summary>
	private readonly Dictionary<string, Dictionary<string, AnimationEvent[]>> animationEvents = new Dictionary<string, Dictionary<string, AnimationEvent[]>>();

	public IgDatabase()
	{
		// Everything is read here. If the resource cannot be loaded or verified, LoadJson returns
		// null and the first section access in Load throws, so construction fails.
		Load();
	}

	/// <summary>
	/// Returns the internal array itself, so changes made by a caller affect the database.
	/// </summary>
	public MissionPack[] GetMissionPacks() {
		return missionPacks;
	}

	public int GetMissionsCount() {
		return missions.Length;
	}

	/// <summary>
	/// Indexes the full mission list, including excluded missions, and throws for an index outside
	/// 0..GetMissionsCount()-1.
	/// </summary>
	public Mission GetMissionByIndex(int _index) {
		return missions[_index];
	}

	/// <summary>
	/// Counts only the missions kept in the pack, meaning known and not excluded, in pack order.
	/// Returns null for an unknown pack or an index past the end; the index must not be negative.
	/// </summary>
	public Mission GetMissionByIndex(MissionPack.Ident ident, int index) {
		MissionPack pack = GetMissionPackByIdentificator(ident);
		if (pack != null && pack.missions != null && index < pack.missions.Length) {
			return pack.missions[index];
		}
		return null;
	}

	/// <summary>
	/// Exact, case-sensitive comparison; the first matching mission in file order wins even when
	/// identifiers repeat.
	/// </summary>
	public Mission GetMissionByIdentificator(string ident) {
		return FindMission(m => m.ident == ident);
	}

	/// <summary>
	/// Unlike the identifier lookup, scene names are compared ignoring case.
	/// </summary>
	public Mission GetMissionBySceneName(string name) {
		return FindMission(m => String.Compare(m.scene, name, true) == 0);
	}

	/// <summary>
	/// Linear scan in file order that returns the first mission satisfying the predicate, or null
	/// when none does or the table is null.
	/// </summary>
	public Mission FindMission(Func<Mission, bool> pred) {
		if (missions == null) {
			return null;
		}

		foreach (Mission mission in missions) {
			if (pred(mission)) {
				return mission;
			}
		}
		return null;
	}

	/// <summary>
	/// Null when no pack has this ident.
	/// </summary>
	public MissionPack GetMissionPackByIdentificator(MissionPack.Ident ident) {
		return Array.Find(missionPacks, mp => mp.ident == ident);
	}

	public bool IsTutorialMission(string ident) {
		Mission mission = GetMissionByIdentificator(ident);
		return mission != null && mission.isTutorial;
	}

	/// <summary>
	/// When no post matches, returns a new TwitterPost whose fields are all null rather than
	/// returning null.
	/// </summary>
	public TwitterPost GetTwitterPostById(string id) {
		if (twPosts != null && twPosts.Count > 0) {
			for (int i = 0; i < twPosts.Count; i++) {
				if (id == twPosts[i].id) {
					return twPosts[i];
				}
			}
		}
		return new TwitterPost();
	}

	/// <summary>
	/// The first post in the section serves as the default; an empty list yields a blank post.
	/// </summary>
	public TwitterPost GetDefaultPost() {
		if (twPosts != null && twPosts.Count > 0) {
			return twPosts[0];
		}
		return new TwitterPost();
	}

	/// <summary>
	/// Walks stats in stat order, so it must run after the stats are loaded. Each stat id found as
	/// a key must map to an object with health, armor and ap arrays. A missing array arrives as
	/// null and makes ReadPrimaryUpgradeContent throw.
	/// </summary>
	private void GetPrimaryUpgrades(Hashtable upgrtable) {
		primaryUpgrades = new List<PrimaryUpgrade>();

		for (int i = 0; i < stats.Length; i++) {
			if (!upgrtable.ContainsKey(stats[i].id)) {
				continue;
			}

			var upgrade = new PrimaryUpgrade();
			upgrade.charId = stats[i].id;

			var data = upgrtable[upgrade.charId] as Hashtable;
			upgrade.health	= ReadPrimaryUpgradeContent(data["health"] as ArrayList);
			upgrade.armor	= ReadPrimaryUpgradeContent(data["armor"] as ArrayList);
			upgrade.ap		= ReadPrimaryUpgradeContent(data["ap"] as ArrayList);

			primaryUpgrades.Add(upgrade);
		}
	}

	/// <summary>
	/// Each entry is an object with keys c, d and p, which become cap, delta and price. The values
	/// go through ToString before ParseInt, so both JSON numbers and numeric strings are accepted.
	/// A missing key throws on the null value.
	/// </summary>
	private static List<PrimaryUpgrade.Content> ReadPrimaryUpgradeContent(ArrayList data) {
		var result = new List<PrimaryUpgrade.Content>();

		for (int i = 0; i < data.Count; i++) {
			var entry = data[i] as Hashtable;
			result.Add(new PrimaryUpgrade.Content() {
				cap		= IgUtils.ParseInt(entry["c"].ToString()),
				delta	= IgUtils.ParseInt(entry["d"].ToString()),
				price	= IgUtils.ParseInt(entry["p"].ToString()),
			});
		}

		return result;
	}

	/// <summary>
	/// Linear search by stat id; returns null when the stat has no primary upgrade.
	/// </summary>
	public PrimaryUpgrade GetPrimaryUpgrade(string statId) {
		for (int i = 0; i < primaryUpgrades.Count; i++) {
			if (primaryUpgrades[i].charId == statId) {
				return primaryUpgrades[i];
			}
		}
		return null;
	}

	/// <summary>
	/// Walks skills in skill order, so it must run after the skills are loaded. Each skill id found
	/// as a key maps to an array of level entries, and ReadObjectFields fills each Content from its
	/// entry by field name.
	/// </summary>
	private void GetSecondaryUpgrades(Hashtable upgrtable) {
		secondaryUpgrades = new List<SecondaryUpgrade>();

		for (int i = 0; i < skills.Length; i++) {
			if (!upgrtable.ContainsKey(skills[i].id)) {
				continue;
			}

			var upgrade = new SecondaryUpgrade();
			upgrade.skillId = skills[i].id;
			upgrade.skillupgrades = new List<SecondaryUpgrade.Content>();

			var data = upgrtable[upgrade.skillId] as ArrayList;
			for (int j = 0; j < data.Count; j++) {
				var entry = data[j] as Hashtable;
				var content = new SecondaryUpgrade.Content();
				ReadObjectFields(content, entry);

				// The entry must contain "additional", or ToString on the null value throws. The
				// value replaces what ReadObjectFields put in the field: it is split on single
				// spaces with empty pieces kept, so "a  b" becomes ["a", "", "b"].
				string additional = entry["additional"].ToString();
				if (String.IsNullOrEmpty(additional)) {
					content.additional = new string[0];
				} else {
					content.additional = additional.Split(' ');
				}

				upgrade.skillupgrades.Add(content);
			}

			secondaryUpgrades.Add(upgrade);
		}
	}

	/// <summary>
	/// Linear search; throws if the secondary_upgrade section was missing and the list was never
	/// created.
	/// </summary>
	public SecondaryUpgrade GetSecondaryUpgrade(string skillId) {
		for (int i = 0; i < secondaryUpgrades.Count; i++) {
			if (secondaryUpgrades[i].skillId == skillId) {
				return secondaryUpgrades[i];
			}
		}
		return null;
	}

	/// <summary>
	/// Exact, case-sensitive id match; null for an empty id, an empty table or no match.
	/// </summary>
	public Ammunition FindAmmunitionById(string id) {
		if (ammunitions == null || ammunitions.Length == 0 || String.IsNullOrEmpty(id)) {
			return null;
		}
		return Array.Find(ammunitions, obj => obj.id == id);
	}

	public AmmunitionSource FindAmmunitionSource(string id) {
		if (ammunitionSources == null || ammunitionSources.Length == 0 || String.IsNullOrEmpty(id)) {
			return null;
		}
		return Array.Find(ammunitionSources, obj => obj.id == id);
	}

	/// <summary>
	/// Lists the ammunition sources a unit can equip in one slot type. The stat's default id for
	/// that slot comes first; resources.ammunition is indexed by AmmunitionType, matching the order
	/// Load builds it in. Every other ammunition of the same type owned by statId follows, if it
	/// has a source with the same id. Example: default "w1" and owned ammo "w1" and "w2" give [w1,
	/// w2]. Returns null when no ammunition is loaded or the stat is unknown.
	/// </summary>
	public AmmunitionSource[] FindAmmunitionSourcesToUnit(string statId, Ammunition.AmmunitionType at) {
		if (ammunitions == null || ammunitions.Length == 0) {
			return null;
		}

		Stat stat = GetStatById(statId);
		if (stat == null) {
			return null;
		}

		var result = new List<AmmunitionSource>();
		string defaultId = null;

		if (stat.resources.ammunition != null && stat.resources.ammunition.Length > (int)at) {
			AmmunitionSource source = FindAmmunitionSource(stat.resources.ammunition[(int)at]);
			if (source != null) {
				result.Add(source);
				defaultId = source.id;
			}
		}

		for (int i = 0; i < ammunitions.Length; i++) {
			Ammunition ammo = ammunitions[i];
			// The default id is skipped here so that it appears only once, at the front.
			if (ammo == null || ammo.id == defaultId) {
				continue;
			}
			if (ammo.type != at) {
				continue;
			}
			if (ammo.IsAmmunitionFor(statId)) {
				AmmunitionSource source = FindAmmunitionSource(ammo.id);
				if (source != null) {
					result.Add(source);
				}
			}
		}

		return result.ToArray();
	}

	/// <summary>
	/// Returns the stat's own array of four ids (weapon, weapon_sa, weapon_sb, body), or null for
	/// an unknown stat.
	/// </summary>
	public string[] GetDefaultAmmunition(string statId) {
		Stat stat = instance.GetStatById(statId);
		if (stat != null) {
			return stat.resources.ammunition;
		}
		return null;
	}

	public Stat[] Stats() {
		return stats;
	}

	/// <summary>
	/// Ids are in stat order, so position i matches GetStatByIndex(i) and FindStatIndex.
	/// </summary>
	public string[] GetStatIds() {
		if (stats == null) {
			return new string[0];
		}

		var ids = new string[stats.Length];
		for (int i = 0; i < stats.Length; i++) {
			ids[i] = stats[i].id;
		}
		return ids;
	}

	public Stat GetStatById(string id) {
		int index = FindStatIndex(id);
		return index >= 0 ? stats[index] : null;
	}

	public Stat GetStatByIndex(int index) {
		return stats[index];
	}

	/// <summary>
	/// Exact, case-sensitive match; -1 when the id is unknown or no stats are loaded.
	/// </summary>
	public int FindStatIndex(string id) {
		if (stats == null) {
			return -1;
		}
		return Array.FindIndex(stats, e => e.id == id);
	}

	/// <summary>
	/// Falls back to the first stat and logs an error when the id is unknown. With an empty stat
	/// table that fallback throws.
	/// </summary>
	public Stat GetAnyStat(string id) {
		Stat stat = GetStatById(id);
		if (stat == null) {
			Debug.LogError("Can't find stat with id=\"" + id + "\"");
			stat = GetStatByIndex(0);
		}
		return stat;
	}

	/// <summary>
	/// When IgUtils.MakeWildcard yields a regex, returns the index of every stat whose id matches
	/// it. Otherwise it looks for one case-insensitive exact match. Any exception is swallowed and
	/// produces an empty array.
	/// </summary>
	public int[] FindStatsByWildcard(string id) {
		try {
			Regex wildcard = IgUtils.MakeWildcard(id, false);
			if (wildcard != null) {
				var result = new List<int>();
				for (int i = 0; i < stats.Length; i++) {
					if (wildcard.IsMatch(stats[i].id)) {
						result.Add(i);
					}
				}
				return result.ToArray();
			}

			int index = Array.FindIndex(stats, e => id.Equals(e.id, StringComparison.OrdinalIgnoreCase));
			if (index != -1) {
				return new int[] { index };
			}
		} catch (Exception) {
		}
		return new int[0];
	}

	/// <summary>
	/// Unknown ids fall back to Assault.
	/// </summary>
	public IgUnit.Class GetUnitClass(string id) {
		int index = FindStatIndex(id);
		return index >= 0 ? stats[index].clas : IgUnit.Class.Assault;
	}

	public Skill[] Skills() {
		return skills;
	}

	/// <summary>
	/// Exact, case-sensitive; -1 when missing.
	/// </summary>
	public int FindSkillIndex(string id) {
		return Array.FindIndex(skills, e => e.id == id);
	}

	public Skill FindSkill(string id) {
		int index = FindSkillIndex(id);
		return index != -1 ? skills[index] : null;
	}

	/// <summary>
	/// Splits on spaces, tabs and newlines but not commas. Unknown ids are skipped silently. For
	/// example, "a zz b" with zz unknown gives [a, b]. Returns null rather than an empty array when
	/// nothing is found, including for an empty string, and a null string throws.
	/// </summary>
	public Skill[] FindSkills(string ids) {
		Skill[] result = null;

		foreach (string id in ids.Split(new char[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
			Skill skill = FindSkill(id);
			if (skill == null) {
				continue;
			}

			if (result == null) {
				result = new Skill[] { skill };
			} else {
				IgUtils.ArrayAppend(ref result, skill);
			}
		}
		return result;
	}

	/// <summary>
	/// Same matching rules as FindStatsByWildcard, but returns the skills themselves; failures give
	/// an empty array.
	/// </summary>
	public Skill[] FindSkillsByWildcard(string id) {
		try {
			Regex wildcard = IgUtils.MakeWildcard(id, false);
			if (wildcard != null) {
				var result = new List<Skill>();
				for (int i = 0; i < skills.Length; i++) {
					if (wildcard.IsMatch(skills[i].id)) {
						result.Add(skills[i]);
					}
				}
				return result.ToArray();
			}

			Skill skill = Array.Find(skills, e => id.Equals(e.id, StringComparison.OrdinalIgnoreCase));
			if (skill != null) {
				return new Skill[] { skill };
			}
		} catch (Exception) {
		}
		return new Skill[0];
	}

	public SkillsCoexistenceMode CheckSkillsCoexistence(string newSkill, string oldSkill) {
		return skillsCoexistence.Check(newSkill, oldSkill);
	}

	/// <summary>
	/// The null check is needed because Dictionary.TryGetValue throws on a null key.
	/// </summary>
	public ShopItem FindShopItemById(string id) {
		if (id == null) {
			return null;
		}

		ShopItem item;
		return shopItemsIndex.TryGetValue(id, out item) ? item : null;
	}

	/// <summary>
	/// Ids with no shop item count as available; only a known item whose IsAvailable returns false
	/// yields false.
	/// </summary>
	public bool IsShopItemAvailable(string id) {
		ShopItem item = FindShopItemById(id);
		if (item != null && !item.IsAvailable()) {
			return false;
		}
		return true;
	}

	/// <summary>
	/// Groups consecutive packs by contains_id, in item-section order, and ignores packs with an
	/// empty contains_id. A new item starts whenever the id differs from the previous non-empty
	/// one, so the sequence a, a, b, a gives three items: a with two packs, b with one, a with one.
	/// The index then keeps the later a.
	/// </summary>
	private List<ShopItem> CreateAllShopItem() {
		var result = new List<ShopItem>();
		string currentId = String.Empty;
		ShopItem current = null;

		for (int i = 0; i < shopItemPacks.Length; i++) {
			ShopItemPack pack = shopItemPacks[i];

			if (currentId != pack.contains_id && pack.contains_id != String.Empty) {
				if (current != null) {
					result.Add(CompleteShopItem(current));
				}

				current = new ShopItem();
				current.id = pack.contains_id;
				currentId = pack.contains_id;
				current.packs = new List<ShopItemPack>();
				current.packs.Add(pack);
			} else if (pack.contains_id != String.Empty) {
				current.packs.Add(pack);
			}
		}

		if (current != null) {
			result.Add(CompleteShopItem(current));
		}

		return result;
	}

	/// <summary>
	/// Derives buy and isnew from any pack and takes pack and installed_pack from the first pack.
	/// It pads items with one or two packs up to three by copying the first. For a single pack
	/// priced 10, it adds "&lt;id&gt;_added_3" (amount 3, price 30) and "&lt;id&gt;_added_6"
	/// (amount 6, price 60), both with the promo cleared.
	/// </summary>
	private static ShopItem CompleteShopItem(ShopItem item) {
		const int minPacks = 3;

		item.buy = item.packs.Exists(p => p.buy);
		item.isnew = item.packs.Exists(p => p.isnew);

		if (item.packs.Count > 0) {
			item.pack = item.packs[0].pack;
			item.installed_pack = item.packs[0].installed_pack;
		}

		if (item.packs.Count > 0 && item.packs.Count < minPacks) {
			ShopItemPack first = item.packs[0];
			for (int n = item.packs.Count; n < minPacks; n++) {
				var added = new ShopItemPack(first);
				added.id = first.id + "_added_" + (n * 3).ToString();
				added.amount = n * 3;
				added.promo = String.Empty;
				added.shop_price_coins = first.shop_price_coins * (3 * n);
				item.packs.Add(added);
			}
		}

		return item;
	}

	/// <summary>
	/// The literal ids coins, coins_spec and gems are checked first, then loot-collection ids
	/// (C_ITEM); anything else is a plain ITEM. It reads lootCollection, so during Load it may run
	/// only after loot_collection has been read.
	/// </summary>
	public LootChestType CalculateLootChestType(string id) {
		if (id == "coins") {
			return LootChestType.COINS;
		}
		if (id == "coins_spec") {
			return LootChestType.COINS_SPEC;
		}
		if (id == "gems") {
			return LootChestType.GEMS;
		}
		for (int i = 0; i < lootCollection.Count; i++) {
			if (lootCollection[i].id == id) {
				return LootChestType.C_ITEM;
			}
		}
		return LootChestType.ITEM;
	}

	public LootCollection GetLootCollection(string id) {
		for (int i = 0; i < lootCollection.Count; i++) {
			if (lootCollection[i].id == id) {
				return lootCollection[i];
			}
		}
		return null;
	}

	/// <summary>
	/// Coin value of a chest looked up by the chest's own id in GeneralVariables; unknown ids give
	/// 0.
	/// </summary>
	public int GetCoinsFromChest(string chi) {
		switch (chi) {
			case "chest_brown":	return GetGeneralVariables().chest_brown_coins;
			case "chest_green":	return GetGeneralVariables().chest_green_coins;
			case "chest_gold":	return GetGeneralVariables().chest_gold_coins;
			default:			return 0;
		}
	}

	/// <summary>
	/// For COINS, the amount comes from the chest (lo.id), not from the item. C_ITEM uses the
	/// collection's coins. The default branch is reached only for COINS_SPEC and defers to
	/// IgCurrencyConverter.
	/// </summary>
	public int GetChestCoins(ChestItem ci, Loot lo) {
		switch (CalculateLootChestType(ci.id)) {
			case LootChestType.COINS:
				return GetCoinsFromChest(lo.id);
			case LootChestType.GEMS:
				return 0;
			case LootChestType.ITEM:
				return 0;
			case LootChestType.C_ITEM:
				return GetLootCollection(ci.id).coins;
			default:
				return IgCurrencyConverter.GetLootCoinsSpecial(lo.id);
		}
	}

	/// <summary>
	/// Yields the shop item an entry grants: the id itself for ITEM, the collection's idI for
	/// C_ITEM, and null for currency entries.
	/// </summary>
	public string GetChestItem(ChestItem ci, Loot lo) {
		switch (CalculateLootChestType(ci.id)) {
			case LootChestType.ITEM:
				return ci.id;
			case LootChestType.C_ITEM:
				return GetLootCollection(ci.id).idI;
			default:
				return null;
		}
	}

	public int GetLootCount() {
		return loot.Count;
	}

	public Loot GetLootByIndex(int idx) {
		return loot[idx];
	}

	/// <summary>
	/// Despite the name, this looks the loot up by id, logging a warning and returning null when
	/// the id is unknown; with duplicate ids the first wins.
	/// </summary>
	public Loot GetLootByIndex(string id) {
		if (loot == null) {
			return null;
		}

		for (int i = 0; i < loot.Count; i++) {
			if (loot[i].id == id) {
				return loot[i];
			}
		}

		Debug.LogWarning("Unknown loot id: " + id);
		return null;
	}

	/// <summary>
	/// Allocates for every loot record, fills the matching ones in order, then trims the array to
	/// the number found.
	/// </summary>
	public Loot[] GetLootByType(LootType type) {
		var result = new Loot[GetLootCount()];
		int count = 0;

		for (int i = 0, n = GetLootCount(); i < n; i++) {
			Loot item = loot[i];
			if (item.type == type) {
				result[count++] = item;
			}
		}

		Array.Resize(ref result, count);
		return result;
	}

	public DropObject[] DropObjects {
		get { return dropObjects; }
	}

	/// <summary>
	/// Exact, case-sensitive match; null when missing.
	/// </summary>
	public DropObject FindDropObject(string id) {
		int index = Array.FindIndex(dropObjects, e => e.id == id);
		return index != -1 ? dropObjects[index] : null;
	}

	public GeneralVariables GetGeneralVariables() {
		return generalVariables;
	}

	/// <summary>
	/// Tries the exact id first, then the entry with id "default". If neither exists, it returns a
	/// new zero-valued instance that is not stored.
	/// </summary>
	public MissionVariables GetMissionVariables(string id) {
		if (missionVariables == null || missionVariables.Length == 0) {
			return new MissionVariables();
		}

		int index = Array.FindIndex(missionVariables, obj => obj.id == id);
		if (index == -1) {
			index = Array.FindIndex(missionVariables, obj => obj.id == "default");
			if (index == -1) {
				return new MissionVariables();
			}
		}
		return missionVariables[index];
	}

	/// <summary>
	/// A missing key gives an empty string. A present value is converted with ToString and trimmed,
	/// so a key whose value is null throws.
	/// </summary>
	private static string GetString(Hashtable dict, string key) {
		if (dict.ContainsKey(key)) {
			return dict[key].ToString().Trim();
		}
		return String.Empty;
	}

	/// <summary>
	/// A non-empty JSON array is copied element by element, and each element must be a string or
	/// the cast throws. Otherwise a plain string value is split on spaces, tabs, commas and
	/// newlines with empty pieces dropped, so "a, b" gives [a, b]. Anything else, including an
	/// empty array, gives an empty array.
	/// </summary>
	private static string[] GetStringArray(Hashtable json, string key) {
		object value = json[key];
		var list = value as ArrayList;

		if (list == null || list.Count == 0) {
			var text = value as string;
			if (text == null) {
				return new string[0];
			}
			return text.Split(new char[] { ' ', '\t', ',', '\n' }, StringSplitOptions.RemoveEmptyEntries);
		}

		var result = new string[list.Count];
		for (int i = 0; i < list.Count; i++) {
			result[i] = (string)list[i];
		}
		return result;
	}

	private static int GetInt(Hashtable dict, string key) {
		return IgUtils.ParseInt(GetString(dict, key));
	}

	/// <summary>
	/// Accepts only a JSON array whose elements are strings; any other element type throws
	/// InvalidCastException. Unlike GetStringArray, a plain string value gives an empty array.
	/// </summary>
	private static int[] GetIntArray(Hashtable json, string key) {
		var list = json[key] as ArrayList;
		if (list == null || list.Count == 0) {
			return new int[0];
		}

		var result = new int[list.Count];
		for (int i = 0; i < list.Count; i++) {
			result[i] = IgUtils.ParseInt((string)list[i]);
		}
		return result;
	}

	private static bool GetBool(Hashtable dict, string key) {
		return IgUtils.ParseBool(GetString(dict, key));
	}

	private static float GetFloat(Hashtable dict, string key) {
		return IgUtils.ParseFloat(GetString(dict, key));
	}

	private static T GetEnum<T>(Hashtable dict, string key) {
		return (T)GetEnum(dict, key, typeof(T));
	}

	/// <summary>
	/// A missing or empty value gives the enum's zero value, which is what Activator.CreateInstance
	/// returns for an enum. Names are matched ignoring case. A name that fails to parse is logged
	/// under its key and also falls back to zero.
	/// </summary>
	private static object GetEnum(Hashtable dict, string key, Type type) {
		if (!type.IsEnum) {
			throw new ArgumentException("T");
		}

		try {
			string value = GetString(dict, key);
			if (!String.IsNullOrEmpty(value)) {
				return Enum.Parse(type, value, true);
			}
		} catch (Exception e) {
			Debug.LogError(key + " : " + e.Message);
		}

		return Activator.CreateInstance(type);
	}

	/// <summary>
	/// Sets every public field of obj from the dictionary key that has the same name, dispatching
	/// on the field type's simple name. Only int, float, bool, string, int[], string[],
	/// IgExpression and enum fields are handled. Other fields, such as float[], lists or references
	/// to other records, are left as they are and are filled by the caller. A missing key still
	/// overwrites the handled types, for example with "" for strings. A null dictionary throws.
	/// </summary>
	public static void ReadObjectFields(object obj, Hashtable dict) {
		foreach (Field field in obj.GetType().GetFields()) {
			switch (field.FieldType.Name) {
				case "Int32":
					field.SetValue(obj, GetInt(dict, field.Name));
					break;
				case "Single":
					field.SetValue(obj, GetFloat(dict, field.Name));
					break;
				case "Boolean":
					field.SetValue(obj, GetBool(dict, field.Name));
					break;
				case "String":
					field.SetValue(obj, GetString(dict, field.Name));
					break;
				case "Int32[]":
					field.SetValue(obj, GetIntArray(dict, field.Name));
					break;
				case "String[]":
					field.SetValue(obj, GetStringArray(dict, field.Name));
					break;
				// Expressions are trimmed and lowercased before parsing. An empty text or "0" maps
				// to IgExpression.zero, and a parse failure is logged and also stored as zero.
				case "IgExpression":
					try {
						string expression = GetString(dict, field.Name).Trim().ToLower();
						if (expression == String.Empty || expression == "0") {
							field.SetValue(obj, IgExpression.zero);
						} else {
							field.SetValue(obj, IgExpression.Parse(expression));
						}
					} catch (Exception e) {
						Debug.LogError("Invalid expression for \"" + field.Name + "\": " + e.ToString());
						field.SetValue(obj, IgExpression.zero);
					}
					break;
				default:
					if (field.FieldType.IsEnum) {
						field.SetValue(obj, GetEnum(dict, field.Name, field.FieldType));
					}
					break;
			}
		}
	}

	/// <summary>
	/// Loads the text asset, checks its signature over the raw bytes and requires the encrypted
	/// marker on the text. Each failed check logs and returns null. It then strips the prefix,
	/// decodes Base64 and applies two key-based decryption passes followed by SimpleDecrypt. The
	/// resulting bytes become a string, which MiniJSON decodes into the top-level object. Malformed
	/// Base64 throws FormatException instead of returning null.
	/// </summary>
	public static Hashtable LoadJson() {
		var asset = (TextAsset)UnityEngine.Resources.Load(databasePath);
		if (asset == null) {
			Debug.LogError("can't read file '" + databasePath + "'");
			return null;
		}

		if (!IgSign.VerifyDataSign(asset.bytes, "gamedata")) {
			Debug.LogError("error sign file '" + databasePath + "'");
			return null;
		}

		if (!IgEncrypt.IsEncrypted(asset.text)) {
			Debug.LogError("Gamedata is not encrypted");
			return null;
		}

		byte[] encrypted = Convert.FromBase64String(IgEncrypt.RemovePrefix(asset.text));
		string text = IgStringExtensions.FromBytesArray(
			IgEncrypt.SimpleDecrypt(
				IgEncrypt.DecryptBytes(
					IgEncrypt.DecryptBytes(encrypted, IgEncrypt.MakeKeyArray(keyPartB + keyPartA), null),
					IgEncrypt.MakeKeyArray(keyPartA + keyPartB), null)));

		return (Hashtable)MiniJSON.jsonDecode(text);
	}

	/// <summary>
	/// Sections read by direct cast must exist, or Load throws: stats, skills, drop_objects,
	/// bodies, weapons, Ammunition, items, missions, mission_packs, sound_types,
	/// mission_parameters, twitter, loot_collection, loot and general_variables. The upgrade, mark,
	/// bank, exchange, skills_coexistence and animation_events sections are checked and may be
	/// absent.
	/// </summary>
	public void Load() {
		Hashtable json = LoadJson();

		var statsData		= (ArrayList)json["stats"];
		var skillsData		= (ArrayList)json["skills"];
		var dropObjectsData	= (ArrayList)json["drop_objects"];

		stats		= new Stat[statsData.Count];
		skills		= new Skill[skillsData.Count];
		dropObjects	= new DropObject[dropObjectsData.Count];

		// Drop objects are read first so the skill loop below can resolve its drop_object
		// references.
		for (int i = 0; i < dropObjectsData.Count; i++) {
			var dropObject = new DropObject();
			ReadObjectFields(dropObject, (Hashtable)dropObjectsData[i]);
			dropObjects[i] = dropObject;
		}

		// First skill pass: fields and the drop object only. Skill-to-skill references wait for
		// the second pass, because the array is not yet full.
		for (int i = 0; i < skillsData.Count; i++) {
			var data = (Hashtable)skillsData[i];
			var skill = new Skill();
			ReadObjectFields(skill, data);

			string dropObjectId = GetString(data, "drop_object");
			if (!String.IsNullOrEmpty(dropObjectId)) {
				skill.drop_object = FindDropObject(dropObjectId);
				if (skill.drop_object == null) {
					Debug.LogWarning("skill \"" + skill.id + " : unknown drop object : \"" + dropObjectId + "\"");
				}
			}

			skill.weapon = GetEnum<IgSkill.Weapon>(data, "weapon");
			skills[i] = skill;
		}

		// Second pass, run once every skill exists, so on_attack and on_kill may name skills
		// defined later in the list. Both keys must hold strings; a missing key passes null to
		// FindSkills, which throws.
		for (int i = 0; i < skillsData.Count; i++) {
			var data = (Hashtable)skillsData[i];
			skills[i].on_attack	= FindSkills((string)data["on_attack"]);
			skills[i].on_kill	= FindSkills((string)data["on_kill"]);
		}

		// on_enter is resolved after the skills exist. A missing key gives null, which finds no
		// skill and leaves on_enter null.
		for (int i = 0; i < dropObjectsData.Count; i++) {
			var data = (Hashtable)dropObjectsData[i];
			dropObjects[i].on_enter = FindSkill((string)data["on_enter"]);
		}

		var bodiesData	= (ArrayList)json["bodies"];
		var weaponsData	= (ArrayList)json["weapons"];
		int sourceIndex = 0;
		ammunitionSources = new AmmunitionSource[bodiesData.Count + weaponsData.Count];

		for (int i = 0; i < bodiesData.Count; i++) {
			var source = new AmmunitionSource();
			ReadObjectFields(source, (Hashtable)bodiesData[i]);
			ammunitionSources[sourceIndex++] = source;
		}

		for (int i = 0; i < weaponsData.Count; i++) {
			var source = new AmmunitionSource();
			ReadObjectFields(source, (Hashtable)weaponsData[i]);
			ammunitionSources[sourceIndex++] = source;
		}

		var ammunitionData = (ArrayList)json["Ammunition"];
		ammunitions = new Ammunition[ammunitionData.Count];

		for (int i = 0; i < ammunitionData.Count; i++) {
			var data = (Hashtable)ammunitionData[i];
			var ammo = new Ammunition();
			ReadObjectFields(ammo, data);

			// When owners is a plain string, this replaces what ReadObjectFields produced. It
			// splits on spaces and commas with empty pieces kept, and IsAmmunitionFor compares
			// against those pieces exactly.
			var owners = data["owners"] as string;
			if (owners != null) {
				ammo.owners = owners.Split(' ', ',');
			}

			// The skill ids are split on spaces and commas; each known skill is appended to
			// ammo.skill and each unknown one logs a warning.
			string skillIds = GetString(data, "skill");
			if (!String.IsNullOrEmpty(skillIds)) {
				foreach (string skillId in skillIds.Split(' ', ',')) {
					Skill skill = FindSkill(skillId);
					if (skill != null) {
						IgUtils.ArrayAppend(ref ammo.skill, skill);
					} else {
						Debug.LogWarning("ammunition '" + ammo.id + "' : unknown skill '" + skillId + "'");
					}
				}
			}

			ammunitions[i] = ammo;
		}

		// Linking pass, run after every record exists so that next and child may point forward.
		// Each record is found again by its id, and the first match takes the links. Each target's
		// prev points to the record that linked it; a target that is both someone's next and
		// someone's child keeps the prev written last.
		for (int i = 0; i < ammunitionData.Count; i++) {
			var data = (Hashtable)ammunitionData[i];
			Ammunition ammo = FindAmmunitionById(data["id"] as string);
			if (ammo == null) {
				continue;
			}

			string nextId	= data["next"] as string;
			string childId	= data["child"] as string;

			if (!String.IsNullOrEmpty(nextId)) {
				ammo.next = FindAmmunitionById(nextId);
				if (ammo.next != null) {
					ammo.next.prev = ammo;
				}
			}

			if (!String.IsNullOrEmpty(childId)) {
				ammo.child = FindAmmunitionById(childId);
				if (ammo.child != null) {
					ammo.child.prev = ammo;
				}
			}
		}

		// Flags every record on the next-chain that starts at a child. If A.child is B and B.next
		// is C, both B and C are marked. The next links must not form a cycle, or this loop never
		// ends.
		for (int i = 0; i < ammunitions.Length; i++) {
			for (Ammunition child = ammunitions[i].child; child != null; child = child.next) {
				child.childBranch = true;
			}
		}

		// Stats are read after skills and ammunition. A missing skill key gives FindSkill(""),
		// which normally finds nothing and leaves the slot null.
		for (int i = 0; i < statsData.Count; i++) {
			var data = (Hashtable)statsData[i];
			var stat = new Stat();
			ReadObjectFields(stat, data);

			stat.clas				= GetEnum<IgUnit.Class>(data, "class");
			stat.primary_skill		= FindSkill(GetString(data, "primary_skill"));
			stat.secondary_skill_a	= FindSkill(GetString(data, "secondary_skill_a"));
			stat.secondary_skill_b	= FindSkill(GetString(data, "secondary_skill_b"));
			stat.mortal_skill		= FindSkill(GetString(data, "mortal_skill"));
			stat.resurrect_skill	= FindSkill(GetString(data, "resurrect_skill"));
			// Fixed four-slot layout: primary, secondary a, secondary b, mortal. The resurrect
			// skill is not included, and any slot may be null.
			stat.skills				= new Skill[] { stat.primary_skill, stat.secondary_skill_a, stat.secondary_skill_b, stat.mortal_skill };
			stat.immuneSkills		= FindSkills(GetString(data, "immune"));

			// ReadObjectFields skips float[] fields, so each difficulty's range is read from
			// "visibility_range_" followed by that difficulty's lowercased name.
			for (int d = 0; d < stat.visibility_range.Length; d++) {
				var difficulty = (IgMissionDifficulty)new IgMissionDifficultyIndex(d);
				stat.visibility_range[d] = GetFloat(data, "visibility_range_" + difficulty.ToString().ToLower());
			}

			// Bonus ids are split on spaces, tabs and commas. An unknown id logs an error and
			// leaves a null entry. With no ids at all, bonuses keeps its previous value.
			string[] bonusIds = GetString(data, "bonus").Split(new char[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
			if (bonusIds.Length > 0) {
				stat.bonuses = new Skill[bonusIds.Length];
				for (int j = 0; j < bonusIds.Length; j++) {
					stat.bonuses[j] = FindSkill(bonusIds[j]);
					if (stat.bonuses[j] == null) {
						Debug.LogError("[" + stat.id + "] : skill not found : [" + bonusIds[j] + "]");
					}
				}
			}

			// Resources are read from the same stat record by field name. Their ammunition array
			// is then replaced by four ids in AmmunitionType order: WEAPON, WEAPON_SA, WEAPON_SB,
			// BODY. A missing key gives an empty string.
			var resources = new Stat.Resources();
			ReadObjectFields(resources, data);
			resources.ammunition = new string[] {
				GetString(data, "weapon"),
				GetString(data, "weapon_sa"),
				GetString(data, "weapon_sb"),
				GetString(data, "body"),
			};
			stat.resources = resources;

			stats[i] = stat;
		}

		// Packs keep file order, which CreateAllShopItem relies on to group consecutive packs.
		var itemsData = (ArrayList)json["items"];
		shopItemPacks = new ShopItemPack[itemsData.Count];
		for (int i = 0; i < itemsData.Count; i++) {
			var pack = new ShopItemPack();
			ReadObjectFields(pack, (Hashtable)itemsData[i]);
			shopItemPacks[i] = pack;
		}

		AllShopItems = CreateAllShopItem();
		shopItemsIndex.Clear();
		foreach (ShopItem item in AllShopItems) {
			shopItemsIndex[item.id] = item;
		}

		// Upgrades are read after stats and skills because GetPrimaryUpgrades and
		// GetSecondaryUpgrades iterate those arrays.
		var primaryUpgradeData = (Hashtable)json["primary_upgrade"];
		if (primaryUpgradeData != null) {
			GetPrimaryUpgrades(primaryUpgradeData);
		} else {
			Debug.LogError("Primary upgrade not found");
		}

		var secondaryUpgradeData = (Hashtable)json["secondary_upgrade"];
		if (secondaryUpgradeData != null) {
			GetSecondaryUpgrades(secondaryUpgradeData);
		} else {
			Debug.LogError("Secondary upgrade not found");
		}

		generalVariables = new GeneralVariables();
		// general_variables is required: a missing section makes ReadObjectFields throw on the
		// null dictionary.
		ReadObjectFields(generalVariables, (Hashtable)json["general_variables"]);

		challengeMarks = new List<AwardMark>();
		var challengeData = (ArrayList)json["challenge_marks"];
		if (challengeData != null) {
			for (int i = 0; i < challengeData.Count; i++) {
				var mark = new AwardMark();
				ReadObjectFields(mark, (Hashtable)challengeData[i]);
				challengeMarks.Add(mark);
			}
		} else {
			Debug.LogError("Do not read 'challenge_marks'");
		}

		sharingMarks = new List<AwardMark>();
		var sharingData = (ArrayList)json["sharing_marks"];
		if (sharingData != null) {
			for (int i = 0; i < sharingData.Count; i++) {
				var mark = new AwardMark();
				ReadObjectFields(mark, (Hashtable)sharingData[i]);
				sharingMarks.Add(mark);
			}
		} else {
			Debug.LogError("Do not read 'sharing_marks'");
		}

		coinsBMList = new List<BankItem>();
		gemsBMList = new List<BankItem>();
		var bankData = (ArrayList)json["bank"];
		if (bankData != null) {
			for (int i = 0; i < bankData.Count; i++) {
				var bankItem = new BankItem();
				ReadObjectFields(bankItem, (Hashtable)bankData[i]);
				// A bank entry granting any gems counts as a gems offer, even if it also grants
				// coins.
				if (bankItem.get_gems != 0) {
					gemsBMList.Add(bankItem);
				} else {
					coinsBMList.Add(bankItem);
				}
			}
		}
		// Highest shop_priority first; List.Sort is not stable, so the order of equal priorities
		// is not fixed.
		gemsBMList.Sort(new BankItem.SortByShopPriotity());
		coinsBMList.Sort(new BankItem.SortByShopPriotity());

		exchangeList = new List<ExchangeItem>();
		var exchangeData = (ArrayList)json["exchange"];
		if (exchangeData != null) {
			for (int i = 0; i < exchangeData.Count; i++) {
				var exchangeItem = new ExchangeItem();
				ReadObjectFields(exchangeItem, (Hashtable)exchangeData[i]);
				exchangeList.Add(exchangeItem);
			}
		}
		exchangeList.Sort();

		var missionsData = (ArrayList)json["missions"];
		missions = new Mission[missionsData.Count];
		for (int i = 0; i < missionsData.Count; i++) {
			var data = (Hashtable)missionsData[i];
			var mission = new Mission();
			ReadObjectFields(mission, data);

			mission.locName			= GetString(data, "localization_name");
			mission.locAbout		= GetString(data, "localization_about");
			mission.locWinshot		= GetString(data, "localization_winshot");
			mission.missionVariant	= GetString(data, "variant");
			mission.isTutorial		= GetBool(data, "tutorial");

			// Only earlier slots are filled at this point, so the search compares against missions
			// already read, ignoring case. A duplicate is only warned about. Both records are
			// kept, and the case-sensitive identifier lookup returns the first exact match.
			Mission duplicate = Array.Find(missions, x => x != null && String.Compare(mission.ident, x.ident, true) == 0);
			if (duplicate != null) {
				Debug.LogWarning("Not unique mission identifier '" + mission.ident + "'");
			}

			missions[i] = mission;
		}

		var packsData = (ArrayList)json["mission_packs"];
		missionPacks = new MissionPack[packsData.Count];
		for (int i = 0; i < packsData.Count; i++) {
			var data = (Hashtable)packsData[i];
			var pack = new MissionPack();
			ReadObjectFields(pack, data);

			pack.locName	= GetString(data, "localization_name");
			pack.locCountry	= GetString(data, "localization_country");

			// Ids are split on single spaces, so a double space yields an empty id that is looked
			// up and reported like any unknown identifier.
			string[] missionIds = GetString(data, "missions_identificators").Split(' ');
			pack.missions = new Mission[missionIds.Length];

			var novellLangs = data["novell_lang"] as string;
			if (String.IsNullOrEmpty(novellLangs)) {
				pack.novellLangs = new string[0];
			} else {
				pack.novellLangs = novellLangs.ToLower().Split(' ', ',');
			}

			// Unknown ids are logged and skipped, and excluded missions are skipped silently. The
			// kept missions are chained prev/next in listed order and point back to this pack. A
			// mission listed in two packs ends up pointing at the later pack.
			Mission prevMission = null;
			int count = 0;
			for (int j = 0; j < missionIds.Length; j++) {
				Mission mission = GetMissionByIdentificator(missionIds[j]);
				if (mission == null) {
					Debug.LogError("Wrong mission identifier '" + missionIds[j] + "' in mission pack '" + pack.ident + "'");
					continue;
				}

				if (mission.excluded) {
					continue;
				}

				pack.missions[count++] = mission;
				mission.pack = pack;
				if (prevMission != null) {
					mission.prev = prevMission;
					prevMission.next = mission;
				}
				prevMission = mission;
			}
			// Trims the array to the kept missions, so its length can be smaller than the number
			// of listed ids.
			Array.Resize(ref pack.missions, count);

			int progress = 0;
			for (int j = 0; j < pack.missions.Length; j++) {
				progress += pack.missions[j].pack_progress;
			}
			// Caps the stars needed to open the pack at what its missions can give. For example,
			// entirety 50 with pack_progress 3, 3 and 3 becomes 9.
			pack.entirety = Mathf.Min(pack.entirety, progress);

			// Packs are linked in file order; the last pack keeps a null next.
			if (i > 0) {
				missionPacks[i - 1].next = pack;
			}
			missionPacks[i] = pack;
		}

		var soundTypesData = (ArrayList)json["sound_types"];
		soundTypes = new SoundType[soundTypesData.Count];
		for (int i = 0; i < soundTypesData.Count; i++) {
			var data = (Hashtable)soundTypesData[i];
			var soundType = new SoundType();
			soundType.id		= GetString(data, "identificator");
			soundType.folder	= GetString(data, "folder");
			// File names are split on single spaces with empty pieces kept.
			soundType.files		= GetString(data, "files").Split(' ');
			soundTypes[i] = soundType;
		}

		var missionParamsData = (ArrayList)json["mission_parameters"];
		missionVariables = new MissionVariables[missionParamsData.Count];
		for (int i = 0; i < missionParamsData.Count; i++) {
			var variables = new MissionVariables();
			ReadObjectFields(variables, (Hashtable)missionParamsData[i]);
			missionVariables[i] = variables;
		}

		var twitterData = (ArrayList)json["twitter"];
		twPosts = new List<TwitterPost>();
		for (int i = 0; i < twitterData.Count; i++) {
			var post = new TwitterPost();
			ReadObjectFields(post, (Hashtable)twitterData[i]);
			twPosts.Add(post);
		}

		var lootCollectionData = (ArrayList)json["loot_collection"];
		lootCollection = new List<LootCollection>();
		for (int i = 0; i < lootCollectionData.Count; i++) {
			var data = (Hashtable)lootCollectionData[i];
			var collection = new LootCollection();

			// Keys are lowercased; id and coins are fixed keys. Any other key whose value parses
			// as true becomes idI, so with several such keys the last one in Hashtable enumeration
			// order, which is unordered, wins. Non-string values arrive as null. A failure on one
			// key is logged and the remaining keys are still read.
			foreach (DictionaryEntry entry in data) {
				string key = (entry.Key as string).ToLower();
				string value = entry.Value as string;
				try {
					switch (key) {
						case "id":
							collection.id = value;
							break;
						case "coins":
							collection.coins = IgUtils.ParseInt(value);
							break;
						default:
							if (IgUtils.ParseBool(value)) {
								collection.idI = key;
							}
							break;
					}
				} catch (Exception e) {
					Debug.LogError(e.Message);
				}
			}

			lootCollection.Add(collection);
		}

		var lootData = (ArrayList)json["loot"];
		loot = new List<Loot>();
		var lootIds = new HashSet<string>();
		for (int i = 0; i < lootData.Count; i++) {
			var data = (Hashtable)lootData[i];
			var lootItem = new Loot();
			lootItem.items = new List<ChestItem>();

			// Each key is lowercased and dispatched. Keys not matched below become chest items
			// whose chance is the parsed integer value, and only positive chances are kept. A
			// failure on one key is logged and skips only that key.
			foreach (DictionaryEntry entry in data) {
				string key = (entry.Key as string).ToLower();
				string value = entry.Value as string;
				try {
					switch (key) {
						case "id":
							lootItem.id = value;
							break;
						case "drop_chance":
							lootItem.drop_chance = IgUtils.ParseInt(value);
							break;
						case "statistics_id":
							lootItem.statistics_id = value;
							break;
						case "open_currency":
							lootItem.open_currency = GetEnum<IgCurrency>(data, key);
							break;
						case "open_price":
							lootItem.open_price = IgUtils.ParseInt(value);
							break;
						case "prefab":
							// The prefab is stored as a path under Prefabs/Objects/.
							lootItem.prefab = "Prefabs/Objects/" + value;
							break;
						case "jackpot":
							lootItem.jackpot = String.IsNullOrEmpty(value) ? null : value.Split(new string[] { " " }, StringSplitOptions.None);
							break;
						case "rare":
							lootItem.rare = String.IsNullOrEmpty(value) ? null : value.Split(new string[] { " " }, StringSplitOptions.None);
							break;
						case "normal":
							lootItem.normal = String.IsNullOrEmpty(value) ? null : value.Split(new string[] { " " }, StringSplitOptions.None);
							break;
						case "first":
						case "second":
						case "third":
						case "fourth":
						case "fifth":
						case "sixth":
						case "seventh":
						case "eighth":
							// Slot lists are space-separated "id.chance" pairs: "sword.30
							// shield.70" gives (sword, 30) and (shield, 70). Pairs without exactly
							// one dot are dropped. A chance that short.Parse rejects throws, and
							// the catch below discards the whole key.
							if (!String.IsNullOrEmpty(value)) {
								var slots = new List<Slot>();
								foreach (string slotData in value.Split(new string[] { " " }, StringSplitOptions.None)) {
									string[] parts = slotData.Split(new string[] { "." }, StringSplitOptions.None);
									if (parts.Length == 2) {
										slots.Add(new Slot(parts[0], short.Parse(parts[1])));
									}
								}

								if (slots.Count > 0) {
									if (key == "first") {
										lootItem.first = slots;
									} else if (key == "second") {
										lootItem.second = slots;
									} else if (key == "third") {
										lootItem.third = slots;
									} else if (key == "fourth") {
										lootItem.fourth = slots;
									} else if (key == "fifth") {
										lootItem.fifth = slots;
									} else if (key == "sixth") {
										lootItem.sixth = slots;
									} else if (key == "seventh") {
										lootItem.seventh = slots;
									} else if (key == "eighth") {
										lootItem.eighth = slots;
									}
								}
							}
							break;
						default:
							int chance = IgUtils.ParseInt(value);
							if (chance > 0) {
								lootItem.items.Add(new ChestItem() { id = key, chance = chance });
							}
							break;
					}
				} catch (Exception e) {
					Debug.LogError(e.Message);
				}
			}

			// Every loot record needs an id, or ToLower throws here. "money" in any case marks a
			// Money entry; everything else is a Chest.
			switch (lootItem.id.ToLower()) {
				case "money":
					lootItem.type = LootType.Money;
					break;
				default:
					lootItem.type = LootType.Chest;
					break;
			}

			// Passes CalculateLootChestType as a callback, which reads lootCollection. This is why
			// loot_collection is loaded before loot.
			IgCurrencyConverter.ConvertLootVariants(lootItem, new ActionR<LootChestType, string>(CalculateLootChestType));
			loot.Add(lootItem);

			// Duplicate ids are logged but both records are kept; GetLootByIndex(string) returns
			// the first.
			if (lootIds.Contains(lootItem.id)) {
				Debug.LogError("Duplicate loot name: " + lootItem.id);
			}
			lootIds.Add(lootItem.id);
		}

		// Load clears the matrix first, so a missing or malformed section leaves
		// CheckSkillsCoexistence answering Independent for everything.
		if (!skillsCoexistence.Load(json["skills_coexistence"] as ArrayList)) {
			Debug.LogError("skills_coexistence not found or has errors");
		}

		LoadAnimationEvents(json["animation_events"] as Hashtable);
	}

	private void LoadAnimationEvents(Hashtable models) {
		animationEvents.Clear();

		if (models == null) {
			return;
		}

		// Each model maps to an array of event objects. An event needs a non-empty animation name
		// and a time that float.TryParse accepts, which uses the current culture. Anything else is
		// skipped.
		foreach (object model in models.Keys) {
			var eventsData = models[model] as ArrayList;
			if (eventsData == null) {
				continue;
			}

			var clips = new Dictionary<string, AnimationEvent[]>();

			foreach (object eventObject in eventsData) {
				var eventData = eventObject as Hashtable;
				if (eventData == null) {
					continue;
				}

				string clip = eventData["animation"] as string;
				if (String.IsNullOrEmpty(clip)) {
					continue;
				}

				float time;
				if (!float.TryParse(eventData["time"] as string, out time)) {
					continue;
				}

				var animationEvent = new AnimationEvent();
				animationEvent.functionName = eventData["function"] as string;
				animationEvent.stringParameter = eventData["arg"] as string;
				animationEvent.time = time;

				AnimationEvent[] clipEvents = null;
				// ArrayAppend takes the array by ref and may replace it, so the old entry is
				// removed and the returned array is stored again. For a new clip it starts from
				// null.
				if (clips.TryGetValue(clip, out clipEvents)) {
					clips.Remove(clip);
				}
				IgUtils.ArrayAppend(ref clipEvents, animationEvent);
				clips.Add(clip, clipEvents);
			}

			foreach (var pair in clips) {
				// Orders each clip's events by ascending time using IgMath.Sign of the difference.
				// Array.Sort is not stable, so events with equal times may swap.
				Array.Sort(pair.Value, (x, y) => IgMath.Sign(x.time - y.time));
			}

			// Models with no valid events are not stored, so lookups for them return null.
			if (clips.Count != 0) {
				animationEvents.Add(model as string, clips);
			}
		}
	}

	/// <summary>
	/// Both names are lowercased before lookup and must not be null. Returns null for an unknown
	/// model or clip.
	/// </summary>
	public AnimationEvent[] GetAnimationEvents(string model, string clip) {
		Dictionary<string, AnimationEvent[]> clips;
		if (!animationEvents.TryGetValue(model.ToLower(), out clips)) {
			return null;
		}

		AnimationEvent[] events;
		if (!clips.TryGetValue(clip.ToLower(), out events)) {
			return null;
		}
		return events;
	}

	/// <summary>
	/// Case-insensitive prefix test on the unit id.
	/// </summary>
	public static bool IsUnitAlly(string id) {
		return id.ToUpper().StartsWith("CHA_");
	}

	public static IgLocalizationTag GetChestNameTag(string id) {
		return new IgLocalizationTag("CHEST_NAME_" + id.ToUpper());
	}

	public static IgLocalizationTag GetChestDescTag(string id) {
		return new IgLocalizationTag("CHEST_DESC_" + id.ToUpper());
	}

	/// <summary>
	/// Items, ammunition and skills share the NAME_ and DESC_ prefixes, so entries with the same id
	/// map to the same localization tag.
	/// </summary>
	public static IgLocalizationTag GetItemNameTag(string id) {
		return new IgLocalizationTag("NAME_" + id.ToUpper());
	}

	public static IgLocalizationTag GetItemDescTag(string id) {
		return new IgLocalizationTag("DESC_" + id.ToUpper());
	}

	public static IgLocalizationTag GetAmmunitionNameTag(string id) {
		return new IgLocalizationTag("NAME_" + id.ToUpper());
	}

	public static IgLocalizationTag GetAmmunitionDescTag(string id) {
		return new IgLocalizationTag("DESC_" + id.ToUpper());
	}

	public static IgLocalizationTag GetSkillNameTag(string id) {
		return new IgLocalizationTag("NAME_" + id.ToUpper());
	}

	public static IgLocalizationTag GetSkillDescTag(string id) {
		return new IgLocalizationTag("DESC_" + id.ToUpper());
	}

	/// <summary>
	/// NONE means no pack requirement. Otherwise the pack must exist and keep at least one mission;
	/// the player profile is not consulted.
	/// </summary>
	public bool IsAmmunitionAvailable(Ammunition amm) {
		if (amm.available_from == MissionPack.Ident.NONE) {
			return true;
		}

		MissionPack pack = GetMissionPackByIdentificator(amm.available_from);
		if (pack == null || pack.missions == null || pack.missions.Length == 0) {
			return false;
		}
		return true;
	}

	/// <summary>
	/// Only skills with showEffect set are considered. The duration expression is evaluated against
	/// a new IgSkill, and a non-zero result means the effect needs tags. Evaluation errors are
	/// logged and count as false.
	/// </summary>
	public bool SkillNeedEffectTags(Skill skill) {
		if (!skill.showEffect) {
			return false;
		}

		bool result = false;
		try {
			result = IgSkill.EvaluateSkillExpression(new IgSkill(), skill.duration, "duration") != 0;
		} catch (Exception e) {
			Debug.LogError(e.Message);
		}
		return result;
	}

	
	public class Stat
	{
		public class Resources
		{
			public string   blob_shadow;
			public string[] step_sounds;
			public string[] die_sounds;
			public string   gui_anchor;
			public string   gui_anchor_parent;
			public string   gui_state;
			/// <summary>
			/// Set by Load to four ids indexed by Ammunition.AmmunitionType;
			/// FindAmmunitionSourcesToUnit and GetDefaultAmmunition read it.
			/// </summary>
			public string[] ammunition;
		}
		
		public string               id;
		public IgUnit.Class         clas;
		public int                  health;
		public int                  armor;
		public int					move_cost;			// кол-во ОД необходимых для передвижения на одну клетку
		public int					ap;
		public IgDatabase.Skill     primary_skill;
		public IgDatabase.Skill     secondary_skill_a;
		public IgDatabase.Skill     secondary_skill_b;
		public IgDatabase.Skill     mortal_skill;
		public IgDatabase.Skill     resurrect_skill;
        public IgDatabase.Skill[]   skills;
		public bool                 not_show_primary;
		public bool                 disable_si;
		public float                move_speed;
		public float                rotation_speed;
		public bool                 stationary;
		/// <summary>
		/// One entry per mission difficulty, filled by the loop in Load.
		/// </summary>
		public float[]              visibility_range = new float[IgMissionDifficultyIndex.Count];
		public int                  loot_base;
		public bool                 no_return_fire;
		public bool                 no_blood_spot;
		public bool					no_bury;
		public bool                 no_tooltips;
		public bool                 no_long_death;
		public bool                 hide_ap;
		public IgDatabase.Skill[]	immuneSkills;
		public string               noShowCharacter;		// дополнительный указатель для показа портрета бойца (не глава отряда)
		public IgDatabase.MissionPack.Ident pack;			// не старые бойцы, все из пакетов
		public int                  price;					// цена для покупки
		/// <summary>
		/// ReadObjectFields writes every int field, so this initial value is replaced whenever a
		/// stat is read from data.
		/// </summary>
		public int					threat_level = -1;		// уровень угрозы
		public float				ap_mod;					// модификатор для вычисления сложности уровня - передвижения врагов
		
		public Resources			resources;

		public int					score;                  // кол-во очков, начисляемых за убийство бойца

		public IgDatabase.Skill[]	bonuses;				// бонусы за уровни
	}
	
    /// <summary>
    /// Saved by id through SerializeSkill and restored with FindSkill, so a saved skill resolves to
    /// the database's own instance.
    /// </summary>
    [SaveGameSerialize]
	public class Skill : INamedData {
        public string GetName() {
            return id;
        }

		public enum Target {
			Self,
			Enemy,
			SelfHostile,
			CellEnemy,
			All,
			CellAll,
			Ally,
			CellResurrect,
		}

        public enum BonusType {
            NONE,
            HP,
            AP,
            CD,
            DMG,
            RF,
        }

		public string			id;
		public IgSkill.Weapon	weapon = IgSkill.Weapon.Other;
		public IgExpression		range;
		public Target			target;
		public IgSkill.Zone		zone;
		public IgSkill.Logic	logic;
		public float			target_radius;
		public IgExpression		target_damage;

		public IgExpression		ap_change_max = IgExpression.zero;
        public IgExpression		ap_change_current = IgExpression.zero;

		public IgExpression		splash_damage;
		public IgExpression		move_change;
		public IgExpression		health_change;
		public IgExpression		pierce;
		public bool				ignore_armor;
		public bool				buff;
		public bool				major_hp;
		public bool				major_ap;
		public bool				singleton;
		public DropObject		drop_object;
		public IgExpression		duration;
		public IgExpression		cooldown;
		public IgExpression		use_cost;
		
		public Skill[]			on_attack;
		
		public IgExpression     target_damage_change = IgExpression.zero;
		public IgExpression     use_cost_change      = IgExpression.zero;
		public IgExpression     cooldown_change      = IgExpression.zero;

		/// <summary>
		/// Prefers on_attack and falls back to on_kill. FindSkills returns null when nothing is
		/// found, so an empty on_attack list falls through.
		/// </summary>
		public Skill[]			effect { get { return on_attack != null ? on_attack : on_kill; } }
		public Skill[]			on_kill;

		public bool				multiple_damage;
		public float			damage_delay;
		public float			damage_duration;
		public bool				splash_damage_from_target;
		public bool				destroy_parent;
		public string			on_attack_effect;
		public string			use_effect_self;
		public string			use_effect_target;
		public string			use_effect_splash;
		public string			on_remove_skill_effect;
		public bool				explosion_effects;
		public bool				dont_aim;
		
		public bool				range_upgrade;
		public int				range_change;
		public bool				ignore_visibility;
		public bool				check_useless;
		public bool				item;
		public bool				blend_direction;
		public bool				disable_special_idle;
		public bool				target_ignore_smoke;
		public bool				splash_ignore_smoke;
		
		public bool				look_at_attacker;
		
		public bool				showEffect;
		public bool				showEffectUpgrade;
		public string			skillDescriptionInfo;
		
		public bool				affect_objects;
		public bool				drop_bonus;
		public BonusType		bonus;
		
		public bool               no_long_death;
		public bool               fatality;
		
	}

	/// <summary>
	/// Expected layout: element 0 is an array of new-skill ids (the columns), element 1 an array of
	/// old-skill ids (the rows), and each later element a string with one character per column for
	/// the matching row. For example, header ["a","b"], rows ["x"] and "-*" give Check("b","x") =
	/// Remove. Load returns false on any mismatch and keeps whatever was added before the failure.
	/// A duplicate id makes Dictionary.Add throw.
	/// </summary>
	private class SkillsCoexistence
	{
		private readonly Dictionary<string, int>        columns = new Dictionary<string,int>();
		private readonly Dictionary<string, string>     rows    = new Dictionary<string,string>();

		public bool Load(ArrayList data)
		{
			columns.Clear();
			rows.Clear();

			if (data == null)
				return false;

			if (data.Count < 2)
				return false;

			var headerRow = data[0] as ArrayList;
			if (headerRow == null)
				return false;

			for (int i = 0, n = headerRow.Count; i < n; ++i)
			{
				var id = headerRow[i] as string;

				if (id == null)
					return false;

				columns.Add(id.ToLower(), i);
			}

			var headerCol = data[1] as ArrayList;
			if (headerCol == null)
				return false;

			if (data.Count != headerCol.Count+2)
				return false;

			for (int i = 0, n = headerCol.Count; i < n; ++i)
			{
				var id = headerCol[i] as string;

				if (id == null)
					return false;

				var row = data[i+2] as string;

				if (row == null || row.Length != headerRow.Count)
					return false;

				rows.Add(id.ToLower(), row);
			}

			return true;
		}

		/// <summary>
		/// Ids are lowercased and must not be null; an unknown new or old skill is Independent. A
		/// '-' cell denies the new skill and '*' removes the old one; any other character is
		/// Independent.
		/// </summary>
		public SkillsCoexistenceMode Check(string newSkill, string oldSkill)
		{
			int column;

			if (!columns.TryGetValue(newSkill.ToLower(), out column))
				return SkillsCoexistenceMode.Independent;

			string row;

			if (!rows.TryGetValue(oldSkill.ToLower(), out row))
				return SkillsCoexistenceMode.Independent;

			switch (row[column])
			{
				case '-': return SkillsCoexistenceMode.Deny;
				case '*': return SkillsCoexistenceMode.Remove;

				default: return SkillsCoexistenceMode.Independent;
			}
		}
	}

	public enum SkillsCoexistenceMode
	{
		Independent	= 0,
		Deny		= 1,
		Remove		= 2,
	}

	
	public class Prices
	{
		public string           stat_id;
		public string           param_id;
		public int[]            prices;
	}


    /// <summary>
    /// Saved by id through SerializeDropObject and restored with FindDropObject.
    /// </summary>
    [SaveGameSerialize]
	public class DropObject : INamedData
	{
	    public string GetName() {
	        return id;
	    }

		public enum Target {
			Enemy,
			Ally,
			All,
		}

		public string		id;

		public Target		target;
		public bool			no_shoot;
		public bool			no_pass;
		public bool			no_fence_pass;
		public bool			no_target;
		public bool			no_place;
		public bool			not_hide_corpse;
		public bool			affected_by_skills;
		public Skill		on_enter;

		public IgSkill.Zone	zone;
		public string[]		prefabs;
		public string		on_remove_fx;
	}
	
	public class GeneralVariables
	{
		public int		chest_brown_coins						;
		public int		chest_green_coins						;
		public int		chest_gold_coins						;
		public int		chest_green_gems						;
		public int		chest_gold_gems							;
		public float	mod_price_premium						;
		public int		loot_dev								;
		public int		loot_values								;
		public int		loot_rounding							;
		public int		loot_tank_victims						;
		public int		loot_casual_factor						;
		public float	mod_transport_a							;
		public float	mod_transport_b							;
		public float	mod_transport_c							;
		public float  	reward_mod_onestar						;	// за 1 звезду
		public float  	reward_mod_twostar						;	// за 2 звезды
		public float  	reward_mod_threestar					;	// за 3 звезды
		public float  	reward_mod_loose						;	// за проигранную миссию
		public float  	reward_mod_surrender					;	// за отказ от миссии
		public int     	reward_mod_coins                        ;   // отступные
		public float  	reward_tutorial							;	// бонус за тутор
		public string 	chest_tutorial							;	// сундук за тутор
		public int 		cap_unlock_gems_step					;	// Шаг покупки кепки за гемы
		public int		min_time_resurrect						;	// Минимальное время ресаректа
		public int		mod_resurrect_aa						;	// Коэфициент для вычисления ОД необходимого для ресаректа
		public int		mod_resurrect_bb						;	// Коэфициент для вычисления ОД необходимого для ресаректа
		public int      low_coins                               ;   // количество монет меньше которых отображается реклама призыва за деньги
		public int      low_gems                                ;   // количество монет меньше которых отображается реклама призыва за гемы
		public int      low_coins_check                         ;   // количество дней для рассчета пропадания рекламы
		public int      low_gems_check                          ;   // количество дней для рассчета пропадания рекламы
		public int      sharing_coins                           ;   // количество монет за публикацию твита
	}
	
	public class MissionVariables
	{
		public string	id;
		public int		bonus_chance_casual;
		public int		bonus_chance_easy;
		public int		bonus_chance_normal;
		public int		bonus_chance_hard;
		public int		death_coundtown_casual;
		public int		death_coundtown_easy;
		public int		death_coundtown_normal;
		public int		death_coundtown_hard;
		public float	reward_bonus_casual;
		public float	reward_bonus_easy;
		public float	reward_bonus_normal;
		public float	reward_bonus_hard;
	}
	
	public class Mission {

		public string						ident;
		public string						locName;
		public string						locAbout;
		public string						locWinshot;
		public string						missionVariant;

		public string						scene;

		public IgAudioManager.TypeSound		sound_type;		// звук на жезле

		public bool							isTutorial;		// обучающая миссия
		public bool							excluded;		// исключенная миссия
		public string						team_0;
		public string						team_1;
		public string						team_2;
		/// <summary>
		/// Built lazily from the non-empty team_0..team_2 on the first call that finds them, then
		/// cached. If all three are empty, the rebuild is tried again on each call and stays empty.
		/// Callers receive the cached array itself.
		/// </summary>
		public string[]						team { get {
			if (this._team != null && this._team.Length > 0)
				return this._team;

			if (!String.IsNullOrEmpty(team_0)) IgUtils.ArrayAppend(ref _team, team_0);
			if (!String.IsNullOrEmpty(team_1)) IgUtils.ArrayAppend(ref _team, team_1);
			if (!String.IsNullOrEmpty(team_2)) IgUtils.ArrayAppend(ref _team, team_2);

			return this._team;
		} }
		
		private string[] 					_team = new string[0];

		public int							pack_progress;						// распределение вины по пакету (с учетом сложности)
		public bool							auto_load;
        public string                       statistics_id;
				
		// не сериализуемые данные
		private System.WeakReference		_prev = new System.WeakReference(null);
		/// <summary>
		/// These links are weak references. Their targets stay alive while the database's missions
		/// and missionPacks arrays hold them, and read as null once they are collected.
		/// </summary>
		public  Mission						prev { get { return (Mission)_prev.Target; } set { _prev = new System.WeakReference(value); } }

		private System.WeakReference      	_next = new System.WeakReference(null);
		public  Mission						next { get { return (Mission)_next.Target; } set { _next = new System.WeakReference(value); } }

		private System.WeakReference		_pack = new System.WeakReference(null);
		public  MissionPack 				pack { get { return (MissionPack)_pack.Target; } set { _pack = new System.WeakReference(value); } }
		
		/// <summary>
		/// Appends "_" and the uppercased variant when one is set. For example, locAbout "M1_ABOUT"
		/// with variant "night" gives "M1_ABOUT_NIGHT".
		/// </summary>
		public IgLocalizationTag GetAboutTag() {
			return new IgLocalizationTag(locAbout + (String.IsNullOrEmpty(missionVariant)?"" : "_" + missionVariant.ToUpper()));
		}
		
		public IgLocalizationTag GetNameTag() {
			return new IgLocalizationTag(locName + (String.IsNullOrEmpty(missionVariant)?"" : "_" + missionVariant.ToUpper()));
		}
	}
	
	public class MissionPack {
		public enum Ident {
			/// <summary>
			/// NONE marks ammunition with no pack requirement in IsAmmunitionAvailable and is the
			/// default pack of shop packs and items.
			/// </summary>
			NONE,
			TUTOR,
			MEX,
			KNDR,
			SOMA,
		}

		public Mission[]						missions;
		public Ident 							ident;

		public string							locName;
		public string							locCountry;

		public int								price_buy;							// стоимость покупки пакета (для жадин ^_^)
		public int								price_unlock;						// стоимость разблокирования пакета (для остальных)

		public int								entirety;							// необходимое кол-во звезд для открытия пакета
		public Ident							condition;							// необходимый пакет для открытия следующего

		public string[]							novellLangs;						// для показа новеллы в зависимости от языка

		// не сериализуемые данные
		private System.WeakReference			_next = new System.WeakReference(null);
		public  MissionPack						next { get { return (MissionPack)_next.Target; } set { _next = new System.WeakReference(value); } }

		public IgLocalizationTag GetNameTag() {
			return new IgLocalizationTag(locName);
		}
		
		public IgLocalizationTag GetCountryTag() {
			// For SOMA, the "_K" country tag is used until the player profile has the named
			// character installed.
			if (ident == Ident.SOMA && !IgPlayerProfile.i.IsCharacterInstalled("CHA_Sniper_2")) {
				return new IgLocalizationTag(locCountry + "_K");
			}

			return new IgLocalizationTag(locCountry);
		}

        /// <summary>
        /// Yields every tag the pack can use, including the SOMA alternative, without consulting
        /// the profile.
        /// </summary>
        public IEnumerator GetCountryTags() {
			yield return new IgLocalizationTag(locCountry);
			if (this.ident == Ident.SOMA) {
				yield return new IgLocalizationTag(locCountry + "_K");
			}
		}
	}

	public class ShopItemPack
	{
		public string						id;
		public string						contains_id;
		public int							amount;
		public int							shop_price_coins;
        public string						promo;
		public bool							buy                 = false;
        public bool							isnew               = false;
        public MissionPack.Ident			pack                = MissionPack.Ident.NONE;
        public AmmunitionPack				installed_pack      = AmmunitionPack.None;

	    public ShopItemPack() {
	    }

        /// <summary>
        /// Field-by-field copy that CompleteShopItem uses to create padding packs from the first
        /// pack.
        /// </summary>
        public ShopItemPack(ShopItemPack p) {
            id = p.id;
            contains_id = p.contains_id;
            amount = p.amount;
            shop_price_coins = p.shop_price_coins;
            promo = p.promo;
            buy = p.buy;
            isnew = p.isnew;
            pack = p.pack;
            installed_pack = p.installed_pack;
        }

		/// <summary>
		/// Carries only the coin amount; curr keeps the Price default.
		/// </summary>
		public IgCurrencyConverter.Price price {
			get {
				return new IgCurrencyConverter.Price() {
					price = this.shop_price_coins,
				};
			}
		}
	}

	public class SoundType
	{
		public string						id;
		public string 						folder;
		public string[]						files;
	}

    [SaveGameSerialize]
	public class BankItem
	{
		public class SortByShopPriotity : IComparer<BankItem>
		{
		    /// <summary>
		    /// Comparison is reversed, so a higher shop_priority sorts first.
		    /// </summary>
		    public int Compare(BankItem x, BankItem y) {
			    return y.shop_priority.CompareTo(x.shop_priority);
            }
		}

		public string						id;
		public int							get_coins;
		public int							get_gems;
		public string						real_cost;
		public int							shop_priority;
        public string						promo;
	}

	[SaveGameSerialize]
	public class ExchangeItem : IComparable
	{
		public string						id;
		public IgCurrency					currency_from;
		public IgCurrency					currency_to;
		public int							value_from;
		public int							value_to;
		public int							priority;
		public string						icon;

		public IgCurrencyConverter.Price	priceFrom { get { return new IgCurrencyConverter.Price(){curr=this.currency_from,price=this.value_from}; } }
		public IgCurrencyConverter.Price	priceTo { get { return new IgCurrencyConverter.Price(){curr=this.currency_to,price=this.value_to}; } }

		/// <summary>
		/// Reversed subtraction, so a higher priority sorts first. The cast throws if obj is not an
		/// ExchangeItem.
		/// </summary>
		public int CompareTo(System.Object obj) {
		    return ((ExchangeItem)obj).priority - this.priority;
        }
	}

	public class TwitterPost
	{
		public string id;
		public string texttag;
		public string picid;
	}

    public enum AmmunitionPack {
        None,
        City,
        Desert,
        ExtraWeapon,
        Somali,
    }

	public class PrimaryUpgrade
	{
		public class Content
		{
			public int cap;
			public int delta;
			public int	price;
		}

		public string					charId;
		public List<Content>			health;
		public List<Content>			armor;
		public List<Content>			ap;
	}

    public class SecondaryUpgrade {
        public class Content {
	        public int cap;
	        public int use_cost;
	        public int cooldown;
	        public int duration;
	        public int target_damage;
	        public int splash_damage;
	        public int pierce;
	        public IgExpression ap_change_max;
	        public IgExpression ap_change_current;
	        public bool ignore_armor;
	        public string[] additional;
	        public int price;
	        public IgExpression target_damage_change;
		}
		public string skillId;
		public List<Content> skillupgrades;
	}

	public class Ammunition {
		public enum AmmunitionType {
			WEAPON,
			WEAPON_SA,
			WEAPON_SB,
			BODY
		};

		public enum AmmunitionTypeMask {
			WEAPON = 1,
			WEAPON_SA = 2,
			WEAPON_SB = 4,
			WEAPON_ALL = 7,
			BODY = 8
		};

        public string id;
        public AmmunitionType type;
        public AmmunitionSource source;
        public string[] owners;
        public int price;
        public int discount;
		public IgCurrency price_type;
		public Skill[] skill;
		public string upgrades;
		public int slot_change;

		public Ammunition next;
		public Ammunition child;
		public Ammunition prev;
		public bool childBranch;

		/// <summary>
		/// Exact, case-sensitive match against the owner ids; false when there are no owners or
		/// statId is empty.
		/// </summary>
		public bool IsAmmunitionFor(string statId) {
			if (owners == null || owners.Length == 0 || string.IsNullOrEmpty(statId)) {
				return false;
			}

			if (owners.Length == 1) {
				return owners[0] == statId;
			} else {
				return Array.FindIndex(owners, delegate(string obj) {
					return obj == statId;
				}) != -1;

			}
        }

        /// <summary>
        /// Turns the type index into a bit and tests it against the mask. BODY (index 3) becomes 8,
        /// which matches BODY. WEAPON_SA (index 1) becomes 2, which lies inside WEAPON_ALL (7).
        /// </summary>
        public bool CheckType(AmmunitionTypeMask mask) {
            return (((1 << (int)type) & (int)mask) != 0);
        }
        

        public MissionPack.Ident available_from;

        public AmmunitionPack installed_pack;
        public int monetization;
		public string bonus_text;
		public string bonus_icon;
		
        public bool isnew;

        /// <summary>
        /// Requires both the mission pack and the ammunition pack to be available in the player
        /// profile.
        /// </summary>
        public bool IsAvailable() {
            if (!IgPlayerProfile.i.IsMissionPackAvailable(available_from)) {
                return false;
            }
            if (!IgPlayerProfile.i.IsAmmunitionPackInstalled(installed_pack)) {
                return false;
            }
            return true;
        }
	}

	public class AmmunitionSource {
        public string id;
        public string[] prefabs;
        public string sound;
        public string pose;
    }

    public class AwardMark {
        public string id;
        public int progress;
        public int gems;
    }

    public class ShopItem {
		public string						id;
		public List<ShopItemPack>			packs;
		
		public bool							buy = false;
        public bool							isnew = false;
        public MissionPack.Ident			pack = MissionPack.Ident.NONE;
        public AmmunitionPack				installed_pack = AmmunitionPack.None;

        public bool							IsAvailable() {
            if (!IgPlayerProfile.i.IsAmmunitionPackInstalled(installed_pack)) {
                return false;
            }
            return true;
        }
    }
    
    public class ChestItem
    {
		public string id;
		public int chance;
	}

	public class Slot
	{
		public string id;
		public int chance;

		public Slot(string setId, int setChance)
		{
			id = setId;
			chance = setChance;
		}
	}

	public class Loot
	{
		public string						id;
		public LootType 					type;

		public int							drop_chance;
        public string                       statistics_id;
        public IgCurrency					open_currency;				// Currency to open chest. ignored if money
		public int							open_price;					// Cost to open chest. ignored if money
		public string 						prefab;

		// user defined chests
		public List<ChestItem>				items;
		public string[]						jackpot;
		public string[]						rare;
		public string[]						normal;

		public List<Slot>					first;
		public List<Slot>					second;
		public List<Slot>					third;
		public List<Slot>					fourth;
		public List<Slot>					fifth;
		public List<Slot>					sixth;
		public List<Slot>					seventh;
		public List<Slot>					eighth;

		/// <summary>
		/// Classifies an item as coins, gems, jackpot, rare or normal, checked in that order. An id
		/// listed under both jackpot and rare is classed as jackpot, and anything unlisted is
		/// normal.
		/// </summary>
		public string GetTypeSlot(string itemId){
			if (itemId == "coins") {
				return "coins";
			}
			if (itemId == "gems") {
				return "gems";
			}
			if (jackpot!=null) {
				for (int i = 0; i < jackpot.Length; i++) {
					if (jackpot[i] == itemId) {
						return "jackpot";
					}
				}
			}
			if (rare!=null) {
				for (int i = 0; i < rare.Length; i++) {
					if (rare[i] == itemId) {
						return "rare";
					}
				}
			}
			return "normal";
		}

		/// <summary>
		/// Index 0 stays null; indexes 1 to 8 hold one weighted pick from each slot list, or null
		/// where a list is missing or fully banned.
		/// </summary>
		public string[] GetLootSlot(string[] ban) {
			string[] result = new string[9];
			result[0] = null;
			result[1] = GetLootSlot(first, ban);
			result[2] = GetLootSlot(second, ban);
			result[3] = GetLootSlot(third, ban);
			result[4] = GetLootSlot(fourth, ban);
			result[5] = GetLootSlot(fifth, ban);
			result[6] = GetLootSlot(sixth, ban);
			result[7] = GetLootSlot(seventh, ban);
			result[8] = GetLootSlot(eighth, ban);
			return result;
		}

		/// <summary>
		/// Weighted pick among the entries not in ban. With chances 30 and 70, Random.Range(0, 100)
		/// yields 0 to 99: values 0 to 29 pick the first entry and 30 to 99 the second. The final
		/// return covers a loop that picks nothing, which can happen when some weights are
		/// negative.
		/// </summary>
		private string GetLootSlot(List<Slot> slot, string[] ban)
		{
			if (slot == null)
			{
				return null;
			}

			var availables = new List<Slot>();
			int sumChances = 0;

			for (int i = 0; i < slot.Count; i++)
			{
				bool available = true;
				if (ban != null)
				{
					for (int j = 0; j < ban.Length; j++)
					{
						if (ban[j] == slot[i].id)
							available = false;
					}
				}

				if (available)
				{
					availables.Add(slot[i]);
					sumChances += slot[i].chance;
				}
			}

			if (sumChances == 0 || availables.Count == 0)
			{
				return null;
			}

			int randomChance = UnityEngine.Random.Range(0, sumChances);
			int checkChance = 0;

			for (int i = 0; i < availables.Count; i++)
			{
				checkChance += availables[i].chance;
				if (checkChance > randomChance)
				{
					return availables[i].id;
				}
			}

			return availables[availables.Count-1].id;
		}

		/// <summary>
		/// For coins or gems, fills every position with that word. Otherwise it draws kolvo ids
		/// from the chosen list, avoiding positions equal to ban and positions already drawn. The
		/// draw is made among the remaining positions and mapped back by stepping past the sorted
		/// exclusions. With 5 ids and exclusions [1, 2], a draw of 1 steps to 2 and then to 3. Once
		/// every position is excluded, draws repeat uniformly. An unknown classification or a
		/// missing list gives null.
		/// </summary>
		public string[] GetItemByClassification(string ban, int kolvo, string classification){
			string[] result = new string[kolvo];

			// если выбираем монеты или гемы
			if (classification == "coins" || classification == "gems") {
				for (int i = 0; i < kolvo; i++) {
					result[i] = classification;
				}
				return result;
			}

			// если выбираем шмотку
			var exclusions = new List<int>();
			string[] array;
			if (classification == "rare") {
				array = rare;
			} else if (classification == "normal") {
				array = normal;
			} else if (classification == "jackpot") {
				array = jackpot;
			} else {
				return null;
			}

			if (array == null) {
				return null;
			}
			
			for (int i = 0; i < array.Length; i++) {
				if (array[i] == ban) {
					exclusions.Add(i);
				}
			}

			for (int i = 0; i < kolvo; i++) {
				int rnd;
				if (array.Length - exclusions.Count > 0) {
					exclusions.Sort(delegate(int x, int y) {
						return x - y;
					});
					Debug.Log(exclusions);
					rnd = UnityEngine.Random.Range(0, array.Length - exclusions.Count);
					for (int j = 0; j < exclusions.Count; j++) {
						if (rnd >= exclusions[j]) {
							rnd ++;
						}
					}
				} else {
					rnd = UnityEngine.Random.Range(0, array.Length);
				}
				result[i] = array[rnd];
				exclusions.Add(rnd);
			}
			
			return result;
		}
		
		/// <summary>
		/// Currency entries are always available. A collection entry needs its collection and the
		/// collection's shop item to be available, and a plain item needs its own shop item to be
		/// available.
		/// </summary>
		private static bool IsChestItemAvailable(ChestItem ci) {
			LootChestType lootChestType = IgDatabase.i.CalculateLootChestType(ci.id);

			if (lootChestType == LootChestType.C_ITEM) {
				var lootCollection = IgDatabase.i.GetLootCollection(ci.id);
				if (lootCollection == null) {
					return false;
				}

				if (!IgDatabase.i.IsShopItemAvailable(lootCollection.idI)) {
					return false;
				}

			} else if (lootChestType == LootChestType.ITEM) {
				if (!IgDatabase.i.IsShopItemAvailable(ci.id)) {
					return false;
				}

			}

			return true;
		}

        /// <summary>
        /// Weighted pick among the available entries. The draw runs from 0 to the total inclusive
        /// and is compared with &lt;=, so chances 10 and 20 map draws 0 to 10 to the first entry
        /// and 11 to 30 to the second. Returns null when no entry is available.
        /// </summary>
        public ChestItem GetRandomItem() {
            if (items == null || items.Count <= 0) {
                return null;
            }
			
			var availables = new List<ChestItem>();
			int sumChances = 0;
			
			foreach (var ci in items)
			{
				if (!IsChestItemAvailable(ci)) {
					continue;
				}

				sumChances += ci.chance;
				availables.Add(ci);
			}
			
			if (availables.Count == 0)
			{
				return null;
			}
			
			// случайное число в диапазоне от 0 до суммы всех шансов (верхний предел включается,
			// поэтому мы добавляем единичку)
			int randomChance = UnityEngine.Random.Range(0, sumChances + 1);
			sumChances = 0; 
			
			foreach (var ci in availables)
			{
				sumChances += ci.chance;
				if (randomChance <= sumChances)
				{
					return ci;
				}
			}

			return availables[availables.Count-1];
        }
    }

    /// <summary>
    /// idI is the last key in the collection record whose value parsed as true; coins feeds
    /// GetChestCoins.
    /// </summary>
    public class LootCollection {
        public string id;
        public string idI;
        public int coins;
    }

	/// <summary>
	/// Assigned by CalculateLootChestType. COINS_SPEC is the one case GetChestCoins hands to
	/// IgCurrencyConverter.
	/// </summary>
	public enum LootChestType
	{
		COINS,
		GEMS,
		ITEM,
		COINS_SPEC,
		C_ITEM,
	}

	// Use for user chest system
	public enum LootType
	{
		Money,
		Chest
	}

    public interface INamedData {
        string GetName();
    }

		/// <summary>
		/// Saves a record as a single value, its name. Loading accepts only a one-element array
		/// holding a string and otherwise yields null. The base Find always yields null, so the
		/// derived classes override it.
		/// </summary>
		public class SerializeById<T> : SerializerExtensionBase<T> where T : INamedData
		{
		    public override IEnumerable<object> Save(T target) {
		        yield return target.GetName();
		    }

			public override object Load(object[] data, object instance) {
			    if (data == null) {
					return null;
                }

			    if (data.Length != 1) {
					return null;
                }

			    var id = data[0] as string;

			    if (id == null) {
					return null;
                }

				return Find(id);
			}

			protected virtual object Find(string id) {
		        return null;
		    }
		}

		/// <summary>
		/// Resolves the saved id with FindSkill, so an id missing from the current data loads as
		/// null.
		/// </summary>
		[Serialization.Serializer(typeof(Skill))]
        public class SerializeSkill : SerializeById<Skill>{
		    protected override object Find(string id) {
			    return IgDatabase.i.FindSkill(id);
		    }
		}
		
		[Serialization.Serializer(typeof(DropObject))]
        public class SerializeDropObject : SerializeById<DropObject>{
		    protected override object Find(string id) {
			    return IgDatabase.i.FindDropObject(id);
		    }
		}
		

}
