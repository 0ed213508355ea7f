/// <summary>
/// Maps another progress onto the part [start, end] of a bar.
/// </summary>
public class IgProgressRange : IgProgress
{
	readonly IgProgress source;
	readonly float start;
	readonly float end;

	public IgProgressRange(IgProgress source, float start, float end)
	{
		this.source = source;
		this.start = start;
		this.end = end;
	}

	public float progress
	{
		get { return start + (end - start) * (source != null ? source.progress : 1f); }
	}

	public bool isDone
	{
		get { return source == null || source.isDone; }
	}
}
