/*
 * Shows the AP that will remain after the active Team1 ally moves along the current path, at the
 * furthest reachable node. The text and anchor point are recomputed only when IgModTag reports a
 * change to the ally or path, but the screen position follows the camera every frame.
 */
using UnityEngine;

public class IgUnitMoveCostUI : MonoBehaviour
{
	public GameObject sign;
	public SpriteText value;
	public Vector3 worldOffset;

	private IgModTag unitTag;
	private IgModTag pathTag;
	private Vector3 point;

	public void Show(bool show) {
		if (!show) {
			gameObject.SetActiveRecursivelySafe(false);
		}
		else {
			gameObject.SetActiveSafe(true);
			UpdateRequired();
		}
	}
	
	void LateUpdate() {
		if (Camera.main == null) {
			return;
		}
		var combat = IgSingletonMonoBehaviour<IgCombat>.instance;
		var combatUI = IgSingletonMonoBehaviour<IgCombatUI>.instance;
		var activeAlly = combat.activeAlly;
		var path = combatUI.activePath;
		
		bool update = unitTag.Update(activeAlly);
		// pathTag.Update is called first, so both tags refresh every frame.
		update = pathTag.Update(path) || update;
		
		if (activeAlly != null && activeAlly.alive && activeAlly.side == IgUnit.Side.Team1 && !activeAlly.IsBusy() && path.path != null 
				&& path.path.Length > 1 && path.stepsAvailable > 0) {
			if (update) {
				// The node reached after stepsAvailable steps. For example, ap 10, moveCost 2 and
				// 3 steps show 4.
				int offsetId = path.path[path.stepsAvailable];
				int cost = activeAlly.moveCost * path.stepsAvailable;
				value.Text = (activeAlly.ap - cost).ToString();
				point = IgSingletonMonoBehaviour<BrideRia>.instance.graph.GetNodePosition(offsetId) + Vector3.up * worldOffset.y;
				sign.SetActiveRecursivelySafe(true);
			}
			var right = Camera.main.camera.transform.right;
			// A horizontal direction perpendicular to the camera's right. worldOffset x and z
			// therefore follow the camera's facing on the ground plane.
			var forward = Vector3.Cross(right, Vector3.up);
			transform.localPosition = combatUI.WorldToUISpace(point + right * worldOffset.x + forward * worldOffset.z, transform.localPosition.z);
		}
		else if (update) {
			sign.SetActiveRecursivelySafe(false);
		}
	}

	/// <summary>
	/// Resets both tags to IgModTag.zero. Show(true) calls this before the next LateUpdate.
	/// </summary>
	public void UpdateRequired() {
		unitTag = IgModTag.zero;
		pathTag = IgModTag.zero;
	}
}
