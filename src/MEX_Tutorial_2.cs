/*
 * Runs a scripted tutorial mission for two player units, rose and sunny, as one long coroutine.
 * OnMissionStart calls the stages in a fixed order. Each stage either plays dialogs, camera moves
 * and guided input, or, when its skip flag is set, places units and kills enemies directly to
 * reach the same end state. The OnGameEvent overloads receive deaths, moves, cell entries and
 * skill uses, and either set flags that the stage loops poll every frame or start side coroutines.
 * Stage two is a small state machine in stage2CState: OnSmoke, OnConcentration and OnTurnStart
 * advance it, and Stage2C, Stage2MoveAIUnits, the zone1 handler and Stage2WaitForSquadDeath read
 * it. Fields marked Serialize carry progress across save and load, and OnDeserialized restarts the
 * arrow coroutines from those fields.
 */
using System;
using System.Collections;
using System.Linq;
using LORROTEC.FendeTia.Ai;
using LORROTEC.FendeTia.Ai.Units;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class MEX_Tutorial_2 : IgTutorialScript
{
    /// <summary>
    /// Number of Team2 kills covered by the scripted loot plan in OnGameEvent(Death). Kills up to
    /// this count get fixed money or the chest, and every kill after it gets a random amount.
    /// </summary>
    [SerializeField] private int victims = 7;
    /// <summary>
    /// Added to the shop in OnMissionInit. Stage3C repeats its buying steps until sunny carries
    /// this item, and WaitUseStimulator waits until its effect is on sunny.
    /// </summary>
    [SerializeField] private string itemForSunny = "i_stimulator";
    /// <summary>
    /// Only registered as a viewed shop entry in OnMissionInit; no stage checks for it.
    /// </summary>
    [SerializeField] private string itemForRose = "i_adrenaline";
    /// <summary>
    /// Shown as a floating number above rose in Stage3C, and added to the profile by
    /// Stage3CAddMoney once unit info opens.
    /// </summary>
    [SerializeField] private int startMoney = 52000;
    /// <summary>
    /// Total of the scripted kill money and the base of the victory reward. OnGameEvent(Death)
    /// splits it between the early kills.
    /// </summary>
    [SerializeField] private int lootMoney = 9000;
    [SerializeField] private int lootMoneyPerVictim = 1000;
    /// <summary>
    /// Set to null in OnMissionInit when the mission is already complete. That switches the kill
    /// loot plan to money only and leaves the reward chest empty.
    /// </summary>
    [SerializeField] [Serialize] private string lootChest = "chest_brown";
    /// <summary>
    /// Number of leading stages to fast-forward. OnMissionStart passes skip-- &gt; 0 to each stage
    /// in turn, so a value of 2 skips only Stage0 and Stage1A.
    /// </summary>
    public int skip;

    [SerializeField] private IgSpawn spawn_sunny;
    [SerializeField] private IgSpawn spawn_rose;

    #region stage 1

    [SerializeField] private Transform waypoint_1_a;
    [SerializeField] private Transform waypoint_1_b;
    [SerializeField] private Transform waypoint_1_c;
    [SerializeField] private IgZone smoke_zone;
    [SerializeField] private IgDoor squad_b_door;

    [SerializeField] private IgWaypoint waypoint_3_b;
    [SerializeField] private IgWaypoint waypoint_3_c;
    [SerializeField] private IgWaypoint waypoint_3_d;
    [SerializeField] private IgWaypoint waypoint_3_f;
    [SerializeField] private IgWaypoint waypoint_3_g;

    [SerializeField] private Transform campoint_1;
    [SerializeField] private Transform campoint_2;
    [SerializeField] private Transform campoint_3;

    [SerializeField] private IgSpawn spawn_a_assault_1;
    [SerializeField] private IgSpawn spawn_a_assault_2;
    [SerializeField] private IgSpawn spawn_a_shotgun_1;
    [SerializeField] private IgSpawn spawn_a_shotgun_2;
    [Serialize] private IgUnit sunny;
    [Serialize] private IgUnit rose;
    [Serialize] private IgUnit a_assault_1;
    [Serialize] private IgUnit a_assault_2;
    [Serialize] private IgUnit a_shotgun_1;
    [Serialize] private IgUnit a_shotgun_2;

    [SerializeField] private IgSpawn spawn_b_assault_1;
    [SerializeField] private IgSpawn spawn_b_assault_2;
    [SerializeField] private IgSpawn spawn_b_assault_3;
    [SerializeField] private IgSpawn spawn_c_assault_1;
    [SerializeField] private IgSpawn spawn_c_assault_2;
    [SerializeField] private IgSpawn spawn_c_shotgun_1;
    [SerializeField] private IgSpawn spawn_c_scout_1;
    [Serialize] private IgUnit b_assault_1;
    [Serialize] private IgUnit b_assault_2;
    [Serialize] private IgUnit b_assault_3;

    [SerializeField] private Transform waypoint_a_assault_1;
    [SerializeField] private Transform waypoint_a_assault_2;
    [SerializeField] private Transform waypoint_a_shotgun_1;
    [SerializeField] private Transform waypoint_a_shotgun_2;

    [SerializeField] [DoNotSerialize] private IgZone zone1;
    [SerializeField] [DoNotSerialize] private IgZone zone2;

    [SerializeField] [DoNotSerialize] private GameObject arrowPrefab;
    [SerializeField] private AudioSource alarm;

    /// <summary>
    /// Token passed to every hide/show and disable/enable UI call. The same instance undoes each
    /// call, so replacing it would leave panels hidden and notifications disabled.
    /// </summary>
    private object disabler = new object();

    /// <summary>
    /// Running count of Team2 deaths. It selects which loot each victim carries.
    /// </summary>
    [Serialize] private int victimsCount;
    /// <summary>
    /// Set when the player leaves the guided path in Stage1C or Stage1D. OnMissionStart then skips
    /// Stage1D and runs FreeStage1 with AI enabled.
    /// </summary>
    [Serialize] private bool freeMode;

    /// <summary>
    /// While this is set, each Move event for rose raises needCheckUnitDistance. Stage3A consumes
    /// that flag once on the player turn.
    /// </summary>
    [Serialize] private bool checkUnitDistance;
    /// <summary>
    /// Set by the UnitInCell handler when sunny enters zone1 after stage two is Done. Stage3A ends
    /// its loop on it.
    /// </summary>
    [Serialize] private bool sunnyEnterZone;
    [DoNotSerialize] private bool needCheckUnitDistance;

    /// <summary>
    /// Gates the Move handler that sets sunnyFinishRun when sunny ends a move inside zone2. Stage3D
    /// clears both flags after reacting once.
    /// </summary>
    [Serialize] private bool checkSunnyFinishRun;
    [DoNotSerialize] private bool sunnyFinishRun;

    /// <summary>
    /// Each flag keeps its helper coroutine running while true. The flags are saved but the arrow
    /// objects are not, so OnDeserialized restarts the matching coroutines to recreate the arrows.
    /// </summary>
    [Serialize] private bool showAcidThrowPlaceArrow;
    [Serialize] private bool showSmokeSkillArrow;
    [Serialize] private bool waitForEndTurnArrow;
    [Serialize] private bool showConcentrationSkillArrow;

    /// <summary>
    /// The cell next to the smoke where sunny should stand for concentration. Stage2B chooses it,
    /// and Stage2C fails the drill if rose stands on it.
    /// </summary>
    [Serialize] private IgCoord sunnyConcentrationCell;

    /// <summary>
    /// Sum of the random money from kills beyond victims. OnMissionStart adds it to lootMoney in
    /// the final reward.
    /// </summary>
    [Serialize] private int addLootMoney;

    /// <summary>
    /// Single world marker made by ShowTargetPoint. ShowTargetPoint returns early while the marker
    /// exists, so at most one is alive at a time.
    /// </summary>
    [DoNotSerialize] private GameObject targetArrow;
    /// <summary>
    /// Single skill button arrow made by ShowSkillArrow. HideSkillArrow nulls it so a new one can
    /// be created later.
    /// </summary>
    [DoNotSerialize] private IgTutorialScript.IntantiatedPrefab skillArrow;

    /// <summary>
    /// Set once Stage2MoveAIUnits stops walking the b squad and hands it to the AI. From then on
    /// Stage2C fails the drill if smoke has still not been used.
    /// </summary>
    [Serialize] private bool stage2SquadFinished;
    /// <summary>
    /// Progress of the smoke-then-concentration drill, in this order. WaitForSmoke lasts until rose
    /// uses her second skill inside smoke_zone. WaitForConcentration lasts until sunny uses his
    /// while hidden. WaitForEndTurn lasts until the next player turn starts, and Ready follows it.
    /// Done is set when the squad stage ends. None marks a failed drill and ends Stage2C.
    /// </summary>
    private enum Stage2CState
    {
        None = 0,
        WaitForSmoke,
        WaitForConcentration,
        WaitForEndTurn,
        Ready,
        Done
    }
    [Serialize] private Stage2CState stage2CState;

    [Serialize] private IgTutorialHacks storeTutorialHacks = new IgTutorialHacks();
    /// <summary>
    /// Combat tick by which sunny must use concentration, equal to the tick of the smoke plus 2. A
    /// value of -1 means it is not set yet, and Stage2MoveAIUnits checks for -1 before comparing.
    /// </summary>
    [Serialize] private int tickForConcentration = -1;
    #endregion

    public MEX_Tutorial_2() { }

    /// <summary>
    /// Prepares the mission before it starts. On replays it drops the chest, then it switches the
    /// profile to tutorial mode, adds the two items to the shop and spawns rose then sunny. It
    /// returns null, so no coroutine runs.
    /// </summary>
    public override System.Collections.IEnumerator OnMissionInit()
    {
        if (IgSingletonClassic<IgPlayerProfile>.i.IsMissionComplete(BrideRia.i.missionParams.mission.ident))
        {
            lootChest = null;
        }

        IgSingletonClassic<IgPlayerProfile>.i.SwitchToTutorial();
        IgSingletonClassic<IgPlayerProfile>.i.AddViewShopItem(itemForRose, false, true, false);
        IgSingletonClassic<IgPlayerProfile>.i.AddShopItem(itemForSunny);
        rose = IgCombat.i.SpawnUnit(spawn_rose);
        sunny = IgCombat.i.SpawnUnit(spawn_sunny);
        return null;
    }

    /// <summary>
    /// Main sequence. It hides HUD parts under the disabler token, starts combat, runs stages one,
    /// two and three in order, then writes the reward, ends with victory and restores
    /// notifications.
    /// </summary>
    public override System.Collections.IEnumerator OnMissionStart()
    {
        IgCombatUI.instance.HideCounterPanel(this);
        if (!IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackGeneralCompleted(IgDatabase.MissionPack.Ident.TUTOR))
        {
            EnableSkipButton();
        }

        // AI stays off while scripted stages move the enemies. freeMode or Stage2MoveAIUnits turns
        // it back on.
        IgAi.i.enableAi = false;
        BrideRia.i.combat.demoMode = false;
        // SetAll resets every input block. Most stages call it first and then unblock only what
        // they need.
        IgTutorialHacks.SetAll();
        IgTutorialHacks.BlockAllCellsInfo();
        IgTutorialHacks.blockToolTips = true;
        IgTutorialHacks.blockShop = true;
        IgTutorialHacks.hideButtonUnitSkillB = true;
        IgCombatUI.i.TaskPanel.autoPullInDisabled += disabler;
        IgCombatUI.i.HideUnitHUD(disabler);
        IgCombatUI.i.HideMainPanel(disabler);
        IgCombatUI.instance.Notification.Disable(disabler);
        StartCombat();
        // Two frames pass after StartCombat before the first stage runs.
        yield return null;
        yield return null;

        freeMode = false;
        // Each stage call consumes one skip count. For example, skip 3 skips Stage0, Stage1A and
        // Stage1B, and Stage1C then runs normally.
        yield return Stage0(skip-- > 0);
        yield return Stage1A(skip-- > 0);
        yield return Stage1B(skip-- > 0);
        yield return Stage1C(skip-- > 0);
        // Stage1D runs, and consumes a skip count, only when Stage1C ended on the guided path.
        if (!freeMode)
            yield return Stage1D(skip-- > 0);

        if (freeMode)
        {
            freeMode = false;
            IgAi.i.enableAi = true;
            yield return FreeStage1();
        }

        // Runs alongside the rest and advances the b squad on each enemy turn. The wait below
        // holds until the first player turn after stage one ends its turn.
        this.StartExtendedCoroutine(Stage2MoveAIUnits());

        while (IgCombat.i.side != IgUnit.Side.Team1)
            yield return null;

        yield return Stage2B(skip-- > 0);
        // Stage2C watches the smoke drill in parallel while Stage2WaitForSquadDeath blocks until
        // the squad is dead.
        this.StartExtendedCoroutine(Stage2C());
        yield return Stage2WaitForSquadDeath(skip-- > 0);
        yield return Stage3A(skip-- > 0);
        yield return Stage3C(skip-- > 0);
        yield return Stage3D(skip-- > 0);

        IgSingletonClassic<IgPlayerProfile>.i.SwitchToMain();
        // The reward is reset and then filled. The money is the fixed lootMoney plus the random
        // money from extra kills, e.g. 9000 plus 1200 gives 10200. The chest is null on replays.
        BrideRia.i.reward = default(BrideRia.Reward);
        BrideRia.i.reward.lootMoney = lootMoney + addLootMoney;
        BrideRia.i.reward.lootChest = lootChest;
        BrideRia.i.reward.place = -1;
        yield return StopCombat(BrideRiaState.VICTORY);
        // Re-enables notifications with the same token that disabled them at the start.
        IgCombatUI.instance.Notification.Enable(disabler);
        StopMission();
    }

    /// <summary>
    /// Opening stage. It plays a dialog and the alarm and moves the camera to campoint_1. It then
    /// spawns the a squad in two pairs that walk to their waypoints and face rose, or are placed
    /// there directly when skipped. It ends by showing the main panel, actions and effect signs.
    /// </summary>
    private IEnumerator Stage0(bool _skip)
    {
        IgTutorialHacks.SetAll();
        if (!_skip)
        {
            yield return TutorialDialog(sunnyDlg, IgLocTag.DLG_TUTORIAL2_0);
            alarm.Play();
            yield return Wait(1.5f);
        }
        if (!_skip)
        {
            CameraEx(new IgCameraLookAt(campoint_1, 3f) & new IgCameraZoom(0.2f, 3f));
            yield return Wait(1.5f);
        }
        else
        {
            CameraEx(new IgCameraLookAt(campoint_1, 0f));
        }

        a_assault_1 = IgCombat.i.SpawnUnit(spawn_a_assault_1);
        a_shotgun_1 = IgCombat.i.SpawnUnit(spawn_a_shotgun_1);
        if (!_skip)
        {
            UnitWalk(a_assault_1, IgGrid.i.RemapToCoord(waypoint_a_assault_1.position));
            UnitWalk(a_shotgun_1, IgGrid.i.RemapToCoord(waypoint_a_shotgun_1.position));
            yield return Wait(1f);
        }
        else
        {
            a_assault_1.SetupPositionAligned(waypoint_a_assault_1.position);
            a_shotgun_1.SetupPositionAligned(waypoint_a_shotgun_1.position);
        }
        a_assault_2 = IgCombat.i.SpawnUnit(spawn_a_assault_2);
        a_shotgun_2 = IgCombat.i.SpawnUnit(spawn_a_shotgun_2);
        if (!_skip)
        {
            UnitWalk(a_assault_2, IgGrid.i.RemapToCoord(waypoint_a_assault_2.position));
            UnitWalk(a_shotgun_2, IgGrid.i.RemapToCoord(waypoint_a_shotgun_2.position));
            // Both pairs finish walking before they turn to face rose.
            yield return WaitForIdle();
            a_assault_1.FaceTarget(rose.position);
            a_assault_2.FaceTarget(rose.position);
            a_shotgun_1.FaceTarget(rose.position);
            a_shotgun_2.FaceTarget(rose.position);
        }
        else
        {
            a_assault_2.SetupPositionAligned(waypoint_a_assault_2.position);
            a_shotgun_2.SetupPositionAligned(waypoint_a_shotgun_2.position);
        }

        IgCombatUI.i.ShowMainPanel(disabler);
        IgCombatUI.i.ShowUnitActions(disabler);
        IgCombatUI.i.ShowUnitEffectSigns(disabler);
        if (!_skip)
        {
            yield return TutorialDialogWithContinue(roseDlg, IgLocTag.DLG_TUTORIAL2_2);
        }
    }

    /// <summary>
    /// Introduces the enemies and rose's first skill. It then sets showAcidThrowPlaceArrow and
    /// starts UpdateArrowVisibility for the marker at waypoint_1_a. The skip path only sets the
    /// flag and does not start the marker coroutine.
    /// </summary>
    private IEnumerator Stage1A(bool _skip)
    {
        IgTutorialHacks.SetAll();
        IgCombatUI.i.ShowUnitStates(disabler);
        IgTutorialHacks.blockEnemySelector = false;
        // The zoom is saved before zooming in to 1, so it can be restored when the camera returns
        // to rose.
        var normZoom = IgCamera.i.state.zoom;
        var closeZoom = 1f;
        if (!_skip)
        {
            IgCombatUI.i.SelectEnemy(a_shotgun_2);
            yield return CameraEx(new IgCameraLookAt(a_shotgun_2, 1f) & new IgCameraZoom(closeZoom, 1f));
            yield return Wait(1f);
            IgCombatUI.i.SelectEnemy(a_shotgun_1);
            yield return CameraEx(new IgCameraLookAt(a_shotgun_1, 1f));
            yield return Wait(1f);
            IgCombatUI.i.SelectEnemy(null);
            yield return TutorialDialogWithContinue(roseDlg, IgLocTag.DLG_TUTORIAL2_3);
            CameraEx(new IgCameraLookAt(rose) & new IgCameraZoom(normZoom));

            // Points at the first skill button while its info is shown, then removes the pointer
            // after the dialog.
            var pref1 = TutorialPrefab("Tutorial_Arrow_Right", IgTutorialScript.IntantiatedPrefab.Parent.MainUI, "Tutorial_arrow_blinks", MakeSkillButtonPointerPosition(false, 1));
            yield return ShowSkillInfo(false, 1);
            yield return TutorialDialogWithContinue(roseDlg, IgLocTag.DLG_TUTORIAL2_4);
            yield return Wait(.5f);
            DestroyTutorialPrefab(pref1);

            showAcidThrowPlaceArrow = true;
            StartCoroutine(UpdateArrowVisibility());

            CameraEx(new IgCameraLookAt(waypoint_1_a));
            yield return TutorialDialogWithContinue(roseDlg, IgLocTag.DLG_TUTORIAL2_5);
            yield return Wait(.5f);
            CameraEx(new IgCameraLookAt(waypoint_1_b));
            yield return TutorialDialog(roseDlg, IgLocTag.DLG_TUTORIAL2_5_2);
            ShowTask(IgLocTag.TASK_TUTORIAL2_1);
            yield return Wait(.5f);
        }
        else
        {
            showAcidThrowPlaceArrow = true;
        }
        // Lifted on both paths so that path, cell and attack range info are visible in Stage1C.
        IgTutorialHacks.blockAllyPathInfo = false;
        IgTutorialHacks.blockCellsInfo = false;
        IgTutorialHacks.blockAttackRange = false;
    }

    /// <summary>
    /// Keeps the waypoint_1_a marker visible only while rose is the active ally, and changes
    /// renderers only when that state flips. The loop ends when the flag is cleared elsewhere or
    /// rose dies, and the marker is then destroyed.
    /// </summary>
    private System.Collections.IEnumerator UpdateArrowVisibility()
    {
        var arr1 = CreateArrowObject(waypoint_1_a.position);
        bool acidThrowPlaceArrowVisible = true;
        while (showAcidThrowPlaceArrow)
        {
            if (rose.dead)
            {
                showAcidThrowPlaceArrow = false;
                break;
            }

            var show = IgCombat.i.activeAlly == rose;
            if (acidThrowPlaceArrowVisible != show)
            {
                acidThrowPlaceArrowVisible = show;
                arr1.SetRenderableRecursively(show);
            }
            yield return null;
        }

        UnityEngine.Object.DestroyObject(arr1);
    }

    /// <summary>
    /// Brings pref in line with show. It destroys an existing arrow when show is false, creates one
    /// at the first secondary skill button when show is true, and otherwise does nothing. Calling
    /// it every frame therefore never makes more than one arrow.
    /// </summary>
    private void UpdateSkillArrow(bool show, ref GameObject pref)
    {
        if (pref != null && !show)
        {
            IgUtils.SafeDestroy(ref pref);
        }
        else if (pref == null && show)
        {
            pref = CreateTutorialPrefab("Tutorial_Arrow_Left", IgTutorialScript.IntantiatedPrefab.Parent.MainUI,
                "Tutorial_arrow_blinks", MakeSkillButtonPointerPosition(true, 0));
        }
    }

    /// <summary>
    /// Points at rose's skill button while rose is active. It records her cell at start and stops
    /// as soon as she leaves that cell or dies, clearing the flag so a reload does not restart it.
    /// Stage2MoveAIUnits and OnSmoke can also clear the flag.
    /// </summary>
    private System.Collections.IEnumerator UpdateSmokeSkillArrowVisibility()
    {
        GameObject pref = null;
        var stayCell = rose.coord;
        while (showSmokeSkillArrow)
        {
            if (stayCell != rose.coord || rose.dead)
            {
                showSmokeSkillArrow = false;
                break;
            }

            UpdateSkillArrow(IgCombat.i.activeAlly == rose, ref pref);

            yield return null;
        }

        IgUtils.SafeDestroy(ref pref);
    }

    /// <summary>
    /// Shows the end turn finger until the flag is cleared or the side stops being Team1. It then
    /// clears the flag itself, so the finger is not recreated after a reload.
    /// </summary>
    private System.Collections.IEnumerator UpdateWaitForEndTurnArrow()
    {
        var pref = CreateEndTurnFingerObject();
        while (waitForEndTurnArrow && IgCombat.i.side == IgUnit.Side.Team1)
            yield return null;

        IgUtils.SafeDestroy(ref pref);
        waitForEndTurnArrow = false;
    }

    /// <summary>
    /// Shows sunny's skill arrow only on the tick equal to tickForConcentration during the player
    /// turn, and only while the skill is usable from his cell. For example, smoke at tick 10 gives
    /// one chance at tick 12.
    /// </summary>
    private System.Collections.IEnumerator UpdateConcentrationSkillArrowVisibility()
    {
        GameObject pref = null;
        var stayCell = sunny.coord;
        while (showConcentrationSkillArrow)
        {
            // The flag drops when sunny moves, the deadline passes or he dies. There is no break,
            // so the tick check below still runs this frame, and the loop exits at the next check
            // before the arrow is destroyed.
            if (stayCell != sunny.coord || IgCombat.i.tick > tickForConcentration || sunny.dead)
            {
                showConcentrationSkillArrow = false;
            }
            if (IgCombat.i.tick == tickForConcentration && IgCombat.i.side == IgUnit.Side.Team1)
            {
                if (IgCombat.i.CanUseSkill(sunny.parms.secondaryB, sunny, sunny.coord) == IgCombat.CantUseSkill.Ok)
                    UpdateSkillArrow(IgCombat.i.activeAlly == sunny, ref pref);
                else
                    showConcentrationSkillArrow = false;
            }

            yield return null;
        }

        IgUtils.SafeDestroy(ref pref);
    }

    /// <summary>
    /// Points at rose's action point counter, selects rose and zooms out. It then moves the camera
    /// three quarters of the way from campoint_2 toward waypoint_1_a and hands camera control to
    /// the player.
    /// </summary>
    private IEnumerator Stage1B(bool _skip)
    {
        var closeZoom = 1f;
        if (!_skip)
        {
            yield return Wait(1f);
            yield return CameraEx(new IgCameraLookAt(campoint_2, 1f) & new IgCameraZoom(closeZoom, 1f));

            var pref1 = TutorialPrefab("Tutorial2_01_1", IgTutorialScript.IntantiatedPrefab.Parent.MainUI);
            var pref2 = TutorialPrefab("Tutorial_Arrow_Left", IgTutorialScript.IntantiatedPrefab.Parent.MainUI,
                "Tutorial_arrow_blinks",
                IgCombatUI.i.UnitActions.allyButton.ap.transform.position + new Vector3(0, 0, -0.1f));
            yield return TutorialDialog(roseDlg, IgLocTag.DLG_TUTORIAL2_6);
            DestroyTutorialPrefab(pref1);
            DestroyTutorialPrefab(pref2);
            IgCombatUI.i.SelectUnit(rose);
            yield return IgCamera.instance.StopThreads().AddThread(new IgCameraZoom(0f));
            yield return IgCamera.instance.StopThreads().AddThread(new IgCameraLookAt(Vector3.Lerp(campoint_2.position, waypoint_1_a.position, 0.75f), 1f));
            // userZoom takes the current zoom so that user control starts where the scripted zoom
            // ended.
            IgCamera.instance.common.userZoom = IgCamera.instance.state.zoom;
            IgCamera.instance.StopThreads().AddThread(new IgCameraUserControl());
        }
        else
        {
            IgCombatUI.i.SelectUnit(rose);
        }
    }

    /// <summary>
    /// True only while both player units are alive. Most stage loops use it for their success and
    /// failure conditions.
    /// </summary>
    bool IsCommandAlive()
    {
        return rose.alive && sunny.alive;
    }

    /// <summary>
    /// Waits frame by frame for rose's first skill to strip both shotgunners' armor. On each idle,
    /// unpaused frame it checks success first and then whether the guided path is still reachable.
    /// On every frame it updates the target marker and the skill arrow.
    /// </summary>
    private IEnumerator Stage1C(bool _skip)
    {
        if (!_skip)
        {
            ShowTaskIfNeed(IgLocTag.TASK_TUTORIAL2_1);
            FreeUserAction();

            while (true)
            {
                if (CanProcessStage())
                {
                    // sunny's state is checked here because Stage1D needs him to use his first
                    // skill on the same waypoint_1_b cell.
                    var sunnyFail = !CheckSunnyDoItRight1();
                    if (a_shotgun_1.actualArmor == 0 && a_shotgun_2.actualArmor == 0 && IsCommandAlive() && !sunnyFail)
                    {
                        break;
                    }
                    else if (sunnyFail || !CheckRoseDoItRight1())
                    {
                        showAcidThrowPlaceArrow = false;
                        HideTargetPoint();
                        HideSkillArrow();
                        IgTutorialHacks.SetAll();
                        ShowTask(IgLocTag.TASK_TUTORIAL2_2);
                        yield return TutorialDialog(roseDlg, IgLocTag.DLG_TUTORIAL2_5A);
                        freeMode = true;
                        yield break;
                    }
                }

                var targetCoord = IgGrid.i.RemapToCoord(waypoint_1_b.position);
                // While rose's first skill is usable on the waypoint_1_b cell, the place marker
                // gives way to a target marker at that cell, and the camera turns to it.
                if (rose.alive && IgCombat.i.CanUseSkill(rose.parms.secondaryA, null, targetCoord) == IgCombat.CantUseSkill.Ok)
                {
                    showAcidThrowPlaceArrow = false;
                    yield return IgCamera.instance.StopThreads().AddThread(new IgCameraLookAt(waypoint_1_b, 1f));
                    IgCamera.instance.StopThreads().AddThread(new IgCameraUserControl());
                    ShowTargetPoint(waypoint_1_b.position);
                    // The button arrow appears only after the player has selected the target cell
                    // itself, that is when activeCell holds that cell's grid index. A value of -1
                    // or any other cell hides the arrow.
                    if (IgCombat.i.activeCell >= 0 && IgGrid.i[IgCombat.i.activeCell].coord == targetCoord)
                        ShowSkillArrow();
                    else
                        HideSkillArrow();
                }
                else
                {
                    HideTargetPoint();
                    HideSkillArrow();
                }

                yield return null;
            }

            TaskComplete();
            HideTargetPoint();
            HideSkillArrow();
            IgTutorialHacks.SetAll();
        }
        else
        {
            // Places rose at the throw spot and zeroes both shotgunners' armor, which is the same
            // end state the guided loop checks for.
            rose.SetupPositionAligned(waypoint_1_a.position);
            a_shotgun_1.stateArmor = 0;
            a_shotgun_2.stateArmor = 0;
        }
        // Cleared on both paths so that UpdateArrowVisibility exits and destroys its marker.
        showAcidThrowPlaceArrow = false;
    }

    /// <summary>
    /// Stage checks run only when the game is idle and not paused, so outcomes are judged after
    /// actions and animations have settled.
    /// </summary>
    private static bool CanProcessStage()
    {
        return BrideRia.i.IsIdle() && !BrideRia.i.isPaused;
    }

    private void ShowTargetPoint(Vector3 point)
    {
        if (targetArrow)
            return;
        targetArrow = CreateArrowObject(point);
    }
    
    private void HideTargetPoint()
    {
        IgUtils.SafeDestroy(ref targetArrow);
    }

    private void ShowSkillArrow()
    {
        if (skillArrow != null)
            return;
        skillArrow = TutorialPrefab("Tutorial_Arrow_Right", IgTutorialScript.IntantiatedPrefab.Parent.MainUI,
            "Tutorial_arrow_blinks", MakeSkillButtonPointerPosition(false, 1));
    }
    
    private void HideSkillArrow()
    {
        DestroyTutorialPrefab(skillArrow);
        skillArrow = null;
    }

    /// <summary>
    /// Lifts the movement, selection and camera blocks only. Attacks and skills stay blocked until
    /// FreeUserAction.
    /// </summary>
    private static void FreeUserMove()
    {
        IgTutorialHacks.blockUnitSelect = false;
        IgTutorialHacks.blockCameraMove = false;
        IgTutorialHacks.blockCameraZoom = false;
        IgTutorialHacks.blockUnitMove = false;
        IgTutorialHacks.blockCellSelect = false;
        IgTutorialHacks.blockAllyUnitsSwipeButton = false;
        IgTutorialHacks.blockAllyUnitTapButton = false;
        IgTutorialHacks.blockAllyUnitDoubleTapButton = false;
        IgTutorialHacks.blockEnemyUnitTapButton = false;
        IgTutorialHacks.blockEnemyUnitDoubleTapButton = false;
        IgTutorialHacks.blockInterruptFollow = false;
        IgTutorialHacks.blockMoveByButtons = false;
    }

    /// <summary>
    /// Everything FreeUserMove lifts, plus attacks, both skills, return fire and automatic ally
    /// selection.
    /// </summary>
    private static void FreeUserAction()
    {
        FreeUserMove();
        IgTutorialHacks.blockUnitAttack = false;
        IgTutorialHacks.blockUnitSkillA = false;
        IgTutorialHacks.blockUnitSkillB = false;
        IgTutorialHacks.blockReturnFire = false;
        IgTutorialHacks.blockAutoSelectAlly = false;
    }

    /// <summary>
    /// A unit can still follow the guided script only while it is alive and neither of its
    /// secondary skills is in cooldown. Using either skill early or on the wrong target therefore
    /// fails this check.
    /// </summary>
    bool CheckUnitDoItRight1(IgUnit unit)
    {
        if (unit.dead)
            return false;
        if (IgCombat.i.IsSkillInCooldown(unit.parms.secondaryA))
            return false;
        if (IgCombat.i.IsSkillInCooldown(unit.parms.secondaryB))
            return false;
        return true;
    }

    /// <summary>
    /// Returns how many steps unit needs to reach a cell from which skill reaches target. The
    /// result is 0 if the unit is already in range, Int32.MaxValue if no candidate cell can be
    /// reached, and otherwise the shortest path length found.
    /// </summary>
    private static int DistanceToCellForUseSkill(IgUnit unit, IgSkill skill, IgCoord target)
    {
        var range = skill.range;
        if (unit.coord.IsCoordInRange(target, range))
            return 0;
        int minDist = Int32.MaxValue;
        int start = BrideRia.i.graph.FindNodeIndexAt(unit.coord);
        // When the unit's own cell has no graph node, 1000 is returned as the step count.
        if (start == -1)
            return 1000;
        // Scans the square of side 2*range+1 centred on target, e.g. 25 cells for range 2. It
        // keeps only cells that are in range, on the graph, not locked and reachable by a path.
        for (int r = -range; r <= range; r++)
        {
            for (int c = -range; c <= range; c++)
            {
                var coord = target + new IgCoord(r, c);
                if (!coord.IsCoordInRange(target, range))
                    continue;
                var end = BrideRia.i.graph.FindNodeIndexAt(coord);
                if (end == -1)
                    continue;
                if (BrideRia.i.graph.IsNodeLocked(end))
                    continue;
                int[] route;
                int[] actionPoints;
                if (!BrideRia.i.graph.FindPath(start, end, out route, out actionPoints))
                    continue;
                // A route of 4 nodes counts as 3 steps.
                var dist = route.Length - 1;  // one step from start
                if (dist < minDist)
                    minDist = dist;
            }
        }
        return minDist;
    }
    
    /// <summary>
    /// Estimates whether rose can still walk to a throw cell and use her first skill this turn. For
    /// example, 3 steps at move cost 2 plus a use cost of 4 needs 10 AP, so 9 AP fails.
    /// </summary>
    bool CheckRoseDoItRight1()
    {
        if (!CheckUnitDoItRight1(rose))
            return false;
        var roseUseCountMax = DistanceToCellForUseSkill(rose, rose.parms.secondaryA, IgGrid.i.RemapToCoord(waypoint_1_b.position));
        if (roseUseCountMax == Int32.MaxValue)
            return false;
        var roseEstimateActionPoint = roseUseCountMax * rose.moveCost + rose.parms.secondaryA.actualUseCost;
        if (rose.ap < roseEstimateActionPoint)
            return false;
        return true;
    }

    /// <summary>
    /// sunny is expected to use his skill without moving, so only the skill cost is compared with
    /// his AP.
    /// </summary>
    bool CheckSunnyDoItRight1()
    {
        if (!CheckUnitDoItRight1(sunny))
            return false;
        var sunnyEstimateActionPoint = sunny.parms.secondaryA.actualUseCost;
        if (sunny.ap < sunnyEstimateActionPoint)
            return false;
        return true;
    }

    /// <summary>
    /// sunny's turn of stage one: he uses his first skill on the waypoint_1_b cell until all four a
    /// squad units die. Failure works as in Stage1C and sets freeMode. Both paths end by spawning
    /// the b squad and ending the turn.
    /// </summary>
    private IEnumerator Stage1D(bool _skip)
    {
        if (freeMode)
            yield break;
        if (!_skip)
        {
            FreeUserAction();
            IgCombatUI.i.SelectUnit(sunny);
            // Marks where sunny should stand. The marker is removed once his skill becomes usable
            // on the target.
            var arr1 = CreateArrowObject(waypoint_1_c.position);
            CameraEx(new IgCameraLookAt(waypoint_1_c));

            var pref1 = TutorialPrefab("Tutorial_Arrow_Right", IgTutorialScript.IntantiatedPrefab.Parent.MainUI, "Tutorial_arrow_blinks", MakeSkillButtonPointerPosition(false, 1));
            yield return ShowSkillInfo(false, 1);
            yield return TutorialDialogWithContinue(sunnyDlg, IgLocTag.DLG_TUTORIAL2_9);
            yield return Wait(.5f);
            DestroyTutorialPrefab(pref1);
            CameraEx(new IgCameraLookAt(waypoint_1_b));
            yield return TutorialDialog(sunnyDlg, IgLocTag.DLG_TUTORIAL2_9_2);
            ShowTask(IgLocTag.TASK_TUTORIAL2_3);
            yield return Wait(.5f);
            yield return CameraEx(new IgCameraLookAt(sunny));

            while (true)
            {
                if (CanProcessStage())
                {
                    if (!a_shotgun_1.alive && !a_shotgun_2.alive && !a_assault_1.alive && !a_assault_2.alive && IsCommandAlive())
                    {
                        break;
                    }
                    else if (!CheckSunnyDoItRight1())
                    {
                        IgUtils.SafeDestroy(ref arr1);
                        HideTargetPoint();
                        HideSkillArrow();
                        IgTutorialHacks.SetAll();
                        ShowTask(IgLocTag.TASK_TUTORIAL2_2);
                        yield return TutorialDialog(sunnyDlg, IgLocTag.DLG_TUTORIAL2_5B);
                        freeMode = true;
                        yield break;
                    }
                }

                var targetCoord = IgGrid.i.RemapToCoord(waypoint_1_b.position);
                if (sunny.alive && IgCombat.i.CanUseSkill(sunny.parms.secondaryA, null, targetCoord) == IgCombat.CantUseSkill.Ok)
                {
                    IgUtils.SafeDestroy(ref arr1);
                    ShowTargetPoint(waypoint_1_b.position);
                    if (IgCombat.i.activeCell >= 0 && IgGrid.i[IgCombat.i.activeCell].coord == targetCoord)
                        ShowSkillArrow();
                    else
                        HideSkillArrow();
                }
                else
                {
                    HideTargetPoint();
                    HideSkillArrow();
                }

                yield return null;
            }

            TaskComplete();
            HideTargetPoint();
            HideSkillArrow();
            IgUtils.SafeDestroy(ref arr1);
        }

        if (!_skip)
        {
            // The guided path waits for the player to end the turn. The skip path places sunny,
            // kills the a squad and ends the turn automatically.
            yield return TutorialDialog(sunnyDlg, IgLocTag.DLG_TUTORIAL2_11);
            yield return SpawnStage2Enemies();
            yield return WaitUserEndTurn();
        }
        else
        {
            IgCombatUI.i.SelectUnit(sunny);
            sunny.SetupPositionAligned(waypoint_1_c.position);
            a_shotgun_1.Kill(IgUnit.DieReason.Skip, false);
            a_shotgun_2.Kill(IgUnit.DieReason.Skip, false);
            a_assault_1.Kill(IgUnit.DieReason.Skip, false);
            a_assault_2.Kill(IgUnit.DieReason.Skip, false);
            yield return SpawnStage2Enemies();
            yield return AutoNextTurn();
        }
    }

    /// <summary>
    /// Fallback after the player leaves the guided path. It unblocks all actions and next turn with
    /// AI on, then waits for an idle frame with all four a squad units dead and both player units
    /// alive. It has no failure exit, so while a player unit is dead it keeps waiting.
    /// </summary>
    private IEnumerator FreeStage1()
    {
        FreeUserAction();
        IgTutorialHacks.blockNextTurn = false;
        while (!CanProcessStage() || a_shotgun_1.alive || a_shotgun_2.alive || a_assault_1.alive || a_assault_2.alive || !IsCommandAlive())
            yield return null;

        TaskComplete();
        yield return TutorialDialog(sunnyDlg, IgLocTag.DLG_TUTORIAL2_11);
        yield return SpawnStage2Enemies();
        yield return WaitUserEndTurn();
    }

    /// <summary>
    /// Turns AI off so the script moves the b squad. It spawns the squad, unlocks and opens
    /// squad_b_door, and walks the squad two rows in the negative direction without ending the
    /// turn.
    /// </summary>
    private IEnumerator SpawnStage2Enemies()
    {
        IgAi.i.enableAi = false;
        b_assault_1 = SafeSpawn(spawn_b_assault_1);
        b_assault_2 = SafeSpawn(spawn_b_assault_2);
        b_assault_3 = SafeSpawn(spawn_b_assault_3);

        squad_b_door.Unlock();
        squad_b_door.Open();
        yield return Stage2StepAIUnits(-2, false, false);
    }

    /// <summary>
    /// Moves each living b squad unit by _step rows. The unit walks while the camera centres on the
    /// three, or is placed directly when _skip is set. autoNextTurn then ends the enemy turn, and
    /// the zoom is restored last.
    /// </summary>
    private IEnumerator Stage2StepAIUnits(int _step, bool _skip, bool autoNextTurn)
    {
        yield return null;
        // _step is a row offset, so -2 moves a unit at row 10 to row 8 in the same column.
        var step = new IgCoord(_step, 0);
        if (!_skip)
        {
            yield return CameraEx(new IgCameraLookAt(IgUtils.Middle(b_assault_1, b_assault_2, b_assault_3), 1f)
                                  & new IgCameraZoom(0.1f)
                                  );

            if (b_assault_1 != null && b_assault_1.alive)
                UnitWalk(b_assault_1, b_assault_1.coord + step, true, true);
            if (b_assault_2 != null && b_assault_2.alive)
                UnitWalk(b_assault_2, b_assault_2.coord + step, true, true);
            if (b_assault_3 != null && b_assault_3.alive)
                UnitWalk(b_assault_3, b_assault_3.coord + step, true, true);

            yield return Wait(2f);
        }
        else
        {
            if (b_assault_1 != null && b_assault_1.alive)
                b_assault_1.SetupPositionCoord(b_assault_1.coord + step);
            if (b_assault_2 != null && b_assault_2.alive)
                b_assault_2.SetupPositionCoord(b_assault_2.coord + step);
            if (b_assault_3 != null && b_assault_3.alive)
                b_assault_3.SetupPositionCoord(b_assault_3.coord + step);
        }

        if (autoNextTurn)
            yield return AutoNextTurn();

        IgCamera.i.AddThread(new IgCameraRestoreZoom());
    }

    /// <summary>
    /// Introduces second skills. It explains sunny's, then steers rose into smoke_zone and sunny to
    /// a cell beside the smoke cell, and shows task 4. The skip path only selects sunny and reveals
    /// the second skill button.
    /// </summary>
    private IEnumerator Stage2B(bool _skip)
    {
        if (!_skip)
        {
            yield return Wait(1f);
        }

        IgCombatUI.i.SelectUnit(sunny);
        if (!_skip)
        {
            yield return TutorialDialog(sunnyDlg, IgLocTag.DLG_TUTORIAL2_13);
        }
        IgTutorialHacks.hideButtonUnitSkillB = false;
        if (!_skip)
        {
            var pref1 = TutorialPrefab("Tutorial_Arrow_Left", IgTutorialScript.IntantiatedPrefab.Parent.MainUI,
                "Tutorial_arrow_blinks", MakeSkillButtonPointerPosition(true, 0));
            yield return ShowSkillInfo(true, 0);
            yield return TutorialDialog(sunnyDlg, IgLocTag.DLG_TUTORIAL2_13_2);
            yield return Wait(.5f);
            DestroyTutorialPrefab(pref1);

            IgCombatUI.i.SelectUnit(rose);
            yield return CameraEx(new IgCameraLookAt(smoke_zone));

            var pref2 = TutorialPrefab("Tutorial_Arrow_Left", IgTutorialScript.IntantiatedPrefab.Parent.MainUI,
                "Tutorial_arrow_blinks", MakeSkillButtonPointerPosition(true, 0));
            yield return ShowSkillInfo(true, 0);
            var smoke_cell = rose.coord;
            // If rose is not already inside smoke_zone, the smoke cell becomes the zone cell
            // nearest to her by Manhattan distance, and it gets a marker during the dialog.
            if (!smoke_zone.Check(rose.coord))
            {
                smoke_cell = smoke_zone.NearestManhattan(rose.coord);
                var pref3 = CreateArrowObject(IgGrid.i.CalcCellCenter(smoke_cell));
                yield return TutorialDialogWithContinue(roseDlg, IgLocTag.DLG_TUTORIAL2_12A);
                yield return Wait(.5f);
                UnityEngine.Object.DestroyObject(pref3);
            }
            else
            {
                yield return TutorialDialogWithContinue(roseDlg, IgLocTag.DLG_TUTORIAL2_12B);
                yield return Wait(.5f);
            }
            DestroyTutorialPrefab(pref2);

            // Keeps zone cells whose row or column differs from the smoke cell by exactly one. For
            // a smoke cell (5,5), (6,5), (5,4) and also (6,8) qualify, while (5,5) itself does
            // not.
            var cells_around = smoke_zone.cells.Where(x =>
                Math.Abs(x.row - smoke_cell.row) == 1 || Math.Abs(x.col - smoke_cell.col) == 1);

            // If sunny already stands on such a cell, only a dialog plays. Otherwise the nearest
            // such cell becomes sunnyConcentrationCell and is marked, and the smoke arrow
            // coroutine starts.
            if (!cells_around.Any(x => x == sunny.coord))
            {
                IgCombatUI.i.SelectUnit(sunny);
                sunnyConcentrationCell = cells_around.MinBy(x => IgCoord.ManhattanDistance(sunny.coord, x));
                ShowTargetPoint(IgGrid.i.CalcCellCenter(sunnyConcentrationCell));
                CameraEx(new IgCameraLookAt(targetArrow));
                yield return TutorialDialog(roseDlg, IgLocTag.DLG_TUTORIAL2_13A);
                yield return Wait(.5f);
                showSmokeSkillArrow = true;
                StartCoroutine(UpdateSmokeSkillArrowVisibility());
            }
            else
            {
                yield return TutorialDialog(roseDlg, IgLocTag.DLG_TUTORIAL2_13B);
            }

            ShowTask(IgLocTag.TASK_TUTORIAL2_4);
        }
    }

    /// <summary>
    /// Advances the b squad on up to three enemy turns while the drill is running. It stops early
    /// when a player unit gets close, when the drill is Done, or after the concentration deadline.
    /// It then hands the squad to the AI.
    /// </summary>
    private IEnumerator Stage2MoveAIUnits()
    {
        var step = -2;
        for (var i = 3; i > 0; i--)
        {
            // Each step waits until the player turn ends. This side change also hides the smoke
            // arrow.
            while (IgCombat.i.side == IgUnit.Side.Team1)
                yield return null;
            showSmokeSkillArrow = false;
            if (stage2CState == Stage2CState.Done)
                break;
            // Any player unit within Manhattan distance 2 of any b unit stops the scripted advance
            // at once.
            var enemyClose = false;
            foreach (var ally in IgCombat.i.playerTeam)
            {
                foreach (var enemy in new[] { b_assault_1, b_assault_2, b_assault_3 })
                {
                    if (IgCoord.ManhattanDistance(ally.coord, enemy.coord) <= 2)
                    {
                        enemyClose = true;
                        break;
                    }
                }
                if (enemyClose)
                    break;
            }
            if (enemyClose)
                break;

            // Once the concentration deadline has passed, the squad makes all remaining steps in
            // one walk. step * i is -6 on the first pass, -4 on the second and -2 on the third.
            if (tickForConcentration != -1 && IgCombat.i.tick > tickForConcentration)
            {
                yield return Stage2StepAIUnits(step * i, false, true);
                break;
            }

            yield return Stage2StepAIUnits(step, false, true);
        }

        // Reached by breaking out or after three steps. AI takes the squad, stage2SquadFinished
        // lets Stage2C judge a missed smoke, and each unit is set ready to fight.
        IgAi.i.enableAi = true;
        stage2SquadFinished = true;
        foreach (var enemy in new[] { b_assault_1, b_assault_2, b_assault_3 })
        {
            IgAi.i.GetUnitAIByIgUnit(enemy)
                .Unit.PerceptionState = PerceptionState.ReadyToFight;
        }
    }

    /// <summary>
    /// Watches the drill each frame until the state becomes Done or None. Every failure calls
    /// Stage2Fail, which sets None, so the loop ends there too. The target marker is removed on
    /// exit.
    /// </summary>
    private IEnumerator Stage2C()
    {
        stage2CState = Stage2CState.WaitForSmoke;
        while (stage2CState != Stage2CState.Done && stage2CState != Stage2CState.None)
        {
            if (CanProcessStage())
            {
                if (IgCombat.i.side == IgUnit.Side.Team1)
                {
                    // Checks run only on idle, unpaused player-turn frames, and a dead player unit
                    // fails first.
                    if (!IsCommandAlive())
                    {
                        yield return Stage2Fail(roseDlg, IgLocTag.DLG_TUTORIAL2_14D);
                        break;
                    }
                    else if (stage2CState == Stage2CState.WaitForConcentration)
                    {
                        // Passing the deadline fails the drill. On the deadline tick itself sunny
                        // must be hidden, and if concentration has not taken effect yet, task 9 is
                        // shown once.
                        if (IgCombat.i.tick > tickForConcentration)
                        {
                            yield return Stage2Fail(roseDlg, IgLocTag.DLG_TUTORIAL2_14D);
                            break;
                        }
                        else if (IgCombat.i.tick == tickForConcentration)
                        {
                            if (!IgCombat.instance.IsNodeVisibilityBlocked(sunny.coord))
                            {
                                yield return Stage2Fail(roseDlg, IgLocTag.DLG_TUTORIAL2_14D);
                                break;
                            }
                            else if (!IgCombat.i.CheckSkillEffect(sunny, sunny.parms.raw.secondary_skill_b))
                            {
                                if (CurrentTask() != IgLocTag.TASK_TUTORIAL2_9)
                                {
                                    ShowTask(IgLocTag.TASK_TUTORIAL2_9);
                                }
                            }
                        }
                    }

                    // The drill fails when the squad is handed to the AI while it is still waiting
                    // for smoke.
                    if (stage2SquadFinished &&
                        stage2CState != Stage2CState.Ready &&
                        stage2CState != Stage2CState.WaitForEndTurn &&
                        stage2CState != Stage2CState.WaitForConcentration)
                    {
                        yield return Stage2Fail(roseDlg, IgLocTag.DLG_TUTORIAL2_14D);
                        break;
                    }
                    else if (rose.coord == sunnyConcentrationCell)
                    {
                        yield return Stage2Fail(roseDlg, IgLocTag.DLG_TUTORIAL2_14D);
                        break;
                    }
                }
            }

            // Checked on every frame: the marker goes when either unit reaches the cell.
            if (sunny.coord == sunnyConcentrationCell || rose.coord == sunnyConcentrationCell)
            {
                HideTargetPoint();
            }
            yield return null;
        }

        HideTargetPoint();
    }

    /// <summary>
    /// Reacts to rose's second skill only in WaitForSmoke. After rose stops, smoke inside
    /// smoke_zone advances the drill with a deadline two ticks later, so tick 7 gives 9. Smoke
    /// elsewhere fails the drill.
    /// </summary>
    private IEnumerator OnSmoke()
    {
        if (stage2CState == Stage2CState.WaitForSmoke)
        {
            showSmokeSkillArrow = false;
            using (new CutsceneLite(false))
            {
                yield return WaitUnitIdle(rose);

                if (smoke_zone.Check(rose.coord))
                {
                    stage2CState = Stage2CState.WaitForConcentration;
                    tickForConcentration = IgCombat.i.tick + 2;
                    // If sunny is already hidden, the end turn finger and the concentration arrow
                    // start. Both flags are saved for reload.
                    if (IgCombat.instance.IsNodeVisibilityBlocked(sunny.coord))
                    {
                        yield return TutorialDialog(sunnyDlg, IgLocTag.DLG_TUTORIAL2_14B);
                        ShowTask(IgLocTag.TASK_TUTORIAL2_8);
                        waitForEndTurnArrow = true;
                        StartCoroutine(UpdateWaitForEndTurnArrow());
                        showConcentrationSkillArrow = true;
                        StartCoroutine(UpdateConcentrationSkillArrowVisibility());
                    }
                    else
                    {
                        yield return TutorialDialog(sunnyDlg, IgLocTag.DLG_TUTORIAL2_14G);
                    }
                }
                else
                {
                    yield return Stage2Fail(sunnyDlg, IgLocTag.DLG_TUTORIAL2_14F);
                }
            }
        }
    }

    /// <summary>
    /// Concentration before any smoke fails the drill. During WaitForConcentration it succeeds only
    /// if sunny is still hidden after he stops moving.
    /// </summary>
    private IEnumerator OnConcentration()
    {
        HideTargetPoint();
        if (stage2CState == Stage2CState.WaitForSmoke)
        {
            yield return Stage2Fail(roseDlg, IgLocTag.DLG_TUTORIAL2_14E);
        }
        else if (stage2CState == Stage2CState.WaitForConcentration)
        {
            using (new CutsceneLite(false))
            {
                yield return WaitUnitIdle(sunny);
                if (!IgCombat.instance.IsNodeVisibilityBlocked(sunny.coord))
                {
                    // The empty tag makes Stage2Fail skip its first dialog.
                    yield return Stage2Fail(sunnyDlg, IgLocalizationTag.empty);
                    yield break;
                }

                stage2CState = Stage2CState.WaitForEndTurn;

                // The camera state is saved so the zoom returns to the player's level after the
                // close-up.
                var state = IgCamera.i.state;
                yield return CameraEx(new IgCameraLookAt(sunny) & new IgCameraZoom(1f));
                yield return TutorialDialog(sunnyDlg, IgLocTag.DLG_TUTORIAL2_14H);
                yield return CameraEx(new IgCameraZoom(state.zoom));

                ShowTask(IgLocTag.GUI_TUTORIAL_TASK_END_TURN);
            }
        }
    }

    /// <summary>
    /// Setting None ends Stage2C and makes OnSmoke and OnConcentration ignore later skill uses. The
    /// drill is not retried, and the stage goes on until the squad dies.
    /// </summary>
    private IEnumerator Stage2Fail(string _spkr, IgLocalizationTag _dlg)
    {
        HideTargetPoint();
        showSmokeSkillArrow = false;
        stage2CState = Stage2CState.None;
        using (new CutsceneLite(false))
        {
            yield return Wait(.5f);
            if (!_dlg.IsEmpty())
            {
                yield return TutorialDialogWithContinue(_spkr, _dlg);
            }
            yield return TutorialDialog(_spkr, IgLocTag.DLG_TUTORIAL2_14A);
            ShowTask(IgLocTag.TASK_TUTORIAL2_10);
        }
    }

    /// <summary>
    /// Uses visualAlive, so a unit that is still shown as alive keeps the squad counted.
    /// </summary>
    private bool Stage2AllEnemiesDead()
    {
        return !b_assault_1.visualAlive && !b_assault_2.visualAlive && !b_assault_3.visualAlive;
    }

    /// <summary>
    /// Unblocks play and waits until the squad is dead with both player units alive, then for an
    /// idle player turn. It then marks the drill Done after the player ends the turn. The skip path
    /// kills the squad on the player turn and ends the turn automatically.
    /// </summary>
    private IEnumerator Stage2WaitForSquadDeath(bool _skip)
    {
        IgTutorialHacks.blockToolTips = false;
        if (!_skip)
        {
            FreeUserAction();

            IgTutorialHacks.blockNextTurn = false;
            while (!Stage2AllEnemiesDead() || !IsCommandAlive())
                yield return null;

            while (IgCombat.i.side != IgUnit.Side.Team1 || !CanProcessStage())
                yield return null;

            if (stage2CState == Stage2CState.Ready || stage2CState == Stage2CState.WaitForEndTurn)
            {
                // The extra dialog plays only when the drill reached WaitForEndTurn or Ready and
                // its deadline is at most two ticks after the current tick.
                if (tickForConcentration <= IgCombat.i.tick + 2)
                {
                    yield return TutorialDialog(sunnyDlg, IgLocTag.DLG_TUTORIAL2_15);
                }
            }

            TaskComplete();

            yield return WaitUserEndTurn();
            // Done switches the zone1 handler from kicking back to recording sunnyEnterZone, and
            // it stops Stage2MoveAIUnits at its next check.
            stage2CState = Stage2CState.Done;
        }
        else
        {
            while (IgCombat.i.side != IgUnit.Side.Team1)
                yield return null;
            b_assault_1.Kill(IgUnit.DieReason.Skip, false);
            b_assault_2.Kill(IgUnit.DieReason.Skip, false);
            b_assault_3.Kill(IgUnit.DieReason.Skip, false);
            stage2CState = Stage2CState.Done;
            yield return AutoNextTurn();
        }

        HideTargetPoint();
        showSmokeSkillArrow = false;
    }

    private bool CheckCanUseSkill(IgSkill skill)
    {
        return !IgCombat.i.IsSkillInCooldown(skill) && skill.owner.ap >= skill.actualUseCost;
    }

    /// <summary>
    /// Spawns the c squad and ends the turn. It then marks zone1 and lets the player move with only
    /// active-unit attacks. The loop ends on the player turn after sunny has entered zone1.
    /// </summary>
    private IEnumerator Stage3A(bool _skip)
    {
        IgTutorialHacks.SetAll();
        SafeSpawn(spawn_c_assault_1);
        SafeSpawn(spawn_c_assault_2);
        SafeSpawn(spawn_c_shotgun_1);
        SafeSpawn(spawn_c_scout_1);
        yield return null;
        yield return AutoNextTurn();

        if (!_skip)
        {
            yield return TutorialDialog(bucketDlg, IgLocTag.DLG_TUTORIAL2_17);
            yield return TutorialDialog(roseDlg, IgLocTag.DLG_TUTORIAL2_18);
            ShowTask(IgLocTag.TASK_TUTORIAL2_6);
            var pref1 = TutorialPrefab("Tutorial2_03_1", IgTutorialScript.IntantiatedPrefab.Parent.MainUI);
            yield return CameraEx(new IgCameraLookAt(IgUtils.Middle(rose, waypoint_3_b), 1f));
            yield return Wait(2f);
            // Places a marker on every zone1 cell and averages their positions to aim the camera,
            // so two cells at x 0 and x 4 give x 2.
            GameObject[] arrows = new GameObject[zone1.cells.Length];
            Vector3 center = Vector3.zero;
            for (int i = 0; i < zone1.cells.Length; i++)
            {
                Vector3 point = IgGrid.i.CalcCellCenterWithHeight(zone1.cells[i]);
                center += point;
                arrows[i] = CreateArrowObject(point);
            }
            yield return CameraEx(new IgCameraLookAt(center / arrows.Length, 1f));
            yield return Wait(2f);
            CameraEx(new IgCameraLookAt(IgCombat.i.activeAlly));
            for (int i = 0; i < arrows.Length; i++)
            {
                UnityEngine.Object.Destroy(arrows[i]);
            }
            arrows = null;
            DestroyTutorialPrefab(pref1);

            FreeUserMove();
            IgTutorialHacks.blockNextTurn = false;
            IgTutorialHacks.blockUnitAttack = false;
            IgTutorialHacks.blockReturnFire = false;
            // The player may move, attack with the active unit, return fire and end the turn.
            IgTutorialHacks.blockInactiveUnitAttack = true;

            checkUnitDistance = true;
            sunnyEnterZone = false;
            needCheckUnitDistance = false;
            while (true)
            {
                if (CanProcessStage())
                {
                    if (IgCombat.i.side != IgUnit.Side.Team1)
                    {
                        // On the enemy turn the mission pauses the game while the camera shows
                        // campoint_3 for two seconds. It then waits for the player turn and exits
                        // if sunny has entered zone1.
                        BrideRia.i.pauseByMission += this;
                        yield return CameraEx(new IgCameraLookAt(IgUtils.Middle(campoint_3), 1f));
                        yield return Wait(2f);
                        BrideRia.i.pauseByMission -= this;
                        while (IgCombat.i.side != IgUnit.Side.Team1)
                            yield return null;
                        yield return CameraEx(new IgCameraLookAt(IgCombat.i.activeAlly, 1f));
                        if (sunnyEnterZone)
                        {
                            break;
                        }
                    }
                    else if (needCheckUnitDistance)
                    {
                        if (rose.coord.ManhattanDistance(sunny.coord) > 2 && rose.alive)
                            yield return TutorialDialog(roseDlg, IgLocTag.DLG_TUTORIAL2_19);
                        needCheckUnitDistance = false;
                    }
                }
                yield return null;
            }

            checkUnitDistance = false;
            TaskComplete();
            IgTutorialHacks.SetAll();
        }
        else
        {
            sunny.SetupPositionAligned(waypoint_3_c.transform.position);
            rose.SetupPositionAligned(waypoint_3_d.transform.position);
            IgCombatUI.i.SelectUnit(rose);
            while (IgCombat.i.side != IgUnit.Side.Team1)
                yield return null;
        }
    }

    /// <summary>
    /// Waits until unit info is open, then adds startMoney once.
    /// </summary>
    IEnumerator Stage3CAddMoney()
    {
        while (!IgCombatUI.i.IsUnitInfoOpen())
            yield return null;

        IgSingletonClassic<IgPlayerProfile>.i.AddMoney(startMoney);
    }

    IEnumerator SunnyUnitInfoOtherClick()
    {
        yield return TutorialDialog(sunnyDlg, IgLocTag.DLG_TUTORIAL2_28_A);
    }

    /// <summary>
    /// Shop and item lesson. It opens sunny's unit info and guides the equip, filter, slot and
    /// transport taps until sunny holds itemForSunny, then has him use it. It does nothing if a
    /// player unit is dead.
    /// </summary>
    private IEnumerator Stage3C(bool _skip)
    {
        if (!IsCommandAlive())
            yield break;
        IgTutorialHacks.SetAll();
        yield return CameraEx(new IgCameraLookAt(sunny, _skip ? 0 : 1));
        if (!_skip)
        {
            yield return TutorialDialog(roseDlg, IgLocTag.DLG_TUTORIAL2_23);
            yield return TutorialDialog(sunnyDlg, IgLocTag.DLG_TUTORIAL2_24);
            yield return TutorialDialog(roseDlg, IgLocTag.DLG_TUTORIAL2_25);
            IgCombatUI.i.CreateUnitActionPointsAt(rose.position + Vector3.up * 2f, startMoney.ToString(), IgCombatUI.i.MoneyPointsColor);
            yield return TutorialDialog(sunnyDlg, IgLocTag.DLG_TUTORIAL2_28);
            // Saving and hints stay blocked while unit info is driven by the script, and are
            // unblocked after the player leaves it.
            IgTutorialHacks.blockMissionSave = true;
            IgTutorialHacks.blockHints = true;
            ShowTask(IgLocTag.TASK_TUTORIAL2_11);
            yield return WaitUserSelectUnitSimple(sunny);
            // Exec runs the money grant in parallel; the grant waits for unit info to open.
            Exec(Stage3CAddMoney());
            yield return WaitUserEnterUnitInfo(true, false, SunnyUnitInfoOtherClick);
            IgTutorialHacks.blockShop = false;
            // Limits input to dialog hits. The filter is set again before each dialog, because the
            // tap waits in between change input.
            UIManager.instance.SetInputFilter(p => IgTutorialScript.CheckUIRayDialog(p));
            yield return TutorialDialog(sunnyDlg, IgLocTag.DLG_TUTORIAL2_29);
            yield return WaitUserTapOnUnitInfoElement(IgUnitInfoScene.instance.InfoArc.equipButton.gameObject,
                () => IgUnitInfoScene.instance.InfoArc.CurrentState == IgInfoArc.GUImenu.SHOP,
                offset : new Vector3(30, 0, 0));
            yield return Wait(0.75f);
            IgShopListPanel_Logic.ListState ls =
                Array.Find(IgUnitInfoScene.instance.ShopList.listStates,
                    obj => obj.state == IgShopListPanel_Logic.ShopListState.ITEMS_IS);
            yield return WaitUserTapOnUnitInfoElement(ls.filterButton.gameObject,
                () => IgUnitInfoScene.instance.ShopList.currentState ==
                      IgShopListPanel_Logic.ShopListState.ITEMS_IS,
                offset: new Vector3(30, 0, 0));
            yield return Wait(0.75f);
            UIManager.instance.SetInputFilter(p => IgTutorialScript.CheckUIRayDialog(p));
            yield return TutorialDialog(sunnyDlg, IgLocTag.DLG_TUTORIAL2_30);
            // Repeats the slot tap, transport animation and confirm tap until sunny's items
            // contain itemForSunny.
            do
            {
                yield return WaitUserTapOnUnitInfoElement(IgUnitInfoScene.instance.InfoArc.slots[0].obj.gameObject,
                    () => {
                        return IgUnitInfoScene.instance.TransportInfo.button.gameObject.IsActiveSafe();
                    },
                    _finger:"Tutorial_Finger_Tap_single", otherTapDialogUnit: sunnyDlg, otherTapMessage: IgLocTag.DLG_TUTORIAL2_30A);

                yield return Wait(0.75f);
                var pref6 = TutorialPrefab("Tutorial2_03_2", IgTutorialScript.IntantiatedPrefab.Parent.UnitInfoUI);
                yield return new WaitForAnimation(pref6.gameObject);
                DestroyTutorialPrefab(pref6);
                var pref7 = TutorialPrefab("Tutorial_Arrow_Left", IgTutorialScript.IntantiatedPrefab.Parent.UnitInfoUI,
                    "Tutorial_arrow_blinks",
                    IgUnitInfoScene.instance.TransportInfo.button.transform.position + new Vector3(0, 0, -150));
                yield return Wait(1f);
                DestroyTutorialPrefab(pref7);
                UIManager.instance.SetInputFilter(p => IgTutorialScript.CheckUIRayDialog(p));
                yield return Wait(0.75f);
                yield return TutorialDialog(sunnyDlg, IgLocTag.DLG_TUTORIAL2_31);
                float? transportAngle = null;
                transportAngle = 180;
                yield return WaitUserTapOnUnitInfoElement(IgUnitInfoScene.instance.TransportInfo.button.gameObject,
                    () => IgUnitInfoScene.instance.TransportInfo.currentState == IgTransportItem.State.HIDE, _finger: "Tutorial_Finger_Tap_single"
                    , angle :  transportAngle,otherTapDialogUnit: sunnyDlg, otherTapMessage : IgLocTag.DLG_TUTORIAL2_31A);
            } while (!Array.Exists(sunny.parms.items, x => x.id == itemForSunny));
            UIManager.instance.SetInputFilter(p => IgTutorialScript.CheckUIRayDialog(p));
            // The shop is blocked again once the item is in place.
            IgTutorialHacks.blockShop = true;
            yield return TutorialDialog(sunnyDlg, IgLocTag.DLG_TUTORIAL2_32);
            yield return WaitUserExitFromUnitInfo();
            IgTutorialHacks.SetAll();
            IgTutorialHacks.blockMissionSave = false;
            IgTutorialHacks.blockHints = false;
            ShowTask(IgLocTag.TASK_TUTORIAL2_7);
            yield return WaitUseStimulator();
            TaskComplete();
            yield return WaitUnitIdle(sunny);
            yield return Wait(0.5f);
            CameraEx(new IgCameraRestoreZoom());
        }
        else
        {
            // The skip path gives sunny the item in slot 0 and uses it directly.
            CameraEx(new IgCameraLookAt(sunny, 0));
            yield return null;
            IgCombatUI.i.SelectUnit(sunny);
            sunny.SetItem(itemForSunny, 0);
            IgCombat.i.TryUseItem(sunny, 0);
            CameraEx(new IgCameraFocusOnUnit(sunny, 0));
            yield return Wait(1f);
        }
    }

    /// <summary>
    /// Shows waypoint_3_f as the target and lets the player move. It succeeds on a player-turn
    /// frame with both units inside zone2. The skip path places sunny and rose at their final
    /// waypoints.
    /// </summary>
    private IEnumerator Stage3D(bool _skip)
    {
        IgTutorialHacks.SetAll();
        if(!_skip)
        {
            var targetCoord = IgGrid.i.RemapToCoord(waypoint_3_f.transform.position);
            ShowTargetPoint(waypoint_3_f.transform.position);
            yield return CameraEx(new IgCameraLookAt(waypoint_3_f.transform.position, 1)
                                  & new IgCameraZoom(0, 0.5f));
            yield return Wait(1f);
            yield return CameraEx(new IgCameraLookAt(IgCombat.i.activeAlly, 1f));

            IgTutorialHacks.blockNextTurn = false;
            IgTutorialHacks.blockUnitAttack = false;
            IgTutorialHacks.blockReturnFire = false;
            IgTutorialHacks.blockInactiveUnitAttack = true;
            FreeUserMove();
            ShowTask(IgLocTag.TASK_TUTORIAL2_6);

            sunnyFinishRun = false;
            checkSunnyFinishRun = true;
            while (true)
            {
                if (CanProcessStage())
                {
                    // On enemy turns the run check is switched off, and while AI is off the script
                    // ends the turn.
                    if (IgCombat.i.side != IgUnit.Side.Team1)
                    {
                        checkSunnyFinishRun = false;
                        if(!IgAi.i.enableAi)
                            yield return AutoNextTurn();
                    }
                    else
                    {
                        if (zone2.Check(rose.coord) && zone2.Check(sunny.coord) && IsCommandAlive())
                        {
                            break;
                        }
                        else if (sunnyFinishRun && sunny.alive)
                        {
                            sunnyFinishRun = false;
                            checkSunnyFinishRun = false;
                            yield return TutorialDialog(roseDlg, IgLocTag.DLG_TUTORIAL2_34);
                            yield return TutorialDialog(sunnyDlg, IgLocTag.DLG_TUTORIAL2_35);
                            yield return TutorialDialog(roseDlg, IgLocTag.DLG_TUTORIAL2_42);
                        }
                    }
                }
                if (rose.coord == targetCoord || sunny.coord == targetCoord)
                {
                    HideTargetPoint();
                }
                yield return null;
            }

            HideTargetPoint();
            TaskComplete();
            yield return Wait(1f);
        }
        else
        {
            sunny.SetupPositionAligned(waypoint_3_g.transform.position);
            rose.SetupPositionAligned(waypoint_3_f.transform.position);
            IgCombatUI.i.SelectUnit(rose);
        }
    }

    /// <summary>
    /// Assigns loot to each Team2 victim. With victims 7, lootMoney 9000, 1000 per victim and a
    /// chest, kills 1 to 5 give 1000 each, kill 6 gives 4000 and kill 7 gives the chest. Without a
    /// chest, kills 1 to 6 give 1000 and kill 7 gives 3000.
    /// </summary>
    public override void OnGameEvent(BrideRiaEvent.Death e)
    {
        if (e.victim.side == IgUnit.Side.Team2)
        {
            victimsCount++;
            var chest = !string.IsNullOrEmpty(lootChest);
            IgLoot loot = null;
            // && binds tighter than ||. The chest case therefore pays the remainder on the
            // second-to-last kill, and the case without a chest pays it on the last kill. This
            // check must stay before the <= victims case.
            if (chest && victimsCount == victims - 1 || !chest && victimsCount == victims)
            {
                loot = new IgLootMoney(this.lootMoney - lootMoneyPerVictim * (victimsCount - 1));
            }
            else if (chest && victimsCount == victims)
            {
                loot = new IgLootChest(IgDatabase.i.GetLootByIndex(lootChest));
            }
            else if (victimsCount <= victims)
            {
                loot = new IgLootMoney(lootMoneyPerVictim);
            }
            else
            {
                // Kills past victims get a random value from the victim's loot base, which is also
                // added to addLootMoney for the final reward.
                int lootMoneyValue = BrideRia.i.LootRandomValue(e.victim.parms.lootBase);
                loot = new IgLootMoney(lootMoneyValue);
                addLootMoney += lootMoneyValue;
            }

            e.victim.loot = loot;
        }
        else
        {
            // When a player unit dies, the mission restarts if both are dead, and otherwise the
            // survivor comments.
            if (sunny.dead && rose.dead)
                Exec(FailMission());
            else
                Exec(OnDeath());
        }
    }

    private IEnumerator OnDeath()
    {
        using (new Cutscene(false))
        {
            IgUnit dialogUnit = RandomAlivePlayerUnit();
            if (dialogUnit != null)
            {
                bool finishedDialog = false;
                // The camera holds on the speaker until finishedDialog turns true after the
                // dialog.
                CameraEx(new IgCameraLookAt(dialogUnit), new IgCameraWaitEvent(() => finishedDialog));

                yield return TutorialDialog(dialogUnit.statId, IgLocTag.DLG_TUTORIAL2_D);
                finishedDialog = true;
            }
        }
    }

    private IEnumerator FailMission()
    {
        using (new Cutscene(false))
        {
            IgAi.i.enableAi = false;
            BrideRia.i.RestartMission();
        }
        yield break;
    }


    /// <summary>
    /// Stops a player unit entering zone1 before stage two is Done. It interrupts the path, refunds
    /// one move, plays a dialog and walks the unit one row in the positive direction.
    /// </summary>
    private IEnumerator KickBackFromZone1(IgUnit _unit)
    {
        using (new CutsceneLite(false))
        {
            _unit.InterruptFollowPath();
            // The refund of one move cost means the interrupted step is not paid for.
            _unit.ChangeActionPoints(_unit.ap + _unit.moveCost);
            yield return WaitUnitIdle(_unit);
            IgSceneUI.i.OnStartMoving(_unit);

            IgUnit dialogUnit = RandomAlivePlayerUnit();
            // After the squad is dead, only rose's entry gets a dialog. Before that, any entry
            // gets one, with a different line.
            if (Stage2AllEnemiesDead() && _unit != rose)
                dialogUnit = null;

            if (dialogUnit != null)
            {
                bool finishedDialog = false;
                CameraEx(new IgCameraLookAt(dialogUnit),
                         new IgCameraWaitEvent(() => finishedDialog),
                         new IgCameraLookAt(_unit));

                if (Stage2AllEnemiesDead())
                {
                    yield return TutorialDialog(dialogUnit.statId, IgLocTag.DLG_TUTORIAL2_KICK_BACK);
                }
                else
                {
                    yield return TutorialDialog(dialogUnit.statId, IgLocTag.DLG_TUTORIAL2_14C);
                }

                finishedDialog = true;
            }

            UnitWalk(_unit, _unit.coord + new IgCoord(1, 0));
            yield return WaitUnitIdle(_unit);
        }
    }

    /// <summary>
    /// Sets the flags that Stage3A and Stage3D poll, and only while their gates are on.
    /// </summary>
    public void OnGameEvent(BrideRiaEvent.Move e)
    {
        if (checkUnitDistance && e.unit == rose)
        {
            needCheckUnitDistance = true;
        }
        if (checkSunnyFinishRun && e.unit == sunny && zone2.Check(sunny.coord))
        {
            sunnyFinishRun = true;
        }
    }

    /// <summary>
    /// Before Done, a player unit entering zone1 is kicked back. After Done, only sunny's entry is
    /// recorded.
    /// </summary>
    public void OnGameEvent(BrideRiaEvent.UnitInCell e)
    {
        if (zone1.Check(e.newCell) && e.unit.side == IgUnit.Side.Team1)
        {
            if (stage2CState != Stage2CState.Done)
                Exec(KickBackFromZone1(e.unit));
            else if (e.unit == sunny)
                sunnyEnterZone = true;
        }
    }

    /// <summary>
    /// Routes rose's and sunny's second skills to the drill handlers, which check the state
    /// themselves.
    /// </summary>
    public void OnGameEvent(BrideRiaEvent.SkillUse e)
    {
        if (e.skill.owner == rose && e.skill == rose.parms.secondaryB)
            Exec(OnSmoke());
        if (e.skill.owner == sunny && e.skill == sunny.parms.secondaryB)
            Exec(OnConcentration());
    }

    /// <summary>
    /// The arrow objects are not saved, so each coroutine whose flag was saved as true is started
    /// again to recreate its arrow.
    /// </summary>
    protected override void OnDeserialized()
    {
        if (showAcidThrowPlaceArrow)
            StartCoroutine(UpdateArrowVisibility());
        if (showSmokeSkillArrow)
            StartCoroutine(UpdateSmokeSkillArrowVisibility());
        if (waitForEndTurnArrow)
            StartCoroutine(UpdateWaitForEndTurnArrow());
        if (showConcentrationSkillArrow)
            StartCoroutine(UpdateConcentrationSkillArrowVisibility());

        base.OnDeserialized();
    }

    /// <summary>
    /// At each turn start it refreshes the enemy AI mode. On a player turn it moves WaitForEndTurn
    /// to Ready and gives the camera back to the user. It returns null, so no coroutine runs.
    /// </summary>
    public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
    {
        UpdateActiveAIMode();
        IgMissionScript.StartTurn();
        if (stage2CState == Stage2CState.WaitForEndTurn && side == IgUnit.Side.Team1)
        {
            stage2CState = Stage2CState.Ready;
            ShowTask(IgLocTag.TASK_TUTORIAL2_5);
        }

        if (side == IgUnit.Side.Team1)
        {
            IgCamera.i.StopThreads().AddThread(new IgCameraUserControl());
        }

        return null;
    }
    
    /// <summary>
    /// Sets activeAIMode on every living enemy that is not Calm. It never sets it back to false.
    /// </summary>
    void UpdateActiveAIMode()
    {
        var enemies = IgUnit.FindAliveUnits(IgUnit.Side.Team2);
        if (enemies == null)
            return;

        foreach (var enemy in enemies)
        {
            if (enemy == null)
                continue;
            if (enemy.perceptionState != PerceptionState.Calm)
            {
                enemy.activeAIMode = true;
            }
        }
    }

    /// <summary>
    /// Returns null when no prefab is assigned. Otherwise it plays an "activate" clip where an
    /// animation has one, and the default clip where it does not.
    /// </summary>
    private GameObject CreateArrowObject(Vector3 pos)
    {
        if (arrowPrefab == null)
            return null;
        var result = gameObject.AddChild(arrowPrefab.transform);
        result.transform.position = pos;
        foreach (var animation in result.GetComponentsInChildren<Animation>(true))
        {
            if (animation["activate"] != null)
            {
                animation.Play("activate");
            }
            else
            {
                animation.Play();
            }
        }
        return result;
    }

    /// <summary>
    /// Unblocks item use and points at the item button. It waits until the item's effect is on
    /// sunny, and plays a reminder dialog each time a blocked action is tried. The handler is
    /// removed afterwards so later blocked actions no longer set the flag.
    /// </summary>
    private IEnumerator WaitUseStimulator()
    {
        IgTutorialHacks.blockUnitItem = false;

        bool tryOtherAction = false;
        Action otherAction = () => tryOtherAction = true;
        IgTutorialHacks.OnTryBlocked += otherAction;

        var pref3 = TutorialPrefab("Tutorial_Arrow_Left", IgTutorialScript.IntantiatedPrefab.Parent.MainUI,
            "Tutorial_arrow_blinks", MakeSkillButtonPointerPosition(true, 1, new Vector3(40f,0,0)));
        yield return ShowSkillInfo(true, 1);

        CameraEx(new IgCameraLookAt(sunny, 1) & new IgCameraZoom(1, 1));

        while (!IgCombat.i.CheckSkillEffect(sunny, itemForSunny))
        {
            if (tryOtherAction)
            {
                yield return TutorialDialog(sunnyDlg, IgLocTag.DLG_TUTORIAL2_5C);
                tryOtherAction = false;
            }
            yield return null;
        }

        IgTutorialHacks.OnTryBlocked -= otherAction;
        DestroyTutorialPrefab(pref3);
    }
}
