/*
 * Relays Unity animation events to code. A clip event can name the private Event method, and that
 * method forwards the AnimationEvent to every handler added through Subscribe. PlayFX plays a
 * named child's particle systems and fires a camera explosion effect when the child has one.
 */
using System;
using UnityEngine;

[AddComponentMenu("IG/Animation Event Handler")]
public class IgAnimationEventHandler : MonoBehaviour
{
    public event Action<AnimationEvent> onEvent;

    public static void Subscribe(GameObject obj, Action<AnimationEvent> e)
    {
        if (obj == null) return;
        IgAnimationEventHandler t = obj.GetComponent<IgAnimationEventHandler>();
        // Subscribe does nothing when the object is missing or has no handler component, so
        // callers get no error and no events.
        if (t == null) return;
        t.onEvent += e;
    }

    public static void PlayFX(GameObject obj, string fx)
    {
        if (obj == null) return;
        GameObject f = obj.FindChild(fx);
        if (f == null) return;
        f.transform.particleSystem.Play(true);
        IgCameraFxExplosion c = f.GetComponentIfExist<IgCameraFxExplosion>();
        if (c != null) c.Fire();
    }

    private void Event(AnimationEvent animEvent)
    {
        if (onEvent != null) onEvent(animEvent);
    }
}
