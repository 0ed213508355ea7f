/// <summary>
/// Finishes after the given seconds.
/// </summary>
public class IgCameraWait : IgCameraTask
{
	private readonly float seconds;
	private float time;

	public IgCameraWait(float seconds)
	{
		this.seconds = seconds;
	}

	public override void OnExecute(float dt)
	{
		time += dt;
		if (time >= seconds)
		{
			Finish();
		}
	}
}
