/*
 * Keeps one static set of lights that reach the character layer, shared by all instances. Each
 * component registers its Light in Awake only if the culling mask includes layer 8 (bit value
 * 256), and removes the light again in OnDestroy.
 */
using UnityEngine;
using System.Collections.Generic;

[AddComponentMenu("IG/Character Light Registrator")]
public class IgCharacterLightRegistrator : MonoBehaviour
{
    private const int CharacterLayer = 8;

    private static readonly HashSet<Light> characterLightsStorage = new HashSet<Light>();
    public static HashSet<Light> characterLights { get { return characterLightsStorage; } }

	void Awake()
	{
		var light = GetComponent<Light>();
		
		if (light == null) 
		{
			Debug.LogWarning("Not found light at " + gameObject.name);
			return;	
		}
		else if ((light.cullingMask & (1 << CharacterLayer)) == 0)
		{
			Debug.LogWarning("No character light at " + gameObject.name);
			return;
		}
		else if (characterLightsStorage.Contains(light)) return;
		else characterLightsStorage.Add(light);
	}

	void OnDestroy()
	{
		var light = GetComponent<Light>();

        if (!characterLightsStorage.Contains(light))     return;
		else characterLightsStorage.Remove(light);
	}
}
