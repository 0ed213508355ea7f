/// <summary>
/// On start, takes the attacker's special_rf skill, or its primary when special_rf is null. If
/// CheckReturnFire passes, the skill is used against this task's unit. Otherwise a ReturnFire event
/// is raised. The task finishes on its first update.
/// </summary>
public class IgAiTaskReturnFire : IgAiTask
{
	public readonly IgUnit attacker;
	
	public IgAiTaskReturnFire(IgUnit _unit, IgUnit _attacker) : base(_unit)
	{
		attacker = _attacker;		
	}
	
	// override	
	public override void OnStart()
	{
		if (attacker == null)
			return;

        var skill = attacker.parms.special_rf != null ? attacker.parms.special_rf : attacker.parms.primary;
        if (skill != null)
		{
            if (IgSingletonMonoBehaviour<IgCombat>.instance.CheckReturnFire(attacker, unit))
            {
                IgSingletonMonoBehaviour<IgCombat>.instance.UseSkill(skill, unit, true);
            }
            else
            {
                BrideRiaEvent.Fire(new BrideRiaEvent.ReturnFire() { unit = attacker, target = unit });
            }
		}
	}	

	public override void OnExecute(float dt)
	{
		ChangeState(IgTask.State.Finished);
	}	
}
