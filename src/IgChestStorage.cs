/*
 * Runs the chest storage dialog: a row of chest buttons, one per loot slot in the player profile,
 * and a ChestState machine that moves between the storage view, open confirmation,
 * not-enough-money notice, spin animation, open result, remove confirmation and remove result.
 * Each transition hides the current panel group and, in that hide's completion callback, fills the
 * shared title, description, icon and text widgets through SetInformation before showing the next
 * group. Opening a chest spends the price, picks a random item, credits it and empties the slot
 * before the spin even starts; removing only empties the slot. ShowStorage must come first, since
 * UpdateTap and OnBackClick ignore input while hidden, and HideStorage fires the collected onHide
 * callbacks once the base panels finish hiding.
 */
using System;
using UnityEngine;

public class IgChestStorage : MonoBehaviour
{
    /// <summary>
    /// Localization tags for the not-enough-money description; SetInformation picks GEMS_tag when
    /// the price is in gems and COINS_tag for any other currency.
    /// </summary>
    public string COINS_tag;
    public string GEMS_tag;
    public string COINS_BANK_tag;
    public string GEMS_BANK_tag;

    /// <summary>
    /// Set true by ShowStorage before it refreshes the buttons, because UpdateChestInfo and
    /// UpdateTap return early while it is false.
    /// </summary>
    private bool _isShow = false;
    public bool IsShow { get { return _isShow; } private set { _isShow = value; } }

    /// <summary>
    /// Lets ShowStorage run Start early without Unity's own call repeating it; a second run would
    /// instantiate the button prefabs again and double every click subscription.
    /// </summary>
    private bool wasStarted = false;
    /// <summary>
    /// Index of the selected chest button, or -1 for none. UpdateTap ignores a repeat of the
    /// current index, so callers set -1 first whenever the highlight must be redrawn.
    /// </summary>
    int currentChestIndex = -1;

    /// <summary>
    /// Each array is one panel group that is shown or hidden as a unit; every ChestState has its
    /// own group, and basePanels stays up for the whole time the dialog is open.
    /// </summary>
    public UIPanel[] basePanels;
    public UIPanel[] chestStoragePanels;
    public UIPanel[] chestOpenResultPanels;
    public UIPanel[] chestOpenConfirmPanels;
    public UIPanel[] chestRemoveResultPanels;
    public UIPanel[] chestRemoveConfirmPanels;
    public UIPanel[] chestRandomPanels;
    public UIPanel[] noMoneyPanels;

    public GameObject chestButtonPrefab;
    public UIPanel chestButtonsContainer;
    /// <summary>
    /// Element i is bound to profile loot slot i by SetInfo(i), and that index is what its click
    /// reports to UpdateTap.
    /// </summary>
    public ChestButton[] chestButtons;

    public IgGUIInputHelper openChestButton;
    public IgGUIInputHelper openChestConfirmButton;
    public IgGUIInputHelper removeChestButton;
    public IgGUIInputHelper removeChestButtonConfirm;
    public IgGUIInputHelper closeButton;
    public IgGUIInputHelper stopButton;
    public IgGUIInputHelper toshopButton;

    /// <summary>
    /// Plays the spin animation between the OnOpenChest purchase and the result screen.
    /// </summary>
    public IgChestSlotsDialog slots;

    public AudioSource soundOpenChest;
    public AudioSource soundLoseChest;

    /// <summary>
    /// Shared widgets reused by every state; SetInformation rewrites or blanks every one of them on
    /// each transition so nothing stale carries over from the previous screen.
    /// </summary>
    public IgLocalized title;
    public IgLocalized description;

    public IgAutoSetupIcon iconCenter;
    public IgAutoSetupIcon iconCenterSmall;
    public SpriteText coinsTextCenter;

    public IgAutoSetupIcon iconLeft;
    public SpriteText coinsTextLeft;

    public IgAutoSetupIcon iconRight;
    public SpriteText coinsTextRight;

    /// <summary>
    /// STORAGE is the hub: OPENCONF, NOMONEY and REMCONF are entered from it, RANDOM leads to
    /// OPENEND, REMCONF leads to REMEND, and OnBackClick returns every state except RANDOM to
    /// STORAGE.
    /// </summary>
    public enum ChestState
    {
        STORAGE = 0,
        RANDOM = 1,
        OPENCONF = 2,
        OPENEND = 3,
        REMCONF = 4,
        REMEND = 5,
        NOMONEY = 6
    }
    public ChestState currentChestState;


    /// <summary>
    /// Multicast callback collected by ShowStorage and cleared after HideStorage invokes it, so
    /// each caller's callback runs once per show.
    /// </summary>
    Action onHide;

    /// <summary>
    /// One-time setup: builds a button instance for each slot, wires every input to its handler and
    /// starts with all panel groups hidden.
    /// </summary>
    void Start()
    {
        if (wasStarted) return;

        wasStarted = true;

        for (int i = 0; i < chestButtons.Length; i++)
        {
            // The prefab is parented under the placement object of that button, then registered
            // with the container panel before the ChestButton binds its widgets from it.
            GameObject go = Radical.AddChild(chestButtons[i].placement, chestButtonPrefab.transform);
            chestButtonsContainer.AddSubjects(go);
            chestButtons[i].Initialization(go);
            // The click passes the index last given to that button by SetInfo, so UpdateTap only
            // receives slot numbers once UpdateChestInfo has run.
            chestButtons[i].onClick += UpdateTap;
        }

        // Stop (during the spin) and close both go through OnBackClick, which decides from
        // currentChestState whether to end the spin, step back or close.
        stopButton.Clicked += OnBackClick;
        closeButton.Clicked += OnBackClick;
        // Both open buttons share one handler: from STORAGE it may only open the confirmation, and
        // from OPENCONF it performs the purchase.
        openChestButton.Clicked += OnOpenChest;
        openChestConfirmButton.Clicked += OnOpenChest;
        removeChestButton.Clicked += OnRemoveChest;
        removeChestButtonConfirm.Clicked += OnRemoveChest;
        // The to-shop button is destroyed here, so the not-enough-money screen offers no shop
        // link.
        IgSingletonMonoBehaviour<IgGUIManager>.i.DestroyGameObject(toshopButton.gameObject);

        IgGUIManager.SetStatePanels(basePanels, false, true);
        IgGUIManager.SetStatePanels(chestStoragePanels, false, true);
        IgGUIManager.SetStatePanels(chestOpenResultPanels, false, true);
        IgGUIManager.SetStatePanels(chestOpenConfirmPanels, false, true);
        IgGUIManager.SetStatePanels(chestRemoveResultPanels, false, true);
        IgGUIManager.SetStatePanels(chestRemoveConfirmPanels, false, true);
        IgGUIManager.SetStatePanels(chestRandomPanels, false, true);
        IgGUIManager.SetStatePanels(noMoneyPanels, false, true);
    }

    /// <summary>
    /// Rebinds every button to its slot; needed after any open or remove, since those empty a slot
    /// in the profile.
    /// </summary>
    void UpdateChestInfo()
    {
        if (!IsShow) return;

        for (int i = 0; i < chestButtons.Length; i++) chestButtons[i].SetInfo(i);
    }

    /// <summary>
    /// Highlights the tapped chest; out-of-range indices, including the -1 from GetBetterLootIndex
    /// when no loot exists, leave the selection unchanged.
    /// </summary>
    void UpdateTap(int indx)
    {
        if (!IsShow) return;

        if (indx < 0 || indx >= chestButtons.Length) return;
        if (indx == currentChestIndex) return;
        
        currentChestIndex = indx;

        for (int i = 0; i < chestButtons.Length; i++) chestButtons[i].SetTap(i == currentChestIndex);
    }

    /// <summary>
    /// A second call while shown is ignored, so its callback is not added.
    /// </summary>
    public void ShowStorage(Action _onHide)
    {
        if (IsShow) return;
        if (!wasStarted) Start();

        onHide += _onHide;

        IsShow = true;

        currentChestState = ChestState.STORAGE;

        // Buttons must be bound before UpdateTap so the highlight lands on current data.
        UpdateChestInfo();

        // Reset so UpdateTap does not skip the default selection when it equals the index left
        // from the previous session.
        currentChestIndex = -1;
        UpdateTap(IgChestStorageButton.GetBetterLootIndex());

        if (IgSingletonMonoBehaviour<IgBackground>.isInstantiated)
        {
            // OnFadeAction forwards to OnBackClick, so the background callback behaves like the
            // close button.
            IgSingletonMonoBehaviour<IgBackground>.i.Show(this, OnFadeAction);
        }

        IgGUIManager.SetStatePanels(basePanels, true, false);
        IgGUIManager.SetStatePanels(chestStoragePanels, true, false);

        if (IgSingletonMonoBehaviour<IgNotificationUI>.isInstantiated)
        {
            // Notifications and achievement reporting stay off while the dialog is open;
            // HideStorage turns them back on with the same owner.
            IgSingletonMonoBehaviour<IgNotificationUI>.i.Disable(this);
        }

        if (IgSteam.isInstantiated) IgSteam.i.DisableReportAchievements(this);
    }

    /// <summary>
    /// Closes the whole dialog from any state and releases what ShowStorage disabled.
    /// </summary>
    public void HideStorage()
    {
        if (!IsShow) return;

        IsShow = false;


        if (IgSingletonMonoBehaviour<IgBackground>.isInstantiated)
        {
            IgSingletonMonoBehaviour<IgBackground>.i.Hide(this);
        }




        // onHide runs only after the base panels have finished hiding, then is cleared so a later
        // show starts with no leftover callbacks.
        IgGUIManager.SetStatePanels(basePanels, false, false, () =>
        {
            if (onHide != null)
            {
                onHide();
            }
            onHide = null;
        });
        
        IgGUIManager.SetStatePanels(chestStoragePanels, false, false);
        IgGUIManager.SetStatePanels(chestOpenResultPanels, false, false);
        IgGUIManager.SetStatePanels(chestOpenConfirmPanels, false, false);
        IgGUIManager.SetStatePanels(chestRemoveResultPanels, false, false);
        IgGUIManager.SetStatePanels(chestRemoveConfirmPanels, false, false);
        IgGUIManager.SetStatePanels(noMoneyPanels, false, false);

        if (IgSingletonMonoBehaviour<IgNotificationUI>.isInstantiated)
        {
            IgSingletonMonoBehaviour<IgNotificationUI>.i.Enable(this);
        }

        if (IgSteam.isInstantiated) IgSteam.i.EnableReportAchievements(this);
    }

    /// <summary>
    /// Three outcomes: the price cannot be paid, giving NOMONEY; a first press from STORAGE with a
    /// non-Money currency, giving OPENCONF; otherwise the chest is opened, which covers Money
    /// prices from STORAGE and the confirm press from OPENCONF.
    /// </summary>
    void OnOpenChest()
    {
        if (currentChestIndex < 0 || currentChestIndex >= chestButtons.Length) return;
        // Only the storage view and the open confirmation may act here; presses in other states
        // are ignored.
        if (currentChestState != ChestState.STORAGE && currentChestState != ChestState.OPENCONF) return;

        IgCurrencyConverter.Price price = chestButtons[currentChestIndex].price;
        IgDatabase.Loot loot = chestButtons[currentChestIndex].loot;

        // The group to hide depends on where the press came from: the storage view or the
        // confirmation.
        UIPanel[] panelsToHide = (currentChestState == ChestState.STORAGE) ? chestStoragePanels : chestOpenConfirmPanels;

        if (!IgCurrencyConverter.CheckCurrency(price))
        {
            currentChestState = ChestState.NOMONEY;

            IgGUIManager.SetStatePanels(panelsToHide, false, false, () =>
            {
                SetInformation(ChestState.NOMONEY, null, loot, price);
                IgGUIManager.SetStatePanels(noMoneyPanels, true, false);
            });
        }
        else if (currentChestState == ChestState.STORAGE && price.curr != IgCurrency.Money)
        {
            currentChestState = ChestState.OPENCONF;

            IgGUIManager.SetStatePanels(chestStoragePanels, false, false, () =>
            {
                SetInformation(ChestState.OPENCONF, null, loot, price);
                IgGUIManager.SetStatePanels(chestOpenConfirmPanels, true, false);
            });

        }
        else
        {
            // The profile changes all happen here, before the spin: spend, draw, possibly replace
            // the draw for a first opening, credit the reward and empty the slot. Closing mid-spin
            // therefore keeps the result.
            IgCurrencyConverter.SpentCurrency(price, IgReasonForSpending.OpenChest);
            // RANDOM makes the next stop or close press end the spin through OnBackClick rather
            // than step back.
            currentChestState = ChestState.RANDOM;

            IgDatabase.ChestItem ci = loot.GetRandomItem();

            // Passed by reference, so the item shown and credited below may differ from the random
            // draw.
            IgCurrencyConverter.CheckFirstOpenChest(loot.id, ref ci);

            AddChestItemToProfile(ci, loot, currentChestIndex);




            IgGUIManager.SetStatePanels(panelsToHide, false, false, () =>
            {
                // The result widgets are filled now, while the spin runs, so they are ready when
                // OnBackClick swaps the spin panels for the result panels.
                SetInformation(ChestState.OPENEND, ci, loot, price);
                IgGUIManager.SetStatePanels(chestRandomPanels, true, false);

                StartRandom(ci, loot);


                // Close is disabled during the spin, leaving the stop button as the way out;
                // OnBackClick re-enables it.
                IgGUIManager.SetEnableEZGUI(closeButton.gameObject, false);
            });
        }
    }

    /// <summary>
    /// Passes the already chosen item and chest ids, so the spin only displays a result decided in
    /// OnOpenChest.
    /// </summary>
    void StartRandom(IgDatabase.ChestItem chestItem, IgDatabase.Loot loot)
    {
        slots.StandartShow(chestItem.id, loot.id);
    }

    void StopRandom()
    {
        slots.StandartHide();
    }

    /// <summary>
    /// Two presses: the first, from STORAGE, shows the confirmation; the second, in REMCONF,
    /// removes the chest.
    /// </summary>
    void OnRemoveChest()
    {
        if (currentChestIndex < 0 || currentChestIndex >= chestButtons.Length) return;
        if (currentChestState != ChestState.STORAGE && currentChestState != ChestState.REMCONF) return;

        IgDatabase.Loot loot = chestButtons[currentChestIndex].loot;
        IgCurrencyConverter.Price price = chestButtons[currentChestIndex].price;

        if (currentChestState == ChestState.STORAGE)
        {
            currentChestState = ChestState.REMCONF;

            IgGUIManager.SetStatePanels(chestStoragePanels, false, false, () =>
            {
                SetInformation(ChestState.REMCONF, null, loot, price);
                IgGUIManager.SetStatePanels(chestRemoveConfirmPanels, true, false);
            });
        }
        else
        {
            // The drawn item only fills the result screen as what is being given up; nothing is
            // credited to the profile on this path.
            IgDatabase.ChestItem ci = loot.GetRandomItem();
            IgCurrencyConverter.CheckFirstRemoveChest(loot.id, ref ci);

            RemoveLootFromProfile(currentChestIndex);
            currentChestState = ChestState.REMEND;

            IgGUIManager.SetStatePanels(chestRemoveConfirmPanels, false, false, () =>
            {
                SetInformation(ChestState.REMEND, ci, loot, price);
                IgGUIManager.SetStatePanels(chestRemoveResultPanels, true, false);

                IgGUIManager.PlayGUIAudioSource(soundLoseChest);
            });
        }
    }

    /// <summary>
    /// During the spin this ends it and reveals the prepared result with its sound. From any other
    /// state it closes the dialog when in STORAGE or when no loot is left; otherwise it returns to
    /// the storage view.
    /// </summary>
    void OnBackClick()
    {
        if (!IsShow) return;

        if (currentChestState == ChestState.RANDOM)
        {
            StopRandom();
            currentChestState = ChestState.OPENEND;

            IgGUIManager.SetStatePanels(chestRandomPanels, false, false, () =>
            {
                IgGUIManager.SetEnableEZGUI(closeButton.gameObject, true);

                IgGUIManager.SetStatePanels(chestOpenResultPanels, true, false);
                IgGUIManager.PlayGUIAudioSource(soundOpenChest);
            });
        }
        else
        {
            UIPanel[] panelsToHide = null;
            int lootCount = IgSingletonClassic<IgPlayerProfile>.i.GetLootCount();
            // Example: after opening the last chest, the count is 0, so back from the result
            // screen closes the dialog instead of showing an empty row.
            if (lootCount == 0 || currentChestState == ChestState.STORAGE)
            {
                HideStorage();
                return;
            }

            switch (currentChestState)
            {
                case ChestState.NOMONEY: panelsToHide = noMoneyPanels; break;
                case ChestState.OPENCONF: panelsToHide = chestOpenConfirmPanels; break;
                case ChestState.OPENEND: panelsToHide = chestOpenResultPanels; break;
                case ChestState.REMCONF: panelsToHide = chestRemoveConfirmPanels; break;
                case ChestState.REMEND: panelsToHide = chestRemoveResultPanels; break;
                case ChestState.RANDOM:
                    {
                        StopRandom();
                        panelsToHide = chestRandomPanels;
                    }
                    break;
            }

            currentChestState = ChestState.STORAGE;

            IgGUIManager.SetStatePanels(panelsToHide, false, false, () =>
            {
                SetInformation(ChestState.STORAGE, null, null, null);
                // Buttons are rebound because an open or remove has emptied a slot in the profile.
                UpdateChestInfo();

                // If the selected slot is now empty, as after opening the chest in it, selection
                // moves to the best remaining chest, or to none if GetBetterLootIndex finds
                // nothing.
                if (currentChestIndex < 0 
                    || currentChestIndex >= chestButtons.Length 
                    || string.IsNullOrEmpty(IgSingletonClassic<IgPlayerProfile>.i.loot(currentChestIndex))
                    )
                {
                    // Set to -1 so UpdateTap's repeat check cannot skip the new choice.
                    currentChestIndex = -1;
                    UpdateTap(IgChestStorageButton.GetBetterLootIndex());
                }

                IgGUIManager.SetStatePanels(chestStoragePanels, true, false);
            });
        }
    }

    void OnFadeAction()
    {
        OnBackClick();
    }

    /// <summary>
    /// Fills the shared widgets for a state. ci is read only in OPENEND and REMEND, and lo and pr
    /// only in the confirmation, money and result states; STORAGE and RANDOM blank everything, so
    /// null arguments are fine there.
    /// </summary>
    void SetInformation(ChestState st, IgDatabase.ChestItem ci, IgDatabase.Loot lo, IgCurrencyConverter.Price pr)
    {
        switch (st)
        {
            case ChestState.STORAGE:
            case ChestState.RANDOM:
                {
                    title.LocalizeSpace();
                    description.LocalizeSpace();

                    iconLeft.SetupEmptyIcon();
                    iconRight.SetupEmptyIcon();
                    iconCenter.SetupEmptyIcon();
                    iconCenterSmall.SetupEmptyIcon();

                    coinsTextLeft.Text = String.Empty;
                    coinsTextRight.Text = String.Empty;
                    coinsTextCenter.Text = String.Empty;
                }
                break;

            case ChestState.OPENCONF:
            case ChestState.REMCONF:
                {
                    bool isOpenConf = st == ChestState.OPENCONF;

                    title.Localize(isOpenConf ? IgLocTag.GUI_OPEN_CHEST : IgLocTag.GUI_REMOVECHEST);
                    description.Localize(IgDatabase.GetChestDescTag(lo.id));

                    iconLeft.SetupEmptyIcon();
                    iconRight.SetupEmptyIcon();
                    iconCenter.SetupChestIcon(lo.id);
                    // A zero price shows no currency icon and no number, the same as the chest
                    // buttons do.
                    if (pr.price == 0)
                    {
                        iconCenterSmall.SetupEmptyIcon();
                        coinsTextCenter.Text = string.Empty;
                    }
                    else
                    {
                        iconCenterSmall.SetupCurrencyIcon(pr.curr);
                        coinsTextCenter.Text = pr.price.ToString();
                    }

                    coinsTextLeft.Text = String.Empty;
                    coinsTextRight.Text = String.Empty;
                }
                break;

            case ChestState.NOMONEY:
                {
                    title.LocalizeSpace();

                    iconLeft.SetupEmptyIcon();
                    iconRight.SetupEmptyIcon();
                    iconCenterSmall.SetupEmptyIcon();

                    coinsTextLeft.Text = String.Empty;
                    coinsTextRight.Text = String.Empty;

                    if (pr.curr == IgCurrency.Gems)
                    {
                        description.Localize(new IgLocalizationTag(GEMS_tag));
                    }
                    else
                    {
                        description.Localize(new IgLocalizationTag(COINS_tag));
                    }

                    if (pr.curr == IgCurrency.Gems)
                    {
                        iconCenter.SetupIcon("GEMS_SMALL");
                    }
                    else
                    {
                        iconCenter.SetupIcon(GetCoinsTag(pr.price));
                    }
                    // Shows the shortfall: for a price of 500 and a balance of 320 the text is
                    // 180.
                    coinsTextCenter.Text = (pr.price - IgSingletonClassic<IgPlayerProfile>.i.GetCurrency(pr.curr)).ToString();
                }
                break;

            case ChestState.OPENEND:
            case ChestState.REMEND:
                {
                    bool isOpenEnd = st == ChestState.OPENEND;

                    int chestCoins = IgSingletonClassic<IgDatabase>.i.GetChestCoins(ci, lo);
                    string chestItem = IgSingletonClassic<IgDatabase>.i.GetChestItem(ci, lo);

                    // An unrecognized type falls through to the COINS layout through the default
                    // label.
                    IgDatabase.LootChestType lootChestType = IgSingletonClassic<IgDatabase>.instance.CalculateLootChestType(ci.id);
                    switch (lootChestType)
                    {
                        default:
                        case IgDatabase.LootChestType.COINS:
                            {
                                iconCenter.SetupIcon(GetCoinsTag(chestCoins));
                                // The "+ " prefix marks a gain and appears only when opening; the
                                // remove screen shows the bare amount being lost.
                                coinsTextCenter.Text = (isOpenEnd ? "+ " : string.Empty) + chestCoins.ToString();

                                title.Localize(isOpenEnd ? IgLocTag.GUI_OPENCHEST_COINS_TITLE : IgLocTag.GUI_REMOVECHEST);
                                description.Localize(isOpenEnd ? IgLocTag.GUI_OPENCHEST_COINS : IgLocTag.GUI_REMOVECHEST_COINS);

                                iconLeft.SetupEmptyIcon();
                                iconRight.SetupEmptyIcon();
                                iconCenterSmall.SetupEmptyIcon();

                                coinsTextLeft.Text = String.Empty;
                                coinsTextRight.Text = String.Empty;
                            }
                            break;

                        case IgDatabase.LootChestType.GEMS:
                            {
                                iconCenter.SetupIcon("GEMS_SMALL");
                                int gemsCount = 0;

                                // The gem amount comes from general variables per chest id,
                                // computed the same way AddChestItemToProfile credits it; any
                                // other id shows 0.
                                switch(lo.id)
                                {
                                    case "chest_green":
                                        {
                                            gemsCount = IgSingletonClassic<IgDatabase>.i.GetGeneralVariables().chest_green_gems;
                                            break;
                                        }

                                    case "chest_gold":
                                        {
                                            gemsCount = IgSingletonClassic<IgDatabase>.i.GetGeneralVariables().chest_gold_gems;
                                            break;
                                        }
                                }

                                coinsTextCenter.Text = (isOpenEnd ? "+ " : string.Empty) + gemsCount;
                                


                                title.Localize(isOpenEnd ? IgLocTag.GUI_OPENCHEST_GEMS_TITLE : IgLocTag.GUI_REMOVECHEST);
                                description.Localize(isOpenEnd ? IgLocTag.GUI_OPENCHEST_GEMS : IgLocTag.GUI_REMOVECHEST_GEMS);

                                iconLeft.SetupEmptyIcon();
                                iconRight.SetupEmptyIcon();
                                iconCenterSmall.SetupEmptyIcon();

                                coinsTextLeft.Text = String.Empty;
                                coinsTextRight.Text = String.Empty;
                            }
                            break;

                        case IgDatabase.LootChestType.ITEM:
                            {
                                iconCenter.SetupIcon(chestItem);
                                coinsTextCenter.Text = string.Empty;

                                title.Localize(isOpenEnd ? IgDatabase.GetItemNameTag(chestItem) : IgLocTag.GUI_REMOVECHEST);
                                description.Localize(isOpenEnd ? IgLocTag.GUI_OPENCHEST_ITEM : IgLocTag.GUI_REMOVECHEST_ITEM);

                                // When opening, the description ends up as the item's name tag,
                                // replacing the one set just above.
                                if (isOpenEnd)
                                {
                                    description.Localize(IgDatabase.GetItemNameTag(chestItem));
                                }
                                else
                                {
                                    string s = IgSingletonClassic<IgLocalization>.i.GetString(IgLocTag.GUI_REMOVECHEST_ITEM);
                                    // The localized remove text takes the localized item name as
                                    // its {0} argument.
                                    s = string.Format(s, IgSingletonClassic<IgLocalization>.i.GetString(IgDatabase.GetItemNameTag(chestItem)));
                                    description.SetText(s);
                                }

                                iconLeft.SetupEmptyIcon();
                                iconRight.SetupEmptyIcon();
                                iconCenterSmall.SetupEmptyIcon();

                                coinsTextLeft.Text = String.Empty;
                                coinsTextRight.Text = String.Empty;
                            }
                            break;

                        // Item together with coins: the item goes in the left slot and the coins
                        // in the right, and the center slot is cleared.
                        case IgDatabase.LootChestType.C_ITEM:
                            {
                                iconLeft.SetupIcon(chestItem);
                                coinsTextLeft.Text = string.Empty;

                                iconRight.SetupIcon(GetCoinsTag(chestCoins));
                                coinsTextRight.Text = (isOpenEnd ? "+ " : string.Empty) + chestCoins.ToString();

                                title.Localize(isOpenEnd ? IgDatabase.GetItemNameTag(chestItem) : IgLocTag.GUI_REMOVECHEST);
                                if (isOpenEnd)
                                {
                                    description.Localize(IgLocTag.GUI_OPENCHEST_C_ITEM);
                                }
                                else
                                {
                                    string s = IgSingletonClassic<IgLocalization>.i.GetString(IgLocTag.GUI_REMOVECHEST_C_ITEM);
                                    s = string.Format(s, IgSingletonClassic<IgLocalization>.i.GetString(IgDatabase.GetItemNameTag(chestItem)));
                                    description.SetText(s);
                                }

                                iconCenter.SetupEmptyIcon();
                                coinsTextCenter.Text = string.Empty;

                                iconCenterSmall.SetupEmptyIcon();
                            }
                            break;
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Picks the coin icon size from the amount: up to 10000 gives COINS_SMALL, up to 20000
    /// COINS_MED, up to 30000 COINS_LARGE, and anything larger COINS_XL. For example 25000 gives
    /// COINS_LARGE, and 0 or a negative amount gives COINS_SMALL.
    /// </summary>
    public static string GetCoinsTag(int count)
    {
        if (count <= 10000) return "COINS_SMALL";
        if (count <= 20000) return "COINS_MED";        
        if (count <= 30000) return "COINS_LARGE";
        if (count <= 60000) return "COINS_XL";
        return "COINS_XL";
    }

    /// <summary>
    /// Credits the reward by chest type, reports the opening and then empties slot indx.
    /// </summary>
    public static void AddChestItemToProfile(IgDatabase.ChestItem ci, IgDatabase.Loot lo, int indx)
    {
        int chestCoins = IgSingletonClassic<IgDatabase>.i.GetChestCoins(ci, lo);
        string chestItem = IgSingletonClassic<IgDatabase>.i.GetChestItem(ci, lo);

        IgDatabase.LootChestType lootChestType = IgSingletonClassic<IgDatabase>.i.CalculateLootChestType(ci.id);
        switch (lootChestType)
        {
            default:
            case IgDatabase.LootChestType.COINS:
                {
                    IgSingletonClassic<IgPlayerProfile>.i.AddMoney(chestCoins);
                }
                break;

            case IgDatabase.LootChestType.GEMS:
                {
                    int gemsCount = 0;

                    // Same per-chest gem lookup as in SetInformation, so the credited amount
                    // matches the displayed one; ids other than the two listed credit 0.
                    switch (lo.id)
                    {
                        case "chest_green":
                            {
                                gemsCount = IgSingletonClassic<IgDatabase>.i.GetGeneralVariables().chest_green_gems;
                                break;
                            }

                        case "chest_gold":
                            {
                                gemsCount = IgSingletonClassic<IgDatabase>.i.GetGeneralVariables().chest_gold_gems;
                                break;
                            }
                    }
                    
                    IgSingletonClassic<IgPlayerProfile>.instance.AddGems(gemsCount);
                }
                break;

            case IgDatabase.LootChestType.ITEM:
                {
                    IgSingletonClassic<IgPlayerProfile>.instance.AddShopItem(chestItem);
                }
                break;

            case IgDatabase.LootChestType.C_ITEM:
                {
                    IgSingletonClassic<IgPlayerProfile>.instance.AddShopItem(chestItem);
                    IgSingletonClassic<IgPlayerProfile>.instance.AddMoney(chestCoins);
                }
                break;
        }

        // The event reads the slot's loot id, so it must fire before RemoveLoot empties that slot.
        BrideRiaEvent.Fire(new BrideRiaEvent.ChestOpen
        {
            id = IgSingletonClassic<IgPlayerProfile>.i.loot(indx),
            lootId = lo.id,
            money = chestCoins,
            item = chestItem
        }
        );

        IgSingletonClassic<IgPlayerProfile>.i.RemoveLoot(indx);
    }

    /// <summary>
    /// Reports the loss and then empties the slot; the order matters for the same reason as in
    /// AddChestItemToProfile.
    /// </summary>
    public static void RemoveLootFromProfile(int indx)
    {
        BrideRiaEvent.Fire(new BrideRiaEvent.ChestLoss
        {
            id = IgSingletonClassic<IgPlayerProfile>.i.loot(indx),
            removed = true
        }
        );

        IgSingletonClassic<IgPlayerProfile>.instance.RemoveLoot(indx);
    }

    [Serializable]
    [ComponentsAllToGet]
    public class ChestButton : IgPrefabClassConstructor
    {
        public GameObject placement;
        IgGUIInputHelper button;
        IgLocalized chestName;
        IgAutoSetupIcon chestIcon;
        IgAutoSetupIcon currIcon;
        SpriteText priseText;
        [GameObjectToGet]
        GameObject noChestObject;

        [HideInInspector]
        public IgCurrencyConverter.Price price;

        [HideInInspector]
        public IgDatabase.Loot loot;

        /// <summary>
        /// Stays -1 until SetInfo runs, and UpdateTap rejects -1, so clicks before binding do
        /// nothing.
        /// </summary>
        int _ind = -1;

        public Action<int> onClick;

        public override bool Initialization(GameObject parent)
        {
            bool b = base.Initialization(parent);

            button.Clicked += () =>
            {
                if (onClick != null) onClick(_ind);
            };

            return b;
        }

        /// <summary>
        /// For an empty slot, blocks the button, blanks the name, shows the no-chest marker and
        /// sets loot and price to null. Otherwise it looks up the loot and its open price.
        /// </summary>
        public void SetInfo(int ind)
        {
            _ind = ind;

            string lootId = IgSingletonClassic<IgPlayerProfile>.i.loot(ind);
            bool has = !string.IsNullOrEmpty(lootId);

            button.block = !has;
            chestName.Localize(has ? IgDatabase.GetChestNameTag(lootId) : IgLocalizationTag.space);
            IgGUIManager.SetEnableEZGUI(noChestObject, !has);
            chestIcon.SetupChestIcon(has ? lootId : IgAutoSetupIcon.empty_tag);

            loot = has ? IgSingletonClassic<IgDatabase>.i.GetLootByIndex(lootId) : null;
            price = has ? IgCurrencyConverter.GetChestOpenPrice(loot) : null;
                    
            // A null price means an empty slot, and a zero price means the chest is free to open;
            // both show no currency.
            if ((price == null) || (price.price == 0))
            {
                currIcon.SetupEmptyIcon();
                priseText.Text = String.Empty;
            }
            else
            {
                currIcon.SetupCurrencyIcon(price.curr);
                priseText.Text = price.price.ToString();
            }
        }

        public void SetTap(bool tap)
        {
            button.Tap = tap;
        }
    }
}
