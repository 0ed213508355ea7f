/*
 * Runs one of several short scripted tutorial scenarios as a mission-script coroutine and then
 * moves on to the next mission. OnMissionStart locks down AI, saving and the UI, picks a scenario
 * from the mission's variant string, runs it to the end, fires a victory MissionEnd event, then
 * shows the finish screen. Each scenario spawns its units through the Create helpers and calls
 * StartGame. It then opens only the controls its lesson needs through static IgTutorialHacks flags
 * and shows timed text and a task. It polls a condition every frame until the task is met, then
 * calls TaskComplete and SetAll. The scenarios share the static IgTutorialHacks flags, so the
 * order of SetAll calls and flag changes decides which controls are open at each step.
 */
using UnityEngine;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

//-----------------------------------------------------------------------------
// General Mini_Tutorial class
//-----------------------------------------------------------------------------

[SaveGameCoroutineSerialize]
public class Mini_Tutorial: IgMissionScript
{
    /// <summary>
    /// Spawn point used by CreatePlayer, which overwrites its statId on each call. Its position is
    /// also mapped to a grid cell as the base for the scenarios that place the player with
    /// CreateAlly. If it is unassigned, CreatePlayer returns null and the scenarios that use it end
    /// at once.
    /// </summary>
    [DoNotSerialize]
    [SerializeField]
    IgSpawn playerPlace;

    /// <summary>
    /// Template that ActivateWaypoint clones as a child of this object, so the Mine and Sprint
    /// scenarios need it assigned.
    /// </summary>
    [DoNotSerialize]
    [SerializeField]
    IgWaypoint waypoint;

    /// <summary>
    /// Fixed part of the time, in seconds, that ShowTextPanel keeps a text on screen.
    /// </summary>
    [DoNotSerialize]
    [SerializeField]
    float textDurationBase = 1f;

    /// <summary>
    /// Seconds added per letter or digit of the text. With the defaults, a text of 120 letters and
    /// digits stays 1 + 0.05 * 120 = 7 seconds.
    /// </summary>
    [DoNotSerialize]
    [SerializeField]
    float textDurationFactor = 0.05f;

    /// <summary>
    /// Marked Serialize, unlike the inspector fields above, which are excluded with DoNotSerialize.
    /// </summary>
    [Serialize]
    IgTutorialHacks storeTutorialHacks = new IgTutorialHacks();

    //--------------------------------------------------------------------------

    public override IEnumerator OnMissionStart()
    {
        // Runs before any scenario so the counter panel and unit HUD start hidden. AllowInterface
        // shows the HUD again once a lesson opens its controls.
        IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);

        // With AI off, enemy movement in the scenarios comes from their explicit MoveToPoint
        // calls.
        IgSingletonMonoBehaviour<IgAi>.i.enableAi = false;
        IgSingletonMonoBehaviour<BrideRia>.i.combat.demoMode = false;
        // These two flags are set directly and then SetAll is called. The scenarios also call
        // SetAll after each finished step.
        IgTutorialHacks.blockMissionSave = true;
        IgTutorialHacks.blockHideTaskPanel = true;
        IgTutorialHacks.SetAll();
        // Hides cell info for the whole run; nothing below turns it back on.
        IgTutorialHacks.BlockAllCellsInfo(true);
        IgSingletonMonoBehaviour<IgCombatUI>.instance.HideUnitHUD(this);

        // With no mission in the parameters, no scenario runs and no MissionEnd event fires, but
        // the finish screen and NextMission below still follow.
        if (IgSingletonMonoBehaviour<BrideRia>.i.missionParams.mission != null)
        {

            // The variant string picks exactly one scenario. An unmatched string runs none and
            // still reaches the victory MissionEnd event below.
            switch (IgSingletonMonoBehaviour<BrideRia>.i.missionParams.mission.missionVariant)
            {
                case "Knife":
                    // The scenario enumerator is yielded so the code after the switch runs only
                    // once that scenario has finished.
                    yield return Knife();
                    break;

                case "Armor":
                    yield return Armor();
                    break;

                case "Grenade":
                    yield return Grenade();
                    break;

                case "Mine":
                    yield return Mine();
                    break;

                case "Bulletstorm":
                    yield return Bulletstorm();
                    break;

                case "Concentration":
                    yield return Concentration();
                    break;

                case "Smoke":
                    yield return Smoke();
                    break;

                case "Acid":
                    yield return Acid();
                    break;

                case "Neutralization":
                    yield return Neutralization();
                    break;

                case "Sprint":
                    yield return Sprint();
                    break;
            }

            // Victory is always reported. The enemies count is every Team2 unit, including the
            // dead dummies, while survivors counts only the live ones.
            BrideRiaEvent.Fire(new BrideRiaEvent.MissionEnd
            {
                mission = IgSingletonMonoBehaviour<BrideRia>.i.missionParams.mission,
                difficulty = IgSingletonMonoBehaviour<BrideRia>.i.missionParams.difficulty,
                victory = true,
                team = 1, //player
                enemies = IgUnit.FindUnits(IgUnit.Side.Team2).Length,
                survivors = IgUnit.FindAliveUnits(IgUnit.Side.Team2).Length,
            });
        }

        // Locks the tutorial controls again and returns the camera to the user. Then it waits for
        // idle plus two seconds on each side of the finish panel before NextMission.
        IgTutorialHacks.SetAll();
        IgMissionScript.Camera(new IgCameraUserControl());
        yield return IgMissionScript.WaitForIdle();
        yield return IgMissionScript.Wait(2f);
        IgSingletonMonoBehaviour<IgCombatUI>.i.ShowTutorialFinish();
        yield return IgMissionScript.Wait(2f);
        IgSingletonMonoBehaviour<BrideRia>.i.NextMission();
    }

    //--------------------------------------------------------------------------

    private IEnumerator StartGame(IgUnit player)
    {
        // Points the camera at the player at once. One frame then passes before the player is
        // selected as an ally.
        IgMissionScript.Camera(new IgCameraLookAt(player.gameObject, 0f));

        yield return null;
        // After selection, SetAll relocks the controls and the camera goes back to user control
        // before combat starts. Callers then wait two more frames before their own steps.
        IgSingletonMonoBehaviour<BrideRia>.i.SelectAlly(player, true);

        IgTutorialHacks.SetAll();
        IgMissionScript.Camera(new IgCameraUserControl());

        IgMissionScript.StartCombat();

        yield return null;
        yield return null;
    }

    //--------------------------------------------------------------------------

    private void AllowInterface()
    {
        // Shows the unit HUD but hides every action button. Each scenario then unhides only the
        // one button its lesson uses and clears its block flag after the text has been shown.
        IgSingletonMonoBehaviour<IgCombatUI>.i.UnitActions.showPanelsImmediate = false;
        IgSingletonMonoBehaviour<IgCombatUI>.instance.ShowUnitHUD(this);        
        IgTutorialHacks.HideAllButtons();

        IgTutorialHacks.blockEnemySelector = false;
        IgTutorialHacks.blockAllyPathInfo = false;
        
        // AllowInterface always ends by opening camera control, so scenarios that call it do not
        // need AllowCameraControl as well.
        AllowCameraControl();
    }

    //--------------------------------------------------------------------------

    private void AllowCameraControl()
    {
        // Gives the camera back to the user and clears both camera locks. The scenarios call it
        // alone where they want camera control without reopening the HUD.
        IgMissionScript.Camera(new IgCameraUserControl());
        IgTutorialHacks.blockCameraMove = false;
        IgTutorialHacks.blockCameraZoom = false;
    }

    //--------------------------------------------------------------------------

    private IEnumerator Knife()
    {
        // The player comes from the playerPlace spawn, and a null result ends the scenario without
        // a task.
        IgUnit player = CreatePlayer("CHA_Assault_1", 180f);
        if (player == null) yield break;

        // A dummy with 100 health and 5 armor is placed at offset (-10, 0) and later walks to the
        // cell at offset (-1, 0) next to the player.
        IgUnit enemy = CreateDummy(player.coord + new IgCoord(-10, 0), 0f, 100, 5);
        if (enemy == null) yield break;

        //Start game
        yield return StartGame(player);
        yield return IgMissionScript.Wait(1f);

        //Camera
        yield return IgMissionScript.Camera(new IgCameraFocusOnUnit(enemy));
        // The first camera move is awaited; the second keeps following the enemy while it walks.
        IgMissionScript.Camera(new IgCameraFocusOnUnit(enemy, true));

        //Enemy walk to player
        enemy.MoveToPoint(player.coord + new IgCoord(-1, 0));
        yield return IgMissionScript.WaitUnitBusy(enemy);

        //Camera
        yield return IgMissionScript.Camera(new IgCameraLookAt(player, false));

        //Interface
        IgSingletonMonoBehaviour<IgCombatUI>.i.SelectUnit(enemy);
        // The enemy stays selected when the interface opens.
        AllowInterface();
        IgTutorialHacks.hideButtonUnitSkillA = false;
        // The skill button is unhidden before the text but unblocked only after it, so it can be
        // seen but not used while the explanation is up.
        yield return ShowTextPanel(IgLocTag.GUI_TUTORIAL_TEXT_KNIFE);
        yield return IgMissionScript.Wait(0.5f);
        ShowTask(IgLocTag.GUI_TUTORIAL_TASK_KILL_KNIFE);
        IgTutorialHacks.blockUnitSkillA = false;
        // The task ends once the dummy is no longer visually alive.
        while (enemy.visualAlive)
            yield return null;

        //Completed
        TaskComplete();
        IgTutorialHacks.SetAll();
    }

    //-----------------------------------------------------------------------------
    // Armor
    //-----------------------------------------------------------------------------

    private IEnumerator Armor()
    {
        // The player and two flanking allies on the west and east cells share one facing angle. A
        // failed spawn of any of them ends the scenario.
        IgUnit player = CreatePlayer("CHA_Assault_1", 180f);
        if (player == null) yield break;

        IgUnit left = CreateAlly(player.coord.west, "CHA_Scout_1", 180f);
        if (left == null) yield break;

        IgUnit right = CreateAlly(player.coord.east, "CHA_Sniper_1", 180f);
        if (right == null) yield break;

        // Both allies start with zero armor, so the wait loop below ends only when each one has
        // gained armor.
        left.stateArmor = 0;
        right.stateArmor = 0;

        // Three unarmored dummies start ten cells out and close to within two cells of the player.
        // Their spawns are not checked for null.
        IgUnit enemy1 = CreateDummy(player.coord + new IgCoord(-2, -10), 0f, 100, 0);
        IgUnit enemy2 = CreateDummy(player.coord + new IgCoord(-2, 10), 0f, 100, 0);
        IgUnit enemy3 = CreateDummy(player.coord + new IgCoord(10, 0), 0f, 100, 0);

        //Start game
        yield return StartGame(player);

        //Run
        enemy1.MoveToPoint(player.coord + new IgCoord(-2, -2));
        enemy2.MoveToPoint(player.coord + new IgCoord(-2, 2));
        enemy3.MoveToPoint(player.coord + new IgCoord(2, 0));

        //Camera
        while (!IgSingletonMonoBehaviour<IgCamera>.i.IsIdle())
            yield return null;
        // The zoom starts only after the StartGame camera moves have finished.
        IgMissionScript.Camera(new IgCameraZoom(0f, 3f));

        //Wait
        while (enemy1.IsBusy() || enemy2.IsBusy() || enemy3.IsBusy() || !IgSingletonMonoBehaviour<IgCamera>.i.IsIdle())
            yield return null;

        //Interface
        AllowInterface();
        // Close-attack info is opened for this lesson only; the SetAll call at the end locks it
        // again.
        IgTutorialHacks.blockCloseAttackInfo = false;
        IgTutorialHacks.hideButtonUnitSkillB = false;
        yield return ShowTextPanel(IgLocTag.GUI_TUTORIAL_TEXT_ARMOR);
        yield return IgMissionScript.Wait(0.5f);
        ShowTask(IgLocTag.GUI_TUTORIAL_TASK_PROTECT);
        IgTutorialHacks.blockUnitSkillB = false;
        // Ends only when both flanking allies have nonzero armor, so protecting just one is not
        // enough.
        while ((left.actualArmor == 0) || (right.actualArmor == 0))
            yield return null;

        //Completed
        TaskComplete();
        IgTutorialHacks.SetAll();
    }

    //-----------------------------------------------------------------------------
    // Grenade
    //
    //  Player       Unit
    //  O
    //  O ->-> -3 ->  V V V 
    //  O             V V V
    //                V V V
    // 
    //-----------------------------------------------------------------------------

    private IEnumerator Grenade()
    {
        // The player stands two cells from the spawn point along the first axis, so the dummy grid
        // below has room.
        IgCoord place = IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord(playerPlace.position) + new IgCoord(2, 0);
        IgUnit player = CreateAlly(place, "CHA_Grenade_1", 180f);
        if (player == null) yield break;

        // A 3 by 3 grid of dummies with 25 health and no armor is centered three cells from the
        // player. Index 4 is the middle dummy, which the camera and selection below target.
        IgUnit[] enemies = CreateNineDummies(player.coord + new IgCoord(-3, 0), 25, 0);

        //Start game
        yield return StartGame(player);
        yield return IgMissionScript.Wait(1f);

        // The look-at and the zoom are combined with &, and the whole camera move is awaited.
        yield return IgMissionScript.Camera(
            new IgCameraLookAt(enemies[4]) & new IgCameraZoom(0.3f, 1f) 
        );

        //Interface
        AllowInterface();
        IgTutorialHacks.hideButtonUnitSkillA = false;
        yield return ShowTextPanel(IgLocTag.GUI_TUTORIAL_TEXT_GRENADE);
        IgSingletonMonoBehaviour<IgCombatUI>.i.SelectEnemy(enemies[4], false);
        yield return IgMissionScript.Wait(0.5f);
        ShowTask(IgLocTag.GUI_TUTORIAL_TASK_GRENADE);
        IgTutorialHacks.blockUnitSkillA = false;
        // Every one of the nine dummies must be visually dead, so a throw that leaves any alive
        // keeps the task open.
        while (enemies.Where(u => u.visualAlive).Count() > 0)
            yield return null;

        //Completed
        TaskComplete();
        IgTutorialHacks.SetAll();
    }

    //-----------------------------------------------------------------------------
    // Mine
    //-----------------------------------------------------------------------------
    private IEnumerator Mine()
    {
        // player_place is kept because the player walks back to this cell after laying the mine.
        IgCoord player_place = IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord(playerPlace.position) + new IgCoord(2, 0);
        IgUnit player = CreateAlly(player_place, "CHA_Grenade_1", 180f);
        if (player == null) yield break;

        //Start game
        yield return StartGame(player);
        yield return IgMissionScript.Wait(1f);

        //Show character from above
        IgCoord enemy_place = player.coord + new IgCoord(-3, 9);
        IgUnit enemy = CreateDummy(enemy_place, 0f, 100, 0);
        IgMissionScript.Camera(new IgCameraFocusOnUnit(enemy, true));

        enemy.MoveToPoint(player.coord + new IgCoord(-3, -9));
        yield return IgMissionScript.WaitUnitBusy(enemy);
        IgUtils.SetRenderableRecursively(enemy.resources.bodyResources, false);
        yield return IgMissionScript.Camera(new IgCameraLookAt(player, false));

        //Interface
        AllowInterface();
        IgTutorialHacks.hideButtonUnitSkillB = false;

        //Activate point
        IgCoord point_place = player.coord + new IgCoord(-3, 0);
        // The waypoint cell at offset (-3, 0) is both the move target and the cell the dummy later
        // walks onto.
        IgWaypoint point = ActivateWaypoint(point_place);

        yield return ShowTextPanel(IgLocTag.GUI_TUTORIAL_TEXT_MINE);
        yield return IgMissionScript.Wait(0.5f);
        ShowTask(IgLocTag.GUI_TUTORIAL_TASK_MOVE);
        // Only the waypoint cell is made selectable for walking.
        IgTutorialHacks.selectableCell = point_place;
        IgTutorialHacks.AllowWalk();

        // While the player walks to the waypoint, action points are not spent, so they are still
        // there for the mine.
        IgTutorialHacks.blockSpendActionPoints = true;
        // As soon as the player stands on the waypoint cell, any rest of its path is cut off.
        while (player.coord != point_place)
            yield return null;
        player.InterruptFollowPath();
        IgTutorialHacks.SetAll();
        yield return IgMissionScript.Wait(1f);

        //Deactivate point
        DeactivateWaypoint(point);

        TaskComplete();
        IgTutorialHacks.SetAll();
        // SetAll runs first and the action-point block is cleared afterward, so the mine costs
        // points as usual.
        IgTutorialHacks.blockSpendActionPoints = false;
        AllowCameraControl();
        yield return IgMissionScript.Wait(0.5f);

        ShowTask(IgLocTag.GUI_TUTORIAL_TASK_MINE);
        IgTutorialHacks.blockUnitSkillB = false;
        // Waits until the combat has at least one drop object and the player has finished its
        // action.
        while (IgSingletonMonoBehaviour<IgCombat>.i.GetDropObjects().Length == 0 || player.IsBusy())
            yield return null;

        //Completed
        TaskComplete();
        IgTutorialHacks.SetAll();

        //Mines activate
        IgTutorialHacks.blockSpendActionPoints = true; //fast move for not spend action points

        IgCombat.PathDetails path = new IgCombat.PathDetails();
        IgSingletonMonoBehaviour<IgCombat>.i.BuildPath(player, IgSingletonMonoBehaviour<BrideRia>.i.graph.FindNodeIndexAt(player_place), path);
        IgCombat.FollowPath(player, path, false);

        yield return IgMissionScript.WaitUnitBusy(player);

        // The player turns to face the waypoint cell, where the dummy will arrive.
        player.FaceTarget(IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenter(point_place));
        yield return IgMissionScript.WaitUnitBusy(player);
        IgTutorialHacks.blockSpendActionPoints = false;

        // The hidden dummy is put back at its start cell and shown again before it repeats its
        // walk onto the waypoint cell.
        enemy.SetupPositionCoord(enemy_place);
        IgUtils.SetRenderableRecursively(enemy.resources.bodyResources, true);
        IgMissionScript.Camera(new IgCameraFocusOnUnit(enemy, true));

        enemy.MoveToPoint(point_place);
        yield return IgMissionScript.WaitUnitBusy(enemy);

        // Drop-object contact is processed explicitly at the dummy's final cell, and activeCell is
        // then set to -1.
        IgSingletonMonoBehaviour<IgCombat>.i.ProcessDropObjectsContact(enemy, enemy.coord, false);
        IgSingletonMonoBehaviour<IgCombat>.i.activeCell = -1;
    }

    //-----------------------------------------------------------------------------
    // Bulletstorm
    //-----------------------------------------------------------------------------
    private IEnumerator Bulletstorm()
    {
        // The player is placed two cells from the spawn point, as in the grenade lesson.
        IgCoord place = IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord(playerPlace.position) + new IgCoord(2, 0);
        IgUnit player = CreateAlly(place, "CHA_Machinegun_1", 180f);
        if (player == null) yield break;

        // Nine dummies with 50 health and no armor are centered four cells from the player. The
        // middle one, index 4, is the camera and selection target.
        IgUnit[] enemies = CreateNineDummies(player.coord + new IgCoord(-4, 0), 50, 0);

        //Start game
        yield return StartGame(player);
        yield return IgMissionScript.Wait(1f);
        yield return IgMissionScript.Camera(new IgCameraLookAt(enemies[4]));
        yield return IgMissionScript.Wait(1f);
        // After a one-second pause, the camera frames the player and the middle dummy together.
        yield return IgMissionScript.Camera(new IgCameraFocusOnEnemy(player, enemies[4]));

        //Interface
        AllowInterface();
        IgTutorialHacks.hideButtonUnitSkillA = false;
        yield return ShowTextPanel(IgLocTag.GUI_TUTORIAL_TEXT_BULLETSTORM);
        IgSingletonMonoBehaviour<IgCombatUI>.i.SelectEnemy(enemies[4], false);
        yield return IgMissionScript.Wait(0.5f);
        ShowTask(IgLocTag.GUI_TUTORIAL_TASK_BULLET_STORM);
        IgTutorialHacks.blockUnitSkillA = false;
        // The task ends only when all nine dummies are visually dead.
        while (enemies.Where(u => u.visualAlive).Count() > 0)
            yield return null;

        //Completed
        TaskComplete();
        IgTutorialHacks.SetAll();
    }

    //-----------------------------------------------------------------------------
    // Concentration  
    //-----------------------------------------------------------------------------
    private IEnumerator Concentration()
    {
        IgUnit player = CreatePlayer("CHA_Machinegun_1", 180f);
        if (player == null) yield break;


        //Start game
        yield return StartGame(player);

        //Interface
        AllowInterface();
        // This lesson places no enemies before the first task; the dummies appear only after
        // concentration is done.
        IgTutorialHacks.hideButtonUnitSkillB = false;
        yield return ShowTextPanel(IgLocTag.GUI_TUTORIAL_TEXT_CONCENTRATION_1);
        yield return IgMissionScript.Wait(0.5f);

        ShowTask(IgLocTag.GUI_TUTORIAL_TASK_CONCENTRATE);
        IgTutorialHacks.blockUnitSkillB = false;
        // The first task ends only when the player's action points are exactly zero.
        while (player.ap != 0)
            yield return null;

        //Completed
        TaskComplete();
        IgTutorialHacks.SetAll();

        //Create Enemies
        IgUnit[] enemies = new IgUnit[5];
        enemies[0] = CreateDummy(player.coord + new IgCoord(-10, 0), 0f, 100, 0);
        enemies[1] = CreateDummy(player.coord + new IgCoord(-1, 10), 0f, 100, 0);
        enemies[2] = CreateDummy(player.coord + new IgCoord(1, 10), 0f, 100, 0);
        enemies[3] = CreateDummy(player.coord + new IgCoord(10, 0), 0f, 100, 0);
        enemies[4] = CreateDummy(player.coord + new IgCoord(0, -10), 0f, 100, 0);

        enemies[0].MoveToPoint(player.coord + new IgCoord(-4, 0));
        enemies[1].MoveToPoint(player.coord + new IgCoord(-1, 3));
        enemies[2].MoveToPoint(player.coord + new IgCoord(1, 3));
        enemies[3].MoveToPoint(player.coord + new IgCoord(4, 0));
        enemies[4].MoveToPoint(player.coord + new IgCoord(0, -4));

        IgMissionScript.Camera(new IgCameraZoom(0f, 1f));

        //Wait
        while (enemies.Where(u => u.IsBusy()).Count() > 0 || !IgSingletonMonoBehaviour<IgCamera>.i.IsIdle())
            yield return null;

        // The player gets 100 action points for the attack task, after the earlier step ended at
        // zero.
        player.SetupActionPoints(100);

        //Interface
        IgTutorialHacks.hideButtonUnitAttack = false;
        AllowCameraControl();
        yield return ShowTextPanel(IgLocTag.GUI_TUTORIAL_TEXT_CONCENTRATION_2);
        // Random.Range with integer bounds excludes the upper bound, so one of indices 0 to 4 is
        // picked.
        IgSingletonMonoBehaviour<IgCombatUI>.i.SelectUnit(enemies[UnityEngine.Random.Range(0, enemies.Length)]);
        yield return IgMissionScript.Wait(0.5f);
        ShowTask(IgLocTag.GUI_TUTORIAL_TASK_KILL_ALL);
        // Unit selection is opened along with attack so the player can switch targets among the
        // five dummies.
        IgTutorialHacks.blockUnitAttack = false;
        IgTutorialHacks.blockUnitSelect = false;
        // The task ends when all five dummies are visually dead.
        while (enemies.Where(u => u.visualAlive).Count() > 0)
            yield return null;

        //Completed
        TaskComplete();
        IgTutorialHacks.SetAll();
    }

    //-----------------------------------------------------------------------------
    // Smoke
    //-----------------------------------------------------------------------------
    private IEnumerator Smoke()
    {
        IgUnit player = CreatePlayer("CHA_Scout_1", 180f);
        if (player == null) yield break;
        IgUnit left = CreateAlly(player.coord.west, "CHA_Sniper_1", 180f);
        if (left == null) yield break;

        IgUnit right = CreateAlly(player.coord.east, "CHA_Machinegun_1", 180f);
        if (right == null) yield break;

        // The allies start with zero armor, as in the armor lesson.
        left.stateArmor = 0;
        right.stateArmor = 0;

        //Start game
        yield return StartGame(player);

        
        // Eight dummies spawn in pairs ten cells out on four sides and close in to three cells,
        // boxing in the three player units.
        IgUnit[] enemies = new IgUnit[8];
        enemies[0] = CreateDummy(player.coord + new IgCoord(-10, 1), 0f, 100, 0);
        enemies[1] = CreateDummy(player.coord + new IgCoord(-10, -1), 0f, 100, 0);
        enemies[2] = CreateDummy(player.coord + new IgCoord(10, 1), 0f, 100, 0);
        enemies[3] = CreateDummy(player.coord + new IgCoord(10, -1), 0f, 100, 0);
        enemies[4] = CreateDummy(player.coord + new IgCoord(1, -10), 0f, 100, 0);
        enemies[5] = CreateDummy(player.coord + new IgCoord(-1, -10), 0f, 100, 0);
        enemies[6] = CreateDummy(player.coord + new IgCoord(1, 10), 0f, 100, 0);
        enemies[7] = CreateDummy(player.coord + new IgCoord(-1, 10), 0f, 100, 0);

        enemies[0].MoveToPoint(player.coord + new IgCoord(-3, 1));
        enemies[1].MoveToPoint(player.coord + new IgCoord(-3, -1));
        enemies[2].MoveToPoint(player.coord + new IgCoord(3, 1));
        enemies[3].MoveToPoint(player.coord + new IgCoord(3, -1));
        enemies[4].MoveToPoint(player.coord + new IgCoord(1, -3));
        enemies[5].MoveToPoint(player.coord + new IgCoord(-1, -3));
        enemies[6].MoveToPoint(player.coord + new IgCoord(1, 3));
        enemies[7].MoveToPoint(player.coord + new IgCoord(-1, 3));

        IgMissionScript.Camera(new IgCameraZoom(0f, 1f));

        //Wait
        while (enemies.Where(u => u.IsBusy()).Count() > 0 || !IgSingletonMonoBehaviour<IgCamera>.i.IsIdle())
            yield return null;

        //Interface
        AllowInterface();
        IgTutorialHacks.hideButtonUnitSkillB = false;
        yield return ShowTextPanel(IgLocTag.GUI_TUTORIAL_TEXT_SMOKE_1);
        yield return IgMissionScript.Wait(0.5f);

        ShowTask(IgLocTag.GUI_TUTORIAL_TASK_SMOKE);
        IgTutorialHacks.blockUnitSkillB = false;
        // The node index is taken once from the player's cell at this moment, so the loop checks
        // that cell even if the player later moves.
        int nodeId = IgSingletonMonoBehaviour<BrideRia>.i.visibility.FindNodeIndexAt(player.coord);
        // Ends when the visibility node at that cell reports itself locked.
        while (!IgSingletonMonoBehaviour<BrideRia>.i.visibility.IsNodeLocked(nodeId))
            yield return null;

        //Completed
        TaskComplete();
        IgTutorialHacks.SetAll();

        // The closing text is awaited so the scenario ends only after it has been hidden.
        yield return ShowTextPanel(IgLocTag.GUI_TUTORIAL_TEXT_SMOKE_2);
    }

    //-----------------------------------------------------------------------------
    // Acid
    //-----------------------------------------------------------------------------
    private IEnumerator Acid()
    {
        // The player is placed one cell from the spawn point.
        IgCoord place = IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord(playerPlace.position) + new IgCoord(1, 0);
        IgUnit player = CreateAlly(place, "CHA_Scout_1", 180f);
        if (player == null) yield break;

        // Nine dummies with 20 health and 2 armor are centered two cells from the player, each
        // with armor for the lesson to strip.
        IgUnit[] enemies = CreateNineDummies(player.coord + new IgCoord(-2, 0), 20, 2);

        //Start game
        yield return StartGame(player);
        yield return IgMissionScript.Wait(1f);

        yield return IgMissionScript.Camera(
            new IgCameraLookAt(enemies[4]) & new IgCameraZoom(0.3f, 1f)
        );

        //Interface
        AllowInterface();
        IgTutorialHacks.hideButtonUnitSkillA = false;
        yield return ShowTextPanel(IgLocTag.GUI_TUTORIAL_TEXT_ACID);
        IgSingletonMonoBehaviour<IgCombatUI>.i.SelectEnemy(enemies[4], false);
        yield return IgMissionScript.Wait(0.5f);
        ShowTask(IgLocTag.GUI_TUTORIAL_TASK_ACID);
        IgTutorialHacks.blockUnitSkillA = false;
        // Ends when every dummy's actual armor is zero; health is not checked.
        while (enemies.Where(u => u.actualArmor != 0).Count() > 0)
            yield return null;

        //Completed
        TaskComplete();
        IgTutorialHacks.SetAll();
    }

    //-----------------------------------------------------------------------------
    // Neutralization
    //-----------------------------------------------------------------------------
    private IEnumerator Neutralization()
    {
        // The player is placed four cells from the spawn point, and the dummy stands eight cells
        // beyond the player.
        IgCoord place = IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord(playerPlace.position) + new IgCoord(4, 0);
        IgUnit player = CreateAlly(place, "CHA_Sniper_1", 180f);
        if (player == null) yield break;

        IgUnit enemy = CreateDummy(player.coord + new IgCoord(-8, 0), 0f, 100, 5);
        if (enemy == null) yield break;

        //Start game, camera zoom for animation mood
        yield return StartGame(player);
        yield return IgMissionScript.Wait(1f);
        // The camera move to the dummy takes three seconds.
        yield return IgMissionScript.Camera(new IgCameraLookAt(enemy.gameObject, 3f));

        //Interface
        AllowInterface();
        IgTutorialHacks.hideButtonUnitSkillA = false;
        yield return ShowTextPanel(IgLocTag.GUI_TUTORIAL_TEXT_NEUTRALIZATION_1);
        IgSingletonMonoBehaviour<IgCombatUI>.i.SelectEnemy(enemy, false);

        // The cell at offset (-4, 0) is halfway between the player and the dummy, so centering the
        // camera there frames both.
        IgCoord center_cell = player.coord + new IgCoord(-4, 0);
        yield return IgMissionScript.Camera(
            new IgCameraLookAt(IgSingletonMonoBehaviour<IgGrid>.i.RemapFromUnitGrid(center_cell), 1f) & new IgCameraZoom(0f, 1f)
        );

        AllowCameraControl();
        yield return IgMissionScript.Wait(0.5f);
        ShowTask(IgLocTag.GUI_TUTORIAL_TASK_BLIND);
        IgTutorialHacks.blockUnitSkillA = false;
        // Any change in the dummy's action points, up or down, completes the task.
        int lastAp = enemy.ap;
        while (enemy.ap == lastAp)
            yield return null;

        //Completed
        TaskComplete();
        IgTutorialHacks.SetAll();

        // The closing text is awaited before the scenario returns.
        yield return ShowTextPanel(IgLocTag.GUI_TUTORIAL_TEXT_NEUTRALIZATION_2);
    }

    //-----------------------------------------------------------------------------
    // Sprint
    //-----------------------------------------------------------------------------
    private IEnumerator Sprint()
    {
        IgUnit player = CreatePlayer("CHA_Sniper_1", 180f);
        if (player == null) yield break;

        //Start game
        yield return StartGame(player);

        //Interface
        AllowInterface();
        IgTutorialHacks.hideButtonUnitSkillB = false;
        yield return ShowTextPanel(IgLocTag.GUI_TUTORIAL_TEXT_SPRINT);
        yield return IgMissionScript.Wait(0.5f);
        ShowTask(IgLocTag.GUI_TUTORIAL_TASK_SPRINT);
        IgTutorialHacks.blockUnitSkillB = false;
        // The first task ends once the player's move cost differs from its value before the skill.
        int lastMoveCost = player.moveCost;
        while (player.moveCost == lastMoveCost)
            yield return null;

        //Completed
        TaskComplete();
        IgTutorialHacks.SetAll();
        yield return IgMissionScript.Wait(0.5f);


        //Create Enemies
        int[,] pos = {
                        {-2,  3}, {-2,  1}, {-2, -1}, {-2, -3},
                        {-3,  4}, {-3,  2}, {-3,  0}, {-3, -2}, {-3, -4},
                        {-4,  3}, {-4,  1}, {-4, -1}, {-4, -3}
                        };

        IgUnit[] enemies = new IgUnit[13];
        for (int i = 0; i < enemies.Length; i++)
        {
            // Each dummy spawns six cells further out than its target. For example, {-2, 3} spawns
            // at offset (-8, 3) and walks to (-2, 3).
            enemies[i] = CreateDummy(player.coord + new IgCoord(pos[i, 0] - 6, pos[i, 1]), 0f, 100, 2);
            enemies[i].MoveToPoint(player.coord + new IgCoord(pos[i, 0], pos[i, 1]));
        }

        IgMissionScript.Camera(new IgCameraZoom(0f, 1f));

        //Wait
        while (enemies.Where(u => u.IsBusy()).Count() > 0 || !IgSingletonMonoBehaviour<IgCamera>.i.IsIdle())
            yield return null;
        yield return IgMissionScript.Wait(1f);

        // Action points are restored to the maximum for the move that follows the sprint.
        player.SetupActionPoints(player.maxAp);

        //Activate point
        IgCoord point_place = player.coord + new IgCoord(5, 0);
        IgWaypoint point = ActivateWaypoint(point_place);
        IgTutorialHacks.selectableCell = point_place;
        
        yield return IgMissionScript.Camera(new IgCameraLookAt(point.transform.position, 1.5f));
        AllowCameraControl();

        ShowTask(IgLocTag.GUI_TUTORIAL_TASK_MOVE);
        // Unlike the mine lesson, action points are not blocked here, so this walk spends them
        // normally.
        IgTutorialHacks.AllowWalk();
        // As soon as the player reaches the waypoint cell, any rest of its path is cut off.
        while (player.coord != point_place)
            yield return null;
        player.InterruptFollowPath();
        IgTutorialHacks.SetAll();
        yield return IgMissionScript.Wait(1f);

        //Deactivate point
        DeactivateWaypoint(point);

        //Completed
        TaskComplete();
        IgTutorialHacks.SetAll();
    }

    //-----------------------------------------------------------------------------
    // Test
    //-----------------------------------------------------------------------------
    private IEnumerator Test()
    {
        // A free-play setup: the player has 120 action points and health and items in slots 0 to
        // 2, and faces a dummy with 220 health three cells away.
        IgUnit player = CreatePlayer("CHA_Scout_1", 180f);
        if (player == null) yield break;

        IgUnit enemy = CreateDummy(player.coord + new IgCoord(-3, 0), 0f, 100, 5);
        if (enemy == null) yield break;

        //Player params
        player.SetupActionPoints(120);
        // overrideHealth is set before SetupHealth on both units.
        player.overrideHealth = 120;
        player.SetupHealth(120);

        //Enemy params
        enemy.overrideHealth = 220;
        enemy.SetupHealth(220);

        //Player items
        player.SetItem("i_shootingbelt", 0);
        player.SetItem("i_armorshard", 1);
        player.SetItem("i_beacon", 2);

        //Start
        yield return StartGame(player);
        IgSingletonMonoBehaviour<IgCombatUI>.i.SelectUnit(enemy);

        AllowInterface();
        // ResetAll comes after AllowInterface, so every tutorial restriction is lifted.
        IgTutorialHacks.ResetAll();

        // The loop never ends, so this scenario never returns.
        while (true)
            yield return null;
    }

    //--------------------------------------------------------------------------

    private IgUnit CreatePlayer(string name, float angle)
    {
        // Returns null if no spawn point is assigned. A null from SpawnUnit is also passed back,
        // and the angle is set only on success.
        if (playerPlace == null)
            return null;

        // Writes the character stat into the shared spawn point, so each call replaces what the
        // last scenario put there.
        playerPlace.statId = name;
        IgUnit player = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(playerPlace);
        if (player == null)
            return player;

        player.angle = angle;
        return player;
    }

    //--------------------------------------------------------------------------

    private IgUnit CreateAlly(IgCoord place, string name, float angle)
    {
        // Builds a Team1 unit from the character template at the center of the given cell, height
        // included. Returns null only when the stat id is unknown.
        Vector3 position = IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenterWithHeight(place);

        IgDatabase.Stat stat = IgSingletonClassic<IgDatabase>.i.GetStatById(name);
        if (stat == null)
            return null;

        IgUnitDesc desc = new IgUnitDesc();
        desc.statId = stat.id;
        GameObject char_obj = IgUtils.InstantiatePrefab("Prefabs/CHA_Template", null);
        char_obj.name = "CHA_Ally";
        IgUnit unit = char_obj.GetComponent<IgUnit>();
        // Init and OnStart run before the unit joins the player team and before the Spawn event
        // fires.
        unit.Init(desc, IgUnit.Side.Team1, position, angle, null);
        unit.OnStart();

        IgSingletonMonoBehaviour<IgCombat>.i.AddToPlayerTeam(unit, true);
        BrideRiaEvent.Fire(new BrideRiaEvent.Spawn { unit = unit });

        return unit;
    }

    //--------------------------------------------------------------------------

    private IgUnit CreateDummy(IgCoord place, float angle, int health, int armor)
    {
        // Builds a Team2 dummy from the ENM_Dummy stat at the center of the given cell. It is not
        // added to any team list.
        Vector3 position = IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenterWithHeight(place);

        IgUnitDesc desc = new IgUnitDesc();
        desc.statId = IgSingletonClassic<IgDatabase>.i.GetStatById("ENM_Dummy").id;
        GameObject char_obj = IgUtils.InstantiatePrefab("Prefabs/CHA_Template", null);
        char_obj.name = "CHA_Enemy";
        IgUnit unit = char_obj.GetComponent<IgUnit>();
        unit.Init(desc, IgUnit.Side.Team2, position, angle, null);
        unit.OnStart();

        // Max health and max armor are replaced after OnStart, and current health and armor are
        // set to match. All of this happens before the Spawn event fires.
        unit.parms.maxHealth = health;
        unit.SetupHealth(health);

        unit.parms.maxArmor = armor;
        unit.stateArmor = armor;

        BrideRiaEvent.Fire(new BrideRiaEvent.Spawn { unit = unit });

        return unit;
    }

    //--------------------------------------------------------------------------

    private IgWaypoint ActivateWaypoint(IgCoord place)
    {
        // Clones the waypoint template under this object, moves it to the cell center and gives it
        // a zone holding only that cell before activating it.
        IgWaypoint point = Radical.AddChild(gameObject, waypoint.transform).GetComponent<IgWaypoint>();
        point.transform.position = IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenterWithHeight(place);

        point.zone = point.gameObject.AddComponent<IgZone>();
        point.zone.Add(place);
        point.Activate();

        return point;
    }

    //--------------------------------------------------------------------------

    private void DeactivateWaypoint(IgWaypoint point)
    {
        // Deactivates the waypoint, clears the selectable cell set by the scenarios and destroys
        // the clone.
        point.Deactivate();

        //Tutorial info
        IgTutorialHacks.selectableCell = null;

        Destroy(point.gameObject);
    }

    //--------------------------------------------------------------------------

    private IgUnit[] CreateNineDummies(IgCoord center, int health, int armor)
    {
        // Nine dummies in row-major order around center; the array is returned filled.
        IgUnit[] enemies = new IgUnit[9];

        for (int i = 0; i < 9; i++)
        {
            // i % 3 - 1 and i / 3 - 1 each run from -1 to 1. So i = 0 gives (-1, -1), i = 4 gives
            // (0, 0), the center, and i = 8 gives (1, 1).
            IgCoord point_place = new IgCoord(i % 3 - 1, i / 3 - 1);
            enemies[i] = CreateDummy(center + point_place, 0f, health, armor);
        }

        return enemies;
    }

    //--------------------------------------------------------------------------

    private IEnumerator ShowTextPanel([LocalizationTag("MiniTutorialText")] IgLocalizationTag strid)
    {
        // Only letters and digits count toward the display time; spaces and punctuation do not.
        string text = IgSingletonClassic<IgLocalization>.instance.GetString(strid);
        int number_letters = text.ToCharArray().Where(x => char.IsLetterOrDigit(x)).Count();
        float waitTime = textDurationBase + textDurationFactor * number_letters;
        IgSingletonMonoBehaviour<IgCombatUI>.i.ShowTutorialText(strid);
        // The caller waits for this whole delay, so the next lesson step begins only after the
        // text is hidden.
        yield return IgMissionScript.Wait(waitTime);
        IgSingletonMonoBehaviour<IgCombatUI>.i.HideTutorialText();
    }
}
