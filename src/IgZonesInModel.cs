/*
 * Holds a public array of IgUnit.SkillZone entries on a game object, with no logic of its own.
 */
using UnityEngine;

public class IgZonesInModel : MonoBehaviour {
	public IgUnit.SkillZone [] skillZones;
}
