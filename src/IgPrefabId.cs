using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Marks a prefab and its copies with one id, so the live copy of a prefab can be found.
/// </summary>
public class IgPrefabId : MonoBehaviour
{
	public string id;

	static readonly List<IgPrefabId> instances = new List<IgPrefabId>();

	void Awake()
	{
		instances.Add(this);
	}

	void OnDestroy()
	{
		instances.Remove(this);
	}

	/// <summary>
	/// The component of the same type on the live object with the id of the one prefabComponent
	/// is on, or null when there is none. A prefab is never awake, so it is never found.
	/// </summary>
	public static T GetInstance<T>(T prefabComponent) where T : Component
	{
		if (prefabComponent == null)
			return null;
		IgPrefabId prefabId = prefabComponent.GetComponent<IgPrefabId>();
		if (prefabId == null)
			return null;
		foreach (IgPrefabId inst in instances)
		{
			if (inst != null && inst.id == prefabId.id)
			{
				T comp = inst.GetComponent(prefabComponent.GetType()) as T;
				if (comp != null)
					return comp;
			}
		}
		return null;
	}
}
