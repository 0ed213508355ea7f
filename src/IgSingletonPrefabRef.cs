/*
 * Prefab reference that reuses an existing singleton object instead of spawning a duplicate,
 * instantiating the prefab only when none is found.
 */
using UnityEngine;

//класс синглетонов
[AddComponentMenu("IG/Singleton Prefab Reference")]
public class IgSingletonPrefabRef : IgPrefabRef 
{
    public IgSingletonBase singleton;
    #region IgPrefabRef override methods

    protected override GameObject CreateInstance() 
    {
		// Prefabs carrying IgPrefabId resolve through IgPrefabId.GetInstance; others use a scene
		// search on the singleton's runtime type.
		if (prefab.GetComponent<IgPrefabId>() != null)
		{
			IgSingletonBase instance = IgPrefabId.GetInstance<IgSingletonBase>(singleton);
			if (instance != null)
				return instance.gameObject;
		}
		else
		{
			IgSingletonBase instance = (IgSingletonBase) GameObject.FindObjectOfType(singleton.GetType());
			if (instance != null)
				return instance.gameObject;
		}

        return Instantiate(prefab, transform.position, transform.rotation) as GameObject;
    }

    #endregion
}
