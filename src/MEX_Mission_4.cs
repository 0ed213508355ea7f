/*
 * Runs a mission that opens with a dialog cutscene and task and then starts combat. It ends in
 * victory when the last enemy dies, with a closing dialog before the mission stops.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;

[SaveGameCoroutineSerialize]
public class MEX_Mission_4 : IgMissionScript
{
	
	public override IEnumerator OnMissionStart()
	{
		IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);
		using(new Cutscene())
		{

			if(CheckRandomDialogRegim())
			{
				yield return RandomSkipableDialog("mex4_dialog1");
			}
			else
			{
				yield return SkipableDialog(
										new Phrase(cactusDlg, IgLocTag.DLG_MEX_MISSION_4_A_1),
										new Phrase(teddyDlg, IgLocTag.DLG_MEX_MISSION_4_A_2),
										new Phrase(sunnyDlg, IgLocTag.DLG_MEX_MISSION_4_A_3),
										new Phrase(bucketDlg, IgLocTag.DLG_MEX_MISSION_4_A_4),
										new Phrase(roseDlg, IgLocTag.DLG_MEX_MISSION_4_A_5));
			}

			ShowTask(IgLocTag.TASK_MEX_MISSION_4_01, "ShowEnemies");
		}		
		StartCombat();
	}	

	/// <summary>
	/// The base handler runs first; the victory sequence starts only when the victim is the last
	/// enemy.
	/// </summary>
	public override void OnGameEvent(BrideRiaEvent.Death e)
	{
		base.OnGameEvent(e);

		if(IsLastEnemyDied(e.victim))
			Exec(Final());
	}

	/// <summary>
	/// Exits before TaskComplete and StopMission if StopCombat fails. Otherwise it waits for units
	/// to go idle and stops every living player unit from aiming before the dialog, and StopMission
	/// runs after the cutscene closes.
	/// </summary>
	IEnumerator Final()
	{
		using(new Cutscene(true))
		{
			yield return StopCombat(BrideRiaState.VICTORY);
			if(!successStopCombat)
				yield break;
			TaskComplete();

			yield return WaitForIdle();

			yield return Wait(1f);
			foreach(IgUnit u in alivePlayerUnits)
				u.StopAiming();

			if(CheckRandomDialogRegim())
			{
				yield return RandomSkipableDialog("mex4_dialog2");
			}
			else
			{
				yield return SkipableDialog(
									new Phrase(bucketDlg, IgLocTag.DLG_MEX_MISSION_4_B_1),
									new Phrase(sunnyDlg, IgLocTag.DLG_MEX_MISSION_4_B_2),
									new Phrase(roseDlg, IgLocTag.DLG_MEX_MISSION_4_B_3),
									new Phrase(teddyDlg, IgLocTag.DLG_MEX_MISSION_4_B_4),
									new Phrase(cactusDlg, IgLocTag.DLG_MEX_MISSION_4_B_5));
			}
			
		}		
		StopMission();
	}
}
