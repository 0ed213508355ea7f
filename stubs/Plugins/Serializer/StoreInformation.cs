// Replaces the save-game serializer's StoreInformation, UniqueIdentifier and SaveGameManager components: an object
// with StoreInformation belongs to the level save, found again by its UniqueIdentifier.Id; one made from a prefab
// is rebuilt from it by the prefab's identity.
using System;
using System.Collections.Generic;
using UnityEngine;

public class UniqueIdentifier : MonoBehaviour
{
	/// <summary>Every live identifier, the level save's list of objects.</summary>
	internal static readonly List<UniqueIdentifier> All = new List<UniqueIdentifier>();

	[SerializeField]
	string _id;

	/// <summary>The prefab asset this object was made from: the asset's name when it was saved. Copies keep it,
	/// whatever they are named.</summary>
	[SerializeField]
	internal string prefabId;

	/// <summary>A stable id, made once; a copy of an object gets its own.</summary>
	public string Id
	{
		get
		{
			if (string.IsNullOrEmpty(_id))
				_id = Guid.NewGuid().ToString();
			Register();
			return _id;
		}
		set
		{
			_id = value;
			Register();
		}
	}

	protected virtual void Awake()
	{
		if (!string.IsNullOrEmpty(_id) && All.Exists(x => x != this && x && x._id == _id))
			_id = null;
		Register();
	}

	// The editor names a prefab asset's root as it saves it.
	void OnValidate()
	{
		if (transform.parent == null && string.IsNullOrEmpty(prefabId))
			prefabId = name;
	}

	protected virtual void OnDestroy()
	{
		All.Remove(this);
	}

	void Register()
	{
		if (!All.Contains(this))
			All.Add(this);
	}
}

public class StoreInformation : UniqueIdentifier
{
	/// <summary>False: only the components named through AddComponent are saved.</summary>
	public bool StoreAllComponents = true;

	public List<string> Components = new List<string>();

	public void AddComponent(Type type)
	{
		if (!Components.Contains(type.FullName))
			Components.Add(type.FullName);
	}

	/// <summary>The game's scripts on this object that the level save writes.</summary>
	internal IEnumerable<Component> StoredComponents()
	{
		foreach (MonoBehaviour c in GetComponents<MonoBehaviour>())
		{
			if (c is UniqueIdentifier || c.GetType().Assembly == typeof(MonoBehaviour).Assembly)
				continue;
			if (StoreAllComponents || Components.Contains(c.GetType().FullName))
				yield return c;
		}
	}
}

/// <summary>Marks the object that runs the save system in a level.</summary>
public class SaveGameManager : MonoBehaviour
{
}
