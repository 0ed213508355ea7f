using UnityEngine;

/// <summary>
/// Dummy skill fx.
/// Auto destroy FX on skill end.
/// </summary>
public class IgSkillFxSelfDestructable : IgSkillFx {
    public bool autoDestroy = true;
    private IgUnit _unit;

    public override void OnActivate(IgUnit unit) {
        _unit = unit;

        // When autoDestroy is off, the owner must call DestroyFX later.
        if (autoDestroy) {
            DestroyFX();
        }
    }

    public void DestroyFX() {
        if (_unit == null) {
            return;
        }

        // Runs on the unit, so it continues after this component is disabled.
        _unit.StartCoroutine(IgUtils.DestroyWhenParticlesEnds(gameObject, /* childs */ false));
    }
}
