/*
 * Scripts a boss-hunt mission. At start it collects the units named Boss_1 to Boss_3, plays the
 * intro dialog, shows the living bosses with the camera and starts combat. Each death checks
 * whether every collected boss is dead. When they are, a victory cutscene buries the bodies and
 * plays the closing dialog, then the mission stops.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class MEX_Mission_2 : IgMissionScript
{
	[Serialize] private IgUnit[] bosses;

	public override IEnumerator OnMissionStart()
	{
		IgCombatUI.instance.HideCounterPanel(this);
		// Bosses are matched by exact name. If none match, the array is empty, so All in
		// OnGameEvent is true on the first death and the mission ends.
		bosses = IgUnit.units.Where(x => x.name == "Boss_1" || x.name == "Boss_2" || x.name == "Boss_3").ToArray();

		using (new Cutscene())
		{
			if (CheckRandomDialogRegim())
			{
				yield return RandomSkipableDialog("mex2_dialog1");
			}
			else
			{
				yield return SkipableDialog(
					new Phrase(banditFatDlg, IgLocTag.DLG_MEX_MISISON_2_01),
					new Phrase(roseDlg, IgLocTag.DLG_MEX_MISISON_2_02),
					new Phrase(cactusDlg, IgLocTag.DLG_MEX_MISISON_2_03),
					new Phrase(teddyDlg, IgLocTag.DLG_MEX_MISISON_2_04)
				);
			}
			
			ShowTask(IgLocTag.TASK_MEX_MISSION_2_01, "ShowBosses");
			yield return ShowBosses();
		}

		StartCombat();
	}

	private IEnumerator ShowBosses()
	{
		Vector3[] points = bosses.Where(x => x.alive).Select(x => x.position).ToArray();
		// With no living bosses the camera step is skipped rather than given an empty point list.
		if(points.Length == 0) yield break;
		yield return IgCameraUtils.ShowGroupPoints(points);
	}

	public override void OnGameEvent(BrideRiaEvent.Death e)
	{
		base.OnGameEvent(e);
		if (bosses.All(x => x.dead))
		{
			Exec(Final());
		}
	}

	private IEnumerator Final()
	{
		using (new Cutscene(ignoresTargetUnits: true))
		{
			yield return StopCombat(BrideRiaState.VICTORY);
			// If stopping combat failed, the task is not completed and the mission keeps running.
			if (!successStopCombat) yield break;
			TaskComplete();
			yield return WaitForIdle();
			BrideRia.i.BuryAllDeadBodies();
			yield return WaitForIdle();
			yield return Wait(1f);
			
			foreach (IgUnit u in alivePlayerUnits)
				u.StopAiming();

			if (CheckRandomDialogRegim())
			{
				yield return RandomSkipableDialog("mex2_dialog2");
			}
			else
			{
				yield return SkipableDialog(
					new Phrase(cactusDlg, IgLocTag.DLG_MEX_MISISON_2_05),
					new Phrase(teddyDlg, IgLocTag.DLG_MEX_MISISON_2_06),
					new Phrase(roseDlg, IgLocTag.DLG_MEX_MISISON_2_07),
					new Phrase(sunnyDlg, IgLocTag.DLG_MEX_MISISON_2_08),
					new Phrase(bucketDlg, IgLocTag.DLG_MEX_MISISON_2_09)
				);
			}
		}
		StopMission();
	}
}
