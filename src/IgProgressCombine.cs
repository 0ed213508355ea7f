/// <summary>
/// Several progresses as one, each an equal part. A null part counts as done.
/// </summary>
public class IgProgressCombine : IgProgress
{
	readonly IgProgress[] parts;

	public IgProgressCombine(IgProgress[] parts)
	{
		this.parts = parts;
	}

	public float progress
	{
		get
		{
			if (parts.Length == 0)
				return 1f;
			float sum = 0f;
			foreach (IgProgress p in parts)
				sum += p != null ? p.progress : 1f;
			return sum / parts.Length;
		}
	}

	public bool isDone
	{
		get
		{
			foreach (IgProgress p in parts)
				if (p != null && !p.isDone)
					return false;
			return true;
		}
	}
}
