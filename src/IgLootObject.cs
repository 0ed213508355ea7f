using UnityEngine;

/// <summary>
/// The object of a dropped loot on the field.
/// </summary>
public class IgLootObject : MonoBehaviour
{
	// Where the money popup flies out from; null: the loot's position.
	public Transform flyoutPos;

	/// <summary>
	/// Makes the loot prefab (a resource path) at pos; null when it doesn't load.
	/// </summary>
	public static IgLootObject Create(string prefab, Vector3 pos)
	{
		GameObject res = Resources.Load(prefab) as GameObject;
		if (res == null)
			return null;
		GameObject go = (GameObject)Object.Instantiate(res, pos, Quaternion.identity);
		IgLootObject o = go.GetComponent<IgLootObject>();
		if (o == null)
			o = go.AddComponent<IgLootObject>();
		return o;
	}
}
