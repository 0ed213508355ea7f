/*
 * Lets MonoBehaviour and GameObject call IgUtils and Util helpers as extension methods; most
 * MonoBehaviour forms pass their gameObject on. The component lookups here are built on
 * IgUtils.FindRecursively with a FindAction callback, or read GetComponents directly. FindChild
 * and GetComponentIfExist return null for a null object.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// Utils Extensions
/// </summary>
public static class IgUtilsExtensions
{
	// Recursively apply given renderable state to all mesh and skinned mesh components
	public static void SetRenderableRecursively(this MonoBehaviour behaviour, bool enabled)
	{
		IgUtils.SetRenderableRecursively(behaviour.gameObject, enabled);
	}

	// Recursively apply given renderable state to all mesh and skinned mesh components
	public static void SetRenderableFalseRecursively(this MonoBehaviour behaviour)
	{
		IgUtils.SetRenderableRecursively(behaviour.gameObject, false);
	}

	// Recursively apply given renderable state to all mesh and skinned mesh components
	public static void SetRenderableRecursively(this GameObject behaviour, bool enabled)
	{
		IgUtils.SetRenderableRecursively(behaviour, enabled);
	}

	// Recursively apply given renderable state to all mesh and skinned mesh components
	public static void SetRenderableFalseRecursively(this GameObject behaviour)
	{
		IgUtils.SetRenderableRecursively(behaviour, false);
	}

	public static void SetActiveRecursivelySafe(this MonoBehaviour obj, bool act)
	{
		// Forwards to Util rather than IgUtils.
		Util.SetActiveRecursivelySafe(obj.gameObject, act);
	}

	public static void SetActiveChildrenRecursively(this MonoBehaviour obj, bool act)
	{
		// Passes the behaviour itself, not its gameObject, so the IgUtils overload for the
		// behaviour's type is chosen.
		IgUtils.SetActiveChildrenRecursively(obj, act);
	}

	public static void SetActiveChildrenRecursively(this GameObject obj, bool act)
	{
		IgUtils.SetActiveChildrenRecursively(obj, act);
	}

	public static void ForeachChildren(this MonoBehaviour obj, IgUtils.ForeachAction action)
	{
		IgUtils.ForeachChildren(obj.gameObject, action);
	}

	public static void ForeachChildren(this GameObject obj, IgUtils.ForeachAction action)
	{
		IgUtils.ForeachChildren(obj, action);
	}

	public static void ForeachChildrenRecursively(this MonoBehaviour obj, IgUtils.ForeachAction action)
	{
		IgUtils.ForeachChildrenRecursively(obj.gameObject, action);
	}

	public static void ForeachChildrenRecursively(this GameObject obj, IgUtils.ForeachAction action)
	{
		IgUtils.ForeachChildrenRecursively(obj, action);
	}

	public static void ForeachRecursively(this MonoBehaviour obj, IgUtils.ForeachAction action)
	{
		IgUtils.ForeachRecursively(obj.gameObject, action);
	}

	public static void ForeachRecursively(this GameObject obj, IgUtils.ForeachAction action)
	{
		IgUtils.ForeachRecursively(obj, action);
	}

	public static bool FindChildren(this MonoBehaviour obj, IgUtils.FindAction action)
	{
		return IgUtils.FindChildren(obj.gameObject, action);
	}

	public static bool FindChildren(this GameObject obj, IgUtils.FindAction action)
	{
		return IgUtils.FindChildren(obj, action);
	}

	public static bool FindRecursively(this MonoBehaviour obj, IgUtils.FindAction action)
	{
		return IgUtils.FindRecursively(obj.gameObject, action);
	}

	public static bool FindRecursively(this GameObject obj, IgUtils.FindAction action)
	{
		return IgUtils.FindRecursively(obj, action);
	}

	public static GameObject FindChild(this GameObject obj, string name)
	{
		if (obj != null)
		{
			// Transform.Find searches direct children by name, and a "/"-separated path reaches
			// deeper ones.
			Transform child = obj.transform.Find(name);
			if (child != null)
			{
				return child.gameObject;
			}
		}

		return null;
	}

	public static T GetComponentRecursively<T>(this GameObject obj) where T : Component
	{
		T comp = null;
		Type t = typeof(T);
		// The callback stores each match in comp and returns true. comp therefore holds the last
		// match the callback saw, or null if there was none.
		IgUtils.FindRecursively(obj, delegate(GameObject o)
		{
			if (o.GetComponent(t) != null)
			{
				comp = o.GetComponent<T>();
				return true;
			}

			return false;
		});
		return comp;
	}

	public static T[] GetComponentsRecursively<T>(this GameObject obj) where T : Component
	{
		var result = new List<T>();
		// The callback returns false for every object, and Unity's bool conversion skips missing
		// components, so result collects one component from each object the traversal visits.
		IgUtils.FindRecursively(obj, o =>
		{
			var component = o.GetComponent<T>();
			if (component)
			{
				result.Add(component);
			}

			return false;
		});
		return result.ToArray();
	}

	public static string FullMessage(this Exception e)
	{
		// A null TargetSite concatenates as empty, giving " : message", then a newline and the
		// trace.
		return e.TargetSite + " : " + e.Message + "\n" + e.StackTrace;
	}

	/// <summary>
	/// T may be any class or interface. Components are tried in GetComponents order with an as
	/// cast, and the first match wins. Unity's == also treats a destroyed obj as null.
	/// </summary>
	public static T GetComponentIfExist<T>(this GameObject obj) where T : class
	{
		if (obj == null)
		{
			return null;
		}

		Component[] cc = obj.GetComponents<Component>();
		if (cc == null)
		{
			return null;
		}

		foreach (Component c in cc)
		{
			T t = c as T;
			if (t != null)
			{
				return t;
			}
		}

		return null;
	}

	public static T GetComponentIfExist<T>(this MonoBehaviour behaviour) where T : class
	{
		if (behaviour == null)
		{
			return null;
		}

		return GetComponentIfExist<T>(behaviour.gameObject);
	}
}
