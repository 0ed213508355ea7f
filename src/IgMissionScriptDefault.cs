/*
 * Ends the mission in defeat when a death is the last ally's, otherwise in victory when it is the
 * last enemy's, and hides the task and counter panels at mission start.
 */
#define ENABLE_LOG

public class IgMissionScriptDefault : IgMissionScript {

	public override void OnGameEvent(BrideRiaEvent.Death e) {
		if (IsLastAllyDied(e.victim)) {
			DefaultMissionEnd(BrideRiaState.DEFEAT);
		} else if (IsLastEnemyDied(e.victim)) {
			DefaultMissionEnd(BrideRiaState.VICTORY);
		}
	}

	public override System.Collections.IEnumerator OnMissionStart() {
		IgCombatUI.instance.HideTaskPanel(this);
		IgCombatUI.instance.HideCounterPanel(this);
		return base.OnMissionStart();
	}

}
