/*
 * Deals one skill's damage from a unit to a target unit and to the splash units around each target
 * cell, then plays it out over time. OnStart builds the DamageData entries, charges AP when
 * mustChangeAP is set, applies skill effects when applyEffects is set, clamps each health change
 * and writes the real health at once. OnExecute waits for startTime, then ApplyDamage runs the
 * first-hit effects once and moves each target's visual health toward its end value until endTime.
 * Grenade skills take their timing from EventFire, with eventTimeout as a fallback.
 * WaitForExternalEvent keeps the task from finishing until OnExternalEvent is called.
 */
#define ENABLE_LOG

using System;
using UnityEngine;

public class IgAiTaskDoDamage : IgAiTask
{
    /// <summary>
    /// Each AddDamageData call adds one entry. healthChange starts as the computed damage, and
    /// UpdateHealthChange rewrites it to the change that actually fits into the range 0 to
    /// maxHealth.
    /// </summary>
    private struct DamageData
    {
        // target unit
        public IgUnit target;

        // amount of damage
        public int healthChange;
        public int armorChange;

        public int startHealth;
        public int endHealth;

        /// <summary>
        /// A normalized direction, passed to the hit and armor-hit reactions.
        /// </summary>
        public Vector3 hitDir;

        /// <summary>
        /// Example: health 30, maxHealth 100, healthChange -50. endHealth is Clamp(-20, 0, 100) =
        /// 0, so healthChange becomes -30.
        /// </summary>
        public void UpdateHealthChange()
        {
            startHealth = target.health;
            endHealth = Mathf.Clamp(startHealth + healthChange, 0, target.maxHealth);
            healthChange = endHealth - startHealth;
        }
    }

    public IgAiTaskDoDamage(
        IgUnit unit,
        IgUnit targetUnit,
        IgCoord[] targetCells,
        IgSkill skill,
        bool playAttack,
        bool thisIsReturnFire,
        bool applyEffects,
        int wave,
        bool mustChangeAP)
        : base(unit)
    {
        this.targetUnit = targetUnit;
        this.targetCells = targetCells;
        this.targetCellIdx = 0;
        this.skill = skill;
        this.playAttack = playAttack;
        this.thisIsReturnFire = thisIsReturnFire;
        this.applyEffects = applyEffects;
        this.wave = wave;
        this.mustChangeAP = mustChangeAP;
    }

    public IgUnit targetUnit;

    public IgCoord[] targetCells;

    public IgCoord targetCell
    {
        get
        {
            // Returns IgCoord.invalid once the index is past the end of targetCells.
            return targetCellIdx < targetCells.Length ? targetCells[targetCellIdx] : IgCoord.invalid;
        }
    }

    public IgSkill skill;

    /// <summary>
    /// Set to true only for grenades. Damage timing then comes from EventFire instead of from
    /// OnStart.
    /// </summary>
    bool eventBased;
    bool waitForExternalEvent;
    float damageDuration;
    bool playAttack;
    bool thisIsReturnFire;
    int targetCellIdx;
    float startTime;
    float endTime;
    float endAnimationTime;
    bool firstHit;
    bool eventStarted;
    bool applyEffects;
    bool mustChangeAP;
    int[] affectedCells;
    int wave;
    DamageData[] damageData;

    /// <summary>
    /// The number of seconds an event-based hit waits for EventFire before damage starts anyway.
    /// EventFire also uses it to cap endTime.
    /// </summary>
    static float eventTimeout = 15.0f;

    private void InitDamageData()
    {
        // The entry array is rebuilt from empty on every call.
        damageData = new DamageData[0];

        if (targetUnit)
        {
            AddDamageData(targetUnit, false);
        }

        IgUnit[] splashUnits = new IgUnit[0];
        // Splash units from all target cells are merged without duplicates before any entry is
        // added, so a unit that is in reach of two cells gets only one splash entry.
        foreach (var cell in targetCells)
        {
            var units = IgSingletonMonoBehaviour<IgCombat>.instance.FindSplashDamageUnits(skill, targetUnit, cell);
            foreach (var u in units)
            {
                IgUtils.ArrayAppendUnique(ref splashUnits, u);
            }
        }
        foreach (var u in splashUnits)
        {
            AddDamageData(u, true);
        }

        // The cells are merged the same way. They are later highlighted and, when affect_objects
        // is set, used as the targets for object effects.
        affectedCells = new int[0];
        foreach (var cell in targetCells)
        {
            var cells = IgSingletonMonoBehaviour<BrideRia>.i.combat.FindSplashDamageCells(skill, cell);
            foreach (var c in cells)
            {
                IgUtils.ArrayAppendUnique(ref affectedCells, c);
            }
        }
    }

    private void AddDamageData(IgUnit target, bool splash)
    {
        var np = new DamageData();
        np.target = target;
        IgSingletonMonoBehaviour<IgCombat>.instance.CalcDamage(skill, target, splash, out np.healthChange, out np.armorChange);
        // When splash is measured from the target, a splash unit is pushed away from the current
        // target cell's center. Otherwise the direction runs from the attacker to that center.
        if(target != targetUnit && skill.splashDamageFromTarget)
        {
            np.hitDir = (np.target.position - IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenter(targetCell)).normalized;
        }
        else
        {
            np.hitDir = (IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenter(targetCell) - unit.position).normalized;
        }
        IgUtils.ArrayAppend(ref damageData, np);
    }

    public void PlayHitAnimations()
    {
        foreach (var dd in damageData)
        {
            dd.target.animator.PlayHit(skill.multipleDamage);
            // Armor reacts only when armor goes down.
            if (dd.armorChange < 0)
            {
                dd.target.HitArmor(dd.hitDir, skill.multipleDamage);
            }
        }
    }

    public void PlayBloodEffects(IgUnit.DamageType damageType)
    {
        foreach (var dd in damageData)
        {
            // Blood is played only for entries that lose health and whose targets are still alive
            // visually.
            if (dd.healthChange < 0 && dd.target.visualAlive)
            {
                dd.target.Hit(unit, dd.hitDir, damageType);
            }
        }
    }

    public override void OnStart()
    {
        switch (skill.weapon)
        {
            case IgSkill.Weapon.Grenade:
                damageDuration = 0.5f;
                eventBased = true;
                break;

            default:
                damageDuration = skill.damageDelay + skill.damageDuration;
                eventBased = false;
                break;
        }

        if (!eventBased)
        {
            // Example: damageDelay 0.2 and damageDuration 0.5 at time 10 give startTime 10.2 and
            // endTime 10.7.
            startTime = IgApp.i.gameTime + skill.damageDelay;
            endTime = IgApp.i.gameTime + damageDuration;
        }
        else
        {
            // Both times are set to 15 s ahead. If no event ever arrives, all the damage lands at
            // that moment.
            startTime = IgApp.i.gameTime + eventTimeout;
            endTime = startTime; // damage will be applied after an event
            eventStarted = false;
        }
        if (mustChangeAP)
        {
            IgSingletonMonoBehaviour<IgCombat>.i.ChangeAp(skill.owner, -skill.actualUseCost, skill.type != IgSkill.Type.Primary, damageDuration, skill.damageDelay);
        }

        InitDamageData();
        if (applyEffects)
        {
            var units = new IgUnit[damageData.Length];
            for (int i = 0; i < damageData.Length; ++i)
            {
                units[i] = damageData[i].target;
            }
            if (skill.useOnSelfAndEnemy)
            {
                // The owner is left out of the effect targets, but it keeps its own damage entry.
                IgUtils.ArrayRemove(ref units, skill.owner);
            }
            IgSingletonMonoBehaviour<IgCombat>.i.UseSkillAffect(skill, units, thisIsReturnFire, targetCells);
            if (skill.isResurrect)
            {
                PlaySkillEffects();
            }
        }

        if (damageData != null)
        {
            // This runs after UseSkillAffect, so startHealth is read from the target's health at
            // that point.
            for (int i = 0; i < damageData.Length; ++i)
                damageData[i].UpdateHealthChange();
        }

        float attackAnimTime = 0.0f;
        if (playAttack)
        {
            if (skill.useOnSelf)
            {
                unit.StopAiming();
            }
            attackAnimTime = unit.animator.Attack(skill.type);
        }
        // Finishing also waits until the attack animation has ended.
        endAnimationTime = IgApp.i.gameTime + attackAnimTime;
        firstHit = true;
        unit.OnSkillUseStart(skill, damageDuration);
        // Anyway we must enshure that all units setup server-side health
        foreach (var damage in damageData)
        {
            damage.target.SetHealth(damage.endHealth);
        }
    }

    public void EventStarted()
    {
        eventStarted = true;
    }

    public void EventFire()
    {
        // Example: OnStart at time 10 sets startTime to 25. EventFire at time 12 with damageDelay
        // 0.3 and damageDuration 1 gives startTime 12.3 and endTime Min(13.3, 40) = 13.3.
        var oldStartTime = startTime;
        startTime = IgApp.i.gameTime + skill.damageDelay;
        endTime = Mathf.Min(startTime + skill.damageDuration, oldStartTime + eventTimeout);
    }

    public override void OnExecute(float dt)
    {
        base.OnExecute(dt);

        var time = IgApp.i.gameTime;

        if (eventBased && !eventStarted && time >= endAnimationTime)
        {
            // Called on every update after the attack animation until EventStarted sets
            // eventStarted.
            unit.resources.ThrowObject(this);
        }

        if (time >= startTime)
        {
            ApplyDamage(time);
            // The task finishes only when the damage window, the attack animation and any external
            // wait have all ended.
            if(time >= endTime && time >= endAnimationTime && !waitForExternalEvent)
            {
                ChangeState(IgTask.State.Finished);
            }
        }
    }

    private void ApplyDamage(float time)
    {
        // The one-time step: UI cell highlight, object effects, armor and health events, and
        // explosion visuals.
        if (firstHit)
        {
            ShowAffectedCells();

            if (skill.raw.affect_objects)
            {
                var targets = new IgCoord[affectedCells.Length];
                for (int i = 0; i < affectedCells.Length; ++i)
                {
                    targets[i] = IgSingletonMonoBehaviour<BrideRia>.i.visibility[affectedCells[i]].coord;
                }
                // Only wave 0 adds the target cells themselves. The next wave number is passed on.
                if (wave == 0)
                {
                    foreach (var c in targetCells)
                    {
                        IgUtils.ArrayAppendUnique(ref targets, c);
                    }
                }
                IgSingletonMonoBehaviour<IgCombat>.i.AffectObjects(unit, targets, wave + 1, false, skill);
            }

            foreach (var damage in damageData)
            {
                if (damage.armorChange != 0)
                {
                    IgSingletonMonoBehaviour<IgCombat>.instance.ChangeArmor(damage.target, damage.armorChange, skill, thisIsReturnFire);
                }
                IgSingletonMonoBehaviour<IgCombat>.i.ChangeHealthEvents(damage.target, damage.healthChange, skill, thisIsReturnFire);
            }

            if (skill.raw.explosion_effects)
            {
                PlayHitAnimations();
                PlayBloodEffects(IgUnit.DamageType.Explosion);
                PlaySkillEffects();
            }
        }

        foreach (var damage in damageData)
        {
            if (damage.healthChange != 0 && damage.target.visualAlive)
            {
                int val;
                // A zero-length window, such as an event-based hit with no EventFire, jumps
                // straight to endHealth and does not interpolate over an empty range.
                if (startTime >= endTime)
                {
                    val = damage.endHealth;
                }
                else
                {
                    val = Mathf.RoundToInt(
                        IgMath.LinearClamp(
                            time,
                            startTime,
                            endTime,
                            damage.startHealth,
                            damage.endHealth));
                }
                SetTargetVisualHealth(damage.target, val, thisIsReturnFire);
            }
        }

        // Cleared after the first call, so the one-time step never repeats, including in OnFinish.
        firstHit = false;
    }

    void ShowAffectedCells()
    {
        IgSingletonMonoBehaviour<IgSceneUI>.instance.ShowAffectedBySkill(affectedCells,
            IgSingletonMonoBehaviour<BrideRia>.instance.visibility, false);
    }

    public override void OnFinish()
    {
        // Computes the final visual health at endTime. If no hit has been applied yet, this call
        // also runs the first-hit step.
        ApplyDamage(endTime);

        // Only a skill without a parent reports the attack as finished.
        if (skill.parent == null)
        {
            IgSingletonMonoBehaviour<IgCombat>.instance.OnAttackFinished(unit, targetUnit);
        }
        unit.OnSkillUseFinish(skill);
    }

    void SetTargetVisualHealth(IgUnit target, int val, bool thisIsReturnFire)
    {
        if (!target.visualAlive)
        {
            return;
        }
        // visualAlive is read before and after the assignment. Only a change from alive to not
        // alive triggers death handling, and the early return above keeps it from firing again.
        var oldVisualAlive = target.visualAlive;
        target.visualHealth = val;
        if (oldVisualAlive && !target.visualAlive)
        {
            target.OnDie(skill, thisIsReturnFire ? IgUnit.DieReason.ReturnFire : IgUnit.DieReason.Attack, false);

            if (skill.onKill != null)
            {
                foreach (var killSkill in skill.onKill)
                {
                    IgSingletonMonoBehaviour<IgCombat>.instance.UseSkill(killSkill, target, false);
                }
            }

            // A unit's own mortal skill is not triggered when that unit is the skill's owner.
            if (target.parms.mortal != null && target != skill.owner)
            {
                IgSingletonMonoBehaviour<IgCombat>.instance.UseSkill(target.parms.mortal, target, false);
            }
        }
    }

    /// <summary>
    /// Recomputes the same merged splash set as InitDamageData but creates no damage entries.
    /// </summary>
    public IgUnit[] GetSplashDamageUnits()
    {
        IgUnit[] splashUnits = new IgUnit[0];
        foreach (var cell in targetCells)
        {
            var units = IgSingletonMonoBehaviour<IgCombat>.instance.FindSplashDamageUnits(skill, targetUnit, cell);
            foreach (var u in units)
            {
                IgUtils.ArrayAppendUnique(ref splashUnits, u);
            }
        }
        return splashUnits;
    }

    public void PlaySkillEffects()
    {
        // Plays the effect sets keyed "self", "target" and "splash", passing this task to each.
        unit.resources.PlaySkillEffectsImpl("self", this);
        unit.resources.PlaySkillEffectsImpl("target", this);
        unit.resources.PlaySkillEffectsImpl("splash", this);
    }

    public void AdvanceTargetCell()
    {
        // The index stops at the last cell. With 3 cells it goes 0, 1, 2, 2.
        targetCellIdx = Mathf.Min(targetCellIdx + 1, targetCells.Length - 1);
    }

    public void WaitForExternalEvent()
    {
        // While this flag is set, OnExecute never moves the task to Finished.
        waitForExternalEvent = true;
    }

    public void OnExternalEvent()
    {
        waitForExternalEvent = false;
    }
}
