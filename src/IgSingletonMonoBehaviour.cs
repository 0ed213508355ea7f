using UnityEngine;
using System;

/// <summary>
/// Singleton of an object placed in the scene. Unlike IgSingletonMonoBehaviourAuto it never
/// creates an instance: i finds the one in the scene or gives null.
/// </summary>
public class IgSingletonMonoBehaviour<T> : IgSingletonBase
	where T : MonoBehaviour
{
	private static T _instance = null;

	/// <summary>
	/// Is the singleton registered? Does not search the scene.
	/// </summary>
	public static bool isInstantiated
	{
		get { return _instance as IgSingletonMonoBehaviour<T> != null; }
	}

	/// <summary>
	/// The registered instance; an instance in the scene whose Awake has not run yet is found.
	/// </summary>
	public static T i
	{
		get
		{
			if (_instance == null)
				_instance = GameObject.FindObjectOfType(typeof(T)) as T;
			return _instance;
		}
	}

	/// <summary>
	/// Equivalent of i
	/// </summary>
	public static T instance
	{
		get { return i; }
	}

	/// <summary>
	/// Registers the instance. A subclass that overrides it must call it; false means this is a
	/// second instance and its GameObject is destroyed.
	/// </summary>
	virtual public bool Awake()
	{
		IgSingletonMonoBehaviour<T> thisInstance = _instance as IgSingletonMonoBehaviour<T>;

		if (thisInstance != null && thisInstance != this)
		{
			GameObject.DestroyImmediate(gameObject);
			Debug.Log("Second instance of '" + typeof(T) + "' detected!");
			return false;
		}

		_instance = GetComponent(typeof(T)) as T;
		return true;
	}

	/// <summary>
	/// Clears the registration. A subclass that overrides it must call it.
	/// </summary>
	virtual public void OnDestroy()
	{
		// Only the registered instance clears the reference.
		if (_instance as IgSingletonMonoBehaviour<T> == this)
			_instance = null;
	}
}
