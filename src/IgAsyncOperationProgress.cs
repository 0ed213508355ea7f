using System;
using UnityEngine;

/// <summary>
/// The progress of a level load or an asset unload; through the other constructor, of anything that
/// tells its progress and whether it is done.
/// </summary>
public class IgAsyncOperationProgress : IgProgress
{
	readonly Func<float> getProgress;
	readonly Func<bool> getDone;

	public IgAsyncOperationProgress(AsyncOperation operation) : this(() => operation.progress, () => operation.isDone)
	{
	}

	protected IgAsyncOperationProgress(Func<float> getProgress, Func<bool> getDone)
	{
		this.getProgress = getProgress;
		this.getDone = getDone;
	}

	public float progress
	{
		get { return getDone() ? 1f : getProgress(); }
	}

	public bool isDone
	{
		get { return getDone(); }
	}
}
