/*
 * Drives a singleton HUD button that opens the chest storage dialog and previews the player's best
 * chest. Show and Hide toggle its panels, and ChangeState refreshes the icon and block state on
 * Show and again when the storage closes. GetBetterLootIndex is shared with IgChestStorage, which
 * uses it to choose the default selection. ShowChestStorage turns the character camera off while
 * the storage is open and turns it back on from the hide callback.
 */
using System;
using UnityEngine;

public class IgChestStorageButton : IgSingletonMonoBehaviour<IgChestStorageButton>
{
    public IgChestStorage storage;

    private bool _isshow;
    public bool IsShow { get { return _isshow; } private set { _isshow = value; } }

    public UIPanel[] panels;
    public IgGUIInputHelper button;

    public IgAutoSetupIcon chestIcon;

    public int x_enable_inapps = -124;
    public int x_disable_inapps;

    private bool wasStarted;

    public Camera CharacterCamera;

    public Action onHideStorage;
    
    public void Show()
    {
        if (!wasStarted) Start();

        if (IsShow) return;

        IsShow = true;

        IgGUIManager.SetStatePanels(panels, true, false);

        ChangeState();
    }

    public void Hide()
    {
        if (!IsShow) return;

        IsShow = false;

        IgGUIManager.SetStatePanels(panels, false, false);
    }

    void Start()
    {
        if (wasStarted) return;

        wasStarted = true;

        Vector3 v3 = button.gameObject.transform.localPosition;
        v3.x = x_disable_inapps;
        button.gameObject.transform.localPosition = v3;

        button.Clicked += ShowChestStorage;

        IgGUIManager.SetStatePanels(panels, false, true);
    }

    void ChangeState()
    {
        // The best slot is empty only when every slot is empty, so the gray icon means the player
        // holds no loot.
        string lootid = IgSingletonClassic<IgPlayerProfile>.i.loot(GetBetterLootIndex());

        if (string.IsNullOrEmpty(lootid))
        {
            button.block = true;

            chestIcon.grayRegim = true;
            chestIcon.SetupIcon("LOOT");

            SetAnimation(0);
        }
        else
        {
            button.block = false;

            chestIcon.grayRegim = false;
            chestIcon.SetupChestIcon(lootid);

            bool isfull = IgSingletonClassic<IgPlayerProfile>.i.IsFullLoot;

            SetAnimation(isfull ? 2 : 1);
        }
    }

    /// <summary>
    /// Scans LOOT_CAP slots, skipping empty or unknown ids. It keeps a slot whenever Compare(max,
    /// tp) is not positive, so on equal prices the later slot wins. It returns -1 if nothing
    /// qualifies.
    /// </summary>
    public static int GetBetterLootIndex()
    {
        int indx = -1;
        int lcap = IgPlayerProfile.LOOT_CAP;

        IgCurrencyConverter.Price max = new IgCurrencyConverter.Price();
        for (int i = 0; i < lcap; i++)
        {
            string id = IgSingletonClassic<IgPlayerProfile>.i.loot(i);
            if (string.IsNullOrEmpty(id)) continue;

            IgDatabase.Loot l = IgSingletonClassic<IgDatabase>.i.GetLootByIndex(id);
            if (l == null) continue;
            IgCurrencyConverter.Price tp = IgCurrencyConverter.GetChestOpenPrice(l);

            if (IgCurrencyConverter.Price.Compare(max, tp) <= 0)
            {
                max = tp;
                indx = i;
            }
        }

        return indx;
    }

    void SetAnimation(int idx)
    {
        if (!IgSingletonClassic<IgPlayerProfile>.i.GetHint(IgPlayerProfile.TutorialHint.SHOP_LOOT_CHANGED_YELLOW)) return;
    }

    public void ShowChestStorage()
    {
        // If the guide dialog intercepts the press, storage is not opened now; the passed callback
        // clicks the button again later.
        if (IgGuideDialog.ShowUnitInfoChests(() => { button.Click(); })) return;

        // Captured by the hide callback and read when it runs, so setting it after ShowStorage
        // returns still takes effect.
        bool needEnableCharacters = false;

        storage.ShowStorage(() =>
            {
                ChangeState();
                if (needEnableCharacters)
                {
                    CharacterCamera.enabled = true;
                }
                if (onHideStorage != null)
                {
                    onHideStorage();
                }
            }
        );

        if (CharacterCamera.enabled)
        {
            needEnableCharacters = true;
            CharacterCamera.enabled = false;
        }
    }
}
