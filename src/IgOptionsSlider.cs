/*
 * Binds one stored game option to a stepped slider whose integer value is shown on the knob as a
 * number and an icon. Start clones the slider prefab under this object, attaches the knob prefab,
 * reads the option's range, hooks the slider's value and input delegates, subscribes to the
 * options event and does a first muted sync. Dragging goes through SliderChanged, which rounds the
 * position to a step; volume options apply that step at once without saving. Release, tap or
 * disable goes through SliderInput or OnDisable, which snap the slider and commit the value with
 * saving. OnChangeOptions goes the other way, reading BrideRiaOptions back into currentValue and
 * the knob. Start is guarded by wasStarted and is invoked lazily from most entry points, since
 * they can run before Unity calls it.
 */
using System;
using UnityEngine;

/// <summary>
/// Options-screen slider bound to one setting chosen by sliderType. It builds its slider and knob
/// from prefabs on first Start and mirrors the stored options through the BrideRiaOptions
/// OnChangeOptions event.
/// </summary>
public class IgOptionsSlider: MonoBehaviour 
{
	/// <summary>
	/// Upper end of the integer range, replaced in Start; with minval's default of 0 it starts as
	/// the 0..1 toggle range used in the ratio (currentValue - minval) / (maxval - minval).
	/// </summary>
	private int maxval = 1;

	public enum OPTIONTYPE
	{
		MUSIC,
		EFFECTS,
		GUISOUND,
		VIBRATION,
		SPEED,
		INFO,
		APHP,
		TEAM_ATTACK,
		TEAM_GUN,
		TEAM_KICK,
		TEAM_WALK,
		ENEMIES_GUN,
		ENEMIES_VIEW,
		ENEMIES_WALK,
		CUSTOM_ONOFF,
		FAST_AI,
		ICLOUD
	}

	/// <summary>
	/// -1 means nothing has been applied yet, so the first OnChangeOptions passes its cur !=
	/// currentValue test for any non-negative stored value; the INFO branch also tests for -1
	/// explicitly.
	/// </summary>
	private int currentValue = -1;

	public OPTIONTYPE sliderType;

	/// <summary>
	/// Used only by CUSTOM_ONOFF: SetOptionValue needs both delegates and calls the setter with the
	/// value and the save flag, while OnChangeOptions needs only the getter.
	/// </summary>
	public Action<int, bool> CustomSetOptionValue;
	public Func<int> CustomGetOptionValue;

	public GameObject slider_prefab;
	public GameObject slider_knob_prefab;

	private GameObject slider_place;
	private UISlider slider;
	private SimpleSprite knobicon;
	private SpriteText knobtext;
	private IgSliderClickHelper sliderHelper;
	/// <summary>
	/// Set at the very top of Start, before any early return, so the body runs at most once even
	/// when prefabs are missing.
	/// </summary>
	private bool wasStarted = false;

	private int minval;

	static public string opt_tag_cross = "OPT_CROSS";
	static public string opt_tag_tick = "OPT_TICK";
	static public string opt_tag_points = "OPT_POINTS";

	public void Start()
	{
		if(wasStarted) {return;}
		wasStarted = true;

		// slider_place is only assigned here, so the slider is always built under this object.
		if (slider_place == null) {
			slider_place = this.gameObject;}
		if (slider_place == null || slider_prefab == null || slider_knob_prefab == null) {
			return;}

		GameObject go = Radical.AddChild (slider_place, slider_prefab.transform);
		// Only the first UISlider in the clone, inactive ones included, is used; without one Start
		// stops before any delegates or subscriptions are set.
		UISlider[] commp = go.GetComponentsInChildren<UISlider> (true);
		if(commp == null || commp.Length == 0) {
			return;}

		// The helper's emptyButton is enabled or disabled together with the slider in OnEnable for
		// ICLOUD and VIBRATION.
		sliderHelper = IgGUIManager.GetComponent<IgSliderClickHelper>(slider_place);
		if(sliderHelper != null) {sliderHelper.Start();}

		slider = commp [0];
		slider.Start ();
		slider.gameObject.transform.localPosition = new Vector3 (0.0f, 0.0f, -0.05f);

		GameObject knobgo = Radical.AddChild (slider.GetKnob ().gameObject, slider_knob_prefab.transform);
		knobgo.transform.localPosition = new Vector3 (0.0f, 0.0f, -0.15f);

		// The knob prefab must contain a SimpleSprite and a SpriteText; indexing [0] on an empty
		// result throws.
		knobicon = knobgo.GetComponentsInChildren<SimpleSprite> (true)[0];
		knobicon.Start ();
		knobicon.UpdateUVs ();

		knobtext = knobgo.GetComponentsInChildren<SpriteText> (true)[0];
		knobtext.Start ();
		// The range must be known before the delegates are added, because SliderChanged maps the
		// slider's 0..1 position through minval and maxval.
		int[] minmax = getMinMaxValues ();
		minval = minmax [0];
		maxval = minmax [1];

		slider.AddValueChangedDelegate (SliderChanged);
		slider.AddInputDelegate (SliderInput);

		// Removed again in OnDestroy; the parameterless overload is the one subscribed.
		IgSingletonClassic<BrideRiaOptions>.instance.OnChangeOptions += OnChangeOptions;

		// The first sync is muted, so moving the slider to the stored value does not play slider
		// sounds.
		OnChangeOptions(true);
	}

	/// <summary>
	/// Returns {min, max} of the setting's integer range. Toggles use 0..1 and INFO uses 0..2. The
	/// volume and speed ranges come from BrideRiaOptions.
	/// </summary>
	private int[] getMinMaxValues()
	{
		switch(sliderType)
		{
		case OPTIONTYPE.FAST_AI:
			return new int[]{0, 1};
		case OPTIONTYPE.ICLOUD:
			return new int[]{0, 1};
		case OPTIONTYPE.VIBRATION:
			return new int[]{0, 1};
		case OPTIONTYPE.APHP:
			return new int[]{0, 1};
		case OPTIONTYPE.MUSIC:
			return new int[]{IgSingletonClassic<BrideRiaOptions>.instance.musicVolumeMin, IgSingletonClassic<BrideRiaOptions>.instance.musicVolumeMax};
		case OPTIONTYPE.EFFECTS:
			return new int[]{IgSingletonClassic<BrideRiaOptions>.instance.sfxVolumeMin, IgSingletonClassic<BrideRiaOptions>.instance.sfxVolumeMax};
		case OPTIONTYPE.GUISOUND:
			return new int[]{IgSingletonClassic<BrideRiaOptions>.instance.guiSoundVolumeMin, IgSingletonClassic<BrideRiaOptions>.instance.guiSoundVolumeMax};
		case OPTIONTYPE.TEAM_ATTACK:
			return new int[]{0, 1};
		case OPTIONTYPE.TEAM_GUN:
			return new int[]{0, 1};
		case OPTIONTYPE.TEAM_KICK:
			return new int[]{0, 1};
		case OPTIONTYPE.TEAM_WALK:
			return new int[]{0, 1};
		case OPTIONTYPE.ENEMIES_GUN:
			return new int[]{0, 1};
		case OPTIONTYPE.ENEMIES_VIEW:
			return new int[]{0, 1};
		case OPTIONTYPE.ENEMIES_WALK:
			return new int[]{0, 1};
		case OPTIONTYPE.SPEED:
			return new int[]{IgSingletonClassic<BrideRiaOptions>.instance.animationSpeedMin, IgSingletonClassic<BrideRiaOptions>.instance.animationSpeedMax};
		case OPTIONTYPE.INFO:
			return new int[]{0, 2};
		case OPTIONTYPE.CUSTOM_ONOFF:
			return new int[]{0, 1};
		}


		return new int[]{0, 1};
	}

	/// <summary>
	/// Text drawn on the knob: only the three volumes and SPEED show a number, and a volume of 0
	/// shows nothing because the icon shows a cross instead; for example music 5 gives "5" and
	/// music 0 gives "". CUSTOM_ONOFF falls to the empty default.
	/// </summary>
	private string getCurrentString(int val)
	{
		switch(sliderType)
		{
		case OPTIONTYPE.FAST_AI:
			return string.Empty;
		case OPTIONTYPE.ICLOUD:
			return string.Empty;
		case OPTIONTYPE.VIBRATION:
			return string.Empty;
		case OPTIONTYPE.APHP:
			return string.Empty;
		case OPTIONTYPE.MUSIC:
			if(val == 0) {return string.Empty;}
			return val.ToString();
		case OPTIONTYPE.EFFECTS:
			if(val == 0) {return string.Empty;}
			return val.ToString();
		case OPTIONTYPE.GUISOUND:
			if(val == 0) {return string.Empty;}
			return val.ToString();
		case OPTIONTYPE.TEAM_ATTACK:
			return string.Empty;
		case OPTIONTYPE.TEAM_GUN:
			return string.Empty;
		case OPTIONTYPE.TEAM_KICK:
			return string.Empty;
		case OPTIONTYPE.TEAM_WALK:
			return string.Empty;
		case OPTIONTYPE.ENEMIES_GUN:
			return string.Empty;
		case OPTIONTYPE.ENEMIES_VIEW:
			return string.Empty;
		case OPTIONTYPE.ENEMIES_WALK:
			return string.Empty;
		case OPTIONTYPE.SPEED:
			return val.ToString();
		case OPTIONTYPE.INFO:
			return string.Empty;
		}

		return string.Empty;
	}

	/// <summary>
	/// Returns an icon tag for IgIconsManager.GetIcon: toggles give cross for 0 and tick otherwise,
	/// volumes give cross only at 0 and "EMPTY" otherwise so the number stands alone, and INFO has
	/// three states: 0 cross, 1 points, 2 tick.
	/// </summary>
	private string getCurrentIcon(int val)
	{
		switch(sliderType)
		{
		case OPTIONTYPE.FAST_AI:
			if (val == 0) {return opt_tag_cross;}
			return opt_tag_tick;
		case OPTIONTYPE.ICLOUD:
			if (val == 0) {return opt_tag_cross;}
			return opt_tag_tick;
		case OPTIONTYPE.CUSTOM_ONOFF:
			if (val == 0) {return opt_tag_cross;}
			return opt_tag_tick;
		case OPTIONTYPE.VIBRATION:
			if (val == 0) {return opt_tag_cross;}
			return opt_tag_tick;
		case OPTIONTYPE.APHP:
			if (val == 0) {return opt_tag_cross;}
			return opt_tag_tick;
		case OPTIONTYPE.MUSIC:
			if (val == 0) {return opt_tag_cross;}
			return "EMPTY";
		case OPTIONTYPE.EFFECTS:
			if (val == 0) {return opt_tag_cross;}
			return "EMPTY";
		case OPTIONTYPE.GUISOUND:
			if (val == 0) {return opt_tag_cross;}
			return "EMPTY";

		case OPTIONTYPE.TEAM_ATTACK:
			if (val == 0) {return opt_tag_cross;}
			return opt_tag_tick;
		case OPTIONTYPE.TEAM_GUN:
			if (val == 0) {return opt_tag_cross;}
			return opt_tag_tick;
		case OPTIONTYPE.TEAM_KICK:
			if (val == 0) {return opt_tag_cross;}
			return opt_tag_tick;
		case OPTIONTYPE.TEAM_WALK:
			if (val == 0) {return opt_tag_cross;}
			return opt_tag_tick;
		case OPTIONTYPE.ENEMIES_GUN:
			if (val == 0) {return opt_tag_cross;}
			return opt_tag_tick;
		case OPTIONTYPE.ENEMIES_VIEW:
			if (val == 0) {return opt_tag_cross;}
			return opt_tag_tick;
		case OPTIONTYPE.ENEMIES_WALK:
			if (val == 0) {return opt_tag_cross;}
			return opt_tag_tick;


		case OPTIONTYPE.SPEED:
			return "EMPTY";
		case OPTIONTYPE.INFO:
			if (val == 0) {return opt_tag_cross;}
			else if(val == 1) {return opt_tag_points;}
			return opt_tag_tick;
		}

		return "EMPTY";
	}

	/// <summary>
	/// Acts only on RELEASE, RELEASE_OFF or TAP, so a gesture commits once, at its end.
	/// </summary>
	void SliderInput(ref POINTER_INFO ptr)
	{
		if(!wasStarted) {Start();}
		if(!Util.IsActiveSafe(gameObject)) {return;}

		if(ptr.evt != POINTER_INFO.INPUT_EVENT.RELEASE &&
			ptr.evt != POINTER_INFO.INPUT_EVENT.RELEASE_OFF && ptr.evt != POINTER_INFO.INPUT_EVENT.TAP)
			{return;}

		// Snaps the slider to the exact step already chosen by SliderChanged; for example, with
		// range 0..10 released at 0.47, SliderChanged rounded 4.7 to 5, and the slider is set to
		// 0.5.
		slider.Value = (float)(currentValue - minval)/(float)(maxval-minval);

		// The volume sliders already stored their value while dragging, so here they only save.
		if (sliderType == OPTIONTYPE.EFFECTS || sliderType == OPTIONTYPE.MUSIC || sliderType == OPTIONTYPE.GUISOUND) {
			SaveOptions();}
		else {
			// Non-volume options are applied and saved only here, once per gesture, not while
			// dragging.
			SetOptionValue(currentValue, true);}
	}

	/// <summary>
	/// Runs on every value change of the slider, including while dragging.
	/// </summary>
	void SliderChanged(IUIObject obj)
	{
		if(!wasStarted) {Start();}
		if(!Util.IsActiveSafe(gameObject)) {return;}

		float val = slider.Value;
		// Maps position to a step; for a 0..1 toggle a position of 0.6 gives 1. Mathf.RoundToInt
		// sends exact halves to the even integer.
		int cur = Mathf.RoundToInt (minval + val * (maxval-minval));
		// Returning on an unchanged step skips redrawing and re-applying for every small drag
		// movement; it also makes value writes elsewhere harmless, since currentValue is set
		// before the slider is moved.
		if (cur == currentValue) {return;}

		currentValue = cur;
		knobtext.Text = getCurrentString (currentValue);
		IgIconsTools.SetupIcon(knobicon, IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(getCurrentIcon (currentValue)));

		ChangeValueOnProcess (currentValue);
	}

	/// <summary>
	/// Only volumes are applied live during a drag, so they can be heard, and they are not saved
	/// until release.
	/// </summary>
	private void ChangeValueOnProcess(int cur)
	{
		if (sliderType == OPTIONTYPE.EFFECTS || sliderType == OPTIONTYPE.MUSIC || sliderType == OPTIONTYPE.GUISOUND) {
			SetOptionValue (cur, false);}
	}

	/// <summary>
	/// Writes cur into the matching BrideRiaOptions field, mostly through IgGUIManager.ChangeValue,
	/// whose callback receives whether the value actually changed; side effects and saving happen
	/// only on a change. save is false during drags and from UpdateValue(int).
	/// </summary>
	private void SetOptionValue(int cur, bool save)
	{
		switch (sliderType) {
		case OPTIONTYPE.APHP:
			ChangeBoolMeshOption(ref IgSingletonClassic<BrideRiaOptions>.instance.showSpentAp, cur == 1, save);
			break;
			

		case OPTIONTYPE.ENEMIES_GUN:
			ChangeBoolMeshOption(ref IgSingletonClassic<BrideRiaOptions>.instance.showEnemyAttackRange, cur == 1, save);
			break;
		case OPTIONTYPE.ENEMIES_VIEW:
			ChangeBoolMeshOption(ref IgSingletonClassic<BrideRiaOptions>.instance.showEnemyVisibilityRadius, cur == 1, save);
			break;
		case OPTIONTYPE.ENEMIES_WALK:
			ChangeBoolMeshOption(ref IgSingletonClassic<BrideRiaOptions>.instance.showEnemyWalkRadius, cur == 1, save);
			break;

		case OPTIONTYPE.TEAM_ATTACK:
			ChangeBoolMeshOption(ref IgSingletonClassic<BrideRiaOptions>.instance.showAllyCanAttackCells, cur == 1, save);
			break;
		case OPTIONTYPE.TEAM_GUN:
			ChangeBoolMeshOption(ref IgSingletonClassic<BrideRiaOptions>.instance.showAllyAttackRange, cur == 1, save);
			break;
		case OPTIONTYPE.TEAM_KICK:
			ChangeBoolMeshOption(ref IgSingletonClassic<BrideRiaOptions>.instance.showAllyCloseAttack, cur == 1, save);
			break;
		case OPTIONTYPE.TEAM_WALK:
			ChangeBoolMeshOption(ref IgSingletonClassic<BrideRiaOptions>.instance.showAllyWalkRadius, cur == 1, save);
			break;
			
		case OPTIONTYPE.VIBRATION:
			// The device vibrates once when vibration changes to either state.
			IgSingletonMonoBehaviour<IgGUIManager>.instance.ChangeValue<bool>(ref IgSingletonClassic<BrideRiaOptions>.instance.vibrationEnabled, cur == 1, (changed)=>
            {
				if(changed)
				{
					IgApp.Vibrate();
					if(save) {SaveOptions();}
				}
			});
			break;
		case OPTIONTYPE.MUSIC:
			IgSingletonMonoBehaviour<IgGUIManager>.instance.ChangeValue<int>(ref IgSingletonClassic<BrideRiaOptions>.instance.musicVolume, cur, (changed)=>
            {
				if(changed)
				{
					IgSingletonMonoBehaviourAuto<IgAudioManager>.instance.setMusicVolume(cur);
					if(save) {SaveOptions();}
				}
			});
			break;
		case OPTIONTYPE.EFFECTS:
			IgSingletonMonoBehaviour<IgGUIManager>.instance.ChangeValue<int>(ref IgSingletonClassic<BrideRiaOptions>.instance.sfxVolume, cur, (changed)=>
            {
				if(changed)
				{
					IgSingletonMonoBehaviourAuto<IgAudioManager>.instance.setSfxVolume(cur);
					if(save) {SaveOptions();}
				}
			});
			break;
		case OPTIONTYPE.GUISOUND:
			IgSingletonMonoBehaviour<IgGUIManager>.instance.ChangeValue<int>(ref IgSingletonClassic<BrideRiaOptions>.instance.guiSoundVolume, cur, (changed)=>
            {
				if(changed && IgSingletonMonoBehaviour<IgGUIManager>.isInstantiated)
				{
					IgSingletonMonoBehaviour<IgGUIManager>.instance.SetGUISoundVolume(cur);
					if(save) {SaveOptions();}
				}
			});
			break;
		case OPTIONTYPE.SPEED:
			IgSingletonMonoBehaviour<IgGUIManager>.instance.ChangeValue<int>(ref IgSingletonClassic<BrideRiaOptions>.instance.animationSpeed, cur, (changed)=>
            {
				if(changed) {if(save) {SaveOptions();}}
			});
			break;
		case OPTIONTYPE.INFO:
			// INFO compares and assigns through SetShowInfo directly instead of ChangeValue, then
			// rebuilds the scene overlay if IgSceneUI exists.
			if(IgSingletonClassic<BrideRiaOptions>.instance.showInfographics != cur)
			{
				IgSingletonClassic<BrideRiaOptions>.instance.SetShowInfo(cur);
				if(save) {SaveOptions();}

				if(IgSingletonMonoBehaviour<IgSceneUI>.isInstantiated) {IgSingletonMonoBehaviour<IgSceneUI>.instance.UpdateMesh();}
			}
			break;
		case OPTIONTYPE.FAST_AI:
			IgSingletonMonoBehaviour<IgGUIManager>.instance.ChangeValue<bool>(ref IgSingletonClassic<BrideRiaOptions>.instance.fastAI, cur == 1, (changed)=>
			                                                                  {
				if(changed) {if(save) {SaveOptions();}}
			});			break;

	case OPTIONTYPE.CUSTOM_ONOFF:
			if(CustomSetOptionValue != null && CustomGetOptionValue != null)
			{
			  // The setter runs only when the getter reports a different value, and it receives
			  // the save flag itself.
			  if(CustomGetOptionValue() != cur) {CustomSetOptionValue(cur, save);}
			}
			break;

	case OPTIONTYPE.ICLOUD:
			// When the cloud is unavailable, ChangeValue is given a throwaway local, so the stored
			// saveInICloud stays as it was and nothing is saved.
			if(!IgPrefs.isCloudAvailabe)
			{
				bool dummy = false;
					IgSingletonMonoBehaviour<IgGUIManager>.instance.ChangeValue<bool>(ref dummy, cur == 1, (changed)=>
				                                                                  {
				});
			}
			else
			{
				IgSingletonMonoBehaviour<IgGUIManager>.instance.ChangeValue<bool>(ref IgSingletonClassic<BrideRiaOptions>.instance.saveInICloud, cur == 1, (changed)=>
				                                                              {
					if(changed)
					{
						if(save) {SaveOptions();}
					}
				});
			}
			break;

		}
	}

	/// <summary>
	/// Shared by the eight overlay toggles: on a change it recomputes the info state, raises the
	/// options event, saves if asked, and rebuilds the scene overlay. SaveOptions raises that same
	/// event again.
	/// </summary>
	private void ChangeBoolMeshOption(ref bool opt, bool val, bool save)
	{
		IgSingletonMonoBehaviour<IgGUIManager>.instance.ChangeValue<bool>(ref opt, val, (changed)=>
            {
				if(changed)
				{
					IgSingletonClassic<BrideRiaOptions>.instance.UpdateShowInfo();
					IgSingletonClassic<BrideRiaOptions>.instance.ChangeOptionsEvent();
					if(save) {SaveOptions();}

					if(IgSingletonMonoBehaviour<IgSceneUI>.isInstantiated) {IgSingletonMonoBehaviour<IgSceneUI>.instance.UpdateMesh();}
				}
			});
	}

	/// <summary>
	/// "Saving" consists only of calling ChangeOptionsEvent on BrideRiaOptions; nothing else is
	/// written here.
	/// </summary>
	private void SaveOptions()
	{
		IgSingletonClassic<BrideRiaOptions>.instance.ChangeOptionsEvent ();
	}

	/// <summary>
	/// Re-reads the stored option into the knob and slider, with sounds not muted.
	/// </summary>
	public void UpdateValue()
	{
		if(!wasStarted) {Start();}
		OnChangeOptions();
	}

	/// <summary>
	/// Applies a value to the option without saving, and leaves currentValue, the knob and the
	/// slider position as they were.
	/// </summary>
	public void UpdateValue(int val)
	{
		if(!wasStarted) {Start();}
		SetOptionValue(val, false);
	}

	private static IgGUIManager.ChangeValueSuccessDelegate bes;

	void OnChangeOptions()
	{
		OnChangeOptions(false);
	}

	/// <summary>
	/// Pulls the stored value into cur and sets update when the display should follow. The knob,
	/// slider and write-back run only if cur differs from currentValue.
	/// </summary>
	void OnChangeOptions(bool mute)
	{
		bool update = false;
		int cur = 0;

		switch (sliderType) {
		case OPTIONTYPE.INFO:
			// Counts how many of the eight overlay flags are on: 0 gives INFO 0, all 8 give 2, and
			// any mix gives 1; for example 3 flags on gives 1. Each branch skips the update when
			// currentValue already matches.
			int hudCfg = (IgSingletonClassic<BrideRiaOptions>.instance.showAllyAttackRange ? 1 : 0)
				+ (IgSingletonClassic<BrideRiaOptions>.instance.showAllyCanAttackCells ? 1 : 0)
					+ (IgSingletonClassic<BrideRiaOptions>.instance.showAllyCloseAttack ? 1 : 0)
					+ (IgSingletonClassic<BrideRiaOptions>.instance.showAllyWalkRadius ? 1 : 0)
					+ (IgSingletonClassic<BrideRiaOptions>.instance.showEnemyWalkRadius ? 1 : 0)
					+ (IgSingletonClassic<BrideRiaOptions>.instance.showEnemyAttackRange ? 1 : 0)
					+ (IgSingletonClassic<BrideRiaOptions>.instance.showEnemyVisibilityRadius ? 1 : 0)
					+ (IgSingletonClassic<BrideRiaOptions>.instance.showSpentAp ? 1 : 0);

			if(hudCfg == 0) 
			{
				if(currentValue == 2 || currentValue == 1 || currentValue == -1) {cur = 0; update = true;}
			}
			if(hudCfg == 8) 
			{
				if(currentValue == 0 || currentValue == 1 || currentValue == -1) {cur = 2; update = true;}
			}
			if(hudCfg > 0 && hudCfg < 8) 
			{
				if(currentValue != 1 || currentValue == -1) {cur = 1; update = true;}
			}

			break;
		case OPTIONTYPE.APHP:
		case OPTIONTYPE.TEAM_ATTACK:
		case OPTIONTYPE.TEAM_GUN:
		case OPTIONTYPE.TEAM_KICK:
		case OPTIONTYPE.TEAM_WALK:
		case OPTIONTYPE.ENEMIES_GUN:
		case OPTIONTYPE.ENEMIES_VIEW:
		case OPTIONTYPE.ENEMIES_WALK:
			// For the overlay toggles, showInfographics 0 forces off and 2 forces on; for example
			// 2 with currentValue 0 gives cur 1. When neither applies, the toggle's own flag is
			// read.
			if(IgSingletonClassic<BrideRiaOptions>.instance.showInfographics == 0 && currentValue != 0) 
			{cur = 0; update = true;}

			if(IgSingletonClassic<BrideRiaOptions>.instance.showInfographics == 2 && currentValue != 1) 
			{cur = 1; update = true;}

			if(!update)
			{
				switch (sliderType) {
				case OPTIONTYPE.APHP:
					cur = IgSingletonClassic<BrideRiaOptions>.instance.showSpentAp ? 1:0;
					break;
				case OPTIONTYPE.ENEMIES_GUN:
					cur = IgSingletonClassic<BrideRiaOptions>.instance.showEnemyAttackRange ? 1:0;
					break;
				case OPTIONTYPE.ENEMIES_VIEW:
					cur = IgSingletonClassic<BrideRiaOptions>.instance.showEnemyVisibilityRadius ? 1:0;
					break;
				case OPTIONTYPE.ENEMIES_WALK:
					cur = IgSingletonClassic<BrideRiaOptions>.instance.showEnemyWalkRadius ? 1:0;
					break;
				case OPTIONTYPE.TEAM_ATTACK:
					cur = IgSingletonClassic<BrideRiaOptions>.instance.showAllyCanAttackCells ? 1:0;
					break;
				case OPTIONTYPE.TEAM_GUN:
					cur = IgSingletonClassic<BrideRiaOptions>.instance.showAllyAttackRange ? 1:0;
					break;
				case OPTIONTYPE.TEAM_KICK:
					cur = IgSingletonClassic<BrideRiaOptions>.instance.showAllyCloseAttack ? 1:0;
					break;
				case OPTIONTYPE.TEAM_WALK:
					cur = IgSingletonClassic<BrideRiaOptions>.instance.showAllyWalkRadius ? 1:0;
					break;
				}

				update = true;
			}

			break;

	case OPTIONTYPE.MUSIC:
		cur = IgSingletonClassic<BrideRiaOptions>.instance.musicVolume;
		update = true;
		break;
	case OPTIONTYPE.EFFECTS:
		cur = IgSingletonClassic<BrideRiaOptions>.instance.sfxVolume;
		update = true;
		break;
	case OPTIONTYPE.GUISOUND:
		cur = IgSingletonClassic<BrideRiaOptions>.instance.guiSoundVolume;
		update = true;
		break;
	case OPTIONTYPE.SPEED:
		cur = IgSingletonClassic<BrideRiaOptions>.instance.animationSpeed;
		update = true;
		break;
	case OPTIONTYPE.VIBRATION:
		cur = IgSingletonClassic<BrideRiaOptions>.instance.vibrationEnabled ? 1 : 0;
		update = true;
		break;
		
	case OPTIONTYPE.CUSTOM_ONOFF:
			if(CustomGetOptionValue != null)
			{
				cur = CustomGetOptionValue();
				update = true;
			}
		break;

	case OPTIONTYPE.ICLOUD:
			// Shown as on only when the saved flag is set and the cloud is available.
			cur = IgSingletonClassic<BrideRiaOptions>.instance.saveInICloud && IgPrefs.isCloudAvailabe ? 1 : 0;
		update = true;
		break;

	case OPTIONTYPE.FAST_AI:
			cur = IgSingletonClassic<BrideRiaOptions>.instance.fastAI ? 1 : 0;
			update = true;
			break;
			
		}

		if(update && cur != currentValue)
		{
			currentValue = cur;
			knobtext.Text = getCurrentString (currentValue);
			IgIconsTools.SetupIcon (knobicon, IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(getCurrentIcon (currentValue)));

			// A using statement accepts null, so when not muted no sound blocker is created and
			// nothing is disposed.
			using (mute ? new UISlider.TemporaryDisableSounds(slider) : null)
			{
				slider.Value = (float)(currentValue - minval)/(float)(maxval-minval);
			}
				
			// Writes the value back with saving; the ChangeValue-based options run their side
			// effects only if the stored value actually differs.
			SetOptionValue (cur, true);
		}

	}

	void OnDestroy()
	{
		// Checks isInstantiated before touching the options instance during teardown.
		if (IgSingletonClassic<BrideRiaOptions>.isInstantiated) 
		{
			IgSingletonClassic<BrideRiaOptions>.instance.OnChangeOptions -= OnChangeOptions;
		}
	}

	/// <summary>
	/// The first enable runs Start, which does its own sync; later enables re-sync from the stored
	/// options.
	/// </summary>
	void OnEnable()
	{
		if(!wasStarted) 
		{
			Start ();
		}
		else
		{
			OnChangeOptions();

		}

		// ICLOUD and VIBRATION lock or unlock both the slider and the helper's button on each
		// enable, depending on cloud availability or vibration support.
		switch (sliderType) {

		case OPTIONTYPE.ICLOUD:

			if (slider != null) {
				slider.controlIsEnabled = IgPrefs.isCloudAvailabe;}

			if (sliderHelper != null) {
				sliderHelper.emptyButton.controlIsEnabled = IgPrefs.isCloudAvailabe;}

			break;

		case OPTIONTYPE.VIBRATION:

			bool enab = IgSingletonClassic<BrideRiaOptions>.instance.IsVibrationSupported();
			if (slider != null) {
				slider.controlIsEnabled = enab;}
			if (sliderHelper != null) {
				sliderHelper.emptyButton.controlIsEnabled = enab;}

			break;
		}
	}

	/// <summary>
	/// Clears UIManager targeting of the knob and slider, then snaps the slider and commits
	/// currentValue with saving, so a value dragged but never released still takes effect.
	/// CUSTOM_ONOFF is not committed here.
	/// </summary>
	void OnDisable()
	{
		if (!wasStarted) 
			{return;}
		if (!IgSingletonMonoBehaviour<IgGUIManager>.isInstantiated) {return;}
		if (!UIManager.IsInstantiated) 
			{return;}
		if (slider == null || slider.GetKnob() == null) 
			{return;}

		UIManager.instance.Detarget (slider.GetKnob() as IUIObject);
		UIManager.instance.Detarget (slider as IUIObject);

		slider.Value = (float)(currentValue - minval)/(float)(maxval-minval);

		if (sliderType != OPTIONTYPE.CUSTOM_ONOFF) {
			SetOptionValue (currentValue, true);
			}
	}

	/// <summary>
	/// Does nothing until Start has built the slider; otherwise it turns input on the slider off or
	/// on.
	/// </summary>
	public void Lock(bool locked)
	{
		if (slider == null) {
			return;}
		slider.controlIsEnabled = !locked;
	}
}
