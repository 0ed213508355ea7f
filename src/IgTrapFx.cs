/*
 * A skill effect that follows a unit's right knee bone at ground height. OnActivate finds a child
 * named "bip_knee_r", ignoring case, and snaps to it. After that it tracks the bone in Update for
 * boss units and in LateUpdate for all others. It destroys itself once the unit reference reads as
 * null.
 */
using UnityEngine;

public class IgTrapFx : IgSkillFx {
    public GameObject locator;
    public IgUnit unit;
    public bool playHit;

    public bool useUpdate;

    public override void OnActivate(IgUnit unit) {
        this.unit = unit;
        
        IgUtilsExtensions.FindRecursively(unit.gameObject, (x) => {
            if (x.name.Equals("bip_knee_r", System.StringComparison.InvariantCultureIgnoreCase)) {
                this.locator = x;
                return true;
            }
            return false;
        });

        if (locator != null) {
            UpdatePosition();
        }

        // Only the LateUpdate path, used by non-boss units, plays the one-time hit animation.
        this.useUpdate = unit.parms.clas == IgUnit.Class.Boss;
		this.playHit = true;
    }

    private void UpdatePosition() {
        var grid = IgSingletonMonoBehaviour<IgGrid>.i;

        var tmp = locator.transform.position;
        var cellIndex = grid.FindCellIndexAt(tmp);
        // Height comes from the grid cell under the knee; a position outside the grid (index -1)
        // uses height 0.
        tmp.y = (cellIndex != -1) ? grid[cellIndex].height : 0;

        transform.position = tmp;
    }

    void LateUpdate() {
        if (useUpdate) {
            return;
        }

        if (unit == null) {
            GameObject.DestroyObject(gameObject);
            return;
        }

        if (locator != null) {
			// The hit animation plays once, on the first LateUpdate after activation in which a
			// knee was found.
			if(playHit) {
				unit.animator.PlayHit(false);
				playHit = false;
			}
            UpdatePosition();
        }
    }

    void Update() {
        if (!useUpdate) {
            return;
        }

        if (unit == null) {
            GameObject.DestroyObject(gameObject);
            return;
        }

        if (locator != null) {
            UpdatePosition();
        }
    }
}
