using System.Collections.Generic;

/// <summary>
/// Tasks run one at a time, in the order they were added.
/// </summary>
public class IgTaskQueue
{
	private readonly List<IgTask> tasks = new List<IgTask>();

	public bool IsEmpty { get { return tasks.Count == 0; } }
	public int Count { get { return tasks.Count; } }
	public IgTask CurrentTask { get { return tasks.Count > 0 ? tasks[0] : null; } }

	public void AddTask(IgTask task)
	{
		tasks.Add(task);
	}

	/// <summary>
	/// The first queued task of type T, or null.
	/// </summary>
	public T FindByType<T>() where T : IgTask
	{
		foreach (IgTask task in tasks)
		{
			T t = task as T;
			if (t != null)
			{
				return t;
			}
		}
		return null;
	}

	/// <summary>
	/// Starts, steps and removes the current task. A task is started and stepped in the same
	/// call; the next one starts on the next call. Returns false when there was nothing to run.
	/// </summary>
	public bool Update(float dt)
	{
		if (tasks.Count == 0)
		{
			return false;
		}
		IgTask task = tasks[0];
		if (task.state == IgTask.State.Created)
		{
			task.Start();
		}
		if (task.state == IgTask.State.Executing)
		{
			task.Execute(dt);
		}
		// The task may have changed the queue while it ran.
		if (task.state == IgTask.State.Finished)
		{
			tasks.Remove(task);
		}
		return true;
	}

	/// <summary>
	/// Drops every task; a running one is cancelled.
	/// </summary>
	public void Clear()
	{
		DropRange(0);
	}

	/// <summary>
	/// Drops the tasks that have not started yet.
	/// </summary>
	public void ClearNonStarted()
	{
		tasks.RemoveAll(t => t.state == IgTask.State.Created);
	}

	/// <summary>
	/// Drops every task after the given one.
	/// </summary>
	public void DropAfter(IgTask task)
	{
		int idx = tasks.IndexOf(task);
		if (idx != -1)
		{
			DropRange(idx + 1);
		}
	}

	/// <summary>
	/// Drops the given task and every task after it.
	/// </summary>
	public void DropFrom(IgTask task)
	{
		int idx = tasks.IndexOf(task);
		if (idx != -1)
		{
			DropRange(idx);
		}
	}

	private void DropRange(int from)
	{
		IgTask[] dropped = tasks.GetRange(from, tasks.Count - from).ToArray();
		tasks.RemoveRange(from, tasks.Count - from);
		foreach (IgTask t in dropped)
		{
			t.Cancel();
		}
	}
}
