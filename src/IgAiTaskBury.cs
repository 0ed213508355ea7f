/// <summary>
/// Sinks a unit's body one unit below its start position over 0.7 seconds, and waits while its
/// death animation plays. While the unit has loot it calls PickupLoot with the gravedigger. At full
/// depth it finishes the burial, stops animations and hides the body. Cancelling adds 1.7 seconds
/// at once, which runs those end steps unless the death animation is still playing.
/// </summary>
public class IgAiTaskBury : IgAiTask {
	public const float fullTime = 0.7f;
	const float fullDepth = 1f;

	float time;
	UnityEngine.Vector3 startPosition;
	IgUnit gravedigger;

	public IgAiTaskBury(IgUnit unit, IgUnit gravedigger) : base(unit) {
		this.gravedigger = gravedigger;
		time = 0f;
	}

	public override void OnStart() {
	  startPosition = unit.resources.bodyResources.transform.position;
	}

	public override void OnExecute(float dt) {
		base.OnExecute(dt);
		if(unit.animator.IsPlayingDead()) return;
		if(unit.loot != null) unit.PickupLoot(gravedigger);

		time += dt;
		float k = time / fullTime;

		var p = startPosition;
		p.y -= fullDepth * UnityEngine.Mathf.Min(k, 1f);
		unit.resources.bodyResources.transform.position = p;

		if(k >= 1f) {
			k=1f;
			unit.BuryFinished();
			unit.animator.StopAllAnimations();
			IgUtils.SetRenderableRecursively(unit.resources.bodyResources, false);
			ChangeState(State.Finished);
		}
	}

	public override void OnCancel() {
		base.OnCancel();
		OnExecute(1.7f);
	}
}
