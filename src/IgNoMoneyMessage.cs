/*
 * Shows a yes/no dialog for lacking coins or gems. ShowMessage picks the text by currency, stores
 * the callbacks and brings in the block and dialog panels. A yes or no tap, a tap on the block
 * panel, or Back hides the dialog and runs the matching callback once the dialog panel has
 * finished dismissing. With no yes callback the yes button is disabled and the cancel button moves
 * to posCancel2.
 */
using UnityEngine;
using System.Collections;
using IgLocalizationUtil;
using System;

public partial class IgNoMoneyMessage : MonoBehaviour
{

	public UIPanel parentPanel;
	public UIButton yesBtn;
	public UIButton noBtn;
	public IgFullscreenPanel blockPanel;
	public IgLocalized message;
	public string COINS_tag;
	public string GEMS_tag;
	public string COINS_BANK_tag;
	public string GEMS_BANK_tag;

	/// <summary>
	/// Cancel button x position used when a yes callback is given; posCancel2 is used when there is
	/// none.
	/// </summary>
	public float posCancel1 = 57;
	public float posCancel2;
	
	bool isShow = false;
	public bool IsShow { get { return isShow; } }

	bool wasStarted = false;

	Action onYes = null;
	Action onNo = null;

	void Start ()
	{
		if (wasStarted)
			return;
		wasStarted = true;

		yesBtn.AddInputDelegate(OnYesInput);
		noBtn.AddInputDelegate(OnNoInput);
		blockPanel.AddInputDelegate(OnNoInput);

		parentPanel.DismissImmediate();
		blockPanel.DismissImmediate();

	}

	public void ShowMessage(IgCurrency curr, Action _onYes, Action _onNo)
	{
		if (!wasStarted)
						Start();
		// Any other currency keeps the message's previous text.
		switch (curr) {
		case IgCurrency.Money:
			message.Localize(new IgLocalizationTag(COINS_tag));
			break;
		case IgCurrency.Gems:
			message.Localize(new IgLocalizationTag(GEMS_tag));
			break;
		}

		isShow = true;
		onYes = _onYes;
		onNo = _onNo;

		Vector3 pos = noBtn.gameObject.transform.localPosition;
		if (onYes == null) {
			pos.x = posCancel2;
				} else {
			pos.x = posCancel1;
		}
		noBtn.gameObject.transform.localPosition = pos;

		IgGUIManager.SetEnableEZGUI(yesBtn.gameObject, (onYes != null));

		blockPanel.BringInImmediate();
		parentPanel.BringIn();
		// Back is hooked here and unhooked only in OnDestroy; removing it first keeps a single
		// subscription across repeated shows.
		IgGUIManager.i.OnPressBack -= OnNo;
		IgGUIManager.i.OnPressBack += OnNo;
	}


	private void OnYesInput(ref POINTER_INFO ptr)
	{
		// Both a tap and a press count as confirmation.
		if (ptr.evt == POINTER_INFO.INPUT_EVENT.TAP || ptr.evt == POINTER_INFO.INPUT_EVENT.PRESS) {
			OnYes();
		}
	}

	private void OnYes()
	{
		if (onYes != null) {
						// The callback is deferred until the dialog panel has dismissed, then
						// cleared.
						parentPanel.onDismissed += delegate {
								onYes();
								onYes = null;
						};
				}
		Hide();
	}

	private void OnNoInput(ref POINTER_INFO ptr)
	{
		if (ptr.evt == POINTER_INFO.INPUT_EVENT.TAP || ptr.evt == POINTER_INFO.INPUT_EVENT.PRESS) {
			OnNo();
		}
	}
	
	private void OnNo()
	{
		if (onNo != null) {
			parentPanel.onDismissed += delegate {
				onNo();
				onNo = null;
			};
		}
		Hide();
	}

	public void Hide()
	{
		isShow = false;
		blockPanel.DismissImmediate();
		parentPanel.Dismiss();
	}

	[LocalizationTag]
	IEnumerator LocalizationTags()
	{
		yield return new IgLocalizationTagInfo (new IgLocalizationTag (COINS_tag), message);
		yield return new IgLocalizationTagInfo (new IgLocalizationTag (GEMS_tag), message);
		yield return new IgLocalizationTagInfo (new IgLocalizationTag (COINS_BANK_tag), message);
		yield return new IgLocalizationTagInfo (new IgLocalizationTag (GEMS_BANK_tag), message);
	}   

	void OnDestroy()
	{
		// Back is unhooked only while the dialog is still showing, and only if the GUI manager
		// exists.
		if (IgGUIManager.isInstantiated && isShow)
			IgGUIManager.i.OnPressBack -= OnNo;
	}
}
