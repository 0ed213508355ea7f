/*
 * Handles animation events, invoked by name from clip events, that switch child objects on or off.
 * The child is named by the event's string parameter and found with IgUtils.FindTransform under
 * this transform. ActivateObject can also schedule the object to switch off again after the
 * event's float parameter in seconds. An empty name is ignored, and an unknown name logs a
 * warning.
 */
using UnityEngine;
using System.Collections;

/// <summary>
/// Event callbacks.
/// </summary>
[AddComponentMenu("IG/FX/Animation Objects Control")]
public class IgAnimationObjectsControl : MonoBehaviour {

    void ActivateObject(AnimationEvent animEvent) {
        if (!string.IsNullOrEmpty(animEvent.stringParameter)) {
            var obj = IgUtils.FindTransform(animEvent.stringParameter, transform);
            if (obj) {
                obj.gameObject.SetActiveRecursivelySafe(true);
            } else {
                Debug.LogWarning("ActivateObject : " + name + " : can't find object '" + animEvent.stringParameter + "'");
            }

            // A delay of zero or less leaves the object active until a DeactivateObject event
            // arrives.
            var delay = animEvent.floatParameter;
            if (obj && delay > 0.0f) {
                StartCoroutine(DelayedDeactivateObject(obj.gameObject, delay));
            }
        }
    }

    IEnumerator DelayedDeactivateObject(GameObject go, float duration) {
        yield return new WaitForSeconds(duration);
        // The object may have been destroyed during the wait, so it is checked before it is
        // deactivated.
        if (go != null) {
            go.SetActiveRecursivelySafe(false);
        }
    }

    void DeactivateObject(AnimationEvent animEvent) {
        if (!string.IsNullOrEmpty(animEvent.stringParameter)) {
            var obj = IgUtils.FindTransform(animEvent.stringParameter, transform);
            if (obj) {
                obj.gameObject.SetActiveRecursivelySafe(false);
            } else {
                Debug.LogWarning("DeactivateObject : " + name + " : can't find object '" + animEvent.stringParameter + "'");
            }
        }
    }
}
