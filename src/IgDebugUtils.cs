/*
 * Holds two scene test behaviours. DebugLoadGame calls BrideRia.DebugLoadGame on Start when
 * BrideRia.DebugCheckGame returns true. IgAnimationTest has buttons that call PlayHit with no hit
 * clip or a named one, using the slider value as the hit delay in seconds.
 */
using UnityEngine;
using System;

public class DebugLoadGame : MonoBehaviour
{
	void Start()
	{
		if (BrideRia.DebugCheckGame())
		{
			BrideRia.DebugLoadGame();
		}
	}
}

public class IgAnimationTest : MonoBehaviour
{
	void OnGUI()
	{
		if (GUILayout.Button("No Hit"))
		{
			PlayHit(string.Empty);
		}

		hitOffsetTime = GUILayout.HorizontalSlider(hitOffsetTime, 0, 1);
		GUILayout.Label("Hit offest (0 - 1 seconds)");

		if (GUILayout.Button("Hit Single"))
		{
			PlayHit("hit_single");
		}

		if (GUILayout.Button("Hit Multiple"))
		{
			PlayHit("hit_multiple");
		}
	}

	void PlayHit(string name)
	{
		Animation anim = null;
		if (anim == null)
		{
			Debug.LogWarning("No animation");
			return;
		}

		if (anim["primary"] == null)
		{
			Debug.LogWarning("No animation primary");
			return;
		}

		if (anim["aim"] == null)
		{
			Debug.LogWarning("No animation aim");
			return;
		}

		// An empty name means no hit clip, so only primary and aim are required.
		if (name != string.Empty && anim[name] == null)
		{
			Debug.LogWarning("No animation " + name);
			return;
		}

		// StopAll stops other clips and aim is queued to follow. The hit clip is blended in toward
		// weight 0.5 after the slider's delay.
		anim.CrossFade("primary", 0.2f, PlayMode.StopAll);
		if (name != string.Empty)
			StartCoroutine(HitBlend(anim, name, hitOffsetTime));
		anim.CrossFadeQueued("aim", 0.2f);
	}

	System.Collections.IEnumerator HitBlend(Animation anim, string name, float time)
	{
		yield return new WaitForSeconds(time);
		if (name != string.Empty)
		{
			anim.Blend(name, 0.5f, 0.2f);
		}
	}

	float hitOffsetTime = 0.0f;
}
