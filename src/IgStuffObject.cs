using UnityEngine;

public class IgStuffObject : MonoBehaviour
{
	void Start()
	{
		// Deactivates this object and all of its children as soon as it starts.
		Util.SetActiveRecursivelySafe(gameObject, false);
	}
}
