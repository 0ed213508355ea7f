/*
 * Spawns a bonus pickup facing a fixed yaw and queues its "drop" then "idle" animations. Each tap
 * replays "on_tap" once on layer 1. A tap counter shared by all bonus objects shows a pickup
 * balloon over the active ally on every third counted tap.
 */
using UnityEngine;
using System.Collections;

public class IgBonusObject : MonoBehaviour 
{
	static int countTapsOnBonus = 0;
	public Animation animation;

	void Start()
	{
		transform.rotation = Quaternion.AngleAxis(245,Vector3.up);
		if(animation!=null)
		{
			animation.Play("drop",AnimationPlayMode.Queue);
			if(animation["idle"]!=null)
			{
				animation.Play("idle",AnimationPlayMode.Queue);
			}
		}
	}
	
	public void OnTap()
	{
		AnimationState a = animation!=null?animation["on_tap"]:null;
		if (a != null)
		{
			// Layer 1 lets the tap animation play over the queued idle on layer 0 instead of
			// replacing it.
			a.layer = 1;
			a.wrapMode = WrapMode.Once;
            animation.Stop(a.name);
			animation.Play(a.name);
		}
		// The counter is static and resets only when the balloon shows, so taps made with no
		// active ally keep adding up. The next tap with an ally then shows the balloon at once.
		if((++countTapsOnBonus)>=3 && IgSingletonMonoBehaviour<IgCombat>.i.activeAlly)
		{
			IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitBalloon(IgSingletonMonoBehaviour<IgCombat>.i.activeAlly, new IgLocString(IgLocTag.TLP_BONUS_PICKUP));
			countTapsOnBonus = 0;
		}
	}
}
