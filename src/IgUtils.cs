using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Helpers for arrays kept in ref fields (a null array counts as empty and is created on append),
/// for object trees, parsing and effects.
/// </summary>
public static class IgUtils
{
	public delegate void ForeachAction(GameObject obj);
	/// <summary>
	/// True stops the search.
	/// </summary>
	public delegate bool FindAction(GameObject obj);
	/// <summary>
	/// False keeps the walk out of the object's children.
	/// </summary>
	public delegate bool EnumerateAction(GameObject obj);

	//--------------------------------------------------------------------------------------------
	// Arrays

	/// <summary>
	/// Appends the items; returns the index of the first.
	/// </summary>
	public static int ArrayAppend<T>(ref T[] array, params T[] items)
	{
		int index = array != null ? array.Length : 0;
		Array.Resize(ref array, index + items.Length);
		Array.Copy(items, 0, array, index, items.Length);
		return index;
	}

	/// <summary>
	/// Appends the item unless the array holds it; returns its index.
	/// </summary>
	public static int ArrayAppendUnique<T>(ref T[] array, T item)
	{
		int index = array != null ? Array.IndexOf(array, item) : -1;
		return index != -1 ? index : ArrayAppend(ref array, item);
	}

	public static void ArrayAppendUnique<T>(ref T[] array, T[] items)
	{
		if (items == null)
			return;
		foreach (T item in items)
			ArrayAppendUnique(ref array, item);
	}

	public static int ArrayPush<T>(ref T[] array, T item)
	{
		return ArrayAppend(ref array, item);
	}

	public static void ArrayPushFront<T>(ref T[] array, T item)
	{
		int count = array != null ? array.Length : 0;
		T[] result = new T[count + 1];
		result[0] = item;
		if (count > 0)
			Array.Copy(array, 0, result, 1, count);
		array = result;
	}

	/// <summary>
	/// Sets the item at index, growing the array to reach it.
	/// </summary>
	public static void ArraySetAt<T>(ref T[] array, T item, int index)
	{
		ArrayGrow(ref array, index + 1);
		array[index] = item;
	}

	/// <summary>
	/// Makes the array at least size long; true if it grew.
	/// </summary>
	public static bool ArrayGrow<T>(ref T[] array, int size)
	{
		if (array != null && array.Length >= size)
			return false;
		Array.Resize(ref array, size);
		return true;
	}

	/// <summary>
	/// Removes the first such item; true if there was one.
	/// </summary>
	public static bool ArrayRemove<T>(ref T[] array, T item)
	{
		int index = array != null ? Array.IndexOf(array, item) : -1;
		if (index == -1)
			return false;
		ArrayRemoveAt(ref array, index);
		return true;
	}

	public static void ArrayRemoveAt<T>(ref T[] array, int index)
	{
		T[] result = new T[array.Length - 1];
		Array.Copy(array, 0, result, 0, index);
		Array.Copy(array, index + 1, result, index, array.Length - index - 1);
		array = result;
	}

	/// <summary>
	/// Removes every item that matches; true if any did.
	/// </summary>
	public static bool ArrayRemoveIf<T>(ref T[] array, Predicate<T> match)
	{
		if (array == null)
			return false;
		T[] result = Array.FindAll(array, x => !match(x));
		bool removed = result.Length != array.Length;
		array = result;
		return removed;
	}

	/// <summary>
	/// Puts value in place of every item that matches; true if any did.
	/// </summary>
	public static bool ArrayReplaceIf<T>(T[] array, Predicate<T> match, T value)
	{
		bool replaced = false;
		for (int i = 0; i < array.Length; i++)
		{
			if (match(array[i]))
			{
				array[i] = value;
				replaced = true;
			}
		}
		return replaced;
	}

	public static T[] ArrayClone<T>(T[] array)
	{
		return array != null ? (T[])array.Clone() : null;
	}

	public static bool ArrayContains<T>(T[] array, T item)
	{
		return array != null && Array.IndexOf(array, item) != -1;
	}

	public static int ArrayGetIndexOf<T>(T[] array, T item)
	{
		return array != null ? Array.IndexOf(array, item) : -1;
	}

	/// <summary>
	/// Same length and equal items; two null arrays are equal.
	/// </summary>
	public static bool ArrayCompare<T>(T[] a, T[] b)
	{
		if (a == null || b == null)
			return a == b;
		if (a.Length != b.Length)
			return false;
		EqualityComparer<T> cmp = EqualityComparer<T>.Default;
		for (int i = 0; i < a.Length; i++)
			if (!cmp.Equals(a[i], b[i]))
				return false;
		return true;
	}

	/// <summary>
	/// Null, empty, or holding only null (or empty strings).
	/// </summary>
	public static bool IsArrayNone<T>(T[] array)
	{
		if (array == null)
			return true;
		foreach (T item in array)
		{
			object o = item;
			if (o != null && !(o is string && ((string)o).Length == 0))
				return false;
		}
		return true;
	}

	public static void ArrayFill<T>(ref T[] array, T value)
	{
		for (int i = 0; i < array.Length; i++)
			array[i] = value;
	}

	public static void ArrayFill<T>(T[] array, int offset, int count, T value)
	{
		for (int i = offset; i < offset + count; i++)
			array[i] = value;
	}

	public static void ArraySwap<T>(T[] array, int i, int j)
	{
		T t = array[i];
		array[i] = array[j];
		array[j] = t;
	}

	public static void ArrayShuffle<T>(ref T[] array)
	{
		if (array != null)
			ArrayShuffle(ref array, 0, array.Length - 1);
	}

	/// <summary>
	/// Shuffles the items from first to last, both included.
	/// </summary>
	public static void ArrayShuffle<T>(ref T[] array, int first, int last)
	{
		for (int i = last; i > first; i--)
			ArraySwap(array, i, UnityEngine.Random.Range(first, i + 1));
	}

	/// <summary>
	/// The items from first to last, both included.
	/// </summary>
	public static T[] ArraySlice<T>(T[] array, int first, int last)
	{
		int count = Math.Max(0, last - first + 1);
		T[] result = new T[count];
		Array.Copy(array, first, result, 0, count);
		return result;
	}

	/// <summary>
	/// The items that match.
	/// </summary>
	public static T[] ArraySlice<T>(this T[] array, Predicate<T> match)
	{
		return Array.FindAll(array, match);
	}

	/// <summary>
	/// What select makes of each item that matches.
	/// </summary>
	public static TOut[] ArraySlice<TOut, TIn>(this TIn[] array, Predicate<TIn> match, Func<TIn, TOut> select)
	{
		var result = new List<TOut>();
		foreach (TIn item in array)
			if (match(item))
				result.Add(select(item));
		return result.ToArray();
	}

	/// <summary>
	/// Index of the first least item; -1 for an empty array.
	/// </summary>
	public static int ArrayMinIndex<T>(this T[] array, Comparison<T> compare)
	{
		int min = -1;
		for (int i = 0; i < array.Length; i++)
			if (min == -1 || compare(array[i], array[min]) < 0)
				min = i;
		return min;
	}

	/// <summary>
	/// Indexes of all least items by the first comparison, the ties narrowed by each next one.
	/// </summary>
	public static int[] ArrayMinIndexes<T>(this T[] array, params Comparison<T>[] compares)
	{
		var indexes = new List<int>();
		for (int i = 0; i < array.Length; i++)
			indexes.Add(i);
		foreach (Comparison<T> compare in compares)
		{
			var least = new List<int>();
			foreach (int i in indexes)
			{
				int c = least.Count == 0 ? -1 : compare(array[i], array[least[0]]);
				if (c < 0)
					least.Clear();
				if (c <= 0)
					least.Add(i);
			}
			indexes = least;
		}
		return indexes.ToArray();
	}

	/// <summary>
	/// The two items farthest apart.
	/// </summary>
	public static void ArrayDiameterIndexes<T>(T[] array, out int first, out int second, Func<T, T, int> distance)
	{
		first = 0;
		second = 0;
		int max = -1;
		for (int i = 0; i < array.Length; i++)
		{
			for (int j = i + 1; j < array.Length; j++)
			{
				int d = distance(array[i], array[j]);
				if (d > max)
				{
					max = d;
					first = i;
					second = j;
				}
			}
		}
	}

	/// <summary>
	/// True if map of any item of b is in a.
	/// </summary>
	public static bool ArrayIntersection<T>(T[] a, T[] b, IEqualityComparer<T> comparer, ActionR<T, T> map)
	{
		var set = new HashSet<T>(a, comparer);
		foreach (T item in b)
			if (set.Contains(map(item)))
				return true;
		return false;
	}

	public static void Swap<T>(ref T a, ref T b)
	{
		T t = a;
		a = b;
		b = t;
	}

	public static int EnumValuesCount<TEnum>()
	{
		return Enum.GetValues(typeof(TEnum)).Length;
	}

	//--------------------------------------------------------------------------------------------
	// Vectors

	public static Vector2 To2D(this Vector3 v)
	{
		return new Vector2(v.x, v.z);
	}

	public static Vector3 To3D(Vector2 v)
	{
		return To3D(v, 0f);
	}

	public static Vector3 To3D(Vector2 v, float y)
	{
		return new Vector3(v.x, y, v.y);
	}

	/// <summary>
	/// The mean position of the objects.
	/// </summary>
	public static Vector3 Middle(params Component[] objs)
	{
		Vector3 sum = Vector3.zero;
		foreach (Component c in objs)
			sum += c.transform.position;
		return objs.Length > 0 ? sum / objs.Length : sum;
	}

	public static Vector3 MiddleArray<T>(T[] objs) where T : Component
	{
		return Middle(objs);
	}

	//--------------------------------------------------------------------------------------------
	// Objects

	public static void SafeDestroy<T>(ref T obj) where T : Object
	{
		if (obj != null)
			Object.Destroy(obj);
		obj = null;
	}

	public static void SafeDestroyImmediate<T>(ref T obj) where T : Object
	{
		if (obj != null)
			Object.DestroyImmediate(obj);
		obj = null;
	}

	public static GameObject InstantiatePrefab(string path)
	{
		return InstantiatePrefab(path, null);
	}

	/// <summary>
	/// A copy of the prefab at path under Resources; null if there is none. A null name keeps the
	/// copy's own.
	/// </summary>
	public static GameObject InstantiatePrefab(string path, string name)
	{
		GameObject prefab = Resources.Load(path) as GameObject;
		if (prefab == null)
			return null;
		GameObject obj = Object.Instantiate(prefab) as GameObject;
		if (name != null)
			obj.name = name;
		return obj;
	}

	public static GameObject InstantiatePrefab(string path, string name, GameObject parent)
	{
		return InstantiatePrefab(path, name, parent, true);
	}

	/// <summary>
	/// resetLocal puts the copy where the prefab lies relative to the parent; otherwise it keeps
	/// its place in the world.
	/// </summary>
	public static GameObject InstantiatePrefab(string path, string name, GameObject parent, bool resetLocal)
	{
		GameObject obj = InstantiatePrefab(path, name);
		if (obj == null || parent == null)
			return obj;
		Vector3 pos = obj.transform.localPosition;
		Quaternion rot = obj.transform.localRotation;
		Vector3 scale = obj.transform.localScale;
		obj.transform.parent = parent.transform;
		if (resetLocal)
		{
			obj.transform.localPosition = pos;
			obj.transform.localRotation = rot;
			obj.transform.localScale = scale;
		}
		return obj;
	}

	public static GameObject InstantiatePrefabAtPosition(string path, string name, Vector3 position, Quaternion rotation)
	{
		GameObject obj = InstantiatePrefab(path, name);
		if (obj != null)
		{
			obj.transform.position = position;
			obj.transform.rotation = rotation;
		}
		return obj;
	}

	static GameObject[] Children(GameObject obj)
	{
		// Taken first, so an action may destroy or move a child.
		var children = new List<GameObject>();
		foreach (Transform child in obj.transform)
			children.Add(child.gameObject);
		return children.ToArray();
	}

	/// <summary>
	/// The object with that name in the tree of root, root included; null if none.
	/// </summary>
	public static Transform FindTransform(string name, Transform root)
	{
		if (root == null)
			return null;
		if (root.name == name)
			return root;
		foreach (Transform child in root)
		{
			Transform found = FindTransform(name, child);
			if (found != null)
				return found;
		}
		return null;
	}

	public static GameObject FindGameObject(string name, Transform root)
	{
		Transform found = FindTransform(name, root);
		return found != null ? found.gameObject : null;
	}

	/// <summary>
	/// Calls action on the object and all below it until it gives true; true if it did.
	/// </summary>
	public static bool FindRecursively(GameObject obj, FindAction action)
	{
		if (action(obj))
			return true;
		foreach (GameObject child in Children(obj))
			if (FindRecursively(child, action))
				return true;
		return false;
	}

	/// <summary>
	/// As FindRecursively over the direct children only.
	/// </summary>
	public static bool FindChildren(GameObject obj, FindAction action)
	{
		foreach (GameObject child in Children(obj))
			if (action(child))
				return true;
		return false;
	}

	public static void ForeachRecursively(GameObject obj, ForeachAction action)
	{
		action(obj);
		ForeachChildrenRecursively(obj, action);
	}

	public static void ForeachChildren(GameObject obj, ForeachAction action)
	{
		foreach (GameObject child in Children(obj))
			action(child);
	}

	/// <summary>
	/// Everything below the object, not the object.
	/// </summary>
	public static void ForeachChildrenRecursively(GameObject obj, ForeachAction action)
	{
		foreach (GameObject child in Children(obj))
			ForeachRecursively(child, action);
	}

	/// <summary>
	/// Calls action on the object, and goes on into its children when it gives true.
	/// </summary>
	public static void Enumerate(GameObject obj, EnumerateAction action)
	{
		if (!action(obj))
			return;
		foreach (GameObject child in Children(obj))
			Enumerate(child, action);
	}

	/// <summary>
	/// Switches the renderers of the object and all below it.
	/// </summary>
	public static void SetRenderableRecursively(GameObject obj, bool enabled)
	{
		if (obj == null)
			return;
		ForeachRecursively(obj, o =>
		{
			if (o.renderer != null)
				o.renderer.enabled = enabled;
		});
	}

	/// <summary>
	/// Sets everything below the object, not the object.
	/// </summary>
	public static void SetActiveChildrenRecursively(GameObject obj, bool active)
	{
		foreach (GameObject child in Children(obj))
			Util.SetActiveRecursivelySafe(child, active);
	}

	public static void SetActiveChildrenRecursively(MonoBehaviour obj, bool active)
	{
		SetActiveChildrenRecursively(obj.gameObject, active);
	}

	/// <summary>
	/// Moves the default animation, or the named one, to its end.
	/// </summary>
	public static void SetEndOfAnimation(GameObject obj)
	{
		Animation anim = obj.animation;
		if (anim != null && anim.clip != null)
			SetEndOfAnimation(obj, anim.clip.name);
	}

	public static void SetEndOfAnimation(GameObject obj, string name)
	{
		Animation anim = obj.animation;
		if (anim == null || anim[name] == null)
			return;
		AnimationState state = anim[name];
		state.enabled = true;
		state.time = state.length;
		anim.Sample();
	}

	//--------------------------------------------------------------------------------------------
	// Effects

	static Quaternion LookRotation(Vector3 dir)
	{
		return dir.sqrMagnitude > 0f ? Quaternion.LookRotation(dir) : Quaternion.identity;
	}

	/// <summary>
	/// A particle effect at pos facing dir; it goes when its particles end.
	/// </summary>
	public static GameObject PlayParticleEffect(MonoBehaviour owner, string prefab, string name, Vector3 pos, Vector3 dir)
	{
		GameObject obj = InstantiatePrefabAtPosition(prefab, name, pos, LookRotation(dir));
		if (obj != null)
			owner.StartCoroutine(DestroyWhenParticlesEnds(obj, true));
		return obj;
	}

	/// <summary>
	/// As above for an effect that falls to the ground: it faces dir turned level, away from
	/// source.
	/// </summary>
	public static GameObject PlayParticleEffect(MonoBehaviour owner, string prefab, string name, Vector3 pos, Vector3 dir, Vector3 source)
	{
		Vector3 level = pos - source;
		level.y = 0f;
		return PlayParticleEffect(owner, prefab, name, pos, level.sqrMagnitude > 0f ? level : dir);
	}

	/// <summary>
	/// A mesh effect at pos facing dir; it goes after lifetime seconds.
	/// </summary>
	public static GameObject PlayGeometricEffect(IgUnit unit, string prefab, string name, Vector3 pos, Vector3 dir, float lifetime)
	{
		GameObject obj = InstantiatePrefabAtPosition(prefab, name, pos, LookRotation(dir));
		if (obj != null)
			Object.Destroy(obj, lifetime);
		return obj;
	}

	static bool ParticlesAlive(GameObject obj, bool childs)
	{
		if (childs)
		{
			foreach (ParticleSystem ps in obj.GetComponentsInChildren<ParticleSystem>(true))
				if (ps.IsAlive())
					return true;
			return false;
		}
		return obj.particleSystem != null && obj.particleSystem.IsAlive();
	}

	static bool AnimationsPlaying(GameObject obj, bool childs)
	{
		if (childs)
		{
			foreach (Animation a in obj.GetComponentsInChildren<Animation>(true))
				if (a.isPlaying)
					return true;
			return false;
		}
		return obj.animation != null && obj.animation.isPlaying;
	}

	/// <summary>
	/// Destroys the object once its particles (and those below it, with childs) end.
	/// </summary>
	public static IEnumerator DestroyWhenParticlesEnds(GameObject obj, bool childs)
	{
		while (obj != null && ParticlesAlive(obj, childs))
			yield return null;
		if (obj != null)
			Object.Destroy(obj);
	}

	public static IEnumerator DestroyWhenParticlesAndAnimationsEnds(GameObject obj)
	{
		return DestroyWhenParticlesAndAnimationsEnds(obj, true, true);
	}

	public static IEnumerator DestroyWhenParticlesAndAnimationsEnds(GameObject obj, bool childsParticles, bool childsAnimations)
	{
		while (obj != null && (ParticlesAlive(obj, childsParticles) || AnimationsPlaying(obj, childsAnimations)))
			yield return null;
		if (obj != null)
			Object.Destroy(obj);
	}

	//--------------------------------------------------------------------------------------------
	// Other

	/// <summary>
	/// Invariant culture; a string that is no number gives 0.
	/// </summary>
	public static int ParseInt(string s)
	{
		int v;
		return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
	}

	public static float ParseFloat(string s)
	{
		float v;
		return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f;
	}

	/// <summary>
	/// "true" in any case, or a number other than 0.
	/// </summary>
	public static bool ParseBool(string s)
	{
		bool b;
		if (bool.TryParse(s, out b))
			return b;
		return ParseInt(s) != 0;
	}

	/// <summary>
	/// A regex for a pattern with * and ?; null when the pattern has neither.
	/// </summary>
	public static Regex MakeWildcard(string pattern, bool caseSensitive)
	{
		if (pattern.IndexOf('*') == -1 && pattern.IndexOf('?') == -1)
			return null;
		string re = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
		return new Regex(re, caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
	}

	/// <summary>
	/// Compares the calendar days only.
	/// </summary>
	public static int CompareDateTimeOffset(DateTimeOffset a, DateTimeOffset b)
	{
		return a.Date.CompareTo(b.Date);
	}

	public static string MakeUUID()
	{
		return Guid.NewGuid().ToString();
	}

	public static void LogDebug(string message)
	{
		Debug.Log(message);
	}

	/// <summary>
	/// There is no system message box here; the message goes to the log.
	/// </summary>
	public static void SystemMessageBoxOK(string title, string message)
	{
		Debug.LogWarning(title + ": " + message);
	}

	/// <summary>
	/// Bytes of the texture at 4 bytes a pixel.
	/// </summary>
	public static int CalculateTextureSizeBytes(Texture texture)
	{
		return texture.width * texture.height * 4;
	}

	static float lastRealTime = 0f;
	static int lastFrame = -1;
	static float lastStep = 0f;

	/// <summary>
	/// Real seconds since the last frame, the same for every call within a frame; it runs while
	/// game time is scaled or paused. 0 when it was not called in the frame before.
	/// </summary>
	public static float RealTimeStep()
	{
		if (Time.frameCount != lastFrame)
		{
			float now = Time.realtimeSinceStartup;
			lastStep = lastFrame == Time.frameCount - 1 ? now - lastRealTime : 0f;
			lastRealTime = now;
			lastFrame = Time.frameCount;
		}
		return lastStep;
	}
}
