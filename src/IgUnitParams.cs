/*
 * Holds one unit's combat stats and skill objects, built from a database archetype record and then
 * recomputed from upgrades. Create copies the archetype's skills and bonuses. UpdateParams derives
 * max health, armor and AP from the archetype plus upgrade increments, then pushes upgrade levels
 * into every skill, nested ones included. UpdateItems and UpdateAmmunition rebuild the item and
 * ammunition arrays from ids; ammunition reuses existing skill objects and special-upgrade entries
 * in place. When a skill's level is looked up, special upgrades from ammunition take precedence
 * over the general upgrade set.
 */
using UnityEngine;

[SaveGameSerialize]
public class IgUnitParams
{
	/// <summary>
	/// Caps maxArmor in UpdateParams: archetype armor 7 plus an upgrade of 4 gives 11, stored as 9.
	/// </summary>
	[DoNotSerialize]
	public const int limitArmor = 9;

	// base params
	[Serialize] public int maxHealth;
	[Serialize] public int maxArmor;
	[Serialize] public int maxAp;
	[Serialize] public int maxMoveCost;
	[Serialize] public float visibilityRange;

	// skills
	[Serialize] public IgSkill primary;
	[Serialize] public IgSkill special_rf;
	[Serialize] public IgSkill secondaryA;
	[Serialize] public IgSkill secondaryB;
	[Serialize] public IgSkill mortal;
	[Serialize] public IgSkill resurrect;
	[Serialize] public IgSkill[] items;
	[Serialize] public IgSkill[] ammunition;
	[Serialize] public IgUnitUpgrades.Skill[] specialUpgrades;
	[Serialize] public IgSkill[] bonuses;

	// ap is fully upgraded
	[Serialize] public bool fullUpgradeAp { get; private set; }

	// raw
	[DoNotSerialize]
	public IgDatabase.Stat raw;

	/// <summary>
	/// Builds a new array on every read and leaves out resurrect, special_rf, items and ammunition;
	/// entries can be null when the archetype has no such skill.
	/// </summary>
	public IgSkill[] skills
	{
		get { return new IgSkill[] { primary, secondaryA, secondaryB, mortal }; }
	}

	public string id { get { return raw.id; } }
	public IgUnit.Class clas { get { return raw.clas; } }

	public float rotationSpeed { get { return raw.rotation_speed; } }

	public int lootBase { get { return raw.loot_base; } }

	/// <summary>
	/// Sets only raw, the skills and the bonuses; maxHealth and the other base stats stay zero
	/// until UpdateParams runs. ammunition and specialUpgrades stay null.
	/// </summary>
	public static IgUnitParams Create(string statId, IgUnit owner)
	{
		IgUnitParams p = new IgUnitParams();

		// archetype
		IgDatabase.Stat archetype = IgSingletonClassic<IgDatabase>.instance.GetAnyStat(statId);
		p.raw = archetype;

		p.primary = IgSkill.CreateSkill(archetype.primary_skill, IgSkill.Type.Primary, null, owner);
		p.secondaryA = IgSkill.CreateSkill(archetype.secondary_skill_a, IgSkill.Type.SecondaryA, null, owner);
		p.secondaryB = IgSkill.CreateSkill(archetype.secondary_skill_b, IgSkill.Type.SecondaryB, null, owner);
		p.mortal = IgSkill.CreateSkill(archetype.mortal_skill, IgSkill.Type.Mortal, null, owner);
		p.resurrect = IgSkill.CreateSkill(archetype.resurrect_skill, IgSkill.Type.Other, null, owner);

		// items
		p.items = new IgSkill[0];
		// With no archetype bonuses, bonuses stays null; otherwise null entries keep their slots,
		// so positions still line up with threat levels in GetBonus.
		if (archetype.bonuses != null)
		{
			p.bonuses = new IgSkill[archetype.bonuses.Length];
			for (int i = 0; i < archetype.bonuses.Length; ++i)
				if (archetype.bonuses[i] != null)
					p.bonuses[i] = IgSkill.CreateSkill(archetype.bonuses[i], IgSkill.Type.Other, null, owner);
		}

		return p;
	}

	/// <summary>
	/// Applies the owner's upgrades and current special upgrades before storing the skill, so
	/// owner.parms must already exist.
	/// </summary>
	public static void SetReturnFireSkill(string skillId, IgUnit owner, IgSkill.Type skt)
	{
		var rfSkill = IgSkill.CreateSkill(IgSingletonClassic<IgDatabase>.instance.FindSkill(skillId), skt, null, owner);
		UpdateSkill(rfSkill, owner.GetUpgrades(), owner.parms.specialUpgrades);

		owner.parms.special_rf = rfSkill;
	}

	public void UpdateItems(IgUnit owner)
	{
		if (owner == null)
			Debug.LogError("IgUnitParams: null owner of items");

		var itemIds = owner.GetUnitItems();
		// On a null list the previous items array is kept unchanged.
		if (itemIds == null)
		{
			Debug.LogError("IgUnitParams: null items array");
			return;
		}

		// create items objects
		this.items = new IgSkill[itemIds.Length];

		IgUnitUpgrades upgrades = owner.GetUpgrades();

		for (int i = 0; i < itemIds.Length; ++i)
		{
			items[i] = CreateItem(itemIds[i], owner);
			UpdateSkill(items[i], upgrades, owner.parms.specialUpgrades);
		}
	}

	/// <summary>
	/// index counts ammunition skills already placed at the front of the array, and specialIndex
	/// does the same for upgrade entries. Example: existing [B, A], and the ids yield A then B. A
	/// is found at 1 and swapped to 0; B is then found at 1 and stays. Both objects are kept. With
	/// a null owner or list, both arrays are cut to length zero if present.
	/// </summary>
	public void UpdateAmmunition(IgUnit owner, string[] ammunition)
	{
		int index = 0;
		int specialIndex = 0;
		
		if (owner != null && ammunition != null)
		{
			// create items objects
			foreach (var a in ammunition)
			{
				var adesc = IgSingletonClassic<IgDatabase>.i.FindAmmunitionById(a);
				if (adesc != null && adesc.skill != null)
				{
					for (int i = 0; i < adesc.skill.Length; ++i)
					{
						// Searching from index skips slots already claimed, so a skill listed
						// twice gets a second new object.
						int j = this.ammunition != null ? System.Array.FindIndex(this.ammunition, index, (x) => { return x != null && x.raw == adesc.skill[i]; }) : -1;

						if (j != -1)
						{
							IgUtils.ArraySwap(this.ammunition, j, index++);
						}
						else
						{
							IgSkill skill = IgSkill.CreateSkill(adesc.skill[i], IgSkill.Type.Other, null, owner);
							if (skill != null)
							{
								IgUtils.ArraySetAt(ref this.ammunition, skill, index++);
							}
						}
					}
				}

				// Expects entries like "id/level" joined by '|'; a malformed entry is logged and
				// stops parsing the rest of this ammunition's upgrades.
				if (adesc != null && !string.IsNullOrEmpty(adesc.upgrades))
				{
					var ups = adesc.upgrades.Split('|');

					foreach(var up in ups)
					{
						var s = up.Split('/');
						if (s == null || s.Length != 2)
						{
							Debug.LogError("Unknown upgrade ammunition format: " + up);
							break;
						}

						var id = s[0];
						var level = IgUtils.ParseInt(s[1]);

						// An entry matches only on both id and level, so a changed level produces
						// a new entry.
						int j = specialUpgrades != null ? System.Array.FindIndex(specialUpgrades, specialIndex, (x) => { return x != null && x.id == id && x.level == level; }) : -1;

						if (j != -1)
						{
							IgUtils.ArraySwap(specialUpgrades, j, specialIndex++);
						}
						else
						{
							var upg = new IgUnitUpgrades.Skill();
							upg.id = id;
							upg.level = level;
							IgUtils.ArraySetAt(ref specialUpgrades, upg, specialIndex++);
						}

					}
				}
			}
		}
		
		// Drops leftover entries past the claimed slots, which belong to ammunition no longer
		// listed.
		if (this.ammunition != null)
			System.Array.Resize(ref this.ammunition, index);

		if (specialUpgrades != null)
			System.Array.Resize(ref specialUpgrades, specialIndex);
	}
	//------------------------------------------------------------------------
	public void OnSetDifficulty(IgMissionDifficulty difficulty)
	{
		// Uses the difficulty enum value as the index into the archetype's per-difficulty ranges.
		visibilityRange = raw.visibility_range[(int)difficulty];
	}
	//------------------------------------------------------------------------
	// private stuff
	//------------------------------------------------------------------------
	private IgSkill CreateItem(string iname, IgUnit owner)
	{
		// Returns null for empty or unknown ids, so the caller's slot stays empty.
		if (string.IsNullOrEmpty(iname))
			return null;

		var itemSkill = IgSingletonClassic<IgDatabase>.instance.FindSkill(iname);
		if (itemSkill != null)
		{
			var skill = IgSkill.CreateSkill(itemSkill, IgSkill.Type.Other, null, owner);
			if (skill != null)
				return skill;
		}
		else
			Debug.LogWarning("Invalid item skill : '" + iname + "'");

		return null;
	}

	// обновить параметры юнита в зависимости от текущих апгрейдов.
	// такая логика сделана для того, чтобы внутриигровые апгрейды не затирались
	// сохранениями.
	public static void UpdateParams(IgUnitParams parms, IgUnitUpgrades upgrades)
	{
		// основные параметры
		IgDatabase.Stat archetype = parms.raw;
		// Recomputed from the archetype every call, so repeated calls never stack upgrades: health
		// 10 with an upgrade of 3 is always 13. fullUpgradeAp becomes true once the AP upgrade
		// level reaches the number of AP steps in the archetype's primary upgrade table.
		parms.maxHealth = archetype.health + upgrades.health.up;
		parms.maxArmor = Mathf.Min(archetype.armor + upgrades.armor.up, limitArmor);
		parms.maxAp = archetype.ap + upgrades.ap.up;
		// Move cost takes no upgrade.
		parms.maxMoveCost = archetype.move_cost;

		UpdateSkill(parms.primary, upgrades, parms.specialUpgrades);
		UpdateSkill(parms.secondaryA, upgrades, parms.specialUpgrades);
		UpdateSkill(parms.secondaryB, upgrades, parms.specialUpgrades);
		UpdateSkill(parms.mortal, upgrades, parms.specialUpgrades);
		UpdateSkill(parms.resurrect, upgrades, parms.specialUpgrades);
		
		// Relies on items being non-null; Create sets it to an empty array.
		foreach (var item in parms.items)
			UpdateSkill(item, upgrades, parms.specialUpgrades);

		if (parms.ammunition != null)
		{
			foreach (var item in parms.ammunition)
				UpdateSkill(item, upgrades, parms.specialUpgrades);
		}

		if (parms.bonuses != null)
		{
			foreach (var item in parms.bonuses)
				if (item != null)
					UpdateSkill(item, upgrades, parms.specialUpgrades);
		}

		// update ap upgrade state
		IgDatabase.PrimaryUpgrade upgradeTable = IgSingletonClassic<IgDatabase>.instance.GetPrimaryUpgrade(archetype.id);
		// если есть таблица апгрейдов и уровень больше, чем кол-во доступных апов
		parms.fullUpgradeAp = upgradeTable != null && upgrades.ap.level >= upgradeTable.ap.Count;
	}

	// обновить специфический скилл
	public static void UpdateSkill(IgSkill skill, IgUnitUpgrades upgrades = null, IgUnitUpgrades.Skill[] specialUpgrades = null)
	{
		if (skill == null)
			return;

		// Falls back to level 0 when neither upgrade source has the skill's id.
		IgUnitUpgrades.Skill us = FindUpgradeSkill(upgrades, specialUpgrades, skill.id);
		skill.upgradeLevel = us != null ? us.level : 0;
		// Parameters are recalculated only after the level is set, so they reflect the new level.
		skill.CalculateParameters();
		// also update submodules
		UpdateSkills(skill.onAttack, upgrades, specialUpgrades);
		UpdateSkills(skill.onKill, upgrades, specialUpgrades);

		// special mine case
		if (skill.dropObject != null)
			UpdateSkill(skill.dropObject.onEnter, upgrades, specialUpgrades);
	}

	/// <summary>
	/// The first special entry with a matching id wins, whatever its level; the general set is
	/// consulted only when none matches.
	/// </summary>
	private static IgUnitUpgrades.Skill FindUpgradeSkill(IgUnitUpgrades upgrades, IgUnitUpgrades.Skill[] specialUpgrades, string id)
	{
		if (specialUpgrades != null && specialUpgrades.Length > 0)
		{
			int index = System.Array.FindIndex(specialUpgrades, (obj) => { return obj.id == id; });
			if (index != -1)
				return specialUpgrades[index];
		}
		if (upgrades == null)
			return null;
		return upgrades.FindSkill(id);
	}

	// обновить специфические скиллы
	private static void UpdateSkills(IgSkill[] skills, IgUnitUpgrades upgrades, IgUnitUpgrades.Skill[] specialUpgrades)
	{
		if (skills != null)
		{
			foreach (var skill in skills)
				UpdateSkill(skill, upgrades, specialUpgrades);
		}
	}

	/// <summary>
	/// Threat 1 maps to bonuses[0], and higher threats clamp to the last slot. Null slots fall back
	/// to lower ones: with [b0, null, b2], threat 2 returns b0 and threat 5 returns b2.
	/// </summary>
	public IgSkill GetBonus(int threatLevel)
	{
		if (bonuses == null || bonuses.Length == 0)
			return null;

		if (threatLevel < 1)
			return null;

		int index = Mathf.Clamp(threatLevel - 1, 0, bonuses.Length - 1);
		while (bonuses[index] == null)
		{
			--index;
			if (index < 0)
				return null;
		}
		
		return bonuses[index];
	}

	/// <summary>
	/// True only when secondaryA reaches exactly one cell.
	/// </summary>
	public bool HasCloseAttack()
	{
		return ( secondaryA != null && secondaryA.range == 1 );
	}
}
