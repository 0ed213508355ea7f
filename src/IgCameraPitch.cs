/// <summary>
/// Moves the camera pitch from its current value to the given one.
/// </summary>
public class IgCameraPitch : IgCameraChangeState
{
	public IgCameraPitch(float pitch, float duration) : base()
	{
		endState.pitch = pitch;
		affected = Param.PITCH;
		this.duration = duration;
	}
}
