#define ENABLE_LOG
using UnityEngine; using System;
using System.Collections; using System.Collections.Generic;

using LOG = IgDebug;

public partial class IgShopInfo : MonoBehaviour
{
	public delegate void UpdateShopInfoDelegate(bool tap, string id);
	public delegate void PackClickDelegate(IgDatabase.ShopItemPack pack);
	[Serializable]
	public class ShopPackButton
	{
		public GameObject parent;
		SpriteText count;
		SpriteText price;
		SpriteText promo;
		public IgGUIInputHelper button;
		
		UIPanel panel;
		
		IgDatabase.ShopItemPack pack;
		
		public void Initial(GameObject prefab)
		{
			GameObject obj = Radical.AddChild (parent, prefab.transform);
			button = IgGUIManager.GetComponent<IgGUIInputHelper>(obj);
            button.Clicked += () => {
                if (del != null && pack != null) del(pack);
            };
			
			SpriteText[] texts = obj.GetComponentsInChildren<SpriteText>(true);
			for(int i = 0; i < texts.Length; i++) {
				switch(texts[i].gameObject.name) {
				case "_count" : count = texts[i]; break;
				case "_price" : price = texts[i]; break;
				case "_promo" : promo = texts[i]; break;
				}
			}
			
			panel = obj.GetComponent<UIPanel>();
		}
		
		public void SetInfo(IgDatabase.ShopItemPack p) {
			if (p == null || p.contains_id == null) {
				panel.Dismiss();
				pack = null;
				return;
			}
			pack = p;
			count.Text = "+" + pack.amount.ToString();
			
			price.Text = pack.shop_price_coins.ToString();
			promo.Text = pack.promo;

            panel.BringIn();
		}

        PackClickDelegate del;
        public void SetInputDelegate(PackClickDelegate d) {
            del = d;
        }

        public string Id
        {
            get
            {
                return pack != null ? pack.id : string.Empty;
            }
        }
		
		public void HideNow()
		{
			panel.DismissImmediate();
		}
		
		void ClickFunction(ref POINTER_INFO ptr)
		{ 
			if(ptr.evt == POINTER_INFO.INPUT_EVENT.TAP || ptr.evt == POINTER_INFO.INPUT_EVENT.RELEASE) {
				if (IgGUIManager.instance.IsScrollingList())
					return;
			}
		}
	}

	public ShopPackButton[] packs;
	public GameObject prefabPackButon;

	public UIPanel[] panels;
	public UIPanel[] onlyShopPanels;

    public IgAutoSetupIcon moneyIcon;
     
	public SpriteText bigPrice;
	public GameObject saleObject;
	
	public UIPanel hideElementsPanel;

	public PackedSprite downSprite;
	public UIPanel downPanel;
	public UIPanel downNonePanel;

	public GameObject rarElement;
	[HideInInspector]
	public IgNoMoneyMessage message;
	
	public UIPanel hidePackButtonsPanel;
	
	public SpriteText shopItemName;
	public SpriteText shopItemDesc;

    public IgAutoSetupIcon icon;
    public IgAutoSetupIcon[] bonusIcon;
    public SpriteText[] bonusText;

	public UIPanel bigButtonPanel;

	public IgFullscreenPanel fadePanel;
		
	public IgGUIInputHelper ammoButton;
	public IgLocalized ammoText;
	
	public UpdateShopInfoDelegate UpdateShopInfo;
	
	public IgOpenChestInfo chestInfo;
	public IgTransportItem transportInfo;

	bool wasStarted;
	bool isActive;

	public GameObject arrowdesc_place;
	public GameObject arrowpacks_place;

	object item;
	IgShopListPanel_Logic.ShopListState shopState;
	bool isFreeList;

// ============================================================================
	
	public delegate void GetBonusElementsDelegate(out IgAutoSetupIcon[] bonusIcon, out SpriteText[] bonusText);
	public static string slotAmmunitionIcon = "SLOT";
	public void Start()
	{
		if (wasStarted)
			return;
		wasStarted = true;
		
		isActive = false;
		for(int i = 0; i < packs.Length; i++)
		{
			packs[i].Initial(prefabPackButon);
            packs[i].SetInputDelegate(PackClick);
            packs[i].HideNow();            
		}

		IgGUIManager.SetStatePanels(panels, false, true);
		IgGUIManager.SetStatePanels(onlyShopPanels, false, true);
		
		hideElementsPanel.DismissImmediate();
		Util.SetActiveSafe(downSprite.gameObject, true);
		downSprite.Start();
		downPanel.DismissImmediate();
		downNonePanel.DismissImmediate();

        ammoButton.Clicked += AmmoButtonClick;

		bigButtonPanel.DismissImmediate();
		
		fadePanel.AddInputDelegate(FadeClick);
		fadePanel.DismissImmediate();
	}

    public void StandartHide()
    {
        isActive = false;
		IgGUIManager.SetStatePanels(panels, false, false);
		IgGUIManager.SetStatePanels(onlyShopPanels, false, false);
        IgGUIManager.instance.OnPressBack -= Cancel;
		
		hideElementsPanel.Dismiss();
		hidePackButtonsPanel.Dismiss();
		
		if (chestInfo != null && chestInfo.currentState != IgOpenChestInfo.State.HIDE)
			chestInfo.HideChestInfo();
		
		if (transportInfo != null && transportInfo.currentState != IgTransportItem.State.HIDE)
			transportInfo.HideTransportInfo(false);		
		
		downPanel.Dismiss();
		downNonePanel.Dismiss();
		
		bigButtonPanel.Dismiss();
		fadePanel.DismissImmediate();
    }

    public void StandartShow(IgUnit unit, bool trasheffect, IgShopListPanel_Logic.ShopListState _state, bool freeList)
	{
		IgDatabase.Ammunition amm = item as IgDatabase.Ammunition;
		IgDatabase.ShopItem shop = item as IgDatabase.ShopItem;
		if (shop != null) StandartShow(unit, shop.id, trasheffect, _state, freeList);
		if (amm != null) StandartShow(unit, amm.id, trasheffect, _state, freeList);
		if (shop == null && amm == null) StandartShow(unit, string.Empty, trasheffect, _state, freeList);
	}

	public void StandartShow(IgUnit unit, IgShopListPanel_Logic.ShopListState _state, bool freeList)
	{
		StandartShow(unit, true, _state, freeList);
	}
	
	[LocalizationTag]
	IEnumerator LocalizationTags()
	{
		foreach(IgDatabase.ShopItem si in IgDatabase.instance.AllShopItems.FindAll(delegate(IgDatabase.ShopItem obj) {
			return obj.buy;
		}))
		{
			yield return IgGoogleSheetsTags.AddTag(si.id);
			yield return IgGoogleSheetsTags.AddTag(IgDatabase.GetItemNameTag(si.id));
			yield return IgGoogleSheetsTags.AddTag(IgDatabase.GetItemDescTag(si.id));
			yield return IgGoogleSheetsTags.AddTag(ObjFilenameContainer.GetIconFilenameTag(si.id));
			
			if (si.packs != null)
			{
				foreach(IgDatabase.ShopItemPack sip in si.packs)
				{
					yield return IgGoogleSheetsTags.AddTag(sip.promo);
				}
			}
		}
		
		foreach(IgDatabase.Ammunition a in IgDatabase.instance.ammunitions.ArraySlice(delegate(IgDatabase.Ammunition obj) {
			return obj.IsAvailable();
		}))
		{
			yield return IgGoogleSheetsTags.AddTag(a.id);
			yield return IgGoogleSheetsTags.AddTag(IgDatabase.GetItemNameTag(a.id));
			yield return IgGoogleSheetsTags.AddTag(IgDatabase.GetItemDescTag(a.id));
			yield return IgGoogleSheetsTags.AddTag(ObjFilenameContainer.GetIconFilenameTag(a.id));
		}
	}
	
	IgUnit _unit;
	public void StandartShow(IgUnit unit, string id, IgShopListPanel_Logic.ShopListState _state, bool freeList)
	{
		StandartShow(unit, id, true, _state, freeList);
	}

	public void StandartShow(IgUnit unit, string id, bool trasheffect, IgShopListPanel_Logic.ShopListState _state, bool freeList)
	{
		if (!wasStarted)
		{
			Start();
		}
		
		chestInfo.message = message;
		
		shopState = _state;
		isFreeList = freeList;
		
		Util.SetActiveSafe(gameObject, true);
        isActive = true;

		_unit = unit;
		
		if (chestInfo != null && chestInfo.currentState != IgOpenChestInfo.State.HIDE)
			chestInfo.HideChestInfo();
		
		if (transportInfo != null && transportInfo.currentState != IgTransportItem.State.HIDE)
			transportInfo.HideTransportInfo(trasheffect);
		
		item = null;
		IgDatabase.ShopItem sItem = IgDatabase.instance.FindShopItemById(id);
		if (sItem != null)
		{
			shopItemName.Text = IgLocalization.instance.GetString(IgDatabase.GetItemNameTag(id));
			shopItemDesc.Text = IgLocalization.instance.GetString(IgDatabase.GetItemDescTag(id));
			icon.SetupIcon(id);
			SetupBonus(null);

			item = sItem;
		}
		
		if (item == null)
		{
			IgDatabase.Ammunition amd = IgDatabase.instance.FindAmmunitionById(id);
			if (amd != null)
			{
				shopItemName.Text = IgLocalization.instance.GetString(IgDatabase.GetAmmunitionNameTag(id));
				shopItemDesc.Text = IgLocalization.instance.GetString(IgDatabase.GetAmmunitionDescTag(id));
				icon.SetupIcon("EMPTY");
				SetupBonus(amd);

				item = amd;
			}
		}
		
		if (item == null)
		{
			IgLocalizationTag nameTag = GetEmptyItemName(shopState, freeList);
			IgLocalizationTag descTag = GetEmptyItemDesc(shopState, freeList);
			shopItemName.Text = nameTag.IsEmpty() ? string.Empty : IgLocalization.instance.GetString(nameTag);
			shopItemDesc.Text = descTag.IsEmpty() ? string.Empty : IgLocalization.instance.GetString(descTag);
			icon.SetupIcon("EMPTY");
			SetupBonus(null);
			
			bigButtonPanel.Dismiss();
		}

		IgGUIManager.SetStatePanels(panels, true, false);
		IgGUIManager.SetStatePanels(onlyShopPanels, true, false);

        IgGUIManager.instance.OnPressBack += Cancel;
		
		hideElementsPanel.BringIn();
		SetButtons();
	}
	
	// Shows the buy controls of the shown item: its packs for a shop item, the price button for
	// ammunition not bought yet, the empty down panel for anything else.
	void SetButtons()
	{
		IgDatabase.ShopItem shop = item as IgDatabase.ShopItem;
		IgDatabase.Ammunition ammo = item as IgDatabase.Ammunition;
		if (ammo != null && IgPlayerProfile.instance.AmmunitionWasBuyed(ammo.id)) ammo = null;
		for (int i = 0; i < packs.Length; i++)
		{
			packs[i].SetInfo(shop != null && i < shop.packs.Count ? shop.packs[i] : null);
		}
		if (shop != null) hidePackButtonsPanel.BringIn(); else hidePackButtonsPanel.Dismiss();
		if (ammo != null)
		{
			IgCurrencyConverter.Price price = IgCurrencyConverter.GetAmmunitionSalePrice(ammo);
			bigPrice.Text = price.price.ToString();
			bigPrice.renderer.enabled = true;
			moneyIcon.SetupCurrencyIcon(price.curr);
			Util.SetActiveSafe(saleObject, price.price < IgCurrencyConverter.GetAmmunitionBasePrice(ammo).price);
			ammoText.Localize(ammo.type == IgDatabase.Ammunition.AmmunitionType.BODY ? IgLocTag.GUI_BUY_BODY : IgLocTag.GUI_BUY_WEAPON);
			bigButtonPanel.BringIn();
		}
		else bigButtonPanel.Dismiss();
		if (shop != null || ammo != null)
		{
			SetDownState(0);
		}
		else
		{
			downPanel.Dismiss();
			downNonePanel.BringIn();
		}
	}
	
	void SetupBonus(IgDatabase.Ammunition amd)
	{
		GetBonusElementsDelegate del = delegate(out IgAutoSetupIcon[] bi, out SpriteText[] bt)
		{
			bi = bonusIcon;
			bt = bonusText;
		};
		SetupBonus(amd, del);
	}
	
	public static void SetupBonus(IgDatabase.Ammunition amd, GetBonusElementsDelegate del, bool withSlot = true)
	{
		string[] texts = new string[0];
		string[] icons = new string[0];
		if (amd != null)
		{
			if (!string.IsNullOrEmpty(amd.bonus_text))
				texts = amd.bonus_text.Split(new char[]{'|'});
			if (!string.IsNullOrEmpty(amd.bonus_icon))
				icons = amd.bonus_icon.Split(new char[]{'|'});
		}
		
		if (!withSlot)
		{
			int ind = Array.FindIndex<string>(icons, delegate(string obj) {
				return !string.IsNullOrEmpty(obj) && obj.ToUpper() == slotAmmunitionIcon;
			});
			if (ind != -1) {
				IgUtils.ArrayRemoveAt(ref texts, ind);
				IgUtils.ArrayRemoveAt(ref icons, ind);
			}
		}
		
		if (texts.Length != icons.Length)
		{
			Debug.LogWarning("Unknown input format ammunition: " + amd.id);
			texts = new string[0];
			icons = new string[0];
		}
		
		IgAutoSetupIcon[] bi = null;
		SpriteText[] bt = null;
		del(out bi, out bt);
		for(int i = 0; i < bi.Length; i++)
		{
			if (i >= icons.Length)
				bi[i].SetupEmptyIcon();
			else
				bi[i].SetupIcon(icons[i]);
		}
		for(int i = 0; i < bt.Length; i++)
		{
			if (i >= texts.Length)
				bt[i].Text = string.Empty;
			else
				bt[i].Text = texts[i];
		}
	}
	
	public static void FindBonusAmmunition(IgUnit unit, out IgDatabase.Ammunition[] ammos)
	{
		int count = Enum.GetNames(typeof(IgDatabase.Ammunition.AmmunitionType)).Length;
		ammos = new IgDatabase.Ammunition[0];
		for(int i = 0; i < count; i++)
		{
			IgDatabase.Ammunition amd = IgDatabase.i.FindAmmunitionById(unit.GetDescAmmunition((IgDatabase.Ammunition.AmmunitionType)i));
			if (amd == null)
				continue;
			
			if (string.IsNullOrEmpty(amd.bonus_icon) || amd.bonus_icon.ToUpper() == slotAmmunitionIcon)
				continue;
			
			IgUtils.ArrayAppend(ref ammos, amd);
		}
	}
	
	static IgLocalizationTag GetEmptyItemName(IgShopListPanel_Logic.ShopListState state, bool stateFreeList)
	{
		switch(state)
		{
		case IgShopListPanel_Logic.ShopListState.LOOT: return IgLocTag.GUI_SHOP_NOCHEST_NAME;
		case IgShopListPanel_Logic.ShopListState.WEAPONS_ALL:
		case IgShopListPanel_Logic.ShopListState.BODIES_ALL: return stateFreeList ? IgLocTag.GUI_SHOP_NOBUY_NAME : IgLocTag.GUI_SHOP_NOTARGET_NAME;
		case IgShopListPanel_Logic.ShopListState.ITEMS_ALL: return IgLocTag.GUI_SHOP_NOBUY_NAME;
		case IgShopListPanel_Logic.ShopListState.ITEMS_IS:
		case IgShopListPanel_Logic.ShopListState.WEAPONS_IS:
		case IgShopListPanel_Logic.ShopListState.BODIES_IS: return IgLocTag.GUI_SHOP_NOBUY_NAME;
		}
		return IgLocalizationTag.empty;
	}
	
	static IgLocalizationTag GetEmptyItemDesc(IgShopListPanel_Logic.ShopListState state, bool stateFreeList)
	{
		switch(state)
		{
		case IgShopListPanel_Logic.ShopListState.LOOT: return IgLocTag.GUI_SHOP_NOCHEST;
		case IgShopListPanel_Logic.ShopListState.WEAPONS_ALL:
		case IgShopListPanel_Logic.ShopListState.BODIES_ALL: return stateFreeList ? IgLocTag.GUI_SHOP_NOBUY : IgLocTag.GUI_SHOP_NOTARGET;
		case IgShopListPanel_Logic.ShopListState.ITEMS_ALL: return IgLocTag.GUI_SHOP_NOBUY;
		case IgShopListPanel_Logic.ShopListState.ITEMS_IS:
		case IgShopListPanel_Logic.ShopListState.WEAPONS_IS:
		case IgShopListPanel_Logic.ShopListState.BODIES_IS: return IgLocTag.GUI_SHOP_NOEQITEMS;
		}
		return IgLocalizationTag.empty;
	}
	
	int chest_index;
	
	public void OnChestClick(int ind) {
		IgGUIManager.SetStatePanels(panels, true, false);
		chest_index = ind;
		
		hidePackButtonsPanel.Dismiss();
		bigButtonPanel.Dismiss();
		
		if (chestInfo.currentState == IgOpenChestInfo.State.HIDE)
		{
			ShowChestInfo();
			hideElementsPanel.Dismiss();
		}
		else
		{
			ShowChestInfo();
		}
		
		if (transportInfo != null && transportInfo.currentState != IgTransportItem.State.HIDE)
			transportInfo.HideTransportInfo(true);
		
		IgGUIManager.SetStatePanels(onlyShopPanels, false, false);
		SetDownState(1);
	}
	
	void ShowChestInfo()
	{
		chestInfo.OpenChestFunction = OpenChestFunction;
		chestInfo.UpdateShopFunction = UpdateShopFunction;
		chestInfo.RemoveChestFunction = RemoveChestFunction;
		chestInfo.ShowChestInfo(IgPlayerProfile.instance.loot(chest_index));
	}
	
	 void OpenChestFunction(IgDatabase.ChestItem ci, IgDatabase.Loot lo)
	{
		BrideRiaEvent.Fire(new BrideRiaEvent.ChestOpen() { 
			id = IgPlayerProfile.i.loot(chest_index),
            lootId = lo.id,
			money = IgDatabase.instance.GetChestCoins(ci, lo), 
			item = IgDatabase.instance.GetChestItem(ci, lo) });
		
		IgPlayerProfile.instance.RemoveLoot(chest_index);
	}
	
	void UpdateShopFunction()
	{
		if (UpdateShopInfo != null) UpdateShopInfo(false, string.Empty);
	}
	
	void RemoveChestFunction()
	{
		BrideRiaEvent.Fire (new BrideRiaEvent.ChestLoss() {
						  id = IgPlayerProfile.i.loot(chest_index), 
						  removed = true});
		
		IgPlayerProfile.instance.RemoveLoot (chest_index);
		
		if (UpdateShopInfo != null) UpdateShopInfo(false,string.Empty);
	}
	
	void SetDownState(int i)
	{
		Action act = () => {
			UVAnimation anim = downSprite.GetCurAnim();
			if (anim != null && anim.index == i) {
				downPanel.BringIn();
			} else {
				downSprite.SetState(i);
				downPanel.BringIn();
			}
		};
		if (Util.IsActiveSafe(downNonePanel.gameObject)) {
			downNonePanel.onDismissed += act;
			downNonePanel.Dismiss();
		} else {
			act();
		}
	}

	void PackClick(IgDatabase.ShopItemPack _pack)
	{
		IgCurrencyConverter.Price price = _pack.price;
		if (IgCurrencyConverter.CheckCurrency(price)) {
			IgPlayerProfile.instance.AddShopItem(_pack.contains_id, _pack.amount);
			IgCurrencyConverter.SpentCurrency(price, IgReasonForSpending.PurchaseItem);
			IgPlayerProfile.instance.Save();
			
			BrideRiaEvent.Fire(new BrideRiaEvent.ItemPurchase() {item = _pack.contains_id, count = _pack.amount, price = price});
		} else	{
			hidePackButtonsPanel.Dismiss();
			downPanel.Dismiss();
            message.ShowMessage(price.curr, null, SetButtons);
		}
	}

	void AmmoButtonClick()
	{
		IgDatabase.Ammunition ammo = item as IgDatabase.Ammunition;
		if (ammo == null) return;

		IgCurrencyConverter.Price price = IgCurrencyConverter.GetAmmunitionSalePrice(ammo);
		bool isEnough = IgCurrencyConverter.CheckCurrency(price);
		
		if(Util.IsActiveSafe(fadePanel.gameObject) && isEnough) {
			IgCurrencyConverter.SpentCurrency(price, IgReasonForSpending.PurchaseAmmunition);
			IgPlayerProfile.instance.BuyAmmunition(ammo.id);
			BrideRiaEvent.Fire(new BrideRiaEvent.AmmoPurchase { id = ammo.id, price = price });
			_unit.SaveAmmunitionToProfile();
			IgPlayerProfile.instance.Save();
			fadePanel.DismissImmediate();
			SetButtons();
		} else if(isEnough) {
			ammoText.Localize(IgLocTag.GUI_CONFIRM);
			fadePanel.BringInImmediate();
		} else {
			bigButtonPanel.Dismiss();
			downPanel.Dismiss();
			bigPrice.renderer.enabled = false;
            message.ShowMessage(price.curr, null, SetButtons);
		}
	}

    void FadeClick(ref POINTER_INFO ptr)
    {
        if (ptr.evt == POINTER_INFO.INPUT_EVENT.TAP)
        {
            Cancel();
        }
    }

    void Cancel()
    {
        if (!Util.IsActiveSafe(fadePanel.gameObject)) return;
        IgDatabase.Ammunition ammo = item as IgDatabase.Ammunition;
		if (ammo == null) return;
		
        IgLocalizationTag tag = ammo.type == IgDatabase.Ammunition.AmmunitionType.BODY ? IgLocTag.GUI_BUY_BODY : IgLocTag.GUI_BUY_WEAPON;
        ammoText.Localize(tag);
        fadePanel.DismissImmediate();
#if ENABLE_LOG && UNITY_EDITOR
		LOG.LogW(ammoText.Text);
#endif
    }
    
    void OnDestroy()
    {
        if (IgGUIManager.isInstantiated == true)
            IgGUIManager.instance.OnPressBack -= Cancel;
    }
	
	// ======= Transport Info ========
	
	int d_slot;
	string d_item_id;
	IgUnit d_unit;
	IgInfoArc.Slot[] d_slots;
	IgShopListPanel_Logic d_shopList;
	
	public void ShowTransportInfo(int _slot, string _item_id, IgUnit _unit, IgInfoArc.Slot[] _slots, IgShopListPanel_Logic _shopList)
	{
		if (transportInfo != null) {
			transportInfo.message = message;
			transportInfo.downPanel = downPanel;
			
			d_slot = _slot; d_item_id = _item_id; d_unit = _unit; d_slots = _slots; d_shopList = _shopList;
			
			for(int i = 0; i < packs.Length; i++)
			{
				packs[i].SetInfo(null);
			}
			if (hideElementsPanel.OnDismissedNull) {
				SetDownState(1);
				hideElementsPanel.onDismissed += ShoTRI;
				hideElementsPanel.Dismiss();
			} else ShoTRI();
			
			if (onlyShopPanels != null && onlyShopPanels.Length > 0)
			{
				for(int i = 0; i < onlyShopPanels.Length; i++)
				{
					onlyShopPanels[i].Dismiss();
				}
			}
		}
		
		if (chestInfo.currentState != IgOpenChestInfo.State.HIDE)
			chestInfo.HideChestInfo();
	}
	
	void ShoTRI()
	{
		transportInfo.ShowTransportInfo(d_slot, d_item_id, d_unit, d_slots, d_shopList, HideTransportInfoCallback);
	}
	
	void HideTransportInfoCallback()
	{
		if (!isActive) return;
		SetDownState(0);
		SetButtons();
		hideElementsPanel.BringIn();
	}
}
