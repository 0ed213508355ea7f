using UnityEngine;

/// <summary>
/// The progress of a download.
/// </summary>
public class IgWWWProgress : IgAsyncOperationProgress
{
	public IgWWWProgress(WWW www) : base(() => www.progress, () => www.isDone)
	{
	}
}
