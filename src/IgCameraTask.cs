using UnityEngine;

/// <summary>
/// A step of camera work run by a camera thread: Created, then Executing, then Finished.
/// </summary>
public abstract class IgCameraTask
{
	public enum State
	{
		Created,
		Executing,
		Finished
	}

	public State state { get; private set; }
	public bool finished { get { return state == State.Finished; } }

	protected IgCamera camera;

	protected IgCameraTask()
	{
	}

	public void Start()
	{
		if (state != State.Created)
		{
			return;
		}
		SetState(State.Executing);
		OnStart();
	}

	public void Execute(float dt)
	{
		if (state == State.Executing)
		{
			OnExecute(dt);
		}
	}

	/// <summary>
	/// OnFinish runs only for a task that was started.
	/// </summary>
	public void Finish()
	{
		if (state == State.Finished)
		{
			return;
		}
		bool started = state == State.Executing;
		SetState(State.Finished);
		if (started)
		{
			OnFinish();
		}
	}

	/// <summary>
	/// Ends the task unfinished: OnCancel instead of OnFinish.
	/// </summary>
	internal void Cancel()
	{
		if (state == State.Finished)
		{
			return;
		}
		bool started = state == State.Executing;
		SetState(State.Finished);
		if (started)
		{
			OnCancel();
		}
	}

	/// <summary>
	/// A copy in the state the original has; the camera clones idle tasks that never start.
	/// </summary>
	public IgCameraTask Clone()
	{
		return (IgCameraTask)MemberwiseClone();
	}

	private void SetState(State newState)
	{
		state = newState;
		OnNewState(newState);
	}

	/// <summary>
	/// An idle task leaves the camera free, for example user control.
	/// </summary>
	public virtual bool IsIdle() { return false; }

	public virtual void SetCamera(IgCamera c)
	{
		camera = c;
	}

	public virtual void OnStart() { }
	public virtual void OnExecute(float dt) { }
	public virtual void OnFinish() { }
	public virtual void OnCancel() { }
	public virtual void OnZoom(float amount) { }
	public virtual void OnPanStart(Vector2 point) { }
	public virtual void OnPanMove(Vector2 point) { }
	public virtual void OnPanEnd(Vector2 point) { }
	public virtual void OnNewState(State newState) { }
	public virtual void OnDrawGizmos() { }
	public virtual void OnRender() { }

	/// <summary>
	/// Both run together and the pair finishes when both have.
	/// </summary>
	public static IgCameraCombine operator &(IgCameraTask a, IgCameraTask b)
	{
		return new IgCameraCombine(IgCameraCombine.FinishCondition.FINISH_ALL).Add(a).Add(b);
	}

	/// <summary>
	/// Both run together and the pair finishes when either has.
	/// </summary>
	public static IgCameraCombine operator |(IgCameraTask a, IgCameraTask b)
	{
		return new IgCameraCombine(IgCameraCombine.FinishCondition.FINISH_ANY).Add(a).Add(b);
	}
}
