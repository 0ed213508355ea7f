using UnityEngine;

/// <summary>
/// Disables game object on start, useful for convenient prefab creation.
/// </summary>
[AddComponentMenu("IG/FX/Disable On Start")]
public class IgDisableOnStart : MonoBehaviour {
    bool started = false;

    void Start() {
        // Guards against running a second time.
        if (started) {
            return;
        }
        started = true;
        gameObject.SetActiveRecursivelySafe(false);
    }
}
