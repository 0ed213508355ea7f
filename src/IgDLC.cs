/*
 * Lists app IDs and define names for downloadable content, and reports through CheckDLC whether an
 * ID counts as available.
 */
using UnityEngine;

public static class IgDLC
{
	public const uint MissionPackSomali = 10000000u;

	public const uint CharacterScout2 = 10000001u;

	public const uint CharacterMachinegun2 = 10000002u;

	public const uint CharacterSniper2 = 10000003u;

	public const uint AmmunitionCity = 10000004u;

	public const uint AmmunitionDesert = 10000005u;

	public const uint AmmunitionExtraWeapon = 10000006u;

	public static readonly string[] Defines = new string[7] { "ENABLE_DLC_SOMALI", "ENABLE_DLC_SCOUT2", "ENABLE_DLC_SNIPER2", "ENABLE_DLC_MACHINEGUN2", "ENABLE_DLC_CITY", "ENABLE_DLC_DESERT", "ENABLE_DLC_EXTRA" };

	public static bool IsDLC(uint appID)
	{
		return false;
	}

	public static bool CheckDLC(uint appID)
	{
		// IsDLC is false for every ID, so this returns true before reaching the Steam check.
		if (!IsDLC(appID))
		{
			return true;
		}
		if (IgSteam.isInstantiated)
		{
			return IgSteam.i.CheckDLC(appID);
		}
		return false;
	}
}
