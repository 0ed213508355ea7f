/*
 * Holds inspector data with no methods: grid coordinates, a unit id, perception state, hide flag,
 * draw colour and difficulty.
 */
using Ag;
using LORROTEC.FendeTia.Ai.Units;
using UnityEngine;

public class IgUnitsVisibilitySelector : MonoBehaviour
{
	public IgCoord[] coords;
	public string unitId;
	public PerceptionState ps;
	public bool hide;
	public Color drawColor = new Color(1,1,1,0.5f);

	public IgMissionDifficulty diff = IgMissionDifficulty.HARD;
}
