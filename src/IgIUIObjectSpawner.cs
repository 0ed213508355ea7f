using UnityEngine;

/// <summary>
/// Puts an instance of a GUI control prefab in its place and passes the control's input on.
/// </summary>
public class IgIUIObjectSpawner : MonoBehaviour
{
	public GameObject prefab;

	// The input helper of the spawned control, when it has one.
	public IgGUIInputHelper helper;

	GameObject spawned;

	public bool Spawned { get { return spawned != null; } }

	protected void Awake()
	{
		if (prefab == null)
			return;
		spawned = (GameObject)Object.Instantiate(prefab);
		spawned.transform.parent = transform;
		spawned.transform.localPosition = Vector3.zero;
		spawned.transform.localRotation = Quaternion.identity;
		if (helper == null)
			helper = spawned.GetComponentInChildren<IgGUIInputHelper>();
		AutoSpriteControlBase control = spawned.GetComponentInChildren<AutoSpriteControlBase>();
		if (control != null)
			control.AddInputDelegate(InputFunction);
	}

	public virtual void InputFunction(ref POINTER_INFO ptr)
	{
	}
}
