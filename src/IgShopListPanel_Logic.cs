/*
 * Runs a tabbed shop panel with scroll lists for shop items (all or owned), weapons and bodies
 * (all or equipped), plus a loot list that Start removes. StandartShow sets the active list and
 * the unit, then UpdateInfo rebuilds every list through UpdateList, which sizes the buttons with
 * Resize or ResizeAmmunition. UpdateInfo then picks an item through ClickButton, which reports the
 * choice through TapCallBack and DropToUnit. Tab and filter clicks go through ChangeState, which
 * dismisses the old panel and brings in the new one. Purchase events are queued in effects, and
 * LateUpdate handles one per frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class IgShopListPanel_Logic : MonoBehaviour
{
    /// <summary>
    /// Each value names one list. The _ALL and _IS pairs share a tab and differ by filter. _ALL
    /// lists show what can be bought. _IS lists show what is owned or, for ammunition, what has
    /// been bought for the unit.
    /// </summary>
    public enum ShopListState
    {
        LOOT = 0,
        ITEMS_IS,
        ITEMS_ALL,
        WEAPONS_IS,
        WEAPONS_ALL,
        BODIES_IS,
        BODIES_ALL,
    }

    /// <summary>
    /// Raised when an item becomes the selection. freeList is true when the list it came from has
    /// nothing in it, and _state is the list it was picked in.
    /// </summary>
    public delegate void TapShopItemDelegate(string id, bool byUser, bool freeList, ShopListState _state);
    public delegate void ClickShopItemDelegate(string id, bool byUser);
    /// <summary>
    /// Returns whether the drop at the pointer was handled; DropButton is the handler set on every
    /// button this panel creates.
    /// </summary>
    public delegate bool DropShopItemDelegate(string id, POINTER_INFO ptr);
    public delegate void DropToSlotDelegate(int index, string id);
    public delegate void DropToUnitDelegate(string id);
    public delegate void OnRestoreUnitAmmunitionDelegate(IgUnit unit);

    public GameObject prefabDoubleComponent;
    public GameObject prefabShopItem;
    public GameObject prefabWeaponItem;
    public GameObject prefabBodyItem;

    /// <summary>
    /// Panels switched together on show and hide through IgGUIManager.SetStatePanels. Start removes
    /// the loot tab's panel from this array.
    /// </summary>
    public UIPanel[] panels;

    IgGuideDialog.ScrollArrows scrollArrowsShop;
    IgGuideDialog.ScrollArrows scrollArrowsInventory;

    /// <summary>
    /// Set by the owner of the panel. Every selection path checks it for null before raising it.
    /// </summary>
    public TapShopItemDelegate TapCallBack;

    /// <summary>
    /// Guards Start so it runs once. The public entry points call Start themselves if Unity has not
    /// yet done so.
    /// </summary>
    private bool wasStarted = false;

    /// <summary>
    /// Per-list settings and state. Several ListState entries may share a tabButton or
    /// filterButton; TabClick, FilterClick and ChangeState compare these by reference to work out
    /// which list a button switches to.
    /// </summary>
    [Serializable]
    public class ListState
    {
        public IgGUIInputHelper tabButton; 
        public IgGUIInputHelper filterButton;
        /// <summary>
        /// Index into blist of the tapped button, or -1 for none. For the LOOT list it is a loot
        /// slot index instead.
        /// </summary>
        [HideInInspector]
        public int selected = -1;
        public ShopListState state;
        public UIPanel panel;
        public UIScrollList slist;
        /// <summary>
        /// Buttons built by Resize or ResizeAmmunition. It stays null until UpdateList first fills
        /// the list, and an ammunition list stays null while unit is null.
        /// </summary>
        [HideInInspector]
        public List<ShopItemButton> blist;
        public GameObject newModificator;
        public GameObject noItemsObject;
        public GameObject closeObject;

        /// <summary>
        /// Spawns the buy effect under this list's panel and plays the animation of the filter
        /// button, falling back to the tab button when the filter has none. The effect is placed at
        /// the button's x and y, 5 units past the scroll list camera on z.
        /// </summary>
        public void PlayBuyEffect()
        {
            GameObject obj = IgUtils.InstantiatePrefab("Prefabs/FX/GUIEffects/GUI_FX_Skill_buyitem", "BuyItemEffect", this.panel.gameObject, true);
            if (obj == null) return;
            Animation anim1 = IgGUIManager.GetComponent<Animation>(tabButton.gameObject);
            Animation anim2 = IgGUIManager.GetComponent<Animation>(filterButton.gameObject);
            if (anim2 != null)
            {
                float z = slist.renderCamera.gameObject.transform.position.z + 5.0f;
                obj.transform.position = new Vector3(filterButton.gameObject.transform.position.x, filterButton.gameObject.transform.position.y, z);
                anim2.Play();
            }
            else if (anim1 != null)
            {
                float z = slist.renderCamera.gameObject.transform.position.z + 5.0f;
                obj.transform.position = new Vector3(tabButton.gameObject.transform.position.x, tabButton.gameObject.transform.position.y, z);
                anim1.Play();
            }
        }
    }
    /// <summary>
    /// After Start, this holds no entry for the first LOOT list that was found. Lookups by state
    /// take the first match.
    /// </summary>
    public ListState[] listStates;

    /// <summary>
    /// Enabled only while the LOOT list is shown (see ChangeState); disabled again on Start and on
    /// hide.
    /// </summary>
    public GameObject tapDownBack;

    /// <summary>
    /// The list shown or last shown. Start and StandartHide reset it to ITEMS_ALL, and ChangeState
    /// is the place that moves it between lists while the panel is shown.
    /// </summary>
    private ShopListState state;
    public ShopListState currentState
    {
        get { return state; }
    }

    public GameObject dialogleft_place;

    private bool isShow = false;

    public GameObject arrow_back_place;

    /// <summary>
    /// Like GetAnySelectedItem, but returns empty while the LOOT list is current.
    /// </summary>
    public string GetSelectedItem()
    {
        if (currentState == ShopListState.LOOT) return string.Empty;
        return GetAnySelectedItem();
    }
    /// <summary>
    /// For item and ammunition lists this returns the id of the selected button, or empty when
    /// nothing valid is selected. For LOOT it returns the selected slot index as text, and only
    /// when that profile slot holds loot; for example, selected 2 with loot in slot 2 gives "2".
    /// </summary>
    public string GetAnySelectedItem()
    {
        ListState ls = FindListState(currentState);
        if (ls == null) return string.Empty;
        if (ls.state != ShopListState.LOOT)
        {
            if (ls.blist != null && ls.blist.Count > 0 && ls.selected >= 0 && ls.selected < ls.blist.Count)
            {
                return ls.blist[ls.selected].id;
            }
        }
        else
        {
            if (!String.IsNullOrEmpty(IgSingletonClassic<IgPlayerProfile>.instance.loot(ls.selected)))
            {
                return ls.selected.ToString();
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// The unit the ammunition lists are filtered for and that badges and equipped selections read.
    /// It is set only by StandartShow, so the ammunition branches need StandartShow to have run
    /// first.
    /// </summary>
    IgUnit unit;

    /// <summary>
    /// Refreshes the profile's shop list for both false and true, the same flag the profile calls
    /// elsewhere take for shop items and ammunition.
    /// </summary>
    private void UpdateShopStatus()
    {
        IgSingletonClassic<IgPlayerProfile>.instance.UpdateShopListForMissionProgress(false);
        IgSingletonClassic<IgPlayerProfile>.instance.UpdateShopListForMissionProgress(true);
    }
    
    public void Start()
    {
        if (wasStarted) return;

        wasStarted = true;

        // Only the first LOOT entry is removed: its panel is dismissed, its tab's UIPanel leaves
        // panels, its tab object is destroyed after 1 second, and the entry leaves listStates.
        // From then on, lookups for LOOT find nothing.
        int lidx = Array.FindIndex(listStates, (obj) => { return obj.state == ShopListState.LOOT; });
        if (lidx != -1)
        {
            var lootState = listStates[lidx];
            if (lootState.panel != null)
                lootState.panel.DismissImmediate();

            if (lootState.tabButton != null)
                IgUtils.ArrayRemove(ref panels, lootState.tabButton.gameObject.GetComponentIfExist<UIPanel>());
            IgSingletonMonoBehaviour<IgGUIManager>.i.DestroyGameObject(lootState.tabButton.gameObject, 1f);


            IgUtils.ArrayRemoveAt(ref listStates, lidx);
        }

        state = ShopListState.ITEMS_ALL;

        UpdateShopStatus();

        // UpdateInfo returns early unless isShow is set, so the flag is raised just long enough to
        // build the lists once with no unit. The ammunition lists return from UpdateList before
        // being filled at this point.
        isShow = true;
        UpdateInfo(true, string.Empty); 
        isShow = false;

        for (int i=0; i<listStates.Length; ++i)
        {
            if (listStates[i].tabButton != null)
            {
                listStates[i].tabButton.Tap = true;
                // A C# for loop shares one variable across iterations, so each handler copies i
                // into its own descrIndex; without that, every handler would read
                // listStates.Length and go out of range.
                int descrIndex = i;
                listStates[i].tabButton.Clicked += () => { TabClick(listStates[descrIndex].tabButton); };
            }
            if (listStates[i].filterButton != null)
            {
                listStates[i].filterButton.Tap = true;
                int descrIndex = i;
                listStates[i].filterButton.Clicked += () => { FilterClick(listStates[descrIndex].filterButton); };
            }
            // Every scroll list is registered with the GUI manager and every list panel starts
            // dismissed; ChangeState brings the chosen one in later.
            IgSingletonMonoBehaviour<IgGUIManager>.instance.AddScroll(listStates[i].slist);

            if (listStates[i].panel != null)
            {
                listStates[i].panel.DismissImmediate();
            }
        }

        // Paired with RmHandler in OnDestroy. Events arriving while the panel is hidden are
        // dropped in ShowPlusItemEffect.
        BrideRiaEvent.AddHandler(ShowPlusItemEffect);

        IgGUIManager.SetStatePanels(panels, false, true);
        IgGUIManager.SetEnableEZGUI(tapDownBack, false);
    }

    /// <summary>
    /// Rebuilds all lists, shows only the current list's panel, then selects an item in the current
    /// list. def asks for the first new item in the item lists. id is the item to pick, or empty to
    /// fall back to the list's own choice. Nothing happens while the panel is hidden.
    /// </summary>
    public void UpdateInfo(bool def, string id)
    {
        if (!wasStarted)
            Start();

        if (!isShow)
            return;
        for (int i=0; i<listStates.Length; ++i)
        {
            // Every list is rebuilt, not only the current one, so the badges and tab locks of the
            // other tabs stay up to date.
            UpdateList(listStates[i]);
            bool act = (currentState == listStates[i].state);
            IgGUIManager.SetStatePanel(listStates[i].panel, act, !act);
        }

        IgGUIManager.SetStatePanels(panels, true, false);

        ListState ls = Array.Find(listStates, (obj) =>
        {
            return obj.state == currentState;
        });
        if (ls == null) return;

        switch (currentState)
        {
            case ShopListState.ITEMS_ALL:

                // With def set and new items in the profile, the first new item is picked in place
                // of id, so opening the shop lands on something unseen.
                if (def && IgSingletonClassic<IgPlayerProfile>.instance.NewViewShopItemsExist(false))
                {
                    ClickButton(IgSingletonClassic<IgPlayerProfile>.instance.GetFirstNewViewShopItem(false), false);
                }
                else
                {
                    ClickButton(id, false);
                }
                break;
            case ShopListState.ITEMS_IS:

                if (def && IgSingletonClassic<IgPlayerProfile>.instance.NewEquipShopItemsExist(false))
                {
                    ClickButton(IgSingletonClassic<IgPlayerProfile>.instance.GetFirstNewEquipShopItem(false), false);
                }
                else
                {
                    ClickButton(id, false);
                }
                break;
            case ShopListState.BODIES_ALL:

                // The _ALL ammunition lists drop their old selection, so an empty id leaves
                // nothing selected there.
                ls.selected = -1;
                ClickButton(id, false);
                break;
            case ShopListState.WEAPONS_ALL:

                ls.selected = -1;
                ClickButton(id, false);
                break;
            case ShopListState.BODIES_IS:

                ls.selected = -1;
                // With no id given, the equipped lists select whatever the unit currently has on
                // in that slot.
                ClickButton(string.IsNullOrEmpty(id)?unit.GetDescAmmunition(IgDatabase.Ammunition.AmmunitionType.BODY):id, false);
                break;
            case ShopListState.WEAPONS_IS:

                ls.selected = -1;
                ClickButton(string.IsNullOrEmpty(id) ? unit.GetDescAmmunition(IgDatabase.Ammunition.AmmunitionType.WEAPON) : id, false);
                break;
            case ShopListState.LOOT:

                if (!string.IsNullOrEmpty(id))
                {
                    // A non-numeric id leaves the previous slot index selected. ChestClickFunction
                    // then falls back to the first filled slot when that index is -1.
                    try
                    {
                        ls.selected = int.Parse(id);
                    }
                    catch
                    {

                    }
                }

                ChestClickFunction(ls.selected);
                break;
        }
        UpdateModificators();
    }

    /// <summary>
    /// Decides whether the list's tab is locked and fills blist with the matching entries. Item
    /// lists hold two buttons per scroll row, and ammunition lists hold one.
    /// </summary>
    private void UpdateList(ListState ls)
    {
        bool ammAction = (ls.state == ShopListState.WEAPONS_ALL || ls.state == ShopListState.WEAPONS_IS || ls.state == ShopListState.BODIES_ALL || ls.state == ShopListState.BODIES_IS);
        bool isGameAction = IgSingletonMonoBehaviour<BrideRia>.isInstantiated;
        // The flag is true while the TUTOR mission pack is not completed, despite its name.
        bool missionTutorialCompleted = !IgSingletonClassic<IgPlayerProfile>.i.IsMissionPackGeneralCompleted(IgDatabase.MissionPack.Ident.TUTOR);

        bool isTutorial = IsTutorial();
        // && binds tighter than ||, so this reads isTutorial || (ammAction && (isGameAction ||
        // missionTutorialCompleted)). A tutorial mission locks every tab, while the ammunition
        // tabs also lock while the BrideRia singleton exists or the TUTOR pack is unfinished.
        if (isTutorial || ammAction && (isGameAction || missionTutorialCompleted))
        {
            ls.tabButton.Lock = true;
        }
        else
        {
            ls.tabButton.Lock = false;

            // When the tab is unlocked, its closeObject is destroyed unless it carries the tag
            // "DEST".
            if (ls.closeObject != null && ls.closeObject.tag != "DEST")
            {
                IgSingletonMonoBehaviour<IgGUIManager>.instance.DestroyGameObject(ls.closeObject, 0f);
            }
        }

        switch (ls.state)
        {
            case ShopListState.ITEMS_IS:
            case ShopListState.ITEMS_ALL: 
                {
                    List<IgDatabase.ShopItem> blist = new List<IgDatabase.ShopItem>();
                    List<IgDatabase.ShopItem> shopItemList = IgSingletonClassic<IgDatabase>.instance.AllShopItems;

                    for (int i = 0; i < shopItemList.Count; ++i)
                    {
                        bool isok = false;
                        if (ls.state == ShopListState.ITEMS_ALL)
                        {
                            // ITEMS_ALL keeps items flagged buy that the profile lets the player
                            // view. ITEMS_IS keeps items with a count above zero.
                            isok = shopItemList[i].buy && IgSingletonClassic<IgPlayerProfile>.instance.IsViewShopItem(shopItemList[i].id, false);
                        }
                        else
                        {
                            isok = IgSingletonClassic<IgPlayerProfile>.instance.GetShopItemCount(shopItemList[i].id) > 0;
                        }

                        if (isok)
                        {
                            blist.Add(shopItemList[i]);
                        }
                    }

                    Resize(ls.slist, ref ls.blist, blist.Count);

                    for (int i = 0; i < ls.blist.Count; ++i)
                    {
                        // The position passed is the row, i / 2, because each row holds two items;
                        // for example, item 5 sits in row 2. ClickButton and ScrollToItem scroll
                        // by that row number.
                        ls.blist[i].SetInfo(blist[i].id, i / 2, ls.state == ShopListState.ITEMS_IS, unit);
                    }

                    if (ls.noItemsObject != null)
                    {
                        ls.noItemsObject.SetRenderableRecursively(blist.Count == 0);
                    }

                    break;
                }
            case ShopListState.LOOT: break;
            case ShopListState.WEAPONS_IS:
            case ShopListState.WEAPONS_ALL:
            case ShopListState.BODIES_IS:
            case ShopListState.BODIES_ALL:
                {
                    // Without a unit, blist is left as it was, which is null on the first build.
                    if (unit == null) return;

                    List<IgDatabase.Ammunition> blist = new List<IgDatabase.Ammunition>();

                    // equip marks the _IS lists. atm is the type mask the entries must match: BODY
                    // for the body lists and WEAPON_ALL for the weapon lists.
                    bool equip = ls.state == ShopListState.BODIES_IS || ls.state == ShopListState.WEAPONS_IS;
                    var atm = (ls.state == ShopListState.BODIES_ALL || ls.state == ShopListState.BODIES_IS ? IgDatabase.Ammunition.AmmunitionTypeMask.BODY : IgDatabase.Ammunition.AmmunitionTypeMask.WEAPON_ALL);

                    // A locked tab leaves blist empty, so ResizeAmmunition below removes all of
                    // its buttons.
                    if (!ls.tabButton.Lock)
                    {
                        IgDatabase.Ammunition[] ammunitionList = IgSingletonClassic<IgDatabase>.instance.ammunitions;

                        for (int i = 0; i < ammunitionList.Length; ++i)
                        {
                            if (!ammunitionList[i].CheckType(atm)) continue;
                            // Child-branch entries are skipped here and reached only through the
                            // child chain of a bought root below.
                            if (ammunitionList[i].childBranch) continue;
                            if (!ammunitionList[i].IsAvailable()) continue;
                            if (!IgSingletonClassic<IgPlayerProfile>.instance.IsViewShopItem(ammunitionList[i].id, true)) continue;
                            if (!ammunitionList[i].IsAmmunitionFor(unit.statId)) continue;

                            bool wa = IgSingletonClassic<IgPlayerProfile>.instance.AmmunitionWasBuyed(ammunitionList[i].id);

                            // An entry goes to the _IS list when it was bought and to the _ALL
                            // list when it was not, so the two lists never share an entry.
                            if (equip == wa)
                            {

                                blist.Add(ammunitionList[i]);
                            }

                            // Only a bought root opens its chain. Each entry in it must suit the
                            // unit, be viewable and be available, and it is split by the same
                            // bought test. For example, with the root bought and its first child
                            // not bought, the root lands in WEAPONS_IS and the child in
                            // WEAPONS_ALL.
                            if (!wa) continue;

                            IgDatabase.Ammunition b = ammunitionList[i].child;
                            while (b != null)
                            {
                                if (!b.IsAmmunitionFor(unit.statId))
                                {
                                    b = b.next;
                                    continue;
                                }
                                if (IgSingletonClassic<IgPlayerProfile>.instance.IsViewShopItem(b.id, true) && b.IsAvailable())
                                {
                                    if (equip == IgSingletonClassic<IgPlayerProfile>.instance.AmmunitionWasBuyed(b.id))
                                    {
                                        blist.Add(b);
                                    }
                                }
                                b = b.next;
                            }
                        }

                    }

                    // The body prefab is used for BODY masks and the weapon prefab for everything
                    // else. The position passed below is i, since each row holds one button.
                    ResizeAmmunition(ls.slist, ref ls.blist, blist.Count, (atm & IgDatabase.Ammunition.AmmunitionTypeMask.BODY) != 0 ? prefabBodyItem : prefabWeaponItem);

                    for (int i = 0; i < ls.blist.Count; ++i)
                    {
                        ls.blist[i].SetInfo(blist[i].id, i, equip, unit);
                    }

                    if (ls.noItemsObject != null)
                    {
                        ls.noItemsObject.SetRenderableRecursively(blist.Count == 0);
                    }

                    break;
                }
        }
    }

    /// <summary>
    /// Resolves id against the current list, raises TapCallBack, and marks the matching button as
    /// tapped. byUser is true when the player clicked. An empty or unknown id falls back to the
    /// existing selection, and the item lists then fall back to their first button. For example, an
    /// empty id with selected -1 in ITEMS_ALL picks blist[0] at row 0.
    /// </summary>
    void ClickButton(string id, bool byUser)
    {
        if (state == ShopListState.LOOT)
        {
            // In LOOT no item id is resolved; the callback only learns whether any loot remains.
            if (TapCallBack != null)
                TapCallBack(string.Empty, byUser, IgSingletonClassic<IgPlayerProfile>.instance.GetLootCount() == 0, ShopListState.LOOT);
            return;
        }
        ListState ls = FindListState(state);
        if (ls == null) return;
        int position = -1;
        if (string.IsNullOrEmpty(id))
        {
            if (ls.selected >= 0 && ls.selected < ls.blist.Count)
            {
                id = ls.blist[ls.selected].id;
                position = ls.blist[ls.selected].Position;
            }
            else
            {
                id = string.Empty;
            }
        }
        else
        {
            int index = ls.blist.FindIndex((obj) => { return obj.id == id; });
            if (index != -1)
            {
                id = ls.blist[index].id;
                position = ls.blist[index].Position;
                ls.selected = index;
            }
            else
            {
                if (ls.selected >= 0 && ls.selected < ls.blist.Count)
                {
                    id = ls.blist[ls.selected].id;
                    position = ls.blist[ls.selected].Position;
                }
                else
                {
                    id = string.Empty;
                }
            }
        }
        if (string.IsNullOrEmpty(id))
        {
            if (state == ShopListState.ITEMS_IS || state == ShopListState.ITEMS_ALL)
            {
                if (ls.blist != null && ls.blist.Count > 0)
                {
                    id = ls.blist[0].id;
                    position = 0;
                }
            }
        }
        if (TapCallBack != null) TapCallBack(id, byUser, IsFreeList(ls), ls.state);
        // When the resolved id is an ammunition entry, it is also passed to DropToUnit, just as
        // dropping it on the unit would.
        if (!string.IsNullOrEmpty(id) && DropToUnit != null && IgSingletonClassic<IgDatabase>.instance.FindAmmunitionById(id) != null) DropToUnit(id);
        // SetListItemTapState rewrites selected to the index of the resolved id, or to -1 when
        // nothing matched.
        SetListItemTapState(ls, id);
        if (byUser) UpdateModificators();

        if (position >= 0)
        {
            // A panel that is not active scrolls instantly. A panel still moving defers the scroll
            // to its onBroughtIn event, because scrolling during the transition would act on the
            // wrong layout.
            float tim = Util.IsActiveSafe(ls.panel.gameObject)?ls.slist.positionEaseDuration:0f;
            if (ls.panel.IsTransitioning)
            {
                ls.panel.onBroughtIn += ()=>{
                    ls.slist.ScrollToItem(position, tim);
                };
            }
            else
            {
                ls.slist.ScrollToItem(position, tim);
            }

            OnScrollToItem(ls.slist);
        }
    }

    /// <summary>
    /// Returns the first list with state s, or null when there are no lists or none match, for
    /// example LOOT after Start.
    /// </summary>
    ListState FindListState(ShopListState s)
    {
        if (listStates == null || listStates.Length == 0)
            return null;
        return Array.Find(listStates, (obj) => { return obj.state == s; });
    }

    /// <summary>
    /// Like FindListState for the current state, but also returns null when the list has no buttons
    /// or no scroll list, so callers can index blist without further checks.
    /// </summary>
    ListState GetCurrentListState()
    {
        ListState ls = FindListState(currentState);
        if (ls == null || ls.blist == null || ls.blist.Count == 0 || ls.slist == null)
            return null;

        return ls;
    }


    /// <summary>
    /// Taps only the buttons whose id equals id and untaps the rest, without refreshing their info.
    /// selected ends at the last match, or -1 when id matches nothing or is empty.
    /// </summary>
    void SetListItemTapState(ListState ls, string id)
    {
        if (ls == null) return;
        ls.selected = -1;
        for (int i = 0; i < ls.blist.Count; ++i)
        {
            bool tp = (id == ls.blist[i].id);
            ls.blist[i].SetTapState(tp, false, unit);
            if (tp) ls.selected = i;
        }
    }

    /// <summary>
    /// Refreshes the "new" badges. Buttons are refreshed only in the current list, and each tab
    /// badge only while its own family, or for items also LOOT, is current. A locked tab always has
    /// its badge hidden, and the badges of other families keep their last value.
    /// </summary>
    void UpdateModificators()
    {
        for (int i = 0; i < listStates.Length; ++i)
        {
            var ls = listStates[i];

            if (ls.tabButton != null && ls.tabButton.Lock && ls.newModificator != null)
            {
                ls.newModificator.renderer.enabled = false;
                continue;
            }

            // The per-button bubbles are refreshed only for the visible list, which keeps other
            // lists from being walked on every call.
            if (ls.state != ShopListState.LOOT && ls.state == currentState && ls.blist != null && ls.blist.Count > 0)
            {
                for (int j = 0; j < ls.blist.Count; ++j)
                {
                    ls.blist[j].UpdateModificator(unit);
                }
            }

            if (ls.newModificator == null) continue;

            switch (ls.state)
            {
                case ShopListState.ITEMS_ALL:
                    {
                        if (currentState == ShopListState.ITEMS_IS || currentState == ShopListState.ITEMS_ALL || currentState == ShopListState.LOOT)
                        {
                            ls.newModificator.renderer.enabled = IgSingletonClassic<IgPlayerProfile>.instance.NewViewShopItemsExist(false);
                        }
                        break;
                    }
                case ShopListState.ITEMS_IS:
                    {
                        if (currentState == ShopListState.ITEMS_IS || currentState == ShopListState.ITEMS_ALL || currentState == ShopListState.LOOT)
                        {

                            ls.newModificator.renderer.enabled = IgSingletonClassic<IgPlayerProfile>.instance.NewEquipShopItemsExist(false);
                        }
                        break;
                    }
                case ShopListState.LOOT: break;
                case ShopListState.BODIES_ALL:
                    {
                        if (currentState == ShopListState.BODIES_ALL || currentState == ShopListState.BODIES_IS)
                        {
                            // Both ammunition badges read unit.statId, which is why they run only
                            // while an ammunition list is current; StandartShow sets the unit
                            // before that can happen.
                            ls.newModificator.renderer.enabled = IgSingletonClassic<IgPlayerProfile>.instance.NewViewAmmunitionExist(IgDatabase.Ammunition.AmmunitionTypeMask.BODY, unit.statId);
                        }
                        break;
                    }
                case ShopListState.BODIES_IS:
                    {
                        if (currentState == ShopListState.BODIES_ALL || currentState == ShopListState.BODIES_IS)
                        {
                            ls.newModificator.renderer.enabled = IgSingletonClassic<IgPlayerProfile>.instance.NewEquipAmmunitionExist(IgDatabase.Ammunition.AmmunitionTypeMask.BODY, unit.statId);            
                        }
                        break;
                    }
                case ShopListState.WEAPONS_ALL:
                    {
                        if (currentState == ShopListState.WEAPONS_ALL || currentState == ShopListState.WEAPONS_IS)
                        {
                            ls.newModificator.renderer.enabled = IgSingletonClassic<IgPlayerProfile>.instance.NewViewAmmunitionExist(IgDatabase.Ammunition.AmmunitionTypeMask.WEAPON_ALL, unit.statId);
                        }
                        break;
                    }
                case ShopListState.WEAPONS_IS:
                    {
                        if (currentState == ShopListState.WEAPONS_ALL || currentState == ShopListState.WEAPONS_IS)
                        {
                            ls.newModificator.renderer.enabled = IgSingletonClassic<IgPlayerProfile>.instance.NewEquipAmmunitionExist(IgDatabase.Ammunition.AmmunitionTypeMask.WEAPON_ALL, unit.statId);
                        }
                        break;
                    }
            }
        }
    }

    /// <summary>
    /// True when the list for _state is missing, unbuilt or empty, or has no scroll list; otherwise
    /// the private overload decides.
    /// </summary>
    public bool IsFreeList(ShopListState _state)
    {
        ListState ls = Array.Find(listStates, (obj) => { return obj.state == _state; });
        if (ls == null || ls.blist == null || ls.blist.Count == 0 || ls.slist == null)
            return true;
        return IsFreeList(ls);
    }
    /// <summary>
    /// LOOT counts as free when the profile has no loot. Any other list is free when it has no
    /// buttons.
    /// </summary>
    private bool IsFreeList(ListState ls)
    {
        if (ls == null) return true;
        if (ls.state == ShopListState.LOOT)
            return IgSingletonClassic<IgPlayerProfile>.instance.GetLootCount() == 0;
        return ls.blist == null || ls.blist.Count == 0;
    }

    public bool IsShow
    {
        get { return isShow; }
    }

    /// <summary>
    /// Opens the shop on list st for _unit. It starts the component if needed and refreshes shop
    /// status. When the list differs from the previous one, it asks the owner to restore the new
    /// unit's ammunition. Then it shows the panel with ChangeState in first mode and selects
    /// through UpdateInfo. def and id have the meaning they have in UpdateInfo.
    /// </summary>
    public void StandartShow(bool def, ShopListState st, string id, IgUnit _unit)
    {
        if (!wasStarted)
            Start();

        isShow = true;

        UpdateShopStatus();

        // This runs before unit is replaced, so the callback gets the incoming unit and not the
        // one stored.
        if (st != state && OnRestoreUnitAmmunition != null)
        {
            OnRestoreUnitAmmunition(_unit);
        }
        state = st;
        unit = _unit;
        // state already equals st here, so ChangeState in first mode hides every other panel and
        // brings this one in directly, with no list to dismiss.
        ChangeState(currentState, true);
        UpdateInfo(def, id);
        IgGUIManager.SetStatePanels(panels, true, false);

        IgStatistics.EventBgn("GUI Shop");
    }

    /// <summary>
    /// Opens with default selection (def true) and no preferred id.
    /// </summary>
    public void StandartShow(ShopListState st, IgUnit _unit)
    {
        StandartShow(st, string.Empty, _unit);
    }

    public void StandartShow(ShopListState st, string id, IgUnit _unit)
    {
        StandartShow(true, st, id, _unit);
    }

    /// <summary>
    /// Closes the shop. The statistics event ends only if the panel was shown, so a second hide
    /// does not close it twice. State returns to ITEMS_ALL, every selection is reset to -1, drags
    /// are cancelled and queued buy effects are thrown away.
    /// </summary>
    public void StandartHide()
    {
        if (!wasStarted)
            Start();

        if (isShow) IgStatistics.EventEnd("GUI Shop");

        state = ShopListState.ITEMS_ALL;

        isShow = false;
        StopAllCoroutines();

        for (int i = 0; i < listStates.Length; ++i)
        {
            IgGUIManager.SetStatePanel(listStates[i].panel, false, false);
            listStates[i].selected = -1;
        }
        IgGUIManager.SetStatePanels(panels, false, false);
        IgGUIManager.SetEnableEZGUI(tapDownBack, false);
        StopButtonsDrag();
        effects.Clear();
    }

    /// <summary>
    /// Cancels any drag in progress on every button of every built list.
    /// </summary>
    public void StopButtonsDrag()
    {
        for (int i = 0; i < listStates.Length; ++i)
        {
            if (listStates[i].blist == null || listStates[i].blist.Count == 0) continue;

            for (int k = 0; k < listStates[i].blist.Count; ++k)
                listStates[i].blist[k].StopDragging();
        }
    }

    /// <summary>
    /// Scrolls list _list to the button with _id, using row i / 2 for the item lists and i for the
    /// ammunition lists. For example, item index 3 in ITEMS_ALL scrolls to row 1. An unknown id or
    /// an empty list does nothing, and a transitioning panel defers the scroll until it is brought
    /// in.
    /// </summary>
    public void ScrollToItem(ShopListState _list, string _id)
    {
        int pos = -1;
        ListState sl = Array.Find(listStates, (obj) => { return obj.state == _list; });
        if (sl == null || sl.blist == null || sl.blist.Count == 0 || sl.slist == null) return;
        for (int i = 0; i < sl.blist.Count; ++i)
        {
            if (_id == sl.blist[i].id)
            {
                if (_list == ShopListState.ITEMS_ALL || _list == ShopListState.ITEMS_IS)
                {
                    pos = i / 2;
                }
                else
                {
                    pos = i;
                }
                break;
            }
        }
        if (pos != -1)
        {
            if (sl.panel != null && sl.panel.IsTransitioning)
            {
                sl.panel.onBroughtIn += () =>
                {
                    sl.slist.ScrollToItem(pos, sl.slist.positionEaseDuration);
                };
            }
            else
            {
                sl.slist.ScrollToItem(pos, sl.slist.positionEaseDuration);
            }
            OnScrollToItem(sl.slist);
        }
    }

    void OnScrollToItem(UIScrollList list)
    {
    }

    /// <summary>
    /// Drop targets tested by DropButton. It is null after ClearObjectsToShopRay, and in that case
    /// every drop is refused.
    /// </summary>
    [HideInInspector]
    private List<SpriteRoot> objectsToShopRay;
    public void ClearObjectsToShopRay()
    {
        objectsToShopRay = null;
    }

    /// <summary>
    /// Adds sr once; a repeated add of the same sprite is ignored.
    /// </summary>
    public void AddObjectsToShopRay(SpriteRoot sr)
    {
        if (objectsToShopRay == null)
        {
            objectsToShopRay = new List<SpriteRoot>();
            objectsToShopRay.Add(sr);
        }
        else
        {
            if (objectsToShopRay.Contains(sr)) return;
            objectsToShopRay.Add(sr);
        }
    }

    /// <summary>
    /// Names of the slot objects that map to DropToSlot indices 0 to 2. A drop on an object named
    /// slideHere goes to DropToUnit instead.
    /// </summary>
    string[] DropSlotsNames = new string[3] { "sb0", "sb1", "sb2" };
    string slideHere = "empt_btn_slide_here_element_0";

    /// <summary>
    /// Item ids waiting for a buy effect. ShowPlusItemEffect fills it, LateUpdate takes one per
    /// frame, and StandartHide clears it.
    /// </summary>
    Queue<string> effects = new Queue<string>();

    public DropToSlotDelegate DropToSlot;
    public DropToUnitDelegate DropToUnit;
    public OnRestoreUnitAmmunitionDelegate OnRestoreUnitAmmunition;
    
    /// <summary>
    /// Handles a drag released at ptr. It casts a ray from each target's camera through the pointer
    /// and takes the first target whose collider is hit. A slot name calls DropToSlot with its
    /// index, and the slideHere name calls DropToUnit. It returns true only when one of these
    /// handled the drop.
    /// </summary>
    bool DropButton(string id, POINTER_INFO ptr)
    {
        if (objectsToShopRay == null)
            return false;

        string slotname = string.Empty;

        for (int i = 0; i < objectsToShopRay.Count; ++i)
        {
            Ray ray = objectsToShopRay[i].renderCamera.ScreenPointToRay(ptr.devicePos);

            RaycastHit hit;
            float rayDist = float.PositiveInfinity;
            if (objectsToShopRay[i].collider!=null && objectsToShopRay[i].collider.Raycast(ray, out hit, rayDist))
            {
                slotname = objectsToShopRay[i].gameObject.name;
                break;
            }
        }

        if (string.IsNullOrEmpty(slotname))
            return false;

        // A slot name is matched only when DropToSlot is set. Otherwise the name falls through to
        // the slideHere test, fails it, and the drop is refused.
        if (DropToSlot != null)
        {
            for (int i = 0; i < DropSlotsNames.Length; ++i)
            {
                if (slotname == DropSlotsNames[i])
                {
                    DropToSlot(i, id);
                    UpdateModificators();
                    return true;
                }
            }
        }

        if (slotname == slideHere && DropToUnit != null)
        {
            bool ammo = (IgSingletonClassic<IgDatabase>.instance.FindAmmunitionById(id) != null);

            // An ammunition drop also selects the item and reports it through TapCallBack. The
            // drop is refused when the current list has no buttons, because there is nothing to
            // select in it.
            if (ammo)
            {
                ListState ls = GetCurrentListState();
                if (ls == null) return false;
                if (TapCallBack != null) TapCallBack(id, true, IsFreeList(ls), ls.state);
            }

            if (DropToUnit != null) DropToUnit(id);

            if (ammo) SetListItemTapState(GetCurrentListState(), id);
            UpdateModificators();
            return true;
        }
        return false;
    }


    /// <summary>
    /// Makes blist hold n buttons for a two-column list. Extra buttons are destroyed from the end,
    /// and the scroll list is brought to m = ceil(n / 2) rows. New buttons are placed in row i / 2,
    /// on the left for even i and the right for odd i. For example, n = 5 from empty gives 3 rows:
    /// buttons 0, 2 and 4 on the left, 1 and 3 on the right, and row 2's right side empty.
    /// </summary>
    void Resize(UIScrollList slist, ref List<ShopItemButton> blist, int n)
    {
        if (blist == null)
            blist = new List<ShopItemButton>();

        using(new TemporaryActivate(slist.gameObject))
        {

            // n / 2 + n % 2 rounds up; for example, n = 7 gives 3 + 1 = 4 rows.
            int m = n / 2 + n % 2;
            // k1 is the row count and k2 the button count before any change. Every later test
            // compares against these starting values.
            int k1 = slist.Count;

            int k2 = blist.Count;
            
            if (n < k2)
            {
                for (int i = n; i < k2; ++i)
                {
                    blist[blist.Count - 1].Destroy();
                    blist.RemoveAt(blist.Count - 1);
                }
            }

            // The scroll list is rescanned after buttons are destroyed so that the row counts read
            // below are current.
            if (n < k2) slist.ReScan();

            if (m < k1)
            {
                for (int i = m; i < k1; ++i)
                {
                    // Rows are removed from the end, matching the buttons destroyed from the end
                    // above, so surviving buttons keep their row.
                    GameObject obj = slist.GetItem(slist.Count - 1).gameObject;
                    slist.RemoveItem(slist.Count - 1, false);
                    IgSingletonMonoBehaviour<IgGUIManager>.instance.DestroyGameObject(obj);
                }
            }

            if (m > k1)
            {
                GameObject obj = null;
                for (int i = k1; i < m; ++i)
                {
                    obj = Radical.AddChild(gameObject, prefabDoubleComponent.transform);
                    obj.layer = gameObject.layer;
                    slist.AddItem(obj.GetComponent<UIListItemContainer>());
                }
            }

            if (m != k1) slist.ReScan();

            if (n > k2)
            {
                // An odd k2 means the last existing row has an empty right side. It is filled
                // first, in row k2 / 2 (the expression reduces to that when k2 is odd); for
                // example, k2 = 3 fills row 1. That makes blist.Count even before the loop below.
                if (k2 % 2 == 1)
                {
                    GameObject obj = slist.GetItem(k2 % 2 + k2 / 2 - 1).gameObject;
                    Transform[] trans = obj.GetComponentsInChildren<Transform>(true);
                    GameObject rpar = null;
                    for (int i = 0; i < trans.Length; ++i)
                    {
                        if (trans[i].gameObject.name == "_right")
                        {
                            rpar = trans[i].gameObject;
                            break;
                        }
                    }
                    GameObject par = Radical.AddChild(rpar, prefabShopItem.transform);
                    par.layer = gameObject.layer;
                    ShopItemButton sic = new ShopItemButton();
                    sic.Initial(par, slist, false);
                    sic.clickCallBack = ClickButton;
                    sic.dropCallBack = DropButton;
                    blist.Add(sic);
                }

                GameObject lpar = null;
                GameObject rp = null;
                GameObject child = null;

                // The loop starts at an even count, so each odd i reuses the _right object found
                // for the same row on the even step before it.
                for (int i = blist.Count; i < n; ++i)
                {

                    if (i % 2 == 0)
                    {
                        lpar = slist.GetItem(i / 2).gameObject;
                        lpar.layer = gameObject.layer;

                        Transform[] trans = lpar.gameObject.GetComponentsInChildren<Transform>(true);
                        for (int j = 0; j < trans.Length; ++j)
                        {
                            switch (trans[j].gameObject.name)
                            {
                                case "_left":
                                    {
                                        rp = trans[j].gameObject;
                                        break;
                                    }
                                case "_right":
                                    {
                                        child = trans[j].gameObject;
                                        break;
                                    }
                            }
                        }

                        // Left-column buttons pass reposition true, which mirrors their layout in
                        // ShopItemButton.Initial.
                        GameObject par = Radical.AddChild(rp, prefabShopItem.transform);
                        par.layer = gameObject.layer;
                        ShopItemButton sic = new ShopItemButton();
                        sic.Initial(par, slist, true);
                        sic.clickCallBack = ClickButton;
                        sic.dropCallBack = DropButton;
                        blist.Add(sic);
                    }
                    else
                    {
                        GameObject par = Radical.AddChild(child, prefabShopItem.transform);
                        par.layer = gameObject.layer;
                        ShopItemButton sic = new ShopItemButton();
                        sic.Initial(par, slist, false);
                        sic.clickCallBack = ClickButton;
                        sic.dropCallBack = DropButton;
                        blist.Add(sic);
                    }
                
                }
            }

            if (m != k1) slist.ReScan();
        }
    }


    /// <summary>
    /// Makes blist hold n buttons for a one-column list, where each button's object is itself the
    /// scroll row built from prefab. Extra buttons are destroyed from the end, extra rows removed,
    /// and new rows get an AmmunitionButton each.
    /// </summary>
    void ResizeAmmunition(UIScrollList slist, ref List<ShopItemButton> blist, int n, GameObject prefab)
    {
        if (blist == null)
            blist = new List<ShopItemButton>();

        using(new TemporaryActivate(slist.gameObject))
        {

            int k1 = blist.Count;

            if (n < k1)
            {
                for (int i = n; i < k1; ++i)
                {
                    blist[blist.Count - 1].Destroy();
                    blist.RemoveAt(blist.Count - 1);
                }
            }


            // This rescan runs after the buttons destroyed above, so k2 is the row count read
            // after their removal.
            slist.ReScan();

            int k2 = slist.Count;


            if (n < k2)
            {
                for (int i = n; i < k2; ++i)
                {
                    GameObject obj = slist.GetItem(slist.Count - 1).gameObject;
                    slist.RemoveItem(slist.Count - 1, false);
                    IgSingletonMonoBehaviour<IgGUIManager>.instance.DestroyGameObject(obj);
                }
            }

            if (n > k2)
            {
                GameObject obj = null;
                for (int i = k2; i < n; ++i)
                {
                    obj = Radical.AddChild(gameObject, prefab.transform);
                    obj.layer = gameObject.layer;
                    slist.AddItem(obj.GetComponent<UIListItemContainer>());
                    AmmunitionButton sic = new AmmunitionButton();
                    sic.Initial(obj, slist, false);
                    sic.clickCallBack = ClickButton;
                    sic.dropCallBack = DropButton;
                    blist.Add(sic);
                }
            }

            slist.ReScan();
        }
    }

    /// <summary>
    /// Switches lists outside of the first-show path and then refreshes the badges.
    /// </summary>
    void ChangeState(ShopListState _state)
    {
        ChangeState(_state, false);
        UpdateModificators();
    }

    /// <summary>
    /// Handles a filter click. A filter that is already tapped does nothing. Otherwise it goes to
    /// the other list that uses the clicked filter and the current list's tab, or any list with
    /// that filter when the current list has none.
    /// </summary>
    void FilterClick(IgGUIInputHelper filter)
    {
        if (filter.Tap) return;

        ListState actualList = Array.Find(listStates, (obj) => { return obj.state == currentState; });
        if (actualList == null) return;

        ListState tstate = Array.Find(listStates, (obj) => { return obj.state != currentState && (obj.tabButton == actualList.tabButton || actualList.filterButton == null) && obj.filterButton == filter; });

        if (tstate == null) return;

        ChangeState(tstate.state);
        UpdateModificators();
    }

    /// <summary>
    /// Handles a tab click. A locked or already tapped tab does nothing. Otherwise it goes to a
    /// list under this tab whose filter is tapped, or with no filter test when either list has
    /// none. Because filters may be shared between tabs, the filter in use can carry over to the
    /// new tab.
    /// </summary>
    void TabClick(IgGUIInputHelper tab)
    {
        if (tab.Lock) return;
        if (tab.Tap) return;

        ListState actualList = Array.Find(listStates, (obj) => { return obj.state == currentState; });
        if (actualList == null) return;

        ListState tstate = Array.Find(listStates, (obj) => { return obj.state != currentState && obj.tabButton == tab && (actualList.filterButton == null || obj.filterButton == null || obj.filterButton.Tap); });

        if (tstate == null) return;

        ChangeState(tstate.state);
        UpdateModificators();
    }

    /// <summary>
    /// Makes _state the current list and sets the tab and filter taps for it. In first mode every
    /// other panel is hidden and the new one is shown at once. Otherwise the call is a no-op for
    /// the same state, and the show step runs from the onDismissed event of the panel being hidden.
    /// The show step then makes a selection in the new list.
    /// </summary>
    void ChangeState(ShopListState _state, bool first)
    {

        ListState listShow = null;
        ListState listHide = null;

        if (first)
        {
            for (int i = 0; i < listStates.Length; ++i)
            {
                if (listStates[i].state != currentState)
                {
                    IgGUIManager.SetStatePanel(listStates[i].panel, false, true);
                }
            }
        }
        else
        {
            if (currentState == _state)
                return;

            listHide = Array.Find(listStates, (obj)=>{ return obj.state == currentState; });
        }

        listShow = Array.Find(listStates, (obj) => { return obj.state == _state; });

        // In first mode state already equals _state, so the restore callback fires only on real
        // switches.
        if (state != _state && OnRestoreUnitAmmunition != null)
            OnRestoreUnitAmmunition(unit);

        state = _state;

        // The shown list's filter is tapped first. The loop below skips that filter, so it is
        // never untapped again by a list sharing it.
        if (listShow.filterButton != null)
            listShow.filterButton.Tap = true;

        for (int i = 0; i < listStates.Length; ++i)
        {
            var ls = listStates[i];

            // Each tab is tapped when it belongs to the current family. Every other filter is set
            // to whether its list is current, which always gives false because the current list's
            // filter was excluded above.
            switch (currentState)
            {
                case ShopListState.LOOT:
                    {
                        if (ls.tabButton != null)
                            ls.tabButton.Tap = (ls.state == currentState);

                        if (ls.filterButton != null && ls.filterButton != listShow.filterButton)
                            ls.filterButton.Tap = false;
                        break;
                    }
                case ShopListState.ITEMS_IS:
                case ShopListState.ITEMS_ALL: 
                    {
                        if (ls.tabButton != null)
                            ls.tabButton.Tap = (ls.state == ShopListState.ITEMS_ALL || ls.state == ShopListState.ITEMS_IS);

                        if (ls.filterButton != null && ls.filterButton != listShow.filterButton)
                            ls.filterButton.Tap = (currentState == ls.state);
                        break;
                    }
                case ShopListState.BODIES_IS:
                case ShopListState.BODIES_ALL: 
                    {
                        if (ls.tabButton != null)
                            ls.tabButton.Tap = (ls.state == ShopListState.BODIES_ALL || ls.state == ShopListState.BODIES_IS);

                        if (ls.filterButton != null && ls.filterButton != listShow.filterButton)
                            ls.filterButton.Tap = (currentState == ls.state);
                        break;
                    }
                case ShopListState.WEAPONS_IS:
                case ShopListState.WEAPONS_ALL:
                    {
                        if (ls.tabButton != null)
                            ls.tabButton.Tap = (ls.state == ShopListState.WEAPONS_ALL || ls.state == ShopListState.WEAPONS_IS);

                        if (ls.filterButton != null && ls.filterButton != listShow.filterButton)
                            ls.filterButton.Tap = (currentState == ls.state);
                        break;
                    }
            }
        }

        // For the equipped lists, the selection moves to whatever the unit currently has on, or to
        // -1 if that id is not in blist; a list not yet built is built here first.
        if (listShow.state == ShopListState.BODIES_IS || listShow.state == ShopListState.WEAPONS_IS)
        {
            if (listShow.blist == null)
                UpdateList(listShow);
            string iid = unit.GetDescAmmunition((listShow.state == ShopListState.BODIES_IS ? IgDatabase.Ammunition.AmmunitionType.BODY : IgDatabase.Ammunition.AmmunitionType.WEAPON));
            listShow.selected = listShow.blist.FindIndex((obj) => { return obj.id == iid; });
        }

        // The show step registers guide dialogs for the brought-in event, enables tapDownBack and
        // disables the tabs only for LOOT, brings the panel in, and selects. The _ALL ammunition
        // lists start with nothing selected. The other lists reselect their stored index or fall
        // back through ClickButton.
        Action act = () =>
        {

            switch (listShow.state)
            {
                case ShopListState.WEAPONS_IS:
                case ShopListState.WEAPONS_ALL:
                case ShopListState.BODIES_IS:
                case ShopListState.BODIES_ALL:
                    {
                        if (IgGuideDialog.NeedShowEquipmentInfo())
                        {
                            // The equipment guide is anchored to the two body filters even when a
                            // weapon list is shown. It needs BODIES_ALL and BODIES_IS entries that
                            // have filter buttons.
                            var filterTabs = new[] { Array.Find(listStates, x => x.state == ShopListState.BODIES_ALL).filterButton.gameObject,
                                                     Array.Find(listStates, x => x.state == ShopListState.BODIES_IS).filterButton.gameObject };
                            listShow.panel.onBroughtIn += () =>
                            {
                                IgGuideDialog.ShowEquipmentInfo(filterTabs);
                            };
                        }
                    }
                    break;
                case ShopListState.ITEMS_ALL:
                    {
                        listShow.panel.onBroughtIn += () =>
                        {
                            IgGuideDialog.ShowUnitInfoShop();
                        };
                    }
                    break;
                case ShopListState.ITEMS_IS:
                    {
                        listShow.panel.onBroughtIn += () =>
                        {
                            IgGuideDialog.ShowUnitInfoInventory();
                        };
                    }
                    break;
            }

            IgGUIManager.SetEnableEZGUI(tapDownBack, listShow.state == ShopListState.LOOT);
            for (int i = 0; i < listStates.Length; ++i)
            {
                if (listStates[i].state == ShopListState.LOOT) continue;

                IgGUIManager.SetEnableEZGUI(listStates[i].tabButton, !(listShow.state == ShopListState.LOOT));
            }

            listShow.panel.BringIn();

            if (listShow.state == ShopListState.LOOT)
            {
                if (String.IsNullOrEmpty(IgSingletonClassic<IgPlayerProfile>.instance.loot(listShow.selected)))
                {
                    listShow.selected = -1;
                }
                ChestClickFunction(listShow.selected);

            }
            else
            {
                if (listShow.state == ShopListState.BODIES_ALL || listShow.state == ShopListState.WEAPONS_ALL)
                {
                    listShow.selected = -1;
                    ClickButton(string.Empty, false);
                }
                else
                {
                    if (listShow.selected >= 0 && listShow.blist != null && listShow.blist.Count > listShow.selected)
                    {
                        ClickButton(listShow.blist[listShow.selected].id, false);
                    }
                    else
                    {
                        ClickButton(string.Empty, false);
                    }
                }
            }
        };

        // Deferring act until the old panel has finished dismissing keeps the two panels from
        // transitioning at the same time.
        if (listHide != null)
        {
            listHide.panel.onDismissed += act;
            listHide.panel.Dismiss();
        }
        else
        {
            act();
        }

        StopButtonsDrag();
    }

    /// <summary>
    /// Selects a loot slot in the LOOT list and taps its chest button; nothing happens without a
    /// LOOT list. An index of -1 becomes the first slot holding loot. If no slot holds loot it
    /// stays -1: every chest is untapped and ChestClickCallBack still gets -1.
    /// </summary>
    void ChestClickFunction(int index)
    {
        ListState ls = Array.Find(listStates, (obj) => { return obj.state == ShopListState.LOOT; });
        if (ls == null) return;

        if (index == -1)
        {
            for (int i = 0; i < loots.Length; ++i)
            {
                if (!String.IsNullOrEmpty(IgSingletonClassic<IgPlayerProfile>.instance.loot(i)))
                {
                    index = i;
                    break;
                }
            }
        }

        ls.selected = index;

        // A slot that was given but is empty untaps all chests and raises no callback.
        if (ls.selected != -1 && String.IsNullOrEmpty(IgSingletonClassic<IgPlayerProfile>.instance.loot(ls.selected)))
        {
            for (int i = 0; i < loots.Length; ++i)
                loots[i].SetTap(false);
        }
        else
        {
            for (int i = 0; i < loots.Length; ++i)
                loots[i].SetTap(i == ls.selected);

            if (ChestClickCallBack != null)
                ChestClickCallBack(ls.selected);
        }
    }

    IEnumerator AnimateSmallLootTab()
    {
        yield return null;
    }

    IEnumerator AnimateBigLootTab()
    {
        yield return null;
    }

    /// <summary>
    /// True only when the BrideRia singleton exists and its current mission is flagged as a
    /// tutorial. The null checks short-circuit, so a missing mission gives false.
    /// </summary>
    bool IsTutorial()
    {
        return IgSingletonMonoBehaviour<BrideRia>.isInstantiated
            && IgSingletonMonoBehaviour<BrideRia>.instance.missionParams != null
            && IgSingletonMonoBehaviour<BrideRia>.instance.missionParams.mission != null
            && IgSingletonMonoBehaviour<BrideRia>.instance.missionParams.mission.isTutorial;
    }

    /// <summary>
    /// Queues the item id from an item purchase, an ammunition purchase or a chest opening for
    /// LateUpdate to show. Events that arrive while the panel is hidden are ignored, as are chest
    /// openings with no item.
    /// </summary>
    public void ShowPlusItemEffect(BrideRiaEvent evt)
    {
        if (!wasStarted)
            Start();

        if (!IsShow) return;

        BrideRiaEvent.ItemPurchase itemPurchase = evt as BrideRiaEvent.ItemPurchase;
        if (itemPurchase != null)
        {
            effects.Enqueue(itemPurchase.item);
            return;
        }

        BrideRiaEvent.AmmoPurchase ammoPurchase = evt as BrideRiaEvent.AmmoPurchase;
        if (ammoPurchase != null)
        {
            effects.Enqueue(ammoPurchase.id);
            return;
        }

        BrideRiaEvent.ChestOpen chestOpen = evt as BrideRiaEvent.ChestOpen;
        if (chestOpen != null)
        {
            if (!string.IsNullOrEmpty(chestOpen.item))
                effects.Enqueue(chestOpen.item);
            return;
        }
    }

    void OnDestroy()
    {
        BrideRiaEvent.RmHandler(ShowPlusItemEffect);
    }

    /// <summary>
    /// Plays at most one queued buy effect per frame. It waits while the chest storage is shown or
    /// UI input is blocked. The id is dequeued before the list check, so an id that arrives while
    /// the current list is empty is dropped.
    /// </summary>
    void LateUpdate()
    {
        if (!wasStarted) return;
        if (!IsShow) return;
        if (effects.Count == 0) return;
        if (IgSingletonMonoBehaviour<IgChestStorageButton>.i.storage.IsShow) return;
        if (UIManager.IsInstantiated && UIManager.instance.blockInput) return;

        string id = effects.Dequeue();

        ListState ls = Array.Find(listStates, (obj) => { return obj.state == currentState; });
        if (ls.blist == null || ls.blist.Count == 0) return;

        // The lists are rebuilt with the purchased id as the selection first, so a newly bought
        // item already has its button when the effect is played on it below.
        UpdateInfo(false, id);

        for (int i = 0; i < ls.blist.Count; ++i)
        {
            if (ls.blist[i].id == id)
            {
                ls.blist[i].PlayBuyEffect();
                break;
            }
        }

        // For the ammunition families the tab effect plays on the _IS list's tab or filter, where
        // the bought entry now appears. The item lists play it on the current list.
        switch (currentState)
        {
            case ShopListState.BODIES_IS:
            case ShopListState.BODIES_ALL:
                ls = Array.Find(listStates, (obj) => { return obj.state == ShopListState.BODIES_IS; });
                break;
            case ShopListState.WEAPONS_IS:
            case ShopListState.WEAPONS_ALL:
                ls = Array.Find(listStates, (obj) => { return obj.state == ShopListState.WEAPONS_IS; });
                break;
        }

        if (ls != null)
            ls.PlayBuyEffect();
    }

    /// <summary>
    /// Stops transitions on every tab and filter button. The _state argument is not used.
    /// </summary>
    public void NeedStopTabTransitions(ShopListState _state)
    {
        for (int i = 0; i < listStates.Length; ++i)
        {
            if (listStates[i].tabButton != null)
                listStates[i].tabButton.NeedStopTransitions();
            if (listStates[i].filterButton != null)
                listStates[i].filterButton.NeedStopTransitions();
        }
    }    

    /// <summary>
    /// Yields one localization tag per item name the panel can display. Available body entries are
    /// paired with the body prefab's _name component and all other available ammunition with the
    /// weapon prefab's. Each chest loot is paired with every chest button's name text.
    /// </summary>
    [LocalizationTag]
    IEnumerator LocalizationTags()
    {
        {
            IgLocalized locName = IgGUIManager.GetComponent<IgLocalized>(prefabBodyItem, "_name");
            foreach (IgDatabase.Ammunition amm in IgSingletonClassic<IgDatabase>.i.ammunitions)
            {
                if (!IgSingletonClassic<IgDatabase>.i.IsAmmunitionAvailable(amm)) continue;
                if (amm.type != IgDatabase.Ammunition.AmmunitionType.BODY) continue;
                yield return new IgLocalizationTagInfo(IgDatabase.GetAmmunitionNameTag(amm.id), new Component[] { locName });
            }
        }
        {
            IgLocalized locName = IgGUIManager.GetComponent<IgLocalized>(prefabWeaponItem, "_name");
            foreach (IgDatabase.Ammunition amm in IgSingletonClassic<IgDatabase>.i.ammunitions)
            {
                if (!IgSingletonClassic<IgDatabase>.i.IsAmmunitionAvailable(amm)) continue;
                if (amm.type == IgDatabase.Ammunition.AmmunitionType.BODY) continue;
                yield return new IgLocalizationTagInfo(IgDatabase.GetAmmunitionNameTag(amm.id), new Component[] { locName });
            }
        }
        foreach (ChestButton btn in loots)
        {
            for (int i = 0; i < IgSingletonClassic<IgDatabase>.i.GetLootCount(); ++i)
            {
                IgDatabase.Loot l = IgSingletonClassic<IgDatabase>.i.GetLootByIndex(i);
                if (l.type == IgDatabase.LootType.Chest)
                {
                    yield return new IgLocalizationTagInfo(IgDatabase.GetChestNameTag(l.id), new Component[] { btn.chestName });
                }
            }
        }
    }


    #region ChestButtons
    public ChestButton[] loots;
    public ChestClickDelegate ChestClickCallBack;

    /// <summary>
    /// One loot slot button. Its click reports the slot index only while the slot holds an id.
    /// </summary>
    [Serializable]
    public class ChestButton
    {
        public IgGUIInputHelper button;
        public SimpleSprite icon;
        public GameObject chest_empty_place;
        int index;
        ChestClickDelegate del;
        public SpriteText chestName;
        public void Initial(int i, ChestClickDelegate d)
        {
            index = i;
            del = d;

            button.Clicked += () =>
            {
                if (!String.IsNullOrEmpty(_id) && del != null)
                    del(index);
            };
        }

        string _id;

        /// <summary>
        /// Shows slot contents. An empty id shows the EMPTY icon, a blank name and the empty
        /// placeholder. Otherwise the icon comes from the upper-cased id and the name from the
        /// localized chest name tag.
        /// </summary>
        public void UpdateInfo(string id)
        {
            _id = id;
            string _iid = string.Empty;
            if (string.IsNullOrEmpty(id))
            {
                _iid = "EMPTY";
                chestName.Text = string.Empty;
                chest_empty_place.SetRenderableRecursively(true);
            }
            else
            {
                _iid = id.ToUpper();
                chestName.Text = IgSingletonClassic<IgLocalization>.instance.GetString(IgDatabase.GetChestNameTag(id));
                chest_empty_place.SetRenderableRecursively(false);
            }
            IgIconDesc iconDesc = IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(_iid);

            IgIconsTools.SetupIcon(icon, iconDesc);
        }

        public void SetTap(bool tap)
        {
            button.Tap = tap;
        }
    }

    public delegate void ChestClickDelegate(int index);
    #endregion

    #region ItemsButton
    /// <summary>
    /// One item in a list. It wraps the main button, the draggable yellow button, the count texts
    /// and the "new" bubble. The drag code moves the yellow button out of its row while the player
    /// drags it toward a drop target.
    /// </summary>
    public class ShopItemButton
    {
        public string id;
        public IgDatabase.ShopItem shopItem;

        protected SpriteText count;
        protected SpriteText count_plus;
        protected int _count;

        protected IgGUIInputHelper button;

        private SimpleSprite icon;
        protected IgAutoSetupIcon bubble;

        private IgGUIInputHelper yellow;
        private UIStateToggleBtn yellow_btn;

        public ClickShopItemDelegate clickCallBack;
        public DropShopItemDelegate dropCallBack;

        private UIScrollList list;

        protected GameObject go;

        /// <summary>
        /// The scroll row this button sits in, as set by SetInfo. ClickButton scrolls by it.
        /// </summary>
        private int position;

        protected bool isequip;

        public GameObject obj
        {
            get { return go; }
        }
        public int Position
        {
            get { return position; }
        }

        /// <summary>
        /// Finds the parts by child name and sends both button clicks to clickCallBack as user
        /// clicks. With reposition set, used for the left column, it mirrors the x positions of the
        /// button, drag button and counts and flips the button's width. The drag button's starting
        /// position and parent are saved so that a drag can be undone.
        /// </summary>
        public virtual void Initial(GameObject obj, UIScrollList _list, bool reposition)
        {
            list = _list;
            go = obj;
            button = IgGUIManager.GetComponent<IgGUIInputHelper>(obj, "btn");
            yellow = IgGUIManager.GetComponent<IgGUIInputHelper>(obj, "drag_btn");
            button.Clicked += delegate
            {
                if (clickCallBack != null)
                    clickCallBack(id, true);
            };
            yellow.Clicked += delegate
            {
                if (clickCallBack != null)
                    clickCallBack(id, true);
            };
            yellow_btn = yellow.Control as UIStateToggleBtn;
            icon = IgGUIManager.GetComponent<SimpleSprite>(obj, "icon");
            bubble = IgGUIManager.GetComponent<IgAutoSetupIcon>(obj, "modificator");
            count = IgGUIManager.GetComponent<SpriteText>(obj, "_count");
            count_plus = IgGUIManager.GetComponent<SpriteText>(obj, "_count_plus");


            if (reposition)
            {
                UIStateToggleBtn tg = button.Control as UIStateToggleBtn;
                tg.gameObject.transform.localPosition = new Vector3(-tg.gameObject.transform.localPosition.x, tg.gameObject.transform.localPosition.y, tg.gameObject.transform.localPosition.z);

                tg.SetSize(-tg.width, tg.height);

                yellow.gameObject.transform.localPosition = new Vector3(-yellow.gameObject.transform.localPosition.x, yellow.gameObject.transform.localPosition.y, yellow.gameObject.transform.localPosition.z);


                count.gameObject.transform.localPosition = new Vector3(-count.gameObject.transform.localPosition.x, count.gameObject.transform.localPosition.y, count.gameObject.transform.localPosition.z);
                count_plus.gameObject.transform.localPosition = new Vector3(-count_plus.gameObject.transform.localPosition.x, count_plus.gameObject.transform.localPosition.y, count_plus.gameObject.transform.localPosition.z);
            }

            button.selectionInverse = (reposition ? IgGUISelection.SelectionInversion.ONX : IgGUISelection.SelectionInversion.NONE);

            yellow_btn.AddInputDelegate(ClickDragnDropFunction);

            // These saved values are what the isDragging setter restores when a drag ends.
            orignPos = yellow_btn.gameObject.transform.position;
            orignLocalPos = yellow_btn.gameObject.transform.localPosition;
            parent = yellow_btn.gameObject.transform.parent.gameObject;
        }


        /// <summary>
        /// Changes the icon only when the id changes, so reused buttons skip the icon lookup. The
        /// position and counts are refreshed on every call.
        /// </summary>
        public void SetInfo(string _id, int p, bool _isequip, IgUnit unit)
        {
            isequip = _isequip;
            if (_id != id)
            {

                id = _id;

                IgIconDesc iconDesc = IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(id);

                IgIconsTools.SetupIcon(icon, iconDesc);
            }
            position = p;
            UpdateInfo(unit);
        }

        /// <summary>
        /// The count shown is what the profile holds minus what is on units; for example, 3 owned
        /// with 2 on units shows 1. Only a positive count can be dragged. At zero, the drag
        /// button's selection is handed to the main button.
        /// </summary>
        public virtual void UpdateInfo(IgUnit unit)
        {
            int myunitsnum = IgSingletonClassic<IgPlayerProfile>.instance.GetShopItemCountFromUnits(id);

            _count = IgSingletonClassic<IgPlayerProfile>.instance.GetShopItemCount(id) - myunitsnum;
            count.Text = _count.ToString();
            if (count_plus != null) count_plus.Text = string.Empty;
            isDragable = _count > 0;
            yellow.overrideSelectionControl = (_count > 0) ? null : button;
            UpdateModificator(unit);
        }

        public virtual void PlayBuyEffect()
        {
            PlayFXEffect(icon, icon.renderCamera.gameObject.transform.position.z + 5.0f);
        }

        /// <summary>
        /// Skips the effect when the sprite is missing, inactive or not rendered, or when its clip
        /// rect is under 1 unit high, as happens when the scroll view clips it out. The effect is
        /// then moved to depth z.
        /// </summary>
        protected virtual void PlayFXEffect(SimpleSprite par, float z)
        {
            if (par == null) return;
            if (!Util.IsActiveSafe(par.gameObject)) return;
            if (!par.gameObject.renderer.enabled) return;
            if (par.ClipRect.height < 1.0f) return;
            GameObject obj = IgUtils.InstantiatePrefab("Prefabs/FX/GUIEffects/GUI_FX_Skill_buyitem", "BuyItemEffect", par.gameObject, true);
            if (obj != null)
            {
                Vector3 modvPos = obj.transform.position;
                modvPos.Set(obj.transform.position.x, obj.transform.position.y, z);
                obj.transform.position = modvPos;
            }
            if (par.gameObject.animation != null)
            {
                par.gameObject.animation.Play();
            }
        }

        /// <summary>
        /// Shows NEW_RED when the profile flags the id as new: the equipped flag in owned lists,
        /// the view flag in the others. Otherwise the bubble is set to EMPTY.
        /// </summary>
        public virtual void UpdateModificator(IgUnit unit)
        {
            string ic_id = string.Empty;

            if (isequip && IgSingletonClassic<IgPlayerProfile>.instance.IsNewEquipShopItem(id, false)
                || (!isequip && IgSingletonClassic<IgPlayerProfile>.instance.IsNewViewShopItem(id, false)))
            {
                ic_id = "NEW_RED";
            }
            else
            {
                ic_id = "EMPTY";
            }

            bubble.SetupIcon(ic_id);
        }

        public bool IsTap
        {
            get
            {
                return button.Tap;
            }
        }

        /// <summary>
        /// Moving off a tapped button in a view list whose bubble is showing marks the item as seen
        /// in the profile and clears the bubble. That is how "new" badges go away.
        /// </summary>
        public virtual void SetTapState(bool istap, bool update, IgUnit unit)
        {
            bool lastTap = IsTap;
            button.Tap = istap;
            if (update) UpdateInfo(unit);

            if (!isequip && lastTap && !istap && !bubble.IsEmpty)
            {
                IgSingletonClassic<IgPlayerProfile>.instance.SeeViewShopItem(id, false);
                bubble.SetupIcon("EMPTY");
            }
        }

        #region DragObject
        /// <summary>
        /// Clearing this also ends any drag in progress through the isDragging setter.
        /// </summary>
        protected bool isDragable
        {
            get { return _isDragable; }
            set
            {
                _isDragable = value;
                if (!_isDragable) isDragging = false;
            }
        }

        private bool _isDragable;

        /// <summary>
        /// Starting a drag moves the drag button under the list object, 0.7 in front of its row,
        /// unclips it and stops touch scrolling. Ending it puts the button back under its row at
        /// its saved local position, clips it again and rescans the list. Clicks on the drag button
        /// are off while a drag runs.
        /// </summary>
        private bool isDragging
        {
            get { return _isDragging; }
            set
            {
                _isDragging = value;

                yellow.enableClick = !value;

                if (!_isDragging)
                {
                    if (parent != null)
                        Radical.SetParent(yellow_btn.gameObject.transform, parent);
                    yellow_btn.gameObject.transform.localPosition = orignLocalPos;
                    IgSingletonMonoBehaviour<IgGUIManager>.instance.SetUnclip(yellow.gameObject, false);
                    list.TouchScroll = true;
                    list.NeedReScan();
                    list.ClipItems();
                }
                else
                {
                    Radical.SetParent(yellow_btn.gameObject.transform, list.gameObject);
                    if (parent != null)
                        yellow_btn.gameObject.transform.position = parent.transform.position + new Vector3(0, 0, -0.7f);
                    list.TouchScroll = false;
                    IgSingletonMonoBehaviour<IgGUIManager>.instance.SetUnclip(yellow.gameObject, true);
                }
            }
        }

        private bool _isDragging;
        private Vector3 orignPos;
        private Vector3 orignLocalPos;
        private GameObject parent;

        /// <summary>
        /// A destroyed button is skipped, because Destroy has already cancelled its drag.
        /// </summary>
        public void StopDragging()
        {
            if (isDragging && !dest)
            {
                isDragging = false;
                UIManager.instance.Detarget(go);
            }
        }

        /// <summary>
        /// Input on the drag button. Release, tap, release-off and cancel end a drag and call
        /// dropCallBack while the count is still positive. A drag only begins once the pointer
        /// moves past the list's drag threshold, to the right, with a positive count. Other motion
        /// is handed to the list to scroll; for example, with threshold 0.5, a move of (0.3, 0.3)
        /// gives 0.18 &lt; 0.25 and is ignored.
        /// </summary>
        void ClickDragnDropFunction(ref POINTER_INFO ptr)
        {
            if (!isDragable) return;

            if (dest) return;

            switch (ptr.evt)
            {
                case POINTER_INFO.INPUT_EVENT.RELEASE: /* drop */
                case POINTER_INFO.INPUT_EVENT.TAP:
                case POINTER_INFO.INPUT_EVENT.RELEASE_OFF:
                case POINTER_INFO.INPUT_EVENT.CANCEL:
                    {
                        if (isDragging)
                        {
                            isDragable = (_count > 0);
                            isDragging = false;

                            UIManager.instance.Detarget(go);

                            if (dropCallBack != null)
                            {
                                if (isDragable)
                                {
                                    dropCallBack(id, ptr);
                                }
                            }
                        }
                        break;
                    }
                case POINTER_INFO.INPUT_EVENT.DRAG: /* did perform a drag */
                    {
                        Vector3 orignWorldPoint = yellow_btn.RenderCamera.ScreenToWorldPoint(ptr.devicePos);
                        if (isDragging)
                        {
                            // While dragging, the button follows the pointer, held dragOffset in
                            // front of its starting depth.
                            orignWorldPoint.z = orignPos.z - yellow_btn.dragOffset;
                            yellow_btn.gameObject.transform.position = orignWorldPoint;
                        }
                        else
                        {
                            Vector2 delta = (Vector2)(orignWorldPoint - yellow_btn.RenderCamera.ScreenToWorldPoint(ptr.origPos));

                            if (Vector2.Dot(delta, delta) < list.dragThreshold * list.dragThreshold) return;

                            if ((_count > 0) && IgSingletonMonoBehaviour<IgGUIManager>.instance.IsRight(ptr.inputDelta, 1.0f) && (orignWorldPoint.x > orignPos.x))
                            {
                                isDragging = true;
                                // The list is scrolled back to this row as the drag begins.
                                list.ScrollToItem(position, list.positionEaseDuration);
                            }
                            else
                            {
                                list.ListDragged(ptr);
                            }
                        }
                        break;
                    }
            }
        }
        #endregion


        /// <summary>
        /// Set by Destroy so that late input and StopDragging leave the button alone.
        /// </summary>
        bool dest = false;

        /// <summary>
        /// Cancels any drag without its animation and releases UI targeting before the row object
        /// is destroyed, so no pointer events reach a destroyed object.
        /// </summary>
        public void Destroy()
        {
            dest = true;
            if (go != null)
            {
                // hack for destroy until mouse down and no release

                yellow_btn.UseDefaultCancelDragAnim = false;
                yellow_btn.CancelDrag();

                UIManager.instance.Detarget(go);

                IgSingletonMonoBehaviour<IgGUIManager>.instance.DestroyGameObject(go);
            }
        }
    }

    /// <summary>
    /// A button for ammunition in a one-column list. It shows bonus icons and a localized name
    /// instead of a count, and is always draggable once its entry is found.
    /// </summary>
    public class AmmunitionButton : ShopItemButton
    {
        IgAutoSetupIcon[] bonusIcon;
        SpriteText[] bonusText;
        
        IgLocalized locName;

        /// <summary>
        /// Never mirrors its layout. It then collects bonus_icon_j and bonus_text_j pairs from j =
        /// 0 up to the first j where either is missing; for example, pairs 0 and 1 present and 2
        /// missing gives two of each.
        /// </summary>
        public override void Initial(GameObject obj, UIScrollList _list, bool reposition)
        {
            base.Initial(obj, _list, false);

            if (count != null)
                count.Text = string.Empty;

            if (count_plus != null)
                count_plus.Text = string.Empty;

            bool run = true;

            int j = 0;
            while (run)
            {
                IgAutoSetupIcon icon = IgGUIManager.GetComponent<IgAutoSetupIcon>(go, "bonus_icon_" + j.ToString());
                SpriteText text = IgGUIManager.GetComponent<SpriteText>(go, "bonus_text_" + j.ToString());

                if (icon != null && text != null)
                {
                    IgUtils.ArrayAppend(ref bonusIcon, icon);
                    IgUtils.ArrayAppend(ref bonusText, text);
                    ++j;
                }
                else
                {
                    run = false;
                }
            }

            locName = IgGUIManager.GetComponent<IgLocalized>(go, "_name");
        }

        /// <summary>
        /// Unlike the base class, this does not mark items as seen. Buttons in the equipped lists
        /// refresh their info on every tap change, so the equipped mark follows the unit.
        /// </summary>
        public override void SetTapState(bool istap, bool update, IgUnit unit)
        {
            button.Tap = istap;
            if (update || isequip)
            {
                UpdateInfo(unit);
            }
        }

        /// <summary>
        /// Returns without changes when the id is not an ammunition entry. Otherwise it localizes
        /// the name and fills the bonus elements. The count is fixed at 1, so the button can always
        /// be dragged.
        /// </summary>
        public override void UpdateInfo(IgUnit unit)
        {
            IgDatabase.Ammunition ammunition = IgSingletonClassic<IgDatabase>.instance.FindAmmunitionById(id);
            if (ammunition == null) return;

            locName.Localize(IgDatabase.GetAmmunitionNameTag(ammunition.id));

            IgShopInfo.GetBonusElementsDelegate elements = new IgShopInfo.GetBonusElementsDelegate(
                delegate(out IgAutoSetupIcon[] bi, out SpriteText[] bt) {
                    bi = bonusIcon;
                    bt = bonusText;
                });

            IgShopInfo.SetupBonus(ammunition, elements, true);

            _count = 1;

            isDragable = (_count > 0);


            UpdateModificator(unit);
        }

        /// <summary>
        /// CHALLENGE_COMPLETE marks an entry that was bought and is on the unit. Otherwise NEW_RED
        /// or EMPTY follows the profile's ammunition flags, as in the base class.
        /// </summary>
        public override void UpdateModificator(IgUnit unit)
        {
            string ic_id = string.Empty;

            if (unit.IsAmmunitionEquipped(id) && IgSingletonClassic<IgPlayerProfile>.instance.AmmunitionWasBuyed(id))
            {
                ic_id = "CHALLENGE_COMPLETE";
            }
            else
            {
                if (isequip && IgSingletonClassic<IgPlayerProfile>.instance.IsNewEquipShopItem(id, true)
                || (!isequip && IgSingletonClassic<IgPlayerProfile>.instance.IsNewViewShopItem(id, true)))
                {
                    ic_id = "NEW_RED";
                }
                else
                {
                    ic_id = "EMPTY";
                }
            }
            bubble.SetupIcon(ic_id);
        }

        protected override void PlayFXEffect(SimpleSprite par, float z)
        {
            //do nothing at all
        }
    }
    #endregion
}
