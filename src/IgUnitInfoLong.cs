/*
 * Shows a speech-balloon panel with a scrollable list of rows describing one skill, at a given
 * position. StandartShow rebuilds the list: AddButtonSkill adds stat rows and AddDescriptionLogo
 * adds the description and name rows, each through AddButton, which also adds each row's height
 * into a running total. pos then places the panel and sizes the balloon from that total, so it has
 * to run after every row is added. While shown, a UIManager input filter hides the panel on any
 * press, and Update hides it once the skill's owner is gone or dead or IgUnitInfoScene is active.
 */
using System;
using System.Collections;
using UnityEngine;

public class IgUnitInfoLong : IgSingletonMonoBehaviour<IgUnitInfoLong>
{
    public GameObject parent;
    public IgSpeechBalloon ballon;
    public UIPanel panelScroll;
    public UIScrollList scroll;
    public GameObject prLogo;
    public GameObject prDesc;
    public GameObject prButton;

    /// <summary>
    /// Width is taken from the scroll's viewable area when the panel opens. Height is the sum of
    /// the added rows' heights and is reset to zero on each show.
    /// </summary>
    float width;
    float height;

    bool isShow = false;
    IgSkill skill;

    /// <summary>
    /// Set when StandartShow installs the UIManager input filter, so that StandartHide and
    /// OnDestroy only remove a filter this panel installed.
    /// </summary>
    bool filteredInput = false;
    bool wasStarted = false;
    
    public bool IsShow
    {
        get { return this.isShow; }
    }

    /// <summary>
    /// Does nothing when the skill, its owner or a live owner is missing, or when the panel is
    /// already showing. A second call does not replace the skill shown until StandartHide runs.
    /// When blocked is true, the panel opens without the press-to-hide input filter.
    /// </summary>
    public void StandartShow(Vector3 position, IgSkill sk, bool blocked)
    {
        if (sk == null || sk.owner == null || sk.owner.dead)
            return;;

        if (!this.wasStarted)
        {
            this.Start();
        }

        if (this.isShow)
            return;
        
        this.skill = sk;
        this.isShow = true;

        this.Clear();
        
        this.width = this.scroll.viewableArea.x;
        this.height = 0f;

        // Stat rows are added only for these skill types or for resurrect skills. The description
        // and name rows are added for every skill.
        if (sk.type == IgSkill.Type.Primary || sk.type == IgSkill.Type.SecondaryA || sk.type == IgSkill.Type.SecondaryB || sk.type == IgSkill.Type.Mortal || sk.isResurrect)
            AddButtonSkill(sk);

        AddDescriptionLogo(sk);
        
        pos(position.x, position.y, position.z);

        this.ballon.SetText(" ");
        this.ballon.BringIn();
        this.panelScroll.BringIn();

        if (UIManager.IsInstantiated && !blocked)
        {
            this.filteredInput = true;
            UIManager.instance.SetInputFilter(new UIManager.InputFilter(this.UimanagerInput));
        }
    }

    /// <summary>
    /// Moves the panel sideways by half the viewable width plus 130, toward the screen centre. For
    /// example, a viewable width of 300 turns posX 200 into -80, and posX -200 into 80.
    /// </summary>
    void pos(float posX, float posY, float posZ)
    {
        if (posX >= 0.0f)
            posX -= (this.scroll.viewableArea.x/2.0f + 130.0f);
        else 
            posX += (this.scroll.viewableArea.x/2.0f + 130.0f);

        posY += this.scroll.viewableArea.y / 2.0f;
        // Uses the accumulated row height to centre the content vertically, and draws the panel 2
        // units lower in z than the given point.
        this.parent.transform.position = new Vector3(posX, posY - this.height / 2.0f, posZ - 2.0f);

        IgSpeechBalloon.Parameters p;
        p.ballonMinHeight = this.height + 32f;
        // Setting the minimum and maximum width to the same value fixes the balloon width at the
        // content width plus 32.
        p.ballonMinWidth = this.width + 32f;
        p.ballonMaxWidth = this.width + 32f;
        p.ballonMaxNumberLines = 0;

        // Uses the shifted posX, so a panel moved to the left of centre anchors its balloon
        // middle-left at the content's left edge, 16 units outside it.
        if (posX <= 0)
        {
            p.localPos = new Vector2(-this.width / 2.0f - 16.0f, -this.scroll.viewableArea.y / 2.0f + height / 2.0f);
            p.method = IgSpeechBalloon.AnhcorMethod.MIDDLE_LEFT;
        }
        else
        {
            p.localPos = new Vector2(this.width / 2.0f + 16.0f, -this.scroll.viewableArea.y / 2.0f + height / 2.0f);
            p.method = IgSpeechBalloon.AnhcorMethod.MIDDLE_RIGHT;
        }

        this.ballon.parameters = p;
    }


    /// <summary>
    /// Adds one row per stat that applies, in a fixed order: duration, cooldown, on-attack and
    /// on-kill effects, AP change, move change, modifiers, pierce, zones, damage, use cost and
    /// range.
    /// </summary>
    void AddButtonSkill(IgSkill skill)
    {
        if (skill == null)
            return;
        
        if (0 < skill.limitedDuration)
            AddInfoButton(IgLocTag.NAME_DURATION, skill.limitedDuration.ToString());

        if (0 < skill.actualCooldown)
            AddInfoButton(IgLocTag.NAME_COOLDOWN, skill.actualCooldown.ToString());

        if (skill.onAttack != null && skill.onAttack.Length > 0)
        {
            for (int i=0;i<skill.onAttack.Length;++i)
            {
                IgSkill sk = skill.onAttack[i];
                // On-attack sub-skills whose formatted info comes back null or empty get no row.
                string val = UnitInfoNew.ParseSkillInfo(sk, UnitInfoNew.SkillFormaterDescInfo(sk), true);
                if (string.IsNullOrEmpty(val))
                    continue;

                AddInfoButton(IgDatabase.GetSkillNameTag(sk.id), val);
            }
        }

        if (skill.onKill != null && skill.onKill.Length > 0)
        {
            for (int i = 0; i < skill.onKill.Length; ++i)
                AddInfoButton(GetOnKillSkillTag(skill.onKill[i].id), " ");
        }

        if (skill.SkillCanChangeAp())
        {
            bool enemy = !skill.IsTargetSide(IgUnit.Side.Team1);
            int apMax = skill.ApChangeMax(null);
            // Prefers the maximum AP change and falls back to the current one when the maximum is
            // zero. A value above 800 or below -800 switches to the "_900" tag with a blank value
            // in place of the number.
            int ap = (apMax != 0) ? apMax : skill.ApChangeCurrent(null);

            if (ap > 800 || ap < -800)
                AddInfoButton(GetAPChangeTag(enemy, true), "  ");
            else
                AddInfoButton(GetAPChangeTag(enemy, false), ap.ToString());
        }

        // A move change of 100 or more uses a fixed description row. Any other non-zero value is
        // shown signed, such as "+2" or "-1".
        if (skill.moveChange >= 100)
            AddInfoButton(IgLocTag.DESC_MOVECHANGE_900, "  ");
        else if (skill.moveChange != 0)
            AddInfoButton(IgLocTag.NAME_MOVECHANGE, PlusSgn(skill.moveChange));

        if (IgSkill.EvaluateSkillExpression(skill, skill.targetDamageChange, "target_damage_change") != 0)
            AddInfoButton(IgLocTag.NAME_TARGET_DAM_CHANGE, PlusSgn(IgSkill.EvaluateSkillExpression(skill, skill.targetDamageChange, "target_damage_change")));

        if (IgSkill.EvaluateSkillExpression(skill, skill.raw.use_cost_change, "use_cost_change") != 0)
            AddInfoButton(IgLocTag.NAME_USE_COST_CHANGE, PlusSgn(IgSkill.EvaluateSkillExpression(skill, skill.raw.use_cost_change, "use_cost_change")));

        // A pierce of exactly 1 is shown only when the skill also ignores armor. No pierce is
        // shown once target damage reaches 299.
        if (skill.pierce > 0 && skill.target_damage < 299)
        {
            if (skill.pierce != 1 || skill.ignore_armor)
                AddInfoButton(IgLocTag.NAME_PIERCE, skill.pierce.ToString());
        }

        // A negative pierce is shown as an armor bonus with its sign flipped. For example, -2 is
        // shown as "+2".
        if (skill.pierce < 0)
            AddInfoButton(IgLocTag.NAME_ARMOR_BONUS, "+" + (-skill.pierce).ToString());

        if (skill.ignore_armor && skill.IsTargetSide(IgUnit.Side.Team2) && skill.target_damage > 0)
            AddInfoButton(IgLocTag.NAME_IGNORE_ARMOR, " ");

        if (skill.targetIgnoreSmoke)
            AddInfoButton(IgLocTag.NAME_TARGET_IGNORE_SMOKE, " ");

        if (skill.splash_damage > 0)
        {
            // The zone holds one value, so at most one of these four rows is added. A zone of any
            // other value adds no row even when there is splash damage.
            IgSkill.Zone z = skill.zone;

            if (z == IgSkill.Zone.Area)
                AddInfoButton(IgLocTag.NAME_ZONE_AREA, skill.splash_damage.ToString());

            if (z == IgSkill.Zone.Cross)
                AddInfoButton(IgLocTag.NAME_ZONE_CROSS, skill.splash_damage.ToString());

            if (z == IgSkill.Zone.Line)
                AddInfoButton(IgLocTag.NAME_ZONE_LINE, skill.splash_damage.ToString());

            if (z == IgSkill.Zone.Square)
                AddInfoButton(IgLocTag.NAME_ZONE_SQUARE, skill.splash_damage.ToString());
        }
        
        if (skill.dropObject != null && skill.dropObject.onEnter != null && skill.dropObject.onEnter.splash_damage != 0)
        {
            IgSkill.Zone z = skill.dropObject.onEnter.zone;

            if (z == IgSkill.Zone.Area)
                AddInfoButton(IgLocTag.NAME_ZONE_AREA, skill.dropObject.onEnter.splash_damage.ToString());

            if (z == IgSkill.Zone.Cross)
                AddInfoButton(IgLocTag.NAME_ZONE_CROSS, skill.dropObject.onEnter.splash_damage.ToString());

            if (z == IgSkill.Zone.Line)
                AddInfoButton(IgLocTag.NAME_ZONE_LINE, skill.dropObject.onEnter.splash_damage.ToString());

            if (z == IgSkill.Zone.Square)
                AddInfoButton(IgLocTag.NAME_ZONE_SQUARE, skill.dropObject.onEnter.splash_damage.ToString());
        }

        if (skill.actualTargetDamage > 0)
            AddInfoButton(IgLocTag.NAME_DAMAGE, skill.actualTargetDamage.ToString());

        // A skill with its own damage and a dropped object with damage gets two separate damage
        // rows.
        if (skill.dropObject != null && skill.dropObject.onEnter != null && skill.dropObject.onEnter.actualTargetDamage > 0)
            AddInfoButton(IgLocTag.NAME_DAMAGE, skill.dropObject.onEnter.actualTargetDamage.ToString());

        if (skill.actualUseCost != 0)
            AddInfoButton(IgLocTag.NAME_USECOST, skill.actualUseCost.ToString());

        if (skill.range > 0)
            AddInfoButton(IgLocTag.NAME_RANGE_ABILITY, skill.range.ToString());
    }
    
    /// <summary>
    /// Builds the tag name from the two flags. For example, enemy and big give
    /// "DESC_APCHANGE_ENM_900", while neither gives "NAME_APCHANGE".
    /// </summary>
    static IgLocalizationTag GetAPChangeTag(bool enemy, bool big)
    {
        string pref = enemy ? "_ENM" : String.Empty;

        if (big)
            return new IgLocalizationTag("DESC_APCHANGE" + pref + "_900");
        else
            return new IgLocalizationTag("NAME_APCHANGE" + pref);
    }
    
    #region localization_stuff

    [LocalizationTag]
    IEnumerator LocalizationTags()
    {
        // для всех способностей с родей в названии и описании
        yield return new IgLocalizationTag(IgDatabase.GetSkillNameTag("rage"));
        yield return new IgLocalizationTag(IgDatabase.GetSkillDescTag("rage"), 0);

        // Casting indices 0 to count-1 covers every damage type only if the enum's values run
        // contiguously from zero.
        for (int i = 0; i < IgUtils.EnumValuesCount<IgUnit.DamageType>(); ++i)
            yield return new IgLocalizationTag(IgUnit.GetDamageNameTag(((IgUnit.DamageType)i).ToString()), 0);


        // для всех способностей
        foreach (var skill in IgSingletonClassic<IgDatabase>.i.Skills())
        {
            yield return new IgLocalizationTag(IgDatabase.GetSkillNameTag(skill.id), 0);
            yield return new IgLocalizationTag(IgDatabase.GetSkillDescTag(skill.id), 0);
        }

        yield return IgLocTag.DESC_MOVECHANGE_900;
        // These four calls yield every combination GetAPChangeTag can build, matching the tags
        // AddButtonSkill may request.
        yield return GetAPChangeTag(false, false);
        yield return GetAPChangeTag(true, false);
        yield return GetAPChangeTag(false, true);
        yield return GetAPChangeTag(true, true);
                                                                         
        yield return IgLocTag.NAME_DURATION;
        yield return IgLocTag.NAME_COOLDOWN;
        yield return IgLocTag.NAME_ZONE_AREA;
        yield return IgLocTag.NAME_ZONE_CROSS;
        yield return IgLocTag.NAME_ZONE_LINE;
        yield return IgLocTag.NAME_ZONE_SQUARE;
        yield return IgLocTag.NAME_RANGE_ABILITY;
        yield return IgLocTag.NAME_RANGE;
        yield return IgLocTag.NAME_DAMAGE;
        yield return IgLocTag.NAME_USECOST;
        yield return IgLocTag.NAME_MOVECHANGE;
        yield return IgLocTag.NAME_TARGET_DAM_CHANGE;
        yield return IgLocTag.NAME_USE_COST_CHANGE;
        yield return IgLocTag.NAME_PIERCE;
        yield return IgLocTag.NAME_IGNORE_ARMOR;
        yield return IgLocTag.NAME_TARGET_IGNORE_SMOKE;
        yield return IgLocTag.NAME_ARMOR_BONUS;
	}

    /// <summary>
    /// Yields a tag for each on-attack and on-kill sub-skill of the skill found by id, each tied to
    /// the given text field. Yields nothing when no skill has that id.
    /// </summary>
    private static IEnumerator SkillLocalizationTags(string skillId, SpriteText fieldOn)
    {
        IgDatabase.Skill skill = IgSingletonClassic<IgDatabase>.i.FindSkill(skillId);
        if (skill == null)
            yield break;

        if (skill.on_attack != null)
            foreach (var i in skill.on_attack) 
                yield return new IgLocalizationTagInfo(IgDatabase.GetSkillNameTag(i.id), new Component[] { fieldOn });

        if (skill.on_kill != null)
            foreach (var i in skill.on_kill) 
                yield return new IgLocalizationTagInfo(GetOnKillSkillTag(i.id), new Component[] { fieldOn });
    }

    /// <summary>
    /// Only "p_rage" maps to a fixed tag. Any other id is used directly as the tag name.
    /// </summary>
    static IgLocalizationTag GetOnKillSkillTag(string id)
    {
        if (id == "p_rage")
            return IgLocTag.DESC_P_RAGE_0;
        
        return new IgLocalizationTag(id);
    }
    
    #endregion
    
    void AddDescriptionLogo(IgSkill skill)
    {
        if (skill == null)
            return;

        // Primary skills with an owner are described by the owner's damage tags, keyed by its
        // statId. All other skills use their own description and name tags.
        if (skill.type == IgSkill.Type.Primary && skill.owner != null)
        {
            AddButton(prDesc, IgUnit.GetDamageDescTag(skill.owner.statId), " ");
            AddButton(prLogo, IgUnit.GetDamageNameTag(skill.owner.statId), " ");
        }
        else
        {
            AddButton(prDesc, IgDatabase.GetSkillDescTag(skill.id), " ");
            AddButton(prLogo, IgDatabase.GetSkillNameTag(skill.id), " ");
        }
    }

	/// <summary>
	/// Searches the object's children, including inactive ones, for text components named "text"
	/// and "znachenie". If several share a name, the last one found wins, and either output stays
	/// null when none matches.
	/// </summary>
	static void FindTextField(GameObject go, out SpriteText text, out SpriteText val)
	{
        text = null;
        val = null;

        if (go == null)
            return;
        
		SpriteText[] txt = go.GetComponentsInChildren<SpriteText>(true);
		if (txt == null)
			return;
			
		for (int i=0;i<txt.Length;++i)
		{
			if (txt[i].gameObject.name == ("text"))
				text = txt[i];
			
			else if(txt[i].gameObject.name == ("znachenie"))
				val = txt[i];
		}
	}
	
    void AddInfoButton([LocalizationTag("InfoButton")] IgLocalizationTag text, string zn)
    {
        AddButton(this.prButton, text, zn);
    }

    void AddButton(GameObject prefab, IgLocalizationTag text, string zn)
        {
            // Every row is a new instance of the prefab parented under the panel. Clear removes
            // these instances on the next show.
            GameObject iter = Radical.AddChild(this.parent, prefab.transform);
            
            SpriteText inf, zna;
            FindTextField(iter, out inf, out zna);
            
            if (inf != null)
                inf.Text = IgSingletonClassic<IgLocalization>.instance.GetString(text);
            if (zna != null)
                zna.Text = zn;

            // Only the first list container in the row goes into the scroll. Its top-to-bottom
            // extent is added to height, which pos reads. A row without a container stays in the
            // scene but does not enter the list or the height total.
            UIListItemContainer[] ent = iter.GetComponentsInChildren<UIListItemContainer>(true);
            if (ent != null && ent.Length > 0)
            {
				this.scroll.AddItem(ent[0]);
				this.height = this.height + ent[0].TopLeftEdge.y - ent[0].BottomRightEdge.y;
            }
            else
				Debug.LogWarning("Not find scroll container in button!");
    }

	/// <summary>
	/// Zero yields an empty string, so a zero modifier row would show only its label.
	/// </summary>
	string PlusSgn(int param)
	{
		if (param > 0)
			return "+" + param.ToString();
		else if (param < 0)
			return "-" + (-param).ToString();
		else
			return string.Empty;
	}

    void Clear()
    {
        //
        // Чтобы игра при res не тормозила дофига
        //
        if (IgSingletonMonoBehaviour<IgGUIManager>.isInstantiated)
        {
            // Destroys each item's object through the GUI manager, then clears the list without
            // destroying, so nothing is destroyed twice.
            for (int i=0;i<this.scroll.Count; ++i) 
                IgSingletonMonoBehaviour<IgGUIManager>.instance.DestroyGameObject(this.scroll.GetItem(i).gameObject);

            this.scroll.ClearList(false);
        }
        else
            this.scroll.ClearList(true);
    }

    /// <summary>
    /// Safe to call repeatedly, since it returns at once when the panel is not showing.
    /// </summary>
    public void StandartHide()
    {
        if (this.isShow == false) 
            return;
        
        this.isShow = false;
        this.ballon.Dismiss();
        this.panelScroll.Dismiss();


        if (UIManager.IsInstantiated && this.filteredInput)
        {
            UIManager.instance.RemoveInputFilter();
        }
    }

	/// <summary>
	/// Guarded so that StandartShow can call it before Unity does. The balloon and scroll panel
	/// start out dismissed without animation.
	/// </summary>
	void Start ()
	{
		if (this.wasStarted)
			return;

		this.wasStarted = true;
        this.isShow = false;
        this.ballon.DismissImmediate();
        this.panelScroll.DismissImmediate();
	}

   
    /// <summary>
    /// Any press anywhere hides the panel, and the filter returns true for every event.
    /// </summary>
    bool UimanagerInput(POINTER_INFO ptr)
    {
        if (ptr.evt == POINTER_INFO.INPUT_EVENT.PRESS)
        {
            if (this.isShow)
                this.StandartHide();
        }

        return true;
    }
    
    /// <summary>
    /// Removes the input filter before destruction if this panel installed one.
    /// </summary>
    public override void OnDestroy()
    {
        if (UIManager.IsInstantiated && this.filteredInput)
            UIManager.instance.RemoveInputFilter();

        base.OnDestroy();
    }

	void Update ()
	{
		if (this.isShow)
        {
            // Hides the panel automatically once the skill or its owner is gone, the owner dies,
            // or the IgUnitInfoScene singleton exists and reports itself active.
            if (this.skill == null || this.skill.owner == null || this.skill.owner.dead || 
                (IgSingletonMonoBehaviour<IgUnitInfoScene>.isInstantiated && IgSingletonMonoBehaviour<IgUnitInfoScene>.i.isActive))
            {
                this.StandartHide();
            }
        }
	}
}
