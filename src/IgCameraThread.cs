using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Camera tasks run one after another. A coroutine that yields a thread waits until it has
/// finished, for it is an enumerator that goes on while the thread runs.
/// </summary>
public class IgCameraThread : IgCameraTask, IEnumerator
{
	private readonly LinkedList<IgCameraTask> tasks = new LinkedList<IgCameraTask>();

	/// <summary>
	/// Set when the thread was stopped before its tasks were done.
	/// </summary>
	public bool cancel { get; private set; }

	public IgCameraThread()
	{
	}

	public IgCameraThread(params IgCameraTask[] tasks)
	{
		foreach (IgCameraTask task in tasks)
		{
			Add(task);
		}
	}

	/// <summary>
	/// A null task is skipped.
	/// </summary>
	public IgCameraThread Add(IgCameraTask task)
	{
		if (task != null)
		{
			tasks.AddLast(task);
			if (camera != null)
			{
				task.SetCamera(camera);
			}
		}
		return this;
	}

	/// <summary>
	/// Starts another thread on the same camera, beside this one.
	/// </summary>
	public IgCameraThread AddThread(params IgCameraTask[] tasks)
	{
		return camera.AddThread(tasks);
	}

	public void Stop()
	{
		if (finished)
		{
			return;
		}
		cancel = true;
		Cancel();
		tasks.Clear();
	}

	public override void SetCamera(IgCamera c)
	{
		base.SetCamera(c);
		foreach (IgCameraTask task in tasks)
		{
			task.SetCamera(c);
		}
	}

	/// <summary>
	/// Idle once done, or while its current task is idle.
	/// </summary>
	public override bool IsIdle()
	{
		return finished || tasks.First == null || tasks.First.Value.IsIdle();
	}

	/// <summary>
	/// A task that finishes lets the next one start in the same frame. An empty thread finishes.
	/// </summary>
	public override void OnExecute(float dt)
	{
		while (tasks.First != null)
		{
			IgCameraTask task = tasks.First.Value;
			task.Start();
			task.Execute(dt);
			// A task may stop or finish this thread while it runs.
			if (finished)
			{
				return;
			}
			if (!task.finished)
			{
				return;
			}
			tasks.RemoveFirst();
		}
		Finish();
	}

	/// <summary>
	/// The running task is finished; the ones after it never run.
	/// </summary>
	public override void OnFinish()
	{
		IgCameraTask task = Current();
		tasks.Clear();
		if (task != null && task.state == State.Executing)
		{
			task.Finish();
		}
	}

	public override void OnCancel()
	{
		IgCameraTask task = Current();
		tasks.Clear();
		if (task != null)
		{
			task.Cancel();
		}
	}

	public override void OnZoom(float amount)
	{
		IgCameraTask task = Running();
		if (task != null)
		{
			task.OnZoom(amount);
		}
	}

	public override void OnPanStart(Vector2 point)
	{
		IgCameraTask task = Running();
		if (task != null)
		{
			task.OnPanStart(point);
		}
	}

	public override void OnPanMove(Vector2 point)
	{
		IgCameraTask task = Running();
		if (task != null)
		{
			task.OnPanMove(point);
		}
	}

	public override void OnPanEnd(Vector2 point)
	{
		IgCameraTask task = Running();
		if (task != null)
		{
			task.OnPanEnd(point);
		}
	}

	public override void OnDrawGizmos()
	{
		IgCameraTask task = Running();
		if (task != null)
		{
			task.OnDrawGizmos();
		}
	}

	public override void OnRender()
	{
		IgCameraTask task = Running();
		if (task != null)
		{
			task.OnRender();
		}
	}

	private IgCameraTask Current()
	{
		return tasks.First != null ? tasks.First.Value : null;
	}

	private IgCameraTask Running()
	{
		IgCameraTask task = Current();
		return task != null && task.state == State.Executing ? task : null;
	}

	object IEnumerator.Current { get { return null; } }

	bool IEnumerator.MoveNext()
	{
		return !finished;
	}

	void IEnumerator.Reset()
	{
	}
}
