/*
 * Scripts a mission that is won either by getting every living player unit into a waypoint or by
 * killing the last enemy. OnMissionInit turns the spawn marker's position into a grid coordinate,
 * and OnMissionStart then uses that coordinate to find the unit standing in that cell. After the
 * intro dialog, the start routine activates the waypoint, moves the camera to it and starts
 * combat. Either win path stops combat with victory, completes the task, plays FinalDialog and
 * stops the mission.
 */
using System.Collections;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class MEX_Mission_1 : IgMissionScript
{
	[UnityEngine.SerializeField] [DoNotSerialize] private IgWaypoint waypoint1;
	[UnityEngine.SerializeField] [DoNotSerialize] private bool skipDialog = false;

	[DoNotSerialize] [UnityEngine.SerializeField] private IgSpawn unitWithSignPlace;
	/// <summary>
	/// Saved with the game, while the coordinate below is recomputed on each init.
	/// </summary>
	[Serialize] private IgUnit unitWithSign;
	/// <summary>
	/// Stays invalid when no spawn marker is assigned, so OnMissionStart leaves unitWithSign unset.
	/// </summary>
	[DoNotSerialize] private IgCoord unitWithSignCoord = IgCoord.invalid;

	public override IEnumerator OnMissionInit()
	{
		if (unitWithSignPlace)
		{
			unitWithSignCoord = IgGrid.i.RemapToCoord(unitWithSignPlace.position);
		}
		return null;
	}

	public override IEnumerator OnMissionStart()
	{
		IgCombatUI.instance.HideCounterPanel(this);
		if (unitWithSignCoord.isValid)
		{
			// Depends on OnMissionInit having run first, since that is where the coordinate gets
			// filled in.
			unitWithSign = BrideRia.i.FindUnitInCell(unitWithSignCoord);
		}
		
		using (new Cutscene())
		{
			if(!skipDialog)
			{
				if (CheckRandomDialogRegim())
				{
					yield return RandomSkipableDialog("mex1_dialog1");
				}
				else
				{
					yield return SkipableDialog(
						new Phrase(roseDlg, IgLocTag.DLG_MEX_MISISON_1_01),
						new Phrase(sunnyDlg, IgLocTag.DLG_MEX_MISISON_1_02),
						new Phrase(bucketDlg, IgLocTag.DLG_MEX_MISISON_1_03),
						new Phrase(cactusDlg, IgLocTag.DLG_MEX_MISISON_1_04),
						new Phrase(teddyDlg, IgLocTag.DLG_MEX_MISISON_1_05)
					);
				}
			}
			
			yield return Wait(1f);
			waypoint1.Activate();
			ShowTask(IgLocTag.TASK_MEX_MISSION_1_02, "ShowWaypoint");
			yield return ShowWaypoint();
		}
		
		StartCombat();
	}

	private IEnumerator ShowWaypoint()
	{
		yield return LookAtTarget(waypoint1);
	}

	public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
	{
		StartTurn();
		while (BrideRia.i.needSaveMission) yield return null;
		while (!BrideRia.i.IsIdle()) yield return null;

		IgGuideDialog.ShowTaskPanel();
		IgGuideDialog.ShowUnitSign(unitWithSign);
	}

	public override void OnGameEvent(BrideRiaEvent.Death e)
	{
		base.OnGameEvent(e);
		if (IsLastEnemyDied(e.victim))
		{
			Exec(OnAllDie());
		}
	}

	public void OnGameEvent(BrideRiaEvent.Trigger ev)
	{
		// Fires only on entering the trigger, and only once all living player units are inside the
		// waypoint.
		if (ev.enter && ev.trigger == waypoint1 && waypoint1.CheckAllUnits(alivePlayerUnits))
		{
			Exec(OnReachWaypoint());
		}
	}

	private IEnumerator OnReachWaypoint()
	{
		using (new Cutscene())
		{
			yield return StopCombat(BrideRiaState.VICTORY);
			// If combat could not be stopped, the routine leaves without completing the task or
			// stopping the mission.
			if (!successStopCombat) yield break;

			waypoint1.Deactivate();
			yield return WaitForIdle();
			TaskComplete();
			IgCamera.i.AddThread(new IgCameraLookAt(waypoint1) & new IgCameraZoom(.6f));
			yield return this.StartExtendedCoroutine(FinalDialog());
		}
		StopMission();
	}

	private IEnumerator OnAllDie()
	{
		using (new Cutscene(ignoresTargetUnits: true))
		{
			yield return StopCombat(BrideRiaState.VICTORY);
			if (!successStopCombat) yield break;

			yield return WaitForIdle();
			yield return Wait(1f);
			yield return Blackout(true);
			// The team may be anywhere when the last enemy dies, so the screen is blacked out
			// while the camera snaps to the waypoint and the team is placed in its zone.
			waypoint1.Deactivate();
			Camera(new IgCameraLookAt(waypoint1, 0f) & new IgCameraZoom(.6f, 0f));
			PlaceTeamAtZone(waypoint1.zone);
			yield return Wait(1f);
			yield return Blackout(false);
			TaskComplete();
			yield return this.StartExtendedCoroutine(FinalDialog());
		}
		StopMission();
	}

	private IEnumerator FinalDialog()
	{
		// Units stop aiming and face the waypoint so the final dialog plays with everyone turned
		// the same way.
		foreach (IgUnit u in alivePlayerUnits)
		{
			u.StopAiming();
			u.FaceTarget(waypoint1.transform.position);
		}
		
		if (CheckRandomDialogRegim())
		{
			yield return RandomSkipableDialog("mex1_dialog2");
		}
		else
		{
			yield return SkipableDialog(
				new Phrase(roseDlg, IgLocTag.DLG_MEX_MISISON_1_06),
				new Phrase(sunnyDlg, IgLocTag.DLG_MEX_MISISON_1_07),
				new Phrase(bucketDlg, IgLocTag.DLG_MEX_MISISON_1_08),
				new Phrase(teddyDlg, IgLocTag.DLG_MEX_MISISON_1_09),
				new Phrase(cactusDlg, IgLocTag.DLG_MEX_MISISON_1_10)
			);
		}
	}
}
