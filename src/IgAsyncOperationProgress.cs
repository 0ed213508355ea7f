using UnityEngine;

/// <summary>
/// The progress of a level load or an asset unload.
/// </summary>
public class IgAsyncOperationProgress : IgProgress
{
	readonly AsyncOperation operation;

	public IgAsyncOperationProgress(AsyncOperation operation)
	{
		this.operation = operation;
	}

	public float progress
	{
		get { return operation.isDone ? 1f : operation.progress; }
	}

	public bool isDone
	{
		get { return operation.isDone; }
	}
}
