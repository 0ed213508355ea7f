/// <summary>
/// Passes ap to the unit's ChangeActionPoints on start and finishes on its first update.
/// </summary>
public class IgAiTaskSetAP : IgAiTask
{
	int ap;
    public IgAiTaskSetAP(IgUnit _unit, int _ap) : base(_unit)
    {
		ap = _ap;
    }

    public override void OnStart()
    {
        unit.ChangeActionPoints(ap);
    }

    public override void OnExecute(float dt)
    {
        ChangeState(IgTask.State.Finished);
    }
}
