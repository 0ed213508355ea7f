using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Loads the effect prefabs that units spawn during combat once, so they are in memory before
/// the first hit.
/// </summary>
public static class IgPreload
{
	static readonly List<Object> loaded = new List<Object>();

	public static void Instantiate()
	{
		if (loaded.Count > 0)
			return;
		foreach (string path in IgUnit.GetResourcesForPreload())
		{
			Object obj = Resources.Load(path);
			if (obj != null)
				loaded.Add(obj);
		}
	}
}
