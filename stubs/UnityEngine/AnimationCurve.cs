// Part of the stand-in for the Unity engine: keyframed curves, evaluated as Hermite splines and held at the ends.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public struct Keyframe
	{
		public Keyframe(float time, float value)
		{
			this.time = time;
			this.value = value;
			inTangent = 0f;
			outTangent = 0f;
		}

		public Keyframe(float time, float value, float inTangent, float outTangent)
		{
			this.time = time;
			this.value = value;
			this.inTangent = inTangent;
			this.outTangent = outTangent;
		}

		public float time { get; set; }
		public float value { get; set; }
		public float inTangent { get; set; }
		public float outTangent { get; set; }
	}

	public class AnimationCurve
	{
		List<Keyframe> keyList = new List<Keyframe>();

		public AnimationCurve(params Keyframe[] keys)
		{
			this.keys = keys;
		}

		// Keys are kept sorted by time.
		public Keyframe[] keys
		{
			get { return keyList.ToArray(); }
			set
			{
				keyList = new List<Keyframe>(value ?? new Keyframe[0]);
				keyList.Sort((a, b) => a.time.CompareTo(b.time));
			}
		}

		public int length { get { return keyList.Count; } }

		public Keyframe this[int index] { get { return keyList[index]; } }

		public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
		{
			return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
		}

		// Replaces the key; returns its index once the keys are sorted again.
		public int MoveKey(int index, Keyframe key)
		{
			keyList.RemoveAt(index);
			int i = 0;
			while (i < keyList.Count && keyList[i].time < key.time)
				i++;
			keyList.Insert(i, key);
			return i;
		}

		// Both tangents take the weighted blend of the slopes to the neighbouring keys.
		public void SmoothTangents(int index, float weight)
		{
			Keyframe k = keyList[index];
			float? before = null, after = null;
			if (index > 0)
			{
				Keyframe p = keyList[index - 1];
				if (k.time > p.time)
					before = (k.value - p.value) / (k.time - p.time);
			}
			if (index + 1 < keyList.Count)
			{
				Keyframe n = keyList[index + 1];
				if (n.time > k.time)
					after = (n.value - k.value) / (n.time - k.time);
			}
			float slope;
			if (before.HasValue && after.HasValue)
				slope = before.Value * (1f - weight) + after.Value * weight;
			else
				slope = before ?? after ?? 0f;
			k.inTangent = slope;
			k.outTangent = slope;
			keyList[index] = k;
		}

		public float Evaluate(float time)
		{
			int count = keyList.Count;
			if (count == 0)
				return 0f;
			if (time <= keyList[0].time)
				return keyList[0].value;
			if (time >= keyList[count - 1].time)
				return keyList[count - 1].value;
			int i = 1;
			while (keyList[i].time < time)
				i++;
			Keyframe a = keyList[i - 1], b = keyList[i];
			float dt = b.time - a.time;
			if (dt <= 0f)
				return b.value;
			float s = (time - a.time) / dt;
			float s2 = s * s, s3 = s2 * s;
			return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * dt * a.outTangent
				+ (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * dt * b.inTangent;
		}
	}
}
