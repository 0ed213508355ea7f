/*
 * Runs an escort-style mission in which Team2 units that enter the destination triggers count as
 * lost. Reaching maxLoseCount, which depends on difficulty, ends in defeat, while the last enemy
 * dying after every spawner has finished gives victory. Each turn start destroys units lost
 * earlier and pauses the game while Team2 spawns or Team1 prepares the next spawn. It then checks
 * for victory, unpauses and starts the turn. LoseUnit keeps the game paused through its camera
 * move, dialogs and counter update. psps is shared by OnTurnStart, which prepares and consumes it,
 * and OnBlockSpawnCell, which revises it as Team1 units occupy cells.
 */
using UnityEngine;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

[SaveGameCoroutineSerialize]
public class SAM_Mission_1 : IgMissionScript
{
	/// <summary>
	/// Difficulty below NORMAL uses the easy limit (15), above NORMAL uses the hard limit (10), and
	/// NORMAL itself uses 12.
	/// </summary>
	private int maxLoseCount { get { return IgSingletonMonoBehaviour<BrideRia>.i.missionParams.difficulty < IgMissionDifficulty.NORMAL ? maxLoseCountEasy : IgSingletonMonoBehaviour<BrideRia>.i.missionParams.difficulty > IgMissionDifficulty.NORMAL ? maxLoseCountHard : maxLoseCountNormal; } }
	[DoNotSerialize] public int maxLoseCountEasy = 15;
	[DoNotSerialize] public int maxLoseCountNormal = 12;
	[DoNotSerialize] public int maxLoseCountHard = 10;

	public override void OnGameEvent(BrideRiaEvent.Death e)
	{
		// spawnFinished is recomputed before the check, so a death on the turn the last spawner
		// finished can still win.
		base.OnGameEvent(e);

		UpdateSpawnFinished();

		if(spawnFinished && IsLastEnemyDied(e.victim))
		{
			Exec(MissionVictory());
		}
	}

	private IEnumerator MissionVictory()
	{
		yield return SimpleVictoryFinal("soma1_dialog6");
	}

	public IgAutoSpawn[] spawns;
	public IgDestinationPoints[] destinationPoints;
	public IgDestinationPoints removeUnitPoints;

	/// <summary>
	/// lostUnits counts units that reached a destination; it drives the counter, the dialogs,
	/// defeat and the mission results.
	/// </summary>
	[Serialize] private bool spawnFinished;
	[Serialize] private int lostUnits;

	/// <summary>
	/// Saved flags, so each loss dialog plays only once, even across a save and load.
	/// </summary>
	[Serialize] private bool dialog_lose_1_3;
	[Serialize] private bool dialog_lose_2_3;

	/// <summary>
	/// Spawn prepared on Team1's turn and consumed by SpawnCoroutine at the next Team2 turn start.
	/// </summary>
	[Serialize] private IgAutoSpawn.PreparedSpawn[] psps;
	[DoNotSerialize] public GameObject spawnAnimation;
	/// <summary>
	/// Units taken off the map by LoseUnit; their GameObjects are destroyed at the next turn start.
	/// </summary>
	[Serialize] private IgUnit[] unitsToDestroy;
	public void OnGameEvent(BrideRiaEvent.Trigger t)
	{
		if(t.trigger == destinationPoints.Contains(t.trigger as IgDestinationPoints) && t.enter && t.unit.side == IgUnit.Side.Team2)
		{
			// LoseUnit removes this pause only after its dialog finishes, so the game stays
			// stopped for the whole loss sequence.
			IgSingletonMonoBehaviour<BrideRia>.instance.pauseByMission += this;// останавливаем игру
			RadicalRoutine.Create(LoseUnit(t.unit)).Run();
		}
	}

	public override IEnumerator OnMissionStart()
	{
		IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);

		using(new Cutscene())
		{
			CameraEx(new IgCameraZoom(1, 1));
			
			yield return RandomSkipableDialog("soma1_dialog1");
			
			// The second dialog runs in parallel with the camera moves and is awaited after them.
			var dialog = Exec(RandomSkipableDialog("soma1_dialog2"));
			
			IgUnit[] enemies = IgUnit.FindAliveUnits(IgUnit.Side.Team2);
			IgCameraThread tr = null;
			// Picks the two enemies farthest apart by Manhattan distance, looks at one, then pans
			// toward the other while the dialog plays; the pan is stopped if it is still running
			// once the dialog ends.
			if(enemies != null && enemies.Length > 0)
			{
				var coords = enemies.ArraySlice(obj => true, u => u.coord);
				int first;
				int second;
				IgUtils.ArrayDiameterIndexes(coords, out first, out second, (x, y) => IgCoord.ManhattanDistance(x, y));

				yield return CameraEx(new IgCameraLookAt(enemies[first], 2) & new IgCameraZoom(0, 1));
				tr = CameraEx(new IgCameraLookAt(enemies[second], 5));
			}
			
			yield return dialog;
			
			if(tr != null && !tr.cancel)
				tr.Stop();
		}

		ShowCounterPanel();

		yield return IgGuideDialog.ShowCounterPanel();

		// Sets spawnFinished before combat, so the first Death event sees a valid value.
		UpdateSpawnFinished();
			
		ShowTask(IgLocTag.TASK_SOMA1_STOP_PIRATES);
		
		IgMissionScript.StartCombat();
	}

	public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
	{
		// Clears the units lost during the previous turn before anything else runs.
		CheckUnitsToDestroy();

		// The pause lasts through spawning and the victory check, and is released just before
		// StartTurn.
		IgSingletonMonoBehaviour<BrideRia>.instance.pauseByMission += this;// останавливаем игру

		if(side == IgUnit.Side.Team2)
		{
			yield return IgAutoSpawn.SpawnCoroutine(psps, SpawnAnimation);
		}
		else
		{
			psps = IgAutoSpawn.PrepareSpawnParameters(turn + 1 /*это должно быть следующим ходом после спавна*/);
			IgAutoSpawn.UpdateSpawnIndications(psps);
		}

		UpdateSpawnFinished();

		if(spawnFinished && AllEnemiesIsDead())
		{
			Exec(MissionVictory());
		}

		IgSingletonMonoBehaviour<BrideRia>.instance.pauseByMission -= this;
		
		IgMissionScript.StartTurn();
		
		// After the turn starts, it waits while a save is pending and while IsIdle(true, false) is
		// true, before showing spawn indications and the kamikaze guide.
		while(IgSingletonMonoBehaviour<BrideRia>.i.needSaveMission)
			yield return null;
		
		while(IgSingletonMonoBehaviour<BrideRia>.i.IsIdle(true, false))
			yield return null;
		
		if(IgAutoSpawn.EnableSpawnIndication)
		{
			IgGuideDialog.ShowSpawnIndications(psps);
		}
		
		IgUnit kam;
		if(IgGuideDialog.CheckKamikadze(out kam))
		{
			IgGuideDialog.ShowKamikadze(kam, RandomSkipableDialog("soma1_dialog3"));
		}
	}

	private IEnumerator SpawnAnimation(IgAutoSpawn autospawn, IgUnit unit, IgCoord endPoind)
	{
		yield return DefaultSpawnAnimation1(spawnAnimation, unit, endPoind);
	}

	private void UpdateSpawnFinished()
	{
		spawnFinished = spawns.All(x => x.isFinishedSpawn);
	}

	private void OnBlockSpawnCell(BrideRiaEvent evt) // блокируем клетку, это нужно, чтобы не появиться в блокированной зоне
	{
		// Acts only during Team1's turn, only with a prepared spawn and only for UnitInCell
		// events; indications are redrawn only when UpdateSpawnParameters reports a change.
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

	private IEnumerator LoseUnit(IgUnit unit)
	{
		unit.InterruptFollowPath();

		IgSingletonMonoBehaviour<IgCombatUI>.instance.CounterPanel.PullOut(false);
		IgSingletonMonoBehaviour<IgCombatUI>.instance.CounterPanel.autoPullInDisabled += this;
		
		yield return CameraEx(new IgCameraLookAt(unit, 1) & new IgCameraZoom(0.8f));
	
		unit.RemoveFromGame(); //сразу убираем его с карты
		
		//--- узел на котором был юнит
		int x;
		int y;
		IgSingletonMonoBehaviour<IgGrid>.instance.RemapToUnitGrid(unit.position, out x, out y);
		var coord = new IgCoord(x, y);

		IgMissionScript.UnitWalk(unit, removeUnitPoints.zone.NearestManhattan(coord));

		RadicalRoutine dia = null;
		// lostUnits is not yet incremented here, so +1 counts this unit. With a limit of 12, the
		// first dialog plays on the 4th loss (12 <= 4*3) and the second on the 8th (24 <= 8*3). If
		// both thresholds are crossed at once, dia keeps only the later dialog.
		if(!dialog_lose_1_3 && maxLoseCount <= (this.lostUnits + 1) * 3) // Вы потеряли треть транспорта
		{
			dialog_lose_1_3 = true;
			dia = Exec(RandomSkipableDialog("soma1_dialog4"));
		}

		if(!dialog_lose_2_3 && maxLoseCount * 2 <= (this.lostUnits + 1) * 3) // Вы потеряли две трети транспорта
		{
			dialog_lose_2_3 = true;
			dia = Exec(RandomSkipableDialog("soma1_dialog5"));
		}

		yield return Wait(0.5f);

		// The last argument is true while more than one further loss would still be allowed; with
		// a limit of 12 it is true through the 10th loss and false on the 11th.
		IgSingletonMonoBehaviour<IgCombatUI>.instance.CounterPanel.PulseText(1f, 1.5f, SetCounterText, maxLoseCount > (this.lostUnits + 1) + 1);
		
		yield return Wait(0.25f);

		// The increment comes after the pulse, so the counter text is computed before this loss is
		// recorded.
		++this.lostUnits; // визуализация уничтоженных БТР-ов

		yield return Wait(0.5f);

		IgSingletonMonoBehaviour<IgCombatUI>.instance.CounterPanel.autoPullInDisabled -= this;
		
		// Added without duplicates; CheckUnitsToDestroy destroys the unit at the next turn start.
		IgUtils.ArrayAppendUnique(ref unitsToDestroy, unit);

		if(dia != null)
		{
			yield return dia;
		}

		IgSingletonMonoBehaviour<BrideRia>.instance.pauseByMission -= this;

		// Defeat is checked only after the pause is released; on normal difficulty the 12th loss
		// triggers it.
		if(maxLoseCount <= lostUnits)
		{
			DefaultMissionEnd(BrideRiaState.DEFEAT);
		}
	}

	private void SetCounterText()
	{
		// Shows one less than the losses still allowed, clamped at zero; with a limit of 12 and no
		// losses it shows 11.
		int left = (maxLoseCount - lostUnits - 1);
		if(left < 0) left = 0;
		IgSingletonMonoBehaviour<IgCombatUI>.instance.SetNewCounterText(left.ToString());
	}

	private void CheckUnitsToDestroy()
	{
		if(unitsToDestroy == null || unitsToDestroy.Length == 0)
			return;

		for(int i = 0; i < unitsToDestroy.Length; i++)
		{
			Destroy(unitsToDestroy[i].gameObject);
		}
		unitsToDestroy = null;
	}

	private void ShowCounterPanel()
	{
		IgSingletonMonoBehaviour<IgCombatUI>.instance.ShowCounterPanel(this);
		SetCounterText();
		IgSingletonMonoBehaviour<IgCombatUI>.instance.CounterPanel.icons.SetupIcon("COUNTER_UNITS");
	}

	/// <summary>
	/// After a save is loaded, the counter panel is rebuilt from the current lostUnits.
	/// </summary>
	protected override void OnDeserialized()
	{
		base.OnDeserialized();

		ShowCounterPanel();
	}

	#region OnEnable, OnDestroy
	/// <summary>
	/// The cell-blocking handler is registered while enabled and removed when the object is
	/// destroyed.
	/// </summary>
	void OnEnable()
	{
		BrideRiaEvent.AddHandler(OnBlockSpawnCell);
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();

		BrideRiaEvent.RmHandler(OnBlockSpawnCell);
	}
	#endregion

	/// <summary>
	/// The stored lostUnits is read back under the "soma1" key by
	/// SAM_Mission_2.SetNumberSpawnUnits.
	/// </summary>
	public override object GetMissionResults()
	{
		return new IgPlayerProfile.MissionResultsSoma1
		{
			lostUnits = lostUnits,
		};
	}

	public override bool IsMissionPerfect()
	{
		// Perfect completion and the maximum reward both require that no unit was lost.
		return lostUnits == 0;
	}

	public override bool IsMaxReward()
	{
		return lostUnits == 0;
	}
}
