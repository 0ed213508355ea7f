/*
 * Runs a boss mission. The opening cutscene shows the container. If the pirate squad is alive, the
 * boss appears only once they are all dead. The appearance activates the boss, plays the container
 * animation with effects driven by animation events, opens the door, walks the boss out, shuts and
 * locks the door, and starts its AI. Saved one-shot flags make each dialog cutscene play once,
 * even across loading. Victory needs the last enemy dead after the door has opened.
 */
#define ENABLE_LOG

using System;
using System.Collections;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class SAM_Mission_5 : IgMissionScript
{
    [DoNotSerialize]
    private const string openContainerAnimation = "bosscontainer_die";
    [DoNotSerialize]
    private const string piratesSquad = "Alpha";

    [Serialize]
    public IgUnit boss;

    /// <summary>
    /// Each waitFor flag is cleared before its cutscene starts, so a repeated event cannot start it
    /// twice.
    /// </summary>
    [Serialize]
    private bool waitForStage1 = true;

    [Serialize]
    private bool waitForStage2 = true;

    [Serialize]
    private bool waitForStage3 = true;

    [Serialize]
    private bool waitForBossUseSkill = true;

    [Serialize]
    private bool waitForKillPirates;

    /// <summary>
    /// Set once the boss door is fully open. It gates victory and restoring the opened container on
    /// load.
    /// </summary>
    [Serialize]
    private bool containerDoorIsOpened;
    
    [DoNotSerialize]
    public GameObject container;

    [DoNotSerialize]
    public IgDoor containerDoor;

    [DoNotSerialize]
    public IgZone containerDoorZone;

    [DoNotSerialize]
    public bool testMode;

    public override void OnGameEvent(BrideRiaEvent.Death e)
    {
        base.OnGameEvent(e);
        // While the door is still closed, the last enemy dying brings no victory and falls through
        // to the pirate check.
        if (IgMissionScript.IsLastEnemyDied(e.victim) && containerDoorIsOpened)
        {
            Exec(SimpleVictoryFinal("soma5_dialog8", "Somali_BOSS03"));
        }
        else if (waitForKillPirates && !CheckPirates())
        {
            waitForKillPirates = false;
            StartCutScene(OnKillPirates());
        }
    }

    public void OnGameEvent(BrideRiaEvent.Damage e)
    {
        if (waitForStage3 && e.target == boss && boss.alive)
        {
            // With maxHealth 200, health 100 or less triggers this, as does armour reaching zero.
            // It shares waitForStage3 with BossChangeState stage 3, so only one of the two runs.
            if (boss.health <= boss.maxHealth / 2 || boss.actualArmor == 0)
            {
                waitForStage3 = false;
                StartCutScene(OnBossChangeState(true, "soma5_dialog7", "Somali_BOSS02", true));
            }
        }
    }

    public void OnGameEvent(BrideRiaEvent.SkillUse e)
    {
        // Skills of type Other do not count as the boss's first attack.
        if (waitForBossUseSkill && e.owner == boss && e.skill.type != IgSkill.Type.Other)
        {
            waitForBossUseSkill = false;
            StartCutScene(OnBossAttack());
        }
    }

    public void OnGameEvent(BrideRiaEvent.Move e)
    {
        // A special move by the boss counts as its first attack too.
        if (waitForBossUseSkill && e.unit == boss && e.special)
        {
            waitForBossUseSkill = false;
            StartCutScene(OnBossAttack());
        }
    }

    public void OnGameEvent(BrideRiaEvent.BossChangeState e)
    {
        if (e.unit != boss || boss.dead) return;
        switch (e.stage)
        {
            case 1:
                if (waitForStage1)
                {
                    waitForStage1 = false;
                    // Stages 1 and 2 show dialog only. Stage 3 also plays the boss animation.
                    StartCutScene(OnBossChangeState(false, "soma5_dialog5", null, true));
                }
                break;
            case 2:
                if (waitForStage2)
                {
                    waitForStage2 = false;
                    StartCutScene(OnBossChangeState(false, "soma5_dialog6", null, true));
                }
                break;
            case 3:
                if (waitForStage3)
                {
                    waitForStage3 = false;
                    StartCutScene(OnBossChangeState(true, "soma5_dialog7", null, true));
                }
                break;
        }
    }

	private IEnumerator OnKillPirates()
	{
        using (new Cutscene(true))
        {
            yield return RandomSkipableDialog("soma5_dialog2");
            yield return OnBossAppearance();
        }
    }

    private void OnOpenContaineDoor()
    {
        // Called from the container's "open" animation event to apply IgCombat.AffectObjects to
        // the door zone cells.
        IgSingletonMonoBehaviour<IgCombat>.i.AffectObjects(null, containerDoorZone.cells, 0, true, null);
    }

    private IEnumerator OnBossAppearance()
    {
        using (new Cutscene(true))
        {
            // The camera state is saved so it can be restored when the cutscene ends.
            IgCamera.State state = IgSingletonMonoBehaviour<IgCamera>.i.state;
            yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(
                new IgCameraLookAt(container.transform.position) & 
                new IgCameraZoom());

            // Flyouts stay hidden until the end of the cutscene.
            boss.showFlyouts = false;
            boss.SetActiveRecursivelySafe(true);
            boss.OnStart();
            IgSingletonMonoBehaviour<IgAi>.i.RegisterUnit(boss);
            UpgradeBoss(boss, "", "", "p_sam_boss_difficulty_normal", "p_sam_boss_difficulty_hard");

            // The container's animation events carry string parameters that pick which child
            // effect to play, or trigger the door-zone effect.
            IgAnimationEventHandler.Subscribe(container, e =>
            {
                if (e.stringParameter == "fx1") IgAnimationEventHandler.PlayFX(container, "FX_Hit_1");
                else if (e.stringParameter == "fx2") IgAnimationEventHandler.PlayFX(container, "FX_Hit_2");
                else if (e.stringParameter == "fx3") IgAnimationEventHandler.PlayFX(container, "FX_Hit_3");
                else if (e.stringParameter == "open") OnOpenContaineDoor();
            });

            AnimationState a = container.animation[openContainerAnimation];
            if (a != null)
            {
                container.animation.CrossFade(openContainerAnimation, 0.5f);
                // The cutscene waits the full clip length, and skips the wait if the clip is
                // missing.
                yield return new WaitForSeconds(a.length);
            }

            container.SetRenderableFalseRecursively();
            containerDoor.Unlock();
            containerDoor.Open();
            while (!containerDoor.isOpen) yield return null;
            containerDoorIsOpened = true;

            UnitWalk(boss, containerDoor.zone.cells[0]);
            boss.animator.PlayMixin("run_hands", "Chest_M", 1, WrapMode.Loop);

            while (!boss.isIdle) yield return null;
            while (boss.body.animation.IsPlaying(IgUnitAnimator.a_run)) yield return null;
            boss.animator.StopMixin("run_hands");

            // Closing must come before locking, because Close does nothing on a locked door.
            containerDoor.Close();
            containerDoor.Lock();

            (IgSingletonMonoBehaviour<IgAi>.i.GetUnitAIByIgUnit(boss) as LORROTEC.FendeTia.Ai.Units.SamBossAssaultAi).Activate();
            yield return RandomSkipableDialogWithArt("soma5_dialog3", "Somali_BOSS01");
            yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraChangeState(state));
            boss.showFlyouts = true;
        }
    }

	public void OnGameEvent(BrideRiaEvent.UnitInCell e)
	{
		if (e.unit == boss && containerDoor.isOpen)
        {
            // Boss cell tracking starts only after the door has opened.
            LORROTEC.FendeTia.Ai.Units.SamBossAssaultAi.BossInCell(e.newCell, boss, !testMode);
        }
	}

    private IEnumerator OnBossAttack()
    {
        yield return IgSingletonMonoBehaviour<BrideRia>.i.WaitUnitsIdle();
        // The dialog is skipped when cutscenes are not allowed once the units are idle.
        if (!canPlayCutScenes) yield break;
        yield return RandomSkipableDialog("soma5_dialog4");
    }

    private IEnumerator OnBossChangeState(bool withAnimation, string dialog, string art, bool checkAlive)
    {
        if (checkAlive && boss.dead) yield break;
        using (new Cutscene(true))
        {
            IgCamera.State state = IgSingletonMonoBehaviour<IgCamera>.i.state;
            yield return IgSingletonMonoBehaviour<BrideRia>.i.WaitUnitsIdle();
            yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(
                new IgCameraLookAt(boss) & 
                new IgCameraZoom(0.8f));

            if (withAnimation)
            {
                float bestDirection;
                // When a wall direction is found, the boss faces a point five units along it and
                // plays two special idles. Otherwise it plays the transitional idle.
                if (LORROTEC.FendeTia.Ai.Units.SamBossAssaultAi.FindBestWall(boss.coord, boss.angle, out bestDirection, false))
                {
                    boss.FaceTarget(boss.position + IgMath.YawToDirection(bestDirection) * 5);
                    while (!boss.isIdle) yield return null;
                    yield return Wait(boss.animator.PlaySpecialIdle("special_idle_1"));
                    yield return Wait(boss.animator.PlaySpecialIdle("special_idle_2"));
                }
                else
                {
                    while (!boss.isIdle) yield return null;
                    yield return Wait(boss.animator.PlaySpecialIdle("transitional"));
                }
            }

            yield return RandomSkipableDialogWithArt(dialog, art);
            yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraChangeState(state));
        }
    }

    protected override void OnDeserialized()
    {
        // testMode is forced off on load and at mission start.
        testMode = false;
        base.OnDeserialized();
        if (containerDoorIsOpened)
        {
            // If the door had opened, the container is shown at its last frame and then hidden,
            // and the boss is restored to active.
            AnimationState a = container.animation[openContainerAnimation];
            if (a != null)
            {
                container.animation.Stop();
                container.animation.Play(openContainerAnimation);
                a.time = a.length;
            }
            container.SetRenderableFalseRecursively();
            boss.SetActiveRecursivelySafe(true);
            boss.OnGameDeserialized();
        }
    }

	public override IEnumerator OnMissionStart()
	{
        IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);
        testMode = false;
        using (new Cutscene(true))
        {
            yield return RandomSkipableDialog("soma5_dialog1");

            IgCamera.State state = IgSingletonMonoBehaviour<IgCamera>.i.state;
            yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(
                new IgCameraLookAt(container.transform.position) & 
                new IgCameraZoom());

            yield return Wait(2);
            // Pirates still alive delay the boss until OnGameEvent(Death) sees the squad gone.
            waitForKillPirates = CheckPirates();
            if (!waitForKillPirates) yield return OnBossAppearance();
            yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraChangeState(state));
        }

        ShowTask(IgLocTag.TASK_SOMA4_KILL_ENEMIES);
        StartCombat();
	}

    public override IEnumerator OnMissionEnd() 
    {
        if (IgSingletonMonoBehaviour<BrideRia>.i.gameState == BrideRiaState.VICTORY)
        {
            IgUtils.InstantiatePrefab("Prefabs/UI/MissionFadeOut", "fadeout", IgSingletonMonoBehaviour<IgCombatUI>.i.gameObject);
            IgSingletonMonoBehaviourAuto<IgAudioManager>.i.StopSfxSounds();
            yield return Wait(2);

            yield return RandomSkipableDialog("soma5_dialog9");
            yield return Wait(0.5f);
        }

        base.OnMissionEnd();
	}

    public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
    {
        StartTurn();
        return null;
    }

    bool CheckPirates()
    {
        // Counts only living Team2 units in the "Alpha" squad.
        foreach (IgUnit u in IgUnit.units)
            if (u.originalSide == IgUnit.Side.Team2 && u.alive && u.squad == piratesSquad) return true;
        return false;
    }
}
