/*
 * Base class for skill effect components: subclasses implement OnActivate for a unit and share a
 * public refCounter.
 */
using UnityEngine;

public abstract class IgSkillFx : MonoBehaviour {
    public int refCounter = 0; // Count of references

    public abstract void OnActivate(IgUnit unit);
}
