/*
 * Shows a fan of effect icons around one unit, which is held through a weak reference. A coroutine
 * runs UpdateEffects every 0.2 s; it sets each icon's target scale to 1 or 0 from the unit's
 * buffs, armor, targeting, readiness and debuffs, then spreads the shown icons symmetrically by
 * angle. Each LateUpdate, UpdateEffectsPosition follows the unit's Interceptors anchor on screen
 * and steps each icon's current angle and scale toward its targets at fixed speeds. The two passes
 * share activeEffects: the first rebuilds it and the second drops icons that have shrunk to zero.
 * Show only controls whether icons with non-zero scale are displayed.
 */
using LORROTEC.FendeTia.Ai.Units;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class IgUnitEffectSignsUI : MonoBehaviour
{
	public GameObject effectArmor;
	public GameObject effectHealth;
	public GameObject effectBuff;
	public GameObject effectMultiBuff;
	public GameObject effectTarget;
	public GameObject effectReturnFire;
	public GameObject effectReadyToFight;
	public GameObject effectDebuff;
	
	public float angleStep = 20f;
	public float angleSpeed = 30f;
	public float scaleSpeed = 1f;
	public float offsetDistance = 50f;
	public float zStep = 0.1f;

	/// <summary>
	/// A WeakReference, so this UI does not keep the unit from being collected. The getter then
	/// returns null.
	/// </summary>
	private WeakReference unitRef;
	private bool showMode;
	/// <summary>
	/// One slot per Effect value, indexed by its int value (eight here), filled in Start.
	/// </summary>
	private readonly VisibleEffect[] visibleEffects = new VisibleEffect[Enum.GetValues(typeof(Effect)).Length];
	/// <summary>
	/// Holds the effects with a non-zero required or current scale.
	/// </summary>
	private readonly List<VisibleEffect> activeEffects = new List<VisibleEffect>();

	public IgUnit unit {
		get { return unitRef == null ? null : (IgUnit) unitRef.Target; }
		set { unitRef = value != null ? new WeakReference(value) : null; }
	}
	
	/// <summary>
	/// Flags every active effect as changing, so the next LateUpdate re-checks its visibility even
	/// after its animation has settled.
	/// </summary>
	public void Show(bool show) {
		showMode = show;
		foreach (var vfx in activeEffects) {
			vfx.changing = true;
		}
	}
	
	private class VisibleEffect
	{
		public GameObject sprite;
		public float currentAngle, requiredAngle;
		public float currentScale, requiredScale;
		public bool visible;
		/// <summary>
		/// Set when the position pass still has work to do on this effect.
		/// </summary>
		public bool changing;

		public VisibleEffect(GameObject sprite) {
			this.sprite = sprite;
			this.currentAngle = this.requiredAngle = 0f;
			this.currentScale = this.requiredScale = 0f;
		}
	}

	private enum Effect
	{
		Armor = 0,
		Health = 1,
		Buff = 2,
		MultiBuff = 3,
		Target = 4,
		ReturnFire = 5,
		ReadyToFight = 6,
		Debuff = 7,
	}

	void Start() {
		visibleEffects[(int)Effect.Armor] = new VisibleEffect(effectArmor);
		visibleEffects[(int)Effect.Health] = new VisibleEffect(effectHealth);
		visibleEffects[(int)Effect.Buff] = new VisibleEffect(effectBuff);
		visibleEffects[(int)Effect.MultiBuff] = new VisibleEffect(effectMultiBuff);
		visibleEffects[(int)Effect.Target] = new VisibleEffect(effectTarget);
		visibleEffects[(int)Effect.ReturnFire] = new VisibleEffect(effectReturnFire);
		visibleEffects[(int)Effect.ReadyToFight] = new VisibleEffect(effectReadyToFight);
		visibleEffects[(int)Effect.Debuff] = new VisibleEffect(effectDebuff);
		// Every icon starts hidden, so every effect field must be assigned before Start.
		foreach (var ve in visibleEffects) {
			ve.visible = false;
			ve.sprite.gameObject.SetActiveRecursivelySafe(false);
		}
		
		// Stopping first ensures only one update loop runs.
		StopAllCoroutines();
		StartCoroutine(UpdateEffectsCoroutine());
	}
	
	IEnumerator UpdateEffectsCoroutine() {
		while (true) {
			UpdateEffects();
			yield return new WaitForSeconds(0.2f);
		}
	}

	void LateUpdate() {
		UpdateEffectsPosition();
	}
	
	private void UpdateEffects() {
		if (LevelSerializer.IsDeserializing) {
			return;
		}
		foreach (var ve in visibleEffects) {
			// Every target resets to 0, so an icon fades out unless a condition below raises it
			// again.
			ve.requiredScale = 0f;
		}
		if (unit != null && unit.alive) {
			if (IgSingletonMonoBehaviour<IgCombat>.i.IsAlly(unit)) {
				// For allies that are not bosses, non-buff skills are ignored. A buff with
				// negative actualTargetDamage shows Health, and any other buff is counted.
				if (!unit.isBoss) {
					int counter = 0;
					foreach (var skillEffect in IgSingletonMonoBehaviour<IgCombat>.i.GetSkillEffects(unit)) {
						if (!skillEffect.skill.raw.buff) {
						}
						else if (skillEffect.skill.actualTargetDamage < 0) {
							visibleEffects[(int)Effect.Health].requiredScale = 1.0f;
						}
						else {
							counter++;
						}
					}
					if (unit.GetAdditinalArmor() > 0) {
						visibleEffects[(int)Effect.Armor].requiredScale = 1.0f;
					}
					// One counted buff shows Buff and more than one show MultiBuff. Each waits
					// until the other has shrunk to 0, so the two never overlap.
					if (counter == 1) {
						if (visibleEffects[(int)Effect.MultiBuff].currentScale == 0f) {
							visibleEffects[(int)Effect.Buff].requiredScale = 1.0f;
						}
					}
					else if (counter > 1) {
						if (visibleEffects[(int)Effect.Buff].currentScale == 0f) {
							visibleEffects[(int)Effect.MultiBuff].requiredScale = 1.0f;
						}
					}
				}
			}
			else {
				// For non-allies, when an ally is active and this unit is a possible target,
				// ReturnFire shows if the unit is the current target enemy and CheckReturnFire
				// holds. Otherwise Target shows.
				if (IgSingletonMonoBehaviour<IgCombat>.i.activeAlly != null
					&& IgSingletonMonoBehaviour<IgCombatUI>.i.IsPossibleTarget(unit)) {
					if (IgSingletonMonoBehaviour<IgCombat>.i.targetEnemy == unit
						&& IgSingletonMonoBehaviour<IgCombat>.i.CheckReturnFire(unit, IgSingletonMonoBehaviour<IgCombat>.i.activeAlly)) {
						visibleEffects[(int)Effect.ReturnFire].requiredScale = 1f;
					}
					else {
						visibleEffects[(int)Effect.Target].requiredScale = 1f;
					}
				}
				if (unit.perceptionState == PerceptionState.ReadyToFight && !IgSingletonMonoBehaviour<IgCombat>.i.IsPlayerTeam(unit.side) && !unit.isMaxiBoss) {
					visibleEffects[(int)Effect.ReadyToFight].requiredScale = 1f;
				}
				foreach (var skillEffect in IgSingletonMonoBehaviour<IgCombat>.i.GetSkillEffects(unit)) {
					// Debuff shows if any skill effect lowers the unit's current or maximum AP.
					if (skillEffect.skill.ApChangeCurrent(unit) < 0 || skillEffect.skill.ApChangeMax(unit) < 0) {
						visibleEffects[(int)Effect.Debuff].requiredScale = 1.0f;
					}
				}
			}
		}
		
		activeEffects.Clear();
		int rsCount = 0;
		foreach (var ve in visibleEffects) {
			if (ve.requiredScale > 0) {
				rsCount++;
			}
			if (ve.requiredScale > 0 || ve.currentScale > 0) {
				// The flag is ORed in, so an animation already in progress isn't cancelled.
				ve.changing |= (ve.requiredScale != ve.currentScale);
				activeEffects.Add(ve);
			}
		}
		if (rsCount > 0) {
			int counter = 0;
			foreach (var ve in visibleEffects) {
				if (ve.requiredScale > 0) {
					// Centres the shown icons around 0° in enum order. For example, 3 icons with
					// angleStep 20 get -20, 0 and 20, and 2 icons get -10 and 10. Icons fading out
					// keep their last angle.
					ve.requiredAngle = (counter - (rsCount - 1) * 0.5f) * angleStep;
					ve.changing |= (ve.requiredAngle != ve.currentAngle);
					counter++;
				}
			}
		}
	}
	
	private void UpdateEffectsPosition() {
		if (activeEffects.Count == 0) {
			return;
		}
		if (Camera.main == null) {
			return;
		}
		if (LevelSerializer.IsDeserializing) {
			return;
		}
		if (unit == null) {
			return;
		}
		if (unit.resources.GetAnchor(IgUnitResources.Anchor.Interceptors) == null) {
			return;
		}
		// The UI position keeps this object's own z.
		var vPosition = Camera.main.WorldToViewportPoint(unit.GetAnchorPosition(IgUnitResources.Anchor.Interceptors));
		var uiPosition = IgSingletonMonoBehaviour<IgCombatUI>.i.ViewportToUISpace(vPosition, transform.localPosition.z);
		transform.localPosition = uiPosition;
		float time = Time.deltaTime;
		// Per-frame step sizes. For example, angleSpeed 30 with a 0.02 s frame gives 0.6°.
		float da = time * angleSpeed;
		float ds = time * scaleSpeed;
		int index = 0;
		for (int i = 0; i < activeEffects.Count; i++) {
			var vfx = activeEffects[i];
			// Compacts the list in place, with index as the write position. Every entry is copied
			// forward, and one whose scale reaches 0 this frame is dropped by stepping index back.
			activeEffects[index++] = vfx;
			if (!vfx.changing) {
				continue;
			}
			vfx.changing = false;
			// Snaps to the target when within one step. Otherwise it moves one step and stays
			// flagged as changing.
			if (Mathf.Abs(vfx.requiredAngle - vfx.currentAngle) <= da) {
				vfx.currentAngle = vfx.requiredAngle;
			}
			else {
				vfx.currentAngle += da * Mathf.Sign(vfx.requiredAngle - vfx.currentAngle);
				vfx.changing = true;
			}
			if (Mathf.Abs(vfx.requiredScale - vfx.currentScale) <= ds) {
				vfx.currentScale = vfx.requiredScale;
				if (vfx.currentScale == 0) {
					index--;
				}
			}
			else {
				vfx.currentScale += ds * Mathf.Sign(vfx.requiredScale - vfx.currentScale);
				vfx.changing = true;
			}

			// Places the icon on a ray from the anchor: 0° is straight up and positive angles lean
			// right. The distance grows with scale, and z stacks by list position.
			vfx.sprite.transform.localPosition = new Vector3(
				offsetDistance * vfx.currentScale * Mathf.Sin(vfx.currentAngle * Mathf.Deg2Rad),
				offsetDistance * vfx.currentScale * Mathf.Cos(vfx.currentAngle * Mathf.Deg2Rad),
				i * zStep
			);
			vfx.sprite.transform.localEulerAngles = new Vector3(0, 0, -vfx.currentAngle);
			vfx.sprite.transform.localScale = new Vector3(vfx.currentScale, vfx.currentScale, vfx.currentScale);
			
			// The active state is changed only when visibility actually flips.
			bool newVisible = vfx.currentScale > 0 && showMode;
			if (newVisible != vfx.visible) {
				vfx.visible = newVisible;
				vfx.sprite.gameObject.SetActiveRecursivelySafe(newVisible);
			}
		}
		// Trims the entries beyond the write position left by the compaction.
		if (index < activeEffects.Count) {
			activeEffects.RemoveRange(index, activeEffects.Count - index);
		}
	}
}
