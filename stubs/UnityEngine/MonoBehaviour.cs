// Part of the stand-in for the Unity engine: the base of the game's scripts (coroutines, Invoke).
using System.Collections;

namespace UnityEngine
{
	public class MonoBehaviour : Behaviour
	{
		internal bool awoken;
		internal bool started;
		internal bool live;

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			return Engine.StartCoroutine(this, routine, null);
		}

		public Coroutine StartCoroutine(string methodName)
		{
			return StartCoroutine(methodName, null);
		}

		public Coroutine StartCoroutine(string methodName, object value)
		{
			IEnumerator routine = Engine.CallMethod(this, methodName, value) as IEnumerator;
			if (routine == null)
				return null;
			return Engine.StartCoroutine(this, routine, methodName);
		}

		public void StopCoroutine(string methodName)
		{
			Engine.StopCoroutines(this, methodName);
		}

		public void StopAllCoroutines()
		{
			Engine.StopCoroutines(this, null);
		}

		public void Invoke(string methodName, float time)
		{
			Engine.AddInvoke(this, methodName, time);
		}

		public void CancelInvoke(string methodName)
		{
			Engine.CancelInvoke(this, methodName);
		}

		public static void print(object message)
		{
			Debug.Log(message);
		}
	}
}
