/// <summary>
/// Brings a unit into the camera's focus area: a unit already in it leaves the camera where it
/// is, unless the unit is to be followed. With no unit the task finishes at once.
/// </summary>
public class IgCameraFocusOnUnit : IgCameraLookAt
{
	private readonly IgUnit unit;

	public IgCameraFocusOnUnit(IgUnit unit) : base(unit)
	{
		this.unit = unit;
	}

	public IgCameraFocusOnUnit(IgUnit unit, bool follow) : base(unit, follow)
	{
		this.unit = unit;
	}

	public IgCameraFocusOnUnit(IgUnit unit, float time) : base(unit, time)
	{
		this.unit = unit;
	}

	public override void OnStart()
	{
		base.OnStart();
		if (unit == null || !follow && IgCameraUtils.IsUnitInFocus(camera, unit))
		{
			Finish();
		}
	}
}
