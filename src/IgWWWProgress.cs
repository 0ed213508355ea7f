using UnityEngine;

/// <summary>
/// The progress of a download.
/// </summary>
public class IgWWWProgress : IgProgress
{
	readonly WWW www;

	public IgWWWProgress(WWW www)
	{
		this.www = www;
	}

	public float progress
	{
		get { return www.isDone ? 1f : www.progress; }
	}

	public bool isDone
	{
		get { return www.isDone; }
	}
}
