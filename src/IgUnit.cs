/*
 * Represents one unit on the combat grid, together with static registries of all units. `Awake`
 * puts each unit in `units` or `nongameUnits`, and also in `deserializedUnits` while a save is
 * loading. A unit is set up by `Init` and `OnStart`, or after loading by `OnGameDeserialized`.
 * Health, action points, armor and their modifiers live in the serialized `state` and are read
 * through properties that increment `mTag` whenever a value really changes. Actions such as
 * moving, facing, aiming, attacking and burial are queued on `taskQueue` and advanced each frame
 * in `Update`. Death, resurrection order per cell, burial, blood spots, shader fades and armor
 * bonuses from skill effects are also handled here.
 */
#define ENABLE_LOG

using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// Fields marked Serialize hold the saved state. Fields marked DoNotSerialize hold runtime links,
/// which `InitComponents`, `InitializeUnit` and `OnGameDeserialized` rebuild.
/// </summary>
[SaveGameSerialize]
public class IgUnit : MonoBehaviour,
	IgModTagged
{
	/// <summary>
	/// Registry of in-game units. `Awake` appends to it and `RemoveFromGame` and
	/// `OnGameDeserialized` remove from it. Every static `Find*` helper and `aliveUnits` search
	/// only this array, so units in `nongameUnits` are never returned by them.
	/// </summary>
	[DoNotSerialize]
	public static IgUnit[] units = new IgUnit[0];
	/// <summary>
	/// Units whose `UnitInGame` is false. A unit moves here from `units` when it is removed from
	/// the game or when its loaded state says it is not in game.
	/// </summary>
	[DoNotSerialize]
	public static IgUnit[] nongameUnits = new IgUnit[0];
	/// <summary>
	/// Units that woke up while `LevelSerializer` was deserializing. `UpdateUnitsOnDeserialized`
	/// calls `OnGameDeserialized` on each of them once and then empties the array.
	/// </summary>
	[DoNotSerialize]
	public static IgUnit[] deserializedUnits = new IgUnit[0];
	/// <summary>
	/// Membership here makes `IsHidden` true, which keeps a unit out of `FindPlayableUnits`.
	/// `RemoveFromGame` takes the unit out.
	/// </summary>
	[DoNotSerialize]
	public static IgUnit[] hidedUnits = new IgUnit[0];
	/// <summary>
	/// `Update` skips `UpdateAim` for every unit while this locker tests true.
	/// </summary>
	[DoNotSerialize]
	public static IgLocker pauseAimUpdate = new IgLocker();
    
	[Serialize]
	public bool includeToPlayerTeam = true;

	/// <summary>
	/// Backing store for health, action points, armor and their modifiers. The wrapping properties
	/// increment `mTag` only when the stored value actually differs.
	/// </summary>
	[Serialize]
	[HideInInspector]
	private IgUnitState state;
	/// <summary>
	/// Animation of the displayed action points toward a new value. While it is null,
	/// `visualActionPoints` shows `ap` directly. `Update` advances it and clears it when it
	/// finishes.
	/// </summary>
	[DoNotSerialize]
	private SmoothValueChange visualActionPointsChange;
	/// <summary>
	/// Displayed health, which may lag behind `health`. It is written directly at start, after
	/// loading and on resurrection, so those paths skip the clamp in `visualHealth`.
	/// </summary>
	[DoNotSerialize]
	[HideInInspector]
	private int visualHealthValue;
	/// <summary>
	/// A nonzero value replaces the whole `maxHealth` computation, including `healthChange`.
	/// </summary>
	[Serialize]
	public int overrideHealth;
	/// <summary>
	/// A nonzero value replaces the move speed from the stat record.
	/// </summary>
	[Serialize]
	public int overrideMoveSpeed;

	/// <summary>
	/// Modification tag created in `Awake`. It is incremented on state changes and exposed through
	/// `ModTag`.
	/// </summary>
	[Serialize]
	private IgModTag mTag;

	[DoNotSerialize]
	[HideInInspector]
	public IgUnitResources resources;
	[DoNotSerialize]
	[HideInInspector]
	public IgUnitAnimator animator;
	[DoNotSerialize]
	[HideInInspector]
	public IgTaskQueue taskQueue = new IgTaskQueue();

	/// <summary>
	/// Animator values read from the save through the `animatorState` and `animatorSide` setters.
	/// `OnGameDeserialized` pushes them into the animator with `ForceState`.
	/// </summary>
	[DoNotSerialize]
	[HideInInspector]
	private IgUnitAnimator.State _animatorState;
	[DoNotSerialize]
	[HideInInspector]
	private IgUnitAnimator.AimSide _animatorSide;
    
	/// <summary>
	/// Last cell reported in a UnitInCell event. `Update` fires a new event whenever `coord`
	/// differs from it.
	/// </summary>
	[Serialize]
	private IgCoord prevCoord = IgCoord.invalid;

	[DoNotSerialize]
	[HideInInspector]
	public GameObject body;
	/// <summary>
	/// Custom target zones per skill id, matched without regard to case. `InitComponents` merges in
	/// the zones found on the body model.
	/// </summary>
	[Serialize]
	public SkillZone[] skillZones;
	[DoNotSerialize]
	public IgZone unitZone;

	/// <summary>
	/// Set by `InterruptFollowPath` and cleared when `FollowPath` queues a new path.
	/// </summary>
	[DoNotSerialize]
	[HideInInspector]
	public bool followPathCanceled;
	[DoNotSerialize]
	[HideInInspector]
	public bool isOutlined;
	/// <summary>
	/// Cleared on death, on removal from the game, and by `RemoveChekedDropObjects` for units of
	/// the other side.
	/// </summary>
	[Serialize]
	[HideInInspector]
	public IgCombat.DropObject checkedDropObject;
	[Serialize]
	public bool showFlyouts = true;

	private const string resourceFXShieldSingle = "Prefabs/FX/OBJ_BigShield_single";
	private const string resourceFXShieldMultiple = "Prefabs/FX/OBJ_BigShield_multiple";
	private const string resourceFXBloodPlane = "Prefabs/FX/FX_Blood_Plane";
	private const string resourceFXDummyHit = "Prefabs/FX/Hit/FX_ENM_Dummy_Hit";
	private const string resourceFXConsoleHit = "Prefabs/FX/Hit/FX_Console_Hit";
	private const string resourceFXFlameTurretHit = "Prefabs/FX/Hit/FX_KOR_FlameTurret_Hit";

	/// <summary>
	/// `Hit` indexes this array by `DamageType`: Bullet 0, Buckshot 1, Slash 2 and Explosion 3. Its
	/// four entries line up with the four damage types.
	/// </summary>
	private static readonly string[] hitPrefabs = new string[] { "Prefabs/FX/Hit/CHA_Blood_Splash_02_FX", "Prefabs/FX/Hit/CHA_Blood_Splash_01_FX",
		"Prefabs/FX/Hit/CHA_Blood_Splash_01_FX", "Prefabs/FX/Hit/CHA_Blood_Splash_01_FX" };
	/// <summary>
	/// `Hit` picks one entry at random for the drops effect under the hit point.
	/// </summary>
	private static readonly string[] dropPrefabs = new string[] { "Prefabs/FX/Hit/FX_Blood_Drops_1", "Prefabs/FX/Hit/FX_Blood_Drops_2", 
		"Prefabs/FX/Hit/FX_Blood_Drops_3", "Prefabs/FX/Hit/FX_Blood_Drops_4" };

	/// <summary>
	/// One record per relevant skill effect, holding the armor that effect added. A single record
	/// with a null `skillEffect` collects the armor granted through `AddAdditionalArmor`.
	/// </summary>
	[Serialize]
	private SkillEffectChanges[] skillEffectChanges;

	/// <summary>
	/// Built by `UpdateParams`, which `OnStart` calls. Most stat getters dereference it, so they
	/// can only be read after `OnStart` or after loading.
	/// </summary>
	[Serialize]
	[HideInInspector]
	public IgUnitParams parms;

	/// <summary>
	/// Stat id, equipped ammunition ids and item ids. `Init` and `SetDesc` replace it as a whole.
	/// </summary>
	[SerializeField]
	[Serialize]
	private IgUnitDesc desc = new IgUnitDesc();
	[Serialize]
	public Side side;
	[Serialize]
	public string uuid;
	public string statId
	{
		get
		{
			return desc.statId;
		}
	}

	/// <summary>
	/// False when there is no animator yet, when any task is queued, or while the death animation
	/// plays. With `BrideRia.traceIsIdle` set, the reason is logged. `IsIdling` is looser, since it
	/// counts only certain task types.
	/// </summary>
	[DoNotSerialize]
	public bool isIdle
	{
		get
		{
			if (animator == null)
				return false;

			if (!taskQueue.IsEmpty)
			{
				if (BrideRia.traceIsIdle)
					Debug.LogWarning("IgUnit.isIdle : " + this + " : current task " + taskQueue.CurrentTask);
				return false;
			}
			if (animator.IsPlayingDead())
			{
				if (BrideRia.traceIsIdle)
					Debug.LogWarning("IgUnit.isIdle : " + this + " : playing death animation");
				return false;
			}
			return true;
		}

	}

	/// <summary>
	/// Clears the checked drop object on every unit that is not on `side`. Units on `side` keep
	/// theirs.
	/// </summary>
	public static void RemoveChekedDropObjects(Side side)
	{
		if (units == null || units.Length == 0)
			return;
		foreach (var unit in units)
			if (unit.side != side)
				unit.checkedDropObject = null;
	}

	/// <summary>
	/// Side before any conversion. For example, a Team2 unit with `sideChanged` set reports Team1.
	/// </summary>
	[DoNotSerialize]
	[HideInInspector]
	public Side originalSide
	{
		get
		{
			return sideChanged ? OppositeSide(side) : side;
		}
	}

	/// <summary>
	/// The setter is private, so outside code changes health through `SetupHealth`, `SetHealth`,
	/// `Kill`, `ClampHealth` or `Resurrect`.
	/// </summary>
	[DoNotSerialize]
	[HideInInspector]
	public int health
	{
		get
		{
			return state.health;
		}
		private set
		{
			if (state.health != value)
				mTag++;
			state.health = value;
		}
	}

	/// <summary>
	/// Clamped to 0..`maxHealth`. With `maxHealth` 30, setting 45 stores 30 and setting -5 stores
	/// 0.
	/// </summary>
	[DoNotSerialize]
	[HideInInspector]
	public int visualHealth
	{
		get
		{
			return visualHealthValue;
		}
		set
		{
			visualHealthValue = Mathf.Clamp(value, 0, maxHealth);
		}
	}

	/// <summary>
	/// For example, a visual health of 15 out of a `maxHealth` of 30 gives 0.5.
	/// </summary>
	[HideInInspector]
	[DoNotSerialize]
	public float visualHealthRatio
	{
		get
		{
			return visualHealth / (float)maxHealth;
		}
	}

	[DoNotSerialize]
	[HideInInspector]
	public int ap
	{
		get
		{
			return state.ap;
		}
	}

	/// <summary>
	/// Sets AP at once and drops any running animation, so `visualActionPoints` jumps straight to
	/// the new value.
	/// </summary>
	public void SetupActionPoints(int v)
	{
		visualActionPointsChange = null;
		if (state.ap != v)
			mTag++;
		state.ap = v;
	}

	/// <summary>
	/// Animates the displayed AP over one second with no delay.
	/// </summary>
	public void ChangeActionPoints(int v)
	{
		ChangeActionPoints(v, 1f, 0f, null);
	}

	/// <summary>
	/// The animation starts from the currently displayed value rather than the stored `ap`, so a
	/// change made mid-animation continues from what is on screen. `onDelay` runs once, from
	/// `Update`, when the delay has elapsed.
	/// </summary>
	public void ChangeActionPoints(int v, float period, float delay, Action onDelay)
	{
		visualActionPointsChange = new SmoothValueChange(this.visualActionPoints, v, period, delay, onDelay);
		if (state.ap != v)
			mTag++;
		state.ap = v;
	}

	/// <summary>
	/// Clamped to 0..`maxAp` while an animation runs.
	/// </summary>
	[DoNotSerialize]
	[HideInInspector]
	public int visualActionPoints
	{
		get
		{
			return visualActionPointsChange != null ? Mathf.Clamp(visualActionPointsChange.GetValue(), 0, maxAp) : ap;
		}
	}

	/// <summary>
	/// A unit targeted by a gunlayer effect counts as having no armor, although its stored armor is
	/// kept.
	/// </summary>
	[DoNotSerialize]
	[HideInInspector]
	public int actualArmor
	{
		get
		{
			return IsGunlayerTarget() ? 0 : stateArmor;
		}
	}

	/// <summary>
	/// Stored armor, bonuses included. `baseArmor` subtracts the bonuses recorded in
	/// `skillEffectChanges`.
	/// </summary>
	public int stateArmor
	{
		get
		{
			return state.armor;
		}
		set
		{
			if (state.armor != value)
				mTag++;
			state.armor = value;
		}
	}

	/// <summary>
	/// While true, `AddSkillEffectChanges` and `AddAdditionalArmor` grant no armor.
	/// </summary>
	public bool isArmorFixed
	{
		get
		{
			return IsGunlayerTarget();
		}
	}

	/// <summary>
	/// Bonus added to the stat maximum in `maxHealth`. `apChange` and `moveCostChange` below play
	/// the same role for `maxAp` and `moveCost`.
	/// </summary>
	[HideInInspector]
	[DoNotSerialize]
	public int healthChange
	{
		get
		{
			return state.healthChange;
		}
		set
		{
			if (state.healthChange != value)
				mTag++;
			state.healthChange = value;
		}
	}

	[DoNotSerialize]
	[HideInInspector]
	public int apChange
	{
		get
		{
			return state.apChange;
		}
		set
		{
			if (state.apChange != value)
				mTag++;
			state.apChange = value;
		}
	}

	/// <summary>
	/// Added to `maxAp` only for the starting AP set in `OnDefaultStart`.
	/// </summary>
	[DoNotSerialize]
	[HideInInspector]
	public int apChangeCurrent
	{
		get
		{
			return state.apChangeCurrent;
		}
		set
		{
			if (state.apChangeCurrent != value)
				mTag++;
			state.apChangeCurrent = value;
		}
	}

	[HideInInspector]
	[DoNotSerialize]
	public int moveCostChange
	{
		get
		{
			return state.moveCostChange;
		}
		set
		{
			if (state.moveCostChange != value)
				mTag++;
			state.moveCostChange = value;
		}
	}

	/// <summary>
	/// When set, `originalSide` reports the opposite of `side`.
	/// </summary>
	[HideInInspector]
	[DoNotSerialize]
	public bool sideChanged
	{
		get
		{
			return state.sideChanged;
		}
		set
		{
			if (state.sideChanged != value)
				mTag++;
			state.sideChanged = value;
		}
	}

	[HideInInspector]
	[DoNotSerialize]
	public int rangeChanged
	{
		get
		{
			return state.rangeChanged;
		}
		set
		{
			if (state.rangeChanged != value)
				mTag++;
			state.rangeChanged = value;
		}
	}
	
	/// <summary>
	/// Integer division. With 23 AP and a move cost of 5, the result is 4 steps.
	/// </summary>
	[DoNotSerialize]
	[HideInInspector]
	public int availableSteps
	{
		get
		{
			return ap / moveCost;
		}
	}
   
	/// <summary>
	/// Reserves the primary skill cost before counting steps. With 23 AP, cost 10 and move cost 5,
	/// (23 - 10) / 5 gives 2. A cost above `ap` gives 0.
	/// </summary>
	[DoNotSerialize]
	[HideInInspector]
	public int availableStepsForAttack
	{
		get
		{
			return Mathf.Max(0, ap - parms.primary.actualUseCost) / moveCost;
		}
	}

	/// <summary>
	/// Same calculation, but from `maxAp`.
	/// </summary>
	[HideInInspector]
	[DoNotSerialize]
	public int maxAvailableStepsForAttack
	{
		get
		{
			return Mathf.Max(0, maxAp - parms.primary.actualUseCost) / moveCost;
		}
	}

	/// <summary>
	/// The getter reads the live animator so a save captures its current state. The setter only
	/// stores the value for `OnGameDeserialized`.
	/// </summary>
	[Serialize]
	public IgUnitAnimator.State animatorState
	{
		get
		{
			return animator.state;
		}
		set
		{
			_animatorState = value;
		}
	}

	[Serialize]
	public IgUnitAnimator.AimSide animatorSide
	{
		get
		{
			return animator.aimSide;
		}
		set
		{
			_animatorSide = value;
		}
	}

	[DoNotSerialize]
	public Vector3 position
	{
		get
		{
			return transform.position;
		}
	}
    
	/// <summary>
	/// Lets the save system store and restore the transform position.
	/// </summary>
	[Serialize]
	private Vector3 serializePosition { get { return transform.position; } set { transform.position = value; } }
	/// <summary>
	/// Reads and writes only the yaw. The x and z rotation are kept.
	/// </summary>
	[Serialize]
	public float angle
	{
		get
		{
			return transform.eulerAngles.y;
		}
		set
		{
			var r = transform.eulerAngles;
			r.y = value;
			transform.eulerAngles = r;
		}
	}

	/// <summary>
	/// Grid cell of the unit. It is set by `SetupPosition`, `SetupPositionCoord` and `OnNodeEnter`,
	/// or each frame from `CheckPosition` when that delegate is set.
	/// </summary>
	[Serialize]
	public IgCoord coord { get; private set; }

	/// <summary>
	/// Point passed to the last `Aim` call, and null after `StopAiming`. `UpdateAim` compares
	/// against it so it does not re-aim at an unmoved target.
	/// </summary>
	[HideInInspector]
	[DoNotSerialize]
	public Vector3? aimTarget { get; private set; }

	/// <summary>
	/// Copied from the inspector flag `unitInGame` in `Awake`. It decides which registry holds the
	/// unit and whether combat UI is created.
	/// </summary>
	[Serialize]
	public bool UnitInGame { get; private set; }

	/// <summary>
	/// Runs before `Init`. It creates the modification tag and registers the unit, so every unit is
	/// in exactly one of `units` or `nongameUnits` from the start.
	/// </summary>
	private void Awake()
	{
		UnitInGame = unitInGame;
		mTag = new IgModTag(this);
		if (UnitInGame)
			IgUtils.ArrayAppend(ref units, this);
		else
			IgUtils.ArrayAppend(ref nongameUnits, this);
		if (LevelSerializer.IsDeserializing)
			IgUtils.ArrayAppend(ref deserializedUnits, this);
	}

	/// <summary>
	/// Only units originally on Team1 that have a profile entry get their upgrades. Everyone else
	/// gets `IgUnitUpgrades.zero`.
	/// </summary>
	public IgUnitUpgrades GetUpgrades()
	{
		if (originalSide == Side.Team1)
		{
			var unitInfo = IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(statId);
			if (unitInfo != null)
				return unitInfo.upgrades;
		}
		return IgUnitUpgrades.zero;
	}

	#region HIDE UNIT

	/// <summary>
	/// Linear search through `hidedUnits`.
	/// </summary>
	public bool IsHidden()
	{
		if (hidedUnits == null || hidedUnits.Length == 0)
			return false;
		return Array.FindIndex(hidedUnits, (IgUnit obj) => obj == this) != -1;
	}

	public static IgUnit[] aliveUnits
	{
		get
		{
			return Array.FindAll(units, u => u.alive);
		}
	}
	/// <summary>
	/// Falls back to 1 while `parms` has not been built. `audibilityRange` returns the same value.
	/// </summary>
	[DoNotSerialize]
	public float visibilityRange
	{
		get
		{
			return parms != null ? parms.visibilityRange : 1f;
		}
	}

	[DoNotSerialize]
	public float audibilityRange
	{
		get {
			return visibilityRange;
		}
	}

	/// <summary>
	/// True only when combat exists, turbo is on, the unit is not the main boss, and its body
	/// renderer is not visible to any camera. Units on screen therefore keep normal speed.
	/// </summary>
	public bool turboMode
	{
		get
		{
			if (!IgSingletonMonoBehaviour<IgCombat>.isInstantiated)
				return false;
			if (!IgSingletonMonoBehaviour<IgCombat>.i.turboMode)
				return false;
			if (isMaxiBoss)
				return false;
			if (resources.bodyRenderer != null && resources.bodyRenderer.isVisible)
				return false;
			return true;
		}
	}
    #endregion

	#region PERCEPTION STATE

	[DoNotSerialize]
	private LORROTEC.FendeTia.Ai.Units.PerceptionState perceptionStateValue;

	/// <summary>
	/// A real change sets the static `oneOfUnitsChange` flag, which `CheckOneOfUnitsChange` reads
	/// and resets. Unlike the state properties, it does not increment `mTag`.
	/// </summary>
	[Serialize]
	public LORROTEC.FendeTia.Ai.Units.PerceptionState perceptionState
	{
		get { return perceptionStateValue; }
		set { if (perceptionStateValue == value) return; perceptionStateValue = value; oneOfUnitsChange = true; }
	}
    #endregion

	/// <summary>
	/// -1 means no countdown is running. `OnDie` loads a value from the mission variables, and a
	/// dead unit whose countdown is not positive is `completelyDead`.
	/// </summary>
	[Serialize]
	private int _deathCountdown = -1;
	[DoNotSerialize]
	public int deathCountdown
	{
		get
		{
			return _deathCountdown;
		}
		set
		{
			if (_deathCountdown != value)
				mTag++;
			_deathCountdown = value;
		}
	}

	public Side enemySide
	{
		get
		{
			return (side == Side.Team1) ? Side.Team2 : Side.Team1;
		}
	}

	public float moveSpeed
	{
		get
		{
			return (overrideMoveSpeed != 0) ? overrideMoveSpeed : parms.raw.move_speed;
		}
	}

	/// <summary>
	/// With a stat maximum of 20 and `healthChange` 5 this gives 25. With `overrideHealth` 40 it
	/// gives 40 whatever the modifiers are.
	/// </summary>
	public int maxHealth
	{
		get
		{
			return (overrideHealth != 0) ? overrideHealth : parms.maxHealth + healthChange;
		}
	}

	public int maxAp
	{
		get
		{
			return parms.maxAp + apChange;
		}
	}

	public int maxArmor
	{
		get
		{
			return parms.maxArmor;
		}
	}

	/// <summary>
	/// Never below 5. A stat cost of 10 with `moveCostChange` -8 gives 5, which also keeps the
	/// divisions in the step properties away from zero.
	/// </summary>
	public int moveCost
	{
		get
		{
			return Mathf.Max(5, parms.maxMoveCost + moveCostChange);
		}
	}

	public float apMod
	{
		get
		{
			return parms.raw.ap_mod;
		}
	}

	public int baseArmor
	{
		get
		{
			return stateArmor - GetAdditinalArmor();
		}
	}

	public bool alive
	{
		get
		{
			return health > 0;
		}
	}

	public bool dead
	{
		get
		{
			return !alive;
		}
	}
    /// <summary>
    /// A dead unit with a countdown of 2 is not completely dead and may still be resurrected. At 0
    /// or -1 it is.
    /// </summary>
    public bool completelyDead
    {
        get
        {
            return !alive && !(deathCountdown > 0);
        }
    }
			
	public bool visualAlive
	{
		get
		{
			return visualHealth > 0;
		}
	}

	/// <summary>
	/// Detected from the stat id text. `isMiniBoss` means a boss id whose class is not Boss, and
	/// `isMaxiBoss` means the Boss class itself.
	/// </summary>
	public bool isBoss
	{
		get
		{
			return statId.Contains("_BOSS_");
		}
	}

	public bool isMiniBoss
	{
		get
		{
			return isBoss && parms.clas != Class.Boss;
		}
	}

	public bool isMaxiBoss
	{
		get
		{
			return parms.clas == Class.Boss;
		}
	}

	public bool isBuried
	{
		get
		{
			return deadBodyFaded;
		}
	}

	/// <summary>
	/// True for a dead body that has not faded yet and whose stat record allows burial.
	/// </summary>
	public bool isBuryNeed
	{
		get
		{
			return !deadBodyFaded && !parms.raw.no_bury;
		}
	}

    /// <summary>
    /// `resurrectPriority` 1 marks the body that `Resurrect` accepts first in its cell. Higher
    /// values wait behind it (see `ChangeResurrectPriority`).
    /// </summary>
    public bool canResurrect
    {
        get
        {
            return dead && !completelyDead && resurrectPriority != 0;
        }
    }

    public bool canResurrectNow
    {
        get
        {
            return dead && !completelyDead && resurrectPriority == 1;
        }
    }

	public bool needBloodSpot
	{
		get
		{
			return !parms.raw.no_blood_spot && !canResurrect;
		}
	}

    public IgModTag ModTag()
    {
        return mTag;
    }

    public void Modified()
    {
        mTag++;
    }

	/// <summary>
	/// These finders scan only `units`. Dead units are included unless the filter tests `alive`.
	/// </summary>
	public static IgUnit[] FindUnits(Side side)
	{
		return Array.FindAll<IgUnit>(units, u => u.side == side);
	}

	public static IgUnit[] FindAliveUnits()
	{
		return Array.FindAll<IgUnit>(units, u => u.alive);
	}

	public static IgUnit[] FindAliveUnits(Side side)
	{
		return Array.FindAll<IgUnit>(units, u => u.side == side && u.alive);
	}

	public static IgUnit[] FindDeadUnits(Side side)
	{
		return Array.FindAll<IgUnit>(units, u => u.side == side && u.dead);
	}

	public static IgUnit[] FindPlayableUnits(Side side)
	{
		return Array.FindAll<IgUnit>(units, u => u.side == side && u.alive && u.UnitInGame && !u.IsHidden());
	}

	public static IgUnit[] FindPlayableUnits()
	{
		return Array.FindAll<IgUnit>(units, u => u.alive && u.UnitInGame && !u.IsHidden());
	}

	/// <summary>
	/// Returns the first unit whose object name matches, ignoring case, or null. `FindById` works
	/// the same way on `statId`.
	/// </summary>
	public static IgUnit FindByName(string name)
	{
		return Array.Find(units, u => string.Compare(u.gameObject.name, name, StringComparison.OrdinalIgnoreCase) == 0);
	}

	public static IgUnit FindById(string statId)
	{
		return Array.Find(units, u => string.Compare(u.statId, statId, StringComparison.OrdinalIgnoreCase) == 0);
	}

	public static IgUnit FindByCoord(IgCoord coord)
	{
		return Array.Find(units, u => u.coord == coord);
	}

	public bool IsAlly(IgUnit unit)
	{
		return side == unit.side;
	}

	public bool IsEnemy(IgUnit unit)
	{
		return !IsAlly(unit);
	}

	public static Side OppositeSide(Side side)
	{
		return side == Side.Team1 ? Side.Team2 : Side.Team1;
	}

	/// <summary>
	/// Rebuilds `parms` only when it is missing or the database stat record has changed.
	/// Ammunition, difficulty and upgrades are reapplied on every call. Without mission parameters,
	/// EASY difficulty is used.
	/// </summary>
	public void UpdateParams()
	{
		var statParams = IgSingletonClassic<IgDatabase>.instance.GetAnyStat(statId);
		var upgrades = GetUpgrades();
		if (parms == null || parms.raw != statParams)
		{
			parms = IgUnitParams.Create(statId, this);
			parms.UpdateItems(this);
		}
		parms.UpdateAmmunition(this, desc.ammunitions);

		var diff = IgSingletonMonoBehaviour<BrideRia>.isInstantiated && IgSingletonMonoBehaviour<BrideRia>.i.missionParams != null ? IgSingletonMonoBehaviour<BrideRia>.i.missionParams.difficulty : IgMissionDifficulty.EASY;
		SetDifficulty(diff);

		IgUnitParams.UpdateParams(parms, upgrades);
	}

	/// <summary>
	/// Uses each ammunition skill on this unit as its only target. Nothing happens when there is no
	/// ammunition or no combat instance.
	/// </summary>
	public void ApplyAmmunition()
	{
		if (parms.ammunition != null)
			if (IgSingletonMonoBehaviour<IgCombat>.isInstantiated)
				foreach (var skill in parms.ammunition)
					IgSingletonMonoBehaviour<IgCombat>.i.UseSkillAffect(skill, new IgUnit[] { this }, false, null);
	}
	
	public void RemoveAmmunition()
	{
		if (parms.ammunition != null)
			if (IgSingletonMonoBehaviour<IgCombat>.isInstantiated)
				foreach (var skill in parms.ammunition)
					IgSingletonMonoBehaviour<IgCombat>.i.RemoveSkillEffectFromUnit(this, skill);
	}

	/// <summary>
	/// At CASUAL or lower, enemy units other than the main boss get the `p_casual` skill.
	/// `CheckSkillEffect` stops it from stacking on repeated calls, and flyouts are muted while it
	/// is applied. This path uses the IgCombat instance directly.
	/// </summary>
	public void SetDifficulty(IgMissionDifficulty difficulty)
	{
		if (parms != null) {
			parms.OnSetDifficulty(difficulty);
		}

		if (difficulty <= IgMissionDifficulty.CASUAL && side == Side.Team2 && !isMaxiBoss)
		{
			var p = IgSkill.CreateSkill(IgSingletonClassic<IgDatabase>.i.FindSkill("p_casual"), IgSkill.Type.Other, null, this);
			if (p != null && !IgSingletonMonoBehaviour<IgCombat>.i.CheckSkillEffect(this, p.raw))
			{
				showFlyouts = false;
				IgUnitParams.UpdateSkill(p);
				IgSingletonMonoBehaviour<IgCombat>.i.UseSkill(p, this, false);
				showFlyouts = true;
			}
		}
	}

	/// <summary>
	/// Allowed only while `parms` is null, that is before `OnStart`; a later call throws. The
	/// position is snapped to the nearest movement graph node when one exists.
	/// </summary>
	public void Init(IgUnitDesc desc, Side side, Vector3 pos, float angle, string uuid)
	{
		if (parms != null)
			throw new Exception("Unexpected call of IgUnit.Init()");
		this.desc = desc;
		this.SetupPositionAligned(pos);
		this.angle = angle;
		this.side = side;
		this.uuid = uuid;
	}

	public void SetStatId(string statId)
	{
		desc.statId = statId;
	}

	/// <summary>
	/// Stores the id in the slot numbered by the ammunition type and marks the item as seen in the
	/// shop.
	/// </summary>
	public void SetDescAmmunition(string id, IgDatabase.Ammunition.AmmunitionType at)
	{
		IgUtils.ArraySetAt(ref desc.ammunitions, id, (int)at);
		IgSingletonClassic<IgPlayerProfile>.instance.SeeEquipShopItem(id, true);
        IgSingletonClassic<IgPlayerProfile>.instance.SeeViewShopItem(id, true);
	}

	/// <summary>
	/// Returns null when the slot lies beyond the stored array.
	/// </summary>
	public string GetDescAmmunition(IgDatabase.Ammunition.AmmunitionType at)
	{
		if (desc.ammunitions == null || desc.ammunitions.Length <= (int)at)
			return null;
		return desc.ammunitions[(int)at];
	}

	public void SetDefaultAmmunition()
	{
		desc.ammunitions = IgUtils.ArrayClone(IgSingletonClassic<IgDatabase>.instance.GetDefaultAmmunition(desc.statId));
	}

	public void SetProfileAmmunition()
	{
		var unitInfo = IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(statId);

		if (unitInfo == null)
		{
			SetDefaultAmmunition();
		}
		else
		{
			desc.ammunitions = IgUtils.ArrayClone(unitInfo.desc.ammunitions);
		}
	}

	/// <summary>
	/// Copies the equipment into the profile, but every slot holding ammunition that was not bought
	/// falls back to the default in the same slot, or to null if there is none. For example, `[a,
	/// x]` with `x` unbought and defaults `[a, d]` saves `[a, d]`.
	/// </summary>
	public void SaveAmmunitionToProfile()
	{
		var unitInfo = IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(statId);
		if (unitInfo == null)
			return;
        var list = IgUtils.ArrayClone(desc.ammunitions);
        if (list != null)
        {
            var defaults = IgSingletonClassic<IgDatabase>.instance.GetDefaultAmmunition(desc.statId);
            for (var i = 0; i < list.Length; ++i)
            {
                if (!IgSingletonClassic<IgPlayerProfile>.i.AmmunitionWasBuyed(list[i]))
                    list[i] = defaults != null && i < defaults.Length ? defaults[i] : null;
            }
        }
		unitInfo.desc.ammunitions = list;
		unitInfo.desc.ResizeItems();
		IgSingletonClassic<IgPlayerProfile>.instance.Modified();
	}

	/// <summary>
	/// True when any equipped ammunition known to the database has not been bought. Ids the
	/// database does not know are skipped, and a unit without a profile entry returns false.
	/// </summary>
	public bool CheckAmmunition()
	{
		var unitInfo = IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(statId);
		if (unitInfo == null)
			return false;

		for (int i = 0; i < desc.ammunitions.Length; ++i)
		{
			if (IgSingletonClassic<IgDatabase>.instance.FindAmmunitionById(desc.ammunitions[i]) == null)
				continue;
			if (!IgSingletonClassic<IgPlayerProfile>.instance.AmmunitionWasBuyed(desc.ammunitions[i]))
				return true;
		}
		return false;
	}

	public int CalculateItemSlotsCount()
	{
		return desc == null
            ? 0
            : desc.ItemsCount;
	}

	/// <summary>
	/// Resizes the item array to the slot count first, then returns a clone so callers cannot edit
	/// `desc` directly.
	/// </summary>
	public string[] GetUnitItems()
	{
		desc.ResizeItems();
		return desc.items.Clone() as string[];
	}

	public bool IsAmmunitionEquipped(string id)
	{
		if (desc == null || desc.ammunitions == null || desc.ammunitions.Length == 0)
			return false;
		return desc.ammunitions.Contains(id);
	}

	public bool CompareDesc(IgUnitDesc _desc)
	{
		return desc.Equals(_desc);
	}
	
	public void SetDesc(IgUnitDesc _desc)
	{
		desc = _desc;
	}

	/// <summary>
	/// Order matters here. Default ammunition must exist before `UpdateParams` reads it, `parms`
	/// must exist before `OnDefaultStart` reads the maxima, and the body and UI are built before
	/// ammunition skills are applied.
	/// </summary>
	public void OnStart()
	{
		if (IgUtils.IsArrayNone(desc.ammunitions))
			SetDefaultAmmunition();
		desc.ResizeItems();
        UpdateParams();
        SetupPosition(position);
        OnDefaultStart();
        InitializeUnit();
        ApplyAmmunition();
	}

    /// <summary>
    /// Full health and armor. Starting AP is `maxAp + apChangeCurrent`, set without animation.
    /// </summary>
    public void OnDefaultStart()
    {
        health = maxHealth;
        visualHealthValue = health;
        SetupActionPoints(maxAp + apChangeCurrent);
        stateArmor = maxArmor;
    }

	/// <summary>
	/// Rebuilds the body, and creates health and effect UI only for in-game units.
	/// </summary>
	private void InitializeUnit()
	{
		InitComponents();
		
		if (UnitInGame)
		{
			IgSingletonMonoBehaviour<IgCombatUI>.instance.CreateUnitUI(this);
			IgSingletonMonoBehaviour<IgCombatUI>.instance.CreateUnitEffectSignsUI(this);
		}
	}

	/// <summary>
	/// After loading, puts the unit into the right registry, relinks `parms.raw` to the database
	/// record, rebuilds the body and UI, restores the animator, and replays saved skill FX. It also
	/// restores body fading, shadow, collider and blood spot for dead units.
	/// </summary>
	public void OnGameDeserialized()
	{
        // `Awake` registered the unit from the inspector flag before the saved `UnitInGame` was
        // applied. A unit saved as out of game is moved to `nongameUnits`; otherwise any stale
        // entry in `nongameUnits` is dropped.
        if (!UnitInGame && this.unitInGame)
        {
            IgUtils.ArrayRemove(ref units, this);
            IgUtils.ArrayAppendUnique(ref nongameUnits, this);
            UnitInGame = false;
        }
        else
            IgUtils.ArrayRemove(ref nongameUnits, this);
        
        visualHealthValue = health;

		parms.raw = IgSingletonClassic<IgDatabase>.instance.GetAnyStat(statId);

		InitializeUnit();

		animator.ForceState(_animatorState, _animatorSide, false);

		if (skillFX != null)
			foreach (var fx in skillFX)
				resources.OnSkillEffectAdd(fx.skill, fx.name);

        
        // A body that needs burial but cannot be resurrected is marked faded when a resurrectable
        // unit lies in the same cell.
        if (dead && !isBuried && isBuryNeed && !canResurrect && IgSingletonMonoBehaviour<BrideRia>.i.FindResurrectUnitInCell(coord) != null)
            deadBodyFaded = true;

		// A faded body is hidden, and its burial counts as finished, so `Update` does not queue
		// another bury task.
		if (deadBodyFaded)
		{
			IgUtils.SetRenderableRecursively(resources.bodyResources, false);
			isBuryFinished = true;
		}

		if (dead)
		{
			resources.EnableShadowImmediately(false);
			resources.EnableCollider(false);
		}

		// The blood spot is recreated without animation from the saved state.
		if (bloodSpotState.HasValue || bloodSpotCreated)
			CreateBloodSpot(true);
	}

	public static void UpdateUnitsOnDeserialized()
	{
		foreach (var u in deserializedUnits)
		{
			u.OnGameDeserialized();
		}
		deserializedUnits = new IgUnit[0];
	}

	/// <summary>
	/// Only non-game units start themselves here, and not during loading. Units with `UnitInGame`
	/// set do not call `OnStart` from this method.
	/// </summary>
	void Start()
	{
		if (!UnitInGame && !LevelSerializer.IsDeserializing)
			this.OnStart();
	}

    public bool unitInGame = true;

	[Serialize]
	public LevelUpEffects LevelUpEffectType = LevelUpEffects.FX_Unit_Level_Up;

	#region LevelUp

	[System.Serializable]
	public enum LevelUpEffects
	{
		FX_Unit_Level_Up,
	}

	/// <summary>
	/// The prefab path is built from the enum member name.
	/// </summary>
	public void LevelUpEffect()
	{
		IgUtils.PlayParticleEffect(this, "Prefabs/FX/LevelUpEffects/" + LevelUpEffectType.ToString(), "LevelUpEffect", transform.position + Vector3.up, Vector3.up);
	}

	#endregion

	/// <summary>
	/// Replaces the body. Old resources are destroyed first, and the animator event is moved from
	/// the old animator to the new one so the handler is not attached twice. The model's skill
	/// zones are merged in and only the `IgUnit` component is marked for storing. The previous body
	/// layer is reapplied to the whole hierarchy and the light probe is rebuilt.
	/// </summary>
	public void InitComponents()
	{
		int oldLayer = -1;
		if (this.body != null)
			oldLayer = this.body.layer;

		IgUnitResources.Destroy(resources, gameObject);
		resources = null;

		body = IgUnitResources.Create(this, gameObject);
		if(body)
		{
			resources = body.GetComponent<IgUnitResources>();
            if (animator != null)
                animator.OnChangeState -= OnChangeAnimatorState;
			animator = body.GetComponent<IgUnitAnimator>();
            animator.OnChangeState += OnChangeAnimatorState;

			var zones = body.GetComponent<IgZonesInModel>();
			if (zones != null)
				IgUtils.ArrayAppendUnique(ref skillZones, zones.skillZones);
		}

		var sti = GetComponent<StoreInformation>();
		if (sti != null)
		{
			sti.StoreAllComponents=false;
			sti.AddComponent(typeof(IgUnit));
		}

		if (oldLayer != -1)
			IgUtils.ForeachRecursively(gameObject, (o) =>
			{
				o.layer = oldLayer;
			});

		CreateLightProbe();
	}

	/// <summary>
	/// Runs the full removal, then also drops the unit from `nongameUnits`, which `RemoveFromGame`
	/// had just added it to.
	/// </summary>
	void OnDestroy()
	{
		RemoveFromGame();
		IgUtils.ArrayRemove(ref nongameUnits, this);
	}

	/// <summary>
	/// Detaches the unit from AI, UI, skill effects and its coroutines, and clears queued tasks.
	/// The object itself stays, listed in `nongameUnits` with `UnitInGame` false.
	/// </summary>
	public void RemoveFromGame()
	{
		checkedDropObject = null;

		if (IgSingletonMonoBehaviour<IgAi>.isInstantiated)
			IgSingletonMonoBehaviour<IgAi>.instance.RemoveUnit(this);
		taskQueue.Clear();

		if (IgSingletonMonoBehaviour<IgCombatUI>.isInstantiated) {
			IgSingletonMonoBehaviour<IgCombatUI>.instance.DestroyUnitUI(this);
			IgSingletonMonoBehaviour<IgCombatUI>.instance.DestroyUnitEffectSignsUI(this);
		}

		if (IgSingletonMonoBehaviour<IgCombat>.isInstantiated)
			IgSingletonMonoBehaviour<IgCombat>.instance.RemoveSkillEffectsFromUnit(this);

		StopAllCoroutines();
		IgUtils.ArrayRemove(ref units, this);

		UnitInGame = false;
		IgUtils.ArrayAppendUnique(ref nongameUnits, this);
		IgUtils.ArrayRemove(ref hidedUnits, this);
		if (IgSingletonMonoBehaviour<IgCameraOutline>.isInstantiated)
			IgSingletonMonoBehaviour<IgCameraOutline>.i.ForseUpdate();
	}

	/// <summary>
	/// `prevCoord` is updated after firing, so the event carries both the new cell and the old one.
	/// </summary>
	void SendUnitInCellEvent()
	{
		BrideRiaEvent.Fire(new BrideRiaEvent.UnitInCell() { unit = this, newCell = coord, prevCell = prevCoord });
        prevCoord = coord;
	}

	/// <summary>
	/// Does nothing until `parms` and the grid exist, or while a save is loading. Otherwise, each
	/// frame it advances tasks and the AP display, syncs the cell, updates the gunlayer effect and
	/// aim, restores lost burials, applies light and steps the fade.
	/// </summary>
	void Update()
	{
		if (parms == null)
		{
			return;
		}

		if (!IgSingletonMonoBehaviour<IgGrid>.isInstantiated)
		{
			return;
		}

		if (LevelSerializer.IsDeserializing)
			return;
		
		// `mTag` is incremented whenever `taskQueue.Update` reports true.
		if (taskQueue.Update(Time.deltaTime))
			mTag++;

		if (visualActionPointsChange != null && !visualActionPointsChange.Update(Time.deltaTime))
			visualActionPointsChange = null;

		IgCoord currentCoord;
		// Without `CheckPosition`, the cell under the unit is only compared with `coord` and never
		// written. A gap of more than one Manhattan step is logged when `checkPositionChanged` is
		// set. With `CheckPosition`, that delegate dictates `coord`.
		if (CheckPosition == null)
		{
			currentCoord = new IgCoord(IgSingletonMonoBehaviour<IgGrid>.instance.RemapToCellId(position));
			if (currentCoord != coord && checkPositionChanged && currentCoord.ManhattanDistance(coord) > 1)
			{
				Debug.LogError(string.Format("coords too different {0} : {1} and {2}", name, coord.ToString(), currentCoord.ToString()));
			}
		}
		else
		{
			currentCoord = CheckPosition();
			coord = currentCoord;
		}
		// generate BrideRiaEvent.UnitInCell
		if (prevCoord != coord)
		{
			SendUnitInCellEvent();
		}

		UpdateGunlayerSkill();

		// Aim follows targets only in the COMBAT state, for a living unit with nothing queued.
		if (taskQueue.IsEmpty && alive && !pauseAimUpdate && IgSingletonMonoBehaviour<BrideRia>.isInstantiated && IgSingletonMonoBehaviour<BrideRia>.i.gameState == BrideRiaState.COMBAT)
			UpdateAim();

		// Requeues a burial that is flagged but unfinished and has no bury task, for example after
		// loading.
		if (dead && isBuried && !isBuryFinished && taskQueue.FindByType<IgAiTaskBury>() == null)
		{
			Debug.Log("Funeral ceremony reactivated!");
			taskQueue.AddTask(new IgAiTaskBury(this, null));
		}

		// The shadow map value darkens the body. A probe value of 0.3 sets `_LightFactor` to 0.7.
		// An invalid sample leaves the factor unchanged.
		if (lightProbe != null && body != null)
		{
			bool valid;
			var val = lightProbe.@get(position, out valid);
			if (valid)
			{
				SetMaterialFactor("_LightFactor", 1f - val);
			}
		}

		if (fadeCoroutine != null &&  !fadeCoroutine.Process())
			fadeCoroutine = null;
	}

	#region Animation state events

	/// <summary>
	/// Leaving IdleAim for Run turns off the aiming visuals.
	/// </summary>
	private void OnChangeAnimatorState(IgUnitAnimator.State prevstate)
	{
		if (animator == null || resources == null)
			return;

		if (animator.state == IgUnitAnimator.State.Run && prevstate == IgUnitAnimator.State.IdleAim)
			resources.OnAim(false);
	}
	#endregion

	#region Light probe

	[DoNotSerialize]
	private IgShadowMap.Probe lightProbe;

	/// <summary>
	/// Frees the previous probe before making a new one. Nothing happens without a BrideRia
	/// instance.
	/// </summary>
	void CreateLightProbe()
	{
		if (IgSingletonMonoBehaviour<BrideRia>.isInstantiated)
		{
			if (lightProbe != null)
				lightProbe.Free();
			lightProbe = new IgShadowMap.Probe(IgSingletonMonoBehaviour<BrideRia>.i.shadowmap);
		}
	}
    #endregion

	#region Shader factors


	/// <summary>
	/// Checks `sharedMaterials` first, so `materials`, which in Unity creates per-renderer material
	/// instances, is only touched on renderers that actually have the property.
	/// </summary>
	void SetMaterialFactor(string factorName, float factor)
	{

		IgUtils.ForeachRecursively(body, (o) =>
		{
			var rs = o.GetComponents<Renderer>();
			if (rs == null)
				return;
			foreach (var r in rs)
			{
				if (r.sharedMaterials == null)
					continue;
				bool found = false;
				foreach (var m in r.sharedMaterials)
					if (m != null && m.HasProperty(factorName))
					{
						found = true;
						break;
					}
				if (!found)
					continue;
				if (r.materials == null)
					continue;
				foreach (var m in r.materials)
					if (m != null)
						m.SetFloat(factorName, factor);
			}
		});
	}

	/// <summary>
	/// Uses the same shared-first check as `SetMaterialFactor`, swapping only materials that use
	/// `oldShader`.
	/// </summary>
	void ChangeShader(Shader oldShader, Shader newShader)
	{

		IgUtils.ForeachRecursively(body, (o) =>
		{
			var rs = o.GetComponents<Renderer>();
			if (rs == null)
				return;
			foreach (var r in rs)
			{
				if (r.sharedMaterials == null)
					continue;
				bool found = false;
				foreach (var m in r.sharedMaterials)
					if (m != null && m.shader == oldShader)
					{
						found = true;
						break;
					}
				if (!found)
					continue;
				if (r.materials == null)
					continue;
				foreach (var m in r.materials)
					if (m != null && m.shader == oldShader)
						m.shader = newShader;
			}
		});
	}
	
	/// <summary>
	/// Stepped manually in `Update` through `Process`. `currentFade` is 1 for opaque and 0 for
	/// invisible.
	/// </summary>
	[DoNotSerialize]
	private IgCoroutine fadeCoroutine;
	[DoNotSerialize]
	private float currentFade = 1f;

	/// <summary>
	/// Replaces any fade in progress. The new fade starts from whatever `currentFade` has reached.
	/// </summary>
	public void Fade(float val, float duration)
	{
		fadeCoroutine = new IgCoroutine(FadeImpl(val, duration));
	}

	/// <summary>
	/// Linear fade from the current value. Crossing below or back up to 1 swaps between the normal
	/// and transparent character shaders. `_FadeFactor` is written only while transparent, and
	/// rendering toggles when crossing 0. For example, fading 1 to 0.3 switches shaders on the
	/// first frame.
	/// </summary>
	IEnumerator FadeImpl(float val, float duration)
	{
		if (val == currentFade) yield break;
		float startFade = currentFade;

		for (float t = 0;; ) {
			float time = Time.deltaTime;
			t += time;
			bool wasTransparent = (currentFade < 1.0f);
			bool wasVisible = (currentFade > 0.0f);
			if (t >= duration) currentFade = val;
			else currentFade = Mathf.Lerp(startFade, val, t / duration);
			bool currTransparent = (currentFade < 1.0f);
			bool currVisible = (currentFade > 0.0f);
			if (currTransparent != wasTransparent)
			{
				if (currTransparent)
					ChangeShader(IgSingletonMonoBehaviour<IgUsedShaders>.i.character, IgSingletonMonoBehaviour<IgUsedShaders>.i.characterTransparent);
				else
					ChangeShader(IgSingletonMonoBehaviour<IgUsedShaders>.i.characterTransparent, IgSingletonMonoBehaviour<IgUsedShaders>.i.character);
			}
			if (currTransparent)
				SetMaterialFactor("_FadeFactor", currentFade);
			if (currVisible != wasVisible)
				body.SetRenderableRecursively(currVisible);

			if (t >= duration)
				break;
			yield return null;
		}
	}

	#endregion

    #region Unity Update() related

	/// <summary>
	/// Only a unit owning a gunlayer effect is affected. The effect ends when the target is
	/// missing, visually dead, allied, out of range, or not visible.
	/// </summary>
	private void UpdateGunlayerSkill()
	{
		var skillEffect = FindGunlayerEffectSkill();
		if (skillEffect == null)
			return;
		var gunlayerSkill = skillEffect.skill.parent;

		var target = IgSingletonMonoBehaviour<IgCombat>.i.FindGunlayerTarget(this);
		bool removeEffect = false;
		// The gunlayer effect is removed when there is no target, the target is dead or allied, or
		// it is out of range or out of sight.
		if (target == null)
			removeEffect = true;
		else if (!target.visualAlive || target.side == this.side)
			removeEffect = true;
		else if (!IgSingletonMonoBehaviour<IgCombat>.i.CheckSkillRange(gunlayerSkill, this.coord, target.coord))
			removeEffect = true;
		else
		{
			// The node lock delegate is swapped only for the visibility check, so smoke is ignored
			// when `targetIgnoreSmoke` is set. Disposing the replacement at the end of the `using`
			// block restores it.
			var originalNodeLockDelegate = IgSingletonMonoBehaviour<BrideRia>.i.visibility.GetNodeLockDelegate();
			using (new IgGraph.ReplaceNodeLockDelegate(IgSingletonMonoBehaviour<BrideRia>.i.visibility, (id) =>
			{
				return gunlayerSkill.targetIgnoreSmoke ? false : originalNodeLockDelegate(id);
			}))
				if (!gunlayerSkill.ignoreVisibility && !IgCombat.CheckVisibility(this, target.coord))
					removeEffect = true;
		}

		if (removeEffect)
			IgSingletonMonoBehaviour<IgCombat>.i.RemoveSkillEffectFromUnit(skillEffect, this);
	}

    /// <summary>
    /// The active ally aims at the targeted enemy if `CheckAllyAim` allows it. The targeted enemy
    /// aims back when return fire and AI visibility both pass. A gunlayer always aims at its
    /// gunlayer target. Aim is redone only when the target position has changed.
    /// </summary>
    private void UpdateAim()
    {
        IgUnit target = null;

        if(this == IgSingletonMonoBehaviour<IgCombat>.i.activeAlly)
        {
            var nextTarget = IgSingletonMonoBehaviour<IgCombat>.i.targetEnemy;
            if(IgSingletonMonoBehaviour<BrideRia>.i.CheckAllyAim(this, nextTarget))
                target = nextTarget;
        }

        if(this == IgSingletonMonoBehaviour<IgCombat>.i.targetEnemy)
        {
            var nextTarget = IgSingletonMonoBehaviour<IgCombat>.i.activeAlly;
            if(IgSingletonMonoBehaviour<IgCombat>.i.CheckReturnFire(this, nextTarget))
            if(IgSingletonMonoBehaviour<IgCombat>.i.CheckAiVisibility(this, nextTarget))
                target = nextTarget;
        }

		if (IsGunlayer())
		{
			target = IgSingletonMonoBehaviour<IgCombat>.i.FindGunlayerTarget(this);
		}

        if(target != null)
        {
            if(aimTarget.HasValue == false || aimTarget.Value != target.position)
                Aim(target.position, parms.primary);
        }
        else if(aimTarget.HasValue)
        {
            StopAiming();
        }
    }

    #endregion

    #region Unit actions

    public void FaceTarget(Vector3 target)
    {
		taskQueue.AddTask(new IgAiTaskFaceTo(this, IgMath.DirectionToYaw(target - position), false));
    }

    /// <summary>
    /// Needs at least two node ids. The unit first faces the first step of the optimized path
    /// (`nodes[1]`), then follows it.
    /// </summary>
    public void FollowPath(int[] path, bool dontSpendAP = false)
    {
        if((path == null) || (path.Length < 2))
            return;

        Vector3[] nodes;
		int[] nodeIds;
        IgSingletonMonoBehaviour<BrideRia>.instance.graph.OptimizeMovePath(path, out nodes, out nodeIds);

        taskQueue.AddTask(new IgAiTaskFaceTo(this, IgMath.DirectionToYaw(nodes[1] - position), true));
        taskQueue.AddTask(new IgAiTaskFollowPath(this, nodes, nodeIds, 0.8f, dontSpendAP));
        followPathCanceled = false;
    }

    /// <summary>
    /// Cells without a movement graph node are ignored. The destination is the cell center at
    /// ground height.
    /// </summary>
    public void MoveToPoint(IgCoord point)
    {
        if(IgSingletonMonoBehaviour<BrideRia>.instance.graph.FindNodeIndexAt(point) < 0)
            return;
        
		var pos = IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenterWithHeight(point);
        taskQueue.AddTask(new IgAiTaskFaceTo(this, IgMath.DirectionToYaw(pos - position), true));
        taskQueue.AddTask(new IgAiTaskMove(this, pos));
    }

    /// <summary>
    /// Snaps the destination to the graph node containing it. Points outside the graph are ignored.
    /// </summary>
    public void MoveToPoint(Vector3 dest)
    {
        var ni = IgSingletonMonoBehaviour<BrideRia>.instance.graph.FindNodeIndexAt(dest);
        if(ni < 0)
            return;
        
		var np = IgSingletonMonoBehaviour<BrideRia>.instance.graph.GetNodePosition(ni);
        taskQueue.AddTask(new IgAiTaskFaceTo(this, IgMath.DirectionToYaw(np - position), true));
        taskQueue.AddTask(new IgAiTaskMove(this, np));
    }
    
	public void MoveToPointSpecial(Vector3 dest, float r)
    {
        var ni = IgSingletonMonoBehaviour<BrideRia>.instance.graph.FindNodeIndexAt(dest);
        if(ni < 0)
            return;
        
		var np = IgSingletonMonoBehaviour<BrideRia>.instance.graph.GetNodePosition(ni);
        taskQueue.AddTask(new IgAiTaskFaceTo(this, IgMath.DirectionToYaw(np - position), true));
        taskQueue.AddTask(new IgAiTaskSpecialMove(this, np, r));
    }
    
	/// <summary>
	/// A path being executed is interrupted and the tasks after it are dropped, so it can wind
	/// down. A path still waiting is dropped together with everything after it, and the unit goes
	/// idle. In both cases the combat path display is cleared.
	/// </summary>
	public void InterruptFollowPath()
    {
        var task = taskQueue.FindByType<IgAiTaskFollowPath>();

        if(task != null)
        {
            if(task.state == IgTask.State.Executing)
            {
                task.Interrupt();
                taskQueue.DropAfter(task);
            }
            else
            {
                taskQueue.DropFrom(task);
                animator.SwitchToIdle();
            }
            
            followPathCanceled = true;
            IgSingletonMonoBehaviour<IgCombat>.i.ClearPath();
        }
    }
    
	public void InterruptMoveSpecial()
    {
        var task = taskQueue.FindByType<IgAiTaskSpecialMove>();

        if(task != null)
        {
            if(task.state == IgTask.State.Executing)
            {
                task.Interrupt();
                taskQueue.DropAfter(task);
            }
            else
            {
                taskQueue.DropFrom(task);
                animator.SwitchToIdle();
            }
        }
    }

    /// <summary>
    /// When the attack is played, the unit aims first: at the unit, unless it targets itself, or
    /// else at the first valid target cell. A gunlayer skill with zero damage skips the attack
    /// animation. With `useCombatQueue`, the damage task goes on the combat queue instead of this
    /// unit's queue.
    /// </summary>
    public void Attack(IgUnit targetUnit, IgCoord[] targetCells, IgSkill skill, bool playAttack, bool thisIsReturnFire, bool applyEffects, int wave, bool mustChangeAP, bool useCombatQueue = false)
    {
		if (playAttack && !skill.raw.dont_aim)
		{
			if(targetUnit)
			{
				if(targetUnit != this)
					Aim(targetUnit, skill);
			}
			else if(targetCells != null && targetCells.Length > 0 && targetCells[0].isValid)
			{
				Aim(targetCells[0], skill);
			}
		}

		IgTaskQueue taskQueue;
		if (useCombatQueue && IgSingletonMonoBehaviour<IgCombat>.isInstantiated && IgSingletonMonoBehaviour<IgCombat>.instance.taskQueue != null)
			taskQueue = IgSingletonMonoBehaviour<IgCombat>.instance.taskQueue;
		else
			taskQueue = this.taskQueue;
		if (taskQueue == null)
			return;
		if (skill.isGunlayer && skill.actualTargetDamage == 0)
			playAttack = false;
		taskQueue.AddTask(new IgAiTaskDoDamage(this, targetUnit, targetCells, skill, playAttack, thisIsReturnFire, applyEffects, wave, mustChangeAP));
    }
    
	/// <summary>
	/// Stationary units aim by blend direction instead of turning. `cross.y` is positive when the
	/// target lies to the right. Other units reuse an existing face-to task or queue a new one.
	/// `AimImpl` is scheduled 0.2 s before the aim animation ends: a 0.5 s aim calls it after 0.3
	/// s.
	/// </summary>
	public void Aim(Vector3 target, IgSkill skill)
    {
		float t = 0f;
		if (parms.raw.stationary)
		{
			var cross = Vector3.Cross(transform.forward, (target - position).normalized);
			 var dir = cross.y;

			var blend = skill != null ? skill.raw.blend_direction : false;
			var da = animator.Aim(dir, blend);
            taskQueue.AddTask(new IgAiTaskWait(this, da));
            t = da;
		}
		else
		{
			var direction = IgMath.DirectionToYaw(target - position);
			var existed = taskQueue.FindByType<IgAiTaskFaceTo>();
			
			if (existed == null)				
				taskQueue.AddTask(new IgAiTaskFaceTo(this, direction, false));
            else
                existed.Init(direction);

			var da = animator.Aim(0f, false);
			t = da;
			taskQueue.AddTask(new IgAiTaskWait(this, Mathf.Max(da - 0.2f, 0f)));
		}

        aimTarget = target;
        t = Mathf.Max(t - 0.2f, 0f);
        Invoke("AimImpl", t);
    }

    /// <summary>
    /// Bails out if the unit or body is being destroyed, marked by the DEST tag. Aim visuals turn
    /// on only if the animator has actually reached IdleAim; otherwise aiming is stopped.
    /// </summary>
    void AimImpl()
    {
        if(this == null || gameObject == null || (gameObject.tag == "DEST"))
            return;
        if(resources == null || resources.bodyResources == null || (resources.bodyResources.tag == "DEST"))
            return;
        
        if(animator == null || animator.state != IgUnitAnimator.State.IdleAim)
        {
            StopAiming();

            return;
     
        }

        resources.OnAim(true);
    }

    /// <summary>
    /// Also cancels a pending `AimImpl`, so aim visuals cannot switch back on afterwards.
    /// </summary>
    public void StopAiming()
    {
        CancelInvoke("AimImpl");

		if (animator)
		    animator.StopAiming();
		if (resources)
			resources.OnAim(false);
        
        aimTarget = null;
    }

	/// <summary>
	/// Uses the animator's immediate stop instead of `StopAiming`.
	/// </summary>
	public void StopAimingNow()
	{
		if (animator)
			animator.StopAimingNow();
		if (resources)
			resources.OnAim(false);

		aimTarget = null;
	}

    public void Aim(IgCoord cell, IgSkill skill)
    {
        Aim(IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenter(cell), skill);
    }

    public void Aim(IgUnit target, IgSkill skill)
    {
        Aim(target.position, skill);
    }

    /// <summary>
    /// Only path, special move, move, damage and bury tasks count as activity. Other queued tasks,
    /// such as face-to or wait, still leave the unit idling.
    /// </summary>
    public bool IsIdling()
    {
        if(taskQueue.Count == 0)
            return true;
        
        if(taskQueue.FindByType<IgAiTaskFollowPath>() != null)
        {
            if (BrideRia.traceIsIdle)
                Debug.LogWarning("IgUnit.IsIdling : " + this + " : has IgAiTaskFollowPath in queue");
            return false;
        }
        if(taskQueue.FindByType<IgAiTaskSpecialMove>() != null)
        {
            if (BrideRia.traceIsIdle)
                Debug.LogWarning("IgUnit.IsIdling : " + this + " : has IgAiTaskSpecialMove in queue");
            return false;
        }
        if(taskQueue.FindByType<IgAiTaskMove>() != null)
        {
            if (BrideRia.traceIsIdle)
                Debug.LogWarning("IgUnit.IsIdling : " + this + " : has IgAiTaskMove in queue");
            return false;
        }
        if(taskQueue.FindByType<IgAiTaskDoDamage>() != null)
        {
            if (BrideRia.traceIsIdle)
                Debug.LogWarning("IgUnit.IsIdling : " + this + " : has IgAiTaskDoDamage in queue");
            return false;
        }
		if (taskQueue.FindByType<IgAiTaskBury>() != null)
		{
			if (BrideRia.traceIsIdle)
				Debug.LogWarning("IgUnit.IsIdling : " + this + " : has IgAiTaskBury in queue");
			return false;
		}

        return true;
    }

    public bool IsBusy()
    {
        return taskQueue.Count != 0;
    }

    #endregion

    #region Damage/HP related

    /// <summary>
    /// Every hit and drop prefab path, in array order. Repeated entries in `hitPrefabs` appear
    /// repeatedly in the list.
    /// </summary>
    public static List<string> GetResourcesForPreload()
    {
        List<string> result = new List<string>();
        result.Add(resourceFXShieldSingle);
        result.Add(resourceFXShieldMultiple);
        result.Add(resourceFXBloodPlane);
        result.Add(resourceFXDummyHit);
        result.Add(resourceFXConsoleHit);
        result.Add(resourceFXFlameTurretHit);
        
		foreach (var s in hitPrefabs)
			result.Add(s);
		
		foreach (var s in dropPrefabs)
			result.Add(s);

        return result;
    }

    public enum DamageType
    {
        Bullet,
        Buckshot,
        Slash,
        Explosion
    }

	/// <summary>
	/// The reason is stored in `dieReason` by `OnDie` and reset by `Resurrect`.
	/// </summary>
	public enum DieReason
	{
		Unknown,
		Attack,
		ReturnFire,
		Tank,
		Skip,
		PanzerRun,
		Container,
	}

	/// <summary>
	/// Skipped for visually dead units. The hit point is jittered to a height of 1.3 ± 0.15 and the
	/// direction by ±30°. With a spine bone, the point sits 0.2 to 0.5 out from the spine: 0.5 for
	/// a side-on hit, 0.2 along the facing axis, and 0.35 at a dot product of 0.5. Drop effects use
	/// the same point at ground height.
	/// </summary>
	public void Hit(IgUnit attacker, Vector3 damageDir, DamageType damageType)
    {
        if(!visualAlive)
            return;

        var pos = position + Vector3.up * (1.3f + UnityEngine.Random.Range(-0.15f, 0.15f));
        var dir = IgMath.YawToDirection(IgMath.DirectionToYaw(damageDir) + UnityEngine.Random.Range(-30f, 30f));
        var spine = IgUtils.FindTransform("bip_spine_1", transform);
        
        if(spine)
        {
            var dot = Mathf.Abs(Vector3.Dot(spine.forward, dir));
            var al = Mathf.Lerp(0.5f, 0.2f, dot);
            pos.x = spine.position.x;
            pos.z = spine.position.z;
            pos = pos + al * dir;
        }
        else
        {
            pos += 0.2f * dir;
        }

        var offPos = pos;
        offPos.y = position.y;
        
		// Any stat id containing Console gets the console effect and no blood. Exact ids are
		// matched next, and everything else bleeds.
		if (statId.Contains("Console"))
		{
			IgUtils.PlayGeometricEffect(this, resourceFXConsoleHit, "Hit_" + damageType.ToString(), pos, dir, 0.2f);
			return;
		}
		
		switch (statId)
		{
			case "ENM_Dummy":
				IgUtils.PlayGeometricEffect(this, resourceFXDummyHit, "Hit_" + damageType.ToString(), pos, dir, 0.2f);
				break;

			case "KOR_FlameTurret":
				IgUtils.PlayGeometricEffect(this, resourceFXFlameTurretHit, "Hit_" + damageType.ToString(), pos, dir, 0.2f);
				break;

			default:
				if (damageType == DamageType.Bullet)
					IgUtils.PlayGeometricEffect(this, hitPrefabs[(int)damageType], "Hit_" + damageType.ToString(), pos, dir, 0.2f);
				else
					IgUtils.PlayParticleEffect(this, hitPrefabs[(int)damageType], "Hit_" + damageType.ToString(), pos, dir);
				IgUtils.PlayParticleEffect(this, dropPrefabs[UnityEngine.Random.Range(0, dropPrefabs.Length)], "Drops_" + damageType.ToString(), offPos, dir, position);
				break;
		}
    }

    public void HitArmor(Vector3 damageDir, bool multiple)
    {
        var pos = GetAnchorPosition(IgUnitResources.Anchor.Armor);
        var prefab = multiple ? resourceFXShieldMultiple : resourceFXShieldSingle;
        var effect = IgUtils.InstantiatePrefab(prefab, "HitArmor", gameObject);
        
        if(effect)
        {
            effect.transform.position = pos;
            StartCoroutine(IgUtils.DestroyWhenParticlesAndAnimationsEnds(effect));
        }
    }

    /// <summary>
    /// Only for living units. It sets both health values, and reaching 0 runs `OnDie` and the
    /// unit's mortal skill.
    /// </summary>
    public void SetupHealth(int amount)
    {
        if (dead)
            return;

        health = Mathf.Clamp(amount, 0, maxHealth);
		visualHealth = health;

		if (dead)
			OnDie(null, DieReason.Unknown, false);

        if (dead && parms.mortal != null)
			IgSingletonMonoBehaviour<IgCombat>.instance.UseSkill(parms.mortal, this, false);
    }

	/// <summary>
	/// Already dead units are left alone. Otherwise, both health values drop to 0, then death
	/// handling runs and the mortal skill fires if there is one.
	/// </summary>
	public void Kill(DieReason reason, bool fast = false)
	{
		if (dead)
			return;
		
		visualHealth = health = 0;
		
		if (dead)
			OnDie(null, reason, fast);
		
		if (parms.mortal != null)
			IgSingletonMonoBehaviour<IgCombat>.instance.UseSkill(parms.mortal, this, false);
	}
	
	/// <summary>
	/// Unlike `SetupHealth`, it leaves the visual health as it is and triggers no death handling,
	/// even at 0.
	/// </summary>
	public void SetHealth(int amount)
    {
        if (dead)
            return;
        
		health = Mathf.Clamp(amount, 0, maxHealth);
    }

    /// <summary>
    /// Pulls health and visual health down to `maxHealth`, for example after the maximum shrinks.
    /// Dead units are left alone.
    /// </summary>
    public void ClampHealth()
    {
        if (dead)
            return;

        if (health <= maxHealth)
            return;

        health = maxHealth;
        visualHealth = maxHealth;
    }

	[Serialize]
	public bool dropChest = true;

    [Serialize]
    [HideInInspector]
    public DieReason dieReason = DieReason.Unknown;
    /// <summary>
    /// Sets the countdown from the mission variables for the current difficulty; other difficulty
    /// values leave it unchanged. An originally Team1 unit is buried when killed by a fatality
    /// skill or when it has no countdown; otherwise it becomes resurrectable. Other units are not
    /// flagged for burial here, though `PlayDead` may still bury them.
    /// </summary>
    public void OnDie(IgSkill skill, IgUnit.DieReason reason, bool fast = false)
    {
		checkedDropObject = null;

		var missionIdent = (IgSingletonMonoBehaviour<BrideRia>.isInstantiated && IgSingletonMonoBehaviour<BrideRia>.i.missionParams != null && IgSingletonMonoBehaviour<BrideRia>.i.missionParams.mission != null) ? IgSingletonMonoBehaviour<BrideRia>.i.missionParams.mission.ident : string.Empty;
		var missionVariables = IgSingletonClassic<IgDatabase>.i.GetMissionVariables(missionIdent);
		switch (IgSingletonMonoBehaviour<BrideRia>.isInstantiated && IgSingletonMonoBehaviour<BrideRia>.i.missionParams != null ? IgSingletonMonoBehaviour<BrideRia>.i.missionParams.difficulty : IgMissionDifficulty.EASY)
		{
			case IgMissionDifficulty.CASUAL:
				deathCountdown = missionVariables.death_coundtown_casual;
				break;
			case IgMissionDifficulty.EASY:
				deathCountdown = missionVariables.death_coundtown_easy;
				break;
			case IgMissionDifficulty.NORMAL:
				deathCountdown = missionVariables.death_coundtown_normal;
				break;
			case IgMissionDifficulty.HARD:
				deathCountdown = missionVariables.death_coundtown_hard;
				break;
		}

        taskQueue.ClearNonStarted();
        if (resources)
			resources.OnAim(false);
		InterruptFollowPath();
		InterruptMoveSpecial();

		bool bury = false;
		if (originalSide == Side.Team1)
		{
			if (skill != null && skill.raw.fatality)
				bury = true;
			
			else if (deathCountdown > 0)
				ChangeResurrectPriority(true);
			
			else
				bury = true;
		}

        dieReason = reason;
        IgSingletonMonoBehaviour<BrideRia>.instance.OnUnitDie(this, skill, reason);

		StartCoroutine(PlayDead(fast, bury));
    }

    /// <summary>
    /// Only the body first in line in its cell comes back. Its countdown, reason, tasks and blood
    /// spot are reset, it starts with 0 AP, and it re-enters the graph, UI and drop-object checks.
    /// `prevCoord` is set to `coord` before the cell event, so the event reports the same cell for
    /// both.
    /// </summary>
    public void Resurrect(int hp)
    {
        if(canResurrectNow == false)
            return;

        ChangeResurrectPriority(false);

		taskQueue.Clear();
        deathCountdown = -1;
        health = hp;
		dieReason = DieReason.Unknown;
        visualHealth = health;
        SetupActionPoints(0);

        IgSingletonMonoBehaviour<BrideRia>.i.UpdateMovementGraph();
        animator.ForceState(IgUnitAnimator.State.Idle, IgUnitAnimator.AimSide.None, false);
		
		resources.EnableShadow(true);
        resources.EnableCollider(true);

		
		bloodSpotCreated = false;
		this.bloodSpotState = null;
		if (bloodSpot)
			Destroy(bloodSpot);
		
		prevCoord = coord;
        SendUnitInCellEvent();
		
		IgSingletonMonoBehaviour<IgCombat>.i.ProcessDropObjectsContact(this, coord, true);
		IgSingletonMonoBehaviour<IgCombat>.i.activeCell = -1;
		
		IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitUI(this, true);
		IgSingletonMonoBehaviour<IgCombatUI>.i.DeadBodyFX.Update();

        StartCoroutine(ResurrectUnfade());
    }

    /// <summary>
    /// Five blinks between 0.3 and full opacity, roughly 0.4 s each, for about 2 s in total.
    /// </summary>
    private IEnumerator ResurrectUnfade()
    {
        for (int i = 0; i < 5; i++)
        {
            yield return StartCoroutine(FadeImpl(0.3f, 0.1f));
            yield return new WaitForSeconds(0.1f);
            yield return StartCoroutine(FadeImpl(1.0f, 0.1f));
            yield return new WaitForSeconds(0.1f);
        }
    }

    /// <summary>
    /// On death, each other resurrectable body in the same cell moves back one place and this one
    /// takes place 1, so the newest body is first. On resurrection, the others move up. For
    /// example, A at 1 and then B dies: A becomes 2 and B 1. After B returns, A is 1 again.
    /// </summary>
    void ChangeResurrectPriority(bool die)
    {
		foreach (var unit in units)
        {
            if (unit.alive)
                continue;

            if (unit.resurrectPriority == 0)
                continue;
            
			if (unit.coord != this.coord)
                continue;

            unit.resurrectPriority += die ? 1 : -1;
        }

        resurrectPriority = die ? 1 : 0;
        IgSingletonMonoBehaviour<IgCombat>.i.UpdateResurrectUnits(coord, coord);
    }

	public bool needLongDeath
	{
		get {
			return parms != null && !parms.raw.no_long_death && originalSide == Side.Team1;
		}
	}

	/// <summary>
	/// Waits for the queue to empty unless `fast` is set, then plays the death. Bodies that are
	/// never buried drop their loot at once, except the main boss. After the animation, it creates
	/// the blood spot and turns off shadow and collider. It buries when asked to, or when the body
	/// is not resurrectable and shares its cell with one that is.
	/// </summary>
	IEnumerator PlayDead(bool fast, bool bury)
	{
		while(!fast && !isIdle)
			yield return null;

		animator.PlayDead(needLongDeath, fast);

		if (needBloodSpot)
			bloodSpotCreated = true;
        if (parms.raw.no_bury && isMaxiBoss == false) 
			PickupLoot(null);

		while (animator.IsPlayingDead())
			yield return null;

		if (bloodSpotCreated && this.bloodSpotState == null)
			CreateBloodSpot(false);

		resources.EnableShadow(false);
        resources.EnableCollider(false);

        if (bury || (canResurrect == false && IgSingletonMonoBehaviour<BrideRia>.i.FindResurrectUnitInCell(coord) != null))
			BuryDeadBody(null, false);

		IgSingletonMonoBehaviour<IgCombatUI>.i.DeadBodyFX.Update();
	}
	
	/// <summary>
	/// Saved so a reload recreates the same spot, with the same variant, position and angle.
	/// </summary>
	[Serialize]
	private IgUnitBloodSpotState? bloodSpotState;

	[DoNotSerialize]
	private GameObject bloodSpot;
	[Serialize]
	private bool bloodSpotCreated;

	[SaveGameSerialize]
	private struct IgUnitBloodSpotState
	{
		public Vector3 position;
		public Vector3 angles;
		public int variant;
	}

	static readonly string[] bloodSpotBones = new string[] {"bip_spine_1", "bip_neck", "bip_spine_0"};
	
	/// <summary>
	/// Picks a random variant among the prefab's children. Because the integer `Random.Range`
	/// excludes its upper bound, the first bone is chosen from the first two names; the loop then
	/// tries the list in order until a bone is found. The spot lies under that bone at ground
	/// height with a random yaw. The result is converted into the unit's local space.
	/// </summary>
	private IgUnitBloodSpotState? CreateBloodSpotState()
	{
		var prefab = IgSingletonClassic<IgResources>.i.Load(resourceFXBloodPlane);
		if (prefab == null) return null;
		var prefabObject = prefab as GameObject;
		if (prefabObject == null) return null;
		
		IgUnitBloodSpotState result;
		var variantsCount = prefabObject.transform.GetChildCount();
		result.variant = UnityEngine.Random.Range(0, variantsCount);
		result.position = prefabObject.transform.position;
		result.angles = prefabObject.transform.eulerAngles;
		
		Transform boneTransform = null;
		var boneIndex = UnityEngine.Random.Range(0, IgUnit.bloodSpotBones.Length - 1);
		boneTransform = IgUtils.FindTransform(IgUnit.bloodSpotBones[boneIndex], this.transform);
		for (int i = 0; i < IgUnit.bloodSpotBones.Length && boneTransform == null; boneTransform = IgUtils.FindTransform(IgUnit.bloodSpotBones[i], this.transform), ++i)
		{
		}
		
		if (boneTransform)
		{
			result.position += new Vector3(boneTransform.transform.position.x, this.transform.position.y, boneTransform.transform.position.z);
		}
		else
		{
			result.position += this.transform.position;
		}
		
		result.angles += new Vector3(0, UnityEngine.Random.Range(0f, 360f), 0);
		result.position = this.gameObject.transform.InverseTransformPoint(result.position);
		return result;
	}
	
	/// <summary>
	/// Only one spot exists at a time. Saved state is reused, so the same spot comes back. Only the
	/// chosen variant child stays active, and with `noAnimaition` its animation is jumped to the
	/// end.
	/// </summary>
	public void CreateBloodSpot(bool noAnimaition)
	{
		if (bloodSpot)
			return;
		
		this.bloodSpot = IgUtils.InstantiatePrefab(resourceFXBloodPlane, "bloodSpot");
		if (!bloodSpot)
			return;
		if (!bloodSpotState.HasValue)
			this.bloodSpotState = CreateBloodSpotState();
		if (!bloodSpotState.HasValue)
			return;
		bloodSpot.transform.position = bloodSpotState.Value.position;
		bloodSpot.transform.eulerAngles = bloodSpotState.Value.angles;
		Radical.SetParent(bloodSpot, gameObject);
		var variantsCount = bloodSpot.transform.GetChildCount();
		for (int i = 0; i < variantsCount; ++i)
		{
			var child = bloodSpot.transform.GetChild(i).gameObject;
			if (i != bloodSpotState.Value.variant)
				Util.SetActiveRecursivelySafe(child, false);
			else
				if (noAnimaition)
				if (child.animation)
					IgUtils.SetEndOfAnimation(child);
		}
	}
	
	[Serialize]
	private bool deadBodyFaded;

	/// <summary>
	/// Returns true only when a burial task was queued. A resurrectable body is buried only with
	/// `forceForResurrectable`, and burial also ends its countdown and place in line. Bodies that
	/// are not buried just drop their loot; already buried ones return false at once.
	/// </summary>
	public bool BuryDeadBody(IgUnit gravedigger = null, bool forceForResurrectable = false)
	{
		if (isBuried)
			return false;

		if (isBuryNeed && (!canResurrect || forceForResurrectable))
		{
			deadBodyFaded = true;
            resurrectPriority = 0;
			_deathCountdown = -1;

			taskQueue.AddTask(new IgAiTaskBury(this, gravedigger));
			IgSingletonMonoBehaviour<IgCombatUI>.i.DeadBodyFX.Update();
			return true;
		}
		else
		{
			PickupLoot(gravedigger);
		}
		return false;
	}

	[Serialize]
	private bool isBuryFinished;

	/// <summary>
	/// Marks the burial done, so `Update` stops requeueing it, and refreshes the resurrect markers
	/// for the cell.
	/// </summary>
	public void BuryFinished()
	{
		isBuryFinished = true;
		IgSingletonMonoBehaviour<IgCombat>.i.UpdateResurrectUnits(coord, coord);
	}

    /// <summary>
    /// 0 means not resurrectable, 1 means next in line in its cell, and higher values wait behind
    /// it.
    /// </summary>
    [Serialize]
    private int resurrectPriority;

    #endregion

    #region Samples of access to unit params

    /// <summary>
    /// Maps the primary and the two secondary skills to 0, 1 and 2. Any other skill gives -1.
    /// </summary>
    public int GetSkillIndex(IgSkill skill)
    {
        if(skill == parms.primary)
            return 0;

        if(skill == parms.secondaryA)
            return 1;

        if(skill == parms.secondaryB)
            return 2;
        
		return -1;
    }
    
	/// <summary>
	/// Falls back to the unit position when the anchor is missing. `GetAnchorTransform` returns
	/// null instead.
	/// </summary>
	public Vector3 GetAnchorPosition(IgUnitResources.Anchor anchor)
    {
        var obj = resources.GetAnchor(anchor);

        if(obj != null)
            return obj.transform.position;

        return transform.position;
    }

	public Transform GetAnchorTransform(IgUnitResources.Anchor anchor)
	{
		var obj = resources.GetAnchor(anchor);
		
		if (obj != null)
			return obj.transform;
		
		return null;
	}

    /// <summary>
    /// Without a body collider, this is a zero-size box at the unit position.
    /// </summary>
    public Bounds LogicBounds()
    {
        if(body.collider != null)
            return body.collider.bounds;

        return new Bounds(position, Vector3.zero);
    }

    #endregion

    #region SFX

    /// <summary>
    /// The active skill index is the numeric value of the skill type. `OnSkillUseFinish` resets it
    /// to 0.
    /// </summary>
    public void OnSkillUseStart(IgSkill skill, float duration)
    {
        resources.SetActiveSkill((int)skill.type);
    }

    /// <summary>
    /// After a primary attack, effects marked `finishAfterPrimary` end; after a range-upgrade
    /// skill, effects marked `finishByRanger` end. The queries are turned into arrays before any
    /// effect is finished, so finishing never runs while the effect collection is being enumerated.
    /// </summary>
    public void OnSkillUseFinish(IgSkill skill)
    {
        resources.SetActiveSkill(0);
        
        if (skill.type == IgSkill.Type.Primary)
        {
            var effects = IgSingletonMonoBehaviour<IgCombat>.i.GetSkillEffects(this).Where(e => e.skill.finishAfterPrimary).ToArray();
            foreach (var effect in effects)
                IgSingletonMonoBehaviour<IgCombat>.i.FinishSkillEffect(effect);
        }

        if (skill.raw.range_upgrade)
        {
            var effects = IgSingletonMonoBehaviour<IgCombat>.i.GetSkillEffects(this).Where(e => e.skill.finishByRanger).ToArray();
            foreach (var effect in effects)
                IgSingletonMonoBehaviour<IgCombat>.i.FinishSkillEffect(effect);
        }
    }

    #endregion

    #region Skill custom zones

	/// <summary>
	/// Fixed names for the four skill slots. Any other skill uses its own id.
	/// </summary>
	private string GetSkillCustomZoneName (IgSkill sk)
	{
		switch (sk.type)
        {
        case IgSkill.Type.Primary:
			return "primary";
			
		case IgSkill.Type.SecondaryA:
			return "secondarya";
			
		case IgSkill.Type.SecondaryB:
			return "secondaryb";
			
		case IgSkill.Type.Mortal:
			return "mortal";
			
		default:
			return sk.id;
		}
	}

	/// <summary>
	/// Looks up the zone by skill id first, then by the slot name.
	/// </summary>
	public IgZone GetSkillCustomZone(IgSkill sk)
	{
		var zone = GetSkillCustomZone(sk.id);
		if (zone == null)
			zone = GetSkillCustomZone(GetSkillCustomZoneName(sk));
		return zone;
	}
	
	[SaveGameSerialize]
	[System.Serializable]
	public class SkillZone
	{
		public string skillId;

		public IgZone zone;
	}

    /// <summary>
    /// Case-insensitive lookup that returns null when nothing matches.
    /// </summary>
    public IgZone GetSkillCustomZone(string skillId)
    {
		if (skillZones == null || skillZones.Length == 0)
			return null;
		SkillZone item = Array.Find<SkillZone>(skillZones, x => x.skillId.Equals(skillId, StringComparison.OrdinalIgnoreCase));
		return item != null ? item.zone : null;
    }

	public void SetSkillCustomZone(IgSkill sk, IgZone zone)
	{
		SetSkillCustomZone(GetSkillCustomZoneName(sk), zone);
	}
	
    /// <summary>
    /// Replaces the zone of an existing entry, even with null. A new entry is added only for a
    /// non-null zone.
    /// </summary>
    public void SetSkillCustomZone(string skillId, IgZone zone)
	{
		SkillZone item = Array.Find<SkillZone>(skillZones, x => x.skillId.Equals(skillId, StringComparison.OrdinalIgnoreCase));
		if (item != null)
			item.zone = zone;
		else if (zone != null)
			IgUtils.ArrayAppend(ref skillZones, new SkillZone(){skillId = skillId, zone = zone});
	}

    #endregion

    #region Skill effects
    
    /// <summary>
    /// Marks this unit as a gunlayer target: a gunlayer skill without a parent whose targets
    /// include this unit. The gunner's own effect is the one with a parent, found by
    /// `FindGunlayerEffectSkill`.
    /// </summary>
    private bool IsGunlayerTarget(IgCombat.SkillEffect skillEffect)
	{
		return skillEffect != null && skillEffect.skill != null && skillEffect.skill.isGunlayer && skillEffect.skill.parent == null && IgUtils.ArrayContains(skillEffect.targets, this);
	}

	public bool IsGunlayerTarget()
	{
		if (skillEffectChanges == null)
			return false;
		return skillEffectChanges.Any(e => IsGunlayerTarget(e.skillEffect) );
	}

	public bool IsGunlayer()
	{
		return FindGunlayerEffectSkill() != null;
	}

	public IgCombat.SkillEffect FindGunlayerEffectSkill()
	{
		if (skillEffectChanges == null)
			return null;
		var p = skillEffectChanges.FirstOrDefault(e => e.skillEffect != null && e.skillEffect.skill != null && e.skillEffect.skill.isGunlayer && e.skillEffect.skill.parent != null && e.skillEffect.skill.owner == this);
		return p != null ? p.skillEffect : null;
	}
	
	[SaveGameSerialize]
	private class SkillEffectChanges
	{
		public int armorAdd;
		public IgCombat.SkillEffect skillEffect;
	}
	
	/// <summary>
	/// A negative pierce grants armor up to the limit. With pierce -3, a limit of 10 and armor 8, 2
	/// is added. For a gunlayer target, the points event reports minus the whole armor instead. The
	/// record is kept only if it changes armor, damage, use cost or cooldown, or is a gunlayer
	/// effect.
	/// </summary>
	public void AddSkillEffectChanges(IgCombat.SkillEffect skillEffect)
	{
		var s = new SkillEffectChanges();
		s.skillEffect = skillEffect;
		s.armorAdd = 0;

		if (skillEffect.skill.pierce < 0 && !isArmorFixed)
		{
			s.armorAdd = Mathf.Min(-skillEffect.skill.pierce, IgUnitParams.limitArmor - stateArmor);
			stateArmor += s.armorAdd;
		}

		var apChangeTarget = s.armorAdd;
		if (IsGunlayerTarget(skillEffect))
			apChangeTarget = -stateArmor;
		if (apChangeTarget != 0)
			IgSingletonMonoBehaviour<IgCombat>.i.SendChangeUnitPointsEvent(this, apChangeTarget, ChangePoints.Armor);

		if (s.armorAdd != 0
			|| s.skillEffect.skill.isGunlayer
			|| s.skillEffect.skill.targetDamageChange != IgExpression.zero
			|| s.skillEffect.skill.raw.use_cost_change != IgExpression.zero
			|| s.skillEffect.skill.raw.cooldown_change != IgExpression.zero)
		{
			IgUtils.ArrayAppend(ref skillEffectChanges, s);
			mTag++;
		}
		
		CheckArmor();
	}
	
	/// <summary>
	/// Takes back exactly the armor recorded for this effect. Unknown effects are ignored.
	/// </summary>
	public void RemoveSkillEffectChanges(IgCombat.SkillEffect skillEffect)
	{
		if (skillEffectChanges == null)
			return;
		
		var index = Array.FindIndex(skillEffectChanges, i => i.skillEffect == skillEffect);
		if (index < 0)
			return;
		
		var s = skillEffectChanges[index];
		IgUtils.ArrayRemoveAt(ref skillEffectChanges, index);
		mTag++;
		
		stateArmor -= s.armorAdd;
		
		CheckArmor();
	}
	
	/// <summary>
	/// Adds armor up to the limit and returns the amount actually added. With amount 5, a limit of
	/// 10 and armor 7, it adds 3. All such armor accumulates in the one record with a null effect,
	/// created on first use.
	/// </summary>
	public int AddAdditionalArmor(int amount)
	{
		if (isArmorFixed)
			return 0;

		var val = Mathf.Min(amount, IgUnitParams.limitArmor - stateArmor);
		if (val == 0)
			return 0;
		
		var index = skillEffectChanges != null ? Array.FindIndex(skillEffectChanges, i => i.skillEffect == null) : -1;
		if (index < 0)
		{
			var s = new SkillEffectChanges();
			s.skillEffect = null;
			s.armorAdd = 0;
			index = IgUtils.ArrayAppend(ref skillEffectChanges, s);
		}
		
		skillEffectChanges[index].armorAdd += val;
		
		stateArmor += val;
		
		CheckArmor();
		
		return val;
	}
	
	/// <summary>
	/// Takes up to `amount` from the records, soonest-expiring first and the unlimited null-effect
	/// record last, and returns the amount taken. Records of 2 (at tick 5) and 3 (no expiry) with
	/// an amount of 4 give up 2 and 2. Cloning the array copies only references, so the records
	/// themselves change; `stateArmor` is not touched here.
	/// </summary>
	public int RemoveAdditinalArmor(int amount)
	{
		if (amount <= 0)
			return 0;

		if (skillEffectChanges == null)
			return 0;
		
		var dec = 0;
		var copy = (SkillEffectChanges[])skillEffectChanges.Clone();
		Array.Sort(copy, new SkillEffectChangesComparer());
		
		for (int i = 0; i < copy.Length; ++i)
		{
			var e = copy[i].armorAdd;
			if (e == 0)
				continue;
			var d = Mathf.Min(e, amount - dec);
			copy[i].armorAdd -= d;
			dec += d;
			if (dec == amount)
				break;
		}
		
		return dec;
	}
	
	public int GetAdditinalArmor()
	{
		return skillEffectChanges == null ? 0 : skillEffectChanges.Select(e => e.armorAdd).Sum();
	}
	
    /// <summary>
    /// Only logs inconsistencies; no value is corrected.
    /// </summary>
    public void CheckArmor()
    {
        if(stateArmor > IgUnitParams.limitArmor) 
			Debug.LogError("Too high armor " + stateArmor + " unit " + name);
        int add = GetAdditinalArmor();
		if (add < 0)
			Debug.LogError("Negative additional armor " + add + " unit " + name);
        if(baseArmor > maxArmor) 
			Debug.LogError("Too high base armor " + baseArmor + " unit " + name);
    }

	/// <summary>
	/// Evaluates each expression with its variable bound to the running value, so later expressions
	/// see earlier changes. If the first gives 5 for a value of 10, the second sees 15. `name` is
	/// compared with the lower-cased variable name, and any other variable logs an error and reads
	/// as 0. Each result is rounded to the nearest integer.
	/// </summary>
	public static int CalculateExpressionChangeByEffects(int val, string name, IEnumerable<IgExpression> expressions)
	{
		if (expressions == null)
			return val;

		int ch = 0;
		foreach (var exp in expressions)
			ch += Mathf.RoundToInt( exp.Evaluate((vname) => {
					if (vname.ToLower() == name)
						return (float)(val + ch);
					else 
					{
						Debug.LogError("Unknown variable in formula: " + vname);
						return 0.0f;
					}
				} )) ;
		return val + ch;
	}

	/// <summary>
	/// True when the primary skill's current damage exceeds its base damage.
	/// </summary>
	public bool CheckAdditionalDamage()
	{
		if (parms.primary == null)
			return false;
		return parms.primary.actualTargetDamage > parms.primary.target_damage;
	}

	/// <summary>
	/// Counts only effects not tied to ammunition.
	/// </summary>
	public bool CheckAdditionalDamageWithoutAmmo()
	{
		if (parms.primary == null)
			return false;
		return ChangeTargetDamageByEffects(parms.primary.target_damage, IgSkill.Type.Primary, false) > parms.primary.target_damage;
	}

	/// <summary>
	/// Other and Mortal skills are never changed. Secondary skills take only effects from their own
	/// ammunition type, and none at all without `withAmm`.
	/// </summary>
	public int ChangeTargetDamageByEffects(int val, IgSkill.Type t, bool withAmm = true)
	{
		if (skillEffectChanges == null)
			return val;

		switch (t)
		{
			case IgSkill.Type.Other:
			case IgSkill.Type.Mortal:
				return val;

			case IgSkill.Type.SecondaryA:
			{
				if (!withAmm)
					return val;

				return CalculateExpressionChangeByEffects(val, "target_damage", skillEffectChanges.Select(e => 
					e.skillEffect != null && e.skillEffect.skill.ammoSkill.HasValue && e.skillEffect.skill.ammoSkill.Value == IgDatabase.Ammunition.AmmunitionType.WEAPON_SA ? e.skillEffect.skill.targetDamageChange : IgExpression.zero).Where(e => e != IgExpression.zero));
			}

			case IgSkill.Type.SecondaryB:
			{
				if (!withAmm)
					return val;

				return CalculateExpressionChangeByEffects(val, "target_damage", skillEffectChanges.Select(e => 
					e.skillEffect != null && e.skillEffect.skill.ammoSkill.HasValue && e.skillEffect.skill.ammoSkill.Value == IgDatabase.Ammunition.AmmunitionType.WEAPON_SB ? e.skillEffect.skill.targetDamageChange : IgExpression.zero).Where(e => e != IgExpression.zero));
			}

			case IgSkill.Type.Primary:
			default:
			{
				// Primary damage takes every effect that is not tied to ammunition, plus WEAPON
				// ammunition effects when withAmm is set. Other types also land here.
				return CalculateExpressionChangeByEffects(val, "target_damage", skillEffectChanges.Select(e => 
					e.skillEffect != null && (!e.skillEffect.skill.ammoSkill.HasValue || (withAmm && e.skillEffect.skill.ammoSkill.Value == IgDatabase.Ammunition.AmmunitionType.WEAPON)) ? e.skillEffect.skill.targetDamageChange : IgExpression.zero).Where(e => e != IgExpression.zero));
			}
		}
	}

	/// <summary>
	/// Only the primary skill's use cost is changed by effects.
	/// </summary>
	public int ChangeUseCostByEffects(int val, IgSkill.Type type)
	{
		if (skillEffectChanges == null)
			return val;

		if (type != IgSkill.Type.Primary)
			return val;

		return CalculateExpressionChangeByEffects(val, "use_cost", skillEffectChanges.Select(e => 
			e.skillEffect != null ? e.skillEffect.skill.raw.use_cost_change : IgExpression.zero).Where(e => e != IgExpression.zero));
	}

    /// <summary>
    /// Unlike use cost, cooldown changes apply whatever the skill type.
    /// </summary>
    public int ChangeCooldownByEffects(int val)
    {
        if(skillEffectChanges == null)
            return val;

        return CalculateExpressionChangeByEffects(val, "cooldown", skillEffectChanges.Select(e => 
			e.skillEffect != null ? e.skillEffect.skill.raw.cooldown_change : IgExpression.zero).Where(e => e != IgExpression.zero));
    }

	/// <summary>
	/// Orders records by the tick their effect expires. Records without an effect count as never
	/// expiring and sort last.
	/// </summary>
	private class SkillEffectChangesComparer : IComparer<SkillEffectChanges>
	{
		public int Compare(SkillEffectChanges a, SkillEffectChanges b)
		{
			var vua = a.skillEffect == null ? Int32.MaxValue : a.skillEffect.validUntilTick;
			var vub = b.skillEffect == null ? Int32.MaxValue : b.skillEffect.validUntilTick;

			if (vua < vub)
				return -1;
			if (vua > vub)
				return +1;
			return 0;
		}
	}

	#endregion

	#region One of Units Changed

	/// <summary>
	/// Set by any unit's `perceptionState` change and reset when read by `CheckOneOfUnitsChange`.
	/// </summary>
	[DoNotSerialize]
	static bool oneOfUnitsChange = false;

	public static bool CheckOneOfUnitsChange()
	{
		if (!oneOfUnitsChange)
			return false;
		oneOfUnitsChange = false;
		return true;
	}
	#endregion

	#region items

	/// <summary>
	/// Ignored when the index is beyond the unit's slot count. The items array is resized before
	/// writing, and item skills are rebuilt.
	/// </summary>
	public void SetItem(string _name, int index)
    {
        var allSlots = desc.ItemsCount;                     // Всего слотов у юнита

        if (index >= allSlots)
            return;
        
        desc.ResizeItems();
        desc.items[index] = _name;
        parms.UpdateItems(this);
    }

    public void RemoveAllItems()
    {
        desc.items = new string[0];
        parms.items = new IgSkill[0];
    }

	#endregion

	#region Upgradable skills
	
	[SaveGameSerialize]
	public struct SkillFX
	{
		public IgSkill skill;
		public string name;
	}

	/// <summary>
	/// Only FX of continuous skills are kept, so `OnGameDeserialized` can show them again after
	/// loading.
	/// </summary>
	[Serialize]
	private SkillFX[] skillFX;

	public void AddSkillFX(IgSkill skill, string fx)
	{
		resources.OnSkillEffectAdd(skill, fx);
		if (skill.isContinuous)
			IgUtils.ArrayAppend(ref skillFX, new SkillFX(){skill = skill, name = fx});
	}
	
	/// <summary>
	/// Removes the first entry for the skill and notifies resources only if that skill was
	/// recorded.
	/// </summary>
	public void RemoveSkillFX(IgSkill skill)
	{
		if (skillFX == null)
			return;

		var index = Array.FindIndex(skillFX, i => i.skill == skill);
		if (index < 0)
			return;
		
		IgUtils.ArrayRemoveAt(ref skillFX, index);
		resources.OnSkillEffectRemove(skill);
	}
	#endregion

	
	/// <summary>
	/// Returns the first regular skill, then the first item, that can be used on a cell. Returns
	/// null for an out-of-range cell, an invalid coordinate or the unit's own cell.
	/// </summary>
	public IgSkill CanAttackTargetCellSkill(int cellId)
    {
        if (cellId < 0 || cellId >= IgSingletonMonoBehaviour<IgGrid>.i.cellCount)
            return null;
        
		var cellCoord = IgSingletonMonoBehaviour<IgGrid>.i[cellId].coord;
        if (!cellCoord.isValid)
            return null;

        if (cellCoord == coord)
            return null;

        foreach(var s in parms.skills)
            if (s != null && s.useOnCell)
                return s;
        foreach(var s in parms.items)
            if (s != null && s.useOnCell)
                return s;
        return null;
    }

    /// <summary>
    /// A skill is denied when the unit is immune to it or when a current effect may not coexist
    /// with it.
    /// </summary>
    public bool isDeny(IgSkill skill)
    {
        return isImmune(skill) || isOtherSkillsDeny(skill);
    }

    public bool isImmune(IgSkill skill)
    {
        return IgUtils.ArrayContains(parms.raw.immuneSkills, skill.raw);
    }

    /// <summary>
    /// Immunity by exact skill id. It is false when the stat record lists no immunities.
    /// </summary>
    public bool isImmune(string skill)
    {
        return parms.raw.immuneSkills != null && Array.Find(parms.raw.immuneSkills, obj => (obj.id == skill)) != null;
    }

    public bool isOtherSkillsDeny(IgSkill skill)
    {
        foreach(IgCombat.SkillEffect effect in IgSingletonMonoBehaviour<IgCombat>.instance.GetSkillEffects(this))
        {
            if(IgSingletonClassic<IgDatabase>.i.CheckSkillsCoexistence(skill.name, effect.skill.name) == IgDatabase.SkillsCoexistenceMode.Deny)
                return true;
        }

        return false;
    }

	/// <summary>
	/// For example, `Name (Sniper) [uuid]`. The class and uuid parts are left out when unavailable.
	/// </summary>
	public override string ToString()
	{
		StringBuilder b = new StringBuilder(base.name, 64);
		if (this.parms != null && this.parms.raw != null)
			b.Append(" (").Append(this.parms.raw.clas.ToString()).Append(")");
		if (!string.IsNullOrEmpty(uuid))
			b.Append(" [").Append(uuid).Append("]");
		return b.ToString();
	}

    /// <summary>
    /// True if one move step is affordable, or any skill not in cooldown is. With 4 AP, a move cost
    /// of 5 and a skill costing 3, the result is true.
    /// </summary>
    public bool CanAct()
    {
        if(ap >= moveCost)
            return true;

        foreach(var s in parms.skills)
        {
            if(s == null)
                continue;
            if (IgSingletonMonoBehaviour<IgCombat>.i.IsSkillInCooldown(s))
                continue;
            if(ap >= s.actualUseCost)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Units with a zone can cover several cells. Without one, only `coord` counts.
    /// </summary>
    public bool OccupyCell(IgCoord cell)
    {
        if (unitZone == null)
            return coord == cell;
        return unitZone.Check(cell);
    }

    /// <summary>
    /// `coord` follows the new position only when a grid exists.
    /// </summary>
    public void SetupPosition(Vector3 pos)
    {
        transform.position = pos;
        if (IgSingletonMonoBehaviour<IgGrid>.isInstantiated)
        {
            coord = new IgCoord(IgSingletonMonoBehaviour<IgGrid>.instance.RemapToCellId(pos));
        }
    }

    /// <summary>
    /// Snaps to the movement graph node containing `pos`, if there is one.
    /// </summary>
    public void SetupPositionAligned(Vector3 pos)
    {
        var index = IgSingletonMonoBehaviour<BrideRia>.i.graph.FindNodeIndexAt(pos);
        SetupPosition((index < 0) ? pos : IgSingletonMonoBehaviour<BrideRia>.i.graph.GetNodePosition(index));
    }

    public void SetupPositionCoord(IgCoord pos)
    {
        coord = pos;
        if (IgSingletonMonoBehaviour<IgGrid>.isInstantiated)
        {
            transform.position = IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenterWithHeight(pos);
        }
    }
    
	[DoNotSerialize]
	public bool alignToGrid = true;
	[DoNotSerialize]
	public bool drawContour = true;
	[DoNotSerialize]
	public bool checkPositionChanged = true;
    
	/// <summary>
	/// Moves the transform only. `coord` stays as it was until a node is entered or `CheckPosition`
	/// updates it.
	/// </summary>
	public void MoveUnit(Vector3 pos)
    {
        transform.position = pos;
    }

    /// <summary>
    /// Returns true only when the cell actually changes.
    /// </summary>
    public bool OnNodeEnter(IgCoord pos)
    {
        if (pos != coord)
        {
            coord = pos;
            return true;
        }
        
		return false;
    }

	/// <summary>
	/// Reports the first extra return-fire effect found, and whether it comes from an item.
	/// </summary>
	public bool CheckAdditionalReturnFire(out bool byItem)
	{
		byItem = false;

		foreach(var e in IgSingletonMonoBehaviour<IgCombat>.i.GetSkillEffects(this))
		{
			if(e.skill.isAdditionalReturnFire)
			{
				byItem = e.skill.raw.item;
				return true;
			}
		}
		
		return false;
	}
	
	/// <summary>
	/// Ends only the first matching effect, so each call spends one extra return fire.
	/// </summary>
	public void SpendAdditionalReturnFire()
	{
		foreach(var e in IgSingletonMonoBehaviour<IgCombat>.i.GetSkillEffects(this))
		{
			if(e.skill.isAdditionalReturnFire)
			{
				IgSingletonMonoBehaviour<IgCombat>.i.FinishSkillEffect(e);
				return;
			}
		}
	}

	[Serialize]
	public IgLoot loot;

    /// <summary>
    /// Fires the pickup event, then drops the loot at the loot anchor or the cell center. The loot
    /// is cleared, so later calls do nothing.
    /// </summary>
    public void PickupLoot(IgUnit gravedigger)
    {
        if (loot != null)
		{
			BrideRiaEvent.Fire(new BrideRiaEvent.PickupLoot(loot, this, gravedigger));
		
			var anchor = resources.GetAnchor(IgUnitResources.Anchor.Loot);
			var pos = anchor != null ? anchor.transform.position : IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenterWithHeight(coord);
			
            loot.Pickup(pos, gravedigger);
            loot = null;
        }
    }

	[Serialize]
    public LORROTEC.FendeTia.Ai.Units.Behaviours.BehaviourType behaviourType;
    
	[Serialize]
	public bool dummyMode;
    
	[Serialize]
	public string squad;

    #region Localization

	/// <summary>
	/// For example, a statId of `ENM_Dummy` gives `NAME_ENM_DUMMY`.
	/// </summary>
	public static IgLocalizationTag GetNameTag(string statId)
	{
		return new IgLocalizationTag("NAME_" + statId.ToUpper());
	}

	public static IgLocalizationTag GetDescriptionTag(string statId)
	{
		return new IgLocalizationTag("DESC_" + statId.ToUpper());
	}

	public static IgLocalizationTag GetDamageNameTag(string statId)
	{
		return new IgLocalizationTag("NAME_DAMAGE_" + statId.ToUpper());
	}

	public static IgLocalizationTag GetDamageDescTag(string statId)
	{
		return new IgLocalizationTag("DESC_DAMAGE_" + statId.ToUpper());
	}

	#endregion

    #region Patrol
    [Serialize]
    public IgPatrolRoute personalRoute;
    
	[Serialize]
	public IgDestinationPoints destinationPoints;
    #endregion

	[Serialize]
	public bool activeAIMode;

	/// <summary>
	/// When set, `Update` takes the unit's cell from this delegate each frame.
	/// </summary>
	[DoNotSerialize]
	public ActionR<IgCoord> CheckPosition;

	/// <summary>
	/// Integer interpolation rounded down, after an optional delay. From 10 to 4 over 1 s, the
	/// value is 7 after 0.5 s and 8 after 0.25 s (`floor(-1.5)` is -2). `Update` returns false once
	/// the period has passed, leaving the end value.
	/// </summary>
	private class SmoothValueChange
	{
		private int value;
		private int startValue;
		private int endValue;
		private float period;
		private float elapsed;
		private float delay;
		private Action onDelay;

		public SmoothValueChange(int from, int to, float period, float delay, Action onDelay)
		{
			this.onDelay = onDelay;
			this.delay = delay;
			elapsed = 0f;
			this.period = period;
			value = startValue = from;
			endValue = to;
		}

		public int GetValue()
		{
			return value;
		}

		public bool Update(float time)
		{
			elapsed += time;
			if (elapsed < delay)
				return true;
			if (onDelay != null)
			{
				onDelay();
				onDelay = null;
			}
			var passed = elapsed - delay;
			if (passed >= period)
			{
				value = endValue;
				return false;
			}
			value = startValue + Mathf.FloorToInt((endValue - startValue) * passed / period);
			return true;
		}
	}

	public enum ChangePoints
	{
		Action,
		Health,
		ActionMajor,
		HealthMajor,
		Armor,
		Update,
		Cooldown,
		Damage,
		ReturnFire,
	}

	public delegate void ChangePointsEvent(IgUnit unit, int amount, ChangePoints type);

	public enum Class
	{
		Assault,
		Grenade,
		Machinegun,
		Scout,
		Sniper,
		Boss,
		Suicide,
		Medico,
		Everyman,
		Hostage,
		Console,
	}

	public enum Side
	{
		Team1,
		Team2,
	}
}
