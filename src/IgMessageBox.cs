/*
 * Shows a singleton message box. The Show methods store the callbacks, bring in the panel and tell
 * mbox which buttons to show based on which callbacks are non-null. Awake points mbox at OnYes,
 * OnNo and OnOption by method name. Yes and no dismiss the panel and pass true or false to their
 * callbacks, while the option callback receives the box's value without dismissing.
 */
using UnityEngine;

public class IgMessageBox : IgSingletonMonoBehaviour<IgMessageBox>
{
	public IgMainMenu_Logic_SmallOkno mbox;
	public UIPanel panel;

	public bool isActive
	{
		get
		{
			return mbox.isActive;
		}
	}
	
	public static readonly int YES = 1;
	public static readonly int NO = 2;

	private System.Action<bool> onYes = null;
	private System.Action<bool> onNo = null;
	private System.Action<bool> onOption = null;
	
	public void ShowMessageBoxYes([LocalizationTag("MessageBoxText")] IgLocalizationTag text, 
		[LocalizationTag("MessageBoxHead")] IgLocalizationTag title, 
		System.Action<bool> onYes)
	{
		Show(text, title, IgLocalizationTag.empty, onYes, null, null, false);
	}

	public void ShowMessageBoxYesNo([LocalizationTag("MessageBoxText")] IgLocalizationTag text, 
		[LocalizationTag("MessageBoxHead")] IgLocalizationTag title, 
		System.Action<bool> onYes, 
		System.Action<bool> onNo)
	{
		Show(text, title, IgLocalizationTag.empty,onYes, onNo, null, false);
	}

	private void Show(IgLocalizationTag text, 
		IgLocalizationTag title, 
		IgLocalizationTag option, 
		System.Action<bool> onYes, System.Action<bool> onNo, System.Action<bool> onOption, bool optionValue)
	{
		this.onYes = onYes;
		this.onNo = onNo;
		this.onOption = onOption;
		
		panel.BringIn();
		
		// The three flags come from which callbacks are set, so ShowMessageBoxYes asks only for a
		// yes button.
		mbox.StandartShow(onYes != null, onNo != null,  onOption != null, title, text, option, optionValue);
	}

	public override bool Awake()
	{
		if (!base.Awake())
			return false;

		mbox.scriptWithMethodToInvoke = this;
		mbox.methodYes = "OnYes";
		mbox.methodNo = "OnNo";
		mbox.methodOption = "OnOption";
		return true;
	}

	private void OnYes()
	{
		panel.Dismiss();
		if (onYes != null)
			onYes(true);
	}

	private void OnNo()
	{
		panel.Dismiss();
		if (onNo != null)
			onNo(false);
	}

	private void OnOption(bool value)
	{
		if (onOption != null)
			onOption(value);
	}


	public void OnBringIn()
	{
		if (IgSingletonMonoBehaviour<IgBackground>.isInstantiated)
			IgSingletonMonoBehaviour<IgBackground>.i.Show(this, OnNo);
	}
	
	public void OnDismiss()
	{
		if (IgSingletonMonoBehaviour<IgBackground>.isInstantiated)
			IgSingletonMonoBehaviour<IgBackground>.i.Hide(this);
	}
}
