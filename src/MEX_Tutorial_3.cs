/*
 * Scripts a tutorial mission as coroutines: OnMissionInit spawns the units, and OnMissionStart
 * runs Stage0 through Stage2 in order before handing play over to combat and game events. Entering
 * trigger_2 runs Stage3. Killing the last enemy runs Stage4, which activates waypoint_final, and
 * reaching that waypoint runs Final, which ends the mission in victory. Killing patrol_1 drops a
 * chest and runs AboutChest, while other enemies drop money that is added to the reward. A bucket
 * skills walkthrough runs when bucket becomes the active ally, guarded by a serialized flag that
 * is restored after loading.
 */
#define ENABLE_LOG

using System.Collections;

using UnityEngine;

using TF = IgDatabase;

[SaveGameCoroutineSerialize]
public class MEX_Tutorial_3 : IgTutorialScript
{
    [UnityEngine.SerializeField] IgSpawn spawn_bucket;
    [UnityEngine.SerializeField] IgSpawn spawn_cactus;
    [UnityEngine.SerializeField] IgSpawn spawn_teddy;
    [UnityEngine.SerializeField] IgSpawn spawn_sunny;
    [UnityEngine.SerializeField] IgSpawn spawn_rose;
    [UnityEngine.SerializeField] IgSpawn spawn_patrol_1;
    [UnityEngine.SerializeField] IgSpawn spawn_guard_1;

    [UnityEngine.SerializeField] Transform waypoint_0_teddy;
    [UnityEngine.SerializeField] Transform waypoint_0_cactus;
    [UnityEngine.SerializeField] public IgCellTrigger trigger_1;
    [UnityEngine.SerializeField] public IgCellTrigger trigger_2;
    [UnityEngine.SerializeField] IgWaypoint waypoint_final;
    [UnityEngine.SerializeField] Animation car_appear;

    [Serialize] IgUnit bucket;
    [Serialize] IgUnit cactus;
    [Serialize] IgUnit teddy;
    [Serialize] IgUnit patrol_1;
    [Serialize] IgUnit guard_1;

    /// <summary>
    /// Set to null in OnMissionInit when the mission is already complete, so the death handler then
    /// gives patrol_1 money instead of a chest.
    /// </summary>
    [UnityEngine.SerializeField] [Serialize] string lootChest = "chest_green";

    /// <summary>
    /// Owner token for the notification and main panel calls; the same object is passed to the
    /// matching Enable and Show calls. It is not serialized, so a new token exists after loading.
    /// </summary>
    object disabler = new object();
    [Serialize] IgTutorialHacks storeTutorialHacks = new IgTutorialHacks();
    /// <summary>
    /// Number of opening stages to skip. Each Stage call in OnMissionStart tests skip-- &gt; 0, so
    /// 1 skips Stage0, 2 also skips Stage1, and 3 or more also makes Stage2 jump straight to Final.
    /// </summary>
    public int skip;
    #region Mission events

    public override IEnumerator OnMissionInit()
    {
        if (IgSingletonClassic<IgPlayerProfile>.i.IsMissionComplete(IgSingletonMonoBehaviour<BrideRia>.i.missionParams.mission.ident))
            lootChest = null;

        teddy = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawn_teddy);
        bucket = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawn_bucket);
        cactus = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawn_cactus);
        patrol_1 = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawn_patrol_1);
        guard_1 = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawn_guard_1);

        missionStartCameraTask =
            new IgCameraLookAt(bucket, 0.0f) &
            new IgCameraZoom(1.0f, 0.0f);
        return null;
    }

    public override IEnumerator OnMissionStart()
    {
        IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);

        // Skipping is offered only until the tutorial mission pack is completed.
        if (!IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackGeneralCompleted(IgDatabase.MissionPack.Ident.TUTOR))
            EnableSkipButton();

        IgSingletonMonoBehaviour<IgCombatUI>.instance.Notification.Disable(disabler);
        IgTutorialHacks.SetAll();

        IgSingletonMonoBehaviour<IgCombatUI>.i.HideMainPanel(disabler);
        yield return Stage0(skip-- > 0);
        StartCombat();

        yield return Stage1(skip-- > 0);
        yield return Stage2(skip-- > 0);

        // From here on, the first selection of bucket runs the skill walkthrough;
        // FinishCheckActiveAlly clears this flag and removes the handler.
        needShowBucketSkillsInfo = true;
        IgSingletonMonoBehaviour<IgCombat>.i.ChangeActiveAllyEvent += OnChangeActiveAlly;

        IgCamera.Script(new IgCameraLookAt(IgSingletonMonoBehaviour<IgCombat>.i.activeAlly, 1.0f), new IgCameraUserControl());
    }

    IEnumerator Stage0(bool _skip)
    {
        if (!_skip)
            yield return TutorialDialog(bucketDlg, IgLocTag.DLG_TUTORIAL3_1);

        // When skipping, UnitWalk gets the skip flag too and the zoom duration drops from 1 to 0.
        UnitWalk(teddy, waypoint_0_teddy.position, _skip);
        yield return Wait(0.5f);
        UnitWalk(cactus, waypoint_0_cactus.position, _skip);
        CameraEx(new IgCameraZoom(0.6f, _skip ? 0 : 1));

        // Waits for the walks to finish before the dialogs that follow.
        yield return WaitForIdle();

        if (!_skip)
        {
            yield return TutorialDialog(teddyDlg, IgLocTag.DLG_TUTORIAL3_2);
            yield return TutorialDialog(cactusDlg, IgLocTag.DLG_TUTORIAL3_3);
            yield return TutorialDialog(bucketDlg, IgLocTag.DLG_TUTORIAL3_4);
        }
    }

    IEnumerator Stage1(bool _skip)
    {
        if (!_skip)
        {
            yield return Wait(1.0f);
            IgSingletonMonoBehaviour<IgCombatUI>.i.ShowMainPanel(disabler);
            yield return TutorialDialogWithContinue(bucketDlg, IgLocTag.DLG_TUTORIAL3_10);
            ShowTask(IgLocTag.TASK_TUTORIAL3_1);
            IgSingletonClassic<IgPlayerProfile>.i.SetHint(IgPlayerProfile.TutorialHint.UNBLOCKED_SKILL_INFO);

            yield return Wait(0.5f);
            yield return TutorialDialog(bucketDlg, IgLocTag.DLG_TUTORIAL3_10A);
        }

        // Runs even when the stage is skipped, so the hacks set in OnMissionStart are reset and
        // blockLoot is set for the combat that follows.
        IgTutorialHacks.ResetAll();
        IgTutorialHacks.blockLoot = true;
    }

    /// <summary>
    /// Does nothing unless skipped; when skipped, it ends the tutorial through Final with teddy as
    /// the unit.
    /// </summary>
    IEnumerator Stage2(bool _skip)
    {
        if (_skip)
        {
            yield return Final(teddy);
            yield break;
        }
    }

    IEnumerator Stage3()
    {
        using (new Cutscene())
        {
            yield return WaitForIdle();
            // The speaker is the first survivor in the order bucket, teddy, cactus.
            yield return TutorialDialogWithContinue(
                bucket.alive ? bucketDlg : teddy.alive ? teddyDlg : cactusDlg,
                IgLocTag.DLG_TUTORIAL3_12);
            // Camera state is saved so the last step can restore it after the look at guard_1.
            var state = IgSingletonMonoBehaviour<IgCamera>.i.state;
            var thrd = CameraEx(new IgCameraLookAt(guard_1, 2.0f) & new IgCameraZoom(0.2f, 2.0f));
            switch ((bucket.alive ? 4 : 0) | (teddy.alive ? 2 : 0) | (cactus.alive ? 1 : 0))
            {
            case 7: yield return TutorialDialog(bucketDlg, IgLocTag.DLG_TUTORIAL3_13); break;
            case 5: yield return TutorialDialog(bucketDlg, IgLocTag.DLG_TUTORIAL3_13A); break;
            case 3: yield return TutorialDialog(teddyDlg, IgLocTag.DLG_TUTORIAL3_13A); break;
            case 1: yield return TutorialDialog(cactusDlg, IgLocTag.DLG_TUTORIAL3_13B); break;
            case 6: yield return TutorialDialog(bucketDlg, IgLocTag.DLG_TUTORIAL3_13C); break;
            case 2: yield return TutorialDialog(teddyDlg, IgLocTag.DLG_TUTORIAL3_13D); break;
            case 4: yield return TutorialDialog(bucketDlg, IgLocTag.DLG_TUTORIAL3_13E); break;
            }
            // Stops the camera move if it outlasts the dialog, before the saved state is restored.
            thrd.Stop();

            yield return CameraEx(new IgCameraChangeState(state));
        }
    }

    IEnumerator Stage4()
    {
        Debug.Log("Stage4");
        using (new Cutscene())
        {
            yield return null; // need for stage 3 completeing
            TaskComplete();
            yield return WaitForIdle();

            waypoint_final.Activate();
            // The second argument names the ShowFinalWaypoint coroutine below.
            ShowTask(IgLocTag.TASK_TUTORIAL3_2, "ShowFinalWaypoint");

            // Pans and zooms to the waypoint over 2 seconds, holds for 3, then returns to the
            // active ally; the cutscene stays open until this thread finishes.
            yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(
                new IgCameraLookAt(waypoint_final, 2.0f) & new IgCameraZoom(0.0f, 2.0f),
                new IgCameraWait(3.0f),
                new IgCameraLookAt(IgSingletonMonoBehaviour<IgCombat>.i.activeAlly));

        }
    }

    IEnumerator ShowFinalWaypoint()
    {
        yield return LookAtTarget(waypoint_final);
    }

    IEnumerator AboutChest(IgUnit _victim)
    {
        // Waits until input is enabled before opening its own cutscene.
        while (!IgSingletonMonoBehaviour<IgInput>.i.IsEnabled)
            yield return null;

        using (Cutscene cs = new Cutscene())
        {
            // The camera state is restored after the chest dialog.
            var state = IgSingletonMonoBehaviour<IgCamera>.i.state;

            CameraEx(new IgCameraLookAt(_victim, 0.5f, true) & new IgCameraZoom(0.7f, 0.7f));
            yield return Wait(0.7f);
            yield return WaitUnitIdle(_victim);
            var pref1 = TutorialPrefab("GuideMousePointer", IgTutorialScript.IntantiatedPrefab.Parent.MainUI, "Tutorial_Finger_Tap_single",
                        IgSingletonMonoBehaviour<IgCombatUI>.i.WorldToUISpace(_victim.position, 11.0f));
            // Input is enabled for this cutscene so the player can tap the victim, and the loop
            // below ends once the victim's loot becomes null.
            IgTutorialHacks.SetAll();
            IgSingletonMonoBehaviour<IgInput>.instance.Enable(cs);
            while (_victim.loot != null)
                yield return null;
            DestroyTutorialPrefab(pref1);

            yield return TutorialDialog(bucketDlg, IgLocTag.DLG_TUTORIAL3_0);
            yield return CameraEx(new IgCameraChangeState(state));
            IgTutorialHacks.ResetAll();
            IgTutorialHacks.blockLoot = true;// only one loot during tutorial
        }
    }

    IEnumerator Defeat()
    {
        // Removes the bucket walkthrough handler if it is still pending.
        FinishCheckActiveAlly();
        Debug.Log("Defeat");
        using (new Cutscene())
        {
            yield return TutorialDialog(sunnyDlg, IgLocTag.DLG_TUTORIAL3_18);

            yield return Wait(1.0f);
            IgSingletonMonoBehaviour<BrideRia>.i.RestartMission();
        }
    }

    IEnumerator Final(IgUnit _unit)
    {
        FinishCheckActiveAlly();
        using (new Cutscene())
        {
            yield return StopCombat(BrideRiaState.VICTORY);
            // If StopCombat did not succeed, the whole victory sequence is skipped, including
            // StopMission.
            if (!successStopCombat)
                yield break;

            // The camera move starts first; the unit idle and the move are then both awaited.
            var wait = CameraEx(new IgCameraLookAt(_unit, 1f) & new IgCameraZoom(1f, 1f));
            yield return WaitForIdle();
            yield return wait;

            // Waits for the value returned by PlayUse on the unit's animator.
            yield return Wait(_unit.animator.PlayUse());

            TaskComplete();
            var rose = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawn_rose);
            IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawn_sunny);

            car_appear.Play();
            yield return Wait(1.0f);
            yield return TutorialDialog(_unit.statId, IgLocTag.DLG_TUTORIAL3_16);
            yield return CameraEx(new IgCameraLookAt(rose, 2.0f) & new IgCameraZoomFn(new float[] { 0f, 0.5f }, 2.0f));
            yield return TutorialDialog(roseDlg, IgLocTag.DLG_TUTORIAL3_17);
        }

        // Re-enables notifications with the same token that disabled them in OnMissionStart.
        IgSingletonMonoBehaviour<IgCombatUI>.instance.Notification.Enable(disabler);

        StopMission();
    }
    #endregion

    #region Events functions
    public void OnGameEvent(BrideRiaEvent.Trigger e)
    {
        // Only entries count; leaving a trigger is ignored.
        if (!e.enter)
            return;

        if (e.trigger == trigger_2)
        {
            e.unit.InterruptFollowPath();
            Exec(Stage3());
        }
        // Reaching the final waypoint runs Final with the entering unit. The waypoint is
        // deactivated first.
        if (e.trigger == waypoint_final)
        {
            e.unit.InterruptFollowPath();
            waypoint_final.Deactivate();
            Exec(Final(e.unit));
        }
    }

    public override void OnGameEvent(BrideRiaEvent.Death e)
    {
        if (IsLastAllyDied(e.victim))
        {
            DefaultMissionEnd(BrideRiaState.DEFEAT);
        }
        else if (e.victim.side == IgUnit.Side.Team2)
        {
            // patrol_1 drops the chest only while lootChest is set; otherwise it falls through to
            // money like other Team2 units.
            if (e.victim == patrol_1 && !string.IsNullOrEmpty(lootChest))
            {
                e.victim.loot = new IgLootChest(IgSingletonClassic<IgDatabase>.i.GetLootByIndex(lootChest));
                IgSingletonMonoBehaviour<BrideRia>.i.reward.lootChest = lootChest;
                Exec(AboutChest(e.victim));
            }
            else
            {
                // Money is rolled from the victim's lootBase, dropped, and added to the mission
                // reward.
                int v = IgSingletonMonoBehaviour<BrideRia>.i.LootRandomValue(e.victim.parms.lootBase);
                e.victim.loot = new IgLootMoney(v);
                IgSingletonMonoBehaviour<BrideRia>.i.reward.lootMoney += v;
            }
            // The state check keeps Stage4 from starting once victory has been reached.
            if (IsLastEnemyDied(e.victim) && IgSingletonMonoBehaviour<BrideRia>.i.gameState < BrideRiaState.VICTORY)
                Exec(Stage4());
        }
    }
    #endregion

    #region Bucket skills infomation
    /// <summary>
    /// Serialized so that OnDeserialized can re-add the handler while the walkthrough is still
    /// pending.
    /// </summary>
    [Serialize] bool needShowBucketSkillsInfo = false;

    IEnumerator BucketSelectedInfo()
    {
        using (new CutsceneLite(false))
        {
            var pref2 = TutorialPrefab("Tutorial_Arrow_Left", IgTutorialScript.IntantiatedPrefab.Parent.MainUI, "Tutorial_arrow_blinks",
                        MakeSkillButtonPointerPosition(true, 0));
            yield return ShowSkillInfo(true, 0);
            yield return Wait(0.5f);
            DestroyTutorialPrefab(pref2);

            // The mine step is shown only if the first non-null item slot holds i_smallmine. With
            // no items, FindIndex gives -1 and the step is skipped.
            int mineIdx = System.Array.FindIndex(bucket.parms.items, x => x != null);
            if (mineIdx != -1 && bucket.parms.items[mineIdx].id == "i_smallmine")
            {
                pref2 = TutorialPrefab("Tutorial_Arrow_Left", IgTutorialScript.IntantiatedPrefab.Parent.MainUI, "Tutorial_arrow_blinks",
                            MakeSkillButtonPointerPosition(true, 1));
                yield return ShowSkillInfo(true, 1);
                yield return Wait(0.5f);
                DestroyTutorialPrefab(pref2);
            }

            pref2 = TutorialPrefab("Tutorial_Arrow_Right", IgTutorialScript.IntantiatedPrefab.Parent.MainUI, "Tutorial_arrow_blinks",
                        MakeSkillButtonPointerPosition(false, 0));
            yield return ShowSkillInfo(false, 0);
            yield return Wait(0.5f);
            DestroyTutorialPrefab(pref2);

            pref2 = TutorialPrefab("Tutorial_Arrow_Right", IgTutorialScript.IntantiatedPrefab.Parent.MainUI, "Tutorial_arrow_blinks",
                        MakeSkillButtonPointerPosition(false, 1));
            yield return ShowSkillInfo(false, 1);
            yield return Wait(0.5f);
            DestroyTutorialPrefab(pref2);

            // Clears the flag and removes the handler, so the walkthrough runs once.
            FinishCheckActiveAlly();
        }
    }

    void OnChangeActiveAlly()
    {
        // Ignores selections of any ally other than bucket.
        if (IgSingletonMonoBehaviour<IgCombat>.i.activeAlly != bucket)
            return;
        Exec(BucketSelectedInfo());
    }

    /// <summary>
    /// The flag makes this idempotent: the handler is removed at most once, whether the call comes
    /// from Final, Defeat or BucketSelectedInfo.
    /// </summary>
    void FinishCheckActiveAlly()
    {
        if (!needShowBucketSkillsInfo)
            return;
        needShowBucketSkillsInfo = false;
        IgSingletonMonoBehaviour<IgCombat>.i.ChangeActiveAllyEvent -= OnChangeActiveAlly;
    }

    protected override void OnDeserialized()
    {
        // Re-adds the handler after loading when the saved flag shows the walkthrough is still
        // pending.
        if (needShowBucketSkillsInfo)
            IgSingletonMonoBehaviour<IgCombat>.i.ChangeActiveAllyEvent += OnChangeActiveAlly;
        base.OnDeserialized();
    }
    #endregion
}
