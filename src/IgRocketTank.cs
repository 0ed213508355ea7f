using System.Collections;
using UnityEngine;

/// <summary>
/// A rocket tank on rails: when its switch is used it runs along its cells and kills whoever
/// stands on them.
/// </summary>
public class IgRocketTank : MonoBehaviour
{
	// Squads that the ride alarms, and the cells of the rails.
	public string[] squads;
	public IgCoord[] coords;

	// The ends of the rails; forward runs from start to end.
	public Transform start;
	public Transform end;
	public float speed = 10f;

	// Units killed by the last ride: [0] the player's, [1] the others.
	public int[] victims = new int[2];

	public IEnumerator Move(bool forward)
	{
		victims = new int[2];
		Vector3 from = forward ? start.position : end.position;
		Vector3 to = forward ? end.position : start.position;
		float len = Vector3.Distance(from, to);
		float t = 0f;
		while (t < len)
		{
			t += speed * Time.deltaTime;
			transform.position = Vector3.Lerp(from, to, Mathf.Clamp01(len > 0f ? t / len : 1f));
			yield return null;
		}
		transform.position = to;

		BrideRia bria = IgSingletonMonoBehaviour<BrideRia>.i;
		IgCombat combat = IgSingletonMonoBehaviour<IgCombat>.i;
		foreach (IgCoord c in coords)
		{
			IgUnit u = bria.FindUnitInCell(c);
			if (u == null || !u.alive)
				continue;
			++victims[System.Array.IndexOf(combat.playerTeam, u) >= 0 ? 0 : 1];
			u.Kill(IgUnit.DieReason.Tank);
		}
	}
}
