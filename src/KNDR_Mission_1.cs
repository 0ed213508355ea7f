/*
 * On mission start it hides the counter panel and plays an intro cutscene, with either a random
 * dialog or a fixed five-phrase exchange. It then shows the first task and starts combat. Every
 * death event goes to the base handler; once the last enemy dies, Final stops combat with a
 * victory, completes the task, waits for idle, plays a closing dialog chosen the same way and
 * stops the mission.
 */
using UnityEngine;
using System.Collections;

[SaveGameCoroutineSerialize]
public class KNDR_Mission_1 : IgMissionScript
{
    //--------------------------------------------------------------------------
    public override IEnumerator OnMissionStart()
    {
        // Hide counter panel after traning mission
        IgCombatUI.instance.HideCounterPanel(this);

        // Combat starts only after this cutscene's using block has ended.
        using (new Cutscene(false))
        {
            yield return Wait(1);

            // CheckRandomDialogRegim picks between a dialog looked up by key and the scripted
            // phrase list; Final makes the same choice for the closing dialog.
            if (CheckRandomDialogRegim())
            {
                yield return RandomSkipableDialog("kndr1_dialog1");
            }
            else
            {
                yield return SkipableDialog(
                    new Phrase(cactusDlg, IgLocTag.DLG_KNDR_MISSION_1_A_CACTUS),
                    new Phrase(roseDlg,   IgLocTag.DLG_KNDR_MISSION_1_A_ROSE),
                    new Phrase(bucketDlg, IgLocTag.DLG_KNDR_MISSION_1_A_BUCKET),
                    new Phrase(sunnyDlg,  IgLocTag.DLG_KNDR_MISSION_1_A_SUNNY),
                    new Phrase(teddyDlg,  IgLocTag.DLG_KNDR_MISSION_1_A_TEDDY));            
            }

            yield return Wait(1);
            ShowTask(IgLocTag.TASK_KNDR_MISSION_1_01, "ShowEnemies");
        }
        StartCombat();
    }

    //--------------------------------------------------------------------------
    public override void OnGameEvent(BrideRiaEvent.Death e)
    {
        // Base handling runs first, for every death, before the last-enemy check.
        base.OnGameEvent(e);
        if (IsLastEnemyDied(e.victim) == true)
        {
            Exec(Final());
        }
    }

    //--------------------------------------------------------------------------
    private IEnumerator Final()
    {
        using (new Cutscene(true))
        {
            yield return StopCombat(BrideRiaState.VICTORY);
            // If stopping combat did not succeed, Final leaves at once, with no task completion,
            // dialog or StopMission; the cutscene is still disposed on the way out.
            if (!successStopCombat) { yield break; }

            TaskComplete();

            yield return WaitForIdle();
            yield return Wait(1);

            // Aiming stops for every alive player unit before the closing dialog.
            foreach (IgUnit unit in alivePlayerUnits) unit.StopAiming();

            if (CheckRandomDialogRegim())
            {
                yield return RandomSkipableDialog("kndr1_dialog2");
            }
            else
            {
                yield return SkipableDialog(
                    new Phrase(bucketDlg, IgLocTag.DLG_KNDR_MISSION_1_B_BUCKET),
                    new Phrase(sunnyDlg,  IgLocTag.DLG_KNDR_MISSION_1_B_SUNNY),
                    new Phrase(cactusDlg, IgLocTag.DLG_KNDR_MISSION_1_B_CACTUS),
                    new Phrase(roseDlg,   IgLocTag.DLG_KNDR_MISSION_1_B_ROSE),
                    new Phrase(teddyDlg,  IgLocTag.DLG_KNDR_MISSION_1_B_TEDDY));
            }
        }

        // Runs only after the closing cutscene has been disposed.
        StopMission();
    }
}
