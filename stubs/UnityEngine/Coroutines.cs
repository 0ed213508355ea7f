// Part of the stand-in for the Unity engine: coroutines and what they may wait for.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class YieldInstruction
	{
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;

		public WaitForSeconds(float seconds)
		{
			this.seconds = seconds;
		}
	}

	public sealed class WaitForEndOfFrame : YieldInstruction
	{
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal readonly MonoBehaviour owner;
		internal readonly string methodName;
		internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		internal bool done;
		internal object waitFor;
		int waitFrame;
		float waitUntil;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
		{
			this.owner = owner;
			this.methodName = methodName;
			stack.Push(routine);
		}

		internal void Wait(object y)
		{
			waitFor = y;
			waitFrame = Time.frameCount;
			WaitForSeconds w = y as WaitForSeconds;
			waitUntil = w != null ? Time.time + w.seconds : 0f;
		}

		// Whether the coroutine goes on in this frame's update pass; null and anything unknown wait one frame.
		internal bool ReadyInUpdate()
		{
			if (!owner)
				return false;
			if (waitFor is WaitForEndOfFrame)
				return false;
			Coroutine c = waitFor as Coroutine;
			if (c != null)
				return c.done;
			AsyncOperation op = waitFor as AsyncOperation;
			if (op != null)
				return op.isDone;
			WWW www = waitFor as WWW;
			if (www != null)
				return www.isDone;
			if (waitFrame >= Time.frameCount)
				return false;
			return !(waitFor is WaitForSeconds) || Time.time >= waitUntil;
		}
	}

	public class AsyncOperation : YieldInstruction
	{
		public bool isDone { get; internal set; }

		// Stops at 0.9 while activation is held back, as in the engine.
		public float progress { get; internal set; } = 0.9f;

		public bool allowSceneActivation { get; set; } = true;
	}
}
