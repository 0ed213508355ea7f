using UnityEngine;

/// <summary>
/// The spinning slots shown while a chest opens, from the chest and its loot until the player
/// stops them; the storage shows the result itself.
/// </summary>
public class IgChestSlotsDialog : MonoBehaviour
{
	public UIPanel panel;

	public void StandartShow(string chest, string loot)
	{
		panel.BringIn();
	}

	public void StandartHide()
	{
		panel.Dismiss();
	}
}
