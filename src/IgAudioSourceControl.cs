/*
 * Plays and stops AudioSources from animation events. Both handlers pass the event's animation
 * state, string parameter and int parameter to static implementations. These parse the string into
 * a target name and options, find that object under the root, and act on its AudioSource or, when
 * recursive, on every AudioSource beneath it. With autostop, playback is followed by a coroutine
 * that stops the sources once the animation no longer plays.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class IgAudioSourceControl : MonoBehaviour
{
	public void PlayAudioSource(AnimationEvent animEvent)
	{
		PlayAudioSourceImpl(transform, animEvent.animationState, animEvent.stringParameter, animEvent.intParameter);
	}

	public void StopAudioSource(AnimationEvent animEvent)
	{
		StopAudioSourceImpl(transform, animEvent.animationState, animEvent.stringParameter, animEvent.intParameter);
	}

	/// <summary>
	/// Holds the result of parsing one event string; name stays null when parsing fails, and both
	/// callers then return.
	/// </summary>
	class Options
	{
		public string name;
		public bool once;
		public bool recursive;
		public bool autostop;
	}

	/// <summary>
	/// The string is split on single spaces: the first token names the object and later tokens are
	/// flags. "Engine once autostop" with intParameter 0 gives name Engine with once and autostop
	/// set, while a nonzero intParameter turns recursive on even without the token. An empty first
	/// token, as from an empty string or a leading space, leaves name null and logs a warning.
	/// </summary>
	static Options ParseOptions(string funcName, Transform root, AnimationState anim, string stringParameter, int intParameters)
	{
		Options options = new Options();
		options.recursive = intParameters != 0;

		string[] names = stringParameter.Split(' ');
		if (names.Length > 0 && !string.IsNullOrEmpty(names[0]))
		{
			options.name = names[0];
			for (int i = 1; i < names.Length; ++i)
			{
				switch (names[i])
				{
					case "once":
						options.once = true; break;
					case "recursive":
						options.recursive = true; break;
					case "autostop":
						options.autostop = true; break;
					case "":
						break;									// чтобы можно было добавлять/убирать пробелы в конце без последствий
					default:
						Debug.LogWarning(funcName + " : " + root.name + " [" + anim.name + "] : unknown option '" + names[i] + "'");
						break;
				}
			}
		}
		else
			Debug.LogWarning(funcName + " : " + root.name + " [" + anim.name + "] : invalid stringParameter : '" + stringParameter + "'");

		return options;
	}

	public static void PlayAudioSourceImpl(Transform root, AnimationState anim, string stringParameter, int intParameter)
	{
		if (IgSingletonMonoBehaviourAuto<IgAudioManager>.i.disabledSfxSounds)
			return;

		Options options = ParseOptions("PlayAudioSource", root, anim, stringParameter, intParameter);
		if (options.name == null) return;

		// The integer part of normalizedTime counts completed loops, so with once the sound is
		// skipped after the first pass: 1.3 casts to 1 and the method returns.
		if (options.once && (int)anim.normalizedTime >= 1)
			return;

		Transform tr = IgUtils.FindTransform(options.name, root);
		if (tr != null)
		{
			AudioSource[] auSrcs = null;

			if (options.recursive)
				auSrcs = tr.GetComponentsInChildren<AudioSource>();
			else
			{
				AudioSource auSrc = tr.GetComponent<AudioSource>();
				if (auSrc)
					auSrcs = new AudioSource[] { auSrc };
			}

			if (auSrcs != null && auSrcs.Length > 0)
			{
				foreach (AudioSource audioSource in auSrcs)
				{
					audioSource.Stop();
					audioSource.Play();
				}

				if (options.autostop)
				{
					// The coroutine needs a MonoBehaviour host. Any existing one on the root is
					// reused; otherwise a FakeBehaviour is added, and the coroutine destroys it at
					// the end.
					MonoBehaviour beh = root.gameObject.GetComponent<MonoBehaviour>() ?? root.gameObject.AddComponent<FakeBehaviour>();

					// запускаем корутину, которая остановит звук(и), когда кончится анимация
					beh.StartCoroutine(StopAudioWhenAnimationsEnds(beh, anim, auSrcs));
				}
			}
			else
				Debug.LogWarning("PlayAudioSource : " + root.name + " [" + anim.name + "] : object '" + options.name + "' has not AudioSource");
		}
		else
			Debug.LogWarning("PlayAudioSource : " + root.name + " [" + anim.name + "] : can't find object '" + options.name + "'");
	}

	public static void StopAudioSourceImpl(Transform root, AnimationState anim, string stringParameter, int intParameter)
	{
		Options options = ParseOptions("StopAudioSource", root, anim, stringParameter, intParameter);
		if (options.name == null) return;

		Transform tr = IgUtils.FindTransform(options.name, root);
		if (tr != null)
		{
			AudioSource[] auSrcs = null;

			if (options.recursive)
				auSrcs = tr.GetComponentsInChildren<AudioSource>();
			else
			{
				AudioSource auSrc = tr.GetComponent<AudioSource>();
				if (auSrc)
					auSrcs = new AudioSource[] { auSrc };
			}

			if (auSrcs != null && auSrcs.Length > 0)
			{
				foreach (AudioSource audioSource in auSrcs)
				{
					audioSource.Stop();
				}
			}
			else
				Debug.LogWarning("StopAudioSource : " + root.name + " [" + anim.name + "] : object '" + options.name + "' has not AudioSource");
		}
		else
			Debug.LogWarning("StopAudioSource : " + root.name + " [" + anim.name + "] : can't find object '" + options.name + "'");
	}

	/// <summary>
	/// Empty component that only hosts the autostop coroutine; being this type is what lets the
	/// coroutine destroy it.
	/// </summary>
	class FakeBehaviour : MonoBehaviour { }

	/// <summary>
	/// Captures the clip name up front and checks once per second whether the host's animation
	/// still plays it. Afterwards it stops the sources that are still alive and destroys the host
	/// only if it is a FakeBehaviour, leaving reused components in place. The host and the sources
	/// are held through WeakReference wrappers, and IsAlive is checked before each use.
	/// </summary>
	static IEnumerator StopAudioWhenAnimationsEnds(MonoBehaviour behaviour, AnimationState anim, AudioSource[] asrc)
	{
		WeakReference<MonoBehaviour> behaviourWeak = behaviour;

		// слабые ссылки на AudioSource для сигналов
		WeakReference<AudioSource>[] asrcWeak = new WeakReference<AudioSource>[asrc.Length];
		for (int i = 0; i < asrc.Length; i++)
			asrcWeak[i] = asrc[i];

		string animName = anim.name;
		while (behaviourWeak.IsAlive && behaviourWeak.Target.animation.IsPlaying(animName))
			yield return new WaitForSeconds(1f);

		foreach (WeakReference<AudioSource> audioSource in asrc)
			if (audioSource.IsAlive)
				audioSource.Target.Stop();

		if (behaviourWeak.IsAlive && behaviourWeak.Target is FakeBehaviour)
			UnityEngine.Object.DestroyObject(behaviourWeak.Target);
	}

	#region unused methods
	public static void PlayAudioSource(Transform parent, string _name) {
		Transform tr = IgUtils.FindTransform(_name, parent);
		if (tr != null) {
			AudioSource aSrc = tr.GetComponent<AudioSource>();
			if (aSrc != null) {
				aSrc.Play();

			}
		}
	}
	#endregion
}
