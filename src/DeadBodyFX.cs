/*
 * Manages resurrection-waiting and resurrection-ready particle effects on units that can be
 * resurrected and whose original side is the combat's current side. Update only raises a flag.
 * Execute then does the work once per raised flag, walking every unit in IgUnit.units. A unit's
 * pair of effects is spawned the first time it qualifies and is kept in deadBodyFXs. When the unit
 * stops qualifying, both effect objects are destroyed and the entry is removed.
 */
using UnityEngine;

public class IgDeadBodyFXManager {

    /// <summary>
    /// Holds one unit's two effects: `main` shows while the unit waits, and `ready` shows while a
    /// resurrector can reach it.
    /// </summary>
    class DeadBodyFX {
        public IgUnit unit;
        public ParticleSystem main;
        public ParticleSystem ready;
    }

    /// <summary>
    /// Set by Update and cleared by Execute, so several Update calls between Executes cost a single
    /// pass.
    /// </summary>
    private bool needUpdate = false;
    private DeadBodyFX[] deadBodyFXs = new DeadBodyFX[0];

    public void Update() {
        needUpdate = true;
    }

    public void Execute() {
        if (needUpdate) {
            UpdateFXs();
            needUpdate = false;
        }
    }

    private void UpdateFXs() {
        foreach (var unit in IgUnit.units) {
            UpdateFX(unit);
        }
    }

    private void UpdateFX(IgUnit unit) {
        // The entry is looked up by linear search; null means no effects exist yet for this unit.
        var data = System.Array.Find(deadBodyFXs, (x) => x.unit == unit);
        if (unit.originalSide == IgSingletonMonoBehaviour<IgCombat>.i.side && unit.canResurrect) {
            if (data == null) {
                var mainFXGo = IgUtils.PlayParticleEffect(unit, "Prefabs/FX/FX_Resurect_waiting", "ResurrectFX", unit.position, Vector3.forward);
                var mainFX = mainFXGo.GetComponent<ParticleSystem>();

                var readyFXGo = IgUtils.PlayParticleEffect(unit, "Prefabs/FX/FX_Resurect_ready", "ResurrectFX", unit.position, Vector3.forward);
                var readyFX = readyFXGo.GetComponent<ParticleSystem>();

                data = new DeadBodyFX() { unit = unit, main = mainFX, ready = readyFX };
                IgUtils.ArrayAppend(ref deadBodyFXs, data);
            }

            var needMain = false;
            var needReady = false;

            // The ready state takes priority. The waiting effect shows only when no resurrector
            // qualifies, the unit can resurrect now, and no other unit stands in its cell.
            if (CheckResurrectors(unit)) {
                needReady = true;
            } else if (unit.canResurrectNow) {
                if (IgSingletonMonoBehaviour<BrideRia>.i.FindUnitInCell(unit.coord) == null) {
                    needMain = true;
                }
            }

            if (needMain && !data.main.isPlaying) {
                data.main.Play();
            } else if (!needMain && data.main.isPlaying) {
                // Clear after Stop removes particles already emitted, so the effect vanishes at
                // once instead of fading out.
                data.main.Stop();
                data.main.Clear();
            }

            if (needReady && !data.ready.isPlaying) {
                data.ready.Play();
            } else if (!needReady && data.ready.isPlaying) {
                data.ready.Stop();
                data.ready.Clear();
            }
        } else {
            // A unit that no longer qualifies loses both effect objects and its array entry.
            if (data != null) {
                GameObject.Destroy(data.main.gameObject);
                GameObject.Destroy(data.ready.gameObject);
                IgUtils.ArrayRemove(ref deadBodyFXs, data);
            }
        }
    }

    /// <summary>
    /// Returns true if any alive unit on the dead unit's current side has a resurrect skill that
    /// CanUseSkill accepts on the dead unit's cell. A result of NotEnoughAP also counts, so a
    /// resurrector that only lacks action points still shows the ready effect.
    /// </summary>
    private bool CheckResurrectors(IgUnit unit) {
        foreach (var u in IgUnit.FindAliveUnits(unit.side)) {
            if (u.parms.resurrect != null) {
                var s = IgSingletonMonoBehaviour<IgCombat>.i.CanUseSkill(u.parms.resurrect, null, unit.coord);
                if (s == IgCombat.CantUseSkill.Ok || s == IgCombat.CantUseSkill.NotEnoughAP) {
                    return true;
                }
            }
        }
        return false;
    }
}
