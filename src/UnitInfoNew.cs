/*
 * Drives a unit-information screen with two sides: a scrolling left list of characteristic buttons
 * (health, armor, damage, range, action points, move cost, two secondary skills, equipment and
 * active skill effects) and a right-hand detail area with name, description, icon, price, upgrade
 * level, upgrade button and bonus text. StandartShow and the tab handlers rebuild the left list,
 * usually inside a panel's onDismissed callback so rows change while it is out of view. A set of
 * integer row indices (posHEALTH through posSB) records where each group sits, so sub-rows can be
 * inserted or removed later. The selected key lives in mainCharacter; each right-hand
 * UpdateX(false) call compares what is displayed with what that key needs, and when they differ
 * the matching HideX dismisses the panel and re-runs UpdateX(true) once it is gone. Purchases go
 * through clickUpgradeImpl, which needs a confirmation tap on the fullscreen panel before it
 * spends anything, then refreshes both sides.
 */
#define ENABLE_LOG

using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using UnityEngine;

public class UnitInfoNew : MonoBehaviour
{
	/// <summary>
	/// List that holds every left-side row. AddButton inserts into it by index and all the pos*
	/// fields below are indices into it, so any code that adds or removes rows must also move those
	/// fields.
	/// </summary>
	public UIScrollList scrollLeft = null;
	
	// button prefs
	public GameObject prButton = null;
	public GameObject prSmallButton = null;
	public GameObject prVerySmallButton = null;	

	/// <summary>
	/// Scene object that AddButton attaches new button prefabs under before it hands their
	/// UIListItemContainer to scrollLeft.
	/// </summary>
	public GameObject parent = null;
	/// <summary>
	/// When true, the next UpdateRightImpl writes every right-hand panel directly instead of hiding
	/// the changed ones first, and StandartShow and Tap dismiss panels immediately; UpdateRightImpl
	/// clears it after that one pass.
	/// </summary>
	private bool firstAnimation = true;

	/// <summary>
	/// Tracks whether the screen is open, so the 'GUI Upgrade' statistics event begins once in
	/// StandartShow and ends once in StandartHide or ImmediateHide, and only outside the game view.
	/// </summary>
	private bool isShow = false;

	public UIPanel left = null;
	public UIPanel allAnimationLeft = null;
	public UIPanel allAnimationRight = null;
	public UIPanel elementPanel = null;
	
	/// <summary>
	/// Panel holding the three tab toggles. For alive heroes StandartShow dismisses it and brings
	/// it back with the skill icons and badges refreshed.
	/// </summary>
	public UIPanel tapPanel = null;
	public UIPanel tapPlashkaPanel = null;
	public IgGUIInputHelper tapSA = null;
	public IgGUIInputHelper tapSB = null;
	public IgGUIInputHelper tapALL = null;
	public SimpleSprite tapSApicture = null;
	public SimpleSprite tapSBpicture = null;
	/// <summary>
	/// Badges on the SA and SB tabs; UpdateSASBcanUpgrades sets them to 'empty', 'up' or 'close'.
	/// </summary>
	public PackedSprite canUpgradeSA = null;
	public PackedSprite canUpgradeSB = null;
	
	/// <summary>
	/// Unit being shown. StandartShow sets it, and most methods dereference it without a check, so
	/// they must run only after that call.
	/// </summary>
	private IgUnit unit;
	
	/// <summary>
	/// Key of the current selection, such as 'UNIT', 'HEALTH', 'SA', 'EQUIPMENT', 'DEAD', 'DAMAGE_'
	/// plus the stat id, 'EFFECT_' plus a skill id, or a child skill id that OnInput takes from a
	/// row's GameObject name.
	/// </summary>
	public string MainCharacter { get { return mainCharacter; } }
	private string mainCharacter;
	
	/// <summary>
	/// True when the screen is opened from the game view (StandartShow isGame). Values then show as
	/// current/max, and prices, upgrade text and upgrade badges are suppressed.
	/// </summary>
	private bool showGameInformation = false;
	// current selected button
	private IgGUIInputHelper activ = null;
	/// <summary>
	/// External button for the unit itself. Its Tap flag is set when 'UNIT' is selected and cleared
	/// when another row is chosen or the screen hides.
	/// </summary>
	private IgGUIInputHelper nameUnit = null;
	/// <summary>
	/// Row indices in scrollLeft. posHEALTH is where the HEALTH row sits and where effect rows are
	/// inserted, posDAMAGE is the damage row, posAfterDAMAGE is the first index after the damage
	/// sub-rows, and posSA and posSB are the two skill rows. With no equipment row and every stat
	/// visible they start at 0, 2, 3, 6 and 7, and each insertion or removal above a group shifts
	/// the later ones.
	/// </summary>
	private int posHEALTH;
	private int posDAMAGE;
	private int posAfterDAMAGE;
	private int posSA;
	private int posSB;
	/// <summary>
	/// Chooses which anchor ShowDialogAboutUpgradeButton points at: 0 uses znacheniePlus0PLACE0, 1
	/// uses znacheniePlus0PLACE1, and -1 passes null. UpdateZnTextPlus sets it.
	/// </summary>
	private int placeOfUpgradeText = -1;
	
	/// <summary>
	/// Number of bonus icon/text pairs that each equipment row looks up by the child names '0', '1'
	/// and so on.
	/// </summary>
	public int equipElementsSize = 2;

	/// <summary>
	/// StartDialogAboutUpgradeButton clears this flag and UpdateButtonUpgr sets it. The guide
	/// coroutine waits until both it and processedUpgradeText are true.
	/// </summary>
	private bool processedUpgradeButton;
	/// <summary>
	/// Holds the argument of StartDialogAboutUpgradeButton; it is true when the selection came from
	/// switching to an SA or SB tab.
	/// </summary>
	private bool specialSkillMode;

	/// <summary>
	/// Upgrade helper that StandartShow builds only when the unit is an alive hero. For other units
	/// it keeps its previous value, which is null on the first show.
	/// </summary>
	private IgUnitUpgradeHelper uppHelp;

	/// <summary>
	/// Panels that are shown or hidden together with the screen through
	/// IgGUIManager.SetStatePanels.
	/// </summary>
	public UIPanel[] labels;

	/// <summary>
	/// Equipment rows are kept in equipScroll and mirrored one-to-one by index in equipList, so
	/// UpdateEquipmentImpl adds to and removes from both together.
	/// </summary>
	public UIScrollList equipScroll;
	public UIPanel equipPanel;
	public GameObject equipPrefab;
	private List<UnitInfoNewEquipment> equipList;

	/// <summary>
	/// dialogcap_left_place is the anchor that UpdateLocked passes to the cap guide dialog.
	/// </summary>
	public GameObject dialog_place_left;
	public GameObject dialog_place_right;
	public GameObject right_arrow_place;
	public GameObject dialogcap_left_place;
	public IgGUIInputHelper todoshopbuttonTUTORIAL;

	/// <summary>
	/// Order of the base rows. AddBaseCharacteristicsButtons appends them in this order, and 'UNIT'
	/// is always rejected by proverka; the default row indices in StandartShow and Tap match this
	/// order. provNameCharacter returns the first entry that a requested key contains.
	/// </summary>
	private static readonly string[] Characters = new string[]
	{
		"EQUIPMENT", "UNIT", "HEALTH", "ARMOR", "DAMAGE", "RANGE", "AP", "MOVECOST", "SA", "SB"
	};

	#region small effects buttons
	/// <summary>
	/// Pairs an active skill effect with the scrollLeft index of its row. RemoveSmallEffect uses
	/// the pos values of consecutive effects to find the sub-rows between them.
	/// </summary>
	[System.Serializable]
	public class allEffect
	{
		[HideInInspector] public int pos = 0;
		[HideInInspector] public IgCombat.SkillEffect effect;
	}
	/// <summary>
	/// Rebuilt by AddEffect on each call. DescriptionEffect and UpdateZnTextPlus index into it by
	/// matching a skill id inside mainCharacter.
	/// </summary>
	private List<allEffect> listEffect;
	
	/// <summary>
	/// Filter for which effects get a row: only skills whose database entry has showEffect set.
	/// </summary>
	private bool ProvEffect(IgDatabase.Skill skill)
	{
		if (skill.showEffect)
			return true;
		return false;
	}
	/// <summary>
	/// Inserts one row per visible active effect at the current posHEALTH, then moves every row
	/// index forward by one so the base rows stay reachable. For example, with two visible effects
	/// and an empty list the effect rows take indices 0 and 1, and posHEALTH ends at 2. It does
	/// nothing outside combat, when unit is null, or when the unit has no effects.
	/// </summary>
	private void AddEffect()
	{
		IgCombat icombat = IgSingletonMonoBehaviour<IgCombat>.isInstantiated ? IgSingletonMonoBehaviour<IgCombat>.instance : null;

		if( icombat == null || unit==null)
			return;
		
		List<IgCombat.SkillEffect> effect = icombat.GetSkillEffects(unit);
		
		if( effect==null || effect.Count==0)
			return;

		if (listEffect==null)
			listEffect = new List<allEffect>();
		else
			listEffect.Clear();

		for( int i=0;i<effect.Count;i++)
		{
			// Effects with a missing skill are skipped. Each kept effect remembers the index its
			// row was inserted at.
			if( effect[i]!=null && effect[i].skill!=null && ProvEffect(effect[i].skill.raw) )
			{
				allEffect small = new allEffect();
				small.pos = posHEALTH;
				small.effect = effect[i];
				listEffect.Add(small);
	
 				// The blank value leaves the number field empty. The row's name, 'EFFECT_' plus
 				// the skill id, becomes mainCharacter when the row is tapped.
 				AddButton("EFFECT_"+effect[i].skill.id, 0, posHEALTH,"  ");
				posHEALTH++;
				posDAMAGE++;
				posAfterDAMAGE++;
				posSA++;
				posSB++;
			}
		}
	}
	/// <summary>
	/// Builds the text for effect row numberEffect: the effect's description string, plus, when
	/// showEffectUpgrade is set, the first level string that exists when walking down from the
	/// owner's current upgrade level of that skill. For example, at level 3 with strings only for
	/// levels 0 and 1, the loop tries 3 and 2, then finds 1 and appends it on a new line. Indices
	/// out of range return a single space.
	/// </summary>
	private string DescriptionEffect(int numberEffect)
	{
		if( listEffect==null || numberEffect<0 || numberEffect>=listEffect.Count)
			return " ";

		IgSkill skill = listEffect[numberEffect].effect.skill;		
		string result = IgSingletonClassic<IgLocalization>.instance.GetString(GetSkillEffectDescTag(skill.id));
	
		if( !skill.raw.showEffectUpgrade)
			return result;
		
		// This local helper is built from the skill owner's stat and profile upgrades instead of
		// from the uppHelp field, which it shadows here.
		IgUnitUpgradeHelper uppHelp = new IgUnitUpgradeHelper(IgSingletonClassic<IgDatabase>.instance.GetStatById(skill.owner.statId), IgSingletonClassic<IgPlayerProfile>.i.GetUnitInfo(skill.owner.statId).upgrades);
		
		for (int btn_level = uppHelp.GetSecondaryUpgradeLevel(skill.id); btn_level >= 0; --btn_level)
		{
			if (IgSingletonClassic<IgLocalization>.i.IsString(GetSkillEffectLevelTag(skill.id, btn_level)))
				return result + '\n' + IgSingletonClassic<IgLocalization>.i.GetString(GetSkillEffectLevelTag(skill.id, btn_level));
		}

		return result;
	}
	#endregion
	

	/// <summary>
	/// Supplies the arguments for the {0} to {3} placeholders used by ParseSkillInfo: {0} is target
	/// damage, {1} the limited duration, {2} the maximum AP change and {3} the negated target
	/// damage, so a heal stored as -20 prints as 20.
	/// </summary>
	public static object[] SkillFormaterDescInfo(IgSkill skill)
	{
		return new object[]{skill.target_damage.ToString(), skill.limitedDuration.ToString(), skill.ApChangeMax(null), (-skill.target_damage).ToString()};
	}
	/// <summary>
	/// Turns a skill's skillDescriptionInfo into display text. The string is split on '[' and ']'
	/// and empty pieces are dropped. Pieces that contain 'igloctag' in any case become the
	/// localized string whose tag is the text after the first '.', and every other piece goes
	/// through String.Format with formater. With withTag false, a description that contains such a
	/// tag anywhere yields an empty string.
	/// </summary>
	public static string ParseSkillInfo(IgSkill skill, object[] formater, bool withTag)
	{
		string d = skill.raw.skillDescriptionInfo;
		if (string.IsNullOrEmpty(d))
			return string.Empty;
		if (!withTag && d.ToLower().Contains("igloctag"))	
			return string.Empty;

		// For example, 'Heals [{3}] HP' splits into 'Heals ', '{3}' and ' HP'; with target_damage
		// -15 the pieces format to 'Heals 15 HP'.
		string[] thisSkillInfoSplit = d.Split("[]".ToCharArray());
		
		var result = new StringBuilder();
		
		for (int i=0; i<thisSkillInfoSplit.Length; ++i)
		{
			string s = thisSkillInfoSplit[i];

			if (string.IsNullOrEmpty(s))
				continue;
			
			if (s.ToLower().Contains("igloctag"))
			{
				result.Append(IgSingletonClassic<IgLocalization>.i.GetString(new IgLocalizationTag(s.Substring(s.IndexOf(".") + 1))));
			}
			else
			{
				// A piece may only use indices 0 to 3, because formater holds four values.
				// String.Format throws FormatException for a higher index or for unbalanced
				// braces.
				result.Append(String.Format(s, formater));
			}
		}
		return result.ToString();
	}
	
	
	private void ButtonSmallEffect(string nameButton, bool activButton)
	{
	} 
	
	/// <summary>
	/// Collapses the sub-rows that follow each effect row. Working from the last effect back, the
	/// span runs from the row after the effect to the row before the next effect (or before HEALTH
	/// for the last one). Those rows are removed from the end backwards, and every index field is
	/// reduced by the count. For example, effects at 0 and 2 with posHEALTH 4 remove row 3 first
	/// and then row 1, leaving posHEALTH at 2, and the effects are renumbered 0 and 1. Returns true
	/// when nameButton contains the skill id of an effect that had sub-rows.
	/// </summary>
	private bool RemoveSmallEffect(string nameButton)
	{
		if( listEffect==null || listEffect.Count<=0)
			return false;
		
		bool activB = false;
		
		for( int i=listEffect.Count-1;i>=0;i--)
		{
			Debug.Log("remove effect "+i);
			int posDo = listEffect[i].pos+1, posPosle;
			if( i==listEffect.Count-1)
				posPosle = posHEALTH-1;
			else
				posPosle = listEffect[i+1].pos-1;
			
			// An effect with no sub-rows gives posDo greater than posPosle and is skipped, as is
			// any span outside the list.
			if( posDo<0 || posDo>=scrollLeft.Count || posPosle<0 || posPosle>scrollLeft.Count || posDo>posPosle)
			{
				Debug.Log("no remove");			
				continue;
			}

			Debug.Log(listEffect[i].effect.skill.id+"   "+nameButton);			
			if( nameButton!=null && listEffect[i].effect.skill!=null && nameButton.Contains(listEffect[i].effect.skill.id))
				activB = true;
			
			for( int j=posPosle;j>=posDo;j--)
				scrollLeft.RemoveItem(j, true);
			
			posHEALTH -=posPosle-posDo+1;
			posDAMAGE	-=posPosle-posDo+1;
			posAfterDAMAGE-=posPosle-posDo+1;
			posSA		-=posPosle-posDo+1;
			posSB			-=posPosle-posDo+1;
		}
		
		for( int i=0;i<listEffect.Count;i++)
			listEffect[i].pos = i;
		
		return activB;
	}

	/// <summary>
	/// Decides whether a row key may be shown for the current unit. It rejects all keys when unit
	/// data is missing, all keys except 'DEAD' for a dead unit, SA and SB when the stat lacks
	/// either secondary skill, 'UNIT' and 'NAME', keys matched by the stat's noShowCharacter text
	/// in either direction (and any key containing DAMAGE when that text mentions DAMAGE), and
	/// EQUIPMENT unless the unit is a hero with equipment rows. Callers also use it as a probe, for
	/// example proverka('DAM_DOWN') to decide whether damage sub-rows may expand.
	/// </summary>
	private bool proverka(string desc)
	{
		if (unit == null || unit.parms == null || unit.parms.raw == null)
			return false;
		
		if (unit.dead && desc != "DEAD")
			return false;
		
		IgDatabase.Stat stat = IgSingletonClassic<IgDatabase>.instance.GetStatById(unit.statId);
		
		if( string.Compare("SA", desc) == 0 || string.Compare("SB", desc) == 0)
		{
			if( stat.secondary_skill_a == null || stat.secondary_skill_b == null)
				return false;
		}
		
		if ("UNIT" == desc || "NAME" == desc)
			return false;
		
		if (!String.IsNullOrEmpty(unit.parms.raw.noShowCharacter))
		{
			if (unit.parms.raw.noShowCharacter.Contains(desc) || desc.Contains(unit.parms.raw.noShowCharacter) ||
				(desc.Contains("DAMAGE") && unit.parms.raw.noShowCharacter.Contains("DAMAGE")))
				return false;
		}
		
		if( desc == "EQUIPMENT")
		{
			if( !isHero())
				return false;
			// StandartShow fills equipList through UpdateEquipment(true, true) before its first
			// proverka('EQUIPMENT'), so this count reflects the current unit.
			if( equipList==null || equipList.Count==0)
				return false;
			return true;
		}
		
		return true;
	}
	private bool provEffectSmallButton(string nameEffect, string nameSmall)
	{
		return false;
	}
	/// <summary>
	/// A hero here is any stat that has both secondary skills and is not of the Boss class.
	/// isAliveHero also requires unit.alive.
	/// </summary>
	private bool isHero()
	{
		return isHeroUnit(unit.statId);
	}
	private bool isAliveHero()
	{
		return isHeroUnit(unit.statId) && unit.alive;
	}
	private bool isHeroUnit(string statId)
	{
		IgDatabase.Stat stat = IgSingletonClassic<IgDatabase>.instance.GetStatById(statId);
		if( stat.secondary_skill_a == null || stat.secondary_skill_b == null || stat.clas == IgUnit.Class.Boss)
			return false;
		return true;
	}
	/// <summary>
	/// Matches four fixed stat ids, ignoring case. This list, not the Boss class used in
	/// isHeroUnit, decides the boss armor display in znachenieCharacter and which range and
	/// use-cost rows AddButtonSkill leaves out.
	/// </summary>
	private bool isBoss()
	{
		if( unit.statId.ToUpper() == "MEX_BOSS_Machinegun".ToUpper() || unit.statId.ToUpper() == "KOR_BOSS_grenade".ToUpper() || 
			unit.statId.ToUpper() == "KOR_FlameTurret".ToUpper() || unit.statId.ToUpper() == "SAM_BOSS_Assault".ToUpper())
			return true;
		return false;
	}
	
	/// <summary>
	/// Maps the row format number to a prefab: 0 and 1 use the large prefab, 2 and 3 the small one,
	/// and 4 the very small one; other values give null. In AddButton, formats 0 and 2 also get an
	/// icon, 1, 3 and 4 get the 'EMPTY' icon, and only format 0 can show an active expand arrow.
	/// </summary>
	private GameObject SelectButtonPrefab(int isBig)
	{
		if( isBig == 0 || isBig == 1 )
			return prButton;
		if( isBig == 2 || isBig == 3 )
			return prSmallButton;
		if( isBig == 4 )
			return prVerySmallButton;
		
		return null;
	}

	// find button in gameobject
	private IgGUIInputHelper FindButtonInputHelper(GameObject go)
	{
		// Takes the first input helper in the prefab hierarchy, inactive children included.
		IgGUIInputHelper[] buttons = go.GetComponentsInChildren<IgGUIInputHelper>(true);
		if (buttons == null || buttons.Length == 0)
		{
			Debug.Log("Error. button not found in prefab");
			return null;
		}
		
		return buttons[0];
	}

	/// <summary>
	/// Creates one left row. It validates the format and checks proverka, instantiates the prefab
	/// under parent and wires OnInput. It then fills the value text, sets the upgrade badge and
	/// expand-arrow states, picks the icon and localized label, and finally inserts the row into
	/// scrollLeft at pos, or appends it when pos is negative. The caller is responsible for moving
	/// the pos* fields afterwards.
	/// </summary>
	private void AddButton(string desc, int isBig, int pos, string znachenie)
	{
		// check button format
		if (isBig < 0 || isBig > 4)
		{
			Debug.LogWarning("UnitInfoNew: unkorrect button format: " + isBig + " on " + desc);
			return;
		}
		if (!proverka(desc))
			return;
		IgLocalizationTag tag = IgLocalizationTag.empty;
		GameObject go = null;
		IgDatabase.Stat stat = IgSingletonClassic<IgDatabase>.instance.GetStatById(unit.statId);
		// create prefab and add in parent
		GameObject prefab = SelectButtonPrefab(isBig);
		if (prefab != null)
			go = Radical.AddChild(parent, prefab.transform);
		if (go == null)
		{
			Debug.Log("Error. button not add. go is null");
			return;
		}
		// input string for fake
		if (desc == "DAMAGE" && isBig == 0)
		{
			// A big DAMAGE row is renamed 'DAMAGE_' plus the stat id and labelled with the unit's
			// own damage name. DAMAGE rows in other formats, such as those from AddButtonSkill,
			// keep the plain key, which GetTypeCharacter maps to no upgrade type.
			desc = "DAMAGE_" + unit.statId;
			tag = IgUnit.GetDamageNameTag(unit.statId);
		}
		
		// find component button and parent
		IgGUIInputHelper button = FindButtonInputHelper(go);
		if (button == null)
		{
			Debug.Log("Error. button not found in prefab");
			return;
		}
		button.SetClickedControlAction(OnInput);
		
		// The GameObject name is the key that OnInput later reads back as mainCharacter, so it
		// must stay equal to desc as it is at this point, before SA and SB are replaced by skill
		// ids.
		go.name = desc.ToString();
		// make the button pressed to look pretty
		if ((desc == mainCharacter && mainCharacter != "DAMAGE") || 
			(mainCharacter=="DAMAGE" && desc == "DAMAGE_"+unit.statId) )
		{
			// The row whose key matches mainCharacter starts pressed and becomes activ. A selected
			// plain 'DAMAGE' is matched against the renamed 'DAMAGE_' plus stat id row.
			button.Tap = true;
			activ = button;
		}
		else
			button.Tap = false;

		SpriteText thisSpriteTexnNumber = null;
		SpriteText thisSpriteTexnPlus = null;

		// Text children are found by GameObject name: 'znachenie' receives the value and
		// 'znacheniePlus' is blanked.
		SpriteText[] spriteText = button.gameObject.GetComponentsInChildren<SpriteText>(true);
		if (spriteText != null)
		{
			for (int i = 0; i < spriteText.Length; i++)
			{
				if (spriteText[i].gameObject.name == "znachenie")
					thisSpriteTexnNumber = spriteText[i];
				if (spriteText[i].gameObject.name == "znacheniePlus")
					thisSpriteTexnPlus = spriteText[i];
			}
		}
		if( thisSpriteTexnNumber==null || thisSpriteTexnPlus==null   )
			Debug.LogWarning("ERROR!!! component spritetext not found "+desc);
		if( thisSpriteTexnNumber!=null )
			thisSpriteTexnNumber.Text = znachenie;
		if( thisSpriteTexnPlus!=null )
			thisSpriteTexnPlus.Text = "  ";
		if( isBig>=2 && thisSpriteTexnPlus!=null )
			thisSpriteTexnPlus.Text = "  ";
		
		// Each PackedSprite whose name contains 'canUpgrade' is set from uprgade: the states
		// 'close' and 'empty' are used as given, and any level string selects 'up'. The sprite is
		// renamed 'canUpgrade_' plus the state, so ChangeCanUpgrade and
		// ShowUnitInfoBaseCharacteristics can find it by name. This runs after the DAMAGE rename,
		// so the big damage row resolves to the Damage upgrade type.
		PackedSprite[] allPackedSprite = button.gameObject.GetComponentsInChildren<PackedSprite>(true);
		if( allPackedSprite!=null )
		{
			for( int i=0;i<allPackedSprite.Length;i++)
			{
				if( allPackedSprite[i].gameObject.name.Contains("canUpgrade"))
				{
					string smallSt = uprgade(desc, true);
					
					if( smallSt == "close")
					{
						allPackedSprite[i].SetState( allPackedSprite[i].GetStateIndex("close"));
						allPackedSprite[i].gameObject.name = "canUpgrade_close";
					}
					else if( smallSt != "empty")
					{
						allPackedSprite[i].SetState( allPackedSprite[i].GetStateIndex("up"));
						allPackedSprite[i].gameObject.name = "canUpgrade_up";
					}
					else
					{
						allPackedSprite[i].SetState( allPackedSprite[i].GetStateIndex("empty"));
						allPackedSprite[i].gameObject.name = "canUpgrade_empty";
					}
				}
				// The expand arrow is 'activ' only on big rows that have something to expand. This
				// is checked with the probe form (real false) of AddButtonDamage or AddButtonSASB,
				// which adds nothing. All other rows show 'passiv'.
				if (allPackedSprite[i].gameObject.name == "expand_list")
				{
					if (isBig == 0)
					{
						if( (desc.Contains("DAMAGE") && AddButtonDamage(false) && proverka("DAM_DOWN")) || 
							(desc=="SA" && AddButtonSASB(true, 3, 2, 4, false)) ||
							(desc=="SB" && AddButtonSASB(false, 3, 2, 4, false)) )
						{
							allPackedSprite[i].SetState(allPackedSprite[i].GetStateIndex("activ"));
							continue;
						}
					}
					allPackedSprite[i].SetState(allPackedSprite[i].GetStateIndex("passiv"));
				}	
			}
		}
		// SA and SB are replaced by the actual skill ids only after the GameObject has been named,
		// so the row keeps the key 'SA' or 'SB' while the icon and label use the skill id.
		if (String.Compare(desc, "SA") == 0)
		{
			desc = stat.secondary_skill_a.id;
 			tag = IgDatabase.GetSkillNameTag(stat.secondary_skill_a.id);
		}
		if (String.Compare(desc, "SB") == 0)
		{
			desc = stat.secondary_skill_b.id;
			tag = IgDatabase.GetSkillNameTag(stat.secondary_skill_b.id);
		}
		
		IgIconDesc icon;
		// Formats 0 and 2 use an 'EFFECT_' icon when one exists. IconContains folds damage,
		// usecost, apchange and movechange keys onto shared icons.
		if( isBig==0 || isBig==2)
		{
			if( IgSingletonMonoBehaviour<IgIconsManager>.instance.CheckIcon("EFFECT_"+desc) )
				icon = IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(IconContains("EFFECT_"+desc));
			else
				icon = IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(IconContains(desc));
		}
		else
			icon = IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon("EMPTY");
		
		SimpleSprite[] allCImageForButton = button.gameObject.GetComponentsInChildren<SimpleSprite>(true);
		if(allCImageForButton!=null && allCImageForButton.Length>0)
		{
			SimpleSprite cImageForButton = allCImageForButton[0];
			if (cImageForButton != null)
			{
				IgIconsTools.SetupIcon(cImageForButton, icon);
			}
		}
			
		IgLocalized thisLoc = button.gameObject.GetComponentInChildren<IgLocalized>();
		// When no tag was chosen above, the label tag is 'NAME_' plus the upper-cased key; for
		// example, 'zone_area' becomes NAME_ZONE_AREA.
		if( tag.IsEmpty() )
			tag = GetButtonNameTag(desc);
		thisLoc.Localize(tag);
			
		// scrollLeft stores the list container of the new object. pos is an absolute index, so
		// callers pass one of the pos* fields and then move it themselves.
		UIListItemContainer[] allComp = go.GetComponentsInChildren<UIListItemContainer>(true);
		if( allComp!=null && allComp.Length>0)
		{
			if (pos < 0)
				scrollLeft.AddItem(allComp[0]);
			else
				scrollLeft.InsertItem(allComp[0], pos);
		}
		else
		{	
			Debug.LogWarning("Not find scroll container in button!");
		}		
	}
	/// <summary>
	/// Produces the value text of a base row. In the game view health, AP and armor show 'current /
	/// max'; AP shows '-' when its maximum is 0 or less, and move cost shows '-' when it exceeds
	/// the maximum AP. Outside the game view the stored maximums are shown. Unrecognised keys
	/// return two spaces.
	/// </summary>
	private string znachenieCharacter(string desc)
	{
		if( string.Compare(desc, "HEALTH")==0)
		{
			if( showGameInformation)
				return unit.visualHealth+" / "+unit.maxHealth;
			return ""+unit.maxHealth;
		}
		if( string.Compare(desc, "AP")==0)
		{
			if( showGameInformation)
			{
				if( unit.maxAp<=0)
					return "-";
				if( unit.visualActionPoints<=0)
					return "0 / "+unit.maxAp;
				return unit.visualActionPoints+" / "+unit.maxAp;
			}
			return ""+unit.maxAp;
		}
		if( string.Compare(desc, "ARMOR")==0)
		{
			if( showGameInformation)
			{
				List<IgCombat.SkillEffect> skillEffect = IgSingletonMonoBehaviour<IgCombat>.instance.GetSkillEffects(unit);
				// For listed bosses the shown maximum armor is raised by the negative pierce
				// values of active effects. For example, effects with pierce -2 and 3 give reno
				// -2, so a maximum armor of 10 shows as 'x / 12'.
				if( skillEffect!=null && skillEffect.Count>0 && isBoss() )
				{
					int reno = 0;
					for( int i=0;i<skillEffect.Count;i++)
						reno+= Mathf.Min(skillEffect[i].skill.pierce,0);

					return unit.actualArmor+" / "+(unit.maxArmor-reno);
				}
				return unit.actualArmor+" / "+unit.maxArmor;
			}
			return ""+unit.maxArmor;
		}
		if( string.Compare(desc, "MOVECOST")==0)
		{
			if( showGameInformation)
			{
				int moveCost = unit.moveCost;
				if( moveCost>unit.maxAp)
					return "-";
				return ""+moveCost;
			}
			return ""+unit.parms.maxMoveCost;
		}
		if( string.Compare(desc, "RANGE")==0)
		{			
			return unit.parms.primary.range.ToString();
		}
		// Matches plain 'DAMAGE' and keys that compare between 'DAMAGE_A' and 'DAMAGE_Z', such as
		// the 'DAMAGE_' plus stat id key. Zero or negative damage shows a single space.
		if( ( string.Compare(desc, "DAMAGE_Z") <= 0 && string.Compare(desc, "DAMAGE_A") >= 0 )|| string.Compare(desc, "DAMAGE") == 0)
		{
			if( unit.parms.primary.actualTargetDamage>0)
				return ""+unit.parms.primary.actualTargetDamage;
			else
				return " ";			
		}

		return "  ";
	}
	
	/// <summary>
	/// Maps a row key to the upgrade parameter it buys. Only alive heroes that the player owns get
	/// a type. Plain 'DAMAGE' maps to None, while 'DAMAGE_' plus an id maps to Damage. With
	/// endUpgrIsNone set, a parameter already at its maximum level also maps to None, which is what
	/// hides the upgrade UI for maxed stats.
	/// </summary>
	private IgUnitUpgrades.ParamType GetTypeCharacter(string thisType, bool endUpgrIsNone)
	{
		if( !isAliveHero())
			return IgUnitUpgrades.ParamType.None;
		
		IgUnitUpgrades.ParamType newType;
		if( thisType=="HEALTH")
			newType = IgUnitUpgrades.ParamType.Health;
		else if( thisType=="AP")
			newType = IgUnitUpgrades.ParamType.Ap;
		else if( thisType=="ARMOR")
			newType = IgUnitUpgrades.ParamType.Armor;
		else if( thisType=="SA")
			newType = IgUnitUpgrades.ParamType.SecondaryA;
		else if( thisType=="SB")
			newType = IgUnitUpgrades.ParamType.SecondaryB;
		else if( thisType.Contains("DAMAGE") && thisType!="DAMAGE")
			newType = IgUnitUpgrades.ParamType.Damage;
		else
			return IgUnitUpgrades.ParamType.None;
		
		if( endUpgrIsNone && uppHelp.GetParamUpgradeMaxLevel(newType)==uppHelp.GetParamUpgradeLevel(newType))
			return IgUnitUpgrades.ParamType.None;
		if( !IgSingletonClassic<IgPlayerProfile>.instance.UnitWasBuy(unit.statId))
			return IgUnitUpgrades.ParamType.None;
		
		return newType;
	}
	/// <summary>
	/// Sums up a row's upgrade state as 'empty' (nothing to buy, or the game view), 'close' (the
	/// level has reached the cap and must be uncapped first) or 'level/max'. The endUpgrIsNone
	/// argument is overwritten with true, so maxed parameters give 'empty'. For example, with a
	/// non-final cap whose nextcap is 2 and a maximum of 5, level 3 gives 'close' and level 2 gives
	/// '2/5'.
	/// </summary>
	private string uprgade(string thisType, bool endUpgrIsNone)
	{
		endUpgrIsNone = true;
		if( showGameInformation)
			return "empty";
		
		IgUnitUpgrades.ParamType newType = GetTypeCharacter(thisType, endUpgrIsNone);
		if( newType == IgUnitUpgrades.ParamType.None)
			return "empty";
		
		if( !uppHelp.GetCapLevel(newType).isfinally && ( uppHelp.GetCapLevel(newType).nextcap+1) <= uppHelp.GetParamUpgradeLevel(newType) )
			return "close";
		
		return uppHelp.GetParamUpgradeLevel(newType)+"/"+uppHelp.GetParamUpgradeMaxLevel(newType);
	}
	/// <summary>
	/// Chooses the first selection from the key a caller requested. SA and SB fall back to HEALTH
	/// for units that are not alive heroes. Any key containing DAMAGE becomes 'DAMAGE_' plus the
	/// stat id. Otherwise the first Characters entry that the key contains wins; for example,
	/// 'AP_BONUS' gives 'AP'. Keys that match nothing use the current SA or SB tab for alive
	/// heroes, and HEALTH for everyone else.
	/// </summary>
	private string provNameCharacter(string characterForUpgrade)
	{
		if( !isAliveHero())
		{
			if( characterForUpgrade=="SA" || characterForUpgrade=="SB")
				return "HEALTH";
		}
		if (characterForUpgrade.Contains("DAMAGE"))
		{
			return "DAMAGE_" + unit.statId;
		}
		for( int i=0;i<Characters.Length;i++)
		{
			if( characterForUpgrade.Contains(Characters[i]) )
				return Characters[i];
		}

		if( isAliveHero())
		{
			if( tapState == TAPState.SA )
				return "SA";
			if( tapState == TAPState.SB)
				return "SB";
		}
		
		return "HEALTH";
	}

	/// <summary>
	/// Maps keys onto shared icon names. Any key containing DAMAGE, usecost, apchange or movechange
	/// uses that one icon, and all other keys are returned unchanged.
	/// </summary>
	private string IconContains(string nameIcon)
	{
		if( nameIcon.Contains("DAMAGE"))
			return "DAMAGE";
		if( nameIcon.Contains("usecost"))
			return "usecost";
		if( nameIcon.Contains("apchange"))
			return "apchange";
		if( nameIcon.Contains("movechange"))
			return "movechange";
		return nameIcon;
	}
	
	/// <summary>
	/// Reports whether the given unit has all six upgrade parameters at their maximum level, using
	/// a helper built from its saved profile upgrades. A null unit gives false.
	/// </summary>
	public bool endUpgrade(IgUnit iu)
	{
		if( iu == null)
			return false;
		
		IgUnitUpgradeHelper thisUugradeHelper = new IgUnitUpgradeHelper(IgSingletonClassic<IgDatabase>.instance.GetStatById(iu.statId), IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(iu.statId).upgrades);
		if( thisUugradeHelper == null)
			return false;
		
		if( thisUugradeHelper.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.Health) != thisUugradeHelper.GetParamUpgradeMaxLevel(IgUnitUpgrades.ParamType.Health))
			return false;
		if( thisUugradeHelper.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.Armor) != thisUugradeHelper.GetParamUpgradeMaxLevel(IgUnitUpgrades.ParamType.Armor))
			return false;
		if( thisUugradeHelper.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.Ap) != thisUugradeHelper.GetParamUpgradeMaxLevel(IgUnitUpgrades.ParamType.Ap))
			return false;
		if( thisUugradeHelper.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.Damage) != thisUugradeHelper.GetParamUpgradeMaxLevel(IgUnitUpgrades.ParamType.Damage))
			return false;
		if( thisUugradeHelper.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.SecondaryA) != thisUugradeHelper.GetParamUpgradeMaxLevel(IgUnitUpgrades.ParamType.SecondaryA))
			return false;
		if( thisUugradeHelper.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.SecondaryB) != thisUugradeHelper.GetParamUpgradeMaxLevel(IgUnitUpgrades.ParamType.SecondaryB))
			return false;
		return true;
	}

	/// <summary>
	/// Guards SetOptions, so the scroll registration and event handlers are attached once per
	/// component no matter how many times StandartShow runs.
	/// </summary>
	private bool options_setted = false;

	/// <summary>
	/// One-time wiring. It registers scrollLeft with the GUI manager, routes taps on the fullscreen
	/// confirmation panel to cancelUpgrade, hooks that panel's bring-in event for the back button,
	/// and sends the three tab toggles to TapByUser and the upgrade button to clickUpgrade.
	/// </summary>
	private void SetOptions()
	{
		if (options_setted)
			return;
		
		options_setted = true;
		
		// add scroll to manager
		IgSingletonMonoBehaviour<IgGUIManager>.instance.AddScroll(scrollLeft);
		// setup action callback
		fullPanel.AddInputDelegate(cancelUpgrade);
		fullPanel.onBroughtIn += OnFullPanelBringIn;
		tapSA.SetClickedControlAction(this.TapByUser);
		tapSB.SetClickedControlAction(this.TapByUser);
		tapALL.SetClickedControlAction(this.TapByUser);
		
		buttonUpgr.Clicked += clickUpgrade;
	}

	#region tap
	/// <summary>
	/// Setting the tab state only records it and raises needUpdateTapState. LateUpdate then applies
	/// the pressed look of the toggles, so several changes in one frame produce a single visual
	/// update.
	/// </summary>
	private TAPState tapState
	{
		get { return _tapState; }
		set
		{
			_tapState = value;
			needUpdateTapState = true;
		}
	}

	private bool needUpdateTapState;
	private TAPState _tapState;

	/// <summary>
	/// NONE is for units without tabs, ALL for the full characteristics list, and SA and SB for the
	/// single-skill views.
	/// </summary>
	private enum TAPState
	{
		NONE = 0, ALL = 1, SA = 2, SB = 3
	}
	
	/// <summary>
	/// Applies deferred work once per frame: first the pressed flags of the tab toggles, then a
	/// scroll to the row in needSetActive. needSetActive is cleared after use, so each request runs
	/// once.
	/// </summary>
	void LateUpdate()
	{
		if (needUpdateTapState)
		{
			needUpdateTapState = false;
			tapALL.Tap = tapState == TAPState.ALL;
			tapSA.Tap = tapState == TAPState.SA;
			tapSB.Tap = tapState == TAPState.SB;
		}

		if (needSetActive != null)
		{
			SetScroll(needSetActive);
			needSetActive = null;
		}
	}
	/// <summary>
	/// Row to bring into view on the next LateUpdate. It is set after the list is rebuilt or a row
	/// is selected.
	/// </summary>
	private IgGUIInputHelper needSetActive = null;

	/// <summary>
	/// Passes a stop request to the transitions of the three tab toggles.
	/// </summary>
	public void NeedStopButtonsTransitions()
	{
		tapALL.NeedStopTransitions();
		tapSA.NeedStopTransitions();
		tapSB.NeedStopTransitions();	
	}

	#endregion


	#region show
	/// <summary>
	/// Opens or refreshes the screen for unit iu. It resets the row indices, rebuilds equipment,
	/// chooses the selection, adjusts the indices for rows that proverka will hide, and prepares
	/// the tab bar. It then rebuilds the left list inside left.onDismissed so the rows change while
	/// the panel is out of view. isGame selects the read-only in-game mode, and the first open
	/// forces the path without animation.
	/// </summary>
	public void StandartShow(IgUnit iu, bool isGame, string characterForUpgrade, IgGUIInputHelper buttonUnit, bool tapAnimaton)
	{
		if (!isShow)
		{
			isShow = true;
			tapAnimaton = true;
			if (!isGame)
				IgStatistics.EventBgn("GUI Upgrade");
		}
		
		if (!options_setted)
			SetOptions();
		
		// The defaults match the rows HEALTH, ARMOR, DAMAGE, RANGE, AP, MOVECOST, SA and SB at
		// indices 0 to 7, with posAfterDAMAGE right after DAMAGE; the checks below shift them. For
		// example, with equipment shown and ARMOR hidden the result is HEALTH 1, DAMAGE 2,
		// after-damage 3, SA 6 and SB 7.
		posHEALTH = 0;
		posDAMAGE = 2;
		posAfterDAMAGE = 3;
		posSA = 6;
		posSB = 7;
		unit = iu;
		
		// Must run after unit is assigned and before proverka('EQUIPMENT'), which looks at the
		// rebuilt equipList.
		UpdateEquipment(true, true);
		
		showGameInformation = isGame;
		nameUnit = buttonUnit;
		
		// provNameCharacter reads the hero status and tab state, so it runs after unit is set.
		// mainCharacter may be replaced again below, for dead heroes or rows that proverka hides.
		mainCharacter = provNameCharacter(characterForUpgrade);
		firstAnimation = tapAnimaton;
		Util.SetActiveSafe(allAnimationLeft.gameObject, true);
		Util.SetActiveSafe(allAnimationRight.gameObject, true);
		
		if (proverka("EQUIPMENT"))
		{
			posHEALTH++;
			posDAMAGE++;
			posAfterDAMAGE++;
			posSA++;
			posSB++;
		}
		if (!proverka("ARMOR"))
		{
			posDAMAGE--;
			posAfterDAMAGE--;
			posSA--;
			posSB--;
		}
		if (!proverka("RANGE"))
		{
			posSA--;
			posSB--;
		}
		if (!proverka("AP"))
		{
			posSA--;
			posSB--;
		}
		if (!proverka("MOVECOST"))
		{
			posSA--;
			posSB--;	
		}
		
		if (String.Compare(mainCharacter, "UNIT") == 0)
			buttonUnit.Tap = true;
		
		// uppHelp is refreshed here only for alive heroes, before the right-hand panels read it
		// through Updateright or Tap.
		if (isAliveHero())
			uppHelp = new IgUnitUpgradeHelper(IgSingletonClassic<IgDatabase>.instance.GetStatById(unit.statId), IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(unit.statId).upgrades);
		
		IgDatabase.Stat stat = IgSingletonClassic<IgDatabase>.instance.GetStatById(unit.statId);
		if (isAliveHero())
		{
			tapALL.block = false;
			tapSA.block = false;
			tapSB.block = false;
			tapState = TAPState.ALL;
			
			// Each show adds another handler to tapPanel.onDismissed. The handler brings the tab
			// bar back with the current unit's skill icons and refreshed tab badges.
			tapPanel.onDismissed += () =>
			{
				tapPanel.BringIn();
				IgIconsTools.SetupIcon(tapSApicture, IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(stat.secondary_skill_a.id));
				IgIconsTools.SetupIcon(tapSBpicture, IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(stat.secondary_skill_b.id));
				UpdateSASBcanUpgrades();
			};
			// On the first open the dismissal is immediate, so the handler runs without an
			// animation.
			if (firstAnimation)
				tapPanel.DismissImmediate();
			else
				tapPanel.Dismiss();
		}
		else
		{
			tapALL.block = true;
			tapSA.block = true;
			tapSB.block = true;
			tapState = TAPState.NONE;
			
			tapPanel.Dismiss();
		}
		
		right.BringIn();
		tapPlashkaPanel.BringIn();
		
		if (!Util.IsActiveSafe(elementPanel.gameObject))
			elementPanel.BringIn();
		
		// There are three paths. An SA or SB selection on an alive hero goes through Tap, which
		// rebuilds the list with that skill's rows. A dead hero gets a single 'DEAD' row. Every
		// other case gets the effect rows plus the base rows.
		if (isAliveHero() && (mainCharacter == "SA" || mainCharacter == "SB"))
		{
			if (mainCharacter == "SA")
				Tap(tapSA, false);
			else
				Tap(tapSB, false);
		}
		else if (isHero() && unit.dead)
		{
			// The 'DEAD' key passes proverka for dead units and drives the death countdown text in
			// UpdateZnTextPlus.
			mainCharacter = "DEAD";
			Destroy();

			left.onDismissed += () => AddBaseCharacteristicsButtons();
			
			if (firstAnimation)
				left.DismissImmediate();
			else
				left.Dismiss();
			
			Updateright();
		}
		else
		{
			// A requested row that proverka would hide falls back to HEALTH, so the selection
			// matches a row that exists. 'UNIT' is kept because it selects the separate nameUnit
			// button.
			if (mainCharacter != "UNIT" && !proverka(mainCharacter))
				mainCharacter = "HEALTH";
			
			Destroy();

			left.onDismissed += () =>
			{
				AddEffect();
				AddBaseCharacteristicsButtons();
			};

			// The base-characteristics guide is shown only when a list row, not the unit itself,
			// is selected.
			if (String.Compare(mainCharacter, "UNIT") != 0)
				left.onDismissed += () => ShowUnitInfoBaseCharacteristics();

			if (firstAnimation)
				left.DismissImmediate();
			else
				left.Dismiss();
			
			Updateright();
		}
		
		IgGUIManager.SetStatePanels(labels, true, false);
	}
	
	/// <summary>
	/// Scrolls the left list to the row that owns but. The current scroll offset is read as a
	/// fraction of the unviewable area before the list's LateUpdate is forced so new rows are laid
	/// out. That fraction is written back before easing to the row index, so the jump starts from
	/// where the user was.
	/// </summary>
	private void SetScroll(IgGUIInputHelper but)
	{
		if (but == null)
			return;
		
		GameObject gobject = but.gameObject.transform.parent.gameObject;
		if (gobject == null)
			return;
		
		UIListItemContainer[] allComp = gobject.GetComponentsInChildren<UIListItemContainer>(true);
		if (allComp == null || allComp.Length == 0)
			return;
		
		int pos = allComp[0].Index;
		float size = scrollLeft.UnviewableArea;
		float curPos = scrollLeft.Mover.transform.localPosition.y/size;
		
		scrollLeft.LateUpdate();
		
		scrollLeft.ScrollPosition = curPos;
		scrollLeft.ScrollToItem(pos, scrollLeft.positionEaseDuration);
	}
	#endregion

	/// <summary>
	/// Sets a sprite state and then resizes its width to match the aspect ratio of that state's
	/// first frame at the current height. For example, a frame with UV height 0.1 and width 0.2
	/// gives prop 0.5, so a height of 20 becomes a width of 40.
	/// </summary>
	private void SetStateCoinsGems(PackedSprite ps, int state)
	{
		using (new TemporaryActivate(ps.gameObject))
		{	
			ps.SetState(state);
			float prop = ps.States[state].spriteFrames[0].uvs.height / ps.States[state].spriteFrames[0].uvs.width;
		
			ps.SetSize(ps.height / prop, ps.height);
		}
	}
//************************** PANEL icon, name, description
	private bool UpdateName(bool doChange)
	{
		// The right-hand UpdateX methods share one contract. With doChange true they write the new
		// content, store it in a cached field and bring their panel in, returning false. With
		// doChange false they only compare the cached field with what mainCharacter now needs and
		// return true when it differs. Here the title is the unit name, the SA or SB skill name,
		// or 'NAME_' plus the key.
		IgLocalizationTag tag;
		if (mainCharacter == "UNIT")
			tag = IgUnit.GetNameTag(unit.statId);
		else if (mainCharacter == "SA")
		{
			IgDatabase.Stat stat = IgSingletonClassic<IgDatabase>.instance.GetStatById(unit.statId);
			tag = IgDatabase.GetSkillNameTag(stat.secondary_skill_a.id);
		}
		else if (mainCharacter == "SB")
		{
			IgDatabase.Stat stat = IgSingletonClassic<IgDatabase>.instance.GetStatById(unit.statId);
			tag = IgDatabase.GetSkillNameTag(stat.secondary_skill_b.id);
		}
		else
			tag = GetButtonNameTag(mainCharacter);
	
		if (doChange)
		{
			labelrightTag = tag;
			labelRight.Localize(tag);
		}
		else
		{
			if (labelrightTag != tag)
				return true;
		}
		
		if (doChange && labelPanel != null)
			labelPanel.BringIn();

	         return false;
	}
	
	/// <summary>
	/// Cached title tag that UpdateName(false) compares against.
	/// </summary>
	private IgLocalizationTag labelrightTag;
	
	/// <summary>
	/// Cached description. For text built from strings it holds the text itself wrapped as a tag,
	/// so UpdateDescription(false) compares by content.
	/// </summary>
	private IgLocalizationTag descriptionTag;
	
	/// <summary>
	/// Standard hide step: once the panel has finished dismissing, its onDismissed handler rewrites
	/// it with UpdateName(true), which also brings it back in.
	/// </summary>
	private void HideName()
	{
		if (labelPanel == null)
			return;
		
		labelPanel.onDismissed += () => UpdateName(true);
		labelPanel.Dismiss();
	}
	
	/// <summary>
	/// Builds the description. 'UNIT' shows the unit description, and 'EQUIPMENT' shows a blank tag
	/// plus the equipment list. Other keys pick text by priority: a capped upgrade shows the uncap
	/// text, an upgradable damage row its per-level text, and then effect rows, range (with
	/// ammunition range bonuses) and plain keys. Outside the capped case, a child skill tag from
	/// ChildSkill replaces the result.
	/// </summary>
	private bool UpdateDescription(bool doChange)
	{
		if(doChange && descriptionPanel!=null)
			descriptionPanel.BringIn();
		
		bool equip = mainCharacter == "EQUIPMENT";
		if (mainCharacter == "UNIT" || equip)
		{
			IgLocalizationTag tag;
			if (mainCharacter == "UNIT")
				tag = IgUnit.GetDescriptionTag(unit.statId);
			else
				tag = IgLocalizationTag.space;
			
			if (doChange)
			{
				descriptionTag = tag;
				
				descriptionListText.SetTag(descriptionTag);
				
				if (equip)
					UpdateEquipment(false);
				else
					equipPanel.Dismiss();
			}
			else
			{
				if (descriptionTag != tag)
					return true;
			}
			
			if (doChange && descriptionPanel != null)
				descriptionPanel.BringIn();			
			
			return false;
		}
		
		string descriptionText = string.Empty;
		string desc = mainCharacter;
		if (mainCharacter == "SA")
		{
			IgDatabase.Stat stat = IgSingletonClassic<IgDatabase>.instance.GetStatById(unit.statId);
			desc = stat.secondary_skill_a.id;
		}
		if (mainCharacter == "SB")
		{
			IgDatabase.Stat stat = IgSingletonClassic<IgDatabase>.instance.GetStatById(unit.statId);
			desc = stat.secondary_skill_b.id;
		}
		// A capped selection skips every other source, ChildSkill included.
		if (uprgade(mainCharacter, true) == "close")
			descriptionText = IgSingletonClassic<IgLocalization>.instance.GetString(IgLocTag.DESC_UNCAP);
		else
		{	
			// The per-level tag comes from the level string. For a stat id 'abc' at level 2 of 5
			// this gives 'DESC_DAMAGE_ABC_2/5', the same form that GetUnitUpgradeSkillsDesc
			// yields.
			if( GetTypeCharacter(mainCharacter, true) == IgUnitUpgrades.ParamType.Damage && !showGameInformation && uprgade(mainCharacter, true) != "empty")
				descriptionText = IgSingletonClassic<IgLocalization>.instance.GetString(GetSkillDescUpgradeTag(desc, uprgade(mainCharacter, true)));
			else if (mainCharacter.Contains("EFFECT_"))
			{
				int thisNumberEffect = -1;
				for( int i=0;i<listEffect.Count;i++)
				{
					if( listEffect[i].effect.skill!=null && mainCharacter.Contains(listEffect[i].effect.skill.id) )
						thisNumberEffect = i;
				}
				descriptionText = DescriptionEffect(thisNumberEffect);
			}
			else if (mainCharacter.Contains("RANGE") && unit.parms.primary != null 
				&& IgSingletonMonoBehaviour<IgCombat>.isInstantiated)
			{
				descriptionText = IgSingletonClassic<IgLocalization>.instance.GetString(GetButtonDescTag(desc));
				IgDatabase.Ammunition ammo = IgSingletonClassic<IgDatabase>.instance.FindAmmunitionById(unit.GetDescAmmunition(IgDatabase.Ammunition.AmmunitionType.WEAPON));
				if (ammo != null && ammo.skill != null)
				{
					// Each ammunition skill with a positive range_change appends one line,
					// formatted with the ammunition name and the bonus.
					foreach (IgDatabase.Skill skill in ammo.skill)
					{
						if (skill.range_change <= 0) continue;
						string addText = IgSingletonClassic<IgLocalization>.instance.GetString(IgLocTag.DESC_RANGE_UP);
						addText = string.Format(addText, IgSingletonClassic<IgLocalization>.instance.GetString(IgDatabase.GetAmmunitionNameTag(ammo.id)), skill.range_change.ToString());
						descriptionText = descriptionText + '\n' + addText;
					}

				}
			}
			else
				descriptionText = IgSingletonClassic<IgLocalization>.instance.GetString(GetButtonDescTag(desc));

			// A non-empty ChildSkill tag replaces whatever text the branches above produced.
			IgLocalizationTag childSLT = ChildSkill();
			if( !childSLT.IsEmpty() )
				descriptionText = IgSingletonClassic<IgLocalization>.instance.GetString(childSLT);
		}
		
		if (doChange)
		{
			// Empty text is logged and the previous description is kept. The panel was already
			// brought in at the top of this method.
			if( descriptionText==null || descriptionText==string.Empty || descriptionText==" ")
			{
				Debug.LogError("ERROR SAMPLOVA descriptionText null or empty \nmainCharacter="+mainCharacter+"/n unit="+unit.statId+"/n uprgade (mainCharacter, true)="+uprgade (mainCharacter, true));
				return false;
			}
			descriptionListText.SetString(descriptionText);
			// The text itself becomes the cached tag, so the compare mode below can check by
			// content.
			descriptionTag = new IgLocalizationTag(descriptionText);
		}
		else
		{
			// Compare mode compares the raw text, so any change in a formatted value, such as a
			// range bonus, counts as a change.
			if (descriptionTag.tag != descriptionText)
				return true;
		}
		
		if (doChange && descriptionPanel!=null)
			descriptionPanel.BringIn();
		
		return false;
	}
	
	/// <summary>
	/// Also dismisses the equipment panel. UpdateDescription(true) then reopens it for EQUIPMENT
	/// through UpdateEquipment, or dismisses it again for other keys.
	/// </summary>
	private void HideDescription()
	{
		if (descriptionPanel == null)
			return;
		
		descriptionPanel.onDismissed += () => UpdateDescription(true);
		descriptionPanel.Dismiss();
		equipPanel.Dismiss();
	}
	
	/// <summary>
	/// Switches the centre backing between plashkaDark (UNIT or EQUIPMENT selected on a living
	/// unit) and plashkaSvetlaya (all other cases, including a dead unit's UNIT view). isSvetlaya
	/// caches which of the two is visible.
	/// </summary>
	private bool UpdateCentrPlashka(bool doChange)
	{
		if ((mainCharacter == "UNIT" || mainCharacter == "EQUIPMENT") && !IgSingletonClassic<IgPlayerProfile>.i.IsUnitDead(unit.statId))
		{
			if (doChange)
			{
				IgUtilsExtensions.SetRenderableRecursively(plashkaDark, true);
				IgUtilsExtensions.SetRenderableRecursively(plashkaSvetlaya, false);
				isSvetlaya = false;
			}
			else
			{
				if (isSvetlaya)
					return true;
			}
		}
		else
		{
			if (doChange)
			{
				IgUtilsExtensions.SetRenderableRecursively(plashkaDark, false);
				IgUtilsExtensions.SetRenderableRecursively(plashkaSvetlaya, true);
				isSvetlaya = true;
			}
			else
			{
				if (!isSvetlaya)
					return true;
			}
		}
		
		if(doChange && plashkaCentrPanel!=null)
			plashkaCentrPanel.BringIn();
		
		return false;
	}
	
	private void HideCentrPlashka()
	{
		if (plashkaCentrPanel == null)
			return;
		
		plashkaCentrPanel.onDismissed += () => UpdateCentrPlashka(true);
		plashkaCentrPanel.Dismiss();
	}

	/// <summary>
	/// Builds per-level description tags; for example, ('s_acid', '2') gives DESC_S_ACID_2.
	/// </summary>
	private static IgLocalizationTag GetSkillDescUpgradeTag(string id, string up)
	{
		return new IgLocalizationTag("DESC_" + id.ToUpper() + "_" + up);
	}

	/// <summary>
	/// Returns a description tag that replaces the normal one, or an empty tag. For an alive hero
	/// on SA or SB, the game-view text wins over the not-hired text, which wins over the per-level
	/// text for the current upgrade state. After that, if mainCharacter equals the id of an onKill
	/// or onAttack child of any of the unit's three skills, the tag for that child's own upgrade
	/// level replaces the result.
	/// </summary>
	private IgLocalizationTag ChildSkill()
	{
		IgLocalizationTag slt = IgLocalizationTag.empty;
		if( !isAliveHero())
			return slt;
		if( mainCharacter == "SA" || mainCharacter == "SB")
		{
			IgUnitUpgrades.ParamType newType;
			string childSkill;
			if (mainCharacter == "SA")
			{
				newType = IgUnitUpgrades.ParamType.SecondaryA;
				childSkill = unit.parms.secondaryA.id;
			}
			else
			{
				newType = IgUnitUpgrades.ParamType.SecondaryB;
				childSkill = unit.parms.secondaryB.id;
			}
			
			if (!showGameInformation && uprgade(mainCharacter, true) != "close" && uprgade(mainCharacter, true) != "empty")
				slt = GetSkillDescUpgradeTag(childSkill, uprgade(mainCharacter, true));
			
			IgPlayerProfile.UnitInfo info = IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(unit.statId);
			if (info != null && !info.isbuy)
			{
				// For these four skills, an unhired unit shows the level 0 text instead of the
				// generic description.
				if (childSkill == "s_acid" || childSkill == "s_blind" || childSkill == "s_bulletstorm" || childSkill == "s_robbery")
					slt = GetSkillDescUpgradeTag(childSkill, "0");
				else
					slt = IgDatabase.GetSkillDescTag(childSkill);
			}
			// In the game view the generic description is used unless the upgrade level is below
			// the skill's fixed threshold, in which case the level 0 text is shown; for example,
			// s_blind at level 2 shows DESC_S_BLIND_0.
			if (showGameInformation)
			{
				slt = IgDatabase.GetSkillDescTag(childSkill);
				if (childSkill == "s_acid" && uppHelp.GetParamUpgradeLevel(newType) < 4)
					slt = IgLocTag.DESC_S_ACID_0;
				if (childSkill == "s_blind" && uppHelp.GetParamUpgradeLevel(newType) < 3)
					slt = IgLocTag.DESC_S_BLIND_0;
				if (childSkill == "s_bulletstorm" && uppHelp.GetParamUpgradeLevel(newType) < 6)
					slt = IgLocTag.DESC_S_BULLETSTORM_0;
				if (childSkill == "s_robbery" && uppHelp.GetParamUpgradeLevel(newType) < 7)
					slt = IgLocTag.DESC_S_ROBBERY_0;
			}
		}
		
		// The lists are scanned in the order SA onKill, SA onAttack, SB onKill, SB onAttack,
		// primary onKill, primary onAttack, and a later match overwrites an earlier one when ids
		// repeat.
		IgSkill childSkillForButton = null;
		if (unit.parms.secondaryA.onKill != null && unit.parms.secondaryA.onKill.Length > 0)
		{
			for (int i = 0; i < unit.parms.secondaryA.onKill.Length; i++)
			{
				if (unit.parms.secondaryA.onKill[i].id == mainCharacter)
					childSkillForButton = unit.parms.secondaryA.onKill[i];
			}
		}
		
		if (unit.parms.secondaryA.onAttack != null && unit.parms.secondaryA.onAttack.Length > 0)
		{
			for (int i = 0; i < unit.parms.secondaryA.onAttack.Length; i++)
			{
				if (unit.parms.secondaryA.onAttack[i].id == mainCharacter)
					childSkillForButton = unit.parms.secondaryA.onAttack[i];
			}
		}
		
		if (unit.parms.secondaryB.onKill != null && unit.parms.secondaryB.onKill.Length > 0)
		{
			for (int i = 0; i < unit.parms.secondaryB.onKill.Length; i++)
			{
				if( unit.parms.secondaryB.onKill[i].id == mainCharacter)
					childSkillForButton = unit.parms.secondaryB.onKill[i];
			}
		}
		
		if( unit.parms.secondaryB.onAttack!=null && unit.parms.secondaryB.onAttack.Length>0)
		{
			for( int i=0;i<unit.parms.secondaryB.onAttack.Length;i++)
			{
				if( unit.parms.secondaryB.onAttack[i].id == mainCharacter)
					childSkillForButton = unit.parms.secondaryB.onAttack[i];
			}
		}
		
		if( unit.parms.primary.onKill!=null && unit.parms.primary.onKill.Length>0)
		{
			for( int i=0;i<unit.parms.primary.onKill.Length;i++)
			{
				if( unit.parms.primary.onKill[i].id == mainCharacter)
					childSkillForButton = unit.parms.primary.onKill[i];
			}
		}
	
		if( unit.parms.primary.onAttack!=null && unit.parms.primary.onAttack.Length>0)
		{
			for( int i=0;i<unit.parms.primary.onAttack.Length;i++)
			{
				if( unit.parms.primary.onAttack[i].id == mainCharacter)
					childSkillForButton = unit.parms.primary.onAttack[i];
			}
		}
	
		if (childSkillForButton != null)
		{
			slt = GetSkillDescUpgradeTag(childSkillForButton.id, uppHelp.GetSecondaryUpgradeLevel(childSkillForButton.id).ToString());
		}	
		
		return slt;
	}
	
	/// <summary>
	/// Chooses the big icon. UNIT gets 'EMPTY', and health, armor, AP and the unit damage row get
	/// their own stat icon. SA and SB get the skill icon, or its 'EFFECT_' icon when only that
	/// exists. All other keys get 'EMPTY'. iconTag caches the chosen name for compare mode.
	/// </summary>
	private bool UpdateIcon(bool doChange)
	{
		string childSkillForIcon = mainCharacter;
		if (mainCharacter == "SA")
		{
			IgDatabase.Stat stat = IgSingletonClassic<IgDatabase>.instance.GetStatById(unit.statId);
			childSkillForIcon = stat.secondary_skill_a.id;
		}
		if (mainCharacter == "SB")
		{
			IgDatabase.Stat stat = IgSingletonClassic<IgDatabase>.instance.GetStatById(unit.statId);
			childSkillForIcon = stat.secondary_skill_b.id;
		}
		if (mainCharacter.Contains("DAMAGE"))
		{
			childSkillForIcon = "DAMAGE";
		}
		// UNIT sets the icon in both modes and returns before iconPanel is brought in.
		if (mainCharacter == "UNIT")
		{
			iconTag = "EMPTY";
			
			IgIconsTools.SetupIcon(icon0, IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(iconTag));
			return false;
		}
		else if (mainCharacter == "HEALTH" || mainCharacter == "ARMOR" || mainCharacter == "AP" || (mainCharacter.Contains("DAMAGE") && (mainCharacter != "DAMAGE")))
		{
			if (doChange)
			{
				iconTag = childSkillForIcon;
				IgIconsTools.SetupIcon(icon0, IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(IconContains(childSkillForIcon)));
			}
			else
			{
				if (iconTag != childSkillForIcon)
					return true;
			}
		}
		else
		{
			if (mainCharacter == "SA" || mainCharacter == "SB")
			{
				if (!IgSingletonMonoBehaviour<IgIconsManager>.instance.CheckIcon(childSkillForIcon) && IgSingletonMonoBehaviour<IgIconsManager>.instance.CheckIcon("EFFECT_" + childSkillForIcon))
				{
					if (doChange)
					{
						IgIconsTools.SetupIcon(icon0, IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(IconContains("EFFECT_" + childSkillForIcon)));
						iconTag = "EFFECT_" + childSkillForIcon;
					}
					else
					{
						if (iconTag != "EFFECT_" + childSkillForIcon)
							return true;
					}
				}
				else
				{
					if (doChange)
					{
						IgIconsTools.SetupIcon(icon0, IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(IconContains(childSkillForIcon)));
						iconTag = childSkillForIcon;
					}
					else
					{
						if (iconTag != childSkillForIcon)
							return true;
					}
				}
			}
			else
			{
				if (doChange)
				{
					IgIconsTools.SetupIcon(icon0, IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(IconContains("EMPTY")));
					iconTag = "EMPTY";
				}
				else
				{
					if (iconTag != "EMPTY")
						return true;
				}
			}
		}
		
		if (doChange && iconPanel != null)
			iconPanel.BringIn();
		
		return false;
	}
	
	private string iconTag;
	
	private void HideIcon()
	{
		if (iconPanel == null)
			return;
		
		iconPanel.onDismissed += () => UpdateIcon(true);
		iconPanel.Dismiss();
	}

//******************************** PRICE
	private IgCurrencyConverter.Price priceTag;
	
	/// <summary>
	/// Price of what the upgrade button would buy. It is null in the game view. For the UNIT row or
	/// an unhired unit it is the hire price, and null when that price is 0. Otherwise it is null
	/// for selections with no upgrade type, the cap price at a cap, and the price of the next step
	/// of the parameter at its current level.
	/// </summary>
	private IgCurrencyConverter.Price getPrice()
	{
		if (showGameInformation)
			return null;

		if ((mainCharacter == "UNIT" || !IgSingletonClassic<IgPlayerProfile>.instance.UnitWasBuy(unit.statId)))
		{
			IgCurrencyConverter.Price up = IgCurrencyConverter.GetUnitBuyPrice(unit.statId);
			if (up.price == 0)
				return null;
			return up;
		}
		IgUnitUpgrades.ParamType newType = GetTypeCharacter(mainCharacter, true);
		if( newType == IgUnitUpgrades.ParamType.None)
			return null;
		if (uprgade(mainCharacter, true) == "close")
			return uppHelp.GetCapPrice();
		return uppHelp.GetParamUpgradePrice(newType, uppHelp.GetParamUpgradeLevel(newType));
	}
	
	/// <summary>
	/// A null price shows an empty currency icon and a blank amount. Any other price shows the gems
	/// icon or the money icon and the number. Compare mode checks the cached price against a
	/// freshly computed one with Price.IsEqual.
	/// </summary>
	private bool UpdatePrice(bool doChange)
	{
		IgCurrencyConverter.Price thisPrice = getPrice();
		if (doChange)
		{
			priceTag = thisPrice;
			
			if (priceTag == null)
			{
				isCoins.SetupEmptyIcon();
				price.Text = " ";
			}
			else
			{
				if (priceTag.curr == IgCurrency.Gems)
					isCoins.SetupCurrencyIcon(IgCurrency.Gems);
				else
					isCoins.SetupCurrencyIcon(IgCurrency.Money);
				price.Text = priceTag.price.ToString();
			}
			
			pricePanel.BringIn();

	         return false;
		}
		return !IgCurrencyConverter.Price.IsEqual(priceTag, thisPrice);
	}
	
	private void HidePrice()
	{
		pricePanel.onDismissed += () => UpdatePrice(true);
		pricePanel.Dismiss();
	}

//****************************** zn, znMax and lock
	private string lockedText;
	private string lockedPS;
	
	/// <summary>
	/// Shows the level readout and the lock sprite. The 'empty' state with a blank readout is used
	/// when nothing can be bought or in the game view. 'uncap' with the level/max text is used at a
	/// cap, where it also starts the cap guide dialog outside the game view. 'upgr' with the same
	/// text is used otherwise. lockedText and lockedPS cache the text and the state name.
	/// </summary>
	private bool UpdateLocked(bool doChange)
	{
		IgUnitUpgrades.ParamType newType = GetTypeCharacter(mainCharacter, true);
		if( newType==IgUnitUpgrades.ParamType.None || showGameInformation)
		{

			if (doChange)
			{
				lockedText = null;
				lockedPS = null;
				
				znUpgrNowMax.Text = " ";
				
				SetStateCoinsGems(isLocked, isLocked.GetStateIndex("empty"));
			}
			else
			{
				if( lockedText!=null || lockedPS!=null)
					return true;
			}
		}
		else if (uprgade(mainCharacter, true) == "close")
		{
			if (doChange)
			{
				lockedText = uppHelp.GetParamUpgradeLevel(newType)+"/"+uppHelp.GetParamUpgradeMaxLevel(newType);
				znUpgrNowMax.Text = lockedText;
				
				SetStateCoinsGems(isLocked, isLocked.GetStateIndex("uncap"));
				lockedPS = "uncap";
				if( !showGameInformation )
					IgGuideDialog.ShowCharacterUpdateCap(dialogcap_left_place, isLocked.gameObject, buttonUpgr.gameObject);
			}
			else
			{
				if (lockedText != uppHelp.GetParamUpgradeLevel(newType)+"/"+uppHelp.GetParamUpgradeMaxLevel(newType) || lockedPS != "uncap")
					return true;
			}
		}
		else
		{
			if (doChange)
			{
				lockedText = uppHelp.GetParamUpgradeLevel(newType)+"/"+uppHelp.GetParamUpgradeMaxLevel(newType);
				znUpgrNowMax.Text = lockedText;
				
				SetStateCoinsGems(isLocked, isLocked.GetStateIndex("upgr"));
				lockedPS = "upgr";
			}
			else
			{
				if (lockedText != uppHelp.GetParamUpgradeLevel(newType)+"/"+uppHelp.GetParamUpgradeMaxLevel(newType) || lockedPS != "upgr")
					return true;
			}
		}
		
		if (doChange)
			lockedPanel.BringIn();

	         return false;
	}
	
	private void HideLocked()
	{
		lockedPanel.onDismissed += () => UpdateLocked(true);
		lockedPanel.Dismiss();
	}

//************************************ button upgrade
	private string stateButtonUpgr
	{	
		// Upgrade button mode. 'empty' turns the button's input off through SetEnableEZGUI, while
		// 'passiv', 'inactive' and 'activ' keep it on. The value also serves as the cache that
		// UpdateButtonUpgr compares against.
		get { return _stateButtonUpgr; }
		set
		{
			_stateButtonUpgr = value;
			
			IgGUIManager.SetEnableEZGUI(buttonUpgr.gameObject, _stateButtonUpgr != "empty");
		}
	}
	
	private string _stateButtonUpgr = String.Empty;
	
	/// <summary>
	/// Sets the upgrade button mode. An unhired unit gets 'inactive' and never reports a change.
	/// The button is hidden ('empty') in the game view and when no upgrade type applies (for UNIT
	/// only when its profile info exists), unless an SA or SB tab's skill is still below its
	/// maximum level. Otherwise it is 'passiv', or 'inactive' with its own input hook while a
	/// tutorial is pending.
	/// </summary>
	private bool UpdateButtonUpgr(bool doChange)
	{
		IgPlayerProfile.UnitInfo info = IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(unit.statId);
		if (info != null && !info.isbuy)
		{
			stateButtonUpgr = "inactive";
			processedUpgradeButton = true;
			if (doChange)
				buttonUpgrPanel.BringIn();

	         return false;
		}
		
		IgUnitUpgrades.ParamType newType = GetTypeCharacter(mainCharacter, true);
		
		bool skillTabUpgradable = newType == IgUnitUpgrades.ParamType.None && (_tapState == TAPState.SA || _tapState == TAPState.SB);
		bool tabSkillBelowMax = (_tapState == TAPState.SA && uppHelp.GetParamUpgradeMaxLevel(IgUnitUpgrades.ParamType.SecondaryA) > uppHelp.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.SecondaryA))
			|| (_tapState == TAPState.SB && uppHelp.GetParamUpgradeMaxLevel(IgUnitUpgrades.ParamType.SecondaryB) > uppHelp.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.SecondaryB));
		skillTabUpgradable = skillTabUpgradable && tabSkillBelowMax;
		
		if (showGameInformation || 
		    ((newType == IgUnitUpgrades.ParamType.None && (mainCharacter != "UNIT" || (info != null && info.isbuy))) && !skillTabUpgradable)
		   )
		{
			// Hiding the button also stops the pending guide coroutine.
			StopCoroutine("ShowDialogAboutUpgradeButton");
			
			if (doChange)
				stateButtonUpgr = "empty";
			else
			{
				if (stateButtonUpgr != "empty")
					return true;
			}
		}
		else if (!IgGuideDialog.BeforeUncompletedTutorialMode())
		{
			if (doChange)
				stateButtonUpgr = "passiv";
			else
			{
				if (stateButtonUpgr != "passiv")
					return true;
			}
			
			processedUpgradeButton = true;
		}
		else
		{
			if (doChange)
			{
				// In tutorial mode the button is drawn disabled, but its DisableInput hook still
				// detects a click and runs clickUpgrade with the usual sound and active
				// transition.
				UIButton ub = buttonUpgr.Control as UIButton;
				if (ub != null)
				{
					ub.SetControlState(UIButton.CONTROL_STATE.DISABLED);
					ub.DisableInput = (ref POINTER_INFO ptr) =>
					{
						if (IgSingletonMonoBehaviour<IgGUIManager>.instance.IsButtonClick(IgGUIManager.sinvokes, ref ptr, ub, true))
						{
							ub.PlayActiveAnimation();
							clickUpgrade();
							buttonUpgr.SoundToClick();
							if (buttonUpgr.ActiveTransitions != null)
								buttonUpgr.ActiveTransitions.BringIn();
						}
					};
				}
				stateButtonUpgr = "inactive";
			}
			else
			{
				if (stateButtonUpgr != "inactive")
					return true;
			}
			
			processedUpgradeButton = true;
		}
		
		if (doChange)
			buttonUpgrPanel.BringIn();
		
		return false;
	}
	
	private void HideButtonUpgr()
	{
		buttonUpgrPanel.onDismissed += () => UpdateButtonUpgr(true);
		buttonUpgrPanel.Dismiss();
	}

//***************************************** text under the lock
	[LocalizationField("UserInfoLogoUpgrade")]
	public IgLocalized logoUpgrade;
	
	/// <summary>
	/// Writes the caption and caches its tag for the compare mode of UpdateLogoUpgr and the 'to
	/// upgrade' check in clickUpgradeImpl.
	/// </summary>
	private void SetUserInfoLogoUpgrade(IgLocalizationTag t)
	{
		logoUpgrade.Localize(t);
		logoUpgrTag = t;
	}
	
	private IgLocalizationTag logoUpgrTag;
	
	/// <summary>
	/// Chooses the caption under the lock, checking in this order. Unhired units outside the game
	/// view get the hire text. An SA or SB tab whose skill is below its maximum gets the 'to
	/// upgrade' text while the selection has no upgrade type. The caption is blank when nothing is
	/// upgradable, the unit is dead, or in the game view. After that come resurrect for a dead
	/// unit's UNIT row, uncap at a cap, and upgrade. Missing profile info reports a change without
	/// writing anything.
	/// </summary>
	private bool UpdateLogoUpgr(bool doChange)
	{
		IgPlayerProfile.UnitInfo info = IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(unit.statId);
		if( info==null)
			return true;
		if( !info.isbuy && !showGameInformation)
		{
			if (doChange)
				SetUserInfoLogoUpgrade(IgLocTag.GUI_HIRE);
			else
			{
				if (logoUpgrTag != IgLocTag.GUI_HIRE)
					return true;
			}
			
			if (doChange && logoUpgradePanel != null)
				logoUpgradePanel.BringIn();

	         return false;
		}
		
		IgUnitUpgrades.ParamType newType = GetTypeCharacter(mainCharacter, true);
		
		if (!showGameInformation && newType == IgUnitUpgrades.ParamType.None &&
		    (_tapState == TAPState.SA || _tapState == TAPState.SB))
		{
			bool tabSkillBelowMax = (_tapState == TAPState.SA && uppHelp.GetParamUpgradeMaxLevel(IgUnitUpgrades.ParamType.SecondaryA) > uppHelp.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.SecondaryA))
				|| (_tapState == TAPState.SB && uppHelp.GetParamUpgradeMaxLevel(IgUnitUpgrades.ParamType.SecondaryB) > uppHelp.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.SecondaryB));
			if (tabSkillBelowMax)
			{
				if (doChange)
				{
					SetUserInfoLogoUpgrade(IgLocTag.GUI_TO_UPGRADE);
					if (logoUpgradePanel != null)
						logoUpgradePanel.BringIn();
				}
				else
				{
					if (logoUpgrTag != IgLocTag.GUI_TO_UPGRADE)
						return true;
				}
				return false;
			}
		}
		
		// Because the blank branch also checks for a dead unit, a dead unit shows a blank caption
		// for any selection except the UNIT row of an unowned unit.
		bool btIsDead = IgSingletonClassic<IgPlayerProfile>.i.IsUnitDead(unit.statId);
		if((( newType==IgUnitUpgrades.ParamType.None || btIsDead) && ( mainCharacter!="UNIT" || info.isbuy)) || showGameInformation)
		{
			if (doChange)
				SetUserInfoLogoUpgrade(IgLocalizationTag.space);
			else
			{
				if (logoUpgrTag != IgLocalizationTag.space)
					return true;
			}
		}
		else if (mainCharacter == "UNIT" && btIsDead)
		{
			if (doChange)
				SetUserInfoLogoUpgrade(IgLocTag.GUI_RESURRECT);
			else
			{
				if (logoUpgrTag != IgLocTag.GUI_RESURRECT)
					return true;
			}
		}
		else if (uprgade(mainCharacter, true) == "close")
		{
			if (doChange)
				SetUserInfoLogoUpgrade(IgLocTag.NAME_UNCAP);
			else
			{
				if (logoUpgrTag != IgLocTag.NAME_UNCAP)
					return true;
			}
		}
		else
		{
			if (doChange)
				SetUserInfoLogoUpgrade(IgLocTag.GUI_UPGRADE);
			else
			{
				if (logoUpgrTag != IgLocTag.GUI_UPGRADE)
					return true;
			}
		}
		
		if (doChange && logoUpgradePanel != null)
			logoUpgradePanel.BringIn();

	         return false;
	}
	
	private void HideLogoUpgr()
	{
		if (logoUpgradePanel == null)
			return;
		
		logoUpgradePanel.onDismissed += () => UpdateLogoUpgr(true);
		logoUpgradePanel.Dismiss();
	}

//****************************** 5% 20%

	private IgLocalizationTag text0;
	/// <summary>
	/// Two bonus slots under the level readout. text0 with zn0 and text1 with zn1 hold each slot's
	/// label tag and signed value, and posZn0 records which anchor zn0 was placed at (0 or 1). An
	/// empty tag and a null value mean the slot is blank.
	/// </summary>
	private IgLocalizationTag text1;
	private string zn0;
	private string zn1;
	private int posZn0 = 0;

	/// <summary>
	/// These setters only store the tag; their parameters carry the LocalizationTag attribute.
	/// </summary>
	private void SetUserInfoText0([LocalizationTag("UserInfoText0")] IgLocalizationTag v)
	{
		text0 = v;
	}
	private void SetUserInfoText1([LocalizationTag("UserInfoText1")] IgLocalizationTag v)
	{
		text1 = v;
	}
	
	/// <summary>
	/// StartDialogAboutUpgradeButton clears this flag and UpdateZnTextPlus sets it on each doChange
	/// path; the guide coroutine waits for it.
	/// </summary>
	private bool processedUpgradeText = false;
	
	/// <summary>
	/// Fills the two bonus slots for the current selection. Effect rows with a non-negative use
	/// count, and the DEAD row, show a single count (the use count or the death countdown) at
	/// anchor 1. Unit, non-upgradable, game view, dead and capped selections blank both slots.
	/// Health, armor and AP show the signed primary bonus at anchor 0; for example, a bonus of 15
	/// shows as '+15'. SA, SB and the unit damage row get up to two entries from UpdaterightSASB.
	/// </summary>
	private bool UpdateZnTextPlus(bool doChange)
	{
		IgUnitUpgrades.ParamType newType = GetTypeCharacter(mainCharacter, true);
		
		// The effect index comes from matching a skill id inside the key, and the last match wins.
		if (mainCharacter.Contains("EFFECT"))
		{
			int thisNumberEffect = -1;
			for (int i = 0; i < listEffect.Count; i++)
			{
				if (listEffect[i].effect.skill != null && mainCharacter.Contains(listEffect[i].effect.skill.id))
					thisNumberEffect = i;
			}
			
			if (listEffect[thisNumberEffect].effect.useCount >= 0)
			{
				if (doChange)
				{
					textPlus0.Localize(IgLocTag.NAME_USECOUNT);
					znacheniePlus0.gameObject.transform.localPosition = new Vector3(
						znacheniePlus0PLACE1.transform.localPosition.x, znacheniePlus0PLACE1.transform.localPosition.y, -3);
				
					znacheniePlus0.Text = listEffect[thisNumberEffect].effect.useCount.ToString();
					textPlus1.Localize(IgLocalizationTag.space);
					
					znacheniePlus1.Text = " ";
					SetUserInfoText0(IgLocTag.NAME_USECOUNT);
					text1 = IgLocalizationTag.empty;
					zn0 = listEffect[thisNumberEffect].effect.useCount.ToString();
					zn1 = null;
					posZn0 = 1;
					processedUpgradeText = true;
					placeOfUpgradeText = 0;
				}
				else
				{
					if (text0 != IgLocTag.NAME_USECOUNT || !text1.IsEmpty() ||
					    (zn0 != listEffect[thisNumberEffect].effect.useCount.ToString()) || zn1 != null || posZn0 != 1)
						return true;
				}
			}
			else
			{
				if (doChange)
				{
					textPlus0.Localize(IgLocalizationTag.space);
					znacheniePlus0.Text = " ";
					textPlus1.Localize(IgLocalizationTag.space);
					znacheniePlus1.Text = " ";
					text0 = IgLocalizationTag.empty;
					text1 = IgLocalizationTag.empty;
					zn0 = null;
					zn1 = null;
					processedUpgradeText = true;
					placeOfUpgradeText = -1;
				}
				else
				{
					if (!text0.IsEmpty() || !text1.IsEmpty() || zn0 != null || zn1 != null)
						return true;
				}
			}
		}
		else if (mainCharacter == "DEAD")
		{
			if (doChange)
			{
				textPlus0.Localize(IgLocTag.NAME_USECOUNT);
				znacheniePlus0.gameObject.transform.localPosition = new Vector3(
					znacheniePlus0PLACE1.transform.localPosition.x, znacheniePlus0PLACE1.transform.localPosition.y, -3);
				
				znacheniePlus0.Text = unit.deathCountdown.ToString();
				textPlus1.Localize(IgLocalizationTag.space);
				
				znacheniePlus1.Text = " ";
				SetUserInfoText0(IgLocTag.NAME_USECOUNT);
				text1 = IgLocalizationTag.empty;
				zn0 = unit.deathCountdown.ToString();
				zn1 = null;
				posZn0 = 1;
				processedUpgradeText = true;
				placeOfUpgradeText = 0;
			}
			else
			{
				if (text0 != IgLocTag.NAME_USECOUNT || !text1.IsEmpty() ||
				    (zn0 != unit.deathCountdown.ToString()) || zn1 != null || posZn0 != 1)
					return true;
			}
		}
		else if (mainCharacter == "UNIT" || newType == IgUnitUpgrades.ParamType.None || showGameInformation 
		         || IgSingletonClassic<IgPlayerProfile>.i.IsUnitDead(unit.statId)
		         || uprgade(mainCharacter, true) == "close")
		{
			if (doChange)
			{
				znacheniePlus0.Text = " ";
				znacheniePlus1.Text = " ";
				textPlus0.Localize(IgLocalizationTag.space);
				textPlus1.Localize(IgLocalizationTag.space);
				text0 = IgLocalizationTag.empty;
				text1 = IgLocalizationTag.empty;
				zn0 = null;
				zn1 = null;
				processedUpgradeText = true;
				placeOfUpgradeText = -1;
			}
			else
			{
				if (!text0.IsEmpty() || !text1.IsEmpty() || zn0 != null || zn1 != null)
					return true;
			}
		}
		else if (mainCharacter == "HEALTH" || mainCharacter == "ARMOR" || mainCharacter == "AP")
		{
			if (doChange)
			{
				znacheniePlus0.gameObject.transform.localPosition = new Vector3(
					znacheniePlus0PLACE0.transform.localPosition.x, znacheniePlus0PLACE0.transform.localPosition.y, -3);
				
				znacheniePlus0.Text = PlusSgn(uppHelp.GetPrimaryBonus(newType));
				znacheniePlus1.Text = " ";
				textPlus0.Localize(IgLocalizationTag.space);
				textPlus1.Localize(IgLocalizationTag.space);
				text0 = IgLocalizationTag.empty;
				text1 = IgLocalizationTag.empty;
				zn0 = PlusSgn(uppHelp.GetPrimaryBonus(newType));
				zn1 = null;
				posZn0 = 0;
				processedUpgradeText = true;
				placeOfUpgradeText = 0;
			}
			else
			{
				if (!text0.IsEmpty() || !text1.IsEmpty() ||
				    zn0 != PlusSgn(uppHelp.GetPrimaryBonus(newType)) ||
				    zn1 != null || posZn0 != 0)
					return true;
			}
		}
		else if (mainCharacter == "SA" || mainCharacter == "SB" || (mainCharacter.Contains("DAMAGE") && mainCharacter != "DAMAGE"))
		{
			if (doChange)
			{
				znacheniePlus0.gameObject.transform.localPosition = new Vector3(
					znacheniePlus0PLACE1.transform.localPosition.x, znacheniePlus0PLACE1.transform.localPosition.y, -3);

				posZn0 = 1;
			}
			
			string adb = null;
			if (mainCharacter == "SA")
			{
				IgDatabase.Stat stat = IgSingletonClassic<IgDatabase>.instance.GetStatById(unit.statId);
				adb = stat.secondary_skill_a.id;
			}
			else if (mainCharacter == "SB")
			{
				IgDatabase.Stat stat = IgSingletonClassic<IgDatabase>.instance.GetStatById(unit.statId);
				adb = stat.secondary_skill_b.id;
			}
			else if (mainCharacter.Contains("DAMAGE") && mainCharacter != "DAMAGE")
			{
				adb = unit.parms.primary.id;
			}
			
			// UpdaterightSASB runs in both modes and rewrites text0, text1, zn0 and zn1. The
			// compare branch below therefore checks the displayed widgets instead of those fields.
			UpdaterightSASB(adb);
			
			if (doChange)
			{
				if (!text0.IsEmpty())
					textPlus0.Localize(text0);
				else
					textPlus0.Localize(IgLocalizationTag.space);
				
				if (!text1.IsEmpty())
					textPlus1.Localize(text1);
				else
					textPlus1.Localize(IgLocalizationTag.space);

				if (zn0 != null)
					znacheniePlus0.Text = zn0;
				else
					znacheniePlus0.Text = " ";
				
				if (zn1 != null)
					znacheniePlus1.Text = zn1;
				else
					znacheniePlus1.Text = " ";
				
				processedUpgradeText = true;
				placeOfUpgradeText = 1;
			}
			else
			{
				// A blank widget (' ' or the space tag) counts as equal to a null value or an
				// empty tag.
				if (posZn0 != 1 ||
				    (zn0 != znacheniePlus0.Text && !(zn0 == null && znacheniePlus0.Text == " ")) ||
				    (zn1 != znacheniePlus1.Text && !(zn1 == null && znacheniePlus1.Text == " ")) ||
				    (text0.tag != textPlus0.tag && !(text0.IsEmpty() && textPlus0.tag == IgLocalizationTag.space.tag)) ||
				    (text1.tag != textPlus1.tag && !(text1.IsEmpty() && textPlus1.tag == IgLocalizationTag.space.tag)))
					return true;
			}
		}
		
		if (doChange && znTextPlusPanel != null)
			znTextPlusPanel.BringIn();

	         return false;
	}
	
	private void HideZnTextPlus()
	{
		if (znTextPlusPanel == null)
			return;
		
		znTextPlusPanel.onDismissed += () => UpdateZnTextPlus(true);
		znTextPlusPanel.Dismiss();
	}

	/// <summary>
	/// View wrapper for one equipment row prefab. Initial looks up '_typeIcon' and the bonus icon
	/// and text children named '0' to size-1, and returns the row's list container for the scroll
	/// list.
	/// </summary>
	public class UnitInfoNewEquipment
	{
		public IgAutoSetupIcon[] bonusIcons;
		public SpriteText[] bonusText;
		public IgAutoSetupIcon typeIcon;

		public UIListItemContainer Initial(GameObject go, int size)
		{
			bonusIcons = new IgAutoSetupIcon[size];
			bonusText = new SpriteText[size];
			typeIcon = IgGUIManager.GetComponent<IgAutoSetupIcon>(go, "_typeIcon");
			for (int j = 0; j < size; j++)
			{
				bonusIcons[j] = IgGUIManager.GetComponent<IgAutoSetupIcon>(go, j.ToString());
				bonusText[j] = IgGUIManager.GetComponent<SpriteText>(go, j.ToString());
			}
			return IgGUIManager.GetComponent<UIListItemContainer>(go);
		}
	}
	
	/// <summary>
	/// Rebuilds the equipment rows when setParams is set or EQUIPMENT is selected, clears
	/// equipPanel's pending actions, and shows equipPanel only for the EQUIPMENT selection. now
	/// chooses an immediate state change over an animated one.
	/// </summary>
	private void UpdateEquipment(bool now, bool setParams = false)
	{
		bool equip = mainCharacter == "EQUIPMENT";
		
		if (setParams || equip)
			UpdateEquipmentImpl();
		
		equipPanel.AllActionsToNull();
		IgGUIManager.SetStatePanel(equipPanel, equip, now);
	}

	/// <summary>
	/// Brings the row count in line with the unit's bonus ammunition. Missing rows are instantiated
	/// and appended. Extra rows are removed from the end of both equipList and equipScroll and then
	/// destroyed. Each remaining row gets its bonus icons and texts and its ammunition type icon.
	/// </summary>
	private void UpdateEquipmentImpl()
	{
		IgDatabase.Ammunition[] values = null;
		
		IgShopInfo.FindBonusAmmunition(unit, out values);
		
		int length = values == null ? 0 : values.Length;		
		if (equipList == null)
			equipList = new List<UnitInfoNewEquipment>();
		
		int elements = equipElementsSize;
		
		int destination = length;
		if (destination > equipList.Count)
		{
			for (int i = equipList.Count; i < destination; ++i)
			{
				GameObject go = Radical.AddChild(equipScroll.gameObject, equipPrefab.transform);
				UnitInfoNewEquipment item = new UnitInfoNewEquipment();
				equipScroll.AddItem(item.Initial(go, elements));
				equipList.Add(item);
			}
			equipScroll.ReScan();			
		}
		
		if (destination < equipList.Count)
		{
			for (int i = equipList.Count - 1; i >= destination; --i)
			{
				GameObject removeGo = equipScroll.GetItem(i).gameObject;
				equipList.RemoveAt(i);
				equipScroll.RemoveItem(i, false);
				IgSingletonMonoBehaviour<IgGUIManager>.i.DestroyGameObject(removeGo);
			}
		}
		
		if (length == 0)
			return;
		
		// A single row is centred vertically by extra end spacing equal to half the viewport minus
		// half the row. With a 200-unit viewport and an 80-unit row the spacing is 100 - 40 = 60.
		if (length == 1)
		{
			float expectedHeight = equipScroll.viewableArea.y / 2;
			equipScroll.SetupExtraEndSpacing(expectedHeight - (equipScroll.GetItem(0) as UIListItemContainer).height / 2);
		}
		else
		{
			equipScroll.SetupExtraEndSpacing(0);
		}
		
		equipScroll.RepositionItems();
		
		for (int i = 0; i < length; i++)
		{
			IgShopInfo.SetupBonus(values[i], delegate(out IgAutoSetupIcon[] bi, out SpriteText[] bt)
			                      {
				bi = equipList[i].bonusIcons;
				bt = equipList[i].bonusText;
			}, false);
		
			equipList[i].typeIcon.SetupAmmunitionIcon(values[i].type);
		}
	}

	/// <summary>
	/// Right-hand detail panels and their widgets. Each UpdateX method writes one of these groups
	/// and brings its panel in.
	/// </summary>
	public UIPanel right = null;
	
	public IgLocalized labelRight = null;
	public UIPanel labelPanel = null;
	public IgListText descriptionListText = null;
	public UIPanel descriptionPanel = null;
	public UIPanel plashkaCentrPanel = null;
	public GameObject plashkaDark = null;
	public GameObject plashkaSvetlaya = null;
	
	public UIPanel plashkaDownPanel = null;
	
	public UIPanel pricePanel = null;
	public IgAutoSetupIcon isCoins = null;
	public SpriteText price = null;
	
	public UIPanel iconPanel = null;
	public SimpleSprite icon0 = null;
	
	public UIPanel lockedPanel = null;
	public PackedSprite isLocked = null;
	public SpriteText znUpgrNowMax = null;
	
	public UIPanel buttonUpgrPanel = null;
	public IgGUIInputHelper buttonUpgr = null;
	
	public UIPanel logoUpgradePanel;
	
	public UIPanel znTextPlusPanel;
	public SpriteText znacheniePlus0;
	public SpriteText znacheniePlus1;
	[LocalizationField("UserInfoText0")] public IgLocalized textPlus0;
	[LocalizationField("UserInfoText1")] public IgLocalized textPlus1;
	public GameObject znacheniePlus0PLACE0;
	public GameObject znacheniePlus0PLACE1;
	
	/// <summary>
	/// Fullscreen confirmation overlay. While it is active, the next click on the upgrade button
	/// makes the purchase, and a tap on the overlay or the back button cancels.
	/// </summary>
	public IgFullscreenPanel fullPanel;
	private bool isSvetlaya;

// COMMON METHODS
	private Camera charcam;
	/// <summary>
	/// charcam is the camera found on the unit body's layer, camdepth the depth it had before
	/// SetUnitFadeDraw raised it, and upcamera records whether it is currently raised.
	/// </summary>
	private bool upcamera = false;
	/// <summary>
	/// Invoked after each successful resurrect, hire, uncap or upgrade, after the profile has been
	/// saved.
	/// </summary>
	public UnitInfoUpgrade delegateUpgrade;

	public delegate void UnitInfoUpgrade();
	
	/// <summary>
	/// Picks the first scene camera whose GameObject is on the same layer as the unit body.
	/// </summary>
	private void TryGetCharCamera()
	{
		UnityEngine.Object[] cam = GameObject.FindSceneObjectsOfType(typeof(Camera));
		for (int i = 0; i < cam.Length; ++i)
		{
			if (cam[i] != null && cam[i] is Camera && (cam[i] as Camera).gameObject.layer == unit.body.layer)
			{
				charcam = cam[i] as Camera;
				return;
			}
		}
	}
	
	private float camdepth = 0.0f;
	/// <summary>
	/// Raises that camera to depth 100, remembering the old depth, and disables notifications while
	/// it is up. Passing false restores both. Repeated calls with the same state do nothing.
	/// </summary>
	private void SetUnitFadeDraw(bool up)
	{
		if (upcamera == up)
			return;
		if (unit == null || unit.body == null)
			return;
		if (charcam == null)
			TryGetCharCamera();
		if (charcam == null)
			return;
		if (up)
		{			
			camdepth = charcam.depth; 
			charcam.depth = 100;
			upcamera = true;
			IgSingletonMonoBehaviour<IgNotificationUI>.i.Disable(this);
		}
		else
		{
			charcam.depth = camdepth;
			upcamera = false;
			IgSingletonMonoBehaviour<IgNotificationUI>.i.Enable(this);
		}
	}
	
	bool isNoGems = false;
	/// <summary>
	/// Standard refresh of the right side, with hide animations for changed panels.
	/// </summary>
	void Updateright()
	{
		UpdateRightImpl(true);
	}
	
	/// <summary>
	/// Remembers whether the confirmation panel was open when the no-money message appeared, so
	/// CloseMessage can reopen it.
	/// </summary>
	bool fulPanelActiv = false;
	bool noMoney = false;
	
	/// <summary>
	/// Refreshes the nine right-hand groups. On the first pass after a show each group is written
	/// directly, and firstAnimation is cleared. Otherwise, with doHide true each group is compared
	/// and only the changed ones are dismissed and rewritten once dismissed. With doHide false each
	/// group is rewritten at once without animation.
	/// </summary>
	private void UpdateRightImpl(bool doHide)
	{
		if (firstAnimation)
		{
			firstAnimation = false;
			UpdateName(true);
			UpdateDescription(true);
			UpdateCentrPlashka(true);
			UpdateIcon(true);
			UpdatePrice(true);
			UpdateLocked(true);
			UpdateButtonUpgr(true);
			UpdateLogoUpgr(true);
			UpdateZnTextPlus(true);
		}
		else
		{
			if (UpdateName(!doHide) && doHide)

				HideName();
			
			if (UpdateDescription(!doHide) && doHide)

				HideDescription();
			
			if (UpdateCentrPlashka(!doHide) && doHide)

				HideCentrPlashka();
			
			if (UpdateIcon(!doHide) && doHide)

				HideIcon();
			
			if (UpdatePrice(!doHide) && doHide)

				HidePrice();
			
			if (UpdateLocked(!doHide) && doHide)

				HideLocked();
			
			if (UpdateButtonUpgr(!doHide) && doHide)

				HideButtonUpgr();
			
			if (UpdateLogoUpgr(!doHide) && doHide)

				HideLogoUpgr();
			
			if (UpdateZnTextPlus(!doHide) && doHide)
				HideZnTextPlus();
		}
	}
	
// LEFT
	private void UpdateLeft(int success, bool effect)
	{
		// Updates the left rows after a purchase; success is 1 for resurrect, 2 for hire, 3 for
		// uncap and 4 for a parameter upgrade, as set in clickUpgradeImpl. Hire and uncap on the
		// ALL tab switch the badges of health, armor, AP and the unit damage row to 'up'. An SA or
		// SB upgrade rebuilds that skill's list. Other upgrades refresh the badge and value of the
		// selected row and, for damage, re-create the damage sub-rows.
		UpdateSASBcanUpgrades();
		
		// Unit parameters are recalculated for hire, uncap and upgrade, so that znachenieCharacter
		// below reads the new values.
		if (success == 2 || success == 3 || success == 4)
			unit.UpdateParams();
		
		// button in scroll when we are select HEALTH, ARMOR, AP, DAMAGE_
		if (success == 2 || success == 3)
		{
			if (tapALL.Tap)
			{
				UIStateToggleBtn[] stb = scrollLeft.GetComponentsInChildren<UIStateToggleBtn>(true);
				if (stb == null)
					return;
				
				for (int it = 0; it < stb.Length; it++)
				{
					if (stb[it].gameObject.name == "HEALTH" || stb[it].gameObject.name == "ARMOR" || stb[it].gameObject.name == "AP" ||
						(stb[it].gameObject.name != "DAMAGE" && stb[it].gameObject.name.Contains("DAMAGE")))
					{
						UIPanel[] panelUp = stb[it].gameObject.GetComponentsInChildren<UIPanel>(true);
						if (panelUp != null)
						{
							for (int i = 0; i < panelUp.Length; i++)
							{
								if (panelUp[i].gameObject.name == "panel_up")
									ChangeCanUpgrade(panelUp[i], "up");
							}
						}
						
						if (effect)
							PlayUpgradeEffect(stb[it].gameObject, mainCharacter);
					}
				}
				
				return;
			}
		}
		
		// buttons of SA/SB, or the selected HEALTH, ARMOR, AP, DAMAGE_ button
		if (success == 4)
		{
			if (mainCharacter == "SA" || mainCharacter == "SB")
			{
				left.onDismissed += () =>
				{	
					Destroy();
					AddButtonSASB(mainCharacter == "SA", 1, 0, 3, true);
					
					left.BringIn();
				};
				left.Dismiss();
				
				if (effect)
					PlayUpgradeEffect(null, mainCharacter);
			}
			else
			{
				// Damage sub-rows are built from the upgraded primary skill, so they are removed
				// and added again at posAfterDAMAGE.
				if (mainCharacter.Contains("DAMAGE"))
				{
					RemoveButton("DAMAGE");
					AddButtonDamage(true);		
				}
				UIPanel[] upPanel = null;	
				if (activ != null)
				{
					upPanel = activ.gameObject.GetComponentsInChildren<UIPanel>(true);
					PlayUpgradeEffect(activ.gameObject, mainCharacter);
				}
				else
				{
					UIStateToggleBtn[] stb = scrollLeft.gameObject.GetComponentsInChildren<UIStateToggleBtn>(true);
					if (stb != null)
					{
						for (int i = 0; i < stb.Length; i++)
						{
							if ((mainCharacter != "DAMAGE" && stb[i].gameObject.name == mainCharacter) ||
								(mainCharacter == "DAMAGE" && stb[i].gameObject.name == "DAMAGE_" + unit.statId))
							{
								upPanel = stb[i].GetComponentsInChildren<UIPanel>(true);

								if (effect)
									PlayUpgradeEffect(stb[i].gameObject, mainCharacter);

								break;
							}
						}
					}
				}
				if (upPanel != null)
				{
					for (int up = 0; up < upPanel.Length; up++)
					{		
						// Only 'close' and 'empty' are pushed here; a badge already showing 'up'
						// keeps it.
						if (upPanel[up].gameObject.name == "panel_up")
						{
							string uprg = uprgade(mainCharacter, true);
							if (uprg == "close" || uprg == "empty")
								ChangeCanUpgrade(upPanel[up], uprg);
						}
						else if (upPanel[up].gameObject.name == "panel_zn")
						{
							SpriteText[] spt = upPanel[up].gameObject.GetComponentsInChildren<SpriteText>(true);
							if (spt != null)
							{
								for (int i = 0; i < spt.Length; i++)
								{
									if (spt[i].gameObject.name == "znachenie")
									{
										string character = mainCharacter;
										if (mainCharacter.Contains("DAMAGE"))
											character = "DAMAGE";
										ChangeText(upPanel[up], spt[i], znachenieCharacter(character));
									}
								}
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Swaps a row's value text behind a dismiss and bring-in animation, and skips the animation
	/// when the text is already equal.
	/// </summary>
	private void ChangeText(UIPanel panel, SpriteText text, string nameText)
	{
		if (nameText == text.Text)
			return;
		
		panel.onDismissed += () =>
		{
			panel.BringIn();
			text.Text = nameText;
		};
		
		panel.Dismiss();
	}
	
	/// <summary>
	/// Finds badges named 'canUpgrade_' plus a state other than stateName and animates each to the
	/// new state. The rename in the overload keeps a second call with the same state from animating
	/// again.
	/// </summary>
	private void ChangeCanUpgrade(UIPanel panel, string stateName)
	{
		PackedSprite[] objPackedSprite = panel.gameObject.GetComponentsInChildren<PackedSprite>(true);
		if (objPackedSprite != null)
		{
			for (int i = 0; i < objPackedSprite.Length; i++)
			{
				if (objPackedSprite[i].gameObject.name.Contains("canUpgrade_") && !objPackedSprite[i].gameObject.name.Contains(stateName))
					ChangeCanUpgrade(panel, objPackedSprite[i], stateName);
			}
		}
	}
	
	private void ChangeCanUpgrade(UIPanel panel, PackedSprite ps, string stateName)
	{
		panel.onDismissed += () =>
		{
			panel.BringIn();
			ps.SetState(ps.GetStateIndex(stateName));
			ps.gameObject.name = "canUpgrade_" + stateName;
		};
		
		panel.Dismiss();
	}
	
	/// <summary>
	/// Gives '+5' for 5, '-3' for -3 and an empty string for 0, so zero bonuses print nothing.
	/// </summary>
	private string PlusSgn(int param)
	{
		if (param > 0)
			return ("+" + param.ToString());
		if (param < 0)
			return ("-" + (-param).ToString());
		return string.Empty;
	}
	
	/// <summary>
	/// Sets each tab badge. Below a non-final cap it is 'close' once the level reaches nextcap + 1
	/// and 'up' before that; for example, with nextcap 4, level 5 gives 'close'. After the final
	/// cap it is 'up' while below the maximum and 'empty' at the maximum. Both badges are 'empty'
	/// for non-heroes, unowned units and the game view.
	/// </summary>
	private void UpdateSASBcanUpgrades()
	{
		if (unit == null || uppHelp == null || !isAliveHero() || showGameInformation || !IgSingletonClassic<IgPlayerProfile>.instance.UnitWasBuy(unit.statId))
		{
			canUpgradeSA.SetState("empty");
			canUpgradeSB.SetState("empty");
			return;
		}
		
		IgUnitUpgrades.ParamType thisType = IgUnitUpgrades.ParamType.SecondaryA;
		string stateName = "empty";
		IgUnitUpgradeHelper.CapInfo uc = uppHelp.GetCapLevel(thisType);
		int upgrLev = uppHelp.GetParamUpgradeLevel(thisType);
		if (!uc.isfinally)
		{
			if (upgrLev >= (uc.nextcap + 1))
			{
				stateName = "close";
			}
			else
			{
				stateName = "up";
			}
		}
		else
		{
			if (upgrLev < uppHelp.GetParamUpgradeMaxLevel(thisType))
			{
				stateName = "up";
			}
		}
		canUpgradeSA.SetState(stateName);
		
		thisType = IgUnitUpgrades.ParamType.SecondaryB;
		stateName = "empty";
		uc = uppHelp.GetCapLevel(thisType);
		upgrLev = uppHelp.GetParamUpgradeLevel(thisType);
		if (!uc.isfinally)
		{
			if (upgrLev >= (uc.nextcap + 1))
			{
				stateName = "close";
			}
			else
			{
				stateName = "up";
			}
		}
		else
		{
			if (upgrLev < uppHelp.GetParamUpgradeMaxLevel(thisType))
			{
				stateName = "up";
			}
		}
		canUpgradeSB.SetState(stateName);
	}
	
	
	
	/// <summary>
	/// Name of the entry in slot 0, used to stop the same bonus from filling both slots.
	/// </summary>
	private string nameCharacterIcon0;
	
	/// <summary>
	/// Places a non-zero bonus in the first free slot and returns the new slot count. Count 0 fills
	/// text0 and zn0, and count 1 fills text1 and zn1 unless the name matches slot 0. Any further
	/// bonus is only logged. For example, use_cost -1 followed by cooldown 2 gives NAME_USE_COST
	/// '-1' and NAME_COOLDOWN '+2', and returns 2.
	/// </summary>
	private int AddPlusCharacter(int character, string nameCharacter, int numberParametrPlus)
	{
		if (character == 0)
			return numberParametrPlus;

		if (numberParametrPlus == 0)
		{
			nameCharacterIcon0 = nameCharacter;
			text0 = GetButtonNameTag(nameCharacter);
			zn0 = PlusSgn(character);
			numberParametrPlus++;
		}
		else if (numberParametrPlus == 1)
		{
			if (nameCharacterIcon0 == null || nameCharacterIcon0 != nameCharacter)
			{
				text1 = GetButtonNameTag(nameCharacter);
				zn1 = PlusSgn(character);
				numberParametrPlus++;
			}
			else
				Debug.Log("more than 2 parametr for upgrade");
		}
		else
			Debug.Log("more than 2 parametr for upgrade");
		return numberParametrPlus;
	}
	/// <summary>
	/// Passes one upgrade level's fields to AddPlusCharacter in a fixed order, so when more than
	/// two are non-zero the first two win. The order is use cost, cooldown, duration, target damage
	/// change (the expression is evaluated with every variable as 0), target or fire damage or, for
	/// non-positive damage, a health bonus, then splash, pierce or armor bonus, AP change (maximum
	/// before current), and last an ignore-armor flag that has no value.
	/// </summary>
	private int AddPlusCharacterAll(IgDatabase.SecondaryUpgrade.Content cont, int numberParametrPlus, string idCont)
	{
		numberParametrPlus = AddPlusCharacter(cont.use_cost, "use_cost", numberParametrPlus);
		numberParametrPlus = AddPlusCharacter(cont.cooldown, "cooldown", numberParametrPlus);
		numberParametrPlus = AddPlusCharacter(cont.duration, "duration", numberParametrPlus);			
		numberParametrPlus = AddPlusCharacter((int)cont.target_damage_change.Evaluate(delegate(string variableName) 
		{
			return 0;
		}), "TARGET_DAM_CHANGE", numberParametrPlus );
		if(cont.target_damage > 0)
		{
			if (idCont == "p_burn")
				numberParametrPlus = AddPlusCharacter(cont.target_damage, "FIRE_DAMAGE", numberParametrPlus);
			else
				numberParametrPlus = AddPlusCharacter(cont.target_damage, "target_damage", numberParametrPlus);
		}
		else
			numberParametrPlus = AddPlusCharacter(-cont.target_damage, "HEALTH_BONUS", numberParametrPlus);
		numberParametrPlus = AddPlusCharacter(cont.splash_damage, "splash_damage", numberParametrPlus);
		if (cont.pierce < 0)
			numberParametrPlus = AddPlusCharacter(-cont.pierce, "ARMOR_BONUS", numberParametrPlus);
		else
			numberParametrPlus = AddPlusCharacter(cont.pierce, "pierce", numberParametrPlus);			
		int apChMax = IgSkill.EvaluateApChange(null, null, cont.ap_change_max, "ap_change_max");
		int apChCur = IgSkill.EvaluateApChange(null, null, cont.ap_change_current, "ap_change_current");			
		if (apChMax != 0)
			numberParametrPlus = AddPlusCharacter(apChMax, "ap_change", numberParametrPlus);
		else if (apChCur != 0)
			numberParametrPlus = AddPlusCharacter(apChCur, "ap_change", numberParametrPlus);
		if (cont.ignore_armor)
		{
			if (numberParametrPlus == 0)
			{
				SetUserInfoText0(IgLocTag.NAME_IGNORE_ARMOR);
				zn0 = null;
				numberParametrPlus++;
			}
			else if (numberParametrPlus == 1)
			{
				SetUserInfoText1(IgLocTag.NAME_IGNORE_ARMOR);
				zn1 = null;
				numberParametrPlus++;
			}
			else
				Debug.Log("more than 2 parametr for upgrade");
		}
		return numberParametrPlus;
	}
	
	/// <summary>
	/// Recomputes the two bonus slots for skill desc. It reads the upgrade content at the index
	/// equal to the selection's current upgrade level and adds its bonuses, then the bonuses of
	/// each additional skill at that skill's own secondary level. Finally it clears any slot left
	/// unused. desc is the SA or SB skill id, or the primary skill id for the damage row.
	/// </summary>
	private void UpdaterightSASB(string desc)
	{
		nameCharacterIcon0 = null;
		
		IgUnitUpgrades.ParamType newType = GetTypeCharacter(mainCharacter, true);
		
		IgDatabase.SecondaryUpgrade.Content cont = IgSingletonClassic<IgDatabase>.instance.GetSecondaryUpgrade(desc).skillupgrades[uppHelp.GetParamUpgradeLevel(newType)];
		
		int numberParametrPlus = AddPlusCharacterAll(cont, 0, desc);
		
		
		if (cont.additional != null && cont.additional.Length > 0)
		{
			for (int i = 0; i < cont.additional.Length; i++)
			{
				numberParametrPlus = AddPlusCharacterAll(IgSingletonClassic<IgDatabase>.instance.GetSecondaryUpgrade(cont.additional[i]).skillupgrades[uppHelp.GetSecondaryUpgradeLevel(cont.additional[i])], numberParametrPlus, cont.additional[i]);
			}
		}
		
		if (numberParametrPlus <= 1)
		{
			text1 = IgLocalizationTag.empty;
			zn1 = null;
		}
		if (numberParametrPlus == 0)
		{
			zn0 = null;
			text0 = IgLocalizationTag.empty;
		}
	}
	
	/// <summary>
	/// Animated close. It dismisses both animation roots and turns off their children from the
	/// onDismiss callbacks, releases the unit button, and hides the labels and equipment.
	/// </summary>
	public void StandartHide()
	{
		if (isShow && !showGameInformation)
			IgStatistics.EventEnd("GUI Upgrade");
		
		isShow = false;
		
		allAnimationLeft.Dismiss();
		allAnimationLeft.onDismiss += () => SetChildrenActiveSafe(allAnimationLeft.gameObject, false);
		allAnimationRight.Dismiss();
		allAnimationRight.onDismiss += () => SetChildrenActiveSafe(allAnimationRight.gameObject, false);
		
		if (nameUnit != null)
			nameUnit.Tap = false;
		
		IgGUIManager.SetStatePanels(labels, false, false);
		
		equipPanel.Dismiss();
	}
	
	/// <summary>
	/// Same as StandartHide but without animation, so the children are turned off immediately.
	/// </summary>
	public void ImmediateHide()
	{
		if (isShow && !showGameInformation)
			IgStatistics.EventEnd("GUI Upgrade");
		
		isShow = false;
		
		allAnimationLeft.DismissImmediate();
		SetChildrenActiveSafe(allAnimationLeft.gameObject, false);
		allAnimationRight.DismissImmediate();
		SetChildrenActiveSafe(allAnimationRight.gameObject, false);
		
		if (nameUnit != null)
			nameUnit.Tap = false;
		
		if (labels != null && labels.Length > 0)
			for (int i = 0; i < labels.Length; ++i)
				labels[i].DismissImmediate();

		equipPanel.DismissImmediate();
	}
	
	/// <summary>
	/// Changes only the direct children and leaves obj itself active, so StandartShow can turn the
	/// roots back on.
	/// </summary>
	private static void SetChildrenActiveSafe(GameObject obj, bool act)
	{
		for (int i = 0; i < obj.transform.childCount; i++)
		{
			GameObject go = obj.transform.GetChild(i).gameObject;
			Util.SetActiveSafe(go, act);
		}
	}
	
	/// <summary>
	/// Empties the left list. When the GUI manager exists, each row object is destroyed through it
	/// and the list is cleared without destroying; otherwise the list destroys its items itself.
	/// activ is cleared because its row is gone.
	/// </summary>
	private void Destroy()
	{
		if (IgSingletonMonoBehaviour<IgGUIManager>.isInstantiated)
		{
			for (int i = 0; i < scrollLeft.Count; i++)
				IgSingletonMonoBehaviour<IgGUIManager>.instance.DestroyGameObject(scrollLeft.GetItem(i).gameObject);
			scrollLeft.ClearList(false);
		}
		else
			scrollLeft.ClearList(true);
		
		activ = null;
	}
	
	/// <summary>
	/// Damage sub-rows from the primary skill: onKill and onAttack child skills, ignore armor, a
	/// splash zone, use cost (except for one stat id) and pierce above 1. With real true, each row
	/// is inserted at posAfterDAMAGE, which then moves forward together with posSA and posSB, so
	/// the rows appear in call order, and the method returns false. With real false it adds nothing
	/// and returns true at the first row that would be added.
	/// </summary>
	private bool AddButtonDamage(bool real)
	{
		if (unit.parms.primary.onKill != null && unit.parms.primary.onKill.Length > 0)
		{
			for (int i = 0; i < unit.parms.primary.onKill.Length; i++)
			{
				if (real)
				{
					AddButton(unit.parms.primary.onKill[i].id, 2, posAfterDAMAGE, "  ");
					posAfterDAMAGE++;
					posSA++;
					posSB++;
				}
				else
					return true;
			}
		}
		if (unit.parms.primary.onAttack != null && unit.parms.primary.onAttack.Length > 0)
		{
			for (int i = 0; i < unit.parms.primary.onAttack.Length; i++)
			{
				if (real)
				{
					AddButton(unit.parms.primary.onAttack[i].id, 2, posAfterDAMAGE, "  ");
					posAfterDAMAGE++;
					posSA++;
					posSB++;
				}
				else
					return true;
			}
		}

		if (unit.parms.primary.ignore_armor)
		{
			
			if (real)
			{
				AddButton("ignore_armor", 3, posAfterDAMAGE, "  ");
				posAfterDAMAGE++;
				posSA++;
				posSB++;
			}
			else
				return true;
		}

		if (unit.parms.primary.splash_damage != 0)
		{
			IgSkill.Zone zonetmp = unit.parms.primary.zone;
			if (zonetmp == IgSkill.Zone.Area || zonetmp == IgSkill.Zone.Cross || zonetmp == IgSkill.Zone.Line || zonetmp == IgSkill.Zone.Square)
			{
				if (real)
				{
					if (zonetmp == IgSkill.Zone.Area)
						AddButton("zone_area", 3, posAfterDAMAGE, unit.parms.primary.splash_damage.ToString());
					if (zonetmp == IgSkill.Zone.Cross)
						AddButton("zone_cross", 3, posAfterDAMAGE, unit.parms.primary.splash_damage.ToString());
					if (zonetmp == IgSkill.Zone.Line)
						AddButton("zone_line", 3, posAfterDAMAGE, unit.parms.primary.splash_damage.ToString());
					if (zonetmp == IgSkill.Zone.Square)
						AddButton("zone_square", 3, posAfterDAMAGE, unit.parms.primary.splash_damage.ToString());
			
					posAfterDAMAGE++;
					posSA++;
					posSB++;
				}
				else
					return true;
			}
		}

		if (unit.parms.primary.actualUseCost > 0 && unit.statId != "KOR_FlameTurret")
		{
			if (real)
			{
				AddButton("usecost_BA", 3, posAfterDAMAGE, unit.parms.primary.actualUseCost.ToString());
				posAfterDAMAGE++;
				posSA++;
				posSB++;
			}
			else
				return true;
		}

		if (unit.parms.primary.pierce > 1)
		{
			if (real)
			{
				AddButton("pierce", 3, posAfterDAMAGE, unit.parms.primary.pierce.ToString());
				posAfterDAMAGE++;
				posSA++;
				posSB++;
			}
			else
				return true;
		}
		return false;
	}
	/// <summary>
	/// Adds the stat rows of one skill in format size at index pos: damage, splash zone,
	/// drop-object damage and zone, ignore smoke, heal, pierce, armor bonus, ignore armor, move
	/// change, health change, AP change, range, damage change, use-cost change, use cost, cooldown
	/// and duration. Each row is inserted at the same pos, so the last row added appears first.
	/// With real false it returns 1 at the first row that applies. With real true it returns the
	/// number of rows added when isSA is set, and 0 otherwise.
	/// </summary>
	private int AddButtonSkill(IgSkill skill, int pos, bool isSA, int size, bool isEffect, bool real)
	{
		int kol = 0;

		if (skill.actualTargetDamage > 0)
		{
			if (!isEffect || provEffectSmallButton(skill.id, "DAMAGE"))
			{
				if (real)
				{
						AddButton("DAMAGE", size, pos, skill.actualTargetDamage.ToString());
					kol++;
				}
				else
					return 1;
			}
		}
		
		if (skill.splash_damage != 0)
		{
			if (!isEffect || provEffectSmallButton(skill.id, "splash_damage"))
			{
				IgSkill.Zone zonetmp = skill.zone;
				if (real)
				{
					if (zonetmp == IgSkill.Zone.Area)
					{
						AddButton("zone_area", size, pos, skill.splash_damage.ToString());
						kol++;
					}
					if (zonetmp == IgSkill.Zone.Cross)
					{
						AddButton("zone_cross", size, pos, skill.splash_damage.ToString());
						kol++;
					}
					if (zonetmp == IgSkill.Zone.Line)
					{
						AddButton("zone_line", size, pos, skill.splash_damage.ToString());
						kol++;
					}
					if (zonetmp == IgSkill.Zone.Square)
					{
						AddButton("zone_square", size, pos, skill.splash_damage.ToString());
						kol++;
					}
				}
				else
				{
					if (zonetmp == IgSkill.Zone.Area || zonetmp == IgSkill.Zone.Cross || zonetmp == IgSkill.Zone.Line ||
						zonetmp == IgSkill.Zone.Square)
						return 1;
				}
			}
		}
		
		if (skill.dropObject != null && skill.dropObject.onEnter != null && skill.dropObject.onEnter.splash_damage != 0)
		{
			if (!isEffect || provEffectSmallButton(skill.id, "splash_damage"))
			{
				if (skill.dropObject.onEnter.actualTargetDamage != 0)
				{
					if (!isEffect || provEffectSmallButton(skill.id, "DAMAGE"))
					{
						if (real)
						{
							AddButton("DAMAGE", size, pos, skill.dropObject.onEnter.actualTargetDamage.ToString());
							kol++;
						}
						else
							return 1;
					}
				}
				
				IgSkill.Zone zonetmp = skill.dropObject.onEnter.zone;
				if (zonetmp == IgSkill.Zone.Area || zonetmp == IgSkill.Zone.Cross || zonetmp == IgSkill.Zone.Line || zonetmp == IgSkill.Zone.Square)
				{
					if (real)
					{
						kol++;
						if (zonetmp == IgSkill.Zone.Area)
							AddButton("zone_area", size, pos, skill.dropObject.onEnter.splash_damage.ToString());
						if (zonetmp == IgSkill.Zone.Cross)
							AddButton("zone_cross", size, pos, skill.dropObject.onEnter.splash_damage.ToString());
						if (zonetmp == IgSkill.Zone.Line)
							AddButton("zone_line", size, pos, skill.dropObject.onEnter.splash_damage.ToString());
						if (zonetmp == IgSkill.Zone.Square)
							AddButton("zone_square", size, pos, skill.dropObject.onEnter.splash_damage.ToString());
					}
					else
						return 1;
				}
			}
		}
		
		// TARGET_IGNORE_SMOKE
		if (skill.targetIgnoreSmoke)
		{
			if (real)
			{
				AddButton("TARGET_IGNORE_SMOKE", size, pos, " ");
				kol++;
			}
			else
				return 1;
		}
		
		// addhealth
		if (skill.actualTargetDamage < 0)
		{
			if (!isEffect || provEffectSmallButton(skill.id, "ADDHEALTH"))
			{
				if (real)
				{
						AddButton("ADDHEALTH", size, pos, "+" + (-skill.actualTargetDamage).ToString() );
					kol++;
				}
				else
					return 1;
			}
		}
		// Pierce is listed when it is positive, damage is below 299, and either pierce is not 1 or
		// the skill ignores armor.
		if ((skill.pierce > 0 && skill.actualTargetDamage < 299 && (skill.pierce != 1 || skill.ignore_armor) && !isEffect)
			|| (skill.pierce > 0 && isEffect && provEffectSmallButton(skill.id , "pierce")) )
		{
			if (real)
			{
					AddButton("pierce", size, pos, skill.pierce.ToString());
				kol++;
			}
			else
				return 1;
		}
		if (skill.pierce < 0)
		{
			if (!isEffect || provEffectSmallButton(skill.id, "ARMOR_BONUS"))
			{
				if (real)
				{
						AddButton("ARMOR_BONUS", size, pos, "+" + (-skill.pierce).ToString());
					kol++;
				}
				else
					return 1;
			}
		}
		if (skill.ignore_armor)
		{
			// Ignore armor is shown only for damaging skills aimed at Team2, or for any skill of a
			// Boss-class stat.
			if (skill.IsTargetSide(IgUnit.Side.Team2) && skill.actualTargetDamage > 0 ||
				IgSingletonClassic<IgDatabase>.instance.GetStatById(unit.statId).clas == IgUnit.Class.Boss)
			{
				if (real)
				{
						AddButton("ignore_armor", size, pos, "  ");
					kol++;
				}
				else
					return 1;	
			}
		}
		
		// move_cost
		if( skill.moveChange >= 100 )
		{
			if (!isEffect || provEffectSmallButton(skill.id, "moveChange_900"))
			{
				if (real)
				{
					AddButton("moveChange_900", size, pos, "  ");
					kol++;
				}
				else
					return 1;
			}
		}
		else if (skill.moveChange != 0)
		{
			if (!isEffect || provEffectSmallButton(skill.id, "moveChange"))
			{
				if (real)
				{
						AddButton("moveChange", size, pos, PlusSgn(skill.moveChange));
					kol++;
				}
				else
					return 1;
			}
		}

		// health change
		if( skill.health_change!=0)
		{
			if (!isEffect || provEffectSmallButton(skill.id, "healthChange"))
			{
				string enemy = null;
				if (skill.IsTargetSide(IgUnit.Side.Team1))
					enemy = String.Empty;
				else
					enemy = "_ENM";
				if (real)
				{
						AddButton("healthChange" + enemy, size, pos, PlusSgn(skill.health_change));
					kol++;
				}
				else
					return 1;
			}
		}
		
		// apChange
		if (!isEffect || provEffectSmallButton(skill.id, "apChange"))
		{
			if (skill.SkillCanChangeAp())
			{
				if (real)
				{
					// AP rows are added only for skills without an owner or owned by a Team1 unit,
					// and only those rows count in kol. The enemy suffix depends on the target
					// side.
					if (skill.owner == null || skill.owner.originalSide == IgUnit.Side.Team1)
					{
						string enemy;
						if (skill.IsTargetSide(IgUnit.Side.Team1))
							enemy = String.Empty;
						else
							enemy = "_ENM";
						int maxChange = skill.ApChangeMax(null);
						int change = maxChange != 0 ? maxChange : skill.ApChangeCurrent(null);

						// AP changes beyond ±800 use the '_900' row with no number. Others show
						// the signed value; for example, -2 shows as '-2'.
						if ((change > 800 || change < -800))
						{
							AddButton("apChange" + enemy + "_900", size, pos, "  ");
						}
						else
						{
							AddButton("apChange" + enemy, size, pos, PlusSgn(change));
						}
						kol++;
					}
				}
				else
					return 1;
			}
		}
		
		// range
		if( skill.range!=0)
		{
			if ( (!isBoss() && !isEffect) || (isEffect && provEffectSmallButton(skill.id, "RANGE_ABILITY") ) )
			{
				if (real)
				{
						AddButton("RANGE_ABILITY", size, pos, skill.range.ToString());
					kol++;
				}
				else
					return 1;
			}
		}
		
		// targetDamageChange
		if(IgSkill.EvaluateSkillExpression(skill, skill.targetDamageChange, "target_damage_change")!=0)
		{
			if (real)
			{
					AddButton("TARGET_DAM_CHANGE", size, pos, PlusSgn(IgSkill.EvaluateSkillExpression(skill, skill.targetDamageChange, "target_damage_change")));
				kol++;
			}
			else
				return 1;
		}
		
		// useCostChange
		if(IgSkill.EvaluateSkillExpression(skill, skill.raw.use_cost_change, "use_cost_change")!=0)
		{
			if (real)
			{
					AddButton("USE_COST_CHANGE", size, pos, PlusSgn(IgSkill.EvaluateSkillExpression(skill, skill.raw.use_cost_change, "use_cost_change")));
				kol++;
			}
			else
				return 1;
		}

		// actualUseCost
		if( skill.actualUseCost!=0)
		{
			if ( (!isBoss() && !isEffect) || (isEffect && provEffectSmallButton(skill.id, "useCost") ) )
			{
				if (real)
				{
						AddButton("useCost", size, pos, skill.actualUseCost.ToString());
					kol++;
				}
				else
					return 1;
			}
		}
		
		// cooldown
		if(skill.actualCooldown>0)
		{
			if (!isEffect || provEffectSmallButton(skill.id, "cooldown"))
			{
				if (real)
				{
						AddButton("cooldown", size, pos, skill.actualCooldown.ToString());
					kol++;
				}
				else
					return 1;
			}
		}

		// duration
		if( skill.limitedDuration!=0 )
		{
			if (!isEffect || provEffectSmallButton(skill.id, "duration"))
			{
				if (real)
				{
						AddButton("duration", size, pos, skill.limitedDuration.ToString());
					kol++;
				}
				else
					return 1;
			}
		}
		if( isSA)
			return kol;
		return 0;
	}

	/// <summary>
	/// Row label and description tags are the upper-cased key after 'NAME_' or 'DESC_'; for
	/// example, 'cooldown' gives NAME_COOLDOWN and DESC_COOLDOWN. AddPlusCharacter uses the same
	/// naming for slot labels.
	/// </summary>
	private static IgLocalizationTag GetButtonNameTag(string name)
	{
		return new IgLocalizationTag("NAME_" + name.ToUpper());
	}

	private static IgLocalizationTag GetButtonDescTag(string name)
	{
		return new IgLocalizationTag("DESC_" + name.ToUpper());
	}
	
	/// <summary>
	/// Yields the localization tags one row key can use for a stat: the label tag bound to
	/// labelRight, the same tag bound to the prefab's label when go is given, and the description
	/// tag. The proverka check reads the unit field, and with no unit it rejects every key.
	/// </summary>
	private IEnumerator GetButtonTags(IgDatabase.Stat stat, string name, GameObject go)
	{	
		if( !proverka(name))
			yield break;
		
		string desc = name;
		if (desc == "DAMAGE")
			desc = "DAMAGE_" + stat.id;
		else if (desc == "SA")
		{
			if (stat.secondary_skill_a == null)
				yield break;
			desc = stat.secondary_skill_a.id;
		}
		else if (desc == "SB")
		{
			if (stat.secondary_skill_b == null)
				yield break;
			desc = stat.secondary_skill_b.id;
		}
		
		yield return new IgLocalizationTagInfo(GetButtonNameTag(desc), labelRight);
		
		if (go != null)
		{
			IgGUIInputHelper button = FindButtonInputHelper(go);
			if (button == null)
			{
				Debug.LogWarning("not found input helper for button " + go.name);
				yield break;			
			}
			IgLocalized loc = button.GetComponentInChildren<IgLocalized>();
			yield return new IgLocalizationTagInfo(GetButtonNameTag(desc), loc);
		}
		
		yield return GetButtonDescTag(desc);
	}
	/// <summary>
	/// Label tags for one bonus name, bound to both slot widgets.
	/// </summary>
	private IEnumerator GetAddPlusCharacterTags(string name)
	{
		yield return new IgLocalizationTagInfo(GetButtonNameTag(name), textPlus0);
		yield return new IgLocalizationTagInfo(GetButtonNameTag(name), textPlus1);
	}

	/// <summary>
	/// For a skill's onAttack and onKill children, yields their row tags and all of their per-level
	/// description tags.
	/// </summary>
	private IEnumerator SkillLocalizationTags(IgDatabase.Stat stat, string skillId, GameObject go)
	{
		IgDatabase.Skill skill = IgSingletonClassic<IgDatabase>.i.FindSkill(skillId);
		if (skill == null)
			yield break;

		if (skill.on_attack != null)
		{
			foreach (IgDatabase.Skill i in skill.on_attack)
			{
				yield return GetButtonTags(stat, i.id, go);
				yield return GetSkillUpgradeLocalizationTags(i.id);
			}
		}
		if (skill.on_kill != null)
		{
			foreach (IgDatabase.Skill i in skill.on_kill)
			{
				yield return GetButtonTags(stat, i.id, go);
				yield return GetSkillUpgradeLocalizationTags(i.id);
			}
		}
	}
	
	/// <summary>
	/// Yields count + 1 level tags, from 0 to the number of upgrade entries inclusive. A skill with
	/// three entries yields DESC_&lt;ID&gt;_0 through _3, and one without an upgrade record yields
	/// only _0.
	/// </summary>
	static IEnumerator GetSkillUpgradeLocalizationTags(string id)
	{
		IgDatabase.SecondaryUpgrade su = IgSingletonClassic<IgDatabase>.i.GetSecondaryUpgrade(id);
		int maxLevel = su != null ? su.skillupgrades.Count : 0;
		for (int i = 0; i <= maxLevel; i++)
			yield return GetSkillDescUpgradeTag(id, i.ToString());
	}
	
	/// <summary>
	/// Effect description and per-level tags used by DescriptionEffect; for example, id 'p_burn' at
	/// level 2 gives EFFECT_P_BURN_2.
	/// </summary>
	static IgLocalizationTag GetSkillEffectDescTag(string id)
	{
		return new IgLocalizationTag("DESC_EFFECT_" + id.ToUpper());
	}
	
	static IgLocalizationTag GetSkillEffectLevelTag(string id, int level)
	{
		return new IgLocalizationTag("EFFECT_" + id.ToUpper() + "_" + level);
	}
	
	/// <summary>
	/// Yields the per-level description keys that UpdateDescription and ChildSkill build from
	/// 'level/max' strings. With a damage maximum of 3 it yields DESC_DAMAGE_&lt;ID&gt;_0/3 up to
	/// _2/3, then the name, the description and the levels of both secondary skills, using an empty
	/// id when a skill is missing.
	/// </summary>
	private IEnumerator GetUnitUpgradeSkillsDesc(IgDatabase.Stat stat)
	{
		IgUnitUpgradeHelper uppHelp = new IgUnitUpgradeHelper(stat, IgUnitUpgrades.zero);
		
		string desc = "DESC_DAMAGE_" + stat.id.ToUpper();
		int max = uppHelp.GetParamUpgradeMaxLevel(IgUnitUpgrades.ParamType.Damage);
		for (int i = 0; i < max; i++)
			yield return desc + "_" + i + "/" + max;
		
		string secondaryAId = stat.secondary_skill_a != null ? stat.secondary_skill_a.id : string.Empty;
		
		yield return IgDatabase.GetSkillNameTag(secondaryAId);
		yield return IgDatabase.GetSkillDescTag(secondaryAId);
		max = uppHelp.GetParamUpgradeMaxLevel(IgUnitUpgrades.ParamType.SecondaryA);
		for (int i = 0; i < max; i++)
			yield return GetSkillDescUpgradeTag(secondaryAId, i + "/" + max);
		
		string secondaryBId = stat.secondary_skill_b != null ? stat.secondary_skill_b.id : string.Empty;
		yield return IgDatabase.GetSkillNameTag(secondaryBId);
		yield return IgDatabase.GetSkillDescTag(secondaryBId);
		max = uppHelp.GetParamUpgradeMaxLevel(IgUnitUpgrades.ParamType.SecondaryB);
		for (int i = 0; i < max; i++)
			yield return GetSkillDescUpgradeTag(secondaryBId, i + "/" + max);
	}


	/// <summary>
	/// Enumerates each localization key this screen can show. For each unit in
	/// LocalizationTag.usedUnits it yields names, descriptions, row tags for each prefab format,
	/// effect and child-skill tags and, for heroes, upgrade texts. It then yields slot labels and
	/// effect level tags for all skills. Entries may be tags, tag-info objects, plain strings or
	/// nested enumerators, so whatever walks this must descend into the enumerators.
	/// </summary>
	[LocalizationTag]
	IEnumerator LocalizationTags()
	{		
		string[] buttonsAddButtonDamage = new string[]
		{
			"zone_area", "zone_cross", "zone_line", "zone_square",
			"zone_single", "ignore_armor", "pierce", "usecost_BA"
		};
		
		string[] buttonsAddButtonSkill = new string[]
		{
			"zone_area", "zone_cross", "zone_line", "zone_square", "zone_single", "ignore_armor",
			"pierce", "TARGET_IGNORE_SMOKE", "ADDHEALTH", "HEALTH", "ARMOR_BONUS", "moveChange", "moveChange_900",
			"healthChange", "healthChange_enm", "apChange", "apChange_900", "apChange_enm", "apChange_enm_900",
			"RANGE_ABILITY", "useCost", "cooldown", "duration", "DAMAGE", "TARGET_DAM_CHANGE", "USE_COST_CHANGE"
		};
		if (LocalizationTag.usedUnits != null)
		{
			// Index i matches the format numbers of SelectButtonPrefab, so prefabs[0] is the large
			// button and prefabs[2] and prefabs[3] are the small one.
			GameObject[] prefabs = new GameObject[5];
			for (int i = 0; i < 5; i++)
			{
				prefabs[i] = SelectButtonPrefab(i);
				if (prefabs[i] == null)
					Debug.LogWarning("not found prefab for button " + i);
			}
			
			foreach (string statId in LocalizationTag.usedUnits)
			{
				IgDatabase.Stat stat = IgSingletonClassic<IgDatabase>.i.GetStatById(statId);
				if (stat == null)
					continue;

				yield return new IgLocalizationTagInfo(IgUnit.GetNameTag(statId), labelRight);
				yield return IgUnit.GetDescriptionTag(statId);
				foreach (string button in Characters)
				{
					if(button == "UNIT")
						continue;
					yield return GetButtonTags(stat, button, prefabs[0]);
				}
				
				foreach (string button in buttonsAddButtonDamage)
					yield return GetButtonTags(stat, button, prefabs[3]);
				
				foreach (string button in buttonsAddButtonSkill)
				{
					yield return GetButtonTags(stat, button, prefabs[1]);
					yield return GetButtonTags(stat, button, prefabs[3]);
				}

				yield return GetButtonTags(stat, "DAMAGE", prefabs[0]);

				foreach(IgDatabase.Skill skill in IgSingletonClassic<IgDatabase>.i.Skills())
				{
					if(! IgSingletonClassic<IgDatabase>.i.SkillNeedEffectTags(skill))
						continue;

					yield return GetButtonTags(stat, "EFFECT_" + skill.id, prefabs[0]);
				}
				
				if (stat.primary_skill != null)
				{
					string primaryId = stat.primary_skill.id;
					yield return SkillLocalizationTags(stat, primaryId, prefabs[2]);
				}
				
				if (stat.secondary_skill_a != null)
				{
					string secondaryAId = stat.secondary_skill_a.id;
					
					yield return SkillLocalizationTags(stat, secondaryAId, prefabs[0]);
					yield return SkillLocalizationTags(stat, secondaryAId, prefabs[2]);
				}
				if (stat.secondary_skill_b != null)
				{
					string secondaryBId = stat.secondary_skill_b.id;
					
					yield return SkillLocalizationTags(stat, secondaryBId, prefabs[0]);
					yield return SkillLocalizationTags(stat, secondaryBId, prefabs[2]);
				}
				
				if (isHeroUnit(statId))
				{
					yield return GetUnitUpgradeSkillsDesc(stat);
				}
			}
		}
		
		yield return GetAddPlusCharacterTags("use_cost");
		yield return GetAddPlusCharacterTags("cooldown");
		yield return GetAddPlusCharacterTags("duration");
		yield return GetAddPlusCharacterTags("FIRE_DAMAGE");
		yield return GetAddPlusCharacterTags("target_damage");
		yield return GetAddPlusCharacterTags("HEALTH_BONUS");
		yield return GetAddPlusCharacterTags("splash_damage");
		yield return GetAddPlusCharacterTags("ARMOR_BONUS");
		yield return GetAddPlusCharacterTags("pierce");
		yield return GetAddPlusCharacterTags("ap_change");
		
		foreach(IgDatabase.Skill skill in IgSingletonClassic<IgDatabase>.i.Skills())
		{
			if(! IgSingletonClassic<IgDatabase>.i.SkillNeedEffectTags(skill))
				continue;
		
			yield return GetSkillEffectDescTag(skill.id);
			
			if(skill.showEffectUpgrade)
			{
				
				IgDatabase.SecondaryUpgrade su = IgSingletonClassic<IgDatabase>.i.GetSecondaryUpgrade(skill.id);
				int maxLevel = su != null ? su.skillupgrades.Count : 0;
				for (int i = 0; i <= maxLevel; i++)
					yield return new IgLocalizationTagInfo(GetSkillEffectLevelTag(skill.id, i), IgLocalizationTagInfo.Type.Conditional);
			}
		}
	}
	
	#region add_button
	
	// add new buttons in scroll
	// if real is true, buttons are added
	// if false, only the condition is checked
	// returns true if there are buttons to add
	private bool AddButtonSASB(bool isSA, int defaultCh, int childCh, int smallChildCh, bool real)
	{
		// Child rows go directly under the skill row, at posSA + 1 or posSB + 1. Adding under SA
		// pushes the SB row down, so posSB moves forward for each SA child; under SB no tracked
		// row lies below. childCh is the format for onAttack and onKill children, and defaultCh
		// the format for the skill's own stat rows.
		int posS;
		IgSkill skill;
		if (isSA)
		{
			skill = unit.parms.secondaryA;
			posS = posSA + 1;
		}
		else
		{
			skill = unit.parms.secondaryB;
			posS = posSB + 1;
		}
		
		if (skill.onAttack != null && skill.onAttack.Length > 0)
		{
			for (int i = 0; i < skill.onAttack.Length; i++)
			{
				string nameButton = skill.onAttack[i].id;
				if (proverka(nameButton))
				{
					if (real)
					{
						// onAttack children show the ParseSkillInfo text of the child skill as
						// their value, with localization-tagged descriptions suppressed.
						string znThisSkill = ParseSkillInfo(skill.onAttack[i], SkillFormaterDescInfo(skill.onAttack[i]), false);
						AddButton(nameButton, childCh, posS, znThisSkill );
						if (isSA)
							posSB++;
					}
					else
						return true;
				}
			}
		}
		if (skill.onKill != null && skill.onKill.Length > 0)
		{
			for (int i = 0; i < skill.onKill.Length; i++)
			{
				// The onKill loop adds rows when proverka passes, the same as the
				// onAttack loop above.
				if (proverka(skill.onKill[i].id))
				{
					if (real)
					{
						AddButton(skill.onKill[i].id, childCh, posS, "  ");
						if (isSA)
							posSB++;
					}
					else
						return true;
				}
			}
		}
		
		// AddButtonSkill returns a count only for SA, which is the shift posSB needs.
		int added = AddButtonSkill(skill, posS, isSA, defaultCh, false, real);
		if (real)
			posSB += added;
		if (added > 0)
			return true;

		return false;
	}
	
	#endregion
	
	#region REMOVE BUTTON
	/// <summary>
	/// Removes the sub-rows of a group and shifts the indices after it. DAMAGE removes posDAMAGE +
	/// 1 up to posAfterDAMAGE - 1, SA removes posSA + 1 up to posSB - 1, and SB removes every row
	/// after posSB. For example, with posDAMAGE 2, posAfterDAMAGE 5 and posSA 8, rows 4 and 3 are
	/// removed, leaving posAfterDAMAGE at 3 and posSA at 6. Empty or out-of-range spans remove
	/// nothing.
	/// </summary>
	private void RemoveButton(string nameButton)
	{
		int posMin = 0, posMax = 0;

		if (nameButton == "DAMAGE")
		{
			posMin = posDAMAGE + 1;
			posMax = posAfterDAMAGE;
			
			posAfterDAMAGE += posMin - posMax;
			posSA += posMin - posMax;
			posSB += posMin - posMax;
		}
		else
		{
			if( nameButton=="SA" && proverka("SA"))
			{
				posMin = posSA + 1;
				posMax = posSB;
				
				posSB += posMin - posMax;
			}
			else
			{
				if( nameButton=="SB" && proverka("SB"))
				{
					posMin=posSB+1;
					posMax=scrollLeft.Count;
				}
				else 
					return;
			}
		}
		
		if (posMin < 0 || posMin >= scrollLeft.Count || posMax < 0 || posMax > scrollLeft.Count  || posMin >= posMax)
			return;
		
		for (int i = posMax - 1; i >= posMin; i--)
			scrollLeft.RemoveItem(i, true);
	}
	#endregion
	#region OnInput
	/// <summary>
	/// Handles a tap on any left row. Big DAMAGE, SA and SB rows on the ALL tab, or for non-heroes,
	/// act as expanders: the other groups and the effect sub-rows collapse, then the tapped group
	/// expands when it has no sub-rows, or collapses when it was already the active row. A second
	/// tap on the active row only scrolls again. Any other row becomes activ and mainCharacter, and
	/// the right side and guide dialogs are refreshed.
	/// </summary>
	public void OnInput(IgGUIInputHelper button)
	{
		// do nothing if user are scrolling list
		if (activ != null && IgSingletonMonoBehaviour<IgGUIManager>.isInstantiated
			&& IgSingletonMonoBehaviour<IgGUIManager>.instance.IsScrollingList())
			return;
		
		// turn off unit
		if ((button.gameObject.name != "UNIT") && (nameUnit != null))
			nameUnit.Tap = false;
		
		if ((button.gameObject.name == "UNIT") && (nameUnit != null))
			nameUnit.Tap = true;
		
		if ((button.gameObject.name.Contains("DAMAGE") && button.tagIdButton == "big") && ((Util.IsActiveSafe(tapALL.gameObject) && tapALL.Tap) || !isAliveHero()))
		{
			if( proverka("DAM_DOWN") )
			{
				RemoveButton("SA");
				RemoveButton("SB");
				RemoveSmallEffect(null);
				
				// No damage sub-rows exist when the damage row is directly followed by
				// posAfterDAMAGE or is the last row.
				if (posDAMAGE + 1 == posAfterDAMAGE || posDAMAGE + 1 == scrollLeft.Count)
					AddButtonDamage(true);
				else if (button == activ)
					RemoveButton("DAMAGE");
			}	
		}
		
		// SA and SB use the same toggle. The SA group is empty when posSB directly follows posSA,
		// and the SB group is empty when SB is the last row.
		if ((button.gameObject.name == "SA" && button.tagIdButton == "big") && ((Util.IsActiveSafe(tapALL.gameObject) && tapALL.Tap) || !isAliveHero()))
		{
			RemoveButton("DAMAGE");
			RemoveButton("SB");
			RemoveSmallEffect(null);
			
			if (posSA + 1 == posSB)
				AddButtonSASB(true, 3, 2, 4, true);
			else if (button == activ)
				RemoveButton("SA");
		}
		
		if ((button.gameObject.name == "SB" && button.tagIdButton == "big") && ((Util.IsActiveSafe(tapALL.gameObject) && tapALL.Tap) || !isAliveHero()))
		{
			RemoveButton("DAMAGE");
			RemoveButton("SA");
			RemoveSmallEffect(null);
			
			if (posSB + 1 == scrollLeft.Count)
				AddButtonSASB(false, 3, 2, 4, true);
			else if (button == activ)
				RemoveButton("SB");
		}

		// Re-tapping the active row keeps the selection and only schedules a scroll, so the right
		// side is not refreshed.
		if (activ != null && button == activ)
		{
			needSetActive = activ;	
			return;
		}
	
		button.Tap = true;
		if (activ != null)
			activ.Tap = false;
		activ = button;
		mainCharacter = button.gameObject.name;

		needSetActive = activ;

		StartDialogAboutUpgradeButton(false);
		
		Updateright();
		ShowUnitInfoBaseCharacteristics();
	}

	/// <summary>
	/// Restarts the guide coroutine after clearing both processed flags, so it waits for the next
	/// UpdateButtonUpgr and UpdateZnTextPlus writes for this selection.
	/// </summary>
	private void StartDialogAboutUpgradeButton(bool special)
	{
		processedUpgradeButton = false;
		processedUpgradeText = false;
		specialSkillMode = special;
		StopCoroutine("ShowDialogAboutUpgradeButton");
		StartCoroutine("ShowDialogAboutUpgradeButton");
	}

	/// <summary>
	/// Checks once per frame until both flags are set, then points the upgrade guide at the button
	/// and at the slot anchor chosen by placeOfUpgradeText.
	/// </summary>
	private IEnumerator ShowDialogAboutUpgradeButton()
	{
		while (!processedUpgradeButton || !processedUpgradeText)
			yield return null;
		
		IgGuideDialog.ShowUnitInfoUpgradeCharacteristicsButton(buttonUpgr.gameObject,
		                                                       placeOfUpgradeText == 0 ? znacheniePlus0PLACE0 :
		                                                       (placeOfUpgradeText == 1 ? znacheniePlus0PLACE1 : null),
		                                                       false);
	}

	#endregion
	
	/// <summary>
	/// Appends the base rows in Characters order, skipping DAMAGE and RANGE when there is no
	/// primary skill, or a single DEAD row for a dead hero that is not completely dead. It then
	/// requests a scroll to the active row and brings the list panel in.
	/// </summary>
	private void AddBaseCharacteristicsButtons()
	{
		if (unit == null || unit.alive)
		{
			for (int i = 0; i < Characters.Length; i++)
			{
				if( (Characters[i]=="DAMAGE" || Characters[i]=="RANGE") && unit.parms.primary==null)
					continue;
				AddButton(Characters[i], 0, -1, znachenieCharacter(Characters[i]));
			}
		}
		else if (unit != null && isHero() && !unit.completelyDead)
			AddButton("DEAD", 0, -1, "  ");
		
		needSetActive = activ;
		left.BringIn();
	}

	#region tap
	/// <summary>
	/// Tab toggles arrive here. Taps made while the list is being scrolled are ignored.
	/// </summary>
	private void TapByUser(IgGUIInputHelper button)
	{
		Tap(button, true);
	}

	/// <summary>
	/// Switches the tab for alive heroes. ALL resets the row indices, selects HEALTH, and on
	/// dismissal rebuilds the effect rows (game view only) and the base rows. SA or SB clears
	/// activ, selects the skill, and rebuilds the list with only that skill's rows in formats 1 and
	/// 0. Tapping the current SA or SB tab again only reselects the skill itself.
	/// </summary>
	private void Tap(IgGUIInputHelper button, bool byUser)
	{
		if (byUser && IgSingletonMonoBehaviour<IgGUIManager>.instance.IsScrollingList())
			return;
		
		if (!isAliveHero())
			return;

		StopCoroutine("ShowDialogAboutUpgradeButton");
		
		if (button.gameObject.name == "tapALL" && tapState != TAPState.ALL)
		{
			posHEALTH = 0;
			posDAMAGE = 2;
			posAfterDAMAGE = 3;
			posSA = 6;
			posSB = 7;

			if (nameUnit != null)
				nameUnit.Tap = false;

			tapState = TAPState.ALL;
			mainCharacter = "HEALTH";
			Destroy();

			Updateright();
			left.onDismissed += () =>
			{
				if (showGameInformation)
					AddEffect();

				AddBaseCharacteristicsButtons();
				tapPanel.BringIn();
				
				ShowUnitInfoBaseCharacteristics();
			};
			left.Dismiss();
		}
		else if ((button.gameObject.name == "SA" && tapState != TAPState.SA) || (button.gameObject.name == "SB" && tapState != TAPState.SB))
		{
			if (nameUnit != null)
				nameUnit.Tap = false;

			if (button.gameObject.name == "SA")
			{
				tapState = TAPState.SA;
			}
			else
			{
				tapState = TAPState.SB;
			}
			
			activ = null;
			mainCharacter = button.gameObject.name;

			IgGuideDialog.ShowUnitInfoSpecialSkill(allAnimationLeft.gameObject);
			StartDialogAboutUpgradeButton(true);
			
			Updateright();
			left.onDismissed += () =>
			{
				Destroy();
				AddButtonSASB(button.gameObject.name == "SA", 1, 0, 3, true);
				left.BringIn();
			};

			// The swap happens at once when no animation is wanted or elementPanel is still
			// transitioning.
			if (firstAnimation || elementPanel.IsTransitioning)
				left.DismissImmediate();
			else
				left.Dismiss();
		}
		else if ((button.gameObject.name == "SB" && tapState == TAPState.SB) ||
				 (button.gameObject.name == "SA" && tapState == TAPState.SA))
		{
			if (activ != null)
				activ.Tap = false;
			
			activ = null;
			mainCharacter = button.gameObject.name;
			
			Updateright();
		}
	}

	#endregion
	
	#region BUY
	
	/// <summary>
	/// Entry point for the upgrade button. Nothing happens without a renderer or when the guide
	/// dialog stops the click.
	/// </summary>
	void clickUpgrade()
	{
		if (!buttonUpgr.gameObject.renderer)
			return;
		if (!IgGuideDialog.ShowUnitTryUpgradeInfo())
			return;
		
		clickUpgradeImpl();
	}
	
	/// <summary>
	/// Two-step purchase. For an unhired unit, any selection is first switched to UNIT so the hire
	/// price shows. On a 'to upgrade' caption the click opens the SA or SB tab instead. Otherwise
	/// the first click (confirmation panel closed and currency not None) shows the confirm caption
	/// and the panel. The next click, with the panel open, checks funds, then resurrects, hires,
	/// uncaps or upgrades, spends the currency, saves the profile and refreshes both sides.
	/// </summary>
	void clickUpgradeImpl()
	{
		if (!buttonUpgr.gameObject.renderer.enabled)
			return;
		
		// UpdateRightImpl(false) rewrites the right side at once for the UNIT selection, after
		// pricePanel's pending actions are cleared.
		if (mainCharacter != "UNIT" && !IgSingletonClassic<IgPlayerProfile>.instance.UnitWasBuy(unit.statId))
		{
			pricePanel.AllActionsToNull();
			pricePanel.StopSafeTransition();
			if (nameUnit != null)
			{
				if (activ != null)
					activ.Tap = false;
				nameUnit.Tap = true;
				activ = nameUnit;
				mainCharacter = "UNIT";
			}
			
			UpdateRightImpl(false);
			pricePanel.Dismiss();
		}

		if (logoUpgrTag == IgLocTag.GUI_TO_UPGRADE)
		{
			if (_tapState == TAPState.SA)
				tapSA.Click();
			if (_tapState == TAPState.SB)
				tapSB.Click();
			return;
		}
		
		IgCurrencyConverter.Price up = getPrice();
		// A price in currency None skips the confirmation step and is bought on the first click.
		if (up != null && (Util.IsActiveSafe(fullPanel.gameObject) || up.curr == IgCurrency.None))
		{
			if (IgCurrencyConverter.CheckCurrency(up))
			{
				// Success codes are 1 resurrect, 2 hire, 3 uncap and 4 upgrade. The value stays -1
				// when nothing happened, for example a failed resurrect, and then nothing is spent
				// or saved.
				int success = -1;
				IgReasonForSpending reason = IgReasonForSpending.None;
				if (mainCharacter == "UNIT")
				{
					if (IgSingletonClassic<IgPlayerProfile>.i.IsUnitDead(unit.statId))
					{
						reason = IgReasonForSpending.RessurectUnit;
						if (IgSingletonClassic<IgPlayerProfile>.i.ResurrectUnit(unit.statId))
							success = 1;
					}
					else if (!IgSingletonClassic<IgPlayerProfile>.instance.UnitWasBuy(unit.statId))
					{
						success = 2;
						reason = IgReasonForSpending.PurchaseUnit;
						IgSingletonClassic<IgPlayerProfile>.instance.BuyUnit(unit.statId);
						BrideRiaEvent.Fire(new BrideRiaEvent.UnitPurchase() { unit = this.unit.statId, price = up });
					}
				}
				else if (uprgade(mainCharacter, true) == "close")
				{
					reason = IgReasonForSpending.UncapUnit;
					uppHelp.UnCup(up);
					success = 3;
				}
				else
				{
					reason = IgReasonForSpending.UpgradeUnit;
					uppHelp.BuyParamUpgrade(GetTypeCharacter(mainCharacter, true), up);
					success = 4;
				}
				
				if (success > 0)
				{
					IgCurrencyConverter.SpentCurrency(up, reason);
					IgSingletonClassic<IgPlayerProfile>.instance.Save(true);
					
					if (delegateUpgrade != null)
						delegateUpgrade();

					fullPanel.DismissImmediate();
					// Upgrade effects play only for uncap and parameter upgrades.
					bool ufe = success == 4 || success == 3;
					UpdateLeft(success, ufe);
					Updateright();
				}
			}
			else
			{
				NoMoney(up.curr == IgCurrency.Gems);
				return;
			}
		}
		else
		{
			// Confirmation step: the caption changes to GUI_CONFIRM while hidden, the button
			// switches to 'activ', and the overlay opens at once so the next click takes the
			// purchase path.
			logoUpgradePanel.onDismissed += () =>
			{
				SetUserInfoLogoUpgrade(IgLocTag.GUI_CONFIRM);
				logoUpgradePanel.BringIn();
				
				stateButtonUpgr = "activ";
			};
			logoUpgradePanel.Dismiss();
			
			fullPanel.BringInImmediate();
		}
	}
	
	/// <summary>
	/// Only a tap on the confirmation overlay cancels; other pointer events are ignored.
	/// </summary>
	void cancelUpgrade(ref POINTER_INFO ptr)
	{
		if (ptr.evt == POINTER_INFO.INPUT_EVENT.TAP)
			cancelUpgrade();
	}
	
	/// <summary>
	/// The back button and overlay taps both restore the right side and close the overlay.
	/// </summary>
	void cancelUpgrade()
	{
		Updateright();
		fullPanel.DismissImmediate();
	}
	
	/// <summary>
	/// Records which currency was short and hides the price, bottom, caption and button panels. The
	/// message opens once the button panel has finished dismissing.
	/// </summary>
	private void NoMoney(bool isGems)
	{
		isNoGems = isGems;
		
		buttonUpgrPanel.onDismissed += ShowMessage;
		
		pricePanel.Dismiss();
		plashkaDownPanel.Dismiss();

		logoUpgradePanel.Dismiss();
		
		buttonUpgrPanel.Dismiss();
		noMoney = true;
	}
	
	[HideInInspector]
	public IgNoMoneyMessage nomoneyMessage = null; 
	
	/// <summary>
	/// The confirmation overlay is closed while the message is shown and its earlier state is
	/// remembered.
	/// </summary>
	private void ShowMessage()
	{
		if (Util.IsActiveSafe(fullPanel.gameObject))
		{
			fulPanelActiv = true;
			fullPanel.DismissImmediate();
		}
		else
			fulPanelActiv = false;

		if (isNoGems)
		{
			nomoneyMessage.ShowMessage(IgCurrency.Gems, IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.instance.onGemsShopClick, CloseMessage);
		}
		else
		{
			nomoneyMessage.ShowMessage(IgCurrency.Money, IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.instance.onCoinsShopClick, CloseMessage);
		}
	}
	
	/// <summary>
	/// Reverses NoMoney and ShowMessage: it reopens the overlay if it had been open and brings the
	/// four panels back.
	/// </summary>
	private void CloseMessage()
	{
		noMoney = false;
		
		if (fulPanelActiv)
			fullPanel.BringInImmediate();
		
		pricePanel.BringIn();
		plashkaDownPanel.BringIn();
		buttonUpgrPanel.BringIn();
		logoUpgradePanel.BringIn();
	}
	
	/// <summary>
	/// A resurrect of the shown unit that happens elsewhere closes any open no-money message and
	/// the confirmation overlay.
	/// </summary>
	public void OnGameEvent(BrideRiaEvent evnt)
	{
		if (evnt is BrideRiaEvent.UnitResurrected)
		{
			BrideRiaEvent.UnitResurrected resurrected = (BrideRiaEvent.UnitResurrected)evnt;
			if (unit != null && resurrected.unit == unit.statId)
			{
				if (noMoney)
					nomoneyMessage.Hide();
				
				fullPanel.DismissImmediate();
				UpdateLogoUpgr(false);
			}
		}
		
	}
	#endregion
	
	/// <summary>
	/// Subscribes to game events; OnDestroy removes the subscription and the back-button handler.
	/// </summary>
	void Start()
	{
		BrideRiaEvent.AddHandler(OnGameEvent);
	}
	
	void OnDestroy()
	{
		BrideRiaEvent.RmHandler(OnGameEvent);
		
		if (IgSingletonMonoBehaviour<IgGUIManager>.isInstantiated)
			IgSingletonMonoBehaviour<IgGUIManager>.i.OnPressBack -= cancelUpgrade;
	}

	/// <summary>
	/// When the guide asks for this step, collects the active badges named 'canUpgrade_up' in the
	/// left list (names set by AddButton and ChangeCanUpgrade) and passes them to the guide.
	/// </summary>
	private void ShowUnitInfoBaseCharacteristics()
	{
		if (!IgGuideDialog.NeedShowUnitInfoBaseCharacteristics())
			return;
		
		var list = new List<GameObject>();
		var packed = scrollLeft.gameObject.GetComponentsInChildren<PackedSprite>(true);
		if (packed != null)
		{
			foreach (var i in packed)
			{
				if (i.gameObject.name == "canUpgrade_up" && Util.IsActiveSafe(i.gameObject))
					list.Add(i.gameObject);
			}
		}
		
		IgGuideDialog.ShowUnitInfoBaseCharacteristics(allAnimationLeft.gameObject, list);
	}

	/// <summary>
	/// SA and SB upgrades play the effect on the tab skill picture, placed 5 units beyond its
	/// camera along z. Other upgrades play it on the first SimpleSprite of the row.
	/// </summary>
	void PlayUpgradeEffect(GameObject go, string mch)
	{
		if (mch == "SA")
		{
			Camera cam = tapSApicture.renderCamera;
			if (cam == null)
				return;
			PlayFXEffect(tapSApicture, cam.gameObject.transform.position.z + 5);
			return;
		}
		if (mch == "SB")
		{
			Camera cam = tapSApicture.renderCamera;
			if (cam == null)
				return;
			PlayFXEffect(tapSBpicture, cam.gameObject.transform.position.z + 5);
			return;
		}
		if (go == null)
			return;
		if (!Util.IsActiveSafe(go))
			return;
		
		SimpleSprite pack = IgGUIManager.GetComponent<SimpleSprite>(go);
		
		Camera cam2 = pack.renderCamera;
		if (cam2 == null)
			return;
		
		if (pack != null)
			PlayFXEffect(pack, cam2.gameObject.transform.position.z + 5);
	}
	
	/// <summary>
	/// Skipped for inactive sprites and for sprites clipped to less than half their height, such as
	/// a row scrolled mostly out of view. Otherwise it instantiates the upgrade FX under the sprite
	/// and plays the sprite's animation if it has one.
	/// </summary>
	void PlayFXEffect(SimpleSprite par, float z)
	{
		if (par == null)
			return;
		if (!Util.IsActiveSafe(par.gameObject))
			return;
		if (Mathf.Abs(par.ClipRect.height) < Mathf.Abs(par.height / 2))
			return;
		
		GameObject fx = IgUtils.InstantiatePrefab("Prefabs/FX/GUIEffects/GUI_FX_Skill_upgrade", "UpgradeEffect", par.gameObject, true);
		if (fx != null)
		{
			Vector3 ns = fx.transform.position;
			ns.Set(fx.transform.position.x, fx.transform.position.y, z);
		}
		
		if (par.gameObject.animation != null)
			par.gameObject.animation.Play();
	}

	/// <summary>
	/// While the confirmation overlay is up, the back button cancels; removing the handler before
	/// adding it keeps a single subscription. Dismissal removes it again and re-adds this bring-in
	/// handler for the next time.
	/// </summary>
	private void OnFullPanelBringIn()
	{
		IgSingletonMonoBehaviour<IgGUIManager>.i.OnPressBack -= cancelUpgrade;
		IgSingletonMonoBehaviour<IgGUIManager>.i.OnPressBack += cancelUpgrade;
		fullPanel.onDismiss += OnFullPanelDismiss;
	}

	private void OnFullPanelDismiss()
	{
		IgSingletonMonoBehaviour<IgGUIManager>.i.OnPressBack -= cancelUpgrade;
		fullPanel.onBroughtIn += OnFullPanelBringIn;
	}
}
