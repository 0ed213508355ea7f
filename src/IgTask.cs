/// <summary>
/// A step of work that a task queue runs over frames: Created, then Executing, then Finished.
/// </summary>
public abstract class IgTask
{
	public enum State
	{
		Created,
		Executing,
		Finished
	}

	public State state { get; private set; }

	/// <summary>
	/// Entering Finished from Executing runs OnFinish once.
	/// </summary>
	protected void ChangeState(State newState)
	{
		if (state == newState)
		{
			return;
		}
		State oldState = state;
		state = newState;
		if (newState == State.Finished && oldState == State.Executing)
		{
			OnFinish();
		}
	}

	public void Finish()
	{
		ChangeState(State.Finished);
	}

	public void Start()
	{
		ChangeState(State.Executing);
		OnStart();
	}

	public void Execute(float dt)
	{
		OnExecute(dt);
	}

	/// <summary>
	/// Tells a started task that it is dropped unfinished. Its state is left as it is, so a task
	/// put back into a queue goes on from where it was.
	/// </summary>
	public void Cancel()
	{
		if (state == State.Executing)
		{
			OnCancel();
		}
	}

	public virtual void OnStart() { }
	public virtual void OnExecute(float dt) { }
	public virtual void OnFinish() { }
	public virtual void OnCancel() { }
	public virtual void OnDrawGizmos() { }
}
