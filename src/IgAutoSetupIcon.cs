/*
 * Applies an icon, looked up by the tag in icontag, to the SpriteRoot on the same object, either
 * at Start or on the first read of sprite. The public setters change the tag and redraw unless
 * that tag has already been applied. With isHeroOrEnemy the lookup name gains the prefix as a
 * suffix and the sprite is tinted by the character's class.
 */
using System;
using UnityEngine;

public class IgAutoSetupIcon : MonoBehaviour
{
	public enum PrefixType
	{
		ROUND,
		DEF
	}

	public static string empty_tag = "EMPTY";

	public bool isHeroOrEnemy;

	public string icontag = string.Empty;

	public PrefixType prefix;

	private SpriteRoot sr;

	private bool setup;

	public bool grayRegim;

	private bool wasStarted;

	public bool IsEmpty
	{
		get
		{
			return icontag == empty_tag;
		}
	}

	public SpriteRoot sprite
	{
		get
		{
			if (!wasStarted)
			{
				Start();
			}
			return sr;
		}
	}

	private void Start()
	{
		if (wasStarted)
		{
			return;
		}
		wasStarted = true;

		sr = GetComponent<SpriteRoot>();
		SetupIcon();
	}

	private void SetupIcon()
	{
		if (!wasStarted)
		{
			sr = GetComponent<SpriteRoot>();
			wasStarted = true;
		}
		
		// An empty tag is replaced by EMPTY.
		if (string.IsNullOrEmpty(icontag))
		{
			icontag = "EMPTY";
		}
		
		// If the icon manager is missing, setup stays false, so a later call with the same tag
		// still draws.
		if (IgSingletonMonoBehaviour<IgIconsManager>.isInstantiated && sr != null)
		{
			// Hero or enemy names are upper-cased and suffixed, e.g. tag "abc" with ROUND gives
			// "ABC_ROUND".
			string iconName = (!isHeroOrEnemy) ? icontag : (icontag.ToUpper() + "_" + prefix.ToString());
			if (!isHeroOrEnemy)
			{
				setup = true;
				if (grayRegim)
				{
					IgIconsTools.SetupGrayscaleIcon(sr, IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(iconName));
				}
				else
				{
					IgIconsTools.SetupIcon(sr, IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(iconName));
				}
			}
			else if (IgSingletonClassic<IgDatabase>.isInstantiated)
			{
				setup = true;
				IgIconsTools.SetupIcon(sr, IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(iconName));
				IgDatabase.Stat stat = IgSingletonClassic<IgDatabase>.i.GetStatById(icontag);
				// The tint is applied only when the tag matches a database stat, using that stat's
				// class.
				if (stat != null)
				{
					sr.SetColor(IgSingletonMonoBehaviour<IgIconsManager>.i.CharacterGradientColor(stat.clas));
				}
			}
		}
	}

	public void SetupIcon(string _icontag)
	{
		// Skips only when an icon for this exact tag has already been set.
		if (setup && icontag == _icontag)
		{
			return;
		}
		
		icontag = _icontag;
		SetupIcon();
	}

	public void SetupCurrencyIcon(IgCurrency cur)
	{
		SetupIcon(IgCurrencyConverter.IconTagByPrice(cur));
	}

	public void SetupAmmunitionIcon(IgDatabase.Ammunition.AmmunitionType at)
	{
		if (at == IgDatabase.Ammunition.AmmunitionType.BODY)
		{
			SetupIcon("SKINS");
		}
		else
		{
			SetupIcon("WEAPONS");
		}
	}

	public void SetupChestIcon(string chestId)
	{
		SetupIcon(chestId);
	}

	public void SetupEmptyIcon()
	{
		SetupIcon("EMPTY");
	}

	public void SetupTagWithoutIcon(string _icontag)
	{
		// Records the tag as set without drawing, so a following SetupIcon with the same tag is
		// skipped.
		setup = true;
		icontag = _icontag;
	}
}
