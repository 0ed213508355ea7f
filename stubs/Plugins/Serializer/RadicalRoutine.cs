// Replaces the save-game serializer's routine runner (RadicalRoutine, RadicalRoutineHelper, CoroutineReturn,
// WaitForAnimation, StartExtendedCoroutine): a routine runs on the engine's coroutines, steps into the
// IEnumerators it yields, waits on a yielded CoroutineReturn until it has finished, and can be paused or cancelled.
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>Something a routine waits on until finished. Yielded from a plain coroutine it waits the same way.</summary>
public class CoroutineReturn : IEnumerator
{
	public virtual bool finished { get; set; }

	object IEnumerator.Current
	{
		get { return null; }
	}

	bool IEnumerator.MoveNext()
	{
		return !finished;
	}

	void IEnumerator.Reset()
	{
	}
}

/// <summary>Waits until an object's animation (or the named clip) stops playing.</summary>
public class WaitForAnimation : CoroutineReturn
{
	readonly GameObject go;
	readonly string clip;

	public WaitForAnimation(GameObject go) : this(go, null)
	{
	}

	public WaitForAnimation(GameObject go, string clip)
	{
		this.go = go;
		this.clip = clip;
	}

	public override bool finished
	{
		get
		{
			Animation a = go ? go.GetComponent<Animation>() : null;
			if (!a)
				return true;
			return clip == null ? !a.isPlaying : !a.IsPlaying(clip);
		}
	}
}

public class RadicalRoutine
{
	/// <summary>While true the routine doesn't step.</summary>
	public bool paused;
	/// <summary>Leaves the routine out of a level save.</summary>
	public bool dontSerialize;
	/// <summary>The routine ends when this object is destroyed, and pauses with it.</summary>
	public Object trackedObject;
	public bool finished;

	IEnumerator enumerator;
	bool cancel;

	public static RadicalRoutine Create(IEnumerator enumerator)
	{
		return new RadicalRoutine { enumerator = enumerator };
	}

	/// <summary>Runs target's method of that name with args; the routine follows target.</summary>
	public static RadicalRoutine Create(MonoBehaviour target, string method, object[] args)
	{
		int count = args != null ? args.Length : 0;
		for (System.Type t = target.GetType(); t != null; t = t.BaseType)
		{
			foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
			{
				if (m.Name == method && m.GetParameters().Length == count)
				{
					RadicalRoutine r = Create((IEnumerator)m.Invoke(target, args));
					r.trackedObject = target;
					return r;
				}
			}
		}
		throw new System.MissingMethodException(target.GetType().Name, method);
	}

	public void Run()
	{
		RadicalRoutineHelper.Current.Run(this, null);
	}

	public void Cancel()
	{
		cancel = true;
	}

	internal bool Tracks(Object o)
	{
		return (object)trackedObject != null && trackedObject == o;
	}

	bool Ended()
	{
		return cancel || ((object)trackedObject != null && !trackedObject);
	}

	internal IEnumerator Execute()
	{
		var stack = new Stack<IEnumerator>();
		if (enumerator != null)
			stack.Push(enumerator);
		while (stack.Count > 0 && !Ended())
		{
			if (paused)
			{
				yield return null;
				continue;
			}
			IEnumerator top = stack.Peek();
			if (!top.MoveNext())
			{
				stack.Pop();
				continue;
			}
			object current = top.Current;
			var wait = current as CoroutineReturn;
			if (wait != null)
			{
				while ((paused || !wait.finished) && !Ended())
					yield return null;
			}
			else if (current is IEnumerator)
				stack.Push((IEnumerator)current);
			else
				yield return current;
		}
		finished = true;
	}
}

/// <summary>Hosts the routines started with Run, one per level.</summary>
public class RadicalRoutineHelper : MonoBehaviour
{
	static RadicalRoutineHelper current;
	readonly List<RadicalRoutine> routines = new List<RadicalRoutine>();

	public static RadicalRoutineHelper Current
	{
		get
		{
			if (!current)
				current = new GameObject("RadicalRoutineHelper").AddComponent<RadicalRoutineHelper>();
			return current;
		}
	}

	/// <summary>Runs the routine on host, or on this helper.</summary>
	internal Coroutine Run(RadicalRoutine routine, MonoBehaviour host)
	{
		routines.Add(routine);
		return (host ? host : this).StartCoroutine(Track(routine));
	}

	IEnumerator Track(RadicalRoutine routine)
	{
		IEnumerator e = routine.Execute();
		while (e.MoveNext())
			yield return e.Current;
		routines.Remove(routine);
	}

	/// <summary>Pauses or resumes the running routines that follow o.</summary>
	public void PauseObjectCoroutines(Object o, bool pause)
	{
		foreach (RadicalRoutine r in routines)
		{
			if (r.Tracks(o))
				r.paused = pause;
		}
	}
}

public static class RadicalRoutineExtensions
{
	/// <summary>Runs a routine on behaviour that follows it; yield the result to wait for its end.</summary>
	public static Coroutine StartExtendedCoroutine(this MonoBehaviour behaviour, IEnumerator enumerator)
	{
		RadicalRoutine r = RadicalRoutine.Create(enumerator);
		r.trackedObject = behaviour;
		return RadicalRoutineHelper.Current.Run(r, behaviour);
	}

	/// <summary>The same for behaviour's method of that name, without arguments.</summary>
	public static Coroutine StartExtendedCoroutine(this MonoBehaviour behaviour, string method)
	{
		return RadicalRoutineHelper.Current.Run(RadicalRoutine.Create(behaviour, method, null), behaviour);
	}
}
