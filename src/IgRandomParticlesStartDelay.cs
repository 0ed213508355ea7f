/*
 * On Awake, gives every particle system on this object and its active children a random start
 * delay between min and max, then plays the system on this object.
 */
using UnityEngine;

public class IgRandomParticlesStartDelay : MonoBehaviour
{
	public float min = 0f;
	public float max = 1f;
	
	private void Awake()
	{
		foreach (ParticleSystem part in this.gameObject.GetComponentsInChildren<ParticleSystem>()) 
		{
			part.startDelay = UnityEngine.Random.Range(min, max);
		}
		
		this.gameObject.GetComponent<ParticleSystem>().Play();
	}
}
