/*
 * Destroys its game object once its particle system, children included, stops being alive, or
 * whenever the object is disabled. With disabledOnStart set, the object goes inactive at Start and
 * self-destruction is skipped until Activate clears the flag, re-enables the object and samples
 * liveness again.
 */
using UnityEngine;

[AddComponentMenu("IG/FX/Auto Destruct Particles")]
[RequireComponent(typeof(ParticleSystem))]
public class IgAutoDestructParticles : MonoBehaviour {
    public bool disabledOnStart = false;

    bool alive = false;

    void Start() {
        if (disabledOnStart) {
            gameObject.SetActiveRecursivelySafe(false);
        } else {
            alive = particleSystem.IsAlive(true /* include children */);
        }
    }

    void Update() {
        if (disabledOnStart) {
            return;
        }

        var oldValue = alive;
        alive = particleSystem.IsAlive(true /* include children */);

        // Destruction triggers only on the alive-to-dead transition, so a system that was never
        // alive is not destroyed here.
        if (oldValue && !alive) {
            Destroy(gameObject);
        }
    }

    void OnDisable() {
        // This guard keeps the deactivation done in Start from destroying the object.
        if (disabledOnStart) {
            return;
        }
        Destroy(gameObject);
    }

    public void Activate() {
        disabledOnStart = false;
        gameObject.SetActiveRecursivelySafe(true);
        alive = particleSystem.IsAlive(true /* include children */);
    }
}
