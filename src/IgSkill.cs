/*
 * Wraps a raw database skill definition together with its owner unit and parent skill, and turns
 * its expressions into the numbers the game reads. CreateSkill builds a tree of child skills for
 * on-attack, on-kill and a drop object's on-enter effect. CalculateParameters evaluates each
 * expression through ExpressionSkillDelegate, which resolves variable names from the parent's raw
 * expressions, the owner's maximum stats or duration sentinels. It then adds secondary-upgrade
 * steps up to upgradeLevel and looks up the ammunition type tied to the skill id. Computed values
 * are not saved, so loaded skills register in deserializedSkills and UpdateSkillsOnDeserialized
 * recalculates them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[SaveGameSerialize]
public class IgSkill
{
	/// <summary>
	/// The constructor fills this static list while LevelSerializer.IsDeserializing is true, and
	/// UpdateSkillsOnDeserialized empties it after recalculating every entry.
	/// </summary>
	[DoNotSerialize]
	public static readonly List<IgSkill> deserializedSkills = new List<IgSkill>();

	[Serialize]
	public Type type { get; private set; }

	[Serialize]
	public IgSkill parent { get; private set; }

	[Serialize]
	public IgUnit owner { get; private set; }

	public int range
	{
		get
		{
			// The owner's rangeChanged is added only when raw.range_upgrade is set and an owner
			// exists; for example, baserange 4 and rangeChanged 1 give 5.
			return baserange + (raw.range_upgrade && owner != null ? owner.rangeChanged : 0);
		}
	}

	/// <summary>
	/// Holds a positive count, 0 for a once-only skill, or one of the negative sentinels declared
	/// below; it is recomputed by CalculateParameters because it is not saved.
	/// </summary>
	[DoNotSerialize]
	public int duration { get; private set; }

	[DoNotSerialize]
	public int target_damage { get; private set; }

	[DoNotSerialize]
	public int splash_damage { get; private set; }

	[DoNotSerialize]
	public int pierce { get; private set; }
	
	[DoNotSerialize]
	public int health_change { get; private set; }
	
	public IgExpression targetDamageChange
	{
		get { return this.target_damage_change; }
	}

	/// <summary>
	/// Copied from raw in CalculateParameters, then extended with Add by each applied upgrade step,
	/// in the same way as the two AP expressions below.
	/// </summary>
	[DoNotSerialize]
	private IgExpression target_damage_change = IgExpression.zero;

	[DoNotSerialize]
	private IgExpression ap_change_current = IgExpression.zero;

	[DoNotSerialize]
	private IgExpression ap_change_max = IgExpression.zero;

	public bool SkillCanChangeAp(bool max)
	{
		// True when the chosen expression reports false from IsBaseExpression.
		return max ? !ap_change_max.IsBaseExpression() : !ap_change_current.IsBaseExpression();
	}

	public bool SkillCanChangeAp()
	{
		return SkillCanChangeAp(true) || SkillCanChangeAp(false);
	}
	
	public int ApChangeMax(IgUnit target)
	{
		return EvaluateApChange(this, target, ap_change_max, "ap_change_max");
	}
	
	public int ApChangeCurrent(IgUnit target)
	{
		return EvaluateApChange(this, target, ap_change_current, "ap_change_current");
	}

	/// <summary>
	/// Resolves the AP variables from the target and the owner: a missing unit yields
	/// IgDatabase.ap_mod_static for the apmod names and 0 for the ap names. Any other name goes to
	/// ExpressionSkillDelegate only when a skill is given, and stays 0 otherwise. The float result
	/// is rounded to the nearest integer.
	/// </summary>
	public static int EvaluateApChange(IgSkill skill, IgUnit target, IgExpression expr, string resultName)
	{
		float val = expr.Evaluate(delegate (string variableName)
		{
			float result = 0f;
			switch (variableName.ToLower())
			{
				case "target_apmod":
					result = target == null ? IgDatabase.ap_mod_static : target.apMod;
					break;

				case "owner_apmod":
					result = skill == null || skill.owner == null ? IgDatabase.ap_mod_static : skill.owner.apMod;
					break;

				case "target_ap":
					result = target == null ? 0 : target.ap;
					break;

				case "target_maxap":
					result = target == null ? 0 : target.parms.raw.ap;
					break;

				case "owner_ap":
					result = skill == null || skill.owner == null ? 0 : skill.owner.ap;
					break;

				case "owner_maxap":
					result = skill == null || skill.owner == null ? 0 : skill.owner.parms.raw.ap;
					break;

				default:
					if (skill != null)
					{
						result = ExpressionSkillDelegate(variableName, skill, resultName);
					}
					break;
			}
			return result;
		});
		return Mathf.RoundToInt(val);
	}

	[DoNotSerialize]
	public bool ignore_armor { get; private set; }

	[DoNotSerialize]
	public int moveChange { get; private set; }

	[Serialize]
	public IgSkill[] onAttack { get; private set; }

	[Serialize]
	public IgSkill[] onKill { get; private set; }

	/// <summary>
	/// Prefers onAttack; it is null when the skill has neither list.
	/// </summary>
	public IgSkill[] effect
	{
		get
		{
			return this.onAttack ?? this.onKill;
		}
	}

	[Serialize]
	public DropObject dropObject { get; private set; }

	[Serialize]
	public IgDatabase.Skill raw { get; private set; }

	public string id
	{
		get
		{
			return this.raw.id;
		}
	}

	public string name
	{
		get
		{
			return this.raw.id;
		}
	}

	public bool useOnEnemy
	{
		get
		{
			return this.raw.target == IgDatabase.Skill.Target.Enemy
			|| this.raw.target == IgDatabase.Skill.Target.CellEnemy
			|| this.raw.target == IgDatabase.Skill.Target.All
			|| this.raw.target == IgDatabase.Skill.Target.CellAll;
		}
	}

	public bool useOnAlly
	{
		get
		{
			return this.raw.target == IgDatabase.Skill.Target.All
			|| this.raw.target == IgDatabase.Skill.Target.CellAll
			|| this.raw.target == IgDatabase.Skill.Target.Ally;
		}
	}

	public bool useOnCell
	{
		get
		{
			return this.raw.target == IgDatabase.Skill.Target.CellEnemy
			|| this.raw.target == IgDatabase.Skill.Target.CellAll
			|| this.raw.target == IgDatabase.Skill.Target.CellResurrect;
		}
	}

	public bool useOnSelf
	{
		get
		{
			// Example: target Ally makes useOnAlly true, so this is false; a CellResurrect target
			// is neither enemy nor ally, so this is true unless the logic is Resurrect.
			return (this.useOnSelfAndEnemy || (!this.useOnEnemy && !this.useOnAlly)) && !this.isResurrect;
		}
	}

	public bool useOnSelfAndEnemy
	{
		get
		{
			return this.raw.target == IgDatabase.Skill.Target.SelfHostile;
		}
	}

	public Zone zone
	{
		get
		{
			return this.raw.zone;
		}
	}

	public Weapon weapon
	{
		get
		{
			return this.raw.weapon;
		}
	}

	public float targetRadius
	{
		get
		{
			return this.raw.target_radius;
		}
	}

	public bool multipleDamage
	{
		get
		{
			return this.raw.multiple_damage;
		}
	}

	public bool splashDamageFromTarget
	{
		get
		{
			return this.raw.splash_damage_from_target;
		}
	}

	public float damageDelay
	{
		get
		{
			return this.raw.damage_delay;
		}
	}

	public float damageDuration
	{
		get
		{
			return this.raw.damage_duration;
		}
	}

	public bool destroyParent
	{
		get
		{
			return this.raw.destroy_parent;
		}
	}
	
	public string onAttackEffect
	{
		get
		{
			return this.raw.on_attack_effect;
		}
	}

	/// <summary>
	/// All and CellAll match either side. Enemy and SelfHostile targeting match the owner's
	/// enemySide, while self-only or ally targeting match the owner's own side, so every other case
	/// needs a non-null owner.
	/// </summary>
	public bool IsTargetSide(IgUnit.Side side)
	{
		return (this.raw.target == IgDatabase.Skill.Target.All || this.raw.target == IgDatabase.Skill.Target.CellAll ||
						((this.useOnEnemy || this.useOnSelfAndEnemy) && this.owner.enemySide == side) ||
						((((this.useOnSelf && !this.useOnSelfAndEnemy) || this.useOnAlly) && this.owner.side == side)));
	}
	
	public bool targetAll
	{
		get
		{
			return this.raw.target == IgDatabase.Skill.Target.All || this.raw.target == IgDatabase.Skill.Target.CellAll;
		}
	}

	public bool hasSideEffects
	{
		get
		{
			return this.onAttack != null || this.onKill != null || this.dropObject != null;
		}
	}

	/// <summary>
	/// A duration of exactly 0 means the skill applies once.
	/// </summary>
	public bool isOnceOnly
	{
		get
		{
			return this.duration == 0;
		}
	}

	/// <summary>
	/// These negative values come from the formula names "infinite", "primary" and "ranger" in
	/// ExpressionSkillDelegate.
	/// </summary>
	private const int DurationInfinite = -1;

	private const int DurationPrimary = -2;

	private const int DurationRanger = -3;

	public bool isContinuous
	{
		get
		{
			// Negative durations other than the three sentinels count as neither continuous nor
			// once-only.
			return this.duration > 0 || this.duration == DurationInfinite || this.duration == DurationPrimary || this.duration == DurationRanger;
		}
	}

	public bool finishAfterPrimary
	{
		get
		{
			return this.duration == DurationPrimary;
		}
	}
	
	/// <summary>
	/// Ranger-finished skills count as 1; the other sentinels and 0 give 0, so duration -1 returns
	/// 0 and duration 3 returns 3.
	/// </summary>
	public int limitedDuration
	{
		get
		{
			if (finishByRanger)
				return 1;
			return this.duration > 0 ? this.duration : 0;
		}
	}
	
	public bool finishByRanger
	{
		get
		{
			return this.duration == DurationRanger;
		}
	}

	/// <summary>
	/// Only a positive duration changes, so upgrades leave 0 and the sentinels intact; duration 3
	/// with val 2 becomes 5, while -1 stays -1.
	/// </summary>
	private void AddDuration(int val)
	{
		if (this.duration <= 0)
			return;
		this.duration += val;
	}

	public enum Type
	{
		Primary,
		SecondaryA,
		SecondaryB,
		Other,
		Mortal
	}

	public enum Weapon
	{
		Gun,
		Knife,
		Grenade,
		Other
	}

	public enum Zone
	{
		Single,
		Line,
		Cross,
		Square,
		Area,
		Custom,
		Custom_Single
	}

	public enum Logic
	{
		None,
		AdditionalReturnFire,
		TeamChange,
		Panic,
		Gunlayer,
		NotUseOnSmoke,
		IgnoreVisibility,
		ArmorRegen,
		Resurrect,
		MoroRockets
	}

	public bool isAdditionalReturnFire
	{
		get
		{
			return this.raw.logic == Logic.AdditionalReturnFire;
		}
	}

	public bool isTeamChange
	{
		get
		{
			return raw.logic == Logic.TeamChange;
		}
	}

	public bool isPanic
	{
		get
		{
			return raw.logic == Logic.Panic;
		}
	}

	public bool isGunlayer
	{
		get
		{
			return raw.logic == Logic.Gunlayer;
		}
	}

	public bool isNotUseOnSmoke
	{
		get
		{
			return raw.logic == Logic.NotUseOnSmoke;
		}
	}

	public bool isArmorRegen
	{
		get
		{
			return raw.logic == Logic.ArmorRegen;
		}
	}

	public bool isResurrect
	{
		get
		{
			return raw.logic == Logic.Resurrect;
		}
	}

	/// <summary>
	/// The object a skill places. Its parent is the placing skill, whose owner IsTargetSide reads,
	/// and bonus is not set by CreateDropObject.
	/// </summary>
	[SaveGameSerialize]
	public class DropObject
	{
		public IgSkill parent;

		public IgSkill onEnter;

		public IgDatabase.DropObject raw;
		
		public bool bonus;

		public string id
		{
			get
			{
				return this.raw.id;
			}
		}

		public bool noShoot
		{
			get
			{
				return this.raw.no_shoot;
			}
		}

		public bool noPass
		{
			get
			{
				return this.raw.no_pass;
			}
		}
		
		public bool noFencePass
		{
			get
			{
				return this.raw.no_fence_pass;
			}
		}

		public bool noTarget
		{
			get
			{
				return this.raw.no_target;
			}
		}

		public bool noPlace
		{
			get
			{
				return this.raw.no_place;
			}
		}

		public bool notHideCorpse
		{
			get
			{
				return this.raw.not_hide_corpse;
			}
		}

		public bool affectedBySkills
		{
			get
			{
				return this.raw.affected_by_skills;
			}
		}

		public Zone zone
		{
			get
			{
				return this.raw.zone;
			}
		}

		public string[] prefabs
		{
			get
			{
				return this.raw.prefabs;
			}
		}

		public bool IsTargetSide(IgUnit.Side side)
		{
			// All matches either side, Ally matches the placing skill owner's side, and every
			// other target matches that owner's enemySide.
			return this.raw.target == IgDatabase.DropObject.Target.All || 
						(raw.target == IgDatabase.DropObject.Target.Ally && parent.owner.side == side) || 
						(raw.target != IgDatabase.DropObject.Target.Ally && parent.owner.enemySide == side);
		}
	}

	public int actualTargetDamage
	{
		get
		{
			// Passes the computed base damage through the owner's active effects, so an owner is
			// required.
			return this.owner.ChangeTargetDamageByEffects(this.target_damage, this.type, true);
		}
	}

	public int actualUseCost
	{
		get
		{
			// A Resurrect skill costs the owner's full maxAp; otherwise the effect-adjusted cost
			// is clamped so it never drops below 0.
			if (isResurrect)
				return this.owner.maxAp;
			else
				return Mathf.Max(this.owner.ChangeUseCostByEffects(this.use_cost, this.type), 0);
		}
	}

	public bool hasCooldown
	{
		get
		{
			return this.cooldown > 0;
		}
	}

	public int actualCooldown
	{
		get
		{
			// Skills without a positive base cooldown skip the owner's effects, and an adjusted
			// result below 1 becomes 0.
			if (this.cooldown <= 0)
			{
				return 0;
			}

			var result = this.owner.ChangeCooldownByEffects(this.cooldown);
			return result > 0 ? result : 0;
		}
	}

	[DoNotSerialize]
	private int baserange;

	[DoNotSerialize]
	private int use_cost;

	[DoNotSerialize]
	private int cooldown;

	/// <summary>
	/// Limits how many secondary-upgrade steps CalculateParameters applies.
	/// </summary>
	[Serialize]
	public int upgradeLevel;

	public bool ignoreVisibility
	{
		get
		{
			return raw.logic == IgSkill.Logic.IgnoreVisibility
				|| raw.logic == IgSkill.Logic.MoroRockets;
		}
	}

	public bool ignoreDropPlace
	{
		get
		{
			return raw.logic == IgSkill.Logic.MoroRockets;
		}
	}

	public bool splashIgnoreSmoke
	{
		get { return this.raw.splash_ignore_smoke; }
	}

	public bool targetIgnoreSmoke
	{
		get { return this.raw.target_ignore_smoke; }
	}

	public int rangeChange
	{
		get
		{
			return raw.range_change;
		}
	}

	public bool noLongDeath
	{
		get
		{
			return this.raw.no_long_death;
		}
	}

	/// <summary>
	/// Registration here lets UpdateSkillsOnDeserialized rebuild the unsaved values once loading
	/// ends.
	/// </summary>
	public IgSkill()
	{
		if (LevelSerializer.IsDeserializing)
		{
			deserializedSkills.Add(this);
		}
	}

	/// <summary>
	/// Each call starts again from the raw expressions, so upgrade additions do not pile up across
	/// repeated calls; without raw every value stays as it was.
	/// </summary>
	public void CalculateParameters()
	{
		if (this.raw == null)
		{
			return;
		}

		this.baserange = EvaluateSkillExpression(this, this.raw.range, "range");
		this.target_damage = EvaluateSkillExpression(this, this.raw.target_damage, "target_damage");
		this.splash_damage = EvaluateSkillExpression(this, this.raw.splash_damage, "splash_damage");
		this.moveChange = EvaluateSkillExpression(this, this.raw.move_change, "move_change");
		this.health_change = EvaluateSkillExpression(this, this.raw.health_change, "health_change");
		this.pierce = EvaluateSkillExpression(this, this.raw.pierce, "pierce");
		this.duration = EvaluateSkillExpression(this, this.raw.duration, "duration");
		this.cooldown = EvaluateSkillExpression(this, this.raw.cooldown, "cooldown");
		this.use_cost = EvaluateSkillExpression(this, this.raw.use_cost, "use_cost");
		this.ignore_armor = this.raw.ignore_armor;
		this.ap_change_max = raw.ap_change_max;
		this.ap_change_current = raw.ap_change_current;
		this.target_damage_change = raw.target_damage_change;

		// Applies the first min(upgradeLevel, step count) steps cumulatively: with upgradeLevel 3
		// and two steps, a use_cost of 4 plus 1 and 1 becomes 6. ignore_armor, once set by any
		// step, stays set.
		IgDatabase.SecondaryUpgrade secondaryUpgrade = IgDatabase.instance.GetSecondaryUpgrade(this.id);
		if (secondaryUpgrade != null)
		{
			var upgradesCount = Mathf.Min(this.upgradeLevel, secondaryUpgrade.skillupgrades.Count);
			for (var i = 0; i < upgradesCount; ++i)
			{
				var content = secondaryUpgrade.skillupgrades[i];

				this.use_cost += content.use_cost;
				this.cooldown += content.cooldown;
				AddDuration(content.duration);
				this.target_damage += content.target_damage;
				this.splash_damage += content.splash_damage;
				this.pierce += content.pierce;
				this.ap_change_max = ap_change_max.Add(content.ap_change_max);
				this.ap_change_current = ap_change_current.Add(content.ap_change_current);
				this.ignore_armor = this.ignore_armor || content.ignore_armor;
				this.target_damage_change = target_damage_change.Add(content.target_damage_change);
			}
		}

		// ammoSkill keeps its previous value when the database has no ammunitions or none lists
		// this skill.
		IgDatabase.Ammunition[] ammos = IgDatabase.instance.ammunitions;
		if (ammos == null || ammos.Length == 0)
		{
			return;
		}

		// Picks the first ammunition whose skill list holds a skill with this id.
		int index = Array.FindIndex(ammos,
			obj => obj.skill != null && Array.FindIndex(obj.skill, arg => arg.id == this.id) != -1);
		if (index != -1)
		{
			this.ammoSkill = ammos[index].type;
		}
	}

	/// <summary>
	/// Evaluates with names resolved by ExpressionSkillDelegate and rounds the float to the nearest
	/// integer.
	/// </summary>
	public static int EvaluateSkillExpression(IgSkill skill, IgExpression expr, string resultName)
	{
		float val = expr.Evaluate(variableName => ExpressionSkillDelegate(variableName, skill, resultName));
		return Mathf.RoundToInt(val);
	}

	/// <summary>
	/// Parameter names evaluate the parent's raw expression of that name, recursing up the chain
	/// with resultName unchanged. For example, a parent target_damage of "10" and a child's
	/// "target_damage*2" give 20. The parent's raw expression is used, so its upgrades are not
	/// included. Stat names read the owner's maxima, and the sentinel names return negative
	/// durations.
	/// </summary>
	public static float ExpressionSkillDelegate(string variableName, IgSkill skill, string resultName)
	{
		// A root skill whose formula names its own result has nothing to read from, so this throws
		// rather than returning a value.
		if (skill.parent == null && variableName == resultName)
		{
			throw new ArgumentException("Can't evaluate \"" + resultName + "\" in skill \"" + skill.id + "\" because there's no parent skill");
		}

		switch (variableName.ToLower())
		{
			case "range":
				return EvaluateSkillExpression(skill.parent, skill.parent.raw.range, resultName);
			case "target_damage":
				return EvaluateSkillExpression(skill.parent, skill.parent.raw.target_damage, resultName);
			case "splash_damage":
				return EvaluateSkillExpression(skill.parent, skill.parent.raw.splash_damage, resultName);
			case "move_change":
				return EvaluateSkillExpression(skill.parent, skill.parent.raw.move_change, resultName);
			case "health_change":
				return EvaluateSkillExpression(skill.parent, skill.parent.raw.health_change, resultName);
			case "target_damage_change":
				return EvaluateSkillExpression(skill.parent, skill.parent.raw.target_damage_change, resultName);
			case "use_cost_change":
				return EvaluateSkillExpression(skill.parent, skill.parent.raw.use_cost_change, resultName);
			case "cooldown_change":
				return EvaluateSkillExpression(skill.parent, skill.parent.raw.cooldown_change, resultName);
			case "pierce":
				return EvaluateSkillExpression(skill.parent, skill.parent.raw.pierce, resultName);
			case "duration":
				return EvaluateSkillExpression(skill.parent, skill.parent.raw.duration, resultName);
			case "cooldown":
				return EvaluateSkillExpression(skill.parent, skill.parent.raw.cooldown, resultName);
			case "use_cost":
				return EvaluateSkillExpression(skill.parent, skill.parent.raw.use_cost, resultName);
			case "health":
				return skill.owner.parms.maxHealth;
			case "armor":
				return skill.owner.parms.maxArmor;
			case "move_cost":
				return skill.owner.parms.maxMoveCost;
			case "ap":
				return skill.owner.parms.maxAp;
			case "infinite":
				return DurationInfinite;
			case "primary":
				return DurationPrimary;
			case "ranger":
				return DurationRanger;
			default:
				// An unknown name is logged and counts as 0, so the formula still produces a
				// number.
				Debug.LogError("Unknown variable in formula: " + variableName);
				return 0f;
		}
	}
	
	/// <summary>
	/// Builds the skill and its children recursively. Children get Type.Other, this skill as parent
	/// and the same owner, and a null raw entry leaves a null slot in the child array. Parameters
	/// are not calculated here.
	/// </summary>
	public static IgSkill CreateSkill(IgDatabase.Skill raw, Type type, IgSkill parent, IgUnit owner)
	{
		if (raw == null)
		{
			return null;
		}

		IgSkill skill = new IgSkill
		{
			raw = raw,
			type = type,
			parent = parent,
			owner = owner
		};

		if (raw.on_attack != null)
		{
			skill.onAttack = new IgSkill[raw.on_attack.Length];
			for (int i = 0; i < raw.on_attack.Length; ++i)
			{
				skill.onAttack[i] = CreateSkill(raw.on_attack[i], Type.Other, skill, owner);
			}
		}

		if (raw.on_kill != null)
		{
			skill.onKill = new IgSkill[raw.on_kill.Length];
			for (int i = 0; i < raw.on_kill.Length; ++i)
			{
				skill.onKill[i] = CreateSkill(raw.on_kill[i], Type.Other, skill, owner);
			}
		}

		if (raw.drop_object != null)
		{
			skill.dropObject = CreateDropObject(raw.drop_object, skill, owner);
		}

		return skill;
	}

	private static DropObject CreateDropObject(IgDatabase.DropObject raw, IgSkill parent, IgUnit owner)
	{
		DropObject dropObject = new DropObject();
		dropObject.raw = raw;
		dropObject.parent = parent;

		if (raw.on_enter != null)
		{
			// The on-enter skill takes the placing skill as parent, not the drop object, so its
			// formulas read that skill's expressions.
			dropObject.onEnter = CreateSkill(raw.on_enter, Type.Other, parent, owner);
		}

		return dropObject;
	}

	/// <summary>
	/// The shared set stops each parent from being recalculated through every child that reaches
	/// it; a skill reached first as a parent is still recalculated when the loop reaches it itself.
	/// </summary>
	public static void UpdateSkillsOnDeserialized()
	{
		var calculated = new HashSet<IgSkill>();
		foreach (var skill in deserializedSkills)
		{
			skill.OnGameDeserialized(calculated);
		}
		deserializedSkills.Clear();
	}
	
	/// <summary>
	/// Walks up the parent chain first, calculating ancestors not yet in the set before this skill.
	/// </summary>
	private void OnGameDeserialized(HashSet<IgSkill> calculated)
	{
		if (this.parent != null && !calculated.Contains(parent))
		{
			this.parent.OnGameDeserialized(calculated);
		}
		this.CalculateParameters();
		calculated.Add(this);
	}
	
	/// <summary>
	/// Null when no ammunition lists this skill id.
	/// </summary>
	[Serialize]
	public IgDatabase.Ammunition.AmmunitionType? ammoSkill;
}
