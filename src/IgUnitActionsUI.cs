/*
 * Builds and refreshes the combat HUD around the active ally and the targeted cell. It fills a
 * left panel with the ally's portrait, team portraits, its secondary B skill and its items, and a
 * right panel with the target's portrait and the attack, secondary A and resurrect skills.
 * LateUpdate rebuilds each side only when something it tracks changes: modification tags, visual
 * health and action points, the tutorial block mask, the busy state, the target cell, or a forced
 * refresh from UpdateRequired. The SetupUnitButton, SetupNoUnitButton, SetupDeadUnitButton and
 * SetupSkillButton helpers configure individual buttons. The leftSkills and rightSkills lists
 * record which skill sits in which visible slot for the public getters.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class IgUnitActionsUI : MonoBehaviour {
	/// <summary>
	/// Skill slots are filled from index 0 upward in the order LateUpdate adds skills, so a
	/// button's index equals its skill's index in leftSkills or rightSkills.
	/// </summary>
	public IgUnitActionButton[] leftSkillButtons;
	public IgUnitActionButton[] rightSkillButtons;
	/// <summary>
	/// Holds portraits of the other living team members. It needs at least team length minus one
	/// entries, because LateUpdate indexes it with a running counter.
	/// </summary>
	public IgUnitActionButton[] teamButtons;
	public IgUnitActionButton allyButton;
	public IgUnitActionButton enemyButton;

	public UIPanelBase leftPanel;
	public UIPanelBase rightPanel;
	public IgHUDPanel leftPanelBack;
	public IgHUDPanel rightPanelBack;

	public SpriteText allyHpValue;
	public IgArcBar allyHp;
	public SpriteText enemyHpValue;
	public IgArcBar enemyHp;
	public SpriteText allyArmorValue;
	public SpriteText enemyArmorValue;
	public SpriteBase unitSelectorBack;

	/// <summary>
	/// Compared against the absolute horizontal component of a swipe shift. Smaller swipes are
	/// reported as not handled.
	/// </summary>
	public float swipeThreshold = 10.0f;

	/// <summary>
	/// LateUpdate chooses BringInImmediate over the animated BringIn while this is true. It sets
	/// the flag back to true after any rebuild that has an active ally, so only the first
	/// appearance can animate.
	/// </summary>
	public bool showPanelsImmediate = true;

	/// <summary>
	/// Bundles the arguments for SetupSkillButton. An item value of -1 marks a plain skill, and any
	/// other value is an index into the owner's items array that TryUseItem receives.
	/// </summary>
	class SSP
	{
		public IgUnit owner;
		public IgSkill skill;
		public IgUnit target;
		public IgCoord cell;
		public int item = -1;
	}

	/// <summary>
	/// Parallel to the button arrays and cleared at the start of each rebuild of that side.
	/// GetLeftButtonSkill and GetRightButtonSkill read from them.
	/// </summary>
	readonly List<IgSkill> leftSkills = new List<IgSkill>();
	readonly List<IgSkill> rightSkills = new List<IgSkill>();

	/// <summary>
	/// Last seen visual values, used for change detection. UpdateRequired also puts -1 here before
	/// the next comparison.
	/// </summary>
	int allyVisualHealth = -1;
	int enemyVisualHealth = -1;
	int allyVisualActionPoints = -1;
	int enemyVisualActionPoints = -1;

	/// <summary>
	/// Only stores the flag. The panels are dismissed or rebuilt by the next LateUpdate.
	/// </summary>
	public void Show(bool show)
	{
		this.show = show;
	}
	
	void Start()
	{
		// Any options change resets all change-detection state, so both panels are rebuilt on the
		// following frame.
		IgSingletonClassic<BrideRiaOptions>.i.OnChangeOptions += UpdateRequired;
	}

	void OnDestroy()
	{
		// Unsubscribes the same handler so the options singleton does not keep calling a destroyed
		// component.
		IgSingletonClassic<BrideRiaOptions>.i.OnChangeOptions -= UpdateRequired;
	}

	/// <summary>
	/// Actions count as blocked while the game reports attackers or while the active ally is not
	/// idling. With no active ally, only the attacker check applies.
	/// </summary>
	static bool IsActionsBlocked()
	{
		if (IgSingletonMonoBehaviour<BrideRia>.i.HasAttackers())
			return true;
		
		var activeAlly = IgSingletonMonoBehaviour<IgCombat>.i.activeAlly;
		if (activeAlly != null)
		{
			if (!activeAlly.IsIdling())
				return true;
		}

		return false;
	}

	/// <summary>
	/// Packs the flags into bits in argument order. For example, (true, false, true) gives 1 | 4 =
	/// 5. The result is only compared with the previous frame's mask, so the argument order just
	/// has to stay fixed between calls.
	/// </summary>
	static int MakeBlockedMask(params bool[] flags)
	{
		int mask = 0;
		int bit = 1;
		foreach (var flag in flags) {
            if (flag)
				mask |= bit;
            bit *= 2;
		}
		return mask;
	}

	bool show = true;
	IgCoord lastCell = IgCoord.invalid;

	/// <summary>
	/// Runs after other updates each frame. The left side is refreshed when ally-related state
	/// changes, and the right side when ally or enemy state changes.
	/// </summary>
	void LateUpdate()
	{
		if (LevelSerializer.IsDeserializing)
			return;
		
		var game = IgSingletonMonoBehaviour<BrideRia>.i;

		// Does nothing before the game reaches the COMBAT state or while the game singleton is
		// missing.
		if (!game || game.gameState < BrideRiaState.COMBAT)
			return;

		// When hidden, the panels are dismissed and every cache is reset, so showing the HUD again
		// forces a full rebuild.
		if (!show)
		{
			if (leftPanelVisible)
			{
				leftPanel.DismissImmediate();
				leftPanelVisible = false;
			}
				
			if (rightPanelVisible)
			{
				rightPanel.DismissImmediate();
				rightPanelVisible = false;
			}

			UpdateRequired();
			return;
		}

		// Any tutorial flag that flips between frames changes this mask, which makes the ally side
		// rebuild.
		int blocked = MakeBlockedMask(
            IgTutorialHacks.blockUnitAttack, 
            IgTutorialHacks.blockInactiveUnitAttack, 
            IgTutorialHacks.blockUnitSkillA, 
            IgTutorialHacks.blockUnitSkillB, 
            IgTutorialHacks.blockUnitItem, 
            IgTutorialHacks.blockAllyUnitsSwipeButton,
            IgTutorialHacks.blockAllyUnitTapButton, 
            IgTutorialHacks.blockAllyUnitDoubleTapButton, 
            IgTutorialHacks.blockEnemyUnitTapButton,
            IgTutorialHacks.blockEnemyUnitDoubleTapButton,
            IgTutorialHacks.blockAllySelect,
            IgTutorialHacks.blockEnemySelect,
            IgTutorialHacks.hideButtonUnitAttack,
            IgTutorialHacks.hideButtonUnitSkillA,
            IgTutorialHacks.hideButtonUnitSkillB,
            IgTutorialHacks.hideButtonUnitItems,
            IgTutorialHacks.hideButtonActiveUnit,
            IgTutorialHacks.hideButtonTeamUnits,
            IgTutorialHacks.hideButtonTargetUnit
      );

        var activeAlly = game.combat.activeAlly;

		bool updateAlly = allyTag.Update(activeAlly) || (blocked != this.blocked) || needUpdate;

		if (UpdateVisualHealth(activeAlly, ref allyVisualHealth))
			updateAlly = true;

		if(UpdateVisualActionPoints(activeAlly, ref allyVisualActionPoints))
			updateAlly = true;

		// A change in the busy state also rebuilds the ally side, so the greyed-out state of skill
		// buttons follows it.
		bool busy = IsActionsBlocked();

		this.blocked = blocked;

		if (busy != wasBusy)
		{
			updateAlly = true;
			wasBusy = busy;
		}

		var targetCell = game.combat.targetCell;
		var activeEnemy = game.combat.targetEnemy;

		// After UpdateRequired, lastCell is invalid, so this compares as changed on the next
		// frame.
		bool targetCellChanged = lastCell != targetCell;

		// The left side also depends on the target cell, because resurrect items aim at the
		// targeted cell and unit.
		if (updateAlly || targetCellChanged)
		{
			bool leftPanelNeeded = false;
			leftSkills.Clear();
			if (activeAlly != null)
			{
				if (!leftPanelVisible)
				{
					if (showPanelsImmediate)
						leftPanel.BringInImmediate();
					else
						leftPanel.BringIn();
					leftPanelVisible = true;
				}


				var visibility = false;
				// visibility drives whether the ally health bar, health text and armor text render
				// below.
				if (!IgTutorialHacks.hideButtonActiveUnit && activeAlly != null)
				{
                    visibility = true;
					SetupUnitButton(
						allyButton, 
						activeAlly, 
						true,
						false,
						(u) => {
							if (IgTutorialHacks.blockAllyUnitTapButton)
				                IgTutorialHacks.TryBlocked();
							else
								IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(u)); 
						}, 
						(u) => {
							if (IgTutorialHacks.blockAllyUnitDoubleTapButton)
								IgTutorialHacks.TryBlocked();
							else
								IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitInfo(u);
						}, 
						SwipeUnitsMain
					);
					leftPanelNeeded = true;
				}
				else
				{
                    visibility = false;
					allyButton.Show(false);
				}

				allyHp.SetRenderableRecursively(visibility);
				allyHp.value = activeAlly.visualHealthRatio;
				allyHp.color = IgSingletonMonoBehaviour<IgCombatUI>.i.HealthColor(activeAlly.visualHealthRatio);
				allyHp.Update();
				allyHpValue.SetRenderableRecursively(visibility && activeAlly.alive);
				allyHpValue.Text = activeAlly.visualHealth.ToString();
				allyArmorValue.SetRenderableRecursively(visibility && activeAlly.alive && activeAlly.actualArmor > 0);
				allyArmorValue.Text = activeAlly.actualArmor.ToString();

				int i = 0;
				// Team portraits appear only on the Team1 turn. Iterating from selfIndex + 1
				// around the array lists teammates after the active ally. For example, with 4
				// units and selfIndex 2, j = 1..3 yields indices 3, 0, 1.
				if (game.combat.side == IgUnit.Side.Team1 && !IgTutorialHacks.hideButtonTeamUnits)
				{
					var team = game.combat.playerTeam;
					int selfIndex = Array.IndexOf(team, activeAlly);
					for (int j = 1; j < team.Length; j++)
					{
						var unitMini = team[(selfIndex + j) % team.Length];

						if (!unitMini.completelyDead)
						{
							SetupUnitButton(
								teamButtons[i++],
								unitMini, 
								true, 
								true, 
								(u) => {
									// The cast makes the comparison use UnityEngine.Object
									// equality. Selection is allowed when no block applies or when
									// this is the one unit the tutorial allows.
									if (!IgTutorialHacks.blockAllySelect || (UnityEngine.Object)IgTutorialHacks.selectableUnit == u)
										IgSingletonMonoBehaviour<BrideRia>.i.SelectAlly(u, true);
                                    else
                                        IgTutorialHacks.TryBlocked();
								}, 
								(u) => {
									if (!IgTutorialHacks.blockAllyUnitDoubleTapButton)
									{
										if (!IgTutorialHacks.blockAllySelect || (UnityEngine.Object)IgTutorialHacks.selectableUnit == u)
											IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitInfo(u);
										else
											IgTutorialHacks.TryBlocked();
									}
									else
									{
                                        IgTutorialHacks.TryBlocked();
                                    }
								}, 
								SwipeUnitsMini
							);
						}
					}
				}

				// The selector backdrop appears only when at least one teammate button was filled.
				unitSelectorBack.SetRenderableRecursively(i != 0);

				// Slots left over from the previous rebuild are hidden.
				for (; i < teamButtons.Length; i++)
					teamButtons[i].Show(false);

				if (!IgTutorialHacks.hideButtonUnitSkillB)
				{
					var ssp = new SSP { skill = activeAlly.parms.secondaryB, target = activeAlly, cell = activeAlly.coord };

					// The slot index is the current skill count, so a skill SetupSkillButton
					// rejects (null skill or dead owner) leaves no gap. The next skill reuses the
					// slot.
					if (SetupSkillButton(ssp, leftSkillButtons[leftSkills.Count], busy || IgTutorialHacks.blockUnitSkillB))
						leftSkills.Add(activeAlly.parms.secondaryB);
				}

				if (!IgTutorialHacks.hideButtonUnitItems)
				{
					for (int itemIndex = 0; itemIndex < activeAlly.parms.items.Length; itemIndex++)
					{
						var ssp = new SSP { item = itemIndex, owner = activeAlly, skill = activeAlly.parms.items[itemIndex], target = activeAlly, cell = activeAlly.coord };

						// Resurrect items target the selected enemy and cell instead of the ally
						// itself.
						if (ssp.skill != null && ssp.skill.isResurrect)
						{
							ssp.target = activeEnemy;
							ssp.cell = targetCell;
						}

						if (SetupSkillButton(ssp, leftSkillButtons[leftSkills.Count], busy || IgTutorialHacks.blockUnitItem))
							leftSkills.Add(activeAlly.parms.items[itemIndex]);
					}
				}

				if (leftSkills.Count > 0)
					leftPanelNeeded = true;

				// The backdrop mesh is sized to the number of filled skill slots.
				leftPanelBack.UpdateMesh(leftSkills.Count);
				for (int j = leftSkills.Count; j < leftSkillButtons.Length; j++)
					leftSkillButtons[j].Show(false);
			}

			// The left panel stays up only when there is an ally and at least one portrait or
			// skill was shown.
			if (activeAlly == null || !leftPanelNeeded)
			{
				if (leftPanelVisible)
				{
					leftPanel.DismissImmediate();
					leftPanelVisible = false;
				}
			}
		}

		// The enemy side has its own change detection. It is also redone below whenever the ally
		// side changed.
		bool updateEnemy = enemyTag.Update(activeEnemy) || targetCellChanged;

		if (UpdateVisualHealth(activeEnemy, ref enemyVisualHealth))
			updateEnemy = true;

		if (UpdateVisualActionPoints(activeEnemy, ref enemyVisualActionPoints))
			updateEnemy = true;

		if (updateAlly || updateEnemy)
		{
			bool rightPanelNeeded = false;
			rightSkills.Clear();
			if (activeAlly != null)
			{
				if (!rightPanelVisible)
				{
					if (showPanelsImmediate)
						rightPanel.BringInImmediate();
					else
						rightPanel.BringIn();
					rightPanelVisible = true;
				}

				// A resurrectable body is looked up only when the cell holds no unit, so a living
				// unit always takes precedence.
				var deadUnit = game.FindUnitInCell(targetCell) == null ? game.FindResurrectUnitInCell(targetCell) : null;

				// The target portrait has four cases: hidden by the tutorial, a unit, a dead body,
				// or an empty cell. Only the unit case keeps health display on.
				bool enemyHpValueVisible = true;
				if (IgTutorialHacks.hideButtonTargetUnit)
				{
					enemyHpValueVisible = false;
					enemyButton.Show(false);
				}
				else if (activeEnemy != null)
				{
					enemyHpValueVisible = true;
					SetupUnitButton(
						enemyButton, 
						activeEnemy,
						false,
						false, 
						(u) => { 
							if (IgTutorialHacks.blockEnemyUnitTapButton)
								IgTutorialHacks.TryBlocked();
							else
								IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(u)); 
						}, 
						(u) => {
							if (IgTutorialHacks.blockEnemyUnitDoubleTapButton)
								IgTutorialHacks.TryBlocked();
							else
								IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitInfo(u);
						},
						null
					);
					rightPanelNeeded = true;
				}
				else if (deadUnit != null)
				{
					enemyHpValueVisible = false;
					SetupDeadUnitButton(enemyButton, targetCell, (c) => {
							if (c.isValid && !IgTutorialHacks.blockEnemyUnitTapButton)
								IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenter(c))); 
							else
								IgTutorialHacks.TryBlocked();
						}
                    );
					rightPanelNeeded = true;
				}
				else
				{
					enemyHpValueVisible = false;
					SetupNoUnitButton(enemyButton, targetCell, (c) => {
							if (c.isValid && !IgTutorialHacks.blockEnemyUnitTapButton)
								IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenter(c))); 
							else
								IgTutorialHacks.TryBlocked();
						}
					);
					rightPanelNeeded = true;
				}

				// With a body in the cell, attack and skill A are skipped, leaving resurrect as
				// the only right-side skill.
				if (deadUnit == null && !IgTutorialHacks.hideButtonUnitAttack)
				{
					var ssp = new SSP { skill = activeAlly.parms.primary, target = activeEnemy, cell = targetCell };

					// Attack blocking is checked per target, unlike the other skill blocks.
					if (SetupSkillButton(ssp, rightSkillButtons[rightSkills.Count], busy || IgTutorialHacks.IsUnitAttackBlocked(activeEnemy)))
						rightSkills.Add(activeAlly.parms.primary);
				}

				if (deadUnit == null && !IgTutorialHacks.hideButtonUnitSkillA)
				{
					var ssp = new SSP { skill = activeAlly.parms.secondaryA, target = activeEnemy, cell = targetCell };

					if (SetupSkillButton(ssp, rightSkillButtons[rightSkills.Count], busy || IgTutorialHacks.blockUnitSkillA))
						rightSkills.Add(activeAlly.parms.secondaryA);
				}

				if (!IgTutorialHacks.hideButtonUnitResurrect && activeAlly.parms.resurrect != null && deadUnit != null)
				{
					var ssp = new SSP { skill = activeAlly.parms.resurrect, cell = targetCell };

					if (SetupSkillButton(ssp, rightSkillButtons[rightSkills.Count], busy))
						rightSkills.Add(activeAlly.parms.resurrect);
				}

				if (rightSkills.Count > 0)
					rightPanelNeeded = true;

				rightPanelBack.UpdateMesh(rightSkills.Count);
				for (int j = rightSkills.Count; j < rightSkillButtons.Length; j++)
					rightSkillButtons[j].Show(false);

				// Health and armor are shown only for an existing target whose portrait case
				// allows it. Otherwise all three widgets are hidden.
				if (activeEnemy && enemyHpValueVisible)
                {	
					Util.SetActiveSafe(enemyHp.gameObject, true);
					enemyHp.value = activeEnemy.visualHealthRatio;
					enemyHp.color = IgSingletonMonoBehaviour<IgCombatUI>.i.HealthColor(activeEnemy.visualHealthRatio);
					enemyHp.Update();
					enemyHpValue.SetRenderableRecursively(true);
					enemyHpValue.Text = activeEnemy.visualHealth.ToString();
					enemyArmorValue.SetRenderableRecursively(activeEnemy.actualArmor > 0);
					enemyArmorValue.Text = activeEnemy.actualArmor.ToString();
				}
				else
				{
					Util.SetActiveSafe(enemyHp.gameObject, false);
					enemyHpValue.SetRenderableRecursively(false);
					enemyArmorValue.SetRenderableRecursively(false);
				}
			}

			// The right panel is dismissed when there is no ally or nothing was placed on it.
			if (activeAlly == null || !rightPanelNeeded)
			{
				if (rightPanelVisible)
				{
					rightPanel.DismissImmediate();
					rightPanelVisible = false;
				}
			}
		}

		// After the first rebuild with an ally, later panel appearances skip the animation.
		if (updateAlly || updateEnemy)
		{
			if (activeAlly != null)
				showPanelsImmediate = true;
		}

		// These are stored last so that this frame's comparisons used the previous values.
		lastCell = targetCell;
		needUpdate = false;
	}

	/// <summary>
	/// The icon name is the unit's statId plus a round suffix, with a smaller variant for team
	/// portraits. AP is hidden for dead units, for bosses that are not mini bosses, and when the
	/// raw params set hide_ap. A unit that is dead but not completely dead shows its death
	/// countdown as a cooldown.
	/// </summary>
	void SetupUnitButton(IgUnitActionButton btn, IgUnit _unit, bool allyUnit, bool small, Action<IgUnit> _tapAction, Action<IgUnit> _doubleTapAction, Func<Vector3, bool> _swipeAction)
	{
		btn.Show(true);
		var icon = _unit.statId + (small? "_ROUND SM": "_ROUND");
		var gradColor = IgSingletonMonoBehaviour<IgIconsManager>.instance.CharacterGradientColor(_unit.parms.clas);
        
		bool showAP = _unit.alive;
		if (_unit.isBoss && !_unit.isMiniBoss)
			showAP = false;

		if (_unit.parms.raw.hide_ap)
			showAP = false;
		
        btn.SetupIcon(IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(icon));
		btn.SetupIconColor(gradColor);
		// An alive unit gets a full icon ratio and a dead one gets 0.
		btn.SetupIconRatio(_unit.alive? 1.0f: 0.0f);
		btn.SetupAP(showAP, Mathf.Max(_unit.visualActionPoints, 0), !_unit.CanAct());
		btn.ShowCooldown((_unit.dead && !_unit.completelyDead)? _unit.deathCountdown : 0);
		btn.SetupType(_unit.isBoss ? "Boss": string.Empty);
		btn.SetupActions(
			() => _tapAction(_unit),
            () => _doubleTapAction(_unit),
			_swipeAction
        );
	}

	/// <summary>
	/// Uses an empty-cell icon named after the current mission pack. Without a mission or pack, it
	/// falls back to the TUTOR pack identifier. Double tap does nothing and swipe is disabled.
	/// </summary>
	void SetupNoUnitButton(IgUnitActionButton btn, IgCoord _cell, Action<IgCoord> _tapAction)
	{
		string icon = string.Empty;
		if (IgSingletonMonoBehaviour<BrideRia>.i.missionParams.mission != null && IgSingletonMonoBehaviour<BrideRia>.i.missionParams.mission.pack != null)
		{
            icon = "EMPTY_" + IgSingletonMonoBehaviour<BrideRia>.i.missionParams.mission.pack.ident + "_ROUND";
        }
        else
		{
            icon = "EMPTY_" + IgDatabase.MissionPack.Ident.TUTOR + "_ROUND";
		}

		btn.Show(true);
		btn.SetupIcon(IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(icon));
		btn.SetupIconColor(IgSingletonMonoBehaviour<IgIconsManager>.i.Empty);
		btn.SetupIconRatio(1.0f);
		btn.SetupAP(false, 0, false);
		btn.ShowCooldown(0);
		btn.SetupActions(
			() => _tapAction(_cell),
            () => {},
			null
        );
		btn.SetupType(string.Empty);
	}

	/// <summary>
	/// The tap handler receives the cell rather than a unit, because no unit object is at hand for
	/// a body.
	/// </summary>
	void SetupDeadUnitButton(IgUnitActionButton btn, IgCoord _cell, Action<IgCoord> _tapAction )
	{
		var icon = "DEAD_BODY_ROUND";

		btn.Show(true);
		btn.SetupIcon(IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(icon));
		btn.SetupIconColor(IgSingletonMonoBehaviour<IgIconsManager>.i.CharacrerDeadBody);
		btn.SetupIconRatio(1.0f);
		btn.SetupAP(false, 0, false);
		btn.ShowCooldown(0);
		btn.SetupActions(
			() => _tapAction(_cell),
			() => {},
			null
		);
		btn.SetupType(string.Empty);
	}

	/// <summary>
	/// Returns false without touching the button when the skill is null or its owner is missing or
	/// dead. The caller then leaves the slot for the next skill and hides unused slots afterwards.
	/// Returns true once the button is shown and wired.
	/// </summary>
	bool SetupSkillButton(SSP ssp, IgUnitActionButton btn, bool blocked)
	{
		if (ssp.skill != null && ssp.skill.owner != null && ssp.skill.owner.alive)
		{
			var combat = IgSingletonMonoBehaviour<BrideRia>.instance.combat;
			btn.Show(true);

			string icon;
			if (ssp.skill.type == IgSkill.Type.Primary)
			{
				bool extra;
				// Two checks are combined into a mask: extra damage without ammo is 2 and return
				// fire is 1. For example, both true gives 3 and the combined bonus icon, and
				// neither gives the plain attack icon.
				int mask = (ssp.skill.owner.CheckAdditionalDamageWithoutAmmo()? 2: 0) | (ssp.skill.owner.CheckAdditionalReturnFire(out extra)? 1: 0);
				switch (mask)
				{
				case 3: icon = "bonus_return_fire_dmg_attack"; break;
				case 2: icon = "bonus_dmg_attack"; break;
				case 1: icon = "bonus_return_fire_attack"; break;
				default: icon = "attack"; break;
				}
			}
			else
			{
				icon = ssp.skill.id;
			}

            string background;
			// Item slots get their own background even for self-use items. Otherwise self-targeted
			// and resurrect skills share one background and the rest use the enemy one.
			if (ssp.item != -1)
				background = "back_on_item";
			else if (ssp.skill.useOnSelf || ssp.skill.isResurrect)
				background = "back_on_self";
			else
				background = "back_on_enemy";

			btn.SetupIcon(IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(icon), IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(background));

			bool highlight = false;
            // AP cost is shown only for skills that cost something. A running cooldown replaces it
            // with the turn count.
            bool showAP = ssp.skill.actualUseCost != 0;
			int cooldown = 0;

			var flags = IgSingletonMonoBehaviour<IgCombat>.i.CanUseSkill(ssp.skill, ssp.target, ssp.cell);

			// A non-null tooltip means CanUseSkill reported some reason the skill cannot be used
			// now. It is shown when the unusable button is tapped.
			var notAvailable = IgCombatUI.CantUseSkillTooltip(flags, ssp.skill);

			if ((flags & IgCombat.CantUseSkill.Cooldown) != 0)
			{
				cooldown = combat.CooldownTurnsLeft(ssp.skill);
				showAP = false;
			}

			if ((flags & IgCombat.CantUseSkill.NotEnoughAP) != 0)
			{
				highlight = true;
			}

			if (blocked)
			{
				highlight = true;
			}

            // Passed as the button's second action. It shows or hides the long skill info, but
            // only when the guide allows skill info and the info window exists.
            Action<bool> infoAvailable = (show) => {
                if(!IgGuideDialog.IsSkillInfoAvailable())
					return;

                if (!IgUnitInfoLong.isInstantiated)
                    return;

                if(show)
				    IgUnitInfoLong.instance.StandartShow(btn.gameObject.transform.position, ssp.skill, false);
			    else
				    IgUnitInfoLong.instance.StandartHide();
            };

			btn.ShowCooldown(cooldown);
			btn.SetupAP(showAP, ssp.skill.actualUseCost, highlight);
            // Blocked buttons are dimmed and ignore taps but still expose skill info.
            if (blocked)
			{
                btn.SetupIconRatio(0.0f);
				btn.SetupActions(() => {
					},
					infoAvailable, // Вообще-то не должно быть доступно в блокированном состоянии, но так надо по геймдизайну
					null
				);
			}
			else if (notAvailable != null)
			{
				btn.SetupIconRatio(0.0f);
				btn.SetupActions(() => IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitBalloon(ssp.skill.owner, notAvailable), infoAvailable, null);
			}
			else
			{
				btn.SetupIconRatio(1.0f);
                
                if (ssp.skill.id == "w_mex_boss_machinegun_1")
                {
                    btn.SetupActions(() => IgBossStuff.DesperadoPrimaryTest(ssp.skill.owner), infoAvailable, null);
                }
                else if (ssp.skill.id == "w_mex_boss_machinegun_2")
                {
                    btn.SetupActions(() => IgBossStuff.DesperadoSecondaryATest(ssp.skill.owner), infoAvailable, null);
                }
                else if (ssp.skill.id == "w_mex_boss_machinegun_3")
                {
                    btn.SetupActions(() => IgBossStuff.DesperadoSecondaryB(ssp.skill.owner), infoAvailable, null);
                }

                if (ssp.skill.id == "w_sam_boss_assault_3")
                {
                    btn.SetupActions(() => IgBossStuff.AdenAngerHealth(ssp.skill.owner), infoAvailable, null);
                }
                else if (ssp.item != -1)
				{
					// Busy state is checked again at tap time, because the button wiring is
					// refreshed only when LateUpdate rebuilds the panel.
					btn.SetupActions(() => {
							if (!IsActionsBlocked())
							{
								combat.TryUseItem(ssp.owner, ssp.item);
							}
						}, 
						infoAvailable,
						null
					);
				}
				else
				{
					btn.SetupActions(() => {
							if (!IsActionsBlocked())
							{
								combat.TryUseSkill(ssp.skill, ssp.target, ssp.cell);
							}
						}, 
						infoAvailable,
						null
					);
				}
			}

			return true;
		}
		return false;
	}

	/// <summary>
	/// Swipes on the active ally portrait. When the tutorial blocks swiping, the swipe is reported
	/// as not handled.
	/// </summary>
	bool SwipeUnitsMain(Vector3 shift)
	{
		if (IgTutorialHacks.blockAllyUnitsSwipeButton)
		{
			IgTutorialHacks.TryBlocked();
			return false;
		}
		return SwipeUnits(shift, true);
	}

    /// <summary>
    /// The same as SwipeUnitsMain, but for team portraits, which swipe in the opposite direction.
    /// </summary>
    bool SwipeUnitsMini(Vector3 shift)
	{
		if (IgTutorialHacks.blockAllyUnitsSwipeButton)
		{
			IgTutorialHacks.TryBlocked();
			return false;
		}
		return SwipeUnits(shift, false);
	}

    /// <summary>
    /// Direction is (shift.x &lt; 0) == main. For example, shift.x = -15 with the default threshold
    /// of 10 passes true for the main portrait and false for a team portrait. Shifts under the
    /// threshold return false and do nothing.
    /// </summary>
    bool SwipeUnits(Vector3 shift, bool main)
	{
		if (Mathf.Abs(shift.x) < swipeThreshold)
			return false;
		IgCombatUI.SwipeUnits((shift.x < 0.0f) == main);
		return true;
	}

	/// <summary>
	/// Resets every cached value and flag, so both panels are rebuilt on the next LateUpdate that
	/// gets past its early returns.
	/// </summary>
	public void UpdateRequired()
	{
		allyTag = IgModTag.zero;
		enemyTag = IgModTag.zero;
		lastCell = IgCoord.invalid;
		allyVisualHealth = -1;
		enemyVisualHealth = -1;
		allyVisualActionPoints = -1;
		enemyVisualActionPoints = -1;
		needUpdate = true;
	}

	/// <summary>
	/// Reports a change and stores the new value. A null unit reports no change and leaves the
	/// cache as it was.
	/// </summary>
	bool UpdateVisualHealth(IgUnit unit, ref int prevVisualHealth)
	{
		if (unit == null)
            return false;

		if (prevVisualHealth == unit.visualHealth)
			return false;

		prevVisualHealth = unit.visualHealth;

		return true;
	}

	/// <summary>
	/// Same pattern as UpdateVisualHealth, applied to visual action points.
	/// </summary>
	bool UpdateVisualActionPoints(IgUnit unit, ref int prevVisualActionPoints)
	{
		if (unit == null)
			return false;

		if (prevVisualActionPoints == unit.visualActionPoints)
			return false;

		prevVisualActionPoints = unit.visualActionPoints;

		return true;
	}

	/// <summary>
	/// Out-of-range ids return null instead of throwing. Only slots filled in the latest rebuild
	/// are valid.
	/// </summary>
	public IgSkill GetLeftButtonSkill(int id)
	{
		if (id < 0 || id >= leftSkills.Count)
			return null;
		return leftSkills[id];
	}

	public IgSkill GetRightButtonSkill(int id)
	{
		if (id < 0 || id >= rightSkills.Count)
			return null;
		return rightSkills[id];
	}

    /// <summary>
    /// Change-detection state used by LateUpdate. The tags are reset to zero by UpdateRequired, and
    /// blocked and wasBusy hold the previous frame's mask and busy state.
    /// </summary>
    IgModTag allyTag;
	IgModTag enemyTag;
	bool leftPanelVisible;
	bool rightPanelVisible;
	bool needUpdate;
	int blocked;
	bool wasBusy;
}
