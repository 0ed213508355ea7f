/// <summary>
/// Typed weak reference. A destroyed engine object counts as gone.
/// </summary>
public class WeakReference<T> where T : class
{
	readonly System.WeakReference reference;

	public WeakReference(T target)
	{
		reference = new System.WeakReference(target);
	}

	public static implicit operator WeakReference<T>(T target)
	{
		return new WeakReference<T>(target);
	}

	public T Target
	{
		get { return reference.Target as T; }
	}

	public bool IsAlive
	{
		get
		{
			object target = reference.Target;
			UnityEngine.Object obj = target as UnityEngine.Object;
			return obj != null || (target != null && !(target is UnityEngine.Object));
		}
	}
}
