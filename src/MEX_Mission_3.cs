/*
 * Runs a turn-based mission in which player units reach three lab waypoints and then a final one.
 * Each arrival stops the unit and plays a cutscene with effects on that lab's object. Once all
 * three lab counters are positive, the final waypoint is revealed, and reaching it ends combat in
 * victory. Two gate switches open gates and, unless a third switch has already disabled the
 * alarms, sound an alarm, place squads in an alarm zone and open an alarm gate. Entering lab 1 or
 * lab 3 makes the next Team2 turn start spawn a squad through a locked door. Serialized flags let
 * OnDeserialized restore the alarm and lab visuals after a load.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;

[SaveGameCoroutineSerialize]
public class MEX_Mission_3 : IgMissionScript
{
	/// <summary>
	/// Scene references marked DoNotSerialize are not written to saves; only the bool flags further
	/// down carry mission progress.
	/// </summary>
	[DoNotSerialize] public IgWaypoint waypointLab1;
	[DoNotSerialize] public IgWaypoint waypointLab2;
	[DoNotSerialize] public IgWaypoint waypointLab3;
	[DoNotSerialize] public IgWaypoint waypointLabFinal;
	[DoNotSerialize] public GameObject kirdikLab1;
	[DoNotSerialize] public GameObject kirdikLab2;
	[DoNotSerialize] public GameObject kirdikLab3;
	[DoNotSerialize] public GameObject kirdikLabFinal;
	[DoNotSerialize] public IgDoor gate1;
	[DoNotSerialize] public IgSwitch switchGate1;
	[DoNotSerialize] public Animation alarm1;
	[DoNotSerialize] public ParticleSystem alarm1sparks;
	[DoNotSerialize] public ParticleSystem alarm1circuite;
	[DoNotSerialize] public IgDoor gate2;
	[DoNotSerialize] public IgSwitch switchGate2;
	[DoNotSerialize] public Animation alarm2;
	[DoNotSerialize] public ParticleSystem alarm2sparks;
	[DoNotSerialize] public ParticleSystem alarm2circuite;
	[DoNotSerialize] public IgSwitch switchElectro;
	[DoNotSerialize] public IgCellTrigger presentationElectro;
	[DoNotSerialize] public ParticleSystem sparksElectro;
	[DoNotSerialize] public ParticleSystem circuiteElectro;
	[DoNotSerialize] public IgDoor gateAlarm;
	[DoNotSerialize] public IgZone zoneAlarm;
	[DoNotSerialize] public IgSpawn[] alarmSquad1;
	[DoNotSerialize] public IgSpawn[] alarmSquad2;

	[DoNotSerialize] public AlarmLabSpawn alarmLab1;
	[DoNotSerialize] public AlarmLabSpawn alarmLab3;

	/// <summary>
	/// Set when lab 1 or lab 3 is entered and cleared at the next Team2 turn start, which spawns
	/// that lab's squad.
	/// </summary>
	[Serialize] bool needSpawnAlarm1;
	[Serialize] bool needSpawnAlarm3;
	/// <summary>
	/// Set by DisableAlarms; while true, OpenGate still opens the gate but sounds no alarm and
	/// spawns nothing.
	/// </summary>
	[Serialize] bool alarmsDisabled;
	/// <summary>
	/// Record which alarm OpenGate has sounded; DisableAlarms skips an alarm that is already on,
	/// and both on removes the electro switch.
	/// </summary>
	[Serialize] bool alarm1On;
	[Serialize] bool alarm2On;

	[System.Serializable]
	public class AlarmLabSpawn
	{
		public IgDoor door;
		public IgAutoSpawn spawn;
	}

	/// <summary>
	/// Builds a new array on every read, ordered lab 1, lab 2, lab 3, and leaves out the final lab.
	/// </summary>
	IgWaypoint[] waypointsLab_1_3
	{
		get
		{
			return new[] { waypointLab1, waypointLab2, waypointLab3 };
		}
	}

	/// <summary>
	/// The task and waypoints are set up inside the cutscene, and StartCombat runs only after the
	/// cutscene block has been disposed.
	/// </summary>
	public override IEnumerator OnMissionStart()
	{
		IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);
		using(new Cutscene())
		{

			if(CheckRandomDialogRegim())
			{
				yield return RandomSkipableDialog("mex3_dialog1");
			}
			else
			{
				yield return SkipableDialog(
										new Phrase(sunnyDlg, IgLocTag.DLG_MEX_MISSION_3_A_1),
										new Phrase(teddyDlg, IgLocTag.DLG_MEX_MISSION_3_A_2),
										new Phrase(bucketDlg, IgLocTag.DLG_MEX_MISSION_3_A_3));
			}

			ShowTask(IgLocTag.TASK_MEX_MISSION_3_01, "ShowLabs");
			foreach(var wp in waypointsLab_1_3)
				wp.Activate();
			yield return ShowLabs();
		}
		StartCombat();
	}

	IEnumerator ShowLabs()
	{
		// The camera state is captured before panning so it can be restored once every lab has
		// been shown or the pan is skipped.
		var state = IgSingletonMonoBehaviour<IgCamera>.i.state;

		// The callback passed to LookAtTarget sets skip, so one skip stops the whole tour rather
		// than just the current waypoint.
		bool skip = false;
		foreach(var wp in waypointsLab_1_3)
		{
			if(wp.isActive)
			{
				yield return LookAtTarget(wp, false, ()=>
				{
					skip = true;
				});
			}
			if(skip)
				break;
		}

		yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraChangeState(state));
	}

	/// <summary>
	/// Enter events are matched against the trigger references in order; exit events are ignored.
	/// Lab triggers interrupt the unit's path so it stops at the lab before the cutscene starts.
	/// </summary>
	public void OnGameEvent(BrideRiaEvent.Trigger e)
	{
		if(e.enter)
		{
			if(e.trigger == presentationElectro)
			{
				Exec(PresentationElectro(e.unit));
			}
			else if(e.trigger == waypointLab1)
			{
				e.unit.InterruptFollowPath();
				Exec(DestroyLab(e.unit, waypointLab1, kirdikLab1));
				// Only labs 1 and 3 queue a squad; lab 2 and the final lab set no flag.
				needSpawnAlarm1 = true;
			}
			else if(e.trigger == waypointLab2)
			{
				e.unit.InterruptFollowPath();
				Exec(DestroyLab(e.unit, waypointLab2, kirdikLab2));
			}
			else if(e.trigger == waypointLab3)
			{
				e.unit.InterruptFollowPath();
				Exec(DestroyLab(e.unit, waypointLab3, kirdikLab3));
				needSpawnAlarm3 = true;
			}
			else if(e.trigger == waypointLabFinal)
			{
				e.unit.InterruptFollowPath();
				Exec(DestroyLab(e.unit, waypointLabFinal, kirdikLabFinal));
			}
			else if(e.trigger == switchElectro.trigger)
			{
				// Entering a switch's trigger only points the camera at the switch; using it
				// arrives later as a Switch event.
				IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(switchElectro));
			}
			else if(e.trigger == switchGate1.trigger)
			{
				IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(switchGate1));
			}
			else if(e.trigger == switchGate2.trigger)
			{
				IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(switchGate2));
			}
		}
	}

	/// <summary>
	/// Each switch is hidden and its trigger deactivated before its coroutine starts, so it cannot
	/// be used twice. The operator is passed on, and both coroutines skip the operator animation
	/// when it is null.
	/// </summary>
	public void OnGameEvent(BrideRiaEvent.Switch e)
	{
		if(e.swtch == switchElectro)
		{
			switchElectro.Hide(false);
			switchElectro.trigger.Deactivate();
			Exec(DisableAlarms(e.swtch.GetOperator()));
		}
		else if(e.swtch == switchGate1)
		{
			switchGate1.Hide(false);
			switchGate1.trigger.Deactivate();
			Exec(OpenGate(e.swtch.GetOperator(), gate1, alarm1, alarm1circuite, alarm1sparks, alarmSquad1));
		}
		else if(e.swtch == switchGate2)
		{
			switchGate2.Hide(false);
			switchGate2.trigger.Deactivate();
			Exec(OpenGate(e.swtch.GetOperator(), gate2, alarm2, alarm2circuite, alarm2sparks, alarmSquad2));
		}
	}

	/// <summary>
	/// Queued squads spawn only at the start of Team2 turns, lab 1's squad before lab 3's. Each
	/// flag is cleared before its spawn so one lab entry spawns one squad; StartTurn runs for every
	/// side.
	/// </summary>
	public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
	{
		if(side == IgUnit.Side.Team2)
		{
			if(needSpawnAlarm1)
			{
				needSpawnAlarm1 = false;
				yield return SpawnAlarmLabSquad(alarmLab1);
			}
			if(needSpawnAlarm3)
			{
				needSpawnAlarm3 = false;
				yield return SpawnAlarmLabSquad(alarmLab3);
			}
		}

		StartTurn();
	}

	/// <summary>
	/// Only gate1 is handled here: once it opens, its switch is retired the same way as when the
	/// switch is used.
	/// </summary>
	public void OnGameEvent(BrideRiaEvent.Door e)
	{
		if(e.door == gate1)
		{
			switchGate1.Hide(false);
			switchGate1.trigger.Deactivate();
		}
	}

	IEnumerator PresentationElectro(IgUnit unit)
	{
		using(new Cutscene(true))
		{
			// The look and zoom are paired with a wait whose condition is always false, so the
			// camera stays on the switch through the dialog until the closing CameraEx.
			CameraEx(new IgCameraLookAt(switchElectro, 2f) & new IgCameraZoom(0.8f, 2f),
					 new IgCameraWaitEvent(() => false));

			if(CheckRandomDialogRegim())
			{
				yield return RandomSkipableDialog("mex3_dialog8");
			}
			else
			{
				yield return SkipableDialog(
										new Phrase(bucketDlg, IgLocTag.DLG_MEX_MISSION_3_H_1));
			}

			yield return Wait(1f);
			yield return CameraEx(new IgCameraLookAt(unit) & new IgCameraRestoreZoom());
		}
	}

	/// <summary>
	/// Sets alarmsDisabled first, plays the operator's use animation if there is one, and swaps the
	/// switch's sparks for the circuit effect. It then turns off each alarm not already sounding,
	/// restores the camera, and picks a dialog by how many gates are open.
	/// </summary>
	IEnumerator DisableAlarms(IgUnit unit)
	{
		using(new Cutscene(true))
		{
			alarmsDisabled = true;
			IgStatistics.Event("MEX3 Alarm Disabled");

			var camState = IgSingletonMonoBehaviour<IgCamera>.i.state;

			if(unit != null)
			{
				unit.FaceTarget(switchElectro.locator.transform.position);
				yield return WaitUnitIdle(unit);
				yield return Wait(unit.animator.PlayUse());
			}

			sparksElectro.Stop();
			circuiteElectro.Play();

			// An alarm that OpenGate has already sounded is left playing.
			if(!alarm1On)
			{
				yield return Wait(1f);
				yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(alarm1, 2f) & new IgCameraThread(new IgCameraZoom(0f, 1f), new IgCameraZoom(0.8f, 1f)));
				yield return Wait(1f);
				alarm1.Play("off");
				if(alarm1sparks) alarm1sparks.Stop();
				if(alarm1circuite) alarm1circuite.Play();
			}

			if(!alarm2On)
			{
				yield return Wait(1f);
				yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(alarm2, 2f) & new IgCameraThread(new IgCameraZoom(0f, 1f), new IgCameraZoom(0.8f, 1f)));
				yield return Wait(1f);
				alarm2.Play("off");
				if(alarm2sparks) alarm2sparks.Stop();
				if(alarm2circuite) alarm2circuite.Play();
			}

			yield return Wait(1f);
			yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraChangeState(camState));

			// For example, gate1 open and gate2 closed fails the first test and takes the one-gate
			// dialog; neither open takes the last one.
			if(gate1.isOpen && gate2.isOpen)
			{
				if(CheckRandomDialogRegim())
				{
					yield return RandomSkipableDialog("mex3_dialog7");
				}
				else
				{
					yield return SkipableDialog(
										new Phrase(bucketDlg, IgLocTag.DLG_MEX_MISSION_3_G_1));
				}
			}
			else if(gate1.isOpen || gate2.isOpen)
			{
				if(CheckRandomDialogRegim())
				{
					yield return RandomSkipableDialog("mex3_dialog6");
				}
				else
				{
					yield return SkipableDialog(
										new Phrase(bucketDlg, IgLocTag.DLG_MEX_MISSION_3_F_1));
				}
			}
			else
			{
				if(CheckRandomDialogRegim())
				{
					yield return RandomSkipableDialog("mex3_dialog5");
				}
				else
				{
					yield return SkipableDialog(
										new Phrase(bucketDlg, IgLocTag.DLG_MEX_MISSION_3_E_1));
				}
			}
		}
	}

	/// <summary>
	/// Shared by both gate switches; the parameters choose the gate, the alarm visuals and the
	/// squad. The gate opens only if it is still closed. The alarm sequence runs only while alarms
	/// are not disabled.
	/// </summary>
	IEnumerator OpenGate(IgUnit unit, IgDoor gate, Animation alarm, ParticleSystem circuite, ParticleSystem sparks, IgSpawn[] spawns)
	{
		using(new Cutscene(true))
		{
			IgStatistics.Event("MEX3 Reinforcement");

			if(gate.isClosed)
			{
				if(unit != null)
				{
					unit.FaceTarget(gate.transform.position);
					yield return WaitUnitIdle(unit);
					yield return Wait(unit.animator.PlayUse());
				}
				gate.Unlock();
				gate.Open();
			}

			if(!alarmsDisabled)
			{
				// The alarm parameter is compared with the fields to tell which gate's flag to
				// set.
				if(alarm == alarm1)
					alarm1On = true;
				else if(alarm == alarm2)
					alarm2On = true;

				var camState = IgSingletonMonoBehaviour<IgCamera>.i.state;
				yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(alarm) & new IgCameraZoom(0.8f));

				if(sparks) sparks.Stop();
				if(circuite) circuite.Play();
				alarm.Play("alarm");

				IgGrid grid = IgSingletonMonoBehaviour<IgGrid>.i;
				IgGraph graph = IgSingletonMonoBehaviour<BrideRia>.i.graph;
				IgCoord[] cells = zoneAlarm.cells;
				int cellIdx = 0;
				// Each spawn first tries the cell under its own position. If that node is locked,
				// it moves through zoneAlarm.cells using one index shared by all spawns, so later
				// spawns never retry cells already passed. For example, A's cell is locked and
				// cells[0] is free, so A lands on cells[0] and cellIdx becomes 1; if B's cell is
				// locked, B starts at cells[1]. A spawn is skipped once the cells run out.
				foreach(IgSpawn spawn in spawns)
				{
					IgCoord cell = grid[grid.FindCellIndexAt(spawn.position)].coord;
					while(true)
					{
						if(!graph.IsNodeLocked(graph.FindNodeIndexAt(cell)))
						{
							// The spawn is moved to the free cell's center first, so the unit
							// appears there rather than at its authored position.
							spawn.transform.position = grid.CalcCellCenter(cell);
							if(IgCombat.CheckSpawnUnit(spawn))
								IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawn);
							break;
						}
						if(cellIdx >= cells.Length)
							break;
						cell = cells[cellIdx++];
					}
				}

				yield return Wait(2f);
				yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(zoneAlarm, 1.5f) & new IgCameraThread(new IgCameraZoom(0f, 0.7f), new IgCameraZoom(0.8f, 0.8f)));
				gateAlarm.Unlock();
				gateAlarm.Open();
				yield return WaitDoorIsOpen(gateAlarm);
				yield return Wait(1f);
				yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraChangeState(camState));

				if(gate == gate1)
				{
					if(CheckRandomDialogRegim())
					{
						yield return RandomSkipableDialog("mex3_dialog3");
					}
					else
					{
						yield return SkipableDialog(
										new Phrase(teddyDlg, IgLocTag.DLG_MEX_MISSION_3_C_1),
										new Phrase(bucketDlg, IgLocTag.DLG_MEX_MISSION_3_C_2));
					}
				}
				else
				{
					if(CheckRandomDialogRegim())
					{
						yield return RandomSkipableDialog("mex3_dialog4");
					}
					else
					{
						yield return SkipableDialog(
										new Phrase(cactusDlg, IgLocTag.DLG_MEX_MISSION_3_D_1),
										new Phrase(bucketDlg, IgLocTag.DLG_MEX_MISSION_3_D_2));
					}
				}
			}

			// With both alarms sounding, DisableAlarms would skip both, so the electro switch is
			// hidden and its trigger deactivated.
			if(alarm1On && alarm2On)
			{
				switchElectro.trigger.Deactivate();
				switchElectro.Hide(false);
				if(sparksElectro != null)
					sparksElectro.Stop();
			}
		}
	}

	/// <summary>
	/// Zooms on the waypoint, has the unit face the lab object and play its use animation, then
	/// plays the lab's effects. The final waypoint leads to Final; any other lab may reveal the
	/// final lab.
	/// </summary>
	IEnumerator DestroyLab(IgUnit unit, IgWaypoint wp, GameObject kirdik)
	{
		using(new Cutscene(true))
		{
			var state = IgSingletonMonoBehaviour<IgCamera>.i.state;
			yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(wp) & new IgCameraZoom(0.5f));
			yield return Wait(0.5f);

			unit.FaceTarget(kirdik.transform.position);
			yield return WaitForIdle();
			yield return Wait(unit.animator.PlayUse());
			yield return Wait(1f);

			PlayKirdik(kirdik, false);
			yield return Wait(2f);

			if(wp == waypointLabFinal)
			{
				Exec(Final());
			}
			else
			{
				// The final lab is revealed only when all three lab counters are above zero.
				if(waypointLab1.counter > 0 && waypointLab2.counter > 0 && waypointLab3.counter > 0)
				{
					ShowTask(IgLocTag.TASK_MEX_MISSION_3_01, "ShowFinalLab");
					waypointLabFinal.ActivationAnim();
					yield return ShowFinalLab();
					waypointLabFinal.Activate();
					// If the final waypoint's counter is already positive after activation, the
					// coroutine ends here without restoring the saved camera state.
					if(waypointLabFinal.counter > 0)
						yield break;
				}
				yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraChangeState(state));
			}
		}
	}

	/// <summary>
	/// Keeps only the prepared spawns whose parent auto-spawn is this entry's spawn and does
	/// nothing if none remain. Otherwise it unlocks the door, drops its fences and opens it, runs
	/// the spawns with SpawnAnimation, then closes the door, restores the fences and locks it. The
	/// open and close waits happen only when the door has an animation.
	/// </summary>
	private IEnumerator SpawnAlarmLabSquad(AlarmLabSpawn als)
	{
		IgAutoSpawn.PreparedSpawn[] psp = IgAutoSpawn.PrepareSpawnParameters(0);
		IgUtils.ArrayRemoveIf(ref psp, obj => obj.spars.parentAutoSpawn != als.spawn);

		if(psp == null || psp.Length == 0)
			yield break;

		IgAutoSpawn.UpdateSpawnParametersDublicate(ref psp);

		als.door.Unlock();
		als.door.SetFencesState(false);

		if(als.door.animation != null)
		{
			als.door.Open();
			while(als.door.animation.isPlaying)
				yield return null;
		}

		yield return IgAutoSpawn.SpawnCoroutine(psp, SpawnAnimation);

		if(als.door.animation != null)
		{
			als.door.Close();
			while(als.door.animation.isPlaying)
				yield return null;
		}

		als.door.SetFencesState(true);
		als.door.Lock();
	}

	/// <summary>
	/// Runs per spawned unit. It hides the contour and state UI and uses the "p_mex3_alarm" skill,
	/// then walks the unit to endp with the camera following exclusively until it stops being busy,
	/// and finally restores the UI.
	/// </summary>
	private IEnumerator SpawnAnimation(IgAutoSpawn sp, IgUnit u, IgCoord endp)
	{
		u.drawContour = false;
		IgSingletonMonoBehaviour<IgCombatUI>.instance.HideUnitStates(u);

		var skill = IgSkill.CreateSkill(IgSingletonClassic<IgDatabase>.i.FindSkill("p_mex3_alarm"), IgSkill.Type.Other, null, u);
		IgUnitParams.UpdateSkill(skill);
		IgSingletonMonoBehaviour<IgCombat>.i.UseSkill(skill, u, false);

		yield return WaitUnitBusy(u);

		UnitWalkSeriously(u, endp, 3);
		var tr = IgSingletonMonoBehaviour<IgCamera>.i.AddExclusiveThread(new IgCameraFocusOnUnit(u, true));
		yield return WaitUnitBusy(u);
		tr.Stop();

		u.drawContour = true;
		IgSingletonMonoBehaviour<IgCombatUI>.instance.ShowUnitStates(u);
	}

	/// <summary>
	/// If StopCombat does not succeed, the coroutine exits before TaskComplete and never reaches
	/// StopMission.
	/// </summary>
	IEnumerator Final()
	{
		using(new Cutscene(true))
		{
			yield return StopCombat(BrideRiaState.VICTORY);
			if(!successStopCombat)
				yield break;
			TaskComplete();

			if(CheckRandomDialogRegim())
			{
				yield return RandomSkipableDialog("mex3_dialog2");
			}
			else
			{
				yield return SkipableDialog(
								new Phrase(radioDlg, IgLocTag.DLG_MEX_MISSION_3_B_1),
								new Phrase(cactusDlg, IgLocTag.DLG_MEX_MISSION_3_B_2),
								new Phrase(radioDlg, IgLocTag.DLG_MEX_MISSION_3_B_3),
								new Phrase(sunnyDlg, IgLocTag.DLG_MEX_MISSION_3_B_4),
								new Phrase(radioDlg, IgLocTag.DLG_MEX_MISSION_3_B_5));
			}
		}
		StopMission();
	}

	IEnumerator ShowFinalLab()
	{
		yield return LookAtTarget(waypointLabFinal);
	}

	/// <summary>
	/// Scene objects are not saved, so the visuals are rebuilt from the flags: alarms play "off"
	/// when disabled, otherwise each sounded alarm resumes. Labs whose waypoint is no longer active
	/// get their effects in the finished state; the final lab is not restored here.
	/// </summary>
	protected override void OnDeserialized()
	{
		base.OnDeserialized();

		if(alarmsDisabled)
		{
			alarm1.Play("off");
			alarm2.Play("off");
		}
		else
		{
			if(alarm1On) alarm1.Play("alarm");
			if(alarm2On) alarm2.Play("alarm");
		}

		if(!waypointLab1.isActive) PlayKirdik(kirdikLab1, true);
		if(!waypointLab2.isActive) PlayKirdik(kirdikLab2, true);
		if(!waypointLab3.isActive) PlayKirdik(kirdikLab3, true);
	}

	/// <summary>
	/// kirdikLab2 plays an Animation, jumped to its end when finish is true. The other labs
	/// activate every IgAutoDestructParticles child, inactive ones included, and play the first
	/// ParticleSystem found, so finish has no effect for them.
	/// </summary>
	void PlayKirdik(GameObject kirdik, bool finish)
	{
		if(kirdik == kirdikLab2)
		{
			Animation a = kirdik.GetComponentRecursively<Animation>();
			if(a != null)
			{
				a.Play();
				if(finish) IgUtils.SetEndOfAnimation(kirdik);
			}
		}
		else
		{
			foreach(IgAutoDestructParticles d in kirdik.GetComponentsInChildren<IgAutoDestructParticles>(true)) d.Activate();
			ParticleSystem ps = kirdik.GetComponentRecursively<ParticleSystem>();
			if(ps != null) ps.Play();
		}
	}
}
