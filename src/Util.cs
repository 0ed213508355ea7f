using UnityEngine;

/// <summary>
/// Activation helpers that take a null object, and the tag that marks objects kept across level
/// loads.
/// </summary>
public static class Util
{
	/// <summary>
	/// IgMission.ClearLevel leaves root objects with this tag alone.
	/// </summary>
	public const string dontDestroyOnLoadTag = "DontDestroyOnLoad";

	public static void SetActiveSafe(this GameObject obj, bool active)
	{
		if (obj != null)
			obj.SetActive(active);
	}

	/// <summary>
	/// Sets the object and every object below it.
	/// </summary>
	public static void SetActiveRecursivelySafe(this GameObject obj, bool active)
	{
		if (obj == null)
			return;
		obj.SetActive(active);
		foreach (Transform child in obj.transform)
			SetActiveRecursivelySafe(child.gameObject, active);
	}

	/// <summary>
	/// The object's own flag; false for null.
	/// </summary>
	public static bool IsActiveSafe(this GameObject obj)
	{
		return obj != null && obj.activeSelf;
	}

	/// <summary>
	/// Like GetComponentInChildren, but inactive objects are searched too.
	/// </summary>
	public static T GetComponentInChildrenSafe<T>(this GameObject obj) where T : Component
	{
		return obj != null ? obj.GetComponentRecursively<T>() : null;
	}

	/// <summary>
	/// Keeps the object across level loads and tags it so.
	/// </summary>
	public static void DontDestroyOnLoad(GameObject obj)
	{
		Object.DontDestroyOnLoad(obj);
		obj.tag = dontDestroyOnLoadTag;
	}

	/// <summary>
	/// The object's path from its root, "Root/Child/Object".
	/// </summary>
	public static string GetRootName(GameObject obj)
	{
		string name = obj.name;
		for (Transform t = obj.transform.parent; t != null; t = t.parent)
			name = t.name + "/" + name;
		return name;
	}

	public static void LogStackTrace()
	{
		Debug.Log(new System.Diagnostics.StackTrace(1, true).ToString());
	}

	public static void OpenURL(string url)
	{
		Application.OpenURL(url);
	}
}
