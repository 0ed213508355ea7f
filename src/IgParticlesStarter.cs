/*
 * Animation event receivers that start, stop, or stop and clear particle systems. If the event has
 * an object reference, ProcessParticles plays a clone of that object's particle system and does
 * not run the action. Otherwise the string parameter picks child systems by name, ignoring case,
 * or all of them with "*", and runs the action on each.
 */
using UnityEngine;
using System;

public class IgParticlesStarter : MonoBehaviour
{
	#region Fields
	public bool activateObjectOnStart = false;
	#endregion

    #region Methods
	public void StartParticles(AnimationEvent animEvent)
	{
        ProcessParticles(animEvent, e =>
            {
                // Activates the system's object and its children first, and calls Activate on
                // every IgAutoDestructParticles anywhere under this object, including inactive
                // ones.
                if (activateObjectOnStart)
				{
					Util.SetActiveRecursivelySafe(e.gameObject, true);
					foreach (IgAutoDestructParticles deleteScript in gameObject.GetComponentsInChildren<IgAutoDestructParticles>(true))
					{
						deleteScript.Activate();
					}
				}
                e.Play();
            });
	}
	
	
	public void StopParticles(AnimationEvent animEvent)
	{
        ProcessParticles(animEvent, e=>
        {
            e.Stop();
        });
	}
    
    public void StopAndClearParticles(AnimationEvent animEvent)
	{
        ProcessParticles(animEvent, (e) =>
        {
            e.Stop();
            e.Clear();
		});
	}
	
	private void ProcessParticles(AnimationEvent animEvent, Action<ParticleSystem> action)
	{
		ParticleSystem part = null;
		
		if (animEvent.objectReferenceParameter != null)
		{
			if (animEvent.objectReferenceParameter is ParticleSystem)
			{
				part = (ParticleSystem)animEvent.objectReferenceParameter;
			}
            else if (animEvent.objectReferenceParameter is GameObject)
            {
                part = ((GameObject)animEvent.objectReferenceParameter).GetComponent<ParticleSystem>();
            }
            else if (animEvent.objectReferenceParameter is MonoBehaviour)
            {
                part = ((MonoBehaviour)animEvent.objectReferenceParameter).GetComponent<ParticleSystem>();
            }
			
			if (part != null)
			{			
				// Only the instantiated copy is played; the referenced system itself is left
				// untouched.
				ParticleSystem clone = (ParticleSystem)(GameObject.Instantiate(part));
				if (clone != null)
				{
					clone.Play();
				}
			}
		}
		else if (!string.IsNullOrEmpty(animEvent.stringParameter))
		{
			// Passing true includes inactive children, so systems on disabled objects can still be
			// matched.
			foreach (ParticleSystem eff in this.gameObject.GetComponentsInChildren<ParticleSystem>(true))
			{
				if (animEvent.stringParameter == "*" || 
                    animEvent.stringParameter.Equals(eff.name, StringComparison.InvariantCultureIgnoreCase))
				{
					action(eff);
				}			
			}
		}
    }
    #endregion
}
