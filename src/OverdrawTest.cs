/*
 * When the mission starts, every material slot of each renderer outside the GUI layer gets
 * testMaterial, with the slot count kept. Combat then starts, and the coroutine returns null
 * instead of yielding anything.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class OverdrawTest : IgMissionScript
{
	public Material testMaterial;

	public override IEnumerator OnMissionStart()
	{
		var guiLayer = LayerMask.NameToLayer("GUI");
		var renderers = (Renderer[])FindObjectsOfType(typeof(Renderer));
		
		foreach(var r in renderers)
		{
			if(r.gameObject.layer != guiLayer)
			{
				var sm = new Material[r.sharedMaterials.Length];
				for(int i = 0; i < sm.Length; i++)
				{
					sm[i] = testMaterial;
				}
				r.sharedMaterials = sm;
			}
		}
		IgMissionScript.StartCombat();
		return null;
	}
}
