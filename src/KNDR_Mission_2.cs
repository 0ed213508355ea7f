/*
 * Runs one mission as a set of coroutines. The opening cutscene points the player to a terminal.
 * Each rocket-tank switch starts a cutscene ride that alerts nearby enemies and then enables the
 * next switch in its chain. Hacking the final terminal spawns bosses, who walk into the elevator,
 * and the elevator waypoint opens only once every boss is dead and a death event fires. Victory
 * comes when all alive player units stand on that waypoint. The flags rocketRide, movingTank and
 * showRocket order the camera and ride coroutines, and OnDeserialized rebuilds visuals and unsaved
 * flags from terminalHacked, the bosses and the switch triggers.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using IG;
using IG.Core;
using IG.Gfx;
using IG.Utils;
using IG.Wui;
using IG.Debug;
using IG.Pool;
using IG.Resource;
using IG.Conf;
using LORROTEC.FendeTia.Gui;
using LORROTEC.FendeTia.Ai;
using LORROTEC.FendeTia.Ai.Units;
using LORROTEC.FendeTia.Ai.Units.StrategicActions;
using LORROTEC.FendeTia.Ai.Formations;
using IG.Content;
using S7Graph = IgGraph;
using S7Grid = IgGrid;
using S7 = IgUnit;
using S7Side = IgUnit.Side;

/// <summary>
/// Fields marked Serialize (finalSwitch, bosses, terminalHacked, rocketVictims) are kept in save
/// games; the others are scene references or runtime flags that OnDeserialized re-derives where
/// needed.
/// </summary>
[SaveGameCoroutineSerialize]
public class KNDR_Mission_2: IgMissionScript
{
	/// <summary>
	/// Each entry ties a tank to its switch, terminal, info zone and follow-up switch; event
	/// handlers find entries by a linear Array.Find on one of these fields.
	/// </summary>
	[DoNotSerialize]
	public RocketTankSwitch[] rocketTanks = new RocketTankSwitch[0];
	[Serialize]
	public IgSwitch finalSwitch;
	[DoNotSerialize]
	public IgWaypoint waypointTerminal;
	[DoNotSerialize]
	public GameObject terminal;

	[Serialize]
	public Boss[] bosses = new Boss[0];
	[DoNotSerialize]
	public IgWaypoint waypointElevator;
	[DoNotSerialize]
	public IgDoor doorElevator;
	[DoNotSerialize]
	public IgZone elevatorExtractionZone;
	
	/// <summary>
	/// Camera thread started by ShowRockeTank; RocketTankRide stops and clears it so the ride's own
	/// camera moves take over.
	/// </summary>
	[DoNotSerialize]
	private IgCameraThread showRocket = null;
	/// <summary>
	/// True for the whole of RocketTankRide; it suppresses new tank previews and holds
	/// ShowWaypointElevator back until the ride ends.
	/// </summary>
	[DoNotSerialize]
	private bool rocketRide = false;
	/// <summary>
	/// Rows subtracted from each player unit's coordinate in Final; with the default 4, a unit at
	/// row 10 walks to row 6.
	/// </summary>
	[DoNotSerialize]
	public int bossSteps = 4;

	[Serialize]
	private bool terminalHacked = false;
	[DoNotSerialize]
	public ParticleSystem warheadsDownFX;
	[DoNotSerialize]
	public GameObject warheadsDownAnimation;
	/// <summary>
	/// Non-null only while a tank is moving, so a death caused by that tank can alert enemies at
	/// once, before the ride finishes.
	/// </summary>
	[DoNotSerialize]
	private RocketTankSwitch movingTank = null;

	/// <summary>
	/// After the first ride with victims[1] above zero, later such rides play a random player
	/// character's line instead of the two-phrase dialog.
	/// </summary>
	[Serialize]
	public bool rocketVictims = false;
	/// <summary>
	/// Guards the death handler so ShowWaypointElevator starts once; it is not saved and is
	/// recomputed on load.
	/// </summary>
	[DoNotSerialize]
	private bool elevatorStepStarted = false;

	/// <summary>
	/// Terminals whose switch trigger is inactive are set to their stopped animation without sound.
	/// The intro dialog plays next, then the first task is shown and the terminal waypoint and
	/// final switch are armed. The camera shows the terminal before the cutscene ends.
	/// </summary>
	public override IEnumerator OnMissionStart()
	{
		IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);
		using (new Cutscene(false)) {

			foreach (RocketTankSwitch r in rocketTanks) {
				if (!r.swtch.trigger.isActive) {				
					TerminalDeactivate(r.terminal, false);
				}
			}

			if (CheckRandomDialogRegim()) yield return RandomSkipableDialog("kndr2_dialog1");
			else yield return SkipableDialog(
				new Phrase(sunnyDlg, IgLocTag.DLG_KNDR_MISSION_2_A_SUNNY)
				, new Phrase(bucketDlg, IgLocTag.DLG_KNDR_MISSION_2_A_BUCKETS)
				, new Phrase(teddyDlg, IgLocTag.DLG_KNDR_MISSION_2_A_TEDDY)
				, new Phrase(roseDlg, IgLocTag.DLG_KNDR_MISSION_2_A_ROSE)
			);

			ShowTask(IgLocTag.TASK_KNDR_MISSION_2_01, "ShowTerminal");
			waypointTerminal.Activate();
			finalSwitch.trigger.Activate();
			yield return ShowTerminal();	
		}
		// Called after the using block, so combat begins only once the intro cutscene has been
		// disposed.
		IgMissionScript.StartCombat();
	}

	IEnumerator ShowTerminal()
	{
		yield return LookAtTarget(waypointTerminal);
	}

	public override void OnGameEvent(BrideRiaEvent.Death e)
	{
		base.OnGameEvent(e);
		// A tank kill during a ride alerts enemies immediately; RocketTankRide calls OnRocketEnd
		// again when the move ends.
		if ((e.reason == IgUnit.DieReason.Tank) && (movingTank != null))
			OnRocketEnd(movingTank.tank, movingTank.swtch.trigger.Coord);

		// Runs on every death once the terminal is hacked; the elevator step starts once, when all
		// bosses are null or dead.
		if ((terminalHacked) && (!elevatorStepStarted) && (bosses.All(x => x.unit == null || x.unit.dead )))
		{
			elevatorStepStarted = true;
			Exec(ShowWaypointElevator());
		}
	}

	/// <summary>
	/// Does nothing for a tank with no squads. Otherwise every living unit whose original side is
	/// not Team1 is alerted if it belongs to one of the tank's squads or stands within Manhattan
	/// distance 3 of any tank cell. On HARD or higher, the switch cell's centre is also added as a
	/// suspicious point with weight 10.
	/// </summary>
	private void OnRocketEnd(IgRocketTank tank, IgCoord sw)
	{
		if ((tank.squads == null) || (tank.squads.Length == 0)) return;

		IgCoord[] ss = tank.coords;
		IgUnit[] l = IgUnit.units;
		Vector3 bang = IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenter(sw);

		for (int i = 0; i < l.Length; i++)
		{
			IgUnit u = l[i];
			if ((u == null) || (u.dead) || (u.originalSide == S7Side.Team1)) continue;

			if ( (Array.FindIndex(tank.squads, (obj) => { return obj == u.squad; }) != -1) || (CheckCoordNear(u.coord, ss, 3)) )
			{
				UnitAi uai = IgSingletonMonoBehaviour<IgAi>.i.GetUnitAIByIgUnit(u) as UnitAi;

				// Units without a UnitAi or perception cannot be escalated and are skipped.
				if ((uai == null) || (uai.Perception == null)) continue;

				uai.Perception.EscalateState(PerceptionState.ReadyToFight);
				if (IgSingletonMonoBehaviour<BrideRia>.i.missionParams.difficulty >= IgMissionDifficulty.HARD)
					uai.Perception.AddSuspiciousPoint(bang, 10);
			}
		}
	}

	/// <summary>
	/// Returns false for null or empty coords. For example, a unit at (2,3) and a tank cell at
	/// (4,4) give a distance of 2+1=3, which is within md=3.
	/// </summary>
	private bool CheckCoordNear(IgCoord coord, IgCoord[] coords, int md)
	{
		if ((coords == null) || (coords.Length == 0)) return false;

		return (Array.FindIndex(coords, (obj) => { return obj.ManhattanDistance(coord) <= md; }) != -1);
	}

	/// <summary>
	/// Three trigger kinds are checked in order, and the first match returns. Entering a switch
	/// trigger previews its tank unless a ride is running, and leaving it restores the zoom.
	/// </summary>
	public void OnGameEvent(BrideRiaEvent.Trigger e)
	{
		RocketTankSwitch r = Array.Find(rocketTanks, (x) => { return x.swtch.trigger == e.trigger; });
		if (r != null)
		{
			if (e.enter)
			{
				if (!rocketRide) Exec(ShowRockeTank(r));
			}
			else
			{
				IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraRestoreZoom());
			}
			return;
		}

		// Only when every alive player unit is inside the waypoint: the entering unit stops its
		// path and the waypoint is disabled so Final starts once.
		if ((e.trigger == waypointElevator) && (e.enter))
		{
			if (waypointElevator.CheckAllUnits(alivePlayerUnits))
			{
				e.unit.InterruptFollowPath();
				waypointElevator.Deactivate();
				Exec(Final());
			}
			return;
		}

		RocketTankSwitch sw = Array.Find(rocketTanks, (x) => { return x.infoZone == e.trigger; });
		if (sw != null)
		{
			// Every info zone is disabled on the first entry, so the rocket-switch explanation
			// plays only one time.
			foreach (RocketTankSwitch r2 in rocketTanks)
				if (r2.infoZone != null) r2.infoZone.Deactivate();

			Exec(AboutRocketSwitch(sw));
			return;
		}

	}

	/// <summary>
	/// No return after the tank case, so the same event is also tested against the final switch.
	/// </summary>
	public void OnGameEvent(BrideRiaEvent.Switch e)
	{
		RocketTankSwitch r = Array.Find(rocketTanks, (x) => { return x.swtch == e.swtch; });
		if (r != null)
		{
			Exec(RocketTankRide(r, r.swtch.GetOperator(), r.swtch.state));
		}

		// Requires at least one unit in the final switch's trigger; the first one does the
		// hacking, and the switch is hidden and disarmed so it cannot fire twice.
		if ((e.swtch == finalSwitch) && (e.swtch.trigger.units != null) && (e.swtch.trigger.units.Length > 0))
		{
			IgUnit u = e.swtch.trigger.units[0];
			finalSwitch.Hide(false);
			finalSwitch.trigger.Deactivate();
			Exec(HackTerminal(u));
		}
	}


	/// <summary>
	/// Saves the camera state, looks at the terminal during the dialog, waits for that camera move,
	/// then restores the saved state.
	/// </summary>
	IEnumerator AboutRocketSwitch(RocketTankSwitch rts)
	{
		using (new Cutscene(true))
		{
			yield return WaitForIdle();

			IgCamera.State state = IgSingletonMonoBehaviour<IgCamera>.i.state;
			IgCameraThread wt = IgSingletonMonoBehaviour<IgCamera>.i.AddThread( new IgCameraLookAt(rts.terminal) & new IgCameraZoom(0.8f, 1f));

			if (CheckRandomDialogRegim()) yield return RandomSkipableDialog("kndr2_dialog2");
			else yield return SkipableDialog(
				new Phrase(roseDlg, IgLocTag.DLG_KNDR_MISSION_2_B_ROSE)
				, new Phrase(cactusDlg, IgLocTag.DLG_KNDR_MISSION_2_B_CACTUS)
				, new Phrase(teddyDlg, IgLocTag.DLG_KNDR_MISSION_2_B_TEDDY)
				);
			
			yield return wt;
			yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraChangeState(state));
		}
	}

	IEnumerator ShowRockeTank(RocketTankSwitch rts)
	{
		using (new Cutscene(true))
		{
			showRocket = IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(rts.terminal) & new IgCameraZoom(0.8f));
			yield return showRocket;
		}
	}

	/// <summary>
	/// Builds the tag from the character name and upper-cases all of it, e.g. name "Abc" gives
	/// "DLG_KNDR_MISSION_2_D_ABC".
	/// </summary>
	private static IgLocalizationTag GetMissionPlayerTag(PlayerDlgChar chr)
	{
		return new IgLocalizationTag( ("DLG_KNDR_Mission_2_D_" + chr.name).ToUpper() );
	}

	/// <summary>
	/// Yields one tag per player dialog character, covering every tag GetMissionPlayerTag can
	/// produce.
	/// </summary>
	[LocalizationTag]
	static System.Collections.IEnumerator LocalizationTags()
    {
        foreach (PlayerDlgChar chr in IgMissionScript.playerDlg)
        {
            yield return GetMissionPlayerTag(chr);
        }
    }

	/// <summary>
	/// Hacks the terminal if there is an operator, then plays the sparks and stop light and moves
	/// the tank. It alerts enemies, picks a dialog by victim counts, disables this switch and arms
	/// the next one in the chain. The camera then returns to the operator.
	/// </summary>
	IEnumerator RocketTankRide(RocketTankSwitch rts, IgUnit unit, bool forward)
	{
		using (new Cutscene(IgMissionScript.CutsceneMode.WithHUD))
		{
			if (showRocket != null)
			{
				showRocket.Stop();
				showRocket = null;
			}

			rocketRide = true;

			yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(rts.terminal, 0.5f) & new IgCameraZoom(0.8f, 0.5f));
			rts.swtch.Hide(false);

			// The operator can be missing; then the hacking animation is skipped and the ride
			// still runs.
			if (unit)
			{
				yield return TerminalHacking(unit, rts.terminal);
			}

			TerminalDeactivate(rts.terminal, true);
			yield return Wait(0.5f);

			float sparks_anim_len = rts.electricalSparks.animation.clip.length;
			rts.electricalSparks.animation.Play();

			// Set just before the move so deaths during it are handled by the death event.
			movingTank = rts;
			IgCameraThread thr = IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(rts.tank, sparks_anim_len, true) & new IgCameraZoom(0.4f, sparks_anim_len));
			yield return new WaitForAnimation(rts.electricalSparks);

			if (rts.stopLight != null)
			{
				rts.stopLight.animation.Play();
			}

			yield return Wait(2.0f);
			// Direction comes from the entry's configured direction.
			yield return rts.tank.Move(rts.direction == RocketTankDirection.FORWARD);
			thr.Stop();
			OnRocketEnd(rts.tank, rts.swtch.trigger.Coord);
			movingTank = null;

			// victims[0] is checked first, so the victims[1] dialogs play only when victims[0] is
			// zero.
			if (rts.tank.victims[0] > 0)
			{
				if (CheckRandomDialogRegim()) yield return RandomSkipableDialog("kndr2_dialog3");
				else yield return SkipableDialog(
					new Phrase(loudhailerDlg, IgLocTag.DLG_KNDR_MISSION_2_C_LOUDHAILER)
					);
			}
			else if (rts.tank.victims[1] > 0)
			{
				if (!rocketVictims)
				{
					if (CheckRandomDialogRegim()) yield return RandomSkipableDialog("kndr2_dialog4");
					else yield return SkipableDialog(
						new Phrase(cactusDlg, IgLocTag.DLG_KNDR_MISSION_2_C_CACTUS)
						, new Phrase(roseDlg, IgLocTag.DLG_KNDR_MISSION_2_C_ROSE)
						);
				}
				else
				{
					PlayerDlgChar chr = RandomPlayerDlg();
					yield return SkipableDialog(new Phrase(chr.id, GetMissionPlayerTag(chr)));
				}

				rocketVictims = true;
			}

			yield return Wait(0.5f);
			// An inactive switch trigger marks a used tank; OnMissionStart and OnDeserialized stop
			// that terminal's animation.
			rts.swtch.trigger.Deactivate();

			// The next switch is armed only if it matches an entry that has a terminal; otherwise
			// the chain ends here.
			if (rts.nextSwtch != null)
			{
				RocketTankSwitch next = Array.Find(rocketTanks, (x) => { return x.swtch == rts.nextSwtch; });
				if ((next != null) && (next.terminal != null))
				{
					yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(next.terminal, 1f) &	new IgCameraZoomFn(new float[] { 0.4f, 0.8f }, 1f));
					next.swtch.trigger.Activate();
					TerminalActivate(next.terminal, true);
					yield return Wait(1.0f);
				}
			}

			// Returns the camera to the operator at the player's own zoom; rocketRide is cleared
			// only after this.
			yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(unit, 0.5f) & new IgCameraZoomFn(new float[] { 0.4f, IgSingletonMonoBehaviour<IgCamera>.i.common.userZoom }, 0.5f));
			rocketRide = false;
		}
	}

	/// <summary>
	/// Hacks the main terminal, marks the task done, plays the warheads effect and spawns the
	/// bosses. The bosses are walked into the elevator, shut in with full action points, and then
	/// the boss task is shown.
	/// </summary>
	IEnumerator HackTerminal(IgUnit unit)
	{
		using (new Cutscene(true))
		{
			IgCameraThread waitCam = IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(terminal, 0.5f) & new IgCameraZoom(0.8f, 0.5f));

			if (CheckRandomDialogRegim()) yield return RandomSkipableDialog("kndr2_dialog5");
			else yield return SkipableDialog(
				new Phrase(bucketDlg, IgLocTag.DLG_KNDR_MISSION_2_E_BUCKET)
				);
			yield return waitCam;

			yield return Wait(0.5f);
			yield return TerminalHacking(unit, terminal);
			TaskComplete();
			terminalHacked = true;

			TerminalDeactivate(terminal, true);

			Util.SetActiveRecursivelySafe(warheadsDownFX.gameObject, true);
			warheadsDownFX.Play();
			AudioSource fxSound = warheadsDownFX.GetComponent<AudioSource>();
			if (fxSound != null) fxSound.Play();

			var anim = warheadsDownAnimation.GetComponentRecursively<Animation>();
			if (anim != null) anim.Play();

			yield return Wait(1.0f);
			yield return SkipableDialog(
				new Phrase(roseDlg, IgLocTag.DLG_KNDR_MISSION_2_F_ROSE)
				);
			yield return Wait(3f);

			//Spawn boss
			foreach (Boss bi in bosses)
			{
				// A boss whose spawn check fails keeps a null unit, which every later boss check
				// treats as dead or idle.
				if (IgCombat.CheckSpawnUnit(bi.spawn))
				{
					bi.unit = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(bi.spawn);
				}
			}

			yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread( new IgCameraLookAt(waypointElevator, 1f) & new IgCameraZoomFn(new float[] { 0.4f, 0.8f }, 1f) );

			doorElevator.Unlock();
			doorElevator.Open();
			yield return WaitDoorIsOpen(doorElevator);

			IgGraph g = IgSingletonMonoBehaviour<BrideRia>.i.graph;
			// Only cells whose graph node is unlocked are used; each spawned boss takes the next
			// one in bosses order.
			IgCoord[] extraction = elevatorExtractionZone.cells.Where(x => !g.IsNodeLocked(g.FindNodeIndexAt(x) ) ).ToArray( );
			int extractionIdx = 0;
			foreach (Boss bi in bosses)
			{
				if (bi.unit != null)
				{
					IgCoord crd = extraction[extractionIdx++];
					UnitWalk(bi.unit, crd);
				}
			}

			// Polls once per frame until every spawned boss has finished walking.
			while (!bosses.All(x => x.unit == null || x.unit.isIdle)) { yield return null; }

			foreach (Boss bi in bosses)
			{
				if (bi.unit != null)
				{
					bi.unit.SetupActionPoints(bi.unit.maxAp);
				}
			}

			// The elevator is closed and locked behind the bosses; Final unlocks it again.
			doorElevator.Close();
			doorElevator.Lock();

			if (CheckRandomDialogRegim()) yield return RandomSkipableDialog("kndr2_dialog6");
			else yield return SkipableDialog(
				new Phrase(sunnyDlg, IgLocTag.DLG_KNDR_MISSION_2_G_SUNNY)
				, new Phrase(bucketDlg, IgLocTag.DLG_KNDR_MISSION_2_G_BUCKET)
				, new Phrase(teddyDlg,IgLocTag.DLG_KNDR_MISSION_2_G_TEDDY)
				);

			yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(unit, 0.5f) & new IgCameraZoomFn(new float[] { 0.4f, IgSingletonMonoBehaviour<IgCamera>.i.common.userZoom }, 0.5f));
			ShowTask(IgLocTag.TASK_KNDR_MISSION_2_02, "ShowBosses");
		}
	}

	/// <summary>
	/// Centres the camera on the middle of the bosses still alive; ShowTask refers to it by name.
	/// </summary>
	IEnumerator ShowBosses()
	{
		IgUnit[] aliveBosses = bosses.Where(x => x.unit != null && x.unit.alive).Select(x => x.unit).ToArray();
		yield return LookAtTarget(IgUtils.MiddleArray(aliveBosses));
	}

	/// <summary>
	/// Waits until the game is idle and no tank ride is running before enabling the waypoint. The
	/// hint dialog and task appear only if some alive player unit is still outside.
	/// </summary>
	IEnumerator ShowWaypointElevator()
	{
		using (new Cutscene(true))
		{
			TaskComplete();

			while (!IgSingletonMonoBehaviour<BrideRia>.i.IsIdle(false, false) || rocketRide) yield return null;

			waypointElevator.Activate();

			if (!waypointElevator.CheckAllUnits(alivePlayerUnits))
			{
				yield return SkipableDialog(
					new Phrase(teddyDlg, IgLocTag.DLG_KNDR_MISSION_2_I_TEDDY)
					);
					
				ShowTask(IgLocTag.TASK_KNDR_MISSION_2_03, "ShowElevator");
				yield return ShowElevator();
			}

		}
	}

	IEnumerator ShowElevator()
	{
		yield return LookAtTarget(waypointElevator);
	}

	/// <summary>
	/// If StopCombat does not succeed, the coroutine ends inside the using block and StopMission is
	/// never reached. Otherwise the doors open and each alive player unit walks bossSteps rows
	/// toward smaller row numbers.
	/// </summary>
	IEnumerator Final()
	{
		using (new Cutscene(true))
		{
			yield return StopCombat(BrideRiaState.VICTORY);
			if (!successStopCombat) yield break;

			TaskComplete();

			IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(waypointElevator, 1f));

			doorElevator.Unlock();
			doorElevator.Open();
			if (CheckRandomDialogRegim()) yield return RandomSkipableDialog("kndr2_dialog7");
			else yield return SkipableDialog(
				new Phrase(sunnyDlg, IgLocTag.DLG_KNDR_MISSION_2_J_SUNNY)
				, new Phrase(cactusDlg, IgLocTag.DLG_KNDR_MISSION_2_J_CACTUS)
				, new Phrase(teddyDlg, IgLocTag.DLG_KNDR_MISSION_2_J_TEDDY)
				);

			yield return WaitDoorIsOpen(doorElevator);

			foreach (IgUnit u in alivePlayerUnits)
			{
				IgCoord crd = u.coord;
				crd.row -= bossSteps;
				UnitWalk(u, crd);
			}
			yield return WaitForIdle();
		}
		StopMission();
	}

	/// <summary>
	/// Scene wiring for one tank ride; nextSwtch links entries into a chain.
	/// </summary>
	[System.Serializable]
	[DoNotSerialize]
	public class RocketTankSwitch
	{
		public IgRocketTank tank;
		public IgSwitch swtch;
		public GameObject terminal;
		public GameObject stopLight;
		public RocketTankDirection direction;
		public IgSwitch nextSwtch;
		public IgCellTrigger infoZone;
		public GameObject electricalSparks;
	}
	
	/// <summary>
	/// The spawned unit is saved but hidden in the inspector; it stays null until HackTerminal
	/// spawns it.
	/// </summary>
	[System.Serializable]
	public class Boss
	{
		[Serialize]
		public IgSpawn spawn;
		[Serialize, HideInInspector]
		public IgUnit unit;
	}

	/// <summary>
	/// Plays the stop clip when the terminal has an Animation; the console sound plays only when
	/// withSound is set.
	/// </summary>
	void TerminalDeactivate(GameObject t, bool withSound)
	{
		if (t != null && t.animation != null)
		{
			t.animation.Play("KOR_Terminal_stop");
		}
		if (withSound)
		{
			t.FindChild("console_sound").GetComponent<AudioSource>().Play();
		}
	}

	/// <summary>
	/// Queues the idle clip after the start clip so the terminal keeps looping once started.
	/// </summary>
	void TerminalActivate(GameObject t, bool withSound)
	{
		if (t != null && t.animation != null)
		{
			t.animation.Play("KOR_Terminal_start");
			t.animation.PlayQueued("KOR_Terminal_idle");
		}
		if (withSound)
		{
			t.FindChild("console_sound").GetComponent<AudioSource>().Play();
		}
	}

	/// <summary>
	/// Turns the unit to the terminal, waits until it is idle, plays the login sound, then waits
	/// for the duration PlayUse returns.
	/// </summary>
	IEnumerator TerminalHacking(IgUnit unit, GameObject terminal) {
		unit.FaceTarget(terminal.transform.position);
		yield return WaitUnitIdle(unit);
		terminal.FindChild("login_sound").GetComponent<AudioSource>().Play();
		yield return Wait(unit.animator.PlayUse());
	}

	public enum RocketTankDirection
	{
		FORWARD,
		BACKWARD
	}

	/// <summary>
	/// Stops the terminals of used tank switches and recomputes elevatorStepStarted from the saved
	/// hack flag and boss states. If the terminal was hacked, its stopped animation and the
	/// warheads particles are restored, without the sound or animation.
	/// </summary>
	protected override void OnDeserialized()
	{
		base.OnDeserialized();

		foreach (RocketTankSwitch r in rocketTanks)
		{
			if (!r.swtch.trigger.isActive)
			{
				TerminalDeactivate(r.terminal, false);
			}
		}
		elevatorStepStarted = terminalHacked && bosses.All(x => x.unit == null || x.unit.dead);
		if (terminalHacked)
		{
			TerminalDeactivate(terminal, false);
			Util.SetActiveRecursivelySafe(warheadsDownFX.gameObject, true);
			warheadsDownFX.Play();
		}
	}

}
