using UnityEngine;
using System.Collections;

#if UNITY_EDITOR
using UnityEditor;
#endif

public class IgTransportItem : MonoBehaviour
{
    public delegate void HideInfoDelegate();

    public enum State
    {
        HIDE,
        SHOW
    }

	public UIPanel          backPanel;
	public SpriteText       itemName;
	public SpriteText       price;
    public UIPanel          buttonPanel;
    public IgGUIInputHelper button;
    public SpriteText       buttonText;

    [HideInInspector]
	public IgNoMoneyMessage message;
	[HideInInspector]
	public UIPanel          downPanel;
    public IgFullscreenPanel block;
    public SimpleSprite icon;

    private string                  item_id    = null;
    private string                  old_item_id    = null;
    private int                     slot      = -1;
    private int                     trprice    = 0;
    private IgUnit                  unit       = null;
    private IgInfoArc.Slot[]        slots      = null;
    private IgShopListPanel_Logic   shopList   = null;
    private IgPlayerProfile.UnitInfo uInfo     = null;
    private bool                    wasStarted = false;
    private State                   state      = State.HIDE;

	private HideInfoDelegate __hid = null;


    public string ItemId
    {
        get { return this.item_id; }
    }

	void Start()
	{
		if (this.wasStarted)
			return;

        this.wasStarted = true;

        this.button.Clicked += this.ConfirmTransport;
        this.block.AddInputDelegate(this.OnBlockInput);

		this.backPanel.DismissImmediate();
        this.buttonPanel.DismissImmediate();
		this.block.DismissImmediate();
	}

    public State currentState
    {
        get { return this.state; }
    }


	public void ShowTransportInfo(int _slot, string _item_id, IgUnit _unit, IgInfoArc.Slot[] _slots, IgShopListPanel_Logic _shopList, HideInfoDelegate _hid)
	{
        if (!this.wasStarted)
            this.Start();

        if (_unit == null)
            return;

	    this.slot    = _slot;
		this.unit    = _unit;
         
        this.old_item_id = this.unit.GetUnitItems()[this.slot];
        this.uInfo = IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(this.unit.statId);

		this.slots   = _slots;
		this.slots[this.slot].SetTransportIcon(_item_id);

		this.shopList = _shopList;
        this.__hid = _hid;
        

		if (this.item_id == _item_id)
		{
			this.state = State.SHOW;
			ShowTransport();
		}
		else
		{
			this.item_id = _item_id;

			if(this.state != State.HIDE)
			{
                this.state = State.SHOW;
				this.backPanel.onDismissed += ShowTransport;
				this.backPanel.Dismiss();
			}
			else
			{
                this.state = State.SHOW;
				ShowTransport();
			}
		}
	}

	public void HideTransportInfo(bool imchs)
	{
        if (this.state == State.HIDE)
            return;

		if (this.slots != null && this.slot >= 0 && this.slot < this.slots.Length)
		{
			if (imchs)
				this.slots[this.slot].TrashIcon();
			else
				this.slots[this.slot].SetIcon(this.slots[this.slot].State, this.slots[this.slot].IsActive, this.slots[this.slot].isDragable, false);
		}

        this.state = State.HIDE;
		this.backPanel.onDismissed += _HID;
		this.backPanel.Dismiss();
		this.buttonPanel.Dismiss();
		this.block.DismissImmediate();
	}

    void ShowTransport()
    {
        this.block.BringInImmediate();
        this.trprice = CalculateRetransportPrice(this.old_item_id, this.item_id);

        this.price.Text    = trprice.ToString();
		this.itemName.Text = IgSingletonClassic<IgLocalization>.instance.GetString(IgDatabase.GetItemNameTag(this.item_id));

        IgIconDesc iconDesc = IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(item_id);
        IgIconsTools.SetupIcon(this.icon, iconDesc);

        this.buttonText.Text = IgSingletonClassic<IgLocalization>.instance.GetString(IgLocTag.GUI_TRANSPORT);

		this.backPanel.BringIn();
        this.buttonPanel.BringIn();
    }
    
    void ConfirmTransport()
    {
        if (IgSingletonClassic<IgPlayerProfile>.instance.money >= this.trprice)
        {
            IgSingletonClassic<IgPlayerProfile>.instance.SpentMoney(this.trprice, IgReasonForSpending.TransferItem);
            IgSingletonClassic<IgPlayerProfile>.instance.SetShopItemToUnit(this.unit.statId, this.item_id, this.slot);
            this.unit.SetItem(this.item_id, this.slot);
            this.unit.Modified();
            this.slots[this.slot].SetIcon(this.item_id, true, this.slots[this.slot].isDragable, false);
      
            this.state = State.HIDE;

            IgSingletonClassic<IgPlayerProfile>.instance.Save();
            this.shopList.UpdateInfo(true, item_id);

            this.backPanel.onDismissed += _HID;
			this.backPanel.Dismiss();
            this.buttonPanel.Dismiss();
			this.block.DismissImmediate();

            SaveGameAfterTransport();

            BrideRiaEvent.Fire(new BrideRiaEvent.ItemTransfer() { item = this.item_id, unit = this.uInfo.id });

            return;
        }
        else
        {
            this.buttonPanel.Dismiss();
            this.downPanel.Dismiss();
			this.block.DismissImmediate();

            this.message.ShowMessage(IgCurrency.Money, null, delegate() 
            { 
                this.ShowTransport();
                this.downPanel.BringIn();
                return;
            });
        }
    }

    void OnBlockInput(ref POINTER_INFO ptr)
    {
        if (ptr.evt != POINTER_INFO.INPUT_EVENT.TAP)
            return;

        if (this.state == State.SHOW)
            this.HideTransportInfo(true);
    }

    int CalculateTransportPrice(IgDatabase.ShopItem _item)
    {
        int price = _item.packs[0].shop_price_coins / _item.packs[0].amount;
        float modA = IgSingletonClassic<IgDatabase>.instance.GetGeneralVariables().mod_transport_a;
        float modB = IgSingletonClassic<IgDatabase>.instance.GetGeneralVariables().mod_transport_b;
            
        IgDatabase.Mission mtn = null;
        if (IgSingletonMonoBehaviour<BrideRia>.isInstantiated)
            mtn = IgSingletonMonoBehaviour<BrideRia>.i.missionParams.mission;
            
        int numMissionInPack = 1;
        if (mtn != null)
        {
            //Найдем номер миссии в паке
            IgDatabase.MissionPack pck = mtn.pack;
            if (pck != null)
            {
                for (int i = 0; i < pck.missions.Length; ++i)
                {
                    if (pck.missions[i].ident == mtn.ident)
                    {
                        numMissionInPack = (i+1);
                        break;
                    }
                }
            }
        }

        int upgradeLevel = 0;
        int monetizationMod = 0;
        IgPlayerProfile.UnitInfo ud = IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(this.unit.statId);
        if (ud != null)
        {
            upgradeLevel = ud.upgrades.UnitUpgradeCap - 1;
            if (upgradeLevel > 3)
                upgradeLevel = 3;
            if (upgradeLevel < 0)
                upgradeLevel = 0;
            
            monetizationMod = CalculateMonetizationModificator(ud.desc.ammunitions);

            if (monetizationMod < 0)
                monetizationMod = 0;
        }

        return Mathf.Max(0, (Mathf.RoundToInt((price * (modA + numMissionInPack * 0.1f) - price * (modB + (upgradeLevel + monetizationMod)*0.1f))*0.01f))*100);
    }

    int CalculateMonetizationModificator(string[] ammunition)
    {
        if (ammunition == null || ammunition.Length == 0)
            return 0;
        
        int modifier = 0;
        for (int i = 0; i < ammunition.Length; ++i)
        {
            IgDatabase.Ammunition ammo = IgSingletonClassic<IgDatabase>.instance.FindAmmunitionById(ammunition[i]);
            if (ammo == null)
                continue;
            
            modifier += ammo.monetization;
        }
        return modifier;
    }
    
    int CalculateRetransportPrice(string _item_old, string _item_new)
    {
        IgDatabase.ShopItem item_new = IgSingletonClassic<IgDatabase>.instance.FindShopItemById(_item_new);
        if (item_new == null)
            return -1;

        int new_item_price = CalculateTransportPrice(item_new);

		IgDatabase.ShopItem item_old = (_item_old != null ? IgSingletonClassic<IgDatabase>.instance.FindShopItemById(_item_old) : null);
        if (item_old == null)
            return new_item_price;

		int factor = (int)(IgSingletonClassic<IgDatabase>.instance.GetGeneralVariables().mod_transport_c - 0.001f * (item_old.packs[0].shop_price_coins - item_new.packs[0].shop_price_coins));
        if (factor < 0)
            return new_item_price;

        return Mathf.Max((int)(new_item_price - new_item_price * factor * 0.01f) / 100 * 100, 0);
    }


	private void _HID()
	{
		if (this.__hid != null)
			this.__hid();
	}

    void SaveGameAfterTransport()
    {
        BrideRia.NeedSaveMission();
    }


#region localization_stuff

    [LocalizationTag]
    IEnumerator LocalizationTags()
    {
        foreach (var item in IgSingletonClassic<IgDatabase>.i.AllShopItems)
            yield return new IgLocalizationTag(IgDatabase.GetItemNameTag(item.id));
    }

#endregion
}
