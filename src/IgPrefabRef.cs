using UnityEngine;

/// <summary>
/// Puts an instance of a prefab at this object's place when the scene starts.
/// </summary>
public abstract class IgPrefabRef : MonoBehaviour
{
	public GameObject prefab;

	void Awake()
	{
		CreateInstance();
	}

	/// <summary>
	/// A copy of the prefab at this transform.
	/// </summary>
	protected virtual GameObject CreateInstance()
	{
		return Instantiate(prefab, transform.position, transform.rotation) as GameObject;
	}

	/// <summary>
	/// The child with the given name (a path is allowed), or null.
	/// </summary>
	public static GameObject FindChild(GameObject obj, string name)
	{
		return obj.FindChild(name);
	}
}
