using UnityEngine;
using System;

/// <summary>
/// Singleton класс наследуемый от MonoBehaviour
/// </summary>
public class IgSingletonMonoBehaviourAuto<T> : MonoBehaviour
	where T : MonoBehaviour
{
	private static T _instance = null;
    /// <summary>
    /// After the instance is destroyed in play mode, i returns null instead of creating a new
    /// object.
    /// </summary>
    private static bool _destroyed = false;

    /// <summary>
    /// Синглтон создан?
    /// </summary>
    public static bool isInstantiated
    {
        // Does not create anything.
        get { return _instance as IgSingletonMonoBehaviourAuto<T> != null; }
    }
	
	/// <summary>
	/// Ссылка на синглтон
	/// </summary>
	public static T i
	{
		get
		{
			Instantiate();
			return _instance;
		}
	}

    /// <summary>
    /// Создает экземпляр в случае отсутствия его в сцене
    /// </summary>
    public static void Instantiate()
    {
        if (_instance == null)
        {
            // In edit mode recreation is always allowed.
            if (!_destroyed || !Application.isPlaying)
            {
                // An existing T in the scene is reused before a new object is made.
                _instance = GameObject.FindObjectOfType(typeof(T)) as T;
                _destroyed = false;
                if (_instance == null)
                {
                    GameObject instance_gameObject = new GameObject();
                    instance_gameObject.name = typeof(T).Name;

                    _instance = instance_gameObject.AddComponent(typeof(T)) as T;
                }
            }
        }
    }

    /// <summary>
    /// Экивалент i
    /// </summary>
    public static T instance
    {
        get { return i; }
    }

    /// <summary>
    /// Функция Awake класса. В случае переопредиления в классе наследнике необходимо вызывать из его функций
    /// </summary>
    virtual public bool Awake()
    {
		// The first registered instance wins. A later one destroys its whole GameObject, including
		// other components on it.
		IgSingletonMonoBehaviourAuto<T> thisInstance = _instance as IgSingletonMonoBehaviourAuto<T>;
		
		if (thisInstance != null && thisInstance != this)
        {
            GameObject.DestroyImmediate(gameObject);
            Debug.Log("Second instance of '" + typeof(T) + "' detected!");
            return false;
        }

        _instance = GetComponent(typeof(T)) as T;
        // Throws if the found T does not derive from this base.
        if (_instance as IgSingletonMonoBehaviourAuto<T> == null)
            throw new Exception("WTF?!");
        return true;
    }

    /// <summary>
    /// Функция OnDestroy класса. В случае переопредиления в классе наследнике необходимо вызывать из его функций
    /// </summary>
    virtual public void OnDestroy()
    {
        var s = _instance as IgSingletonMonoBehaviourAuto<T>;
        // Only the registered instance clears the reference. Destroying a duplicate leaves it in
        // place.
        if(s == this)
        {
            _instance = null;
            _destroyed = true;
        }
    }
}
