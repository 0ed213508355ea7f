/*
 * Drives a modal message window with a localized head, body text, optional yes and no buttons and
 * an optional toggle. The setters store each flag or tag and push it to its widget at once, while
 * the parameterless StandartShow re-applies what is stored. The yes and no handlers hide the
 * window and then call a method, by name, on scriptWithMethodToInvoke, and the option handler
 * sends it the toggle state. Awake opens the window with a default head and text and only the yes
 * button.
 */
using UnityEngine;
using System.Collections;

//????? ??????? ?????(???,???) \\GUI/Localization/Localize tool .... \\StringTable/index.html
public class IgMainMenu_Logic_SmallOkno : MonoBehaviour
{
	//?????? ????? ??? ?????? ?????????
	public GameObject parent = null;
	//?????????? ????? ???????
	[LocalizationField("MessageBoxText")]
	public IgLocalized text = null;
	/// <summary>
	/// Body-text tag that SetText localizes; empty falls back to a fixed text.
	/// </summary>
	private IgLocalizationTag tagLocalized; 

	//?????????? ?????? ??????
	public GameObject yes = null;

	//?????? ? ???????? ?????? ??????
	private bool showYes = true;
	public bool getShowYes()
	{
		return showYes;
	}
	/// <summary>
	/// Stores the flag and switches the button right away, so no separate show call is needed.
	/// </summary>
	public void setShowYes(bool tf)
	{
		showYes = tf;
		Util.SetActiveSafe(yes, showYes);
	}

	//?????? ??????
	public GameObject no = null;

	//?????? ? ???????? ?????? ??????
	private bool showNo = false;
	public bool getShowNo()
	{
		return showNo;
	}
	public void setShowNo(bool tf)
	{
		showNo = tf;
		Util.SetActiveSafe(no, showNo);
	}

	//????????
	private IgLocalizationTag headText;
	[LocalizationField("MessageBoxHead")]
	public IgLocalized head = null;

	//????????? ???????????? ????????
	public UIStateToggleBtn option;

	//???????? ???????? ????????
	public bool optionValue
	{
		get {
			// True when the toggle's state number is nonzero; false when no toggle is assigned.
			return option != null ? option.StateNum != 0 : false;
		}

		set {
			// Writes state 1 or 0; does nothing when no toggle is assigned.
			if(option != null)
				option.SetToggleState(value ? 1 : 0);
		}
	}

	// true, if window is active.
	public bool isActive
	{
		get {
			return Util.IsActiveSafe(parent);
		}
	}

	//?????????/?????? ???????? ????????, ???? ????????
	private IgLocalizationTag optionText;
	[LocalizationField("MessageBoxOption")]
	public IgLocalized optionTag;
	private bool showOption = false;
	public bool getShowOption()
	{
		return showOption;
	}

	/// <summary>
	/// Reuses the stored flags and tags without changing them, e.g. to reopen the window as it was
	/// last shown.
	/// </summary>
	public void StandartShow()
	{
		Util.SetActiveRecursivelySafe(parent, true);
		ShowYesNo();
		ShowOption();
		SetHeadText();
		SetText();
	}
	public void StandartShow(bool tfYES, bool tfNO, IgLocalizationTag tagHead, IgLocalizationTag tagText)
	{
		// Shorthand with the option hidden, an empty option tag and the option value false.
		StandartShow(tfYES, tfNO, false, tagHead, tagText, IgLocalizationTag.empty, false);
	}
	public void StandartShow(bool tfYES, bool tfNO, bool tfShowOption,
	                         IgLocalizationTag headStrid, IgLocalizationTag textStrid, 
	                         IgLocalizationTag optionStrid, bool optionValue)
	{
		// The whole window is activated recursively first, and each setter then shows or hides its
		// own part, so parts left active by the recursive call are switched back off where not
		// wanted.
		Util.SetActiveRecursivelySafe(parent, true);
		setShowYes(tfYES);
		setShowNo(tfNO);
		setShowOption(tfShowOption, optionStrid);
		setHeadTag(headStrid);
		setTextTag(textStrid);
		// this. selects the property, since the parameter has the same name.
		this.optionValue = optionValue;
	}

	private void ShowYesNo()
	{
		Util.SetActiveSafe(yes, showYes);
		Util.SetActiveSafe(no, showNo);
	}

	private void setShowOption(bool tf, IgLocalizationTag setTag)
	{
		showOption = tf;
		optionText = setTag;
		ShowOption();
	}

	// ???????????/?????? "??????" ?????
	private void ShowOption()
	{
		if(option != null)
		{
			Util.SetActiveRecursivelySafe(option.gameObject, showOption);
		}
		if(optionTag != null)
		{
			// The option label is localized even when hidden, so it is ready if later shown.
			optionTag.Localize(optionText);
			Util.SetActiveRecursivelySafe(optionTag.gameObject, showOption);
		}

	}

	private void setHeadTag(IgLocalizationTag setTag)
	{
		headText = setTag;
		SetHeadText();
	}
	public void SetHeadText()
	{
		if(head == null) Debug.Log("no localised 2");
		// An empty head tag falls back to a fixed literal tag.
		if(headText.IsEmpty())
		{
			head.Localize(new IgLocalizationTag("It is Head Text"));
		}
		else
		{
			head.Localize(headText);
		}
	}

	private void setTextTag(IgLocalizationTag setTag)
	{
		tagLocalized = setTag;
		SetText();
	}
	private void SetText()
	{
		// Without a body text component it logs and stops instead of localizing.
		if(text == null) 
		{
			Debug.Log("no localised 1");
			return;
		}
		if(tagLocalized.IsEmpty())
		{
			text.Localize(new IgLocalizationTag("1111111\n 111111111111111111 \n111111111111111111111\n22\n333333\n444\n5\n6\n777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777777"));
		}
		else
		{
			text.Localize(tagLocalized);
		}
	}

	//???????? ????
	public void StandartHide()
	{
		Util.SetActiveRecursivelySafe(parent, false);
	}

	//???????? ????
	public void StandartBack()
	{
		//????? ??????????? ???????
	}

	//????????? ??? ??????? ???????? "???"
	public void ButtonYes()
	{
		// The window is hidden before the callback, which Invoke runs by method name on that
		// script.
		StandartHide();	
		if(scriptWithMethodToInvoke != null)
			scriptWithMethodToInvoke.Invoke(methodYes, 0f);
	}
	//????????? ??? ??????? ???????? "???"
	public void ButtonNo()
	{
		StandartHide();	
		if(scriptWithMethodToInvoke != null)
			scriptWithMethodToInvoke.Invoke(methodNo, 0f);
	}

	//????????? ??? ??????? ???????? "??????", ?? ??? ?????? ?? ???????? ????? ???????? ?????
	public void ButtonOption()
	{
		// The window stays open; the current toggle state is sent as the argument to the method
		// named methodOption.
		if(scriptWithMethodToInvoke != null)
			scriptWithMethodToInvoke.SendMessage(methodOption, optionValue);
	}

	public MonoBehaviour scriptWithMethodToInvoke = null;
	public string methodYes = null;
	public string methodNo = null;
	public string methodOption = null;

	//?????????? ???????? ???? ?? ???? ??? ???????? ???
	public void Awake()
	{
		// Default contents shown on wake: yes only, with a unit name tag as head and a description
		// tag as body.
		StandartShow(true, false, IgUnit.GetNameTag("MEX_Scout_2"), IgLocTag.DESC_CHA_ASSAULT_1);
	}

	[LocalizationTag]
	static IEnumerator LocalizationTags()
	{
		// Yields the same tag that Awake uses for the head.
		yield return IgUnit.GetNameTag("MEX_Scout_2");
	}
}
