/*
 * Shows one chest's details and drives opening or removing it through a small state machine.
 * ShowChestInfo loads the chest's loot, its price and a randomly rolled reward, then brings in the
 * panels in state SHOW. A first tap on open or remove moves to CONFIRM, or opens straight away for
 * an affordable non-gem price. A second tap in CONFIRM opens or removes, and a tap on the block
 * panel backs out to SHOW. Opening spends the price, grants the reward to the player profile and
 * reports through OpenChestFunction and UpdateShopFunction; removing only describes the lost
 * reward and calls RemoveChestFunction.
 */
using UnityEngine;
using System;
using System.Collections;
using IgLocalizationUtil;
using System.Collections.Generic;
using IgEventSystem;


public class IgOpenChestInfo : MonoBehaviour
{
	public UIPanel backPanel;
	
	[LocalizationField("NameChest")]
	public SpriteText nameChest;
	
	[LocalizationField("DescChest")]
	public SpriteText descChest;
	

	public UIPanel buttonPanel;
	public IgGUIInputHelper button;
	[LocalizationField("ButtonOpenChest")]
	public SpriteText buttonText;
	
	public IgFullscreenPanel block;
	

	public IgGUIInputHelper removeBtn;
	public UIPanel removeBtnPanel;
	[LocalizationField("ButtonRemoveChest")]
	public SpriteText removeBtnText;

	public IgAutoSetupIcon chestIcon;

	public IgAutoSetupIcon icon0;	
	public SpriteText icon0_desc;
	
	public IgAutoSetupIcon icon10;
	public IgAutoSetupIcon icon11;
	public SpriteText icon11_desc;

	public IgAutoSetupIcon currencyIcon;
	public SpriteText price;

	public IgChestSlotsDialog chestSlots;

	private string chest_id;
	private IgDatabase.Loot loot;
	private IgCurrencyConverter.Price lootprice;
	private IgDatabase.ChestItem chestItem;

	[HideInInspector]
	public IgNoMoneyMessage message;

	private bool wasStarted = false;

	
	/// <summary>
	/// The button handlers react only in SHOW and CONFIRM, so after OPEN or REMOVE nothing happens
	/// until ShowChestInfo sets SHOW again.
	/// </summary>
	public enum State
	{
		HIDE,
		SHOW,
		CONFIRM,
		OPEN,
		REMOVE
	}
	private State state = State.HIDE;
	/// <summary>
	/// Set by whichever button started the confirmation; OpenChest reads it to choose between
	/// opening and removing.
	/// </summary>
	private bool removeClick = false;
	public State currentState { get { return state; } }
	
	public Action<IgDatabase.ChestItem, IgDatabase.Loot> OpenChestFunction = null;
	public Action UpdateShopFunction = null;
	public delegate void RemoveChestDelegate();
	public RemoveChestDelegate RemoveChestFunction = null;
	
	void Start()
	{
		if(wasStarted)
			return;
		
		wasStarted = true;
		
		
		button.Clicked += ClickButtonFunction;
		removeBtn.Clicked += RemoveButtonFunction;
		
		block.AddInputDelegate(OnBlockInput);
		
		backPanel.DismissImmediate();
		buttonPanel.DismissImmediate();
		removeBtnPanel.DismissImmediate();
		block.DismissImmediate();
	}
	
	public void ShowChestInfo(string _chest_id)
	{
		if(!wasStarted)
			Start();

		block.DismissImmediate();
		// When another chest is already shown, the back panel is dismissed first and ShowInfo runs
		// from its onDismissed event, so the content swaps while hidden; otherwise the content is
		// filled in at once.
		if(state != State.HIDE && chest_id != _chest_id)
		{
			chest_id = _chest_id;
			state = State.SHOW;
			backPanel.onDismissed -= ShowInfo;
			backPanel.onDismissed += ShowInfo;
			backPanel.Dismiss();
		}
		else
		{
			chest_id = _chest_id;
			state = State.SHOW;
			ShowInfo();
		}
	}

	
	public void HideChestInfo()
	{
		state = State.HIDE;
		backPanel.onDismissed -= ShowInfo;
		backPanel.Dismiss();
		buttonPanel.Dismiss();
		removeBtnPanel.Dismiss();
		block.DismissImmediate();
	}
	
	private void ShowInfo()
	{
		backPanel.onDismissed -= ShowInfo;
		// A null or empty id shows the no-chest placeholder and brings in only the back panel, not
		// the buttons.
		if(string.IsNullOrEmpty(chest_id))
		{
			SetNameChest(IgLocTag.GUI_SHOP_NOCHEST_NAME);
			SetDescChest(IgLocTag.GUI_SHOP_NOCHEST);
			chestIcon.SetupEmptyIcon();
			icon0.SetupEmptyIcon();
			icon0_desc.Text = string.Empty;
			icon10.SetupEmptyIcon();
			icon11.SetupEmptyIcon();
			icon11_desc.Text = string.Empty;
			price.Text = string.Empty;
			currencyIcon.SetupEmptyIcon();
			backPanel.BringIn();
			return;
		}
		loot = IgDatabase.i.GetLootByIndex(chest_id);
		// An unknown id or a loot that is not a chest stops here without bringing in any panel.
		if(loot == null || loot.type != IgDatabase.LootType.Chest)
			return;
		
		lootprice = IgCurrencyConverter.GetChestOpenPrice(loot);
		
		chestIcon.SetupIcon(chest_id);
		
		// The reward granted on open is chosen when the chest is shown, so each new showing rolls
		// it again.
		chestItem = loot.GetRandomItem();
		
		SetNameChest(IgDatabase.GetChestNameTag(chest_id));
		SetDescChest(IgDatabase.GetChestDescTag(chest_id));
		SetButtonOpenChest(IgLocTag.GUI_OPEN_CHEST);
		SetButtonRemoveChest(IgLocTag.GUI_REMOVE_CHEST);
		icon0.SetupEmptyIcon();
		icon0_desc.Text = string.Empty;
		icon10.SetupEmptyIcon();
		icon11.SetupEmptyIcon();
		icon11_desc.Text = string.Empty;
		// A zero price hides the currency icon and the amount.
		if(lootprice.price == 0)
		{
			currencyIcon.SetupEmptyIcon();
			price.Text = string.Empty;
		}
		else
		{
			currencyIcon.SetupCurrencyIcon(lootprice.curr);
			price.Text = lootprice.price.ToString();
		}
		backPanel.BringIn();
		buttonPanel.BringIn();
		removeBtnPanel.BringIn();
	}
	
	void SetNameChest([LocalizationTag("NameChest")] IgLocalizationTag tagId)
	{
		nameChest.Text = IgLocalization.i.GetString(tagId);
	}
	
	
	void SetDescChest([LocalizationTag("DescChest")] IgLocalizationTag tagId)
	{
		descChest.Text = IgLocalization.i.GetString(tagId);
	}
	
	private void SetButtonOpenChest([LocalizationTag("ButtonOpenChest")] IgLocalizationTag tagId)
	{
		buttonText.Text = IgLocalization.i.GetString(tagId);
	}

	private void SetButtonRemoveChest([LocalizationTag("ButtonRemoveChest")] IgLocalizationTag tagId)
	{
		removeBtnText.Text = IgLocalization.i.GetString(tagId);
	}
	
	private void ClickButtonFunction()
	{
		if(loot == null || chestItem == null)
			return;
		
		switch(state)
		{
		case State.CONFIRM:
			OpenChest();
			break;
		case State.SHOW:
			removeClick = false;
			ToConfirm();
			break;
		}
	}

	private void RemoveButtonFunction()
	{
		if(loot == null || chestItem == null)
			return;
		
		switch(state)
		{
		case State.CONFIRM:
			OpenChest();
			break;
		case State.SHOW:
			removeClick = true;
			ToConfirm();
			break;
		}
	}
	
	private void OpenChest()
	{
		if(loot == null || chestItem == null)
		{
			NotConfirm();
			return;
		}
		// Opening charges the price; if SpentCurrency fails, NotConfirm restores both buttons and
		// state SHOW.
		if (!removeClick) {
			if (!IgCurrencyConverter.SpentCurrency (lootprice, IgReasonForSpending.OpenChest)) {
				NotConfirm ();
				return;
			}

				
			// CheckFirstOpenChest receives chestItem by ref, so the reward granted below is
			// whatever it leaves there.
			IgCurrencyConverter.CheckFirstOpenChest (loot.id, ref chestItem);
			price.Text = string.Empty;
			currencyIcon.SetupEmptyIcon();

			state = State.OPEN;
			buttonPanel.Dismiss();
			removeBtnPanel.Dismiss();
			block.DismissImmediate();

			chestIcon.SetupEmptyIcon();
			// Callers are notified before ShowInfoFromChest adds the reward to the profile.
			if (OpenChestFunction != null)
				OpenChestFunction (chestItem, loot);
			ShowInfoFromChest (true, chestItem, loot);

			if (UpdateShopFunction != null)
				UpdateShopFunction ();
				
		} else {
			// Removing charges nothing and grants nothing: ShowInfoFromChest with false only
			// describes the reward given up.
			block.DismissImmediate();
			IgCurrencyConverter.CheckFirstRemoveChest (loot.id, ref chestItem);
			ShowInfoFromChest (false, chestItem, loot);
			price.Text = string.Empty;
			currencyIcon.SetupEmptyIcon();
			
			state = State.REMOVE;
			buttonPanel.Dismiss();
			removeBtnPanel.Dismiss();
			chestIcon.SetupEmptyIcon();
			if (RemoveChestFunction != null)
				RemoveChestFunction ();
			
		}
	}
	
	/// <summary>
	/// Picks the reward layout from the item's loot chest type. With opend true it adds the coins,
	/// gems or item to IgPlayerProfile and puts "+ " before amounts; with false it only names what
	/// is lost. Types not listed fall into the coins case.
	/// </summary>
	private void ShowInfoFromChest(bool opend, IgDatabase.ChestItem ci, IgDatabase.Loot lo)
	{
		int count = IgDatabase.i.GetChestCoins (ci, lo);
		string item_id = IgDatabase.i.GetChestItem(ci, lo);

		IgDatabase.LootChestType type = IgDatabase.i.CalculateLootChestType (ci.id);

		switch (type) {
		case IgDatabase.LootChestType.COINS:
		default:
			icon0.SetupIcon (GetCoinsTag (count));
			icon0_desc.Text = (opend ? "+ " : string.Empty) + count.ToString ();

			if (opend) {
				IgPlayerProfile.i.AddMoney (count);
				SetDescChest (IgLocTag.GUI_OPENCHEST_COINS);
				SetNameChest (IgLocTag.GUI_OPENCHEST_COINS_TITLE);
			} else {
				SetDescChest (IgLocTag.GUI_REMOVECHEST_COINS);
				SetNameChest (IgLocTag.GUI_REMOVECHEST);
			}
			break;
		case IgDatabase.LootChestType.GEMS:
			icon0.SetupIcon ("GEMS_SMALL");
			int count_gems = 0;
			// Gem amounts come from the general variables for two chest ids; any other chest gives
			// 0 gems.
			switch (lo.id) {
			case "chest_green":
					count_gems = IgDatabase.i.GetGeneralVariables ().chest_green_gems;
					break;	
			case "chest_gold":
					count_gems = IgDatabase.i.GetGeneralVariables ().chest_gold_gems;
					break;
			}
			icon0_desc.Text = (opend ? "+ " : string.Empty) + count_gems.ToString ();
			
			if (opend) {
					IgPlayerProfile.i.AddGems (count_gems);
					SetDescChest (IgLocTag.GUI_OPENCHEST_GEMS);
					SetNameChest (IgLocTag.GUI_OPENCHEST_GEMS_TITLE);
			} else {
					SetDescChest (IgLocTag.GUI_REMOVECHEST_GEMS);
					SetNameChest (IgLocTag.GUI_REMOVECHEST);
			}
			break;
		case IgDatabase.LootChestType.ITEM:
			icon0.SetupIcon (item_id);
			icon0_desc.Text = string.Empty;
			if (opend) {
				IgPlayerProfile.i.AddShopItem (item_id);
				SetDescChest (IgLocTag.GUI_OPENCHEST_ITEM);
				SetNameChest (IgDatabase.GetItemNameTag (item_id));
			} else {
					string str = IgLocalization.i.GetString(IgLocTag.GUI_REMOVECHEST_ITEM);
					str = string.Format(str, IgLocalization.i.GetString (IgDatabase.GetItemNameTag (item_id)));
					descChest.Text = str;

					SetNameChest (IgLocTag.GUI_REMOVECHEST);
			}
			break;
		case IgDatabase.LootChestType.C_ITEM:
			icon10.SetupIcon (item_id);
			icon11.SetupIcon (GetCoinsTag (count));
			// The coin amount carries the "+ " prefix in both modes.
			icon11_desc.Text = "+ " + count.ToString ();
			
			if (opend) {
				IgPlayerProfile.i.AddShopItem (item_id);
				IgPlayerProfile.i.AddMoney (count);
				SetDescChest (IgLocTag.GUI_OPENCHEST_C_ITEM);
				SetNameChest (IgDatabase.GetItemNameTag (item_id));
			} else {
					string str = IgLocalization.i.GetString(IgLocTag.GUI_REMOVECHEST_C_ITEM);
					str = string.Format(str, IgLocalization.i.GetString (IgDatabase.GetItemNameTag (item_id)));
					descChest.Text = str;

					SetNameChest (IgLocTag.GUI_REMOVECHEST);
			}
			break;
		}

		
	}
	
	/// <summary>
	/// Maps a coin amount to an icon size: up to 10000 small, up to 20000 medium, up to 30000
	/// large, anything larger XL. For example 25000 gives COINS_LARGE and 90000 gives COINS_XL.
	/// </summary>
	public static string GetCoinsTag(int count)
	{
		if(count <= 10000)
			return "COINS_SMALL";
		else if(count <= 20000)
			return "COINS_MED";
		else if(count <= 30000)
			return "COINS_LARGE";
		else if(count <= 60000)
				return "COINS_XL";
		return "COINS_XL";
	}
	
	private void ToConfirm()
	{
		// A non-gem price the player can afford opens at once with no confirm step. An
		// unaffordable price hides both buttons and shows the no-money message, whose no callback
		// rebuilds the view through ShowInfo while the state stays SHOW. Only an affordable gem
		// price reaches the confirm step.
		if (!removeClick) {
			bool hasMoney = IgCurrencyConverter.CheckCurrency (lootprice);
			if (lootprice.curr != IgCurrency.Gems && hasMoney) {
					OpenChest ();
					return;
			}
			if (!hasMoney) {
					buttonPanel.Dismiss ();
					removeBtnPanel.Dismiss ();
					message.ShowMessage (lootprice.curr, null, ShowInfo);
					return;
			}
			removeBtnPanel.Dismiss ();
			SetButtonOpenChest (IgLocTag.GUI_CHEST_CONFIRM);
		} else {
			buttonPanel.Dismiss ();
			SetButtonRemoveChest(IgLocTag.GUI_CHEST_REMOVE_CONFIRM);
		}

		// The block panel catches taps outside the buttons, so OnBlockInput can cancel the
		// confirmation.
		block.BringInImmediate();
		state = State.CONFIRM;
	}
	
	private void NotConfirm()
	{
		SetButtonOpenChest(IgLocTag.GUI_OPEN_CHEST);
		SetButtonRemoveChest(IgLocTag.GUI_REMOVE_CHEST);
		buttonPanel.BringIn();
		removeBtnPanel.BringIn();
		block.DismissImmediate();
		state = State.SHOW;
	}
	
	private void OnBlockInput(ref POINTER_INFO ptr)
	{
		if(ptr.evt != POINTER_INFO.INPUT_EVENT.TAP && ptr.evt != POINTER_INFO.INPUT_EVENT.PRESS)
			return;
		switch(state)
		{
		    case State.CONFIRM:
			NotConfirm();
			break;
		}
	}

	/// <summary>
	/// Yields the name and description tags of every Chest-type loot, followed by the two
	/// remove-button tags.
	/// </summary>
	[LocalizationTag]
	IEnumerator LocalizationTags()
	{
		int i = 0;
		while (i < IgDatabase.i.GetLootCount()) {
			IgDatabase.Loot l = IgDatabase.i.GetLootByIndex (i);
			if (l.type == IgDatabase.LootType.Chest) {
				yield return new IgLocalizationTagInfo (IgDatabase.GetChestNameTag (l.id), nameChest);
				yield return new IgLocalizationTagInfo (IgDatabase.GetChestDescTag (l.id), descChest);
			}
			i++;
		}
		yield return new IgLocalizationTagInfo(IgLocTag.GUI_REMOVE_CHEST, removeBtnText);
		yield return new IgLocalizationTagInfo(IgLocTag.GUI_CHEST_REMOVE_CONFIRM, removeBtnText);
	}	
}
