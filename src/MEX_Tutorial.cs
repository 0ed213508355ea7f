/*
 * Runs a scripted combat tutorial. OnMissionInit spawns Teddy and three enemies. OnMissionStart
 * then locks most input through IgTutorialHacks and the shared disabler token, starts combat, and
 * awaits fourteen stage coroutines in a fixed order before it sets the reward, stops combat with a
 * victory and ends the mission. Most stages begin by resetting the hacks with SetAll, unlock only
 * what they teach, and poll each frame until the player acts. A skipped stage instead teleports
 * units, kills enemies or opens doors where needed, so that later stages find the same world
 * state. Shared helpers build camera zones from cell corners and place arrow prefabs that orbit a
 * point, trace a contour or mark cells.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Client;
using IG;
using LORROTEC.FendeTia.Ai.Units;

[SaveGameCoroutineSerialize]
public class MEX_Tutorial : IgTutorialScript
{
    /// <summary>
    /// Distance the contour arrow advances along the contour per second of level time. At 5 and a
    /// 0.02 s frame, FollowContourLine adds 0.1 to its offset.
    /// </summary>
    const float  contourArrowSpeed = 5.0f;
    /// <summary>
    /// Orbiting arrows started by ShowMoveArea. Each running orbit removes its own object when its
    /// rounds end. StopShowMoveArea destroys whatever is still listed and empties the list.
    /// </summary>
    [DoNotSerialize] private readonly List<GameObject>   moveAreaObjects     = new List<GameObject>();
    /// <summary>
    /// Static marker arrows that stages place over cells. They stay until a stage calls
    /// DestroyArrows, which destroys every entry and clears the list, normally right after the
    /// dialog that explains them.
    /// </summary>
    [DoNotSerialize] private readonly List<GameObject>   attackArrowObjects  = new List<GameObject>();
    [Serialize] IgTutorialHacks         storeTutorialHacks  = new  IgTutorialHacks();

    /// <summary>
    /// Token passed to the combat UI's hide, disable, show and enable calls. The pairs used here,
    /// such as HideUnitHUD in OnMissionStart with ShowUnitHUD in Stage8, and Notification.Disable
    /// with Notification.Enable, pass this same instance.
    /// </summary>
    private object disabler = new object();

    public MEX_Tutorial()
    {
    }
    /// <summary>
    /// Number of leading stages to play in skip mode. OnMissionStart tests skip-- &gt; 0 before
    /// each stage, so the old value is compared. With skip = 3 the tests see 3, 2 and 1, so Stage0,
    /// StageCamera and StageCellsInfo are skipped. Stage1 then sees 0 and plays normally. Zero or a
    /// negative value plays every stage.
    /// </summary>
    public int  skip;

    // Installation.
    [DoNotSerialize] public IgSpawn     spawn_teddy;
    /// <summary>
    /// Units returned by SpawnUnit are serialized, while the spawn points beside them are not.
    /// </summary>
    [Serialize]      private IgUnit     teddy;
    [DoNotSerialize] public IgSpawn     spawn_kaktus;
    /// <summary>
    /// Not spawned in OnMissionInit. Stage11 spawns it on both its played and skipped paths, so
    /// this field is null before Stage11 runs.
    /// </summary>
    [Serialize]      private IgUnit     kaktus;
    [DoNotSerialize] public IgSpawn     spawn_enemy1;
    [Serialize]      private IgUnit     enemy1;
    [DoNotSerialize] public IgSpawn     spawn_enemy2;
    [Serialize]      private IgUnit     enemy2;
    [DoNotSerialize] public IgSpawn     spawn_enemy3;
    [Serialize]      private IgUnit     enemy3;

    /// <summary>
    /// Init fills each of these by matching a child name under Waypoints. Every name from point1 to
    /// point15, plus pointEnd, is read by some stage, so each must exist there.
    /// </summary>
    [Serialize] private IgWaypoint      point1;
    [Serialize] private IgWaypoint      point2;
    [Serialize] private IgWaypoint      point3;
    [Serialize] private IgWaypoint      point4;
    [Serialize] private IgWaypoint      point5;
    [Serialize] private IgWaypoint      point6;
    [Serialize] private IgWaypoint      point7;
    [Serialize] private IgWaypoint      point8;
    [Serialize] private IgWaypoint      point9;
    [Serialize] private IgWaypoint      point10;
    [Serialize] private IgWaypoint      point11;
    [Serialize] private IgWaypoint      point12;
    [Serialize] private IgWaypoint      point13;
    [Serialize] private IgWaypoint      point14;
    [Serialize] private IgWaypoint      point15;
    [Serialize] private IgWaypoint      pointEnd;
    [DoNotSerialize] public GameObject  Waypoints;
    /// <summary>
    /// Camera target used only when StageCellsInfo opens its cell explanation.
    /// </summary>
    [DoNotSerialize] public GameObject  campoint_1;

    /// <summary>
    /// OnGameEvent unlocks and opens door1 when this switch fires. Stage6 first waits on
    /// switchDoor1.state and then waits for door1 to be open.
    /// </summary>
    [Serialize] public IgSwitch             switchDoor1;
    [Serialize] public IgDoor               door1;

    /// <summary>
    /// Every arrow comes from this prefab. When it is null, CreateArrowObject returns null,
    /// FollowContourLine and ShowMoveArea exit early, and the stages skip placing attack arrows.
    /// </summary>
    [DoNotSerialize] public GameObject      contourArrowPrefab;
    /// <summary>
    /// The one arrow moved along a contour. FollowContourLine creates it on demand, and it is
    /// destroyed when a finite loop count runs out or when FinishFollowPath runs.
    /// </summary>
    [DoNotSerialize] private GameObject     contourArrowObject;
    /// <summary>
    /// Handle to the routine that runs FollowContourLine. FinishFollowPath needs it to cancel the
    /// endless loop that Stage2 starts with a count of -1.
    /// </summary>
    [DoNotSerialize] private RadicalRoutine followPath;

    /// <summary>
    /// True when the main profile has not completed this mission. It decides whether CreateChest
    /// and the final reward give the tutorial chest, and whether Stage10 and Stage11 show the loot
    /// dialog.
    /// </summary>
    [Serialize]
    bool                        firstTime;


    #region L O G I C

    /// <summary>
    /// Speaker passed to almost every tutorial dialog. Stage11 passes kaktus.statId instead for the
    /// lines Kaktus speaks.
    /// </summary>
    [DoNotSerialize]
    private    static readonly     string   dialogUnit = "CHA_Grenade_1";

    /// <summary>
    /// Spawns only Teddy and the three enemies and returns null, so it yields no frames. Init and
    /// the stages assume these four units exist.
    /// </summary>
    public   override IEnumerator   OnMissionInit()
    {
        // Player progress.
        IgSingletonClassic<IgPlayerProfile>.i.SwitchToMain();
        // The completion check runs while the main profile is active, before the switch back to
        // the tutorial profile. The ternary makes firstTime simply the negation of
        // IsMissionComplete for this mission's ident.
        firstTime = IgSingletonClassic<IgPlayerProfile>.i.IsMissionComplete(IgSingletonMonoBehaviour<BrideRia>.i.missionParams.mission.ident) ? false : true;
        IgSingletonClassic<IgPlayerProfile>.i.SwitchToTutorial();

        // Spawned units are stored so that Init can set their action points and armor before any
        // stage runs.
        teddy  = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawn_teddy);

        enemy1 = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawn_enemy1);
        enemy2 = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawn_enemy2);
        enemy3 = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawn_enemy3);

        return null;
    }

    /// <summary>
    /// Drives the whole mission as one coroutine. It locks the UI, starts combat, plays the stages
    /// in order, and only after Stage11 returns does it build the reward, stop combat with a
    /// victory, re-enable notifications and stop the mission.
    /// </summary>
    public   override IEnumerator   OnMissionStart()
    {
        IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);

        // Must run after OnMissionInit has filled teddy and the enemies, since it writes their
        // action points and armor and resolves the waypoint fields the stages read.
        Init();

        // The hacks are reset and cell info is blocked before combat starts, so the first frames
        // of combat accept no stray input.
        IgTutorialHacks.SetAll();
        IgTutorialHacks.BlockAllCellsInfo(true);
        IgTutorialHacks.ignoreOptionsCellsInfo = true;

        // Registers the shared token on the task panel; the same object is later passed to the
        // other UI hide and disable calls.
        IgSingletonMonoBehaviour<IgCombatUI>.i.TaskPanel.autoPullInDisabled += disabler;

        // Скрываем юнитов.
        IgSingletonMonoBehaviour<IgCombatUI>.i.HideUnitHUD(disabler);

        IgTutorialHacks.HideAllButtons();
        IgSingletonMonoBehaviour<IgCombatUI>.instance.Notification.Disable(disabler);
        IgTutorialHacks.blockToolTips = true;
        IgTutorialHacks.blockMoveCameraByButtons = true;

        // Combat starts only after every lock is in place.
        IgMissionScript.StartCombat ();

        // The two empty frames let combat run two updates before Teddy is selected as the active
        // ally.
        yield return null;
        yield return null;
        // Точно выделяем Тедди.
        //
        IgSingletonMonoBehaviour<BrideRia>.i.SelectAlly(teddy, true);

                               // Each stage is awaited in turn, so a stage starts only after the
                               // previous one has finished. The post-decrement means skip drops by
                               // one per stage, whether that stage was skipped or played.
                               yield return this.Stage0        (this.skip-- > 0);
                               yield return this.StageCamera   (this.skip-- > 0);
                               yield return this.StageCellsInfo(this.skip-- > 0);
                               yield return this.Stage1        (this.skip-- > 0);
                               yield return this.Stage2        (this.skip-- > 0);
                               yield return this.Stage3        (this.skip-- > 0);
                               yield return this.Stage4        (this.skip-- > 0);
                               yield return this.Stage5        (this.skip-- > 0);
                               yield return this.Stage6        (this.skip-- > 0);
                               yield return this.Stage7        (this.skip-- > 0);
                               yield return this.Stage8        (this.skip-- > 0);
                               yield return this.Stage9        (this.skip-- > 0);
                               yield return this.Stage10       (this.skip-- > 0);
                               yield return this.Stage11       (this.skip-- > 0);

        // Awards.
        //
        IgSingletonClassic<IgPlayerProfile>.i.SwitchToMain();

        // A new reward object replaces any earlier one. The tutorial chest is set only when
        // firstTime is true, while the money from reward_tutorial is always given, and place is
        // fixed at -1.
        IgSingletonMonoBehaviour<BrideRia>.i.reward               = new BrideRia.Reward();
        IgSingletonMonoBehaviour<BrideRia>.i.reward.lootChest     = firstTime ? IgSingletonClassic<IgDatabase> .i.GetGeneralVariables().chest_tutorial : null;
        IgSingletonMonoBehaviour<BrideRia>.i.reward.lootMoney     = (int) IgSingletonClassic<IgDatabase> .i.GetGeneralVariables().reward_tutorial;
        IgSingletonMonoBehaviour<BrideRia>.i.reward.place         = -1;

        // Exit status: VICTORY.
        //
        yield return this.StopCombat(BrideRiaState.VICTORY);

        // Notifications return only after StopCombat has finished. This call uses the same token
        // as the Disable call in OnMissionStart.
        IgSingletonMonoBehaviour<IgCombatUI>.instance.Notification.Enable(disabler);

        // Finish.
        //
        StopMission();
    }

    /// <summary>
    /// Prepares combat state before the first stage. It sets the tutorial flag from the profile,
    /// turns off both the AI and demo mode through one chained assignment, sets action points and
    /// armor, and resolves all waypoints by name.
    /// </summary>
    void    Init()
    {
        // isFirstTutorialGame takes its value straight from MiniTutorialsBlocked on the player
        // profile.
        IgSingletonMonoBehaviour<BrideRia>.i.isFirstTutorialGame  = IgSingletonClassic<IgPlayerProfile>.i.MiniTutorialsBlocked();
        // The chained assignment writes false to demoMode first and then to enableAi, so both end
        // up false.
        IgSingletonMonoBehaviour<IgAi>.i.enableAi               =
        IgSingletonMonoBehaviour<BrideRia>.i.combat.demoMode      = false;
        // Teddy starts with 50 action points. apChange is set to 60 minus maxAp, so a maxAp of 80
        // gives -20 and a maxAp of 60 gives 0.
        teddy.SetupActionPoints(50);
        teddy.apChange                                          = 60 - teddy.maxAp;
        // All three enemies lose their armor, and only enemy1 is also left with zero action
        // points.
        enemy1.stateArmor = 0;
        enemy1.SetupActionPoints(0);
        enemy2.stateArmor = 0;
        enemy3.stateArmor = 0;

        // Passing true makes Unity include inactive children, so disabled waypoint objects are
        // still found.
        IgWaypoint[] _wp    = Waypoints.GetComponentsInChildren<IgWaypoint>(true) ;
        // Array.Find returns the first element whose name matches, or null when none does. With
        // two children both named point1, the first one in hierarchy order wins.
        point1              = Array.Find(_wp, (IgWaypoint x) => { return x.name == "point1"; } );
        point2              = Array.Find(_wp, (IgWaypoint x) => { return x.name == "point2"; } );
        point3              = Array.Find(_wp, (IgWaypoint x) => { return x.name == "point3"; } );
        point4              = Array.Find(_wp, (IgWaypoint x) => { return x.name == "point4"; } );
        point5              = Array.Find(_wp, (IgWaypoint x) => { return x.name == "point5"; } );
        point6              = Array.Find(_wp, (IgWaypoint x) => { return x.name == "point6"; } );
        point7              = Array.Find(_wp, (IgWaypoint x) => { return x.name == "point7"; } );
        point8              = Array.Find(_wp, (IgWaypoint x) => { return x.name == "point8"; } );
        point9              = Array.Find(_wp, (IgWaypoint x) => { return x.name == "point9"; } );
        point10             = Array.Find(_wp, (IgWaypoint x) => { return x.name == "point10";} );
        point11             = Array.Find(_wp, (IgWaypoint x) => { return x.name == "point11";} );
        point12             = Array.Find(_wp, (IgWaypoint x) => { return x.name == "point12";} );
        point13             = Array.Find(_wp, (IgWaypoint x) => { return x.name == "point13";} );
        point14             = Array.Find(_wp, (IgWaypoint x) => { return x.name == "point14";} );
        point15             = Array.Find(_wp, (IgWaypoint x) => { return x.name == "point15";} );
        pointEnd            = Array.Find(_wp, (IgWaypoint x) => { return x.name == "pointEnd";} );
    
    }

   /// <summary>
   /// Only plays the opening dialog. The #region lines are preprocessor directives, so the if still
   /// governs the yield below them, and a skipped Stage0 only resets the hacks.
   /// </summary>
   IEnumerator      Stage0(bool _skip)
    {
        IgTutorialHacks.SetAll();

       // Without braces, this condition covers only the single yield statement that follows the
       // directives.
       if (!_skip) 

#region                                                    // 1.
        yield return TutorialDialogWithContinue(dialogUnit, IgLocTag.DLG_TUTORIAL_0);
#endregion
    
    }

   /// <summary>
   /// Teaches camera dragging and then returning to the active unit. It saves the camera bounds,
   /// narrows them to the area around Teddy and enemy1, and gives the player camera control until
   /// the target zone is reached. It restores the original bounds at the end. A skipped stage only
   /// resets the hacks.
   /// </summary>
   IEnumerator      StageCamera(bool _skip)
    {
        IgTutorialHacks.SetAll();

        if (!_skip) {
#region 1.Camera basics. Introduction.
        // The camera jumps to Teddy before the first dialog, so the drag finger shown next starts
        // from his position.
        IgMissionScript.Camera(new IgCameraLookAt(teddy));
        yield return TutorialDialog(dialogUnit, IgLocTag.DLG_TUTORIAL_CAMERA_1);

        // The drag finger is shown twice while the camera moves to enemy1 and back over 2.5
        // seconds each, demonstrating the gesture before the player tries it.
        IgTutorialScript.IntantiatedPrefab  pref7 = TutorialPrefab("GuideMousePointer", IgTutorialScript.IntantiatedPrefab.Parent.MainUI, "Tutorial_Finger_drag", new Vector3(0.0f, 0.0f, 11.0f), null, teddy.position, null);
        yield return IgMissionScript.Wait(0.7f);
        yield return IgMissionScript.Camera(new IgCameraLookAt(enemy1, 2.5f));
        DestroyTutorialPrefab(pref7);
        yield return IgMissionScript.Wait(0.5f);
        
        pref7 = TutorialPrefab("GuideMousePointer", IgTutorialScript.IntantiatedPrefab.Parent.MainUI, "Tutorial_Finger_drag", new Vector3(0.0f, 0.0f, 11.0f), null, teddy.position, null);
        yield return IgMissionScript.Wait(0.7f);
        yield return IgMissionScript.Camera(new IgCameraLookAt(teddy, 2.5f));
        DestroyTutorialPrefab(pref7);

        // сообщаем игроку о свойствах стрелок управления юнитом на игровом поле.
        IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitArrows(disabler);

        yield return TutorialDialog(dialogUnit, IgLocTag.DLG_TUTORIAL_CAMERA_2);

        ShowTask                (IgLocTag.GUI_TUTORIAL_TASK_CAMERA_MOVE);
        // The original bounds are saved here and restored at the end of the stage. Every exit of
        // this branch reaches the restore line, because the waits below only return once their
        // zones are reached.
        IgConvexPolygon backupBounds = IgSingletonMonoBehaviour<IgCamera>.i.bounds;
        // The new bounds come from the eight corners of the two unit cells, so the camera can only
        // roam across the space spanning Teddy and enemy1.
        IgSingletonMonoBehaviour<IgCamera>.i.SetBounds(MakeMoveCameraBounds(teddy.coord, enemy1.coord));
        // Each target zone is a square twice the cell width, centered on the unit's cell. With a
        // cellSize of 1, its corners sit at ±1 from the center along x and z.
        IgConvexPolygon cellTeddy = MakeCellCameraBounds(teddy.coord, 2.0f);
        IgConvexPolygon cellEnemy = MakeCellCameraBounds(enemy1.coord, 2.0f);
        IgTutorialHacks.blockCameraMove = false;
        // StopThreads clears any running camera threads, so user control is the only thread while
        // the player drags.
        IgSingletonMonoBehaviour<IgCamera>.i.StopThreads().AddThread(new IgCameraUserControl());
        // Polls each frame. The task ends only when the camera target point lies inside enemy1's
        // enlarged cell zone.
        while (!IsCameraInZone(cellEnemy))                  { yield return null; }

        TaskComplete            ();
        IgTutorialHacks.blockCameraMove     = true;
        // User control is removed here, so the return to Teddy below is not done by dragging. The
        // active-unit button is unhidden instead, and the finger prefab at 240 points at it.
        IgSingletonMonoBehaviour<IgCamera>.i.StopThreads();
        yield return null;

        IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitActions(disabler);
        // These two flags stay cleared only until the SetAll call after the return, which locks
        // them again.
        IgTutorialHacks.hideButtonActiveUnit    = false;
        IgTutorialHacks.blockAllyUnitTapButton  = false;

        yield return TutorialDialog             (dialogUnit, IgLocTag.DLG_TUTORIAL_CAMERA_3);

        // This finger sits in the left UI at a fixed offset that points at the unit button. It is
        // destroyed once the camera is back in Teddy's zone.
        IgTutorialScript.IntantiatedPrefab  pref4 = TutorialPrefab("GuideMousePointer", IgTutorialScript.IntantiatedPrefab.Parent.LeftUI, "Tutorial_Finger_Tap_single", new Vector3(-435.0f, 205.0f, 11.0f), null, null, new Vector3(0.0f, 0.0f, 11.0f));

        ShowTask                (IgLocTag.GUI_TUTORIAL_TASK_CAMERA_RETURN);
        // Polls until the camera target is back inside Teddy's enlarged cell zone.
        while (!IsCameraInZone(cellTeddy))                  { yield return null; }

        DestroyTutorialPrefab   (pref4);
        yield return IgMissionScript.Wait(1f);
        IgTutorialHacks.SetAll();
        IgSingletonMonoBehaviour<IgCombatUI>.i.HideUnitActions(disabler);
        TaskComplete            ();
        IgSingletonMonoBehaviour<IgCamera>.i.StopThreads();
        // The threads are stopped before the saved bounds are restored, so no camera thread is
        // left running under the narrowed bounds.
        IgSingletonMonoBehaviour<IgCamera>.i.SetBounds(backupBounds);
#endregion                                                  // 02.
        }
    }

   /// <summary>
   /// Explains movement and attack cells. Cell info, ally path info, the unit action panel and the
   /// target and attack buttons are unlocked on both paths, and only the dialogs and arrows depend
   /// on the skip flag.
   /// </summary>
   IEnumerator      StageCellsInfo(bool _skip)
    {
        IgTutorialHacks.SetAll();
        // These unlocks come after SetAll, so they are the only cell-info permissions in force
        // during this stage.
        IgTutorialHacks.blockCellsInfo          = false;
        IgTutorialHacks.blockAllyPathInfo       = false;
       
        IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitActions(disabler);
        IgTutorialHacks.hideButtonActiveUnit    = false;

        if(!_skip) {
            // The camera move is started without waiting, so the orbiting arrows and the dialog
            // begin while it is still travelling.
            IgMissionScript.Camera(new  IgCameraLookAt(campoint_1, 1f));
            // Three orbits start through Exec without waiting and run together for three rounds
            // each. At an angleSpeed of 4, three rounds take 3·2π/4, about 4.7 s. StopShowMoveArea
            // removes any that are still running when the dialog closes.
            Exec    (ShowMoveArea(point13.transform.position, 3));
            Exec    (ShowMoveArea(point14.transform.position, 3));
            Exec    (ShowMoveArea(point15.transform.position, 3));
            yield return    TutorialDialogWithContinue          (dialogUnit, IgLocTag.DLG_TUTORIAL_CELLS_INFO_2);
            StopShowMoveArea();
            yield return    IgMissionScript.Wait                (0.5f);
            // Attack arrows are placed only when the prefab exists, which matches
            // CreateArrowObject returning null without it.
            if (contourArrowPrefab != null)
            {
                // BuildCanAttackCells returns graph node ids for Teddy. Each id is used to index
                // the graph, and an arrow is placed at that node's position.
                IgIntSet   _attfields   = IgSingletonMonoBehaviour<BrideRia>.i.BuildCanAttackCells(teddy); 

                foreach (int id in _attfields)
                {
                    attackArrowObjects.Add(CreateArrowObject(IgSingletonMonoBehaviour<BrideRia>.i.graph[id].position));
                }
            }
            yield return TutorialDialog(dialogUnit, IgLocTag.DLG_TUTORIAL_CELLS_INFO_3);
            DestroyArrows();        
            yield return IgMissionScript.Wait(1f);
        }
        // These two buttons are unhidden on both paths, after the skip check.
        IgTutorialHacks.hideButtonTargetUnit    = false;
        IgTutorialHacks.hideButtonUnitAttack    = false;
    }

    /// <summary>
    /// Teaches the first move to point1. It saves the current zoom so the camera can zoom back
    /// after the move. A skipped stage snaps Teddy to point1, so later stages start from the same
    /// cell.
    /// </summary>
    IEnumerator         Stage1(bool _skip)
    {
        IgTutorialHacks.SetAll();
       
        if (!_skip) {
            yield return IgMissionScript.Wait(1f);
            
            // Подробные команды помощника.
            //
            float           origZoom          = IgSingletonMonoBehaviour<IgCamera>.i.state.zoom;

            // The same left-UI prefab is shown around the intro dialog and again around dialog
            // 1_04. Each instance is destroyed right after its dialog.
            IgTutorialScript.IntantiatedPrefab  pref = TutorialPrefab("Tutorial_04_1",  IgTutorialScript.IntantiatedPrefab.Parent.LeftUI);
            
            #region                                 // 1. Введение.
            yield return TutorialDialogWithContinue(dialogUnit, IgLocTag.DLG_TUTORIAL_1_01);
            #endregion

            DestroyTutorialPrefab(pref);
            
            #region                                 // 2.
            // The arrow over point1 is removed before the wait for the move, so the task runs with
            // no marker.
            GameObject  arrow = CreateArrowObject(point1.transform.position);
            
            yield return IgMissionScript.Wait(1f);

            yield return TutorialDialog(dialogUnit, IgLocTag.DLG_TUTORIAL_1_02);
            
            IgUtils.SafeDestroy(ref arrow);
            #endregion

            #region                                 // 3.
            // The helper shows the move task itself, waits until Teddy reaches point1, and
            // completes the task.
            yield return WaitUserMoveToPoint(point1);
            TaskComplete();
            #endregion

            #region                                 // 4.
            // The combined camera task looks at Teddy and restores the zoom saved at the start of
            // the stage, and it is awaited before the next dialog.
            yield return IgMissionScript.Camera     (new IgCameraLookAt(teddy) & new IgCameraZoom(origZoom));
            yield return TutorialDialogWithContinue (dialogUnit, IgLocTag.DLG_TUTORIAL_1_03);

            pref = TutorialPrefab("Tutorial_04_1",  IgTutorialScript.IntantiatedPrefab.Parent.LeftUI);
            yield return TutorialDialog(dialogUnit, IgLocTag.DLG_TUTORIAL_1_04);
            DestroyTutorialPrefab(pref);
            #endregion
        } else {
        
         // The skip path only repositions Teddy. No dialog or task is shown.
         teddy.SetupPositionAligned (point1.transform.position);
        }
    }

    /// <summary>
    /// Teaches attacking enemy1. Attack range and enemy selection are unlocked on both paths. The
    /// played path traces Teddy's attack zone with the contour arrow, waits for enemy1 to be
    /// selected and then to die. The skipped path kills enemy1 directly.
    /// </summary>
    IEnumerator         Stage2(bool _skip)
    {
            IgTutorialHacks.SetAll();

            // брифинг перед атакой.<-- DLG_TUTORIAL_2_01, DLG_TUTORIAL_2_02
            if (!_skip)
            {
             yield return            IgMissionScript.Wait    (1f);
            }

           // These unlocks come after SetAll and apply on both paths.
           IgTutorialHacks.blockAttackRange     = false;
           IgTutorialHacks.blockEnemySelector   = false;

            GameObject      arrow = null;
            if (!_skip)
            {
                // The cells of Teddy's attack zone are gathered for the contour drawn below.
                IgCoord[]   cells   = GetUnitAttackContourCells (teddy);

                IgCoord     minCell, maxCell;
                IgCoord.ZoneRectangle   (cells, out minCell, out maxCell);

                IgMissionScript.Camera              (new IgCameraLookAt(enemy1, 0.5f));

                // The cells are turned into contour elements and linked into one sequence. That
                // sequence is what FollowContourLine walks, link by link.
                IgContour.ContourElement[]  contour  = IgContour.LinkContour(IgContour.BuildContourElements(cells));
                // A loop count of -1 never ends on its own, so FinishFollowPath after the first
                // dialog is the only thing that stops this arrow.
                followPath                          = Exec(FollowContourLine(contour, -1));
                // Only the local reference is dropped here. The running routine already holds the
                // array it was given.
                contour                              = null;

                #region                                                   // 1.
                yield return                            TutorialDialogWithContinue( dialogUnit, IgLocTag.DLG_TUTORIAL_2_01);
                // Cancels the contour routine and destroys its arrow before a static arrow is
                // placed above enemy1.
                FinishFollowPath                        ();
                arrow = CreateArrowObject                 (enemy1.position + new Vector3(0.0f, 2.0f, 0.0f));
                #endregion

                #region                                                       // 2.
                yield return                            TutorialDialog  ( dialogUnit, IgLocTag.DLG_TUTORIAL_2_02);
                #endregion
            }
            // Attacking is unlocked, while looting stays blocked until Stage3 clears blockBury
            // after showing its finger.
            IgTutorialHacks.blockUnitAttack             = false;
            IgTutorialHacks.blockBury                   = true;

            if (!_skip)
            {
                ShowTask                    (IgLocTag.GUI_TUTORIAL_TASK_SELECT_ENEMY);
                // Waits until the player selects enemy1. After that the selection arrow is
                // destroyed and the kill task is shown.
                yield return                WaitUserSelectUnitSimple(enemy1);

                TaskComplete();
                IgUtils.SafeDestroy(ref arrow);
                ShowTask                    (IgLocTag.GUI_TUTORIAL_TASK_KILL    );
                IgTutorialScript.IntantiatedPrefab pref2 = TutorialPrefab("GuideMousePointer", IgTutorialScript.IntantiatedPrefab.Parent.RightUI, "Tutorial_Finger_Tap_single_45ccw", new Vector3(460.0f, 75.0f, 5.0f), null, null, new Vector3(0.0f, 0.0f, 5.0f));
                // Skill info is opened for skill 0. The loop below then polls until enemy1 is no
                // longer visually alive.
                yield return                ShowSkillInfo   (false, 0, 1f);
                while(enemy1.visualAlive)   yield return null;

                TaskComplete                ();
                DestroyTutorialPrefab       (pref2);

                // Teddy's task queue is cleared once enemy1 is dead, so no queued action carries
                // into Stage3.
                teddy.taskQueue.Clear();
            }
            else
            {
                // The skipped path kills enemy1 immediately, so the loot stage finds it dead.
                enemy1.Kill(IgUnit.DieReason.Skip);
            }
            // Runs on both paths as the last step before Stage3.
            teddy.ChangeActionPoints(0);
    }

    /// <summary>
    /// Teaches looting. It gives the dead enemy1 100 money, points the camera at its cell and
    /// unblocks looting, then waits until the loot is gone. It plays back the saved camera state
    /// while the closing dialog is shown. A skipped stage only resets the hacks.
    /// </summary>
    IEnumerator         Stage3(bool _skip)
    {
        IgTutorialHacks.SetAll();
    
        if (!_skip)
        {
            yield return IgMissionScript.Wait(1f);

            #region                                                       // 1.
            yield return TutorialDialog (dialogUnit, IgLocTag.DLG_TUTORIAL_3_01);

            // Any loot enemy1 already had is replaced by 100 money, which the loop below waits on.
            CreateLoot(enemy1, 100);
            IgCamera.State prevState = IgSingletonMonoBehaviour<IgCamera>.i.state;
            // The camera state is saved before this zoom to 0.9 on enemy1's cell center, so it can
            // be restored after the loot is taken.
            IgMissionScript.Camera              (new IgCameraLookAt(IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenter(enemy1.coord.id), true) & new IgCameraZoom(0.9f));
            ShowTask                            (IgLocTag.GUI_TUTORIAL_TASK_LOOT);

            yield return IgMissionScript.Wait                   (1f);
            IgTutorialScript.IntantiatedPrefab pref2 = TutorialPrefab("GuideMousePointer", IgTutorialScript.IntantiatedPrefab.Parent.MainUI, "Tutorial_Finger_Tap_single", IgSingletonMonoBehaviour<IgCombatUI>.i.WorldToUISpace(enemy1.position, 11), null, null, null);
            IgTutorialHacks.blockBury                           = false;
            while (enemy1.loot != null) yield return null;
            // Reached only once enemy1's loot is null, which means it has been picked up.
            DestroyTutorialPrefab               (pref2);
            TaskComplete                        ();

            // The camera return starts before the dialog and is awaited after it, so the camera
            // moves back while the dialog is shown.
            IgCameraThread  camtr = IgMissionScript.Camera(new IgCameraChangeState(prevState));
            yield return    TutorialDialog      (dialogUnit, IgLocTag.DLG_TUTORIAL_3_02);
            // Возврат от лута к миссии.
            yield return camtr;

            IgTutorialHacks.SetAll();
            #endregion
        }
    }

          /// <summary>
          /// Teaches ending the turn. The played path waits for the player to end the turn and then
          /// advances one turn automatically. The skipped path calls AutoNextTurn twice with no
          /// player input.
          /// </summary>
          IEnumerator       Stage4(bool _skip)
    {
        IgTutorialHacks.SetAll();
     
        if (!_skip)
        {
            // Конец хода.
            yield return IgMissionScript.Wait   (1f);

            IgMissionScript.Camera      (new IgCameraLookAt(teddy));

            #region                                                       // 1.
            IgTutorialScript.IntantiatedPrefab pref2 = TutorialPrefab("Tutorial_04_1", IgTutorialScript.IntantiatedPrefab.Parent.LeftUI);

            yield return TutorialDialog (dialogUnit,             IgLocTag.DLG_TUTORIAL_4_01);
            DestroyTutorialPrefab       (pref2);
            #endregion

            yield return IgMissionScript.Wait(1f);

            #region                                                       // 2.
            // The turn advances only after the player ends it, and AutoNextTurn then moves play
            // along.
            yield return WaitUserEndTurn              ();
            yield return AutoNextTurn                   ();
            #endregion
        }
        else
        {
            // The skipped path centers the camera on Teddy and advances two turns, where the
            // played path has one user end of turn followed by one automatic turn.
            IgMissionScript.Camera      (new IgCameraLookAt(teddy));
            yield return AutoNextTurn  ();
            yield return AutoNextTurn  ();
        }
    }

    /// <summary>
    /// Shows a move area near point11, then waits for Teddy to reach point2 and for the player to
    /// end the turn. A skipped stage places Teddy on point2 and advances two turns.
    /// </summary>
    IEnumerator         Stage5(bool _skip)
    {
        IgTutorialHacks.SetAll();

        if (!_skip)
        {
            yield return IgMissionScript.Wait            (1f);

            #region                                                       // 1.
            // The zoom is saved before zooming to 0 over half a second, and it is restored at the
            // second camera call.
            float               origZoom = IgSingletonMonoBehaviour<IgCamera>.i.state.zoom;
            IgMissionScript.Camera          (new IgCameraLookAt(point11.transform.position, 0.5f) & new IgCameraZoom(0.0f, 0.5f));
            // This orbit is awaited. One round at an angleSpeed of 4 lasts 2π/4, about 1.57 s,
            // before the dialog appears.
            yield return ShowMoveArea       (point11.transform.position, 1);
            yield return TutorialDialog     (dialogUnit, IgLocTag.DLG_TUTORIAL_5_01);
            // By now the awaited single orbit has already finished, so this call only clears any
            // leftover objects.
            StopShowMoveArea                ();

            // Each time this helper waits for a move, it also shows and completes the first-move
            // task.
            yield return WaitUserMoveToPoint(point2    );
            #endregion
            yield return IgMissionScript.Wait(0.5f);

            #region                                                   // 2.
            yield return IgMissionScript.Camera(new IgCameraLookAt(teddy) & new IgCameraZoom(origZoom));
            yield return WaitUserEndTurn        ();
            yield return AutoNextTurn           ();
            #endregion
        }
        else
        {
            // Teddy is moved so later stages start from point2, and then two turns are advanced.
            teddy.SetupPositionAligned(point2.transform.position);

            yield return AutoNextTurn       ();
            yield return AutoNextTurn       ();
        }
    }

    /// <summary>
    /// Walks Teddy to point3, shows a tap finger over the door switch, waits for the switch to turn
    /// on and for door1 to open, then completes the task. A skipped stage places Teddy on point3
    /// and unlocks and opens the door directly.
    /// </summary>
    IEnumerator         Stage6(bool _skip)
    {
        IgTutorialHacks.SetAll();

        if (!_skip)
        {
            yield return IgMissionScript.Wait(1f);

            // Сообщение о том, что игроку следует открыть путь на вышку.
            IgMissionScript.Camera  (new IgCameraLookAt(point3, 1f));

            #region                 // 1. Завязка задачи по открытию двери на склад
            // The dialog explains the goal before the player is allowed to walk to point3.
            yield return            TutorialDialog(dialogUnit, IgLocTag.DLG_TUTORIAL_6_01);
            #endregion

            #region                 // 2. Игрок получает свободу действий внутри разрешённых им ограничений для того,
            //                          чтобы самостоятельно открыть доступ к складу.
            // Игрок должен собственноручно дойти до точки A.
            yield return WaitUserMoveToPoint(point3);

            
            // Awaited, so the switch dialog and finger appear only once the camera is back on
            // Teddy.
            yield return IgMissionScript.Camera(new IgCameraLookAt(teddy));
            yield return TutorialDialog(dialogUnit, IgLocTag.DLG_TUTORIAL_6_02);

            // The finger is placed by converting the switch locator's world position into UI
            // space.
            IgTutorialScript.IntantiatedPrefab pref2 = TutorialPrefab("GuideMousePointer", IgTutorialScript.IntantiatedPrefab.Parent.MainUI, "Tutorial_Finger_Tap_single", IgSingletonMonoBehaviour<IgCombatUI>.i.WorldToUISpace(switchDoor1.locator.transform.position, 11), null, null, new Vector3(0.0f, 0.0f, 11.0f));
            ShowTask                                (IgLocTag.GUI_TUTORIAL_TASK_PRESS_BUTTON);

            while(!switchDoor1.state) yield return null;

            // Reached once switchDoor1.state is true. The door itself is opened by OnGameEvent,
            // and the wait below covers its opening.
            DestroyTutorialPrefab                   (pref2);

            // The task completes only after the door has fully opened, so the player cannot be
            // told to move on through a closed door.
            yield return IgMissionScript.WaitDoorIsOpen(door1);

            // теперь можно идти дальше.
            yield return IgMissionScript.Wait               (0.5f);
            IgTutorialHacks.SetAll               ();
            TaskComplete                         ();
            #endregion
        }
        else
        {
            // Mirrors what OnGameEvent does when the switch fires, without needing the switch.
            teddy.SetupPositionAligned(point3.transform.position);
            door1.Unlock();
            door1.Open();
            yield return IgMissionScript.Camera(new IgCameraLookAt(teddy));
        }

    }

    /// <summary>
    /// Introduces enemy2. Teddy walks to point4, and enemy2 becomes ready to fight. Arrows mark two
    /// cells north of it, and unit info is explained under a dialog-only input filter. Teddy then
    /// moves to point5, and a single selectable cell at point12 is taught. The stage ends with the
    /// player's end of turn, with return fire unblocked.
    /// </summary>
    IEnumerator         Stage7(bool _skip)
    {
        IgTutorialHacks.SetAll();

        if (!_skip)
        {
            #region                 // 1. Игрок получает возможность осмотреть склад.
            yield return TutorialDialog(dialogUnit, IgLocTag.DLG_TUTORIAL_6_03);

            yield return WaitUserMoveToPoint(point4);
            #endregion

            #region                 // 2.
            yield return IgMissionScript.Camera             (new IgCameraLookAt(enemy2, 1f));
            // Enemy2 is switched to ready to fight before the end of turn, so it acts as an active
            // enemy from the next turn on.
            enemy2.perceptionState = PerceptionState.ReadyToFight;
            IgSingletonMonoBehaviour<IgCombatUI>.i.SelectEnemy(enemy2                   , false);
            IgSingletonMonoBehaviour<IgCombatUI>.i.FocusOnUnit(enemy2                   , false);

            // WaitUserEndTurn(false, true) is followed by AutoNextTurn, so the player's turn
            // passes before the training fight begins.
            yield return WaitUserEndTurn                    (false, true);
            yield return AutoNextTurn                       ();

            // Учебный бой.
            IgMissionScript.Camera                      (new IgCameraLookAt(enemy2, 0.0f));
            IgSingletonMonoBehaviour<IgCombatUI>.i.SelectEnemy(enemy2, false);
            IgSingletonMonoBehaviour<IgCombatUI>.i.FocusOnUnit(enemy2, false);

            // Arrows go only on cells that exist. FindCellIndexById returns -1 for a missing id,
            // and that arrow is then skipped.
            if (contourArrowPrefab != null)                 // перед учебным боем может быть выполнено объяснение "зоны перемещения и атаки".
            {
                // center.north and center.north.north give the cells one and two steps north of
                // enemy2.
                IgCoord     center              = enemy2.coord;
                IgGrid      grid                = IgSingletonMonoBehaviour<BrideRia>.instance.grid;

                int         idx;
                if((idx = grid.FindCellIndexById(center.north.id) )  != -1)
                    attackArrowObjects.Add(CreateArrowObject        (grid.CalcCellCenterByIndex(idx)));
                if((idx = grid.FindCellIndexById(center.north.north.id) ) != -1)
                    attackArrowObjects.Add(CreateArrowObject        (grid.CalcCellCenterByIndex(idx)));
            }

            // The arrows stay up through this wait and the first dialog, and DestroyArrows removes
            // them afterwards.
            yield return IgMissionScript.Wait              (1.5f  );
            yield return TutorialDialogWithContinue                   (dialogUnit, IgLocTag.DLG_TUTORIAL_7_01);
            DestroyArrows                                   ();

            // Selecting null clears the enemy selection before the next dialog.
            IgSingletonMonoBehaviour<IgCombatUI>.i.SelectEnemy(null    , false);

            yield return TutorialDialogWithContinue         (dialogUnit, IgLocTag.DLG_TUTORIAL_7_02);
            #endregion 

            #region Юнит двигается
            // Выделяем юнит.
            ShowTask                    (IgLocTag.GUI_TUTORIAL_TASK_SELECT_ENEMY);
            // The arrow 2 units above enemy2 is removed once the player selects it.
            GameObject  arrow = CreateArrowObject(enemy2.position + new Vector3(0.0f, 2.0f, 0.0f));
            yield return            WaitUserSelectUnitSimple(enemy2);

            IgUtils.SafeDestroy(ref arrow);

            
            // Hints are blocked from here until the player leaves unit info, where blockHints is
            // cleared again.
            IgTutorialHacks.blockHints = true;
            // Waits until the player opens unit info before the task is completed.
            yield return                WaitUserEnterUnitInfo(false, true);

            TaskComplete                ();

            IgTutorialScript.IntantiatedPrefab pref1 = TutorialPrefab("GuideArrow", IgTutorialScript.IntantiatedPrefab.Parent.UnitInfoUIDescription, "GuideArrowDescMove2");
            yield return IgMissionScript.Wait           (2.0f);

            // The input filter lets through only the pointer events that CheckUIRayDialog accepts.
            UIManager.instance.SetInputFilter(delegate(POINTER_INFO p)
            {
                return IgTutorialScript.CheckUIRayDialog(p);
            });

            yield return TutorialDialog                 (dialogUnit, IgLocTag.DLG_TUTORIAL_7_03);

            DestroyTutorialPrefab                       (pref1);
            // The filter set above is still in place while this waits for the player to leave unit
            // info.
            yield return WaitUserExitFromUnitInfo       (false, false);
            IgTutorialHacks.blockHints = false;

            IgMissionScript.Camera              (new IgCameraLookAt(teddy));
            // Говорим о том, как двигаться.
            
            ShowTask                    (IgLocTag.GUI_TUTORIAL_TASK_UNIT_FIRST_MOVE);
            // Waits for Teddy to reach point5, the move target for the first-move task.
            yield return WaitUserMoveToPoint(teddy, point5);
            TaskComplete                ();
            #endregion

            #region Выбор поля
            IgTutorialHacks.SetAll       ();
            // The point12 position is mapped to a grid coordinate. Its center, including height,
            // is the camera and finger target.
            IgCoord     cell        = IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord(point12.transform.position + new Vector3(0.0f, 0.0f, 0.0f));
            Vector3     cellCenter  = IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenterWithHeight(cell);
            yield return            IgMissionScript.Camera(new IgCameraLookAt(cellCenter, 1f));

            // The finger is positioned by converting the cell center into UI space.
            IgTutorialScript.IntantiatedPrefab pref2 = TutorialPrefab("GuideMousePointer", IgTutorialScript.IntantiatedPrefab.Parent.MainUI, "Tutorial_Finger_Tap_single", IgSingletonMonoBehaviour<IgCombatUI>.i.WorldToUISpace(cellCenter, 11), null, null, null);

            // плавный переход камеры на центр ячейки B с сообщением:
            yield return            TutorialDialogWithContinue(dialogUnit, IgLocTag.DLG_TUTORIAL_7_04);
            // The effect signs are shown with the shared token before cell selection is unlocked.
            IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitEffectSigns(disabler);

            // Разрешаем единственный выбор ячейки.
            IgTutorialHacks.blockCellSelect = false;
            // Only this cell is selectable while blockCellSelect is false. The loop below polls
            // until combat's targetCell equals it.
            IgTutorialHacks.selectableCell  = cell;

            ShowTask                    (IgLocTag.GUI_TUTORIAL_TASK_SELECT_SQUARE);
            while (IgSingletonMonoBehaviour<IgCombat>.i.targetCell != cell)      yield return null;

            DestroyTutorialPrefab       (pref2);
            TaskComplete                ();
            IgTutorialHacks.SetAll               ();

            #endregion

            #region Процесс нападения и завершение хода в последней итерации.
            // Return fire is unblocked before the end of turn, so enemy2's attack in Stage8 can be
            // answered.
            IgTutorialHacks.blockReturnFire         = false;

            yield return IgMissionScript.Camera         (new IgCameraLookAt(enemy2, 1f));

            IgTutorialScript.IntantiatedPrefab      pref3 = null;
            // This prefab is tied to enemy2's position and stays on screen through both dialogs.
            pref3 = TutorialPrefab("Tutorial_08_1", IgTutorialScript.IntantiatedPrefab.Parent.MainUI, null, new Vector3(-135f, 165f, 0f), 220f, enemy2.position, null);
            yield return            TutorialDialogWithContinue  (dialogUnit, IgLocTag.DLG_TUTORIAL_7_05);

            yield return            TutorialDialog              (dialogUnit, IgLocTag.DLG_TUTORIAL_7_06);

            DestroyTutorialPrefab       (pref3);

            // Ends the stage on the player's end of turn, with both flags true.
            yield return WaitUserEndTurn        (true, true);
            #endregion
        }
        else
        {
            teddy.SetupPositionAligned(point5.transform.position);

            // On the skipped path AutoNextTurn runs only when combat's side is not Team2.
            if(IgSingletonMonoBehaviour<IgCombat>.i.side != IgUnit.Side.Team2)
                yield return AutoNextTurn();
        }
    }

    /// <summary>
    /// Moves enemy2 to point6, then gives it full action points and fires its primary skill at
    /// Teddy. It waits until enemy2 is no longer visually alive, with return fire unblocked, and
    /// then drops 100 money on it. The skipped path kills enemy2 and advances a turn unless Team1
    /// is active.
    /// </summary>
    IEnumerator         Stage8(bool _skip)
    {
        // Local alias for enemy2, used for the path, the attack and the loot below.
        IgUnit  enemy = enemy2;
        if (!_skip)
        {
            // Teddy's action points are raised only if they are below the primary skill's use
            // cost. With ap 2 and a cost of 4, ChangeActionPoints(4) is called, while ap 6 is left
            // alone.
            if (teddy.ap < teddy.parms.primary.actualUseCost)
            {
                teddy.ChangeActionPoints(teddy.parms.primary.actualUseCost);
            }
            
            IgSingletonMonoBehaviour<IgCombatUI>.i.HideUnitActions(disabler);
            
            IgSingletonMonoBehaviour<IgCombatUI>.i.SelectUnit(enemy);
            IgTutorialHacks.SetAll();
            
            // Return fire is unblocked again here, because SetAll just above reset it.
            IgTutorialHacks.blockReturnFire         = false;

            yield return IgMissionScript.Wait(1f);

            // The destination is the index of the grid cell at point6. BuildPath fills path from
            // it, and FollowPath starts the move.
            int                     destination     = IgSingletonMonoBehaviour<IgGrid>.i.FindCellIndexAt(point6.transform.position);
            IgCombat.PathDetails    path            = new IgCombat.PathDetails();

            IgSingletonMonoBehaviour<IgCombat>.i.BuildPath(enemy, destination, path);
            IgCombat.FollowPath(enemy, path);

            IgMissionScript.Camera(new IgCameraLookAt(enemy, true));
            // Waits until enemy2 is no longer busy, meaning it has arrived, before selection goes
            // back to Teddy.
            yield return IgMissionScript.WaitUnitBusy(enemy);

            IgSingletonMonoBehaviour<IgCombatUI>.i.SelectUnit(teddy);
            yield return IgMissionScript.Camera(new IgCameraLookAt(enemy.position + new Vector3(0, 1.5f, 0)) & new IgCameraZoom(0.45f) );
            yield return IgMissionScript.Wait(0.5f);

            yield return TutorialDialogWithContinue        (dialogUnit, IgLocTag.DLG_TUTORIAL_7_07);
            yield return IgMissionScript.Camera(new IgCameraLookAt(teddy, 1f));
        }

        // Runs on both paths and restores the unit HUD that OnMissionStart hid with the same
        // token.
        IgSingletonMonoBehaviour<IgCombatUI>.instance.ShowUnitHUD(disabler);

        if (!_skip)
        {
            // The highlight prefab is tied to Teddy's position for the dialog that follows.
            IgTutorialScript.IntantiatedPrefab  prefab1 = TutorialPrefab("Tutorial_08_1", IgTutorialScript.IntantiatedPrefab.Parent.MainUI, null, new Vector3(155f, -25f, 0f), 50, teddy.position);
            yield return TutorialDialog             (dialogUnit, IgLocTag.DLG_TUTORIAL_8_01);
            DestroyTutorialPrefab   (prefab1);

            // Enemy2 gets full action points, so TryUseSkill can spend them on its primary skill
            // against Teddy.
            enemy.SetupActionPoints(enemy.maxAp);
            // The loop that follows polls until enemy2 is no longer visually alive.
            IgSingletonMonoBehaviour<BrideRia>.i.combat.TryUseSkill(enemy.parms.primary, teddy);

            while(enemy.visualAlive) yield return null;
            // After enemy2 dies, a turn is advanced automatically before the loot is placed.
            yield return AutoNextTurn();

            // Теперь вдобавок мы дадим ему какой-нибудь лут.
            CreateLoot              (enemy, 100);

            yield return IgMissionScript.Wait(1f);
            IgTutorialHacks.SetAll  ();

            // The action panel is shown again after SetAll.
            IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitActions(disabler);
        }
        else
        {
            // The skipped path kills enemy2 and advances a turn only when Team1 is not the active
            // side.
            enemy2.Kill(IgUnit.DieReason.Skip);
            if (IgSingletonMonoBehaviour<IgCombat>.i.side != IgUnit.Side.Team1)
                yield return AutoNextTurn();
        }
    }

    /// <summary>
    /// Walks Teddy to point7 and sets his action points to 0 before the end of turn. It moves
    /// enemy3 to point8, gives it full action points and fires its primary skill at Teddy, then
    /// advances a turn. The skipped path restores Teddy's action points and places both units.
    /// </summary>
    IEnumerator         Stage9(bool _skip)
    {
        if (!_skip)
        {
            IgTutorialHacks.SetAll();
            yield return IgMissionScript.Wait(1f);

            #region                                                                   // 2.
            // After the move, Teddy's action points are set to 0 on the played path.
            yield return WaitUserMoveToPoint(point7);
            teddy.ChangeActionPoints(0);            // чтоб не перемещался
           
            yield return WaitUserEndTurn        (false, true);

            IgSingletonMonoBehaviour<IgCombatUI>.instance.HideUnitActions(disabler);
           
            IgUnit  enemy = enemy3;
            IgSingletonMonoBehaviour<IgCombatUI>.instance.SelectUnit           (enemy);
            IgCombat.PathDetails path     = new IgCombat.PathDetails();
            // The path for enemy3 targets the grid cell at point8, and the stage waits until
            // enemy3 is no longer busy.
            IgSingletonMonoBehaviour<IgCombat>.i.BuildPath                     (enemy         , IgSingletonMonoBehaviour<IgGrid>.i.FindCellIndexAt(point8.transform.position), path);
            IgCombat.FollowPath                                 (enemy         , path);
            IgMissionScript.Camera                              (new IgCameraLookAt(enemy, true));
            yield return IgMissionScript.WaitUnitBusy           (enemy);
            // An empty camera task array is passed once the enemy has arrived.
            IgMissionScript.Camera                              (new IgCameraTask[0]);

            // Full action points make enemy3's primary skill usable on Teddy in the next call.
            enemy.SetupActionPoints(enemy.maxAp);
            IgSingletonMonoBehaviour<IgCombatUI>.instance.SelectUnit           (teddy);
            // Selection goes back to Teddy just before the attack.
            IgSingletonMonoBehaviour<BrideRia>.i.combat.TryUseSkill(enemy.parms.primary, teddy);

            yield return AutoNextTurn                           ();
            yield return IgMissionScript.Wait                   (2f);

            IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitActions(disabler);
            #endregion
            IgTutorialHacks.SetAll               ();
        }
        else
        {
            // Teddy gets 60 action points on the skipped path, then both units are placed where
            // the played path would leave them.
            teddy.ChangeActionPoints                                (60);
            teddy.SetupPositionAligned                              (point7.transform.position);
            enemy3.SetupPositionAligned                             (point8.transform.position);
        }
    }

    /// <summary>
    /// Teaches the close attack on enemy3. Its action points are set to 0 on both paths. Arrows
    /// mark Teddy's close-attack cells, Teddy walks to point9, and skill A is unlocked. The stage
    /// waits until enemy3 is no longer visually alive, drops loot, and then shows loot dialogs that
    /// depend on firstTime. The skipped path places Teddy and kills enemy3.
    /// </summary>
    IEnumerator         Stage10(bool _skip)
    {
        IgUnit  enemy = enemy3;
        // Enemy3 has no action points from here on, on both paths.
        enemy.SetupActionPoints(0);
        if (!_skip)
        {
            IgTutorialHacks.SetAll               ();
            #region                                                                   // 3.
            yield return IgMissionScript.Camera                 (new IgCameraLookAt(teddy, 1f));
            // This unlock comes after SetAll.
            IgTutorialHacks.blockCloseAttackInfo                = false;

            if (contourArrowPrefab != null)                 // перед учебным боем может быть выполнено объяснение "зоны перемещения и атаки".
            {
                // Close-attack cells are computed around Teddy's coordinate. Each one is turned
                // into a grid index, and cells returning -1 are skipped.
                IgCoord[]   closeCells = IgSingletonMonoBehaviour<IgCombat>.i.CloseAttackCells(teddy.coord);
                IgGrid      grid    = IgSingletonMonoBehaviour<BrideRia>.instance.grid;
                foreach (IgCoord cell in closeCells)
                {
                    int         idx;
                    if((idx = grid.FindCellIndexById(cell.id) )  != -1)
                        attackArrowObjects.Add(CreateArrowObject(grid.CalcCellCenterByIndex(idx)));
                }
            }

            yield return TutorialDialog(dialogUnit, IgLocTag.DLG_TUTORIAL_8_02);
            DestroyArrows();
            yield return IgMissionScript.Wait(1f);

            // Выделяем юнит.
            GameObject  arrow = CreateArrowObject(enemy.position + new Vector3(0.0f, 2.0f, 0.0f));
            // The arrow above enemy3 stays while Teddy walks to point9 and is removed once enemy3
            // is selected.
            yield return WaitUserMoveToPoint(point9);

            ShowTask                    (IgLocTag.GUI_TUTORIAL_TASK_KILL_KNIFE);

            // Skill A is both unhidden and unblocked. ShowSkillInfo below opens index 1, where
            // Stage2 used index 0.
            IgTutorialHacks.hideButtonUnitSkillA    = false;
            IgTutorialHacks.blockUnitSkillA         = false;

            yield return                WaitUserSelectUnitSimple(enemy);
            IgUtils.SafeDestroy(ref arrow);

            yield return IgMissionScript.Wait      (0.5f);
            IgTutorialScript.IntantiatedPrefab pref3 = TutorialPrefab("GuideMousePointer", IgTutorialScript.IntantiatedPrefab.Parent.RightUI, "Tutorial_Finger_Tap_single_45ccw", new Vector3(460.0f, -20.0f, 5.0f), null, null, new Vector3(0.0f, 0.0f, 5.0f));
       
            yield return                ShowSkillInfo   (false, 1, 1f);
            while(enemy.visualAlive)    yield return null;

            // The loot is created only after the death loop ends. CreateChest puts a chest on
            // enemy3 when firstTime is true and 100 money otherwise.
            CreateChest                 (enemy);
            DestroyTutorialPrefab       (pref3);
            IgTutorialHacks.SetAll               ();

            TaskComplete                ();
            yield return                          IgMissionScript.WaitUnitBusy(teddy);
            yield return IgMissionScript.Wait     (1f);

            IgTutorialScript.IntantiatedPrefab pref2 = TutorialPrefab("Tutorial_04_1", IgTutorialScript.IntantiatedPrefab.Parent.LeftUI);

            // When firstTime is true, the player gets up to 3 seconds to pick up the chest. Dialog
            // 9_02 plays here only if the loot was taken. Otherwise the loot is still on enemy3,
            // and Stage11 sets needLootDialog and plays 9_02 itself.
            if(firstTime)
            {
                yield return TutorialDialogWithContinue             (dialogUnit, IgLocTag.DLG_TUTORIAL_9_01);
                DestroyTutorialPrefab                               (pref2);
                // The wait object is polled through its finished flag together with the loot
                // check, instead of being awaited.
                IgMissionScript.WaitForSeconds  wfs = IgMissionScript.Wait(3f);
                while(enemy.loot != null && !wfs.finished) yield return null;
                if(enemy.loot == null) yield return TutorialDialog  (dialogUnit, IgLocTag.DLG_TUTORIAL_9_02);
            }
            else
            {
                // When firstTime is false, only dialog 9_01 plays, and Stage11's needLootDialog is
                // also false.
                yield return TutorialDialog                         (dialogUnit, IgLocTag.DLG_TUTORIAL_9_01);
                DestroyTutorialPrefab                               (pref2);
            }

            TaskComplete                                            ();
            IgTutorialHacks.SetAll               ();
            #endregion
        }
        else
        {
            teddy.SetupPositionAligned(point9.transform.position);
            enemy3.Kill(IgUnit.DieReason.Skip);
        }
    }

    /// <summary>
    /// Spawns Kaktus on both paths with 5 health and a medikit as its only item. The played path
    /// walks Kaktus to point10, plays the dialogs and kills it. It then teaches selecting its cell,
    /// reviving it, making it the active ally and healing it with the item, and finally walks both
    /// units to pointEnd. The skipped path only places Kaktus on point10.
    /// </summary>
    IEnumerator         Stage11(bool _skip)
    {
        if(!_skip)
            yield return IgMissionScript.Wait(1f);

        IgTutorialHacks.SetAll      ();

        // За спиной тедди должен появиться каратель, которого и нужно исцелить аптечкой, дабы он присоединился к нам!
        kaktus = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawn_kaktus);
        // Low health and a medikit in slot 0 set up the healing step. RemoveAllItems runs first,
        // so only that item remains.
        kaktus.SetupHealth(5);
        kaktus.RemoveAllItems();
        kaktus.SetItem("i_medikit_1", 0);

        if (!_skip)
        {
            #region Появляется Кактус   -- 
            // Computed before the walk, from firstTime and whether enemy3's loot was left untaken
            // in Stage10.
            bool    needLootDialog  = firstTime && enemy3.loot != null;
            // The walk to point10 is awaited through WaitUnitBusy before the loot dialog and the
            // turn toward Teddy.
            IgMissionScript.UnitWalk                (kaktus           , point10.transform.position);
            yield return IgMissionScript.WaitUnitBusy(kaktus);

            // На зарде вдруг нашлось что-то полезное.
            if(needLootDialog)
            {
                yield return TutorialDialog         (dialogUnit, IgLocTag.DLG_TUTORIAL_9_02);
            }

            // Находит союзника. 
            kaktus.FaceTarget                       (teddy.position);
            // The two units turn toward each other, and the stage waits again until Kaktus is no
            // longer busy.
            teddy .FaceTarget                       (kaktus.position);

            yield return IgMissionScript.WaitUnitBusy(kaktus);

            // Тедди и карательный робот разговаривают, а мы отдыхаем.
            IgSingletonMonoBehaviour<IgCombatUI>.i.HideUnitActions(disabler);
            // Action buttons are hidden and Teddy stops aiming during the conversation.
            teddy.StopAiming();

            yield return IgMissionScript.Camera     (new IgCameraLookAt(IgUtils.Middle(teddy, kaktus)) & new IgCameraZoom(1f));

            yield return IgMissionScript.Wait       (1f);

            // After this dialog, Kaktus is killed with reason Unknown. The loop below waits for
            // isIdle, so its death animation finishes before the next dialog.
            yield return TutorialDialog             (kaktus.statId, IgLocTag.DLG_TUTORIAL_10_00);
            // умирает.
            kaktus.Kill                        (IgUnit.DieReason.Unknown);
            while(!kaktus.isIdle) yield return  null;
           
            yield return IgMissionScript.Wait                   (0.5f);

            // This dialog plays once Kaktus has finished dying.
            yield return TutorialDialog       (dialogUnit, IgLocTag.DLG_TUTORIAL_10_00B);

            // Team unit buttons are unhidden here and stay so until SetAll runs after the cell is
            // chosen.
            IgTutorialHacks.hideButtonTeamUnits                 = false;

            IgTutorialHacks.blockCellSelect                     = false;
            // Only Kaktus's cell can be selected, and the loop below polls until combat's
            // targetCell equals it. Both flags are locked again right after.
            IgTutorialHacks.selectableCell                      = kaktus.coord;

            IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitActions(disabler);
            IgTutorialScript.IntantiatedPrefab pref3 = TutorialPrefab("GuideMousePointer", IgTutorialScript.IntantiatedPrefab.Parent.MainUI, "Tutorial_Finger_Tap_single", IgSingletonMonoBehaviour<IgCombatUI>.i.WorldToUISpace(kaktus.position, 11), null, null, null);
            ShowTask                                (IgLocTag.GUI_TUTORIAL_TASK_CHOOSE);
            while(IgSingletonMonoBehaviour<IgCombat>.i.targetCell != kaktus.coord) yield return null;
            // Cell selection is closed again, with selectableCell reset to IgCoord.invalid.
            IgTutorialHacks.blockCellSelect = true;
            IgTutorialHacks.selectableCell  = IgCoord.invalid;
            DestroyTutorialPrefab                   (pref3);
            TaskComplete                            ();
            IgTutorialHacks.SetAll               ();

            #endregion Kaktus appearance -- 

            #region Запуск исцеления    ++
            yield return IgMissionScript.Wait       (1f);

            IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitActions(disabler);

            // The blinking arrow points at the position of skill button 0 and is removed after
            // dialog 10_00D.
            IgTutorialScript.IntantiatedPrefab  prefab1 = TutorialPrefab("Tutorial_Arrow_Right", IgTutorialScript.IntantiatedPrefab.Parent.MainUI, "Tutorial_arrow_blinks", MakeSkillButtonPointerPosition(false, 0), null, null, null);
            yield return                            TutorialDialog(dialogUnit, IgLocTag.DLG_TUTORIAL_10_00D);

            DestroyTutorialPrefab                   (prefab1);
            // Skill info for skill 0 is opened with 0 as its last argument, where the other calls
            // pass 1f.
            yield return                            ShowSkillInfo(false, 0, 0f);

#region Процесс принятия решения о включении аптечки.
            // If Kaktus is still dead here, a full turn passes: the player ends the turn, a turn
            // is advanced, and the cell selection is rebuilt on Kaktus's grid index with the path
            // display refreshed. The revive task then follows.
            if (kaktus.dead)
            {
                yield return WaitUserEndTurn        ();
                yield return AutoNextTurn           ();

                IgSingletonMonoBehaviour<BrideRia>.instance.OnNewCellSelect();
                // activeCell takes the grid index of Kaktus's cell, from FindCellIndexById.
                IgSingletonMonoBehaviour<IgCombat>.instance.activeCell = IgSingletonMonoBehaviour<IgGrid>.instance.FindCellIndexById(kaktus.coord.id);
                IgSingletonMonoBehaviour<IgCombatUI>.instance.UpdatePath        (false);
            }
            // The tap finger points at skill button 0, and the loop below polls until Kaktus is no
            // longer dead.
            IgTutorialScript.IntantiatedPrefab  prefab2     = TutorialPrefab ("GuideMousePointer",    IgTutorialScript.IntantiatedPrefab.Parent.MainUI, "Tutorial_Finger_Tap_single_45ccw", MakeSkillButtonPointerPosition(false, 0), null, null, null);
            ShowTask                            (IgLocTag.GUI_TUTORIAL_TASK_R);
            while(kaktus.dead) yield return null;

            DestroyTutorialPrefab               (prefab2);
            IgTutorialHacks.SetAll              ();

            TaskComplete                        ();
#endregion

            while(IgSingletonMonoBehaviour<BrideRia>.i.HasAttackers()) yield return null;
            // Kaktus speaks only after HasAttackers has returned false.
            yield return TutorialDialog             (kaktus.statId, IgLocTag.DLG_TUTORIAL_10_00R);

            // Only Kaktus can be chosen through the ally swipe button. The loop below polls until
            // it is combat's activeAlly, and the swipe is then blocked again with selectableUnit
            // cleared.
            IgTutorialHacks.blockAllyUnitsSwipeButton   = false;
            IgTutorialHacks.selectableUnit              = kaktus;
            IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitActions    (disabler);
            IgTutorialScript.IntantiatedPrefab pref2 = TutorialPrefab("GuideMousePointer", IgTutorialScript.IntantiatedPrefab.Parent.LeftUI, "Tutorial_Finger_Tap_single_45", new Vector3(-388.0f, 305.0f, 11.0f), null, null, new Vector3(0.0f, 0.0f, 11.0f));

            ShowTask                                ( IgLocTag.GUI_TUTORIAL_TASK_CHOOSE);
            while(IgSingletonMonoBehaviour<IgCombat>.i.activeAlly != kaktus) yield return null;
            // Selection is locked again right after Kaktus becomes the active ally.
            IgTutorialHacks.blockAllyUnitsSwipeButton   = true;
            IgTutorialHacks.selectableUnit              = null;          

            // Теперь Тедди может нанести помощь, лишь используя предмет, который находится всё ещё в его инвентаре.
            IgTutorialHacks.hideButtonTeamUnits         = false;
            // The items button is shown but blocked until blockUnitItem is cleared again after the
            // one-second wait below.
            IgTutorialHacks.hideButtonUnitItems         = false;
            IgTutorialHacks.blockUnitItem               = true;

            DestroyTutorialPrefab                   (pref2);
            TaskComplete                            ();
            IgTutorialHacks.SetAll               ();

            yield return IgMissionScript.Wait(1f);
            // The health snapshot is the reference for the heal check. The loop below ends only
            // when visualHealth rises above it.
            float   kaktusHealth = kaktus.visualHealth;

            IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitActions    (disabler);
            // The item is unblocked only after the health snapshot has been taken.
            IgTutorialHacks.blockUnitItem               = false;

            IgTutorialScript.IntantiatedPrefab pref4 = TutorialPrefab("GuideMousePointer", IgTutorialScript.IntantiatedPrefab.Parent.MainUI, "Tutorial_Finger_Tap_single_45", MakeSkillButtonPointerPosition(true, 0), null, null, new Vector3(0.0f, 0.0f, 5.0f));
            
            yield return                            ShowSkillInfo(true, 0, 1f);

            ShowTask                                (IgLocTag.GUI_TUTORIAL_TASK_HEAL);
            while(kaktus.visualHealth <= kaktusHealth)  yield return null;

            DestroyTutorialPrefab                   (pref4);
            IgTutorialHacks.SetAll                  ();
            TaskComplete                            ();

            while(IgSingletonMonoBehaviour<BrideRia>.i.HasAttackers()) yield return null;
            yield return TutorialDialog             (dialogUnit, IgLocTag.DLG_TUTORIAL_10_01);

            // Kaktus starts toward pointEnd first, and Teddy follows half a second later. Neither
            // walk is awaited, and the stage returns one second after Teddy starts.
            IgMissionScript.UnitWalk                (kaktus           , pointEnd.transform.position);

            yield return IgMissionScript.Wait       (0.5f);
            // Teddy's walk starts half a second after Kaktus's, and the final one-second wait ends
            // the stage.
            IgMissionScript.UnitWalk                (teddy            , pointEnd.transform.position);
            yield return IgMissionScript.Wait       (1f);
            #endregion Запуск исцеления    ++
        }
        else
        {
            kaktus.SetupPositionAligned             (point10.transform.position);
        }
    }

    #endregion
    #region Arrows

    /// <summary>
    /// Writes the four corners of one cell into points, starting at pointId, and advances pointId
    /// by 4. The caller's array must have room for them.
    /// </summary>
    private static void                 AddCellCorners                      (IgCoord point, float scale, Vector3[] points, ref int pointId)
    {
        // The unit offsets (±1, 0, ±1) are scaled by half the cell size times scale. With a
        // cellSize of 2 and a scale of 2, the corners sit at center ± (2, 0, 2).
        Vector3[]   corners = new Vector3[]
        {
            new Vector3( 1, 0,  1),
            new Vector3( 1, 0, -1),
            new Vector3(-1, 0,  1),
            new Vector3(-1, 0, -1),
        };

        float   size    = IgSingletonMonoBehaviour<IgGrid>.i.cellSize;
        Vector3 center  = IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenter(point);

        // Loops over the four corners. Each one is written at pointId, and the post-increment
        // moves pointId to the next free slot.
        for (int i = 0; i < 4; ++i)
        {
            points[pointId++] = center + corners[i] * size * 0.5f * scale;
        }
    }


    /// <summary>
    /// Holds the corners of both cells, eight points in total. AddCellCorners advances pointId from
    /// 0 to 4 after the first cell and to 8 after the second.
    /// </summary>
    private static  IgConvexPolygon     MakeMoveCameraBounds(IgCoord point1, IgCoord point2)
    {
        Vector3[]   points      = new Vector3[2 * 4];
        int         pointId     = 0;
        AddCellCorners(point1, 1.0f, points, ref pointId);
        AddCellCorners(point2, 1.0f, points, ref pointId);

        IgConvexPolygon result = new IgConvexPolygon();
        result.Add(points);
        return result;
    }

    /// <summary>
    /// Four corners of one cell, scaled by scale, form the target zone that IsCameraInZone tests.
    /// </summary>
    private static  IgConvexPolygon     MakeCellCameraBounds(IgCoord point, float scale)
    {
        Vector3[]   points      = new Vector3[1 * 4];
        int         pointId     = 0;
        AddCellCorners(point, scale, points, ref pointId);

        IgConvexPolygon result = new IgConvexPolygon();
        result.Add(points);
        return result;
    }
    /// <summary>
    /// Projects the camera's current target to 2D and tests that point against the zone. Only the
    /// target position counts, not zoom or angle.
    /// </summary>
    private static  bool    IsCameraInZone(IgConvexPolygon zone)
    {
        Vector2 point = IgUtils.To2D(IgSingletonMonoBehaviour<IgCamera>.i.state.target);
        return zone.IsPointInside(point);
    }

    /// <summary>
    /// Arrows placed through this overload always play their animation.
    /// </summary>
    GameObject CreateArrowObject(Vector3 pos)
    {
        return CreateArrowObject(pos, true);
    }
    /// <summary>
    /// Returns null without creating anything when no prefab is set. Otherwise it creates the
    /// object through Radical.AddChild with this script's gameObject and the prefab's transform,
    /// then moves it to pos.
    /// </summary>
    GameObject CreateArrowObject(Vector3 pos, bool animate)
    {
        if (contourArrowPrefab == null) { return null; }

        GameObject obj  = Radical.AddChild(gameObject, contourArrowPrefab.transform);
        obj.transform.position = pos;

        // When animate is true, every Animation under the object plays its "activate" clip if it
        // has one. The indexer returns null for a missing clip, and in that case the default clip
        // is played.
        if (animate)
        {
            Animation[] animComps    = obj.GetComponentsInChildren<Animation>(true);
            var cnt = animComps.Length; for(int i = 0; i < cnt; ++i) {
            Animation           animComp = animComps[i];
                if (animComp["activate"] != null) { animComp.Play("activate"); }
                else                              { animComp          .Play(); }
            }
        }

        return obj;
    }
    /// <summary>
    /// Number of full passes FollowContourLine has finished in its current run. It is reset to 0 at
    /// each start and updated only when a finite loop count is used.
    /// </summary>
    int followContourLineLoop;
    /// <summary>
    /// Moves the single contour arrow along the linked contour at contourArrowSpeed. It wraps to
    /// the first link at the end of each pass. A loopCounter of -1 loops until the routine is
    /// cancelled. With loopCounter 2, the first pass leaves loops at 1 and the second at 0, which
    /// finishes the run. A count of 0 also stops after one pass.
    /// </summary>
    IEnumerator         FollowContourLine(IgContour.ContourElement[] contour, int loopCounter)
    {
        // Stops early on a null or empty contour, or when there is no prefab, so no arrow is
        // created in those cases.
        if (contour         == null    ) yield break;
        if (contour.Length  == 0       ) yield break;
        if (contourArrowPrefab == null) yield break;

        // Reuses an arrow left from an earlier run. Otherwise it creates one at the origin, and
        // the first frame moves it onto the contour.
        if (contourArrowObject == null)
        {
            contourArrowObject    = CreateArrowObject(Vector3.zero);
        }
        if (contourArrowObject != null)
        {
            // Frame time is measured from Time.timeSinceLevelLoad, so the arrow's speed follows
            // game time.
            float   lastTime            = Time.timeSinceLevelLoad;
            float   contourLinkOffset   = 0.0f;
            int     contourLinkId       = 0;
            int     loops               = loopCounter;
            bool    finished            = false;
            
            followContourLineLoop       = 0;

            while (true)
            {
                float   time    = Time.timeSinceLevelLoad;
                float   dt      = time - lastTime;
                lastTime        = time;
                // The offset is distance along the current link. At a speed of 5 and a 0.1 s frame
                // it grows by 0.5.
                contourLinkOffset   += dt * contourArrowSpeed;

                while (true)
                {
                    // Past the last link, a finite count is decremented. The pass counter is
                    // updated, and the run finishes when loops reaches 0 or less. Otherwise the
                    // index wraps to 0.
                    if (contourLinkId >= contour.Length)
                    {
                        // With -1 this test is false, so the count never changes and the contour
                        // wraps forever.
                        if (loops >= 0)
                        {
                            --loops;
                            // With loopCounter 2, this gives 1 after the first pass and 2 after
                            // the second.
                            followContourLineLoop = loopCounter - loops;
                            Debug.Log("LOOP " + followContourLineLoop);

                            if (loops <= 0) { finished = true; break; }
                        }
                        contourLinkId   = 0;
                    }
                    IgContour.ContourElement e = contour[contourLinkId];
                    // Whole links are consumed while the offset exceeds their length. With an
                    // offset of 1.3 and link lengths of 1.0 and 2.0, the first link is skipped and
                    // the arrow lands 0.3 along the second.
                    if (contourLinkOffset > e.length)
                    {
                        contourLinkOffset -= e.length;
                        ++contourLinkId;
                        continue;
                    }
                    // Places the arrow at the remaining offset along the current link, then leaves
                    // the inner loop for this frame.
                    Vector3 p = e.point(contourLinkOffset);
                    if (contourArrowObject != null)
                    {
                        contourArrowObject.transform.position = p;
                    }
                    break;
                }
                // The arrow is destroyed only after a finite run has finished. A cancelled endless
                // run relies on FinishFollowPath to destroy it.
                if (finished) break;
                yield return null;
            }
            IgUtils.SafeDestroy(ref contourArrowObject);
        }
    }

    /// <summary>
    /// Converts the attack zone's ids for the unit's primary range into grid coordinates through
    /// the visibility table. The result holds one entry per id in the set.
    /// </summary>
    private static  IgCoord[]   GetUnitAttackContourCells(IgUnit unit)
    {
        // The zone is built from the unit's coordinate and its primary skill's range.
        IgIntSet    attackField = IgSingletonMonoBehaviour<BrideRia>.i.BuildAttackZone(unit.coord, unit.parms.primary.range);

        IgCoord[]   result      = new IgCoord[attackField.Count];
        int         k           = 0;
        foreach (int id in attackField)
        {
            // Each id from the attack zone indexes the visibility table, and that entry's coord is
            // copied into the result.
            result[k++]         = IgSingletonMonoBehaviour<BrideRia>.i.visibility[id].coord;
        }

        return result;
    }

    private static IgCoord[]    GetUnitMoveContourCells(IgUnit unit)
    {
        IgGraph     graph       = IgSingletonMonoBehaviour<BrideRia>.instance.graph;
        IgCoord     point1      = unit.coord;
        int         startIndex  = graph.FindNodeIndexAt(point1);
        int         steps       = unit.availableSteps;
        IgIntSet    field       = graph.FindReachableNodes(point1, steps, (int id) => { return (id != startIndex) && graph.GetNodeLockDelegate()(id); }  );
        IgCoord[]   result      = new IgCoord[field.Count];
        int         k           = 0;
        foreach (int id in field)
        {
            result[k++]         = graph[id].coord;
        }

        return result;
    }

    /// <summary>
    /// Cancels the routine only when one is stored, then clears the handle and destroys the contour
    /// arrow. Calling it with no routine running only reaches the destroy step.
    /// </summary>
    void                FinishFollowPath    ()
    {
        // Cancelling is what stops the endless contour loop that Stage2 starts, since that loop
        // never ends on its own.
        if (followPath != null) followPath.Cancel();
        followPath  = null;
        IgUtils.SafeDestroy(ref contourArrowObject);
    }

    /// <summary>
    /// Destroys every marker arrow and empties the list, so the next stage that adds arrows starts
    /// from an empty list.
    /// </summary>
    void DestroyArrows()
    {
        foreach (GameObject obj in attackArrowObjects)
        {
            GameObject.Destroy(obj);
        }
        attackArrowObjects.Clear();
    }

    #endregion

    #region Handlers

    /// <summary>
    /// Reacts only when the event's switch is switchDoor1 itself, compared by reference. That
    /// switch is locked against toggling, hidden and has its trigger deactivated, and then door1 is
    /// unlocked and opened.
    /// </summary>
    public  void    OnGameEvent(BrideRiaEvent.Switch e)
    {
        // Events from any other switch are ignored.
        if (e.swtch == this.switchDoor1)
        {
            // Toggling is disabled before hiding, so the switch cannot be turned back off once
            // pressed.
            switchDoor1.disableSwitchToggle = true;
            switchDoor1.Hide(false);
            switchDoor1.trigger.Deactivate();
            door1.Unlock();
            door1.Open();
        }
    }

    #endregion

    #region Fragments

    /// <summary>
    /// Replaces any loot the victim already holds with a money drop of summ. Stage3 and Stage8 then
    /// wait for or rely on this loot.
    /// </summary>
    void    CreateLoot(IgUnit victim, int summ)
    {
        victim.loot = new IgLootMoney(summ);
    }

    /// <summary>
    /// Gives the victim the tutorial chest only when firstTime is true, looked up by the
    /// chest_tutorial index in the general variables. Otherwise it falls back to 100 money.
    /// </summary>
    void    CreateChest(IgUnit victim)
    {
        if (firstTime)
        {
            IgDatabase.Loot lootItem = IgSingletonClassic<IgDatabase>.i.GetLootByIndex(IgSingletonClassic<IgDatabase>.i.GetGeneralVariables().chest_tutorial);
            victim.loot = new IgLootChest(lootItem);
        }
        else
        {
            CreateLoot(victim, 100);
        }
    }

    IEnumerator ProcessAnimateDragFinger(IgTutorialScript.IntantiatedPrefab prefab, IgCoord point)
    {
        if (prefab.gameObject                       == null) yield break;
        if (prefab.gameObject.animation             == null) yield break;

        Vector3     targetCenter    = IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenter(point);
        string      animName        = "Tutorial_Finger_drag";

        float   dragStart   = 0.7f;
        float   dragFinish  = 1.0f;
        float   dragEnd     = prefab.gameObject.animation[animName].length - dragFinish;

        if (dragEnd <= dragStart)
        {
            yield break;
        }

        while (prefab.gameObject != null)
        {
            prefab.gameObject.animation.Stop();
            prefab.gameObject.animation.Play(animName);

            Vector3 startPosition   = new Vector3(0f, 0f, 11f);
            Vector3 cameraPoint     = IgSingletonMonoBehaviour<IgCamera>.i.state.target;
            Vector3 targetPoint     = IgSingletonMonoBehaviour<IgCombatUI>.i.WorldToUISpace(targetCenter, 0f);
            Vector3 moveVector      = cameraPoint - targetPoint;
            float moveLength        = moveVector.magnitude;

            if (moveLength > 0f)
            {
                if (moveLength < 50f)
                {
                    moveVector *= 50f / moveLength;
                }
                else if (moveLength > 300f)
                {
                    moveVector *= 300f / moveLength;
                }
            }

            prefab.gameObject.transform.localPosition   = startPosition;

            yield return IgMissionScript.Wait(dragStart);

            float   t       = 0f;

            while (prefab.gameObject != null)
            {
                t = (prefab.gameObject.animation[animName].time - dragStart) / (dragEnd - dragStart);
                if (t < 0f) yield return null;
                if (t >= 1f) break;
                prefab.gameObject.transform.localPosition   = startPosition + moveVector * t;
                yield return null;
            }

            yield return IgMissionScript.Wait(dragFinish);

            t       = 1f;

            while (prefab.gameObject != null)
            {
                t -= Time.deltaTime * 2f;
                if (t < 0) break;
                prefab.gameObject.transform.localPosition   = startPosition + moveVector * t;

                yield return null;
            }
        }
    }


    /// <summary>
    /// Moves one arrow in a circle around point for the given number of full turns, then removes
    /// and destroys it. The radius is cellSize × 0.5 × 0.52, so a cellSize of 2 gives 0.52. The
    /// angle grows 4 radians per second, so one round takes about 1.57 s.
    /// </summary>
    IEnumerator     ShowMoveArea        (Vector3 point, int rounds)
    {
        // point        - Центр вращения
        // radius       - Радиус вращения
        // angleSpeed   - Скорость вращения

        Vector3 centerRotation      = point;
        // The circle's center is lowered by 0.2 below the given point.
        centerRotation.y           -= 0.2f;

        float   radiusRotation      = IgSingletonMonoBehaviour<IgGrid>.i.cellSize * 0.5f * 0.52f;

        float   angleSpeed          = 4f;

        // Created without animation, because the arrow's movement comes from this loop.
        GameObject obj              = CreateArrowObject(Vector3.zero, false);

        if (obj != null)
        {
            // Listed so that StopShowMoveArea can destroy it before its rounds end.
            moveAreaObjects.Add(obj);
            float   startTime   = Time.timeSinceLevelLoad;
            while (true)
            {
                float   time    = Time.timeSinceLevelLoad;
                float   angle   = (time - startTime) * angleSpeed;
                // The loop ends once the angle reaches 2π × rounds. With rounds = 3 and an
                // angleSpeed of 4, that is after about 4.7 s.
                if (angle >= Mathf.PI * 2 * rounds) break;
                Vector3 p = centerRotation + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * radiusRotation;
                // Unity's overloaded null check reports a destroyed object as null, so an orbit
                // whose arrow StopShowMoveArea destroyed stops moving it but keeps running until
                // its time is up.
                if (obj != null)
                {
                    obj.transform.position = p;
                }
                yield return null;
            }
            // Removes its own entry before destroying the object, so the list keeps only the
            // orbits still running.
            moveAreaObjects.Remove(obj);
            IgUtils.SafeDestroy(ref obj);
        }
    }


    /// <summary>
    /// Stops the named coroutine, destroys every listed orbit arrow that still exists, and empties
    /// the list.
    /// </summary>
    void StopShowMoveArea()
    {
        StopCoroutine("ShowMoveArea");
        foreach (GameObject obj in moveAreaObjects)
        {
            // Listed objects already destroyed elsewhere test as false and are passed over.
            if (obj) Destroy(obj);
        }
        moveAreaObjects.Clear();
    }

    /// <summary>
    /// Teddy-only wrapper. It shows the first-move task, waits for Teddy to reach the waypoint
    /// through the two-argument overload, and completes the task.
    /// </summary>
    IEnumerator    WaitUserMoveToPoint (IgWaypoint point)
    {
        ShowTask                    (IgLocTag.GUI_TUTORIAL_TASK_UNIT_FIRST_MOVE);
        yield return    WaitUserMoveToPoint (teddy, point);
        TaskComplete                ();
    }
    #endregion
}
