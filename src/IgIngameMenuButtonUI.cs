using UnityEngine;

/// <summary>
/// The in-game menu button of the combat HUD; IgCombatUI sets what its click does.
/// </summary>
public class IgIngameMenuButtonUI : MonoBehaviour
{
	public IgGUIInputHelper button;
}
