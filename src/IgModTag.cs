/// <summary>
/// Modification stamp: its owner and a counter that ++ moves on. A holder keeps a copy and
/// compares it with the owner's current one to see a change.
/// </summary>
public class IgModTag
{
	object owner;
	int counter;

	/// <summary>
	/// The stamp of nothing. A new one each time, since Update changes the stamp it is called on.
	/// </summary>
	public static IgModTag zero
	{
		get { return new IgModTag(null); }
	}

	public IgModTag(object owner)
	{
		this.owner = owner;
	}

	/// <summary>
	/// Gives a new stamp, so copies taken before keep the old value. A null stamp gets an owner
	/// of its own.
	/// </summary>
	public static IgModTag operator ++(IgModTag tag)
	{
		IgModTag next = new IgModTag(tag != null ? tag.owner : new object());
		next.counter = tag != null ? tag.counter + 1 : 1;
		return next;
	}

	public static bool operator ==(IgModTag a, IgModTag b)
	{
		if (ReferenceEquals(a, b))
			return true;
		if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
			return false;
		return a.owner == b.owner && a.counter == b.counter;
	}

	public static bool operator !=(IgModTag a, IgModTag b)
	{
		return !(a == b);
	}

	public override bool Equals(object obj)
	{
		return this == obj as IgModTag;
	}

	public override int GetHashCode()
	{
		return counter;
	}

	/// <summary>
	/// Takes the current stamp of obj (zero for null); true if it differs from the one held.
	/// </summary>
	public bool Update(IgModTagged obj)
	{
		IgModTag current = obj != null ? obj.ModTag() : null;
		object newOwner = current != null ? current.owner : null;
		int newCounter = current != null ? current.counter : 0;
		if (owner == newOwner && counter == newCounter)
			return false;
		owner = newOwner;
		counter = newCounter;
		return true;
	}
}
