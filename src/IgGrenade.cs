/*
 * A thrown grenade. On firing it spawns the explosion prefab, hides its own renderers and runs the
 * task's fire, hit, blood and skill effects. The finish time is the longest of the explosion's
 * particle durations and its animation clip length. Finishing destroys both the explosion and the
 * grenade.
 */
using UnityEngine;

public class IgGrenade : IgThrowableObject 
{
    public GameObject explosion;
    private GameObject explosionInstance;

    public override void OnStart()
	{
	}

	public override void OnFire()
	{
        if (explosion != null)
        {
            explosionInstance = (GameObject) Instantiate(explosion, transform.position, Quaternion.identity);

            // For particles lasting 1.5 and 2.0 and a clip of 1.2, the finish time becomes 2.0.
            float duration = 0;
            foreach (ParticleSystem p in explosionInstance.GetComponentsInChildren<ParticleSystem>(true))
                if (p != null) IgMath.UpdateMax(ref duration, p.duration);

            AnimationClip clip = explosionInstance.animation ? explosionInstance.animation.clip : null;
            if (clip != null) IgMath.UpdateMax(ref duration, clip.length);

            SetTimeToFinish(duration);
        }



        IgUtils.ForeachRecursively(gameObject, o =>
        {
            // Hiding the renderers instead of destroying the object keeps it alive until OnFinish.
            if (o.renderer != null) o.renderer.enabled = false;
        });

		task.EventFire();
        task.PlayHitAnimations();
        task.PlayBloodEffects(IgUnit.DamageType.Explosion);
        task.PlaySkillEffects();
	}

	public override void OnFinish()
	{
		DestroyObject(explosionInstance);
		DestroyObject(gameObject);
	}
}
