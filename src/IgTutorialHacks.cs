/*
 * Keeps the tutorial blocks as one static array of flags, indexed by the Flag enum, with one
 * static property per flag. Each property setter goes through Set, which writes the array and
 * raises OnChangeBlock only when the value really changes. The bulk methods (SetAll, ResetAll,
 * BlockAllCellsInfo, AllowWalk, HideAllButtons) write the array directly and raise the event once
 * at the end. The instance properties flags and storedCell read and write the same static state,
 * so saving an instance snapshots the blocks and loading it puts them back. selectableCell and
 * selectableUnit narrow what the player may pick while the blocks are on.
 */
using System;

/// <summary>
/// Switches that tutorial scripts flip to block parts of the UI and the game. The state is
/// static; an instance stands for it in a mission's save (its flags and selectable cell are the
/// static ones), so a saved tutorial restores its blocks.
/// </summary>
public class IgTutorialHacks
{
	/// <summary>
	/// The order here is load-bearing: SetAll walks blockAllyPathInfo through blockUnitSkillB, and
	/// HideAllButtons walks hideButtonActiveUnit through hideButtonUnitSkillB, so a new flag
	/// changes which bulk step touches it by where it is placed. Count must stay last because it
	/// sizes the array, and saved flag arrays are matched to flags by position.
	/// </summary>
	enum Flag
	{
		blockAllyPathInfo,
		blockAllySelect,
		blockAllyUnitDoubleTapButton,
		blockAllyUnitTapButton,
		blockAllyUnitsSwipeButton,
		blockAttackRange,
		blockAutoSelectAlly,
		blockBury,
		blockCameraMove,
		blockCameraZoom,
		blockCellSelect,
		blockCellsInfo,
		blockCloseAttackInfo,
		blockEnemySelect,
		blockEnemySelector,
		blockEnemyUnitDoubleTapButton,
		blockEnemyUnitTapButton,
		blockHideTaskPanel,
		blockHints,
		blockInactiveSlotMessage,
		blockInactiveUnitAttack,
		blockInput,
		blockInterruptFollow,
		blockLoot,
		blockMissionSave,
		blockMoveByButtons,
		blockMoveCameraByButtons,
		blockNextTurn,
		blockReturnFire,
		blockShop,
		blockSpendActionPoints,
		blockToolTips,
		blockUnitAttack,
		blockUnitItem,
		blockUnitMove,
		blockUnitSelect,
		blockUnitSkillA,
		blockUnitSkillB,
		hideButtonActiveUnit,
		hideButtonTargetUnit,
		hideButtonTeamUnits,
		hideButtonUnitAttack,
		hideButtonUnitItems,
		hideButtonUnitResurrect,
		hideButtonUnitSkillA,
		hideButtonUnitSkillB,
		ignoreOptionsCellsInfo,
		Count
	}

	/// <summary>
	/// One slot per flag before Count, indexed by (int)Flag; every flag starts false.
	/// </summary>
	static bool[] state = new bool[(int)Flag.Count];
	/// <summary>
	/// Backing field for selectableCell and storedCell; null means any cell may be picked.
	/// </summary>
	static IgCoord? cell;

	// Raised when a switch changes, so the views it hides redraw.
	public static event Action OnChangeBlock;
	// Raised when the player tries something that is blocked.
	public static event Action OnTryBlocked;

	// The only unit the player may select or attack while the blocks are on (null: any).
	public static IgUnit selectableUnit;

	/// <summary>
	/// Each of these properties reads its slot through Get and writes it through Set, so assigning
	/// the value a flag already has raises no event.
	/// </summary>
	public static bool blockAllyPathInfo { get { return Get(Flag.blockAllyPathInfo); } set { Set(Flag.blockAllyPathInfo, value); } }
	public static bool blockAllySelect { get { return Get(Flag.blockAllySelect); } set { Set(Flag.blockAllySelect, value); } }
	public static bool blockAllyUnitDoubleTapButton { get { return Get(Flag.blockAllyUnitDoubleTapButton); } set { Set(Flag.blockAllyUnitDoubleTapButton, value); } }
	public static bool blockAllyUnitTapButton { get { return Get(Flag.blockAllyUnitTapButton); } set { Set(Flag.blockAllyUnitTapButton, value); } }
	public static bool blockAllyUnitsSwipeButton { get { return Get(Flag.blockAllyUnitsSwipeButton); } set { Set(Flag.blockAllyUnitsSwipeButton, value); } }
	public static bool blockAttackRange { get { return Get(Flag.blockAttackRange); } set { Set(Flag.blockAttackRange, value); } }
	public static bool blockAutoSelectAlly { get { return Get(Flag.blockAutoSelectAlly); } set { Set(Flag.blockAutoSelectAlly, value); } }
	public static bool blockBury { get { return Get(Flag.blockBury); } set { Set(Flag.blockBury, value); } }
	public static bool blockCameraMove { get { return Get(Flag.blockCameraMove); } set { Set(Flag.blockCameraMove, value); } }
	public static bool blockCameraZoom { get { return Get(Flag.blockCameraZoom); } set { Set(Flag.blockCameraZoom, value); } }
	public static bool blockCellSelect { get { return Get(Flag.blockCellSelect); } set { Set(Flag.blockCellSelect, value); } }
	public static bool blockCellsInfo { get { return Get(Flag.blockCellsInfo); } set { Set(Flag.blockCellsInfo, value); } }
	public static bool blockCloseAttackInfo { get { return Get(Flag.blockCloseAttackInfo); } set { Set(Flag.blockCloseAttackInfo, value); } }
	public static bool blockEnemySelect { get { return Get(Flag.blockEnemySelect); } set { Set(Flag.blockEnemySelect, value); } }
	public static bool blockEnemySelector { get { return Get(Flag.blockEnemySelector); } set { Set(Flag.blockEnemySelector, value); } }
	public static bool blockEnemyUnitDoubleTapButton { get { return Get(Flag.blockEnemyUnitDoubleTapButton); } set { Set(Flag.blockEnemyUnitDoubleTapButton, value); } }
	public static bool blockEnemyUnitTapButton { get { return Get(Flag.blockEnemyUnitTapButton); } set { Set(Flag.blockEnemyUnitTapButton, value); } }
	public static bool blockHideTaskPanel { get { return Get(Flag.blockHideTaskPanel); } set { Set(Flag.blockHideTaskPanel, value); } }
	public static bool blockHints { get { return Get(Flag.blockHints); } set { Set(Flag.blockHints, value); } }
	public static bool blockInactiveSlotMessage { get { return Get(Flag.blockInactiveSlotMessage); } set { Set(Flag.blockInactiveSlotMessage, value); } }
	public static bool blockInactiveUnitAttack { get { return Get(Flag.blockInactiveUnitAttack); } set { Set(Flag.blockInactiveUnitAttack, value); } }
	public static bool blockInput { get { return Get(Flag.blockInput); } set { Set(Flag.blockInput, value); } }
	public static bool blockInterruptFollow { get { return Get(Flag.blockInterruptFollow); } set { Set(Flag.blockInterruptFollow, value); } }
	public static bool blockLoot { get { return Get(Flag.blockLoot); } set { Set(Flag.blockLoot, value); } }
	public static bool blockMissionSave { get { return Get(Flag.blockMissionSave); } set { Set(Flag.blockMissionSave, value); } }
	public static bool blockMoveByButtons { get { return Get(Flag.blockMoveByButtons); } set { Set(Flag.blockMoveByButtons, value); } }
	public static bool blockMoveCameraByButtons { get { return Get(Flag.blockMoveCameraByButtons); } set { Set(Flag.blockMoveCameraByButtons, value); } }
	public static bool blockNextTurn { get { return Get(Flag.blockNextTurn); } set { Set(Flag.blockNextTurn, value); } }
	public static bool blockReturnFire { get { return Get(Flag.blockReturnFire); } set { Set(Flag.blockReturnFire, value); } }
	public static bool blockShop { get { return Get(Flag.blockShop); } set { Set(Flag.blockShop, value); } }
	public static bool blockSpendActionPoints { get { return Get(Flag.blockSpendActionPoints); } set { Set(Flag.blockSpendActionPoints, value); } }
	public static bool blockToolTips { get { return Get(Flag.blockToolTips); } set { Set(Flag.blockToolTips, value); } }
	public static bool blockUnitAttack { get { return Get(Flag.blockUnitAttack); } set { Set(Flag.blockUnitAttack, value); } }
	public static bool blockUnitItem { get { return Get(Flag.blockUnitItem); } set { Set(Flag.blockUnitItem, value); } }
	public static bool blockUnitMove { get { return Get(Flag.blockUnitMove); } set { Set(Flag.blockUnitMove, value); } }
	public static bool blockUnitSelect { get { return Get(Flag.blockUnitSelect); } set { Set(Flag.blockUnitSelect, value); } }
	public static bool blockUnitSkillA { get { return Get(Flag.blockUnitSkillA); } set { Set(Flag.blockUnitSkillA, value); } }
	public static bool blockUnitSkillB { get { return Get(Flag.blockUnitSkillB); } set { Set(Flag.blockUnitSkillB, value); } }
	public static bool hideButtonActiveUnit { get { return Get(Flag.hideButtonActiveUnit); } set { Set(Flag.hideButtonActiveUnit, value); } }
	public static bool hideButtonTargetUnit { get { return Get(Flag.hideButtonTargetUnit); } set { Set(Flag.hideButtonTargetUnit, value); } }
	public static bool hideButtonTeamUnits { get { return Get(Flag.hideButtonTeamUnits); } set { Set(Flag.hideButtonTeamUnits, value); } }
	public static bool hideButtonUnitAttack { get { return Get(Flag.hideButtonUnitAttack); } set { Set(Flag.hideButtonUnitAttack, value); } }
	public static bool hideButtonUnitItems { get { return Get(Flag.hideButtonUnitItems); } set { Set(Flag.hideButtonUnitItems, value); } }
	public static bool hideButtonUnitResurrect { get { return Get(Flag.hideButtonUnitResurrect); } set { Set(Flag.hideButtonUnitResurrect, value); } }
	public static bool hideButtonUnitSkillA { get { return Get(Flag.hideButtonUnitSkillA); } set { Set(Flag.hideButtonUnitSkillA, value); } }
	public static bool hideButtonUnitSkillB { get { return Get(Flag.hideButtonUnitSkillB); } set { Set(Flag.hideButtonUnitSkillB, value); } }
	public static bool ignoreOptionsCellsInfo { get { return Get(Flag.ignoreOptionsCellsInfo); } set { Set(Flag.ignoreOptionsCellsInfo, value); } }

	// The only cell the player may pick (null: any).
	public static IgCoord? selectableCell
	{
		get { return cell; }
		set
		{
			// Unlike the flag setters, this raises OnChangeBlock even when the same cell is
			// assigned again.
			cell = value;
			Changed();
		}
	}

	// The snapshot a mission saves.
	public bool[] flags
	{
		// A copy is returned, so the saved array does not follow later changes to the live flags.
		get { return (bool[])state.Clone(); }
		set
		{
			// A missing snapshot leaves the current flags as they are and raises no event.
			if (value == null)
				return;
			// Only the overlapping prefix is copied. For example, a saved array of 40 values sets
			// the first 40 flags and leaves the rest untouched, and a longer array has its extra
			// values ignored.
			Array.Copy(value, state, Math.Min(value.Length, state.Length));
			Changed();
		}
	}

	/// <summary>
	/// The setter goes through selectableCell rather than the field, so restoring a save also
	/// raises OnChangeBlock.
	/// </summary>
	public IgCoord? storedCell
	{
		get { return cell; }
		set { selectableCell = value; }
	}

	static bool Get(Flag f)
	{
		return state[(int)f];
	}

	static void Set(Flag f, bool value)
	{
		// Skipping an unchanged value keeps listeners from redrawing for nothing.
		if (state[(int)f] == value)
			return;
		state[(int)f] = value;
		Changed();
	}

	static void Changed()
	{
		// The event is null while nothing has subscribed, so it is checked before it is raised.
		if (OnChangeBlock != null)
			OnChangeBlock();
	}

	/// <summary>
	/// Turns every block on; the script then allows what the step needs.
	/// </summary>
	public static void SetAll()
	{
		// Every flag in the range is set to true except blockInput, which is set to false even if
		// it was on, so input itself stays usable. The hide-button flags, ignoreOptionsCellsInfo,
		// the selectable cell and the selectable unit are left as they are.
		for (Flag f = Flag.blockAllyPathInfo; f <= Flag.blockUnitSkillB; ++f)
			state[(int)f] = f != Flag.blockInput;
		Changed();
	}

	/// <summary>
	/// Clears every switch; a mission starts this way.
	/// </summary>
	public static void ResetAll()
	{
		// Clears every flag, the hide-button ones included, and both selection limits; the cell
		// field is written directly so that only the one event at the end is raised.
		for (int i = 0; i < state.Length; ++i)
			state[i] = false;
		cell = null;
		selectableUnit = null;
		Changed();
	}

	/// <summary>
	/// Hides (or shows) the cell overlays: cell info, ranges, paths and the enemy selector.
	/// </summary>
	public static void BlockAllCellsInfo(bool block = true)
	{
		// These five flags are written directly, so OnChangeBlock is raised once even when none of
		// them changed.
		state[(int)Flag.blockCellsInfo] = block;
		state[(int)Flag.blockAttackRange] = block;
		state[(int)Flag.blockCloseAttackInfo] = block;
		state[(int)Flag.blockAllyPathInfo] = block;
		state[(int)Flag.blockEnemySelector] = block;
		Changed();
	}

	/// <summary>
	/// Lets the player pick a cell and walk there.
	/// </summary>
	public static void AllowWalk()
	{
		// Only these four flags are cleared. Any other block, such as blockInput or
		// blockCameraMove, stays as it was.
		state[(int)Flag.blockUnitMove] = false;
		state[(int)Flag.blockCellSelect] = false;
		state[(int)Flag.blockAllySelect] = false;
		state[(int)Flag.blockAllyPathInfo] = false;
		Changed();
	}

	public static void HideAllButtons()
	{
		// Sets every flag from hideButtonActiveUnit through hideButtonUnitSkillB; there is no
		// matching method to show them again, so each must be cleared through its own property or
		// by ResetAll.
		for (Flag f = Flag.hideButtonActiveUnit; f <= Flag.hideButtonUnitSkillB; ++f)
			state[(int)f] = true;
		Changed();
	}

	/// <summary>
	/// Called by the UI when it refuses an action because of a block.
	/// </summary>
	public static void TryBlocked()
	{
		// Only raises the event for listeners, such as a hint or a sound; no flag changes.
		if (OnTryBlocked != null)
			OnTryBlocked();
	}

	public static bool IsUnitAttackBlocked(IgUnit unit)
	{
		// Attack is blocked outright by blockUnitAttack, or by a selectable unit other than this
		// one. For example, with blockUnitAttack false and selectableUnit set to A, unit B is
		// blocked and A is not; with selectableUnit null, only blockUnitAttack decides.
		return blockUnitAttack || (selectableUnit != null && unit != selectableUnit);
	}
}
