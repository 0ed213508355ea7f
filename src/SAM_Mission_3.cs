/*
 * Runs a turn-based mission in which the player must first wipe out one named enemy squad. That
 * squad's death reveals console units, opens their doors and starts enemy reinforcements, which
 * arrive each enemy turn from prepared auto-spawn parameters. Death events drive the flow: they
 * refresh whether spawning is finished, recount living consoles, start the first-squad cutscene
 * once and check for victory. Losing consoles below a difficulty limit ends in defeat. A spawning
 * unit may first fight a Team1 unit that stands next to its door, and if that fight leaves the
 * target alive the spawn is stashed in addSpawners and replayed on the next enemy turn.
 */
using System;
using System.Collections;
using System.Linq;
using IG;
using UnityEngine;

using Action = System.Action;


[SaveGameCoroutineSerialize]
public class SAM_Mission_3 : IgMissionScript
{

  /// <summary>
  /// Becomes true once inside OnFirstSquadDie; it gates reinforcements, spawn previews and console
  /// hiding after a load.
  /// </summary>
  [Serialize]
  private bool firstSquadDie;

  /// <summary>
  /// Once true, console losses animate the counter panel and a load shows the panel again.
  /// </summary>
  [Serialize]
  private bool shownCounterPanel;
  
  /// <summary>
  /// Pairs each auto-spawner with the door its units enter through; SpawnAnimation looks up the
  /// door here and UpdateSpawnFinished checks every entry.
  /// </summary>
  [DoNotSerialize]
  public SpawnElement[] autospawns;
  
  [DoNotSerialize]
  public Console[] consoles;

  /// <summary>
  /// A living-console count below the limit for the current difficulty means defeat; consolesLimit
  /// picks which of these three values applies.
  /// </summary>
  [DoNotSerialize]
  public int consolesLimitEasy = 3;

  [DoNotSerialize]
  public int consolesLimitNormal = 4;

  [DoNotSerialize]
  public int consolesLimitHard = 5;

  [DoNotSerialize]
  public float lookAtConsoleZoom = 0.8f;

  /// <summary>
  /// Matched in CheckFirstSquad against the squad of living units whose original side is Team2.
  /// </summary>
  public string firstSquad = "Zulu";

  /// <summary>
  /// Holds the last Team2 turn number seen before the first squad died. The spawn count passed to
  /// PrepareSpawnParameters is thisturn - enemyTurnToSpawn + 1; for example 6 - 4 + 1 = 3.
  /// </summary>
  [Serialize]
  private int enemyTurnToSpawn = -1;

  [Serialize]
  private int thisturn = -1;

  /// <summary>
  /// Holds the living-console count last shown on the counter. It starts at consoles.Length, and
  /// CheckWorkConsoles compares against it to detect a change.
  /// </summary>
  [Serialize]
  private int shownConsolesNumber = -1;

  /// <summary>
  /// Victory is checked only when this is true, that is when every autospawn reports
  /// isFinishedSpawn.
  /// </summary>
  [Serialize]
  private bool spawnFinished;

  /// <summary>
  /// Carries the outcome of the SpecialCombatAction coroutine back to SpawnAnimation, because a
  /// coroutine cannot return a value.
  /// </summary>
  [Serialize]
  private bool successSpawnParameter;

  /// <summary>
  /// Holds the spawns prepared for the next enemy turn; Team1 turns and blocked cells rebuild it,
  /// and Team2 turns consume it.
  /// </summary>
  [Serialize]
  private IgAutoSpawn.PreparedSpawn[] psps;

  /// <summary>
  /// Returns the end points of stashed spawners so that new spawns avoid those cells, or null when
  /// nothing is stashed.
  /// </summary>
  private IgCoord[] GetExcludeCoords()
  {
    if (addSpawners == null || addSpawners.Length == 0)
      return null;
    return IgUtils.ArraySlice<IgCoord, AdditionalSpawner>(addSpawners,
      (obj) => true,
      (obj2) => obj2.endPoint);
  }

  /// <summary>
  /// Returns the easy limit below NORMAL difficulty, the hard limit above it, and the normal limit
  /// otherwise.
  /// </summary>
  private int consolesLimit
  {
    get
    {
      if (IgSingletonMonoBehaviour<BrideRia>.i.missionParams.difficulty <
          IgMissionDifficulty.NORMAL)
        return this.consolesLimitEasy;
      if (IgSingletonMonoBehaviour<BrideRia>.i.missionParams.difficulty >
          IgMissionDifficulty.NORMAL)
        return this.consolesLimitHard;
      return this.consolesLimitNormal;
    }
  }

  /// <summary>
  /// UpdateSpawnFinished runs first so that the victory check below sees the current spawner state.
  /// </summary>
  public override void OnGameEvent(BrideRiaEvent.Death e)
  {
    base.OnGameEvent(e);

    UpdateSpawnFinished();
    
    CheckWorkConsoles(e.victim);

    // Runs once: the flag stops later deaths from starting the first-squad cutscene again.
    if (!this.firstSquadDie && !CheckFirstSquad())
    {
      Exec(this.OnFirstSquadDie());
    }

    // While reinforcements are still pending, killing every enemy on the field does not win.
    if (this.spawnFinished == false)
    {
      return;
    }

    if (IsLastEnemyDied(e.victim))
    {
      Exec(this.SimpleVictoryFinal("soma3_dialog5", null));
    }
  }

  /// <summary>
  /// Reveals the consoles, previews the first wave of reinforcements and switches the task to
  /// protecting the consoles.
  /// </summary>
  private IEnumerator OnFirstSquadDie()
  {
    using (Cutscene cs = new Cutscene(true))
    {
      this.firstSquadDie = true;

      TaskComplete();

      yield return RandomSkipableDialog("soma3_dialog2");

      // The spawns are prepared here, during the player's turn, so their indications are visible
      // before the enemy turn.
      this.psps = IgAutoSpawn.PrepareSpawnParameters(thisturn - enemyTurnToSpawn + 1, GetExcludeCoords());
      IgAutoSpawn.UpdateSpawnIndications(psps);
      OpenAllConsoles();
      HideConsoles(false);

      IgSingletonMonoBehaviour<IgCombatUI>.instance.ShowUnitStates(cs);


      yield return ShowAliveConsoles();

      // Shows the panel only once; OnTurnStart sets the same flag.
      if (this.shownCounterPanel == false)
      {
        this.shownCounterPanel = true;
        ShowCounterPanel();
      }
      IgSingletonMonoBehaviour<IgCombatUI>.instance.CounterPanel.PullOut(false);
      ShowTask(IgLocTag.TASK_SOMA3_SAVE_CONSOLES);
    }
  }

  /// <summary>
  /// Saves the camera state and, when a unit is given, zooms onto it. It then plays the dialog,
  /// shows the remaining consoles, pulses the counter and restores the camera.
  /// </summary>
  private IEnumerator OnConsolesDestroyed(string dialog, IgUnit console)
  {
    using (new Cutscene(true))
    {
      IgCamera.State oldState = IgSingletonMonoBehaviour<IgCamera>.i.state;
      if (console != null)
      {
        yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraZoom(this.lookAtConsoleZoom, 2f) &
                                                                    new IgCameraLookAt(console, 2f));
      }

      yield return RandomSkipableDialog(dialog);

      yield return ShowAliveConsoles();
      yield return ChangeShowCounterPanelImpl();

      if (console != null)
      {
        yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraChangeState(oldState));
      }
    }
  }

  /// <summary>
  /// Frames the positions of living consoles, or does nothing when none is alive.
  /// </summary>
  private IEnumerator ShowAliveConsoles()
  {
    var points = consoles.Where(x => x.unit.alive).Select(x => x.unit.position).ToArray();

    if (points.Length == 0)
    {
      yield break;
    }

    yield return IgCameraUtils.ShowGroupPoints(points, 3f, 1f, this.lookAtConsoleZoom);
  }

  public override IEnumerator OnMissionStart()
  {
    this.shownConsolesNumber = this.consoles.Length;

    // Each console unit takes its door's zone as its unit zone.
    for (int i = 0; i < this.consoles.Length; ++i)
      this.consoles[i].unit.unitZone = this.consoles[i].door.zone;

    // Consoles stay hidden until the first squad dies.
    this.HideConsoles(true);

    using (new Cutscene(false))
      yield return RandomSkipableDialog("soma3_dialog1");

    ShowTask(IgLocTag.TASK_SOMA3_KILL_ENEMIES);
    StartCombat();
  }

  /// <summary>
  /// Runs every turn start under a cutscene and calls StartTurn only once the cutscene is disposed.
  /// </summary>
  public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
  {
    using(new Cutscene(true))
    {
      this.thisturn = turn;

      if (side == IgUnit.Side.Team2)
      {
        if (firstSquadDie)
        {
          // Pauses the mission with this script as the key for the whole spawn sequence, and
          // releases the pause after SpawnCoroutine.
          IgSingletonMonoBehaviour<BrideRia>.instance.pauseByMission += (object) this;
          if (addSpawners != null && addSpawners.Length > 0)
          {
            // Clears the field before the replay, so that only spawners blocked again during this
            // turn stay stashed.
            AdditionalSpawner[] _asp = addSpawners;
            addSpawners = null;
            for (int i = 0; i < _asp.Length; ++i)
            {
              yield return SpawnAnimation(_asp[i].spawn, _asp[i].unit, _asp[i].endPoint);
            }
          }
          yield return IgAutoSpawn.SpawnCoroutine(psps, SpawnAnimation);
          IgSingletonMonoBehaviour<BrideRia>.instance.pauseByMission -= (object) this;
          if (shownCounterPanel == false)
          {
            shownCounterPanel = true;
            ShowCounterPanel();
          }
        }
        else
        {
          // Before the first squad dies, every Team2 turn updates this baseline.
          enemyTurnToSpawn = turn;
        }
      }
      else
      {
        if (firstSquadDie)
        {
          // Rebuilds the spawn preview at each Team1 turn start, and the count grows with
          // thisturn.
          this.psps = IgAutoSpawn.PrepareSpawnParameters(thisturn - enemyTurnToSpawn + 1, 
              GetExcludeCoords());
          IgAutoSpawn.UpdateSpawnIndications(this.psps);
        }
      }
    }
    
    StartTurn();
  }

  /// <summary>
  /// A spawn stopped because its door fight left the target alive; its unit and end point are kept
  /// for the next Team2 turn.
  /// </summary>
  [SaveGameSerialize]
  private class AdditionalSpawner
  {
    [Serialize]
    public IgUnit unit;
    [Serialize]
    public IgAutoSpawn spawn;
    [Serialize]
    public IgCoord endPoint;
  }

  [Serialize]
  private AdditionalSpawner[] addSpawners;

  /// <summary>
  /// Runs during Team1's turn when a unit enters a cell. It rebuilds the prepared spawns so that
  /// they avoid that cell. If the cell is a stashed spawner's end point, that end point moves to
  /// the nearest free cell.
  /// </summary>
  private void OnBlockSpawnCell(BrideRiaEvent evt)
  {
    if (psps == null || psps.Length == 0)
      return;
    if (IgSingletonMonoBehaviour<IgCombat>.instance.side != IgUnit.Side.Team1)
      return;
    BrideRiaEvent.UnitInCell uic = evt as BrideRiaEvent.UnitInCell;
    if (uic == null)
      return;
    IgCoord[] excl = GetExcludeCoords();
    // The clone receives the new cell, while excl stays unchanged for the index lookup below.
    IgCoord[] excl2 = IgUtils.ArrayClone(excl);
    IgUtils.ArrayAppend(ref excl2, uic.newCell);
    if (IgAutoSpawn.UpdateSpawnParameters(ref psps, excl2))
      IgAutoSpawn.UpdateSpawnIndications(psps);
    if (excl == null || excl.Length == 0)
      return;
    // pos indexes addSpawners, which relies on GetExcludeCoords listing end points in addSpawners
    // order.
    int pos = System.Array.FindIndex(excl, (obj) => (obj == uic.newCell));
    if (pos == -1)
      return;

    IgGraph grid = IgSingletonMonoBehaviour<BrideRia>.i.graph;
    // Drops the blocked point and adds the prepared spawn end points, so the replacement avoids
    // both the other stashed ends and the pending spawns.
    IgUtils.ArrayRemoveAt(ref excl, pos);
    IgCoord[] spawnPoints = IgUtils.ArraySlice(psps, obj => true, (arg) => arg.endPoint);
    IgUtils.ArrayAppend(ref excl, spawnPoints); 
    // Searches outward from the blocked cell for a node that is neither excluded nor occupied.
    int newPos = grid.FindNearestAcceptableNode(grid.FindNodeIndexAt(uic.newCell),
      (obj) =>
      {

        if (System.Array.FindIndex(excl, obj2 => obj2 == obj.coord) != -1)
          return false;
        if (IgSingletonMonoBehaviour<BrideRia>.i.FindUnitInCell(obj.coord) != null)
          return false;
        return true;
      },
      (o) => true,
      true);
    this.addSpawners[pos].endPoint = grid[newPos].coord;
  }

  /// <summary>
  /// Serves as the animation callback for SpawnCoroutine and is also called directly when replaying
  /// stashed spawners. A spawner with no matching entry or no door falls back to the default
  /// animation.
  /// </summary>
  private IEnumerator SpawnAnimation(IgAutoSpawn aspawn, IgUnit unit, IgCoord endPoind)
  {
    int sndx = System.Array.FindIndex(this.autospawns, (obj) => (obj.autospawn == aspawn)); 
    if (sndx == -1)
    {
      yield return IgMissionScript.DefaultSpawnAnimation(unit, endPoind);
      yield break;
    }
    
    var teamDoor = this.autospawns[sndx].door;
    if (teamDoor == null)
    {
      yield return IgMissionScript.DefaultSpawnAnimation(unit, endPoind);
      yield break;
    }

    // A Team1 unit next to the door zone turns the spawn into a scripted attack.
    var enemy = CheckSpecialCombat(teamDoor);
    if (enemy != null)
    {
      successSpawnParameter = false;
      yield return SpecialCombatAction(unit, enemy, teamDoor);
      // If the attack happened and killed the target, the door opens and the walk continues. If
      // the target survived, this spawner's coroutine is stopped and the spawn is stashed in
      // addSpawners.
      if (successSpawnParameter == true)
      {
        if (enemy == null || enemy.dead == true)
        {
          teamDoor.Unlock();
          teamDoor.SetFencesState(false);
          teamDoor.Open();
          while (teamDoor.animation.isPlaying)
            yield return null;
        }
        else
        {
          if (unit == null || unit.dead)
            yield break;
          IgAutoSpawn.StopSpawnCoroutine(psps, aspawn);
          var asp = new AdditionalSpawner();
          asp.unit = unit;
          asp.spawn = aspawn;
          asp.endPoint = endPoind;
          IgUtils.ArrayAppend(ref addSpawners, asp);
          yield break;
        }
      }
    }
    else
    {
      // Without a fight the door is only unlocked, and the walk below opens it.
      teamDoor.Unlock();
      teamDoor.SetFencesState(false);
    }

    IgCoord point;
    // The camera centres on the door zone, while the unit walks to endPoind.
    if (teamDoor == null)
      point = endPoind;
    else
      point = teamDoor.zone.NearestToCenterCell();
    IgMissionScript.UnitWalkSeriously(unit, endPoind, 7);
    yield return IgMissionScript.CameraEx(
      new IgCameraLookAt(IgSingletonMonoBehaviour<BrideRia>.instance.grid.CalcCellCenter(point), 1f) &
      new IgCameraZoom(.5f, 1f));

    yield return null;
    yield return IgMissionScript.WaitUnitIdle(unit);
    IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads();

    // Fences are restored and the door is locked only after its animation ends.
    while (teamDoor.animation.isPlaying)
      yield return null;
    teamDoor.SetFencesState(true);
    teamDoor.Lock();
  }

  /// <summary>
  /// Returns the first Team1 unit found on a cross neighbour of any cell in the door zone, or null
  /// when there is none or the zone is missing or empty.
  /// </summary>
  private IgUnit CheckSpecialCombat(IgDoor door)
  {
    if (door == null || door.zone == null)
      return null;
    var cells = door.zone.cells;
    if (cells == null || cells.Length == 0)
      return null;
    for (int i = 0; i < cells.Length; ++i)
    {
      var neighs = cells[i].GetNeigboursCross();
      for (int j = 0; j < neighs.Length; ++j)
      {
        if (!neighs[j].isValid)
          continue;
        var unit = IgSingletonMonoBehaviour<BrideRia>.instance.FindUnitInCell(neighs[j]);
        if (unit == null || unit.side != IgUnit.Side.Team1)
          continue;
        return unit;
      }
    }
    return null;
  }

  /// <summary>
  /// Sets successSpawnParameter only after the attack loop has run. A path that does not end on the
  /// target's cell relocks the door and leaves the flag false.
  /// </summary>
  private IEnumerator SpecialCombatAction(IgUnit unit, IgUnit target, IgDoor door)
  {
    this.successSpawnParameter = false;
    door.Unlock();
    door.SetFencesState(false);
    
    yield return null;


    IgCombat.PathDetails pd = new IgCombat.PathDetails();
    IgGraph.NodeLockDelegate oldLock = IgSingletonMonoBehaviour<BrideRia>.instance.graph.GetNodeLockDelegate();
    // Paths are built with a lock delegate that returns false for every node; the previous
    // delegate is restored in both branches.
    IgSingletonMonoBehaviour<BrideRia>.instance.graph.SetNodeLockDelegate((nodeIndex) => false);
    int ndx = IgSingletonMonoBehaviour<BrideRia>.instance.grid.FindCellIndexById(target.coord.id); 
    if (IgSingletonMonoBehaviour<IgCombat>.instance.BuildPath(unit, ndx, pd)
        && pd.path.Length > 0
        && IgSingletonMonoBehaviour<BrideRia>.instance.graph[pd.goalNode].coord == target.coord
       )
    {
      IgSingletonMonoBehaviour<BrideRia>.instance.graph.SetNodeLockDelegate(oldLock);
    }
    else
    {
      IgSingletonMonoBehaviour<BrideRia>.instance.graph.SetNodeLockDelegate(oldLock);
      door.SetFencesState(true);
      door.Lock();
      yield break;
    }

    IgCoord[] cells = door.zone.cells;
    
    int pathNdx = -1;
    // Finds the first path node inside the door zone from which the primary skill reaches the
    // target. Visibility is checked unless the skill ignores it.
    for (int i = 0; i < pd.path.Length; ++i)
    {
      var node = IgSingletonMonoBehaviour<BrideRia>.instance.graph[pd.path[i]];
      if (System.Array.FindIndex(cells, (obj) => (obj == node.coord)) == -1)
        continue;
      if (!IgSingletonMonoBehaviour<IgCombat>.instance.CheckSkillRange(
        unit.parms.primary, node.coord, target))
        continue;
      if (!unit.parms.primary.ignoreVisibility && !IgCombat.CheckVisibility(node.coord, target))
        continue;
      pathNdx = i;
      break;
    }
    if (pathNdx == -1)
      yield break;

    IgCoord firePos = IgSingletonMonoBehaviour<BrideRia>.instance.graph[pd.path[pathNdx]].coord;
    IgMissionScript.UnitWalk(unit, firePos);
    yield return IgMissionScript.CameraEx(
      new IgCameraLookAt(IgSingletonMonoBehaviour<BrideRia>.instance.grid.CalcCellCenter(firePos), 1f) &
      new IgCameraZoom(.5f, 1f));
    yield return null;
    yield return IgMissionScript.WaitUnitIdle(unit);


    door.Open();
    while (door.animation.isPlaying)
      yield return null;


    // Keeps using the primary skill until TryUseSkill returns false, waiting for both units to go
    // idle after each try.
    bool attacked = true;
    while (attacked)
    {
      attacked = IgSingletonMonoBehaviour<IgCombat>.instance.TryUseSkill(
        unit.parms.primary, target);
      yield return IgMissionScript.WaitUnitIdle(unit);
      yield return IgMissionScript.WaitUnitIdle(target);
    }

    this.successSpawnParameter = true;

    door.Close();
    while (door.animation.isPlaying)
      yield return null;

    door.SetFencesState(true);
    door.Lock();
    
    
    yield return null;
    
    IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads();
  }
  
  
  private void UpdateSpawnFinished()
  {
    // All over the autospawns array, so an empty array counts as finished.
    this.spawnFinished = this.autospawns.All((x) => x.autospawn.isFinishedSpawn);
  }
  
  private bool CheckFirstSquad()
  {
    for (int i = 0; i < IgUnit.units.Length; ++i)
    {
      if (IgUnit.units[i].alive == false ||
          IgUnit.units[i].originalSide != IgUnit.Side.Team2 ||
          IgUnit.units[i].squad != this.firstSquad)
        continue;
      return true;
    }
    return false;
  }
  
  
  /// <summary>
  /// Closes and locks the open doors of dead consoles and counts the living ones. On a change it
  /// pauses the mission under a string key and starts ChangeShowCounterPanel, which removes that
  /// pause. The console parameter is the death victim and is used only to aim the camera.
  /// </summary>
  private void CheckWorkConsoles(IgUnit console)
  {
    int aliveC = 0;
    for (int i = 0; i < this.consoles.Length; ++i)
    {
      if (this.consoles[i].unit.alive == false)
      {
        if (this.consoles[i].door.isOpen)
        {
          this.consoles[i].door.Close();
          this.consoles[i].door.Lock();
        }         
      }
      else
        ++aliveC;
    }     
    
    if (this.shownConsolesNumber != aliveC)
    {
      int prevCounter = this.shownConsolesNumber;
      
      this.shownConsolesNumber = aliveC;
      if (this.shownCounterPanel == false)
        return;
      
      var pauseCounter = "pauseCounter";
      IgSingletonMonoBehaviour<BrideRia>.instance.pauseByMission += pauseCounter;
      RadicalRoutine.Create(ChangeShowCounterPanel(prevCounter, pauseCounter, console)).Run();
    }
  }

  private bool ConsolesLimit1(int c)
  {
    // Uses integer division, so with 6 consoles the threshold is 6*2/3 = 4, and with 7 consoles it
    // is 14/3 = 4.
    return c <= this.consoles.Length * 2 / 3;
  }

  private bool ConsolesLimit2(int c)
  {
    // With 6 consoles the threshold is 2, and with 7 consoles it is 7/3 = 2.
    return c <= this.consoles.Length / 3;
  }
  
  /// <summary>
  /// Goes to defeat first when the count is below the limit. Otherwise a dialog plays only when
  /// this change crosses a threshold, with the one-third check first. With 6 consoles, going from 5
  /// to 4 plays dialog3, 3 to 2 plays dialog4, and 5 to 2 plays only dialog4.
  /// </summary>
  private IEnumerator ChangeShowCounterPanel(int prevCounter, object pauseObject, IgUnit console)
  {
    if (this.shownConsolesNumber < consolesLimit)
    {
      yield return ChangeShowCounterPanelImpl();

      IgSingletonMonoBehaviour<BrideRia>.instance.pauseByMission -= pauseObject;
      DefaultMissionEnd(BrideRiaState.DEFEAT);
      yield break;
    }

    if (ConsolesLimit2(this.shownConsolesNumber) && ConsolesLimit2(prevCounter) == false)
    {
      yield return Exec(OnConsolesDestroyed("soma3_dialog4", console));
    }
    else if (ConsolesLimit1(this.shownConsolesNumber) && ConsolesLimit1(prevCounter) == false)
    {
      yield return Exec(OnConsolesDestroyed("soma3_dialog3", console));
    }
    else
    {
      yield return ChangeShowCounterPanelImpl();
    }

    IgSingletonMonoBehaviour<BrideRia>.instance.pauseByMission -= pauseObject;
  }

  /// <summary>
  /// Waits up to 2 seconds for the panel to pull out. Auto pull-in is blocked across the two
  /// half-second waits around the pulse, which passes whether the count is still above the limit.
  /// </summary>
  private IEnumerator ChangeShowCounterPanelImpl()
  {
    IgSingletonMonoBehaviour<IgCombatUI>.instance.CounterPanel.PullOut(false);
    var endTime = Time.time + 2f;
    while (IgSingletonMonoBehaviour<IgCombatUI>.instance.CounterPanel.isPulledOut == false && Time.time < endTime)
    {
      yield return null;
    }

    IgSingletonMonoBehaviour<IgCombatUI>.instance.CounterPanel.autoPullInDisabled += this;
    yield return IgMissionScript.Wait(0.5f);
    IgSingletonMonoBehaviour<IgCombatUI>.instance.CounterPanel.PulseText(1f, 1.5f, SetCounterText, this.shownConsolesNumber > consolesLimit);
    yield return IgMissionScript.Wait(0.5f);
    IgSingletonMonoBehaviour<IgCombatUI>.instance.CounterPanel.autoPullInDisabled -= this;
  }

  private void OpenAllConsoles()
  {
    for (int i = 0; i < this.consoles.Length; ++i)
    {
      this.consoles[i].door.Unlock();
      this.consoles[i].door.Open();
    }       
  }
  
  private void CloseConsole(Console con)
  {
    con.door.Lock();
    con.door.Close();
  }

  private void SetCounterText()
  {
    IgSingletonMonoBehaviour<IgCombatUI>.instance.SetNewCounterText(this.shownConsolesNumber.ToString(), null);
  }

  private void ShowCounterPanel()
  {
    IgSingletonMonoBehaviour<IgCombatUI>.instance.ShowCounterPanel(this);
    SetCounterText(); 
    IgSingletonMonoBehaviour<IgCombatUI>.instance.CounterPanel.icons.SetupIcon("COUNTER_CONSOLES");
  }

  
  private bool IsAllConsolesAlive()
  {
    for (int i = 0; i < this.consoles.Length; ++i)
      if (this.consoles[i].unit.alive == false)
        return false;
    return true;
  }
  
  /// <summary>
  /// Both the perfect rating and the maximum reward require every console to be alive.
  /// </summary>
  public override bool IsMissionPerfect()
  {
    return IsAllConsolesAlive();
  }
  
  public override bool IsMaxReward()
  {
    return IsAllConsolesAlive();
  }

  private void OnEnable()
  {
    // Registers the blocked-cell handler; OnDestroy removes it.
    BrideRiaEvent.AddHandler(this.OnBlockSpawnCell);
  }
  
  protected override void OnDestroy()
  {
    base.OnDestroy();
    BrideRiaEvent.RmHandler(this.OnBlockSpawnCell);
  }
  
  /// <summary>
  /// Restores the UI state that the saved flags imply: the task panel is hidden, the counter panel
  /// is shown if it was shown, and consoles are hidden while the first squad lives.
  /// </summary>
  protected override void OnDeserialized()
  {
    base.OnDeserialized();
    
    IgSingletonMonoBehaviour<IgCombatUI>.instance.HideTaskPanel(this);
    
    if (this.shownCounterPanel)
      ShowCounterPanel();
    
    if (!this.firstSquadDie)
    {
      HideConsoles(true);
    }
  }

  /// <summary>
  /// Adds consoles to the shared IgUnit.hidedUnits array without duplicates, or removes them from
  /// it.
  /// </summary>
  private void HideConsoles(bool _hide)
  {
    foreach (var con in this.consoles)
    {
      if(_hide)
        IgUtils.ArrayAppendUnique(ref IgUnit.hidedUnits, con.unit);
      else
        IgUtils.ArrayRemove(ref IgUnit.hidedUnits, con.unit);
    }
  }
  
  [Serializable]
  public class Console
  {
    public IgUnit unit;
    public IgDoor door;
  }

  [Serializable]
  public class SpawnElement
  {
    public IgAutoSpawn autospawn;
    public IgDoor door;
  }
}
