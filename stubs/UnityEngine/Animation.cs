// Part of the stand-in for the Unity engine: legacy Animation. Clips come with the art, which isn't here, and
// nothing adds one, so an animation has no state: Play answers false, isPlaying false, and no state is found.
using System.Collections;

namespace UnityEngine
{
	/// <summary>
	/// Legacy Animation that keeps no clips or states: lookups give null, the clip count is 0, Play
	/// and both playing checks give false, enumeration is empty, and the other calls do nothing.
	/// </summary>
	public enum WrapMode
	{
		Default = 0,
		Once = 1,
		Loop = 2,
		ClampForever = 8
	}

	public enum PlayMode
	{
		StopAll = 4
	}

	public enum AnimationPlayMode
	{
		Queue = 1
	}

	public enum AnimationCullingType
	{
		AlwaysAnimate = 0,
		BasedOnRenderers = 1
	}

	public class TrackedReference
	{
		/// <summary>
		/// In this stub, any non-null reference counts as true. Unity's version also becomes false
		/// once the engine-side state behind the reference is gone.
		/// </summary>
		public static implicit operator bool(TrackedReference exists)
		{
			return !ReferenceEquals(exists, null);
		}
	}

	public class AnimationClip : Object
	{
		// Set where the clip is made (no curves are kept).
		public float length { get; set; }
	}

	public sealed class AnimationEvent
	{
		public string functionName { get; set; }
		public string stringParameter { get; set; }
		public float floatParameter { get; set; }
		public int intParameter { get; set; }
		public Object objectReferenceParameter { get; set; }
		public float time { get; set; }
		public AnimationState animationState { get; internal set; }
	}

	// Never made: an animation has no states.
	public sealed class AnimationState : TrackedReference
	{
		public string name { get; set; }
		public bool enabled { get; set; }
		public float time { get; set; }
		public float speed { get; set; }
		public float weight { get; set; }
		public int layer { get; set; }
		public WrapMode wrapMode { get; set; }
		public float length { get; private set; }
		public float normalizedTime { get; set; }

		public void AddMixingTransform(Transform mix)
		{
		}

		public void RemoveMixingTransform(Transform mix)
		{
		}
	}

	public sealed class Animation : Behaviour, IEnumerable
	{
		public AnimationClip clip { get; set; }

		public AnimationCullingType cullingType { get; set; }

		public AnimationState this[string name]
		{
			get { return null; }
		}

		public AnimationClip GetClip(string name)
		{
			return null;
		}

		public int GetClipCount()
		{
			return 0;
		}

		public bool isPlaying
		{
			get { return false; }
		}

		public bool IsPlaying(string name)
		{
			return false;
		}

		public bool Play()
		{
			return false;
		}

		public bool Play(string animation)
		{
			return false;
		}

		public bool Play(string animation, AnimationPlayMode mode)
		{
			return false;
		}

		public AnimationState PlayQueued(string animation)
		{
			return null;
		}

		public void CrossFade(string animation, float fadeLength)
		{
		}

		public void CrossFade(string animation, float fadeLength, PlayMode mode)
		{
		}

		public AnimationState CrossFadeQueued(string animation, float fadeLength)
		{
			return null;
		}

		public void Blend(string animation, float targetWeight, float fadeLength)
		{
		}

		public void Stop()
		{
		}

		public void Stop(string name)
		{
		}

		public void Rewind()
		{
		}

		public void Sample()
		{
		}

		public IEnumerator GetEnumerator()
		{
			return new AnimationState[0].GetEnumerator();
		}
	}
}
