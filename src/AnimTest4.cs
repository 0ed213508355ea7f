/*
 * Test mission: a second in, it starts combat and schedules SaveGame 0.1 seconds later. After five
 * more seconds it shows a line for chr inside a cutscene and completes the task.
 */
using UnityEngine;
using System.Collections;

public class AnimTest4 : IgMissionScript
{
    private string chr = "CHA_Assault_1";

    //--------------------------------------------------------------------------
    public override IEnumerator OnMissionStart()
    {
        yield return Wait (1.0f);
        StartCombat ();

        // Invoke looks up SaveGame by its name string, so renaming that method breaks this call
        // with no compile error.
        Invoke ("SaveGame", 0.1f);

        yield return Wait (5.0f);

        using (new Cutscene (true))
        {
            yield return Dialog (chr, new IgLocalizationTag ("AAAAAAAAAA!"));
            yield return Wait (1.0f);

            TaskComplete ();
        }
    }

    //--------------------------------------------------------------------------
    private void SaveGame()
    {
        BrideRia.DebugSaveGame ();
        Dialog (chr, new IgLocalizationTag ("Game saved!"));
    }
}
