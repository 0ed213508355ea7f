/*
 * Switches a camera animator on or off for the active Team1 ally, depending on whether that unit
 * has the "p_cure_for_seasick" skill effect. It re-checks when IgCombat changes the active ally
 * and when a BrideRia skill-use event for that skill arrives, and it unhooks both on destroy.
 * Enabled instances are listed in a static array so StopAll and PlayAll can drive every one of
 * them.
 */
using UnityEngine;

public class IgSeaAnimatorChecker : MonoBehaviour {
	public IgCameraAnimator animator;
	
	/// <summary>
	/// Instances are added in OnEnable and removed in OnDisable and OnDestroy; the array is null
	/// until the first one is added.
	/// </summary>
	public static IgSeaAnimatorChecker[] instances = null;
    
    void Start() {
		IgSingletonMonoBehaviour<IgCombat>.instance.ChangeActiveAllyEvent += ChangeActiveAllyEvent;
		BrideRiaEvent.AddHandler(GameEvent);
    }

	void ChangeActiveAllyEvent() {
		ChangeForUnit(IgSingletonMonoBehaviour<IgCombat>.instance.activeAlly);
	}

    void OnDestroy() {
		if(IgSingletonMonoBehaviour<IgCombat>.isInstantiated) {
			IgSingletonMonoBehaviour<IgCombat>.instance.ChangeActiveAllyEvent -= ChangeActiveAllyEvent;
		}
		BrideRiaEvent.RmHandler(GameEvent);
		IgUtils.ArrayRemove(ref instances, this);
    }
	
	void ChangeForUnit(IgUnit unit) {
		// A null unit, or a unit not on Team1, leaves the animator in its current state.
		if(unit == null || unit.side != IgUnit.Side.Team1) {
			return;
		}
		
		if(IgSingletonMonoBehaviour<IgCombat>.instance.CheckSkillEffect(unit, "p_cure_for_seasick")) {
			Stop();
		} else {
			Play();
		}
	}
	
	void GameEvent(BrideRiaEvent evt) {
		var skillUse = evt as BrideRiaEvent.SkillUse;
		if(skillUse == null) {
			return;
		}
		
		// Re-checks for the skill's owner, which may differ from the active ally.
		if(skillUse.skill.id == "p_cure_for_seasick") {
			ChangeForUnit(skillUse.owner);
		}
	}
	
	void OnEnable() {
        IgUtils.ArrayAppendUnique(ref instances, this);
    }
	
	void OnDisable() {
        IgUtils.ArrayRemove(ref instances, this);
	}
	
	public void Stop() {
		animator.Deactivate();
	}
	
	public void Play() {
		animator.Activate();
	}
	
	public static void StopAll() {
        if (instances == null || instances.Length == 0) {
            return;
        }
		for(var i = 0; i < instances.Length; ++i) {
			instances[i].Stop();
		}
	}
	
	public static void PlayAll() {
        if (instances == null || instances.Length == 0) {
            return;
        }
		for(var i = 0; i < instances.Length; ++i) {
			// Rather than forcing Play, this re-applies the cure check, so an active ally that is
			// cured stays stopped.
			instances[i].ChangeForUnit(IgSingletonMonoBehaviour<IgCombat>.instance.activeAlly);
		}
	}
}
