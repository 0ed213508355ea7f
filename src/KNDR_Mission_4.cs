/*
 * Runs a mission in which the squad must reach every waypoint in the waypoints array and kill all
 * enemies, in either order. Each waypoint fires once: entering it runs OnPointReach, which plays a
 * use animation. Once every waypoint's counter is above zero, that method completes the waypoint
 * task and then either ends the mission or issues the enemy task. The death handler covers the
 * other order, ending the mission when the last enemy dies after all waypoints are counted. A
 * separate switch unlocks and opens door2.
 */
using System.Linq;
using System.Collections;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class KNDR_Mission_4 : IgMissionScript
{
	[DoNotSerialize] public IgWaypoint[] waypoints;
	[DoNotSerialize] public IgDoor door1;
	[DoNotSerialize] public IgSwitch switchDoor2;
	[DoNotSerialize] public IgDoor door2;

	// Старт миссии, запуск катсцены для начала
	public override IEnumerator OnMissionStart()
	{
		IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);

		using (new Cutscene(false))
		{
			yield return Wait(1f);

			if (CheckRandomDialogRegim()) 
				yield return RandomSkipableDialog("kndr4_dialog1");
			else
			yield return SkipableDialog
			(
				new Phrase(sunnyDlg, IgLocTag.DLG_KNDR_MISSION_4_A_SUNNY),
				new Phrase(bucketDlg, IgLocTag.DLG_KNDR_MISSION_4_A_BUCKET),
				new Phrase(teddyDlg, IgLocTag.DLG_KNDR_MISSION_4_A_TEDDY)
			);

			ShowTask(IgLocTag.TASK_KNDR_MISSION_4_02, "ShowWaypoints");
			foreach (var wp in waypoints) wp.Activate();
			yield return ShowWaypoints();
			door1.Open();
			yield return WaitDoorIsOpen(door1);
		}

		StartCombat();
	}

	IEnumerator ShowWaypoints()
	{
		// Only waypoints still active are framed; with none left the camera is not moved.
		var activeWaypoints = waypoints.Where(x => x.isActive).ToArray();

		if (activeWaypoints.Length > 0)
		{
			yield return LookAtTarget(IgUtils.Middle(activeWaypoints));
		}
	}
	// Игровое событие смерти полезно при проверке смертей врагов (последний враг)
	public override void OnGameEvent(BrideRiaEvent.Death e)
	{
		base.OnGameEvent(e);
		// The mission ends here only if the waypoints are already all counted; otherwise
		// OnPointReach finishes it later.
		if (IsLastEnemyDied(e.victim))
		{
			if (waypoints.All(x => x.counter > 0))
			{
				TaskComplete();
				Exec(Final());
			}
		}
	}

	// Игровое событие срабатывания триггера
	public void OnGameEvent(BrideRiaEvent.Trigger e)
	{
		if (!e.enter) return;

		// Finds which waypoint, if any, was entered; other triggers are ignored.
		IgWaypoint trg = System.Array.Find(waypoints, x => x == e.trigger);
		if (trg != null)
		{
			// Deactivated first so another unit entering cannot start a second OnPointReach for
			// the same point.
			trg.Deactivate();
			Exec(OnPointReach(trg, e.unit));
		}
	}

	// Игровое событие переключения переключателя
	public void OnGameEvent(BrideRiaEvent.Switch e)
	{
		if (e.swtch == switchDoor2)
		{
			// Hidden and its trigger deactivated so door2 is opened only once.
			switchDoor2.Hide(false);
			switchDoor2.trigger.Deactivate();
			Exec(OpenDoor2());
		}
	}

	// Открытие 2-й двери
	IEnumerator OpenDoor2()
	{
		using (new Cutscene())
		{	
			door2.Unlock();
			door2.Open();
			yield return WaitDoorIsOpen(door2);
		}
	}

	// Событие срабатывания вэйпойнтов
	IEnumerator OnPointReach(IgWaypoint trg, IgUnit unit)
	{
		using (new Cutscene())
		{
			unit.InterruptFollowPath();
			yield return WaitUnitIdle(unit);
			IgSingletonMonoBehaviour<IgCamera>.i.AddThread
			(
				new IgCameraLookAt(unit) & new IgCameraZoom(0.8f)
			);
			unit.FaceTarget(trg.transform.position);
			yield return Wait(1f);
			yield return Wait(unit.animator.PlayUse());

			// The counters are checked only after the use animation has played.
			if (waypoints.All(x => x.counter > 0))
			{
				TaskComplete();
				yield return Wait(0.5f);
				if (CheckRandomDialogRegim())
					yield return RandomSkipableDialog("kndr4_dialog2");
				else
					yield return SkipableDialog
					(
						new Phrase(bucketDlg, IgLocTag.DLG_KNDR_MISSION_4_B_BUCKET),
						new Phrase(roseDlg, IgLocTag.DLG_KNDR_MISSION_4_B_ROSE),
						new Phrase(cactusDlg, IgLocTag.DLG_KNDR_MISSION_4_B_CACTUS),
						new Phrase(sunnyDlg, IgLocTag.DLG_KNDR_MISSION_4_B_SUNNY),
						new Phrase(teddyDlg, IgLocTag.DLG_KNDR_MISSION_4_B_TEDDY)
					);
				yield return Wait(0.5f);
				// If the enemies are already dead, Final takes over and the zoom restore below is
				// skipped, since Final sets its own zoom.
				if (AllEnemiesIsDead())
				{
					Exec(Final());
					yield break;
				}

				ShowTask(IgLocTag.TASK_KNDR_MISSION_4_01, "ShowEnemies");
			}

			yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread
			(
				new IgCameraRestoreZoom()
			);
		}
	}

	IEnumerator Final()
	{
		using (new Cutscene())
		{
			yield return StopCombat(BrideRiaState.VICTORY);

			// Without a successful stop the tasks stay open and StopMission is never reached.
			if (!successStopCombat) yield break;

			// Задание выполнено
			TaskComplete();
			// Closes the enemy task; only living player units are told to stop aiming.
			foreach (var u in IgSingletonMonoBehaviour<IgCombat>.i.playerTeam.Where(x => x.alive))
				u.StopAiming();

			yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread
			(
				new IgCameraZoom(0, 2f)
			);

		}
		StopMission();
	}
}
