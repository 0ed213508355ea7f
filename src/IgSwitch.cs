using UnityEngine;

/// <summary>
/// A lever or terminal on the level: a unit that steps on its trigger cell toggles it, and the
/// mission hears of it through BrideRiaEvent.Switch.
/// </summary>
[SaveGameSerialize]
public class IgSwitch : MonoBehaviour
{
	// While anyone holds this, no switch toggles (cutscenes, the enemy turn).
	public static IgLocker disableSwitches = new IgLocker();

	[DoNotSerialize]
	public IgCellTrigger trigger;
	// Where the switch is, for pointers and the camera.
	[DoNotSerialize]
	public GameObject locator;
	// The highlight that tells the player the switch can be used.
	[DoNotSerialize]
	public GameObject highlight;

	public bool disableSwitchToggle;
	public bool state;

	IgUnit operatorUnit;

	void Awake()
	{
		if (trigger != null)
			trigger.onEnter += OnEnter;
	}

	void OnDestroy()
	{
		if (trigger != null)
			trigger.onEnter -= OnEnter;
	}

	void OnEnter(IgUnit unit)
	{
		if (disableSwitches || disableSwitchToggle || !trigger.isActive)
			return;
		operatorUnit = unit;
		state = !state;
		BrideRiaEvent.Fire(new BrideRiaEvent.Switch { swtch = this });
	}

	/// <summary>
	/// The unit that used the switch last.
	/// </summary>
	public IgUnit GetOperator()
	{
		return operatorUnit;
	}

	/// <summary>
	/// Hides (visible false) or shows the highlight of the switch.
	/// </summary>
	public void Hide(bool visible)
	{
		Util.SetActiveRecursivelySafe(highlight, visible);
	}
}
