/*
 * Runs a prison-break mission. Hostage units are found and taken out of play at mission start.
 * When no living cop-squad unit remains, PrisonBreak opens the doors, walks the prisoners to the
 * runaway zone and switches the task to survival. Before the break, Team2 turns only record
 * enemyTurnToSpawn. After it, Team1 turns prepare psps relative to that turn, and Team2 turns open
 * blockerDoor, spawn, close it and update the wave counter. spawnBack's three wave sizes come from
 * the units lost in the soma1 results. Victory needs every spawner finished and the last enemy
 * dead; a prisoner dead after the escape walk means defeat.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

[SaveGameCoroutineSerialize]
public class SAM_Mission_2 : IgMissionScript
{
	/// <summary>
	/// Compared against each unit's squad in CheckCops.
	/// </summary>
	public string copSquad = "Whiskey";// Какой сквад является копами?
	/// <summary>
	/// Not saved; it is rebuilt in OnMissionInit and OnDeserialized and read by UpdateSpawnFinished
	/// and GetNextSpawnTurn.
	/// </summary>
	private IgAutoSpawn[] spawns;
	public IgAutoSpawn spawnBack;
	public IgAutoSpawn spawnLeft;
	public IgAutoSpawn spawnRight;

	[DoNotSerialize] public IgDoor blockerDoor; //дверь блокирующая спавнер
	[Serialize] private IgUnit[] prisoners;
	public IgDoor prison;
	public IgZone runawayZone; // зона побега
	public IgDoor runawayDoor;
	public IgZone runawayBlockZone;
	/// <summary>
	/// Last Team2 turn before the break; after the break, spawn timing is counted from it.
	/// </summary>
	[Serialize] private int enemyTurnToSpawn = -1;
	[Serialize] private int thisturn = -1;
	[Serialize] private bool wasBreak;
	/// <summary>
	/// Not saved; it blocks a second PrisonBreak while the cutscene runs, because wasBreak is set
	/// only at its end.
	/// </summary>
	private bool breakStarted;
	[Serialize] private bool needDeletePrisoners;
	[Serialize] private bool spawnFinished;
	[Serialize] private bool shownCounterPanel;
	[Serialize] private bool blockedRunawayZone;
	[Serialize] private IgAutoSpawn.PreparedSpawn[] psps;
	[DoNotSerialize] public GameObject spawnLeftAnimation;

	public override IEnumerator OnMissionInit()
	{
		spawns = new[] { spawnBack, spawnLeft, spawnRight };

		return base.OnMissionInit();
	}

	public override void OnGameEvent(BrideRiaEvent.Death e)
	{
		base.OnGameEvent(e);

		// Hostage deaths neither start the break nor count toward victory.
		if(e.victim.parms.clas == IgUnit.Class.Hostage)
			return;
		
		// The break starts once no living Team2 unit of the cop squad is left; breakStarted is set
		// when it starts, so further deaths do not start it again.
		if(!wasBreak && !breakStarted && !CheckCops()) // если нет ни одного бронетраспортёра копов
		{
			breakStarted = true;
			RadicalRoutine.Create(PrisonBreak()).Run(); // бежать-бежать!
		}

		UpdateSpawnFinished();

		if(!spawnFinished)
			return;

		if(IsLastEnemyDied(e.victim)) // если ни одного врага не осталось, побеждаем
		{
			Exec(SimpleVictoryFinal("soma2_dialog5"));
		}
	}

	public void OnGameEvent(BrideRiaEvent.Trigger t)
	{
		if(wasBreak && t.enter && t.unit.UnitInGame && t.unit.side == IgUnit.Side.Team2)
		{
		}
	}

	public void OnGameEvent(BrideRiaEvent.MissionStart e)
	{
		// The prisoners stay in the prisoners array after RemoveFromGame, so PrisonBreak can still
		// walk them.
		FindPrisoners(); // найти пленных

		foreach(var unit in prisoners)
		{
			unit.RemoveFromGame();
		}
	}

	#region OnEnable, OnDestroy
	private void OnEnable()
	{
		BrideRiaEvent.AddHandler(OnBlockSpawnCell);
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();

		BrideRiaEvent.RmHandler(OnBlockSpawnCell);
	}

	private void OnBlockSpawnCell(BrideRiaEvent evt) // блокируем клетку, это нужно, чтобы не появиться в блокированной зоне
	{
		if(psps == null || psps.Length == 0)
		{
			return;
		}


		if(IgSingletonMonoBehaviour<IgCombat>.instance.side != IgUnit.Side.Team1)
		{
			return;
		}

		BrideRiaEvent.UnitInCell e = evt as BrideRiaEvent.UnitInCell;

		if(e == null)
		{
			return;
		}

		if(IgAutoSpawn.UpdateSpawnParameters(ref psps, e.newCell))
		{
			IgAutoSpawn.UpdateSpawnIndications(psps);
		}
	}

	#endregion

	public override IEnumerator OnMissionStart()
	{
		IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);

		SetNumberSpawnUnits();
		// Runaway cells stay unwalkable until the break opens them.
		BlockRunawayZone(true);
		Vector3 point = IgSingletonMonoBehaviour<BrideRia>.instance.grid.CalcCellCenter(prison.zone.NearestToCenterCell());
		yield return CameraEx(new IgCameraLookAt(point, 1) & new IgCameraZoom(1, 1));
		yield return RandomSkipableDialog("soma2_dialog1");
		ShowTask(IgLocTag.TASK_SOMA2_KILL_GUARDS);


		IgMissionScript.StartCombat();
	}

	private void SetNumberSpawnUnits()
	{
		// The split applies only when spawnBack has exactly three spawns; otherwise the configured
		// counts stay as they are.
		if(spawnBack == null)
		{
			return;
		}
		if(spawnBack.spawns == null)
		{
			return;
		}
		if(spawnBack.spawns.Length != 3)
		{
			return;
		}

		int lostUnits = 0;
		var result = IgSingletonClassic<IgPlayerProfile>.i.GetMissionResults<IgPlayerProfile.MissionResultsSoma1>("soma1");
		if(result != null)
		{
			lostUnits = result.lostUnits;
		}

		// Cumulative shares keep integer rounding from dropping units. With 7 lost units the
		// running totals are 2, 4 and 7, so the waves get 2, 2 and 3. Without soma1 results, every
		// wave gets 0.
		int[] sharePercents = { 30, 30, 40 };
		int sharePercentTotal = 0;
		int spawned = 0;
		for(int i = 0; i < sharePercents.Length; ++i)
		{
			sharePercentTotal += sharePercents[i];
			int spawnNeed = sharePercentTotal * lostUnits / 100;
			spawnBack.spawns[i].spawnCount = spawnNeed - spawned;
			spawnBack.spawns[i].spawnParameters._ignoreSpawnLimit = true;
			spawned = spawnNeed;
		}
	}

	public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
	{
		thisturn = turn;

		// Prisoners are destroyed at the first turn start after the break finishes.
		if(needDeletePrisoners)
			DeletePrisoners();

		if(side == IgUnit.Side.Team2)
		{
			if(wasBreak)
			{
				// firstShowPanel is true only on the first post-break Team2 turn that has a
				// prepared spawn, so the dialog and the counter guide play once.
				bool firstShowPanel = false;
				if(psps != null && psps.Length > 0 && !shownCounterPanel)
				{
					shownCounterPanel = true;
					firstShowPanel = true;
				}

				// Spawning waits until the door is fully open; the door is closed and locked again
				// only after the spawned units are idle.
				blockerDoor.Unlock();
				blockerDoor.Open();
				while (!blockerDoor.isOpen) yield return null;

				yield return IgAutoSpawn.SpawnCoroutine(psps, SpawnAnimation);
				yield return IgSingletonMonoBehaviour<BrideRia>.i.WaitUnitsIdle();

				blockerDoor.Close();
				blockerDoor.Lock();

				if(shownCounterPanel)
				{
					ShowCounterPanel(thisturn);
				}
				if(firstShowPanel)
				{
					yield return RandomSkipableDialog("soma2_dialog4");
					yield return IgGuideDialog.ShowSpawnCounterPanel();
				}
			}
			else
			{
				enemyTurnToSpawn = turn;
			}
		}
		else
		{
			if(wasBreak)
			{
				// With enemyTurnToSpawn 5 and Team1 turn 6, the argument is 2.
				psps = IgAutoSpawn.PrepareSpawnParameters(turn - enemyTurnToSpawn + 1 /*это должно быть следующим ходом после спавна*/);
				IgAutoSpawn.UpdateSpawnIndications(psps);
			}
		}

		IgMissionScript.StartTurn();
	}

	private IEnumerator SpawnAnimation(IgAutoSpawn autospawn, IgUnit unit, IgCoord endPoind)
	{
		// spawnLeft uses its own animation object; the other spawners use the second default
		// animation.
		if(autospawn == spawnLeft)
		{
			yield return DefaultSpawnAnimation1(spawnLeftAnimation, unit, endPoind);
		}
		else
		{
			yield return DefaultSpawnAnimation2(unit, endPoind);
		}
	}

	private bool CheckCops()
	{
		// Checks originalSide rather than side, and only living units of copSquad count.
		foreach(var a in IgUnit.units)
		{
			if(a.originalSide == IgUnit.Side.Team2)
			{
				if(!a.dead)
				{
					if(a.squad == copSquad)
						return true;
				}
			}
		}
		return false;
	}

	private void FindPrisoners()
	{
		prisoners = IgUnit.FindAliveUnits(IgUnit.Side.Team2).Where(x => x.parms.clas == IgUnit.Class.Hostage).ToArray();

		foreach(var prisoner in prisoners)
		{
			prisoner.animator.Sit(true);
		}
	}

	private void DeletePrisoners()
	{
		needDeletePrisoners = false;

		// The array is replaced with an empty one rather than null, so later loops over prisoners
		// still work.
		for(int i = 0; i < prisoners.Length; i++)
		{
			Destroy(prisoners[i].gameObject);
		}
		prisoners = new IgUnit[0];
	}

	private IEnumerator PrisonBreak()
	{
		using(new Cutscene())
		{
			TaskComplete();

			yield return RandomSkipableDialog("soma2_dialog2");

			prison.Unlock();
			prison.Open();
			// The runaway door is unlocked here but opened only after the camera reaches the
			// prison.
			runawayDoor.Unlock();

			yield return CameraEx(new IgCameraLookAt(IgSingletonMonoBehaviour<BrideRia>.instance.grid.CalcCellCenter(prison.zone.NearestToCenterCell()), 1));

			runawayDoor.Open();
			while (!runawayDoor.isOpen) yield return null;
			// The zone becomes walkable only once the door is open.
			BlockRunawayZone(false);

			IgCameraThread tr = CameraEx(new IgCameraLookAt(prisoners[0], true));

			// сначала вставать
			float delay = 1;
			// Waits at least 1 second, or as long as the longest Stand animation if that is
			// longer.
			foreach(var i in prisoners)
			{
				IgMath.UpdateMax(ref delay, i.animator.Stand());
			}
			yield return new WaitForSeconds(delay);

			var runNodes = runawayZone.cells;
			var start = prison.zone.NearestToCenterCell();

			// Every prisoner walks to the same runaway cell, chosen by ArrayMinIndex with a
			// comparator that subtracts the distances from the prison center in reverse order.
			int f = runNodes.ArrayMinIndex((x, y) => IgCoord.ManhattanDistance(y, start) - IgCoord.ManhattanDistance(x, start));
			foreach(var it in prisoners)
				UnitWalk(it, runNodes[f]);

			while (true)
			{
				if(prisoners.All(u => u.isIdle)) break;
				yield return null;
			}

			tr.Finish();

			runawayDoor.Close();

			CameraEx(new IgCameraLookAt(IgSingletonMonoBehaviour<BrideRia>.instance.grid.CalcCellCenter(prison.zone.NearestToCenterCell()), 1));

			// The door is locked and the zone blocked again only after its closing animation
			// stops.
			while(runawayDoor.animation != null && runawayDoor.animation.isPlaying)
			{
				yield return null;
			}

			runawayDoor.Lock();
			BlockRunawayZone(true);

			yield return CameraEx(new IgCameraLookAt(IgSingletonMonoBehaviour<IgCombat>.i.activeAlly));

			// Setting wasBreak switches OnTurnStart to post-break spawning; deleting the prisoners
			// is deferred to the next turn start.
			wasBreak = true;
			needDeletePrisoners = true;

			// If any prisoner is dead, the mission ends in defeat and the survival task is never
			// set up.
			foreach(var i in prisoners)
			{
				if(i.dead)
				{
					DefaultMissionEnd(BrideRiaState.DEFEAT);
					yield break;
				}
			}

			yield return RandomSkipableDialog("soma2_dialog3");

			// Prepares the first post-break spawn right away, so indications show on the current
			// turn.
			psps = IgAutoSpawn.PrepareSpawnParameters(thisturn - enemyTurnToSpawn + 1 /*это должно быть следующим ходом после спавна*/);
			IgAutoSpawn.UpdateSpawnIndications(psps);

			ShowTask(IgLocTag.TASK_SOMA2_SURVIVE);
		}
	}

	private void UpdateSpawnFinished()
	{
		spawnFinished = spawns.All(x => x.isFinishedSpawn);
	}

	private int GetNextSpawnTurn()
	{
		// Returns the smallest non-negative nextSpawnTime among the spawners other than spawnBack,
		// or -1 when none has one.
		int result = -1;
		foreach(var i in spawns)
		{
			if(i == spawnBack)
				continue;

			int wave = i.nextSpawnTime;
			if(wave < 0)
				continue;

			if(result < 0 || wave < result)
				result = wave;
		}

		return result;
	}

	private void ShowCounterPanel(int turn)
	{
		// nextSpawnTime is relative, so enemyTurnToSpawn makes it absolute. With next 9 and turn 6
		// the counter shows 2; if next is not after the current turn, the panel is hidden.
		int next = GetNextSpawnTurn() + enemyTurnToSpawn;
		if(next > turn)
		{
			IgSingletonMonoBehaviour<IgCombatUI>.instance.ShowCounterPanel(this);
			IgSingletonMonoBehaviour<IgCombatUI>.instance.SetNewCounterText((next - turn - 1).ToString());
			IgSingletonMonoBehaviour<IgCombatUI>.instance.CounterPanel.icons.SetupIcon("COUNTER_WAVES");
		}
		else
		{
			IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);
		}
	}

	private void BlockRunawayZone(bool block)
	{
		// Returns early when the flag already matches, so the flag must always reflect the nodes
		// actually disabled; the movement graph is rebuilt after each change.
		if(blockedRunawayZone == block)
			return;

		blockedRunawayZone = block;
		if(block)
		{
			IgSingletonMonoBehaviour<IgCombat>.i.AddDisabledWalkableNodes(runawayBlockZone.cells);
		}
		else
		{
			IgSingletonMonoBehaviour<IgCombat>.i.RemoveDisabledWalkableNodes(runawayBlockZone.cells);
		}

		IgSingletonMonoBehaviour<BrideRia>.i.UpdateMovementGraph();
	}

	protected override void OnDeserialized()
	{
		base.OnDeserialized();

		spawns = new[] { spawnBack, spawnLeft, spawnRight };
		if(shownCounterPanel)
		{
			ShowCounterPanel(IgSingletonMonoBehaviour<IgCombat>.i.turn);
		}
		if(blockedRunawayZone)
		{
			// The flag is cleared first so BlockRunawayZone does not return early and re-adds the
			// disabled nodes after loading.
			blockedRunawayZone = false;
			BlockRunawayZone(true);
		}
	}
}
