/// <summary>
/// A phrase key for IgLocalization. Lookups trim and upper-case the tag.
/// </summary>
public struct IgLocalizationTag
{
	public static readonly IgLocalizationTag empty = new IgLocalizationTag(string.Empty);
	public static readonly IgLocalizationTag space = new IgLocalizationTag(" ");

	public string tag;

	public IgLocalizationTag(string tag)
	{
		this.tag = tag;
	}

	public IgLocalizationTag(IgLocalizationTag tag)
	{
		this.tag = tag.tag;
	}

	/// <summary>
	/// The variant only tells which phrase variant the caller means; lookups pick variants themselves.
	/// </summary>
	public IgLocalizationTag(IgLocalizationTag tag, int variant)
	{
		this.tag = tag.tag;
	}

	public bool IsEmpty()
	{
		return string.IsNullOrEmpty(tag);
	}

	public bool EmptyOrSpace()
	{
		return IsEmpty() || tag.Trim().Length == 0;
	}

	public static bool operator ==(IgLocalizationTag a, IgLocalizationTag b)
	{
		return a.tag == b.tag;
	}

	public static bool operator !=(IgLocalizationTag a, IgLocalizationTag b)
	{
		return a.tag != b.tag;
	}

	public override bool Equals(object obj)
	{
		return obj is IgLocalizationTag && this == (IgLocalizationTag)obj;
	}

	public override int GetHashCode()
	{
		return tag == null ? 0 : tag.GetHashCode();
	}

	public override string ToString()
	{
		return tag;
	}
}
