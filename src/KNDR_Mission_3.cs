/*
 * Runs a mission as a chain of coroutines driven by trigger, switch and death events. The opening
 * cutscene sends the squad to the boss waypoint. Reaching that waypoint either reveals a terminal
 * or, once the terminal is hacked, opens the boss door, so arriving and hacking can happen in
 * either order and both paths end in OpenBossDoor. When every unit named Boss1 or Boss2 is dead,
 * the elevator waypoint and door open. When all living player units stand on that waypoint, Final
 * ends combat in victory and stops the mission.
 */
using System.Linq;
using System.Collections;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class KNDR_Mission_3 : IgMissionScript
{
	/// <summary>
	/// Scene references are marked DoNotSerialize; only the two progress flags below carry the
	/// Serialize attribute.
	/// </summary>
	[DoNotSerialize, SerializeField] IgWaypoint waypointBoss;
	[DoNotSerialize, SerializeField] IgWaypoint waypointElevator;
	[DoNotSerialize, SerializeField] IgDoor doorAtStart;
	[DoNotSerialize, SerializeField] IgDoor doorBoss;
	[DoNotSerialize, SerializeField] IgDoor doorBeforeElevator;
	[DoNotSerialize, SerializeField] IgDoor doorElevator;
	[DoNotSerialize, SerializeField] IgSwitch switchTerminal;
	[DoNotSerialize, SerializeField] IgWaypoint waypointTerminal;

	/// <summary>
	/// Set once the terminal switch is used; decides whether reaching the boss waypoint reveals the
	/// terminal or opens the boss door.
	/// </summary>
	[Serialize] bool terminalHacked = false;
	/// <summary>
	/// Set when ShowTerminal has issued task 04, so HackTerminal completes that task and reissues
	/// task 01 only if it was actually shown.
	/// </summary>
	[Serialize] bool terminalShown = false;

	/// <summary>
	/// Rebuilt with a LINQ query over all units on every read, matching by name; All over an empty
	/// result is true.
	/// </summary>
	[DoNotSerialize]
	IgUnit[] bosses { get { return IgUnit.units.Where(x => x.name == "Boss1" || x.name == "Boss2").ToArray(); } }

	// Запуск стартовой катсцены
	public override IEnumerator OnMissionStart()
	{
		IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);

		using (new Cutscene(false))
		{
			yield return Wait(1f);

			if (CheckRandomDialogRegim())
				yield return RandomSkipableDialog("kndr3_dialog1");
			else
			yield return SkipableDialog
			(
				new Phrase(cactusDlg, IgLocTag.DLG_KNDR_MISSION_3_A_CACTUS),
				new Phrase(teddyDlg, IgLocTag.DLG_KNDR_MISSION_3_A_TEDDY),
				new Phrase(roseDlg, IgLocTag.DLG_KNDR_MISSION_3_A_ROSE),
				new Phrase(sunnyDlg, IgLocTag.DLG_KNDR_MISSION_3_A_SUNNY),
				new Phrase(bucketDlg, IgLocTag.DLG_KNDR_MISSION_3_A_BUCKET)
			);

			yield return Wait(1f);

			// The second argument matches the name of a coroutine in this class that points the
			// camera at the task goal.
			ShowTask(IgLocTag.TASK_KNDR_MISSION_3_01, "ShowWaypointBoss");
			waypointBoss.Activate();
			yield return ShowWaypointBoss();
			doorAtStart.Open();
			yield return WaitDoorIsOpen(doorAtStart);
		}

		// Combat starts only after the cutscene's using block has been left.
		StartCombat();
	}

	IEnumerator ShowWaypointBoss()
	{
		yield return LookAtTarget(waypointBoss);
	}

	// Обработка срабатывания триггеров
	public void OnGameEvent(BrideRiaEvent.Trigger ev)
	{
		// Exit events are ignored; only entering a trigger matters.
		if (!ev.enter) return;

		// Проверка является ли сработавший триггер waypointBoss
		if (ev.trigger == waypointBoss)
		{
			// The unit is always stopped on the boss waypoint, even when nothing else happens.
			ev.unit.InterruptFollowPath();
			// If the terminal is unhacked but its waypoint is already active, the unit is only
			// stopped, so the terminal is not revealed twice.
			if (!terminalHacked && !waypointTerminal.isActive)
				Exec(ShowTerminal());
			else if (terminalHacked)
				Exec(OpenBossDoor());
		}
		// Проверка является ли сработавший триггер waypointElevator
		else if (ev.trigger == waypointElevator && waypointElevator.CheckAllUnits(alivePlayerUnits))
		{
			// Reached only when every living player unit is inside the elevator waypoint;
			// deactivating it keeps later entries from starting Final again.
			waypointElevator.Deactivate();
			TaskComplete();
			Exec(Final());
		}
	}

	public override void OnGameEvent(BrideRiaEvent.Death e)
	{
		base.OnGameEvent(e);

		// Если все боссы дохнут, то запускаем вэйпойнт к элеватору
		if (bosses.All(x => x.dead) && !waypointElevator.isActive)
		{
			// The isActive check above keeps further deaths from restarting this once the elevator
			// waypoint is on.
			Exec(ActivateWaypointElevator());
		}
	}

	// Хак терминала
	public void OnGameEvent(BrideRiaEvent.Switch ev)
	{
		if (ev.swtch == switchTerminal)
		{
			// The unit that operated the switch is passed on so it can turn toward the terminal;
			// HackTerminal checks it before use.
			Exec(HackTerminal(ev.swtch.GetOperator()));
		}
	}

	IEnumerator ShowTerminal()
	{
		using (new Cutscene())
		{
			// Captured before the close-up so the camera can return to it at the end.
			var cameraState = IgSingletonMonoBehaviour<IgCamera>.i.state;

			// Ждём пока персонажи перестанут что-то делать
			yield return WaitForIdle();
			yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread
			(
				new IgCameraLookAt(waypointBoss) & new IgCameraZoom(0.5f)
			);

			if (CheckRandomDialogRegim())
				yield return RandomSkipableDialog("kndr3_dialog3");
			else
			yield return SkipableDialog
			(
				new Phrase(bucketDlg, IgLocTag.DLG_KNDR_MISSION_3_C_BUCKET),
				new Phrase(sunnyDlg, IgLocTag.DLG_KNDR_MISSION_3_C_SUNNY),
				new Phrase(roseDlg, IgLocTag.DLG_KNDR_MISSION_3_C_ROSE),
				new Phrase(teddyDlg, IgLocTag.DLG_KNDR_MISSION_3_C_TEDDY),
				new Phrase(cactusDlg, IgLocTag.DLG_KNDR_MISSION_3_C_CACTUS)
			);

			waypointTerminal.Activate();
			yield return Wait(0.5f);

			ShowTask(IgLocTag.TASK_KNDR_MISSION_3_04, "ShowWaypointTerminal");
			terminalShown = true;

			yield return LookAtTarget(waypointTerminal, false);
			yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread
			(
				new IgCameraChangeState(cameraState)
			);
		}
	}

	IEnumerator ShowWaypointTerminal()
	{
		yield return LookAtTarget(waypointTerminal);
	}

	IEnumerator HackTerminal(IgUnit unit)
	{
		using (new Cutscene())
		{
			var cameraState = IgSingletonMonoBehaviour<IgCamera>.i.state;

			yield return Wait(0.5f);
			switchTerminal.Hide(false);
			IgSingletonMonoBehaviour<IgCamera>.i.AddThread
			(
				new IgCameraLookAt(waypointTerminal) & new IgCameraZoom(0.8f)
			);
			yield return Wait(0.5f);

			// Unity's implicit bool check skips the facing and animation when there is no operator
			// or it was destroyed.
			if (unit)
			{
				// Персонаж поворачивается к терминалу
				unit.FaceTarget(waypointTerminal.transform.position);
				yield return WaitUnitIdle(unit);
				// Воспроизводим анимацию использования предмета
				yield return Wait(unit.animator.PlayUse());
			}

			if (terminalShown)
				TaskComplete();

			// Deactivating the switch trigger keeps the terminal from being hacked twice.
			switchTerminal.trigger.Deactivate();
			terminalHacked = true;

			// When waypointBoss.state is set, the door opens at once inside this cutscene;
			// otherwise the camera shows the boss waypoint and returns to its saved state.
			if (waypointBoss.state)
				yield return Exec(OpenBossDoor());
			else
			{
				yield return LookAtTarget(waypointBoss, false);
				// Task 01 needs reissuing only when task 04 replaced it and was just completed.
				if (terminalShown) ShowTask(IgLocTag.TASK_KNDR_MISSION_3_01, "ShowWaypointBoss");
				yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread
				(
					new IgCameraChangeState(cameraState)
				);
			}
		}
	}

	IEnumerator OpenBossDoor()
	{
		using (new Cutscene())
		{
			// Deactivating the boss waypoint ends its trigger role; completing the task here
			// covers both the arrival and the hack path.
			waypointBoss.Deactivate();

			// Задание выполнено
			TaskComplete();

			yield return WaitForIdle();
			yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread
			(
				new IgCameraLookAt(waypointBoss) & new IgCameraZoom(0.5f)
			);
			doorBoss.Unlock();
			doorBoss.Open();

			yield return WaitDoorIsOpen(doorBoss);

			ShowTask(IgLocTag.TASK_KNDR_MISSION_3_02, "ShowBosses");

			// The camera aims at the midpoint of all boss units.
			yield return LookAtTarget(IgUtils.Middle(bosses.ToArray()), false);

			if (CheckRandomDialogRegim())
				yield return RandomSkipableDialog("kndr3_dialog4");
			else
			yield return SkipableDialog
			(
				new Phrase(sunnyDlg, IgLocTag.DLG_KNDR_MISSION_3_D_SUNNY),
				new Phrase(cactusDlg, IgLocTag.DLG_KNDR_MISSION_3_D_CACTUS),
				new Phrase(teddyDlg, IgLocTag.DLG_KNDR_MISSION_3_D_TEDDY)
			);
			yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread
			(
				new IgCameraLookAt(waypointBoss) & new IgCameraRestoreZoom()
			);
		}
	}

	IEnumerator ShowBosses()
	{
		// Only living bosses are framed when the player asks to see them.
		var aliveBosses = bosses.Where(x => x.alive).ToArray();
		yield return LookAtTarget(IgUtils.Middle(aliveBosses));
	}

	IEnumerator ActivateWaypointElevator()
	{
		using (new Cutscene())
		{
			// Closes the boss task issued in OpenBossDoor.
			TaskComplete();

			yield return WaitForIdle();
			yield return Wait(0.5f);

			waypointElevator.Activate();
			doorBeforeElevator.Unlock();
			doorBeforeElevator.Open();
			ShowTask(IgLocTag.TASK_KNDR_MISSION_3_03, "ShowWaypointElevator");
			yield return ShowWaypointElevator();
		}
	}

	IEnumerator ShowWaypointElevator()
	{
		yield return LookAtTarget(waypointElevator);
	}

	IEnumerator Final()
	{
		using (new Cutscene())
		{
			yield return StopCombat(BrideRiaState.VICTORY);

			// If stopping combat did not succeed, the cutscene ends and the mission keeps running.
			if (!successStopCombat) yield break;

			yield return WaitForIdle();
			foreach (var u in alivePlayerUnits)
			{
				u.StopAiming();
				u.FaceTarget(waypointElevator.transform.position);
			}

			yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread
			(
				new IgCameraLookAt(waypointElevator) & new IgCameraZoom(0.6f)
			);

			if (CheckRandomDialogRegim())
				yield return RandomSkipableDialog("kndr3_dialog2");
			else
			yield return SkipableDialog
			(
				new Phrase(cactusDlg, IgLocTag.DLG_KNDR_MISSION_3_B_CACTUS),
				new Phrase(teddyDlg, IgLocTag.DLG_KNDR_MISSION_3_B_TEDDY),
				new Phrase(roseDlg, IgLocTag.DLG_KNDR_MISSION_3_B_ROSE),
				new Phrase(teddyDlg, IgLocTag.DLG_KNDR_MISSION_3_B_TEDDY_2),
				new Phrase(bucketDlg, IgLocTag.DLG_KNDR_MISSION_3_B_BUCKET)
			);
		}

		// Reached only after combat stopped in victory.
		StopMission();
	}
}
