/// <summary>
/// Finishes once the function returns true; it is asked every frame.
/// </summary>
public class IgCameraWaitEvent : IgCameraTask
{
	private readonly IgCameraWaitFn fn;

	public IgCameraWaitEvent(IgCameraWaitFn fn)
	{
		this.fn = fn;
	}

	public override void OnExecute(float dt)
	{
		if (fn())
		{
			Finish();
		}
	}
}
