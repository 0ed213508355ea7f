// Replaces the save-game serializer's "Radical" scene-graph helpers: add a copy of a template under a parent,
// move an object under another keeping its local placement, and name an object by its path.
using System.Collections.Generic;
using UnityEngine;

public static class Radical
{
	/// <summary>A copy of template placed under parent with the template's local position, rotation and scale.</summary>
	public static GameObject AddChild(this GameObject parent, Transform template)
	{
		var go = (GameObject)Object.Instantiate(template.gameObject);
		Place(go.transform, parent.transform, template.localPosition, template.localRotation, template.localScale);
		return go;
	}

	public static void SetParent(this GameObject child, GameObject parent)
	{
		SetParent(child.transform, parent.transform);
	}

	public static void SetParent(this Transform child, GameObject parent)
	{
		SetParent(child, parent.transform);
	}

	public static void SetParent(this Transform child, Transform parent)
	{
		Place(child, parent, child.localPosition, child.localRotation, child.localScale);
	}

	static void Place(Transform t, Transform parent, Vector3 position, Quaternion rotation, Vector3 scale)
	{
		t.parent = parent;
		t.localPosition = position;
		t.localRotation = rotation;
		t.localScale = scale;
	}

	/// <summary>The object's path from its root, names joined by '/'.</summary>
	public static string GetFullName(this GameObject go)
	{
		var names = new List<string>();
		for (Transform t = go.transform; t != null; t = t.parent)
			names.Insert(0, t.name);
		return string.Join("/", names);
	}
}
