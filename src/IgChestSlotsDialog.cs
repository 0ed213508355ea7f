using UnityEngine;

/// <summary>
/// The spinning slots shown while a chest opens; they stop on the loot the chest gave.
/// </summary>
public class IgChestSlotsDialog : MonoBehaviour
{
	public UIPanel panel;

	string chestId;
	string lootId;

	public void StandartShow(string chest, string loot)
	{
		chestId = chest;
		lootId = loot;
		if (panel != null)
			panel.BringIn();
	}

	public void StandartHide()
	{
		if (panel != null)
			panel.Dismiss();
	}
}
