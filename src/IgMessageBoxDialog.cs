/*
 * A singleton modal message box. Show brings in the panel, pauses BrideRia and shows the
 * background when they exist, picks one button layout, localizes the title and body, and stores
 * the yes and no callbacks. SetDialogButtons wires the chosen layout's buttons to OnYes and OnNo.
 * Each of these dismisses the panel and runs its stored callback. Dismissal schedules
 * OnDismissedImpl 0.5 seconds later, which undoes the pause, background and camera registration. A
 * Show arriving inside that window cancels the pending teardown and keeps the dialog up.
 */
using System;

using UnityEngine;

public class IgMessageBoxDialog : IgSingletonMonoBehaviour<IgMessageBoxDialog>
{
	/// <summary>
	/// One selectable button layout; Hide disables its buttons, labels and extra objects together.
	/// </summary>
	[Serializable]
	public class DialogButtons
	{
		public IgGUIInputHelper yesBtn;

		public IgGUIInputHelper noBtn;

		public IgLocalized yesText;

		public IgLocalized noText;

		public GameObject[] objects;

		public bool bigSize;

		public DialogButtons()
		{
		}

		public void Hide()
		{
			IgGUIManager.SetEnableEZGUI(this.yesBtn, false);
			IgGUIManager.SetEnableEZGUI(this.noBtn, false);
			IgGUIManager.SetEnableEZGUI(this.yesText, false);
			IgGUIManager.SetEnableEZGUI(this.noText, false);
			IgGUIManager.SetEnableEZGUI(this.objects, false);
		}
	}

	/// <summary>
	/// A named group of list items, copied into the scroll list when ShowInfoRegim receives its id.
	/// </summary>
	[Serializable]
	public class Information
	{
		public string id;

		public UIListItemContainer[] conts;

		public Information()
		{
		}
	}

	public UIPanel panel;

	public Camera cameraUI;

	public IgLocalized text;

	/// <summary>
	/// True from Show until OnDismissedImpl finishes, so it stays true during the 0.5 second
	/// teardown delay.
	/// </summary>
	private bool activated;

	private bool dismissing;

	private Action onYes;

	private Action onNo;

	public IgMessageBoxDialog.DialogButtons[] dialogButons;

	public Sprite listSprite;

	public IgMessageBoxDialog.Information[] informations;

	public UIScrollList scrollList;

	public float listSizeSmall = 200f;

	public float listSizeBig = 300f;

	public IgLocalized informationTitle;

	public GameObject nonTitleObject;

	/// <summary>
	/// One-shot: OnNo leaves the panel open once, then resets this to false.
	/// </summary>
	public bool DoNotDismissOnNo;

	public bool IsShow
	{
		get
		{
			return this.activated;
		}
	}

	public void Show(IgLocalizationTag title, IgLocString tag, IgLocalizationTag yesTag, IgLocalizationTag noTag, Action _onYes, Action _onNo, bool backIsYes, int index)
	{
		// Already active means the pause, background and bring-in hook are registered and must not
		// be added twice. If the dialog is mid-dismiss, the handler is unhooked and the delayed
		// teardown is cancelled so it cannot undo this new show.
		bool flag = this.activated;
		if (flag && this.dismissing)
		{
			this.panel.onDismissed -= new Action(this.IntOnDismissed);
			base.CancelInvoke("OnDismissedImpl");
			this.panel.BringIn();
		}
		this.dismissing = false;
		this.activated = true;
		this.onYes = _onYes;
		this.onNo = _onNo;
		if (!flag)
		{
			if (IgSingletonMonoBehaviour<BrideRia>.isInstantiated)
			{
				IgSingletonMonoBehaviour<BrideRia>.i.pause += this;
			}
			this.panel.onBringIn += new Action(this.IntOnBringIn);
			this.panel.BringIn();
			if (IgSingletonMonoBehaviour<IgBackground>.isInstantiated)
			{
				IgSingletonMonoBehaviour<IgBackground>.instance.Show(this, null);
			}
		}
		this.SetDialogButtons(index, yesTag, noTag, backIsYes);
		this.SetTitle(title);
		// A missing body or one equal to the space tag shows a blank text.
		if (string.IsNullOrEmpty(tag.text) || tag.text == IgLocalizationTag.space.tag)
		{
			this.text.LocalizeSpace();
		}
		else
		{
			this.text.SetText(tag.text);
		}
	}

	public void ShowTutorial(IgLocString tag, Action _onYes, Action _onNo)
	{
		this.Show(IgLocalizationTag.space, tag, IgLocTag.GUI_MSB_SKIP, IgLocTag.GUI_MSB_TRAIN, _onYes, _onNo, false, 0);
	}

	public void ShowYesNo(IgLocString tag, Action _onYes, Action _onNo)
	{
		// Labels and callbacks are passed swapped. The yes slot shows the No label and runs _onNo,
		// and it also carries the back-button binding, so back acts as No.
		this.Show(IgLocalizationTag.space, tag, IgLocTag.GUI_DIALOG_NO, IgLocTag.GUI_DIALOG_YES, _onNo, _onYes, true, 0);
	}

	public void ShowInfoRegim(Action _onYes, string[] ids)
	{
		// Uses layout 1, where a technical-space no label leaves only a continue button. Every
		// container of each matching Information is then copied in order; ids with no match are
		// skipped.
		this.Show(IgLocTag.GUI_INFORM_UPD, new IgLocString(IgLocalizationTag.space), IgLocTag.GUI_CONTINUE, IgLocTag._TECHNICAL_SPACE, _onYes, null, true, 1);
		string[] array = ids;
		for (int i = 0; i < array.Length; i++)
		{
			string id = array[i];
			int num = Array.FindIndex<IgMessageBoxDialog.Information>(this.informations, (IgMessageBoxDialog.Information obj) => obj.id == id);
			if (num != -1)
			{
				for (int j = 0; j < this.informations[num].conts.Length; j++)
				{
					GameObject item = Radical.AddChild(base.gameObject, this.informations[num].conts[j].gameObject.transform);
					IgGUIManager.SetRenderCamera(item, this.cameraUI);
					this.scrollList.AddItem(item);
				}
			}
		}
	}

	public void OnYes()
	{
		this.ClearBackButton();
		this.dismissing = true;
		this.panel.onDismissed += new Action(this.IntOnDismissed);
		this.panel.Dismiss();
		// If the callback set a new onYes, for example by calling Show again, that one is kept;
		// otherwise it is cleared so it fires only once.
		if (this.onYes != null)
		{
			Action action = this.onYes;
			this.onYes();
			if (action == this.onYes)
			{
				this.onYes = null;
			}
		}
	}

	private void ClearBackButton()
	{
		for (int i = 0; i < this.dialogButons.Length; i++)
		{
			if (!(this.dialogButons[i].yesBtn == null))
			{
				this.dialogButons[i].yesBtn.SetBackButton(false);
			}
		}
	}

	public void OnNo()
	{
		this.ClearBackButton();
		// Without the flag the panel is dismissed as in OnYes; with it the panel stays up for the
		// callback to reuse.
		if (!this.DoNotDismissOnNo)
		{
			this.dismissing = true;
			this.panel.onDismissed += new Action(this.IntOnDismissed);
			this.panel.Dismiss();
		}
		else
		{
			this.DoNotDismissOnNo = false;
		}
		if (this.onNo != null)
		{
			Action action = this.onNo;
			this.onNo();
			if (action == this.onNo)
			{
				this.onNo = null;
			}
		}
	}

	private void IntOnBringIn()
	{
		// The camera registered here on bring-in is removed again in OnDismissedImpl.
		UIManager.instance.AddCamera(this.cameraUI, this.cameraUI.cullingMask, float.PositiveInfinity, 0);
		UIManager.instance.AddExplicitCamera(this.cameraUI);
		IgGUIManager.SetRenderCamera(base.gameObject, this.cameraUI);
	}

	private void IntOnDismissed()
	{
		// The method is named as a string so that Show can cancel it with CancelInvoke.
		base.Invoke("OnDismissedImpl", 0.5f);
	}

	private void OnDismissedImpl()
	{
		if (IgSingletonMonoBehaviour<IgBackground>.isInstantiated)
		{
			IgSingletonMonoBehaviour<IgBackground>.instance.Hide(this);
		}
		if (IgSingletonMonoBehaviour<BrideRia>.isInstantiated)
		{
			IgSingletonMonoBehaviour<BrideRia>.i.pause -= this;
		}
		UIManager.instance.RemoveExplicitCamera(this.cameraUI);
		UIManager.instance.RemoveCamera(this.cameraUI);
		// Cleared last; a Show arriving before this runs cancels it and brings the dialog back in.
		this.activated = false;
	}

	private void SetDialogButtons(int ind, IgLocalizationTag yt, IgLocalizationTag nt, bool backIsYes)
	{
		// An out-of-range index falls back to layout 0.
		if (ind < 0 || ind >= this.dialogButons.Length)
		{
			ind = 0;
		}
		GameObject[] array = null;
		for (int i = 0; i < this.dialogButons.Length; i++)
		{
			if (this.dialogButons[i].yesBtn != null)
			{
				this.dialogButons[i].yesBtn.SetClickedAction(null);
				this.dialogButons[i].yesBtn.SetBackButton(false);
			}
			if (this.dialogButons[i].noBtn != null)
			{
				this.dialogButons[i].noBtn.SetClickedAction(null);
			}
			// Only the selected layout collects parts, and every layout is then hidden, the
			// selected one included. Example: ind 1 with a non-blank yes and a blank no collects
			// yesBtn, yesText and the objects of layout 1, which are re-enabled after the loop.
			if (i == ind && !yt.EmptyOrSpace())
			{
				IgUtils.ArrayAppend<GameObject>(ref array, this.dialogButons[i].yesBtn.gameObject);
				IgUtils.ArrayAppend<GameObject>(ref array, this.dialogButons[i].yesText.gameObject);
			}
			if (i == ind && !nt.EmptyOrSpace())
			{
				IgUtils.ArrayAppend<GameObject>(ref array, this.dialogButons[i].noBtn.gameObject);
				IgUtils.ArrayAppend<GameObject>(ref array, this.dialogButons[i].noText.gameObject);
			}
			if (i == ind)
			{
				IgUtils.ArrayAppend<GameObject>(ref array, this.dialogButons[i].objects);
			}
			this.dialogButons[i].Hide();
		}
		IgGUIManager.SetEnableEZGUI(array, true, true);
		if (this.dialogButons[ind].yesText != null)
		{
			this.dialogButons[ind].yesText.Localize(yt);
		}
		if (this.dialogButons[ind].noText != null)
		{
			this.dialogButons[ind].noText.Localize(nt);
		}
		if (this.dialogButons[ind].yesBtn != null)
		{
			this.dialogButons[ind].yesBtn.SetClickedAction(new Action(this.OnYes));
			this.dialogButons[ind].yesBtn.SetBackButton(true);
		}
		if (this.dialogButons[ind].noBtn != null)
		{
			this.dialogButons[ind].noBtn.SetClickedAction(new Action(this.OnNo));
		}
		// The list is cleared on every Show, so ShowInfoRegim must add its items after Show
		// returns.
		this.scrollList.ClearList(true);
		this.listSprite.SetSize(this.listSprite.width, this.dialogButons[ind].bigSize ? this.listSizeBig : this.listSizeSmall);
	}

	private void SetTitle(IgLocalizationTag titlTag)
	{
		this.informationTitle.Localize(titlTag);
		// nonTitleObject is enabled only when the title is blank.
		IgGUIManager.SetEnableEZGUI(this.nonTitleObject, titlTag.EmptyOrSpace());
	}
}
