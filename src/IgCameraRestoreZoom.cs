/// <summary>
/// Moves the zoom back to the one the user last chose.
/// </summary>
public class IgCameraRestoreZoom : IgCameraChangeState
{
	public IgCameraRestoreZoom() : base()
	{
		affected = Param.ZOOM;
	}

	public override void OnStart()
	{
		endState.zoom = camera.common.userZoom;
		base.OnStart();
	}
}
