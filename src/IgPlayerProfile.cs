/*
 * Keeps the player's saved profile: hint flags, shop items and their view states, ammunition,
 * units, loot, currency, missions, pack progress, challenges and social preferences, all held in
 * one nested Data object that IgPrefs saves under PREFS_KEY. Economy state sits in a
 * SwitchableData set, with a main set and an optional tutorial set, and the private sdata property
 * sends every read and write to whichever set is active. Each mutation calls Modified, which bumps
 * a change tag and schedules onModify. Save writes only when that tag differs from the last saved
 * one, and the Pulse callback raises onModify at most once per pulse. The constructor loads,
 * migrates old data in OnGameUpdate, seeds starter inventory on first run and hooks focus, pause
 * and quit to Save.
 */
#define ENABLE_LOG
using UnityEngine;
using System;
using System.Linq;
using System.Collections.Generic;
using Object = UnityEngine.Object;

public class IgPlayerProfile : IgSingletonClassic<IgPlayerProfile>, IgModTagged
{
    /// <summary>
    /// Each member's numeric value is its index into data.hints, so values are persisted positions.
    /// Renumbering a member would make saved profiles read another hint's flag. Gaps such as 15 or
    /// 19 are indices that no member uses.
    /// </summary>
    public enum TutorialHint
    {
        OPTIONS_SLIDER_GEN,
        OPTIONS_SLIDER_IND,

        MISSIONS_ABOUT,
        MISSIONS_LOCK_MISS,
        MISSIONS_LOCK_PACK,
        MISSIONS_INFO_PACK,
        MISSIONS_SELECT_COMP,
        MISSIONS_SELECT_NEXT,

        MONEYSHOP_SLIDER,

        ACHIEVEMENTCENTER_ABOUT,
        ACHIEVEMENTCENTER_SLIDER,

        TEAM_CAROUSEL,
        TEAM_ICON_TAP,
        TEAM_ARC_SECONDARY,
        TEAM_ARC_PRIMARY,
        TEAM_ARC_SLOT_ON = 16,
        TEAM_ARC_SLOT_OFF = 17,
        TEAM_ARC_NAME = 18,
        TEAM_ARC_CENTER = 20,

        SHOP_LOOT_CHANGED_YELLOW = 21,
		
		UNIT_INFO_SPECIAL_SKILL         = 30,
		UNIT_INFO_BASE_CHRACTERISTICS   = 31,
		UNIT_INFO_UPGRADE_CHRACTERISTICS= 32,
		UNIT_INFO_UPGRADE_CHRACTERISTICS_BUTTON = 33,
		UNIT_INFO_UPGRADE_SPECIAL_BUTTON= 34,
		UNIT_INFO_BASE_DESCRIPTION      = 35,
		
		UNIT_INFO_EQUIPMENT_INFO        = 36,
		UNIT_INFO_SHOP                  = 37,
		UNIT_INFO_INVENTORY             = 38,
		UNIT_INFO_CHESTS                = 39,
		UNIT_INFO_SHOP_ITEM             = 40,
		UNIT_INFO_SHOP_SLIDER           = 41,
		UNIT_INFO_INVENTORY_SLIDER      = 42,
		UNIT_INFO_CAP                   = 43,
		UNIT_INFO_TRANSPORT_EMPTY_SLOT  = 44,
		
		UNIT_SKIN_INFO                  = 45,
		
		UNIT_TRY_CHANGE_ITEM            = 46,

		MISSIONS_MEX_PACK               = 50,
		MISSIONS_MEX_PACK_SELECTED      = 51,
		MISSIONS_AFTER_FIRST_MEX_MISSION= 52,
		
		CHALLENGES_PANEL                = 60,
		TASK_PANEL                      = 61,
		LOST_CHEST                      = 62,
		
		FACEBOOK_PAGE                   = 63,
		
		BONUS_LOOT                      = 64,
		BONUS_DESTROY                   = 65,
		BONUS_LOOT_AP                   = 66,
		BONUS_LOOT_HP                   = 67,
		BONUS_LOOT_DMG                  = 68,
		BONUS_LOOT_CD                   = 69,
		BONUS_LOOT_RF                   = 70,
		
		MONEY_LOWCOINS                  = 71,
		MONEY_LOWCOINS_SHOW             = 72,
		
		MONEY_LOWGEMS                   = 73,
		MONEY_LOWGEMS_SHOW              = 74,
		
        COUNTER_PANEL                   = 75,
        KAMIKADZE                       = 76,
        SPAWN_COUNTER_PANEL             = 77,
        SPAWN_INDICATOR                 = 78,
        CHALLENGE_PAUSEINFO             = 80,
        UNBLOCKED_SKILL_INFO            = 81,
        
        BLOCK_FIRST_ADVICE              = 89,

        SPECIAL_REWARD_TUTORIAL_A       = 90,
        SPECIAL_REWARD_TUTORIAL_B       = 91
    };

    /// <summary>
    /// Values index MissionStatus.hints. NONE is negative, so GetMissionHint returns false for it
    /// and SetMissionHint ignores it.
    /// </summary>
    public enum MissionHint
    {
        NONE = -1,

        PERFECT_EASY,
        PERFECT_NORMAL,
        PERFECT_HARD
    };

    /// <summary>
    /// Values index data.hintsValues, an integer counterpart of the boolean hint flags.
    /// </summary>
    public enum TutorialHintValue
    {
        MONEY_LOWCOINS_CHECK,
        MONEY_LOWGEMS_CHECK
    };

    /// <summary>
    /// Per-unit record in the active SwitchableData. GetUnitInfo creates it the first time an
    /// allied unit is asked for.
    /// </summary>
    [SaveGameSerialize]
    public class UnitInfo
    {
        public IgUnitDesc desc;
        public IgUnitUpgrades upgrades;
        public bool isbuy; // buy?
        public bool isnew; // new?

        /// <summary>
        /// Marked DoNotSerialize because it is derived from desc.statId and not stored on its own.
        /// </summary>
        [DoNotSerialize]
        public string id { get { return desc.statId; } }

        public System.DateTimeOffset deadTill;
        /// <summary>
        /// While isResurrectionEnabled is false this is always false, whatever deadTill holds;
        /// MinValue in deadTill means alive.
        /// </summary>
        public bool isDead { get { return isResurrectionEnabled && deadTill != System.DateTimeOffset.MinValue; } }
    }
    public static readonly bool isResurrectionEnabled = false;

    /// <summary>
    /// One record per mission the player has started. UpdateMissionState creates it and only ever
    /// raises victory and difficulty.
    /// </summary>
    [SaveGameSerialize]
    class MissionStatus
    {
        public string id;
        public bool victory; // achieved victory atleast once in this mission
        public IgMissionDifficulty difficulty; // highest completed difficulty
        /// <summary>
        /// Integer values of every difficulty the mission has been won on, used by
        /// IsMissionDifficultyVictoried.
        /// </summary>
        public int[] diffs;

        /// <summary>
        /// Set from the mission-end event's results on each victory and read back by
        /// GetMissionResults with an "as" cast.
        /// </summary>
        public object results;

        /// <summary>
        /// Indexed by MissionHint values and grown on demand by SetMissionHint.
        /// </summary>
        public bool[] hints = new bool[0];
    }

    [SaveGameSerialize]
    public class MissionResultsSoma1
    {
        public int lostUnits;
    }

    /// <summary>
    /// Progress flags per mission pack. SetMissionPackProgress only turns them from false to true,
    /// never back.
    /// </summary>
    [SaveGameSerialize]
    class PackStatus
    {
        public IgDatabase.MissionPack.Ident id;
        public bool wasbuy = false;
        public bool wasunlock = false;
        public bool wasnew = false;
    }

    [SaveGameSerialize]
    public class TwitterPref
    {
        public string user_id = null;
        public string user_screen_name = null;
        public string user_token = null;
        public string user_token_secret = null;
        public bool post = false; // Post to twitter automatically ?

        /// <summary>
        /// Kept as an empty array rather than null. SetTwitterUserIcon also turns a null icon into
        /// an empty one.
        /// </summary>
        public byte[] userIcon = new byte[0];
    }

    [SaveGameSerialize]
    public class FacebookPref
    {
        public string userName = null;
        public string accessToken = null;
        public bool post = false; // Post to facebook automatically ?
    }

    /// <summary>
    /// Used both for the fixed slots of current challenges and for the growing list of completed
    /// ones.
    /// </summary>
    [SaveGameSerialize]
    public class Challenge
    {
        public string id;
        public System.DateTimeOffset timestamp;
        public bool[] shared = new bool[0];
    }

    [SaveGameSerialize]
    class ShopItem
    {
        public string id;
        public int count;
    }

    /// <summary>
    /// View state of one shop item or ammunition id. newView means not yet looked at in the shop,
    /// and newEquip means not yet equipped.
    /// </summary>
    [SaveGameSerialize]
    class ShopState
    {
        public string id;
        public bool view;
        public bool newView;
        public bool newEquip;

        /// <summary>
        /// These defaults apply only when no initializer is used. AddViewShopItem always sets all
        /// four fields itself.
        /// </summary>
        public ShopState()
        {
            view = false;
            newView = newEquip = true;
        }
    }

    /// <summary>
    /// Root object that is serialized whole. Fields marked DoNotSerialize are rebuilt at run time.
    /// </summary>
    [SaveGameSerialize]
    class Data
    {
        public int bundleVersion = 0;

        /// <summary>
        /// Currency and inventory state that can be swapped out. The main set always exists, and a
        /// separate tutorial set exists only while tutorial mode is on.
        /// </summary>
        [SaveGameSerialize]
        public class SwitchableData
        {
            public int money = 0;
            public int gems = 0;
			public UnitInfo[] unitInfos = new UnitInfo[0];
            /// <summary>
            /// Sized to LOOT_CAP slots up front. An empty slot holds null.
            /// </summary>
            public string[] loot = new string[LOOT_CAP];
            public ShopItem[] shopItems = new ShopItem[0];
            public string[] ammunition = new string[0];
            public ShopState[] itemsStates = new ShopState[0];
            public ShopState[] ammosStates = new ShopState[0];
        }

        public int challengePoints = 0;
        /// <summary>
        /// Fixed number of slots holding unit statIds. A null or empty entry is an empty slot.
        /// </summary>
        public string[] team = new string[MAX_TEAM_SIZE]; // list of statIds
        public string lastMission;
        public Challenge[] completeChallenges = new Challenge[0];
        /// <summary>
        /// Left null until InitCurrentChallenges. isCurrentChallengesInited and
        /// currentChallengesCount test that null.
        /// </summary>
        public Challenge[] currentChallenges;
        /// <summary>
        /// Change counter that Modified increments. It is not persisted, so it starts fresh on
        /// every run.
        /// </summary>
        [DoNotSerialize]
        public IgModTag mTag = null;
        /// <summary>
        /// Value of mTag at the last save or load. It equals mTag exactly when the profile has no
        /// unsaved changes.
        /// </summary>
        [DoNotSerialize]
        public IgModTag mSaveTag = null;
        public TwitterPref twitterPref; // twitter login credentials
        public FacebookPref facebookPref;
        public int sharingProgressPoints;
        [Serialize]
        public SwitchableData main;
        /// <summary>
        /// Null outside tutorial mode. CreateTutorial and DropTutorial build and discard it.
        /// </summary>
        [Serialize]
        public SwitchableData tutorial;
        public DateTime timeStamp = DateTime.MinValue;
        public MissionStatus[] missions = new MissionStatus[0];
        public PackStatus[] packsProgress = new PackStatus[0];

        public System.DateTimeOffset dateLastAdvice = new System.DateTime(2014, 1, 1);

        public List<IgDatabase.BankItem> coinsList = new List<IgDatabase.BankItem>();
        public List<IgDatabase.BankItem> gemsList = new List<IgDatabase.BankItem>();
        public List<string> idPurchase = new List<string>();

        /// <summary>
        /// A brand-new Data has true here. The constructor uses that to run InitInventory exactly
        /// once, then clears it and persists the change.
        /// </summary>
        public bool firstTime = true;
        public bool[] hints = new bool[0];
        public int[] hintsValues = new int[0];
        public string versionType = string.Empty;

        public Data()
        {
            main = new SwitchableData();
        }

        public void CreateTutorial()
        {
            tutorial = new SwitchableData();
        }

        public void DropTutorial()
        {
            tutorial = null;
        }
    }

    Data data;
    bool isTutorialMode;

    /// <summary>
    /// Indices beyond the stored array read as false, so hints added later to the enum start unset
    /// on old profiles.
    /// </summary>
    public bool GetHint(TutorialHint h)
    {
        int i = (int)h;
        if (i >= 0 && i < data.hints.Length)
            return data.hints[i];
        return false;
    }
    /// <summary>
    /// Any missing level (no missions, unknown id, empty hints, out-of-range index) yields false
    /// rather than an exception.
    /// </summary>
    public bool GetMissionHint(string id, MissionHint h)
    {
        if (data.missions == null || data.missions.Length == 0)
            return false;
        int mission_idx = System.Array.FindIndex(data.missions,
            obj => obj.id == id);
        if (mission_idx == -1)
            return false;
        var mission = data.missions[mission_idx];
        if (mission.hints == null || mission.hints.Length == 0)
            return false;
        int i = (int)h;
        if (i >= 0 && i < mission.hints.Length)
            return mission.hints[i];
        return false;
    }

    public int GetHintValue(TutorialHintValue t)
    {
        int i = (int)t;
        if (i >= 0 && i < data.hintsValues.Length)
            return data.hintsValues[i];
        return 0;
    }

    public void SetHint(TutorialHint h)
    {
        SetHint(h, true);
    }

    public void SetMissionHint(string id, MissionHint h)
    {
        SetMissionHint(id, h, true);
    }

    /// <summary>
    /// Grows the array to at least index+1 before writing. For example, setting TEAM_ARC_CENTER
    /// (20) on an empty array produces 21 entries with only the last one set.
    /// </summary>
    public void SetHint(TutorialHint h, bool v)
    {
        int i = (int)h;
        if (i < 0)
            return;
        IgUtils.ArrayGrow(ref data.hints, i + 1);
        data.hints[i] = v;

        Modified();
    }

    /// <summary>
    /// When no mission records exist at all, the method returns without storing anything. An
    /// unknown id in a non-empty list first gets a record through UpdateMissionState, is then
    /// looked up again, and the flag is stored on that record.
    /// </summary>
    public void SetMissionHint(string id, MissionHint h, bool v)
    {
        if (data.missions == null || data.missions.Length == 0)
            return;
        int mission_idx = System.Array.FindIndex(data.missions,
            obj => obj.id == id);
        if (mission_idx == -1)
        {
            UpdateMissionState(id, false, IgMissionDifficulty.CASUAL, null);
            mission_idx = System.Array.FindIndex(data.missions,
                obj => obj.id == id);
            if (mission_idx == -1)
                return;
        }
        var mission = data.missions[mission_idx];

        int i = (int)h;
        if (i < 0)
            return;
        IgUtils.ArrayGrow(ref mission.hints, i + 1);
        mission.hints[i] = v;

        Modified();
    }

    public void SetHintValue(TutorialHintValue t, int v)
    {
        int i = (int)t;
        if (i < 0)
            return;
        IgUtils.ArrayGrow(ref data.hintsValues, i + 1);
        data.hintsValues[i] = v;

        Modified();
    }

    /// <summary>
    /// Read-modify-write through SetHintValue. A value never set counts as 0, so adding 2 to it
    /// stores 2.
    /// </summary>
    public void AddHintValue(TutorialHintValue t, int v)
    {
        SetHintValue(t, v + GetHintValue(t));   
    }

    public void ResetAllHints()
    {
        data.hints = new bool[0];
        data.hintsValues = new int[0];

        Modified();
    }

    /// <summary>
    /// Finds the largest enum value and fills an array up to and including it with true, so every
    /// defined hint and every gap index reads as shown.
    /// </summary>
    public void SkipAllHints()
    {
        System.Array values = System.Enum.GetValues(typeof(TutorialHint));
        int max = 1;
        foreach (int val in values)
        {
            if (val > max)
                max = val;
        }
        data.hints = new bool[max + 1];
        for (int j = 0; j < data.hints.Length; ++j)
        {
            data.hints[j] = true;
        }

        Modified();
    }

    /// <summary>
    /// Every inventory and currency accessor goes through this property. Switching isTutorialMode
    /// redirects them all without touching the main set.
    /// </summary>
    private Data.SwitchableData sdata
    {
        get
        {
            return this.isTutorialMode ? this.data.tutorial : this.data.main;
        }
    }

    /// <summary>
    /// Filled by OnGameUpdate when stored gems are turned into money on load, so other code can
    /// report how much was converted.
    /// </summary>
    public class GemsConversion
    {
        public int gems;
        public int money;
    }
    public GemsConversion gemsConversion { get; private set; }

    public int bundleVersion { get { return this.data.bundleVersion; } }

    /// <summary>
    /// Bundle version read from the save before any later save overwrites it, or -1 when nothing
    /// could be loaded.
    /// </summary>
    public int bundleVersionAtStart { get; private set; }

    public IgPlayerProfile()
    {
        data = new Data();
        // Load replaces data only on success. On failure the fresh Data built above stays, with
        // firstTime still true.
        if (Load())
            this.bundleVersionAtStart = data.bundleVersion;
        else
            this.bundleVersionAtStart = -1;

        // Runs for a new profile, and also for a loaded one whose stored firstTime is still true.
        // Modified makes the seeded inventory count as unsaved.
        if (data.firstTime)
        {
            data.firstTime = false;
            InitInventory();
            Modified();
        }
        // Pulse performs auto-resurrection and the deferred onModify notification, so both depend
        // on this registration.
        IgSingletonMonoBehaviourAuto<IgApp>.i.AddPulse(Pulse, 1f);
        // Saves on focus loss and pause. Save itself skips the write when nothing changed since
        // the last save.
        IgSingletonMonoBehaviourAuto<IgApp>.i.onFocus += delegate(bool f)
        {
            if (!f)
                Save();
        };
        IgSingletonMonoBehaviourAuto<IgApp>.i.onPause += delegate(bool p)
        {
            if(p)
                Save();
        };
        // Saves first, then drops any tutorial set from memory. The tutorial set is serialized
        // with data, so the order decides what reaches the last save.
        IgSingletonMonoBehaviourAuto<IgApp>.i.onQuit += delegate()
        {
            Save();
            SwitchToMain();
        };
        // Forwards each fired BrideRiaEvent to BrideRiaEvent.Dispatch with this profile as the
        // target.
        BrideRiaEvent.AddHandler(delegate(BrideRiaEvent e)
        {
            BrideRiaEvent.Dispatch(this, e);
        });
    }

    public int GetShopItemCount(string id)
    {
        int res = 0;

        // Returns the count of the first entry whose id matches, or 0. Entries nulled by
        // SpentShopItem are skipped.
        Data.SwitchableData sdata = this.sdata;
        // allocation
        if (sdata.shopItems == null)
            sdata.shopItems = new ShopItem[0];

        for (int i = 0; i < sdata.shopItems.Length; ++i)
        {
            if (sdata.shopItems[i] != null && sdata.shopItems[i].id == id)
            {
                res = sdata.shopItems[i].count;
                break;
            }
        }
        return res;
    }

    public int GetAvailableShopItemCount(string id)
    {
        // returns the value from available items, not total, different value (GetShopItemCount)
        return this.GetShopItemCount(id) - this.GetShopItemCountFromUnits(id);
    }

    /// <summary>
    /// Consumes one owned copy. When the count reaches zero the slot is set to null rather than
    /// removed, so the array keeps its length and later adds append a new entry.
    /// </summary>
    public bool SpentShopItem(string id)
    {
        Data.SwitchableData sdata = this.sdata;

        // if not in player profile, item count is 0, exit false
        for (int i = 0; i < sdata.shopItems.Length; i++)
        {
            if (sdata.shopItems[i] != null && sdata.shopItems[i].id == id)
            {
                if (sdata.shopItems[i].count > 0)
                {
                    sdata.shopItems[i].count--;

                    // Returns false both when the id is not owned and when its entry still holds a
                    // zero count.
                    if (sdata.shopItems[i].count == 0)
                        sdata.shopItems[i] = null;

                    Modified();

                    return true;
                }
                else
                    return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Clears the unit's slot without touching shopItems. Equipped copies stay counted as owned, so
    /// the copy becomes available again through GetAvailableShopItemCount.
    /// </summary>
    public void SpentShopItemFromUnit(string statId, int slot)
    {
        UnitInfo info = this.GetUnitInfo(statId);
        if (info == null || info.desc == null || info.desc.items == null || info.desc.items.Length == 0)
            return;
        if (slot < 0 || slot >= info.desc.items.Length)
            return;
        info.desc.items[slot] = null;
        Modified();
    }

    public void AddShopItem(string id)
    {
        this.AddShopItem(id, 1);
    }

    public void AddShopItem(string id, int count)
    {
        this.AddShopItem(this.sdata, id, count);
    }

    public void AddShopItemToMainData(string id, int count)
    {
        this.AddShopItem(this.data.main, id, count);
    }

    /// <summary>
    /// Ids unknown to the database are ignored. Otherwise the count is added to an existing entry
    /// or a new entry is appended, and a view state is recorded whose newView is true only for
    /// buyable new items.
    /// </summary>
    private void AddShopItem(Data.SwitchableData sdata, string id, int count)
    {
        // add it to the list
        var db = IgSingletonClassic<IgDatabase>.instance.FindShopItemById(id);
        if (db == null)
            return;

        // The null check is required because spent-out entries are nulled in place.
        ShopItem item = System.Array.Find(sdata.shopItems, obj => { return obj != null && obj.id == id; });
        if (item != null)
            item.count += count;
        else
        {
            item = new ShopItem {id = id, count = count};
            IgUtils.ArrayAppend(ref sdata.shopItems, item);
        }
        
        // add view state for item
        AddViewShopItem(id, (db.buy && db.isnew), true, false);

        Modified();
    }

    public int GetShopItemsCount()
    {
        int res = 0;

        Data.SwitchableData sdata = this.sdata;

        for (int i = 0; i < sdata.shopItems.Length; ++i)
        {
            if (sdata.shopItems[i] != null && !string.IsNullOrEmpty(sdata.shopItems[i].id))
                res += sdata.shopItems[i].count;
        }
        return res;
    }

    /// <summary>
    /// Equipping does not take the item out of shopItems. Availability is derived by subtracting
    /// equipped copies (see GetShopItemCountFromUnits). Unknown units and slots outside ItemsCount
    /// are ignored.
    /// </summary>
    public void SetShopItemToUnit(string statId, string shopItemId, int slot)
    {
        UnitInfo info = this.GetUnitInfo(statId);
        if (info == null)
            return;

        if (slot < 0 || slot >= info.desc.ItemsCount)
            return;
        // ResizeItems runs before the write, and the bound check uses ItemsCount rather than the
        // current items length.
        info.desc.ResizeItems();
        info.desc.items[slot] = shopItemId;
		
		// Equipping an item also counts as having seen it, so both of its "new" markers are
		// cleared.
		SeeEquipShopItem(shopItemId, false);
		SeeViewShopItem(shopItemId, false);
        Modified();
    }

    /// <summary>
    /// Returns the unit's live items array after ResizeItems, so writes to it change the profile
    /// without calling Modified. Null for unknown units.
    /// </summary>
    public string[] GetShopItemsFromUnit(string statId)
    {
        UnitInfo info = this.GetUnitInfo(statId);
        if (info != null)
        {
            info.desc.ResizeItems();
            return info.desc.items;//id list
        }
        return null;
    }

    // count of available items
    public int GetShopItemCountFromUnits(string shopItemId)
    {
        int res = 0;

        Data.SwitchableData sdata = this.sdata;

        if (sdata.unitInfos == null || sdata.unitInfos.Length == 0)
            return 0;

        for (int i = 0; i < sdata.unitInfos.Length; ++i)
        {
            if (sdata.unitInfos[i].desc.items == null || sdata.unitInfos[i].desc.items.Length == 0)
                continue;
            if (System.Array.FindIndex(sdata.unitInfos[i].desc.items, obj => obj == shopItemId) == -1)
                continue;
            // Only slots below both the array length and ItemsCount are counted. For example,
            // items [mdk, mdk] with ItemsCount 1 counts one copy. The FindIndex above skips units
            // that hold none.
            int len = Mathf.Min(sdata.unitInfos[i].desc.items.Length, sdata.unitInfos[i].desc.ItemsCount);
            for (int j = 0; j < len; ++j)
            {
                if (sdata.unitInfos[i].desc.items[j] == shopItemId)
                    res++;
            }
        }

        return res;
    }

    /// <summary>
    /// Flattens counts into repeated ids. For example, two medikits and one mine give [mdk, mdk,
    /// mine].
    /// </summary>
    public string[] GetAllShopItems()
    {
        string[] res = new string[0];

        Data.SwitchableData sdata = this.sdata;

        if (sdata.shopItems != null)
        {
            for (int i = 0; i < sdata.shopItems.Length; ++i)
            {
                if (sdata.shopItems[i] != null)
                {
                    for (int j = 0; j < sdata.shopItems[i].count; ++j)//count can be higher than 1
                        IgUtils.ArrayPush(ref res, sdata.shopItems[i].id);
                }
            }
        }
        return res;
    }

    /// <summary>
    /// The ammo flag picks between the ammunition and shop-item state lists. An id with no state
    /// reads as false in this and the other flag getters.
    /// </summary>
    public bool IsViewShopItem(string id, bool ammo)
    {
        var item = System.Array.Find(ammo ? sdata.ammosStates : sdata.itemsStates, obj => obj.id == id);
        if (item == null)
            return false;
        return item.view;
    }

    public bool IsNewViewShopItem(string id, bool ammo)
    {
        var item = System.Array.Find(ammo ? sdata.ammosStates : sdata.itemsStates, obj => obj.id == id);
        if (item == null)
            return false;
        return item.newView;
    }

    /// <summary>
    /// True when any state in the chosen list is still unseen, whether or not the item is owned.
    /// </summary>
    public bool NewViewShopItemsExist(bool ammo)
    {
        return System.Array.Find(ammo ? sdata.ammosStates : sdata.itemsStates, obj => obj.newView) != null;
    }

    /// <summary>
    /// Only unseen ammunition that exists in the database, matches the type mask and fits the given
    /// unit counts.
    /// </summary>
    public bool NewViewAmmunitionExist(IgDatabase.Ammunition.AmmunitionTypeMask at, string statId)
    {
        return System.Array.Find(sdata.ammosStates, (obj) => { 
            if (!obj.newView)
                return false;
            IgDatabase.Ammunition info = IgSingletonClassic<IgDatabase>.instance.FindAmmunitionById(obj.id);
            if (info == null)
                return false;
            return info.CheckType(at) && info.IsAmmunitionFor(statId);
        }) != null;
    }

    /// <summary>
    /// Like NewViewAmmunitionExist, but it tests the newEquip flag and also requires the ammunition
    /// to have been bought.
    /// </summary>
    public bool NewEquipAmmunitionExist(IgDatabase.Ammunition.AmmunitionTypeMask at, string statId)
    {
        return System.Array.Find(sdata.ammosStates, (obj) =>
        {
            if (!obj.newEquip)
                return false;
            if (!AmmunitionWasBuyed(obj.id))
                return false;
            IgDatabase.Ammunition info = IgSingletonClassic<IgDatabase>.instance.FindAmmunitionById(obj.id);
            if (info == null)
                return false;
            return info.CheckType(at) && info.IsAmmunitionFor(statId);
        }) != null;
    }

    public string GetFirstNewViewShopItem(bool ammo)
    {
        var item = System.Array.Find(ammo ? sdata.ammosStates : sdata.itemsStates, obj => obj.newView);
        if (item == null)
            return string.Empty;
        return item.id;
    }

    public bool IsNewEquipShopItem(string id, bool ammo)
    {
        var item = System.Array.Find(ammo ? sdata.ammosStates : sdata.itemsStates, obj => obj.id == id);
        if (item == null)
            return false;
        return item.newEquip;
    }

    /// <summary>
    /// Only owned entries count: ammunition must be bought, and shop items must have a count above
    /// zero.
    /// </summary>
    public bool NewEquipShopItemsExist(bool ammo)
    {
        return System.Array.Find(ammo ? sdata.ammosStates : sdata.itemsStates, obj => {
            return obj.newEquip && (ammo ? AmmunitionWasBuyed(obj.id) : GetShopItemCount(obj.id) > 0);
        }) != null;
    }

    public string GetFirstNewEquipShopItem(bool ammo)
    {
        var item = System.Array.Find(ammo ? sdata.ammosStates : sdata.itemsStates, obj => {
            return obj.newEquip && (ammo ? AmmunitionWasBuyed(obj.id) : GetShopItemCount(obj.id) > 0);
        });
        if (item == null)
            return string.Empty;
        return item.id;
    }

    /// <summary>
    /// A new state takes the flags as given. An existing state is marked viewed and its flags can
    /// only be cleared, never set again. For example, an existing newView of true combined with a
    /// false argument becomes false.
    /// </summary>
    public void AddViewShopItem(string id, bool newView, bool newEquip, bool ammo)
    {
        var item = System.Array.Find(ammo ? sdata.ammosStates : sdata.itemsStates, obj => obj.id == id);
        if (item == null)
        {
            item = new ShopState { id = id, view = true, newView = newView, newEquip = newEquip };
            if (ammo)
                IgUtils.ArrayAppend(ref sdata.ammosStates, item);
            else
                IgUtils.ArrayAppend(ref sdata.itemsStates, item);
        }
        else
        {
            item.view = true;
            item.newView &= newView;
            item.newEquip &= newEquip;
        }
        Modified();
    }

    /// <summary>
    /// Clears only newView. Unknown ids are ignored.
    /// </summary>
    public void SeeViewShopItem(string id, bool ammo)
    {
        var item = System.Array.Find(ammo ? sdata.ammosStates : sdata.itemsStates, obj => obj.id == id);
        if (item == null)
            return;
        item.newView = false;
        Modified();
    }

    public void SeeEquipShopItem(string id, bool ammo)
    {
        var item = System.Array.Find(ammo ? sdata.ammosStates : sdata.itemsStates, obj => obj.id == id);
        if (item == null)
            return;
        item.newEquip = false;
        Modified();
    }

    /// <summary>
    /// Updates the shop list for mission and miss progress, remove not available elements.
    /// </summary>
    public void UpdateShopListForMissionProgress(bool ammo)
    {
        // Drops states whose item no longer exists or is no longer available, then adds states for
        // buyable available items. A new item is added only when it belongs to a pack and that
        // pack is available.
        if (!ammo)
        {
            IgUtils.ArrayRemoveIf(ref sdata.itemsStates, i => {
                var shopItem = IgSingletonClassic<IgDatabase>.i.FindShopItemById(i.id);
                return shopItem == null || !shopItem.IsAvailable(); 
            });
            List<IgDatabase.ShopItem> items = IgSingletonClassic<IgDatabase>.instance.AllShopItems;
            for (int i = 0; i < items.Count; ++i)
            {
                var item = items[i];
                // Skips buyable new items that belong to no pack; those get their state when they
                // are acquired (see AddShopItem).
                if (item.buy && item.isnew && item.pack == IgDatabase.MissionPack.Ident.NONE)
                    continue;
                if (!item.IsAvailable())
                    continue;
                if (item.buy)
                {
                    if (!item.isnew || IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackAvailable(item.pack))
                        AddViewShopItem(item.id, (item.isnew && item.buy), true, false);
                }
            }
        }
        else
        {
            IgUtils.ArrayRemoveIf(ref sdata.ammosStates, i =>
            {
                IgDatabase.Ammunition amm = IgSingletonClassic<IgDatabase>.i.FindAmmunitionById(i.id);
                return amm == null || !amm.IsAvailable();
            });
            var items = IgSingletonClassic<IgDatabase>.instance.ammunitions;
            if (items == null || items.Length == 0)
                return;
            for (int i = 0; i < items.Length; ++i)
            {
                if(items[i].IsAvailable())
                {
                    // newView is set only for new ammunition that costs something. Free ammunition
                    // is then bought right away, so it never needs a purchase.
                    AddViewShopItem(items[i].id, items[i].isnew && (items[i].price > 0), items[i].isnew, true);
                    if(items[i].price == 0)
                        IgSingletonClassic<IgPlayerProfile>.instance.BuyAmmunition(items[i].id);
                }
            }
            
        }
        Modified();
    }

    /// <summary>
    /// Creates or updates a state for every database entry of the chosen kind with both flags
    /// false. Through the AND in AddViewShopItem this clears every marker.
    /// </summary>
    public void AllShopItemsToView(bool ammo)
    {
        //clean up new and equip flags for items in shop
        if (!ammo)
        {
            List<IgDatabase.ShopItem> items = IgSingletonClassic<IgDatabase>.instance.AllShopItems;
            for (int i = 0; i < items.Count; ++i)
            {
                AddViewShopItem(items[i].id, false, false, false);
            }
        }
        else
        {
            var items = IgSingletonClassic<IgDatabase>.instance.ammunitions;
            for (int i = 0; i < items.Length; ++i)
            {
                AddViewShopItem(items[i].id, false, false, true);
            }
        }
        Modified();
    }

    public bool AmmunitionWasBuyed(string id)
    {
        if (sdata.ammunition == null || sdata.ammunition.Length == 0)
            return false;
        return sdata.ammunition.Contains(id);
    }

    /// <summary>
    /// Live array of bought ammunition ids in the active set.
    /// </summary>
    public string[] AmmunitionData
    {
        get
        {
            return sdata.ammunition;
        }
    }

    /// <summary>
    /// Appends the id only when it is not already present.
    /// </summary>
    public void BuyAmmunition(string id)
    {
        IgUtils.ArrayAppendUnique(ref sdata.ammunition, id);
        Modified();
    }

    public void AdviceSetTimeLastNow()
    {
        data.dateLastAdvice = System.DateTimeOffset.Now;
        Modified();
    }

    public System.DateTimeOffset AdviceLastTimeCheck()
    {
        return data.dateLastAdvice;
    }

    /// <summary>
    /// Compares the stored advice time with the current time through IgUtils.CompareDateTimeOffset
    /// and returns true on a negative result.
    /// </summary>
    public bool AdviceCanGiveMoney()
    {
        return IgUtils.CompareDateTimeOffset(data.dateLastAdvice, System.DateTimeOffset.Now) < 0 ? true : false; 
    }

    /// <summary>
    /// Callbacks for the bank-list update below. Only one of the two fires per call.
    /// </summary>
    public delegate void ChangeShopMoney();
    public ChangeShopMoney changeMoneyGood;
    public ChangeShopMoney changeMoneyBad;

    /// <summary>
    /// Replaces both stored bank lists only when both incoming lists are non-empty, then forces a
    /// save. Otherwise the stored lists stay as they were and changeMoneyBad fires.
    /// </summary>
    public void AddMoney(List<IgDatabase.BankItem> coinsListSK, List<IgDatabase.BankItem> gemsListSK)
    {
        if (coinsListSK != null && coinsListSK.Count > 0 && gemsListSK != null && gemsListSK.Count > 0)
        {
            data.coinsList.Clear();
            data.gemsList.Clear();
            for (int i = 0; i < coinsListSK.Count; ++i )
                data.coinsList.Add(coinsListSK[i]);
            for (int i = 0; i < gemsListSK.Count; ++i)
                data.gemsList.Add(gemsListSK[i]);

            IgSingletonClassic<IgPlayerProfile>.instance.Save(true);
            
            if (changeMoneyGood != null)
                changeMoneyGood();
        }
        else
        {
            if (changeMoneyBad != null)
                changeMoneyBad();
        }
    }

    public List<IgDatabase.BankItem> GetCoins()
    {
        return data.coinsList;
    }
    public List<IgDatabase.BankItem> GetGems()
    {
        return data.gemsList;
    }

    /// <summary>
    /// True while any purchase id added by AddPurchase has not yet been removed.
    /// </summary>
    public bool isPurchase()
    {
        if (data.idPurchase == null || data.idPurchase.Count == 0)
            return false;
        return true;
    }

    public void RemovePurchase(string idPurchase)
    {
        bool isR = data.idPurchase.Remove(idPurchase);
        if (!isR)
        {
            // can happen with 2 player profiles and 1 apple id: money bought in first profile, added in second
            Debug.LogError("petrova error. no error, if 2 player profile and 1 apple id. money buy in first profile, add in second.idPurchase = " + idPurchase);
        }
    }

    /// <summary>
    /// Does not call Modified, so the id reaches storage with the next save that is forced or has
    /// some other change.
    /// </summary>
    public void AddPurchase(string idPurchase)
    {
        data.idPurchase.Add(idPurchase );
    }

    public TwitterPref GetTwitterPref()
    {
        if (data.twitterPref == null)
            data.twitterPref = new TwitterPref();
        return data.twitterPref;
    }

    /// <summary>
    /// Replaces all credentials but carries over any icon already stored.
    /// </summary>
    public void SetTwitterPref(string uid, string usn, string ut, string uit, bool post)
    {
        byte[] userIcon = null;
        if (data.twitterPref != null)
            userIcon = data.twitterPref.userIcon;
        else
            userIcon = new byte[0];

        data.twitterPref = new TwitterPref
        {
            user_id = uid,
            user_screen_name = usn,
            user_token = ut,
            user_token_secret = uit,
            post = post,
            userIcon = userIcon
        };
        Modified();
    }

    /// <summary>
    /// Does not call Modified, so the icon is stored with the next save triggered by another change
    /// or forced.
    /// </summary>
    public void SetTwitterUserIcon(byte[] ui)
    {
        if (ui == null)
            ui = new byte[0];
        if (data.twitterPref == null)
        {
            data.twitterPref = new TwitterPref();
        }

        data.twitterPref.userIcon = ui;
    }

    public FacebookPref GetFacebookPref()
    {
        if (data.facebookPref == null)
            data.facebookPref = new FacebookPref();
        return data.facebookPref;
    }

    /// <summary>
    /// Replaces the whole preference object. The previous values are not merged in.
    /// </summary>
    public void SetFacebookPref(string userName, string accessToken, bool post)
    {
        data.facebookPref = new FacebookPref
        {
            userName = userName,
            accessToken = accessToken,
            post = post
        };
        Modified();
    }

    public int SharingProgressPoints
    {
        get { return data.sharingProgressPoints; }
    }

    /// <summary>
    /// Adds pt to the stored total and returns the new total.
    /// </summary>
    public int AddSharingPoints(int pt)
    {
        data.sharingProgressPoints += pt;
        Modified();
        return data.sharingProgressPoints;
    }

    public string playerName { get { return this.GetPlayerName(); } }

    /// <summary>
    /// The getter returns the stored array itself. Editing its elements in place does not call
    /// Modified, while assigning a new array does.
    /// </summary>
    public string[] team {
        get
        {
            return data.team;
        }
        set
        {
            data.team = value;
            Modified();
        }
    }

    /// <summary>
    /// A team whose slots are all null or empty counts as empty.
    /// </summary>
    public bool IsTeamEmpty()
    {
        if (this.team == null || this.team.Length == 0)
            return true;
        for (int i = 0; i < this.team.Length; ++i)
        {
            if (string.IsNullOrEmpty(this.team[i]) == false)
                return false;
        }
        return true;

    }

    /// <summary>
    /// Returns a new array of MAX_TEAM_SIZE clones indexed like the team slots. An empty slot stays
    /// null because GetUnitInfo returns null for an empty id.
    /// </summary>
    public IgUnitDesc[] teamDesc {
        get
        {
            IgUnitDesc[] res = new IgUnitDesc[MAX_TEAM_SIZE];
            if (data.team == null || data.team.Length == 0)
                return res;
            for (int i = 0; i < this.team.Length; ++i)
            {
                UnitInfo info = this.GetUnitInfo(this.team[i]);
                if (info == null)
                    continue;
                res[i] = info.desc.Clone();
            }
            return res;
        }
    }

    /// <summary>
    /// In tutorial mode the balance shown is the main set plus the tutorial set. Spending and
    /// adding go through sdata to the active set only.
    /// </summary>
    public int money { get { return data.main.money + (this.isTutorialMode ? this.data.tutorial.money : 0); } }
    public int gems { get { return data.main.gems + (this.isTutorialMode ? this.data.tutorial.gems : 0); } }

    public int GetCurrency(IgCurrency curr)
    {
        return curr == IgCurrency.Gems ? this.gems : this.money;
    }

    /// <summary>
    /// Units of the active set only. The tutorial set starts empty.
    /// </summary>
    public UnitInfo[] units
    {
        get { return this.sdata.unitInfos; }
    }
    public string lastMission
    {
        get { return data.lastMission; }
        set { data.lastMission = value; Modified(); }
    }

    /// <summary>
    /// True when no Modified call has happened since the last save or load.
    /// </summary>
    public bool saved
    {
        get
        {
            return data.mSaveTag == data.mTag;
        }
    }

    public IgModTag ModTag()
    {
        return data.mTag;
    }

    /// <summary>
    /// Out-of-range indices and a missing array both give null instead of throwing.
    /// </summary>
    public string loot(int idx)
    {
        Data.SwitchableData sdata = this.sdata;

        return (sdata.loot != null && idx >= 0 && idx < sdata.loot.Length) ? sdata.loot[idx] : null;
    }

    public int GetLootCount()
    {
        int res = 0;
        Data.SwitchableData sdata = this.sdata;
        for (int i = 0; i < sdata.loot.Length; ++i)
        {
            if (!string.IsNullOrEmpty(sdata.loot[i]))
                res++;
        }
        return res;
    }

	/// <summary>
	/// True only with at least LOOT_CAP slots, all of them holding a non-empty id.
	/// </summary>
	public bool IsFullLoot
	{
		get
		{
			Data.SwitchableData sdata = this.sdata;
			if (sdata.loot == null || sdata.loot.Length < LOOT_CAP)
				return false;
			for (int i = 0; i < sdata.loot.Length; ++i)
			{
				if (string.IsNullOrEmpty(sdata.loot[i]))
					return false;
			}
			return true;
		}
	}

    /// <summary>
    /// Negative indices throw. Larger ones grow the array to idx+1. An empty id is stored as null.
    /// Any change sets the SHOP_LOOT_CHANGED_YELLOW hint.
    /// </summary>
    public void SetLoot(int idx, string id)
    {
        if (idx < 0)
            throw new System.IndexOutOfRangeException("idx=" + idx);

        Data.SwitchableData sdata = this.sdata;

        if (sdata.loot == null)
            sdata.loot = new string[0];
        if (idx >= sdata.loot.Length)
            System.Array.Resize(ref sdata.loot, idx + 1);

        sdata.loot[idx] = string.IsNullOrEmpty(id) ? null : id;
        Modified();
        SetHint(TutorialHint.SHOP_LOOT_CHANGED_YELLOW, true);
    }

    /// <summary>
    /// Clears a slot in place without shrinking the array.
    /// </summary>
    public void RemoveLoot(int idx)
    {
        Data.SwitchableData sdata = this.sdata;

        if (idx < sdata.loot.Length)
        {
            sdata.loot[idx] = null;
            Modified();
        }
    }

    public void AddMoney(int m)
    {
        this.AddMoney(m, this.sdata);
    }

    /// <summary>
    /// Writes into the main set even while tutorial mode is active, so the amount survives
    /// SwitchToMain.
    /// </summary>
    public void AddMoneyMain(int m)
    {
        this.AddMoney(m, this.data.main);
    }

    /// <summary>
    /// Negative amounts throw and zero changes nothing. Otherwise the Money event and onChangeMoney
    /// report the signed amount.
    /// </summary>
    private void AddMoney(int m, Data.SwitchableData _sdata)
    {
        if (m < 0)
            throw new System.ArgumentException("money=" + m);
        if (m != 0)
        {
            _sdata.money += m;
            Modified();
            BrideRiaEvent.Fire(new BrideRiaEvent.Money { amount = m });
            if(this.onChangeMoney != null)
                this.onChangeMoney(m, IgCurrency.Money);
        }
    }

    /// <summary>
    /// Throws when m exceeds the displayed balance. The Money event carries -m with the reason, and
    /// onChangeMoney gets -m.
    /// </summary>
    public void SpentMoney(int m, IgReasonForSpending reason)
    {
        if (m > money)
            throw new System.ArgumentException("money");
        if (m != 0)
        {
            sdata.money -= m;
            Modified();
            BrideRiaEvent.Fire(new BrideRiaEvent.Money { amount = -m, reason = reason });
            if (this.onChangeMoney != null)
                this.onChangeMoney(-m, IgCurrency.Money);
        }
    }

    public void AddGems(int m)
    {
        this.AddGems(m, this.sdata);
    }

    public void AddGemsMain(int m)
    {
        this.AddGems(m, this.data.main);
    }

    /// <summary>
    /// Same pattern as AddMoney, with the Gems event and IgCurrency.Gems passed to onChangeMoney.
    /// </summary>
    private void AddGems(int m, Data.SwitchableData _sdata)
    {
        if (m < 0)
            throw new System.ArgumentException("gems=" + m);
        if (m != 0)
        {
            _sdata.gems += m;
            BrideRiaEvent.Fire(new BrideRiaEvent.Gems { amount = m });
            Modified();
            if (this.onChangeMoney != null)
                this.onChangeMoney(m, IgCurrency.Gems);
        }
    }

    /// <summary>
    /// Throws when m exceeds the displayed gem balance. Subscribers receive -m.
    /// </summary>
    public void SpentGems(int m, IgReasonForSpending reason)
    {
        if (m > gems)
            throw new System.ArgumentException("gems");
        if (m != 0)
        {
            sdata.gems -= m;
            BrideRiaEvent.Fire(new BrideRiaEvent.Gems { amount = -m, reason = reason });
            Modified();
            if (this.onChangeMoney != null)
                this.onChangeMoney(-m, IgCurrency.Gems);
        }
    }

    public void AddChallengePoints(int pts)
    {
        if (pts < 0)
            throw new System.ArgumentException("pts");
        if (pts != 0)
        {
            data.challengePoints += pts;
            Modified();
        }
    }

    /// <summary>
    /// Only checks for a record. Unlike GetUnitInfo it never creates one.
    /// </summary>
    public bool HasUnitInfo(string id)
    {
        return System.Array.FindIndex(sdata.unitInfos, e => e.id == id) != -1;
    }

    /// <summary>
    /// Returns null for empty or non-allied ids. An unknown allied id gets a new record, built from
    /// its database stat and appended to the active set. It throws ArgumentException when the
    /// database has no stat for it.
    /// </summary>
    public UnitInfo GetUnitInfo(string id)
    {
        if (string.IsNullOrEmpty(id) || !IgDatabase.IsUnitAlly(id))
            return null;

        Data.SwitchableData sdata = this.sdata;
        int i = System.Array.FindIndex(sdata.unitInfos, e => e.id == id);

        UnitInfo info = null;

        if (i != -1)
            info = sdata.unitInfos[i];
        else
        {
            var stat = IgSingletonClassic<IgDatabase>.instance.GetStatById(id);
            if (stat == null)
                throw new System.ArgumentException();
            info = new UnitInfo();
            info.desc = new IgUnitDesc();
            info.desc.statId = id;
            info.upgrades = IgUnitUpgrades.Create(id);
            info.desc.ammunitions = IgUtils.ArrayClone(stat.resources.ammunition);
            // A free unit starts bought, and a unit from any mission pack starts marked new.
            info.isbuy = stat.price == 0;
            info.isnew = stat.pack != IgDatabase.MissionPack.Ident.NONE;
            IgUtils.ArrayAppend(ref sdata.unitInfos, info);
            return info;
        }
        // On the lookup path, a unit that IsDlcCharacter reports as DLC is marked bought on every
        // call. The creating branch above returns before reaching this.
        if (IsDlcCharacter(id))
            info.isbuy = true;
        return info;
    }

    public bool UnitWasBuy(string statId)
    {
        UnitInfo ui = GetUnitInfo(statId);
        if (ui == null)
            return false;
        return ui.isbuy;
    }

    /// <summary>
    /// Returns true if the unit ends up bought, false only when GetUnitInfo yields no record.
    /// </summary>
    public bool BuyUnit(string statId)
    {
        UnitInfo ui = GetUnitInfo(statId);
        if (ui == null)
            return false;
        if (ui.isbuy)
            return true;
        ui.isbuy = true;
        Modified();
        return true;
    }

    public bool UnitIsNew(string statId)
    {
        UnitInfo ui = GetUnitInfo(statId);
        if (ui == null)
            return false;
        return ui.isnew;
    }

    public void ToOldUnit(string statId)
    {
        UnitInfo ui = GetUnitInfo(statId);
        if (ui == null)
            return;
        ui.isnew = false;
        Modified();
    }

    /// <summary>
    /// Uses Array.Find, so asking about an unknown unit does not create a record.
    /// </summary>
    public bool IsUnitDead(string id)
    {
        UnitInfo ui = Array.Find(sdata.unitInfos, x => x.id == id);
		return ui != null ? ui.isDead : false;
    }

    /// <summary>
    /// Death time doubles with each upgrade-cap level, clamped to 0..3. For example, UnitUpgradeCap
    /// 3 gives lvl 2, so the time is min_time_resurrect × 4 seconds.
    /// </summary>
    public void SetUnitDead(string id)
    {
        var ui = GetUnitInfo(id);
        if (ui == null)
            return;

        int lvl = Mathf.Clamp(ui.upgrades.UnitUpgradeCap - 1, 0, 3);
        int deadTime = IgSingletonClassic<IgDatabase>.i.GetGeneralVariables().min_time_resurrect * (1 << lvl);

        ui.deadTill = System.DateTimeOffset.Now + new System.TimeSpan(0, 0, deadTime);
        Modified();
        Debug.Log("SetUnitDie: from " + System.DateTimeOffset.Now + " till " + ui.deadTill);
    }

    /// <summary>
    /// Resets deadTill to MinValue and fires UnitResurrected only when the unit currently counts as
    /// dead.
    /// </summary>
    public bool ResurrectUnit(string id)
    {
        var ui = GetUnitInfo(id);
        if (ui != null && ui.isDead)
        {
            ui.deadTill = System.DateTimeOffset.MinValue;
            Modified();
            BrideRiaEvent.Fire(new BrideRiaEvent.UnitResurrected { unit = ui.id });
            Debug.Log("Unit '" + ui.id + "' was resurrected");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Level is clamped like SetUnitDead. Level 3 costs gems. Lower levels cost money: level 0
    /// costs 30 × mod_resurrect_bb and level 2 costs 120 × mod_resurrect_bb. An unknown unit
    /// returns money with amount 0.
    /// </summary>
    public IgCurrency GetResurrectionPrice(string id, out int amount)
    {
        var ui = Array.Find(sdata.unitInfos, x => x.id == id);
        if (ui != null)
        {
            int lvl = Mathf.Clamp(ui.upgrades.UnitUpgradeCap - 1, 0, 3);
            int res_count = 0;

            IgDatabase.GeneralVariables vars = IgSingletonClassic<IgDatabase>.i.GetGeneralVariables();

            if (lvl >= 3)
            {
                amount = (res_count + 1) * vars.mod_resurrect_aa;
                return IgCurrency.Gems;
            }
            else
            {
                amount = (lvl == 0 ? 30 : (60 * lvl)) * vars.mod_resurrect_bb * (res_count + 1);
                return IgCurrency.Money;				
            }
        }
        amount = 0;
        return IgCurrency.Money;
    }

    /// <summary>
    /// Adds one copy to stock and equips it, so afterwards owned 1 minus equipped 1 leaves 0
    /// available.
    /// </summary>
    private void AddShopItemToUnit(string unitId, string shopItemId, int slot)
    {
        this.AddShopItem(shopItemId, 1);
        this.SetShopItemToUnit(unitId, shopItemId, slot);
    }

    /// <summary>
    /// Seeds five starter units with one item each in slot 0. Through GetUnitInfo this also creates
    /// their records.
    /// </summary>
    private void InitInventory()
    {
        string mdk = "i_medikit_1";
        AddShopItemToUnit("CHA_Assault_1", mdk, 0);
        AddShopItemToUnit("CHA_Machinegun_1", mdk, 0);
        AddShopItemToUnit("CHA_Sniper_1", mdk, 0);
        AddShopItemToUnit("CHA_Scout_1", mdk, 0);
        AddShopItemToUnit("CHA_Grenade_1", "i_smallmine", 0);
    }

    public string GetPlayerName()
    {
        return "Player";
    }

    /// <summary>
    /// Used by the Data field initializers, so changing these alters the slot count of new profiles
    /// only.
    /// </summary>
    public static readonly int LOOT_CAP = 3;
    public static readonly int MAX_TEAM_SIZE = 3;
    public int challengePoints
    {
        get { return this.data.challengePoints; }
    }
    public static readonly int CURRENT_CHALLENGES_NUM = 3;
    public Challenge[] currentChallenges
    {
        get { return data.currentChallenges != null ? data.currentChallenges : new Challenge[0]; }
    }

    public Challenge[] completeChallenges
    {
        get { return data.completeChallenges; }
    }

    public bool isCurrentChallengesInited
    {
        get { return data.currentChallenges != null; }
    }

    /// <summary>
    /// Reports the fixed slot count once initialized, even when every slot is null.
    /// </summary>
    public int currentChallengesCount
    {
        get { return data.currentChallenges != null ? CURRENT_CHALLENGES_NUM : 0; }
    }

    /// <summary>
    /// Creates CURRENT_CHALLENGES_NUM empty slots, discarding any existing ones.
    /// </summary>
    public void InitCurrentChallenges()
    {
        data.currentChallenges = new Challenge[CURRENT_CHALLENGES_NUM];
        Modified();
    }

    /// <summary>
    /// No bounds check: an out-of-range index throws once the array exists.
    /// </summary>
    public Challenge GetCurrentChallenge(int idx)
    {
        return data.currentChallenges != null ? data.currentChallenges[idx] : null;
    }

    public Challenge GetCurrentChallenge(string id)
    {
        return data.currentChallenges != null ? Array.Find(data.currentChallenges, x => x != null && x.id == id) : null;
    }

    /// <summary>
    /// A null or empty id clears the slot. Otherwise it stores a new entry stamped with the current
    /// time.
    /// </summary>
    public void SetCurrentChallenge(int idx, string id)
    {
        if (!string.IsNullOrEmpty(id))
            data.currentChallenges[idx] = new Challenge { id = id, timestamp = System.DateTimeOffset.Now };
        else
            data.currentChallenges[idx] = null;
        Modified();
    }

    // removes complete challenges and all challenges matching a predicate
    public void CleanupCurrentChallenges(Func<string, bool> func)
    {
        bool changed = true;
        var curr = data.currentChallenges;
        // Slots are nulled in place rather than removed, so the remaining challenges keep their
        // positions.
        if (IgUtils.ArrayReplaceIf(curr, x => x != null && (func(x.id) || GetCompleteChallenge(x.id) != null), null))
            changed = true;
        // Resizing keeps the slot count fixed, padding with null or truncating a stored array of
        // another length.
        if (curr.Length != CURRENT_CHALLENGES_NUM)
        {
            Array.Resize(ref curr, CURRENT_CHALLENGES_NUM);
            changed = true;
        }
        if(changed)
        {
            data.currentChallenges = curr;
            Modified();            
        }
    }

    public int completeChallengesCount
    {
        get { return data.completeChallenges.Length; }
    }

    public Challenge GetCompleteChallenge(int idx)
    {
        return data.completeChallenges[idx];
    }

    public Challenge GetCompleteChallenge(string id)
    {
        return Array.Find(data.completeChallenges, x => x.id == id);
    }

    /// <summary>
    /// Each completion gets a new entry stamped with the current local time.
    /// </summary>
    public void AddCompleteChallenge(string id)
    {
        IgUtils.ArrayAppendUnique(ref data.completeChallenges,
            new Challenge { id = id, timestamp = DateTime.Now });
        Modified();
    }

    /// <summary>
    /// True until any mission record exists; playing a mission creates one.
    /// </summary>
    public bool MiniTutorialsBlocked()
    {
        return data.missions.Length == 0;
    }

    public bool IsMissionPlayed(string mission)
    {
        return data.missions.Any(m => m.id == mission);
    }

    public bool IsMissionComplete(string mission)
    {
        return data.missions.Any(m => m.id == mission && m.victory);
    }

    /// <summary>
    /// With no tutorial pack, or one without missions, the tutorial counts as done. Otherwise only
    /// its first mission's victory matters.
    /// </summary>
    public bool IsFirstTutorialComplete()
    {
        var mp_tutor = IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator(IgDatabase.MissionPack.Ident.TUTOR);
        if (mp_tutor == null || mp_tutor.missions.Length == 0)
            return true;
        return IsMissionComplete(mp_tutor.missions[0].ident);
    }

    /// <summary>
    /// Checks run in order: the mission must exist and its pack must be available.
    /// </summary>
    public bool IsMissionAvailable(string mission)
    {
        IgDatabase.Mission db = IgSingletonClassic<IgDatabase>.i.GetMissionByIdentificator(mission);
        if (db == null)
            return false;
        if (!IsMissionPackAvailable(db.pack.ident))
            return false;
        // Missions with pack_progress 0 are gated on their pack's overall completion rather than
        // on the previous mission.
        if (db.pack_progress == 0)
            return IsMissionPackGeneralCompleted(db.pack.ident);
        if (IsMissionComplete(db.ident))
            return true;
        // The first mission of a chain (no prev) is open, and every other mission opens once its
        // predecessor is won.
        if (db.prev == null || IsMissionComplete(db.prev.ident))
            return true;
        return false;
    }

    /// <summary>
    /// NONE is always open. Other packs must be installed and must have a progress record with both
    /// bought and unlocked set.
    /// </summary>
    public bool IsMissionPackAvailable(IgDatabase.MissionPack.Ident id)
    {
        if (id == IgDatabase.MissionPack.Ident.NONE)
            return true;

        if (!IsMissionPackInstalled(id))
            return false;

        PackStatus progress = Array.Find(data.packsProgress, obj => obj.id == id);
        if (progress == null)
            return false;

        return progress.wasbuy && progress.wasunlock;
    }

    //returns: true if value is changed, otherwise returns false
    public bool SetMissionPackProgress(IgDatabase.MissionPack.Ident id, bool buy, bool unlock, bool toold)
    {
        // The toold argument is stored in wasnew, which IsMissionPackOld reads back. A new record
        // always reports a change.
        if (id == IgDatabase.MissionPack.Ident.NONE)
            return false;

        bool res = false;

        var progress = Array.Find(data.packsProgress, obj => obj.id == id);
        if (progress == null)
        {
            progress = new PackStatus();
            progress.id = id;
            progress.wasunlock = unlock;
            progress.wasbuy = buy;
            progress.wasnew = toold;
            IgUtils.ArrayAppend(ref data.packsProgress, progress);
            res = true;
        }
        else
        {
            // Reports true only when some flag rises from false to true. For example, an existing
            // record with wasbuy true given buy=true and nothing else reports false.
            res =   !progress.wasunlock && unlock ||
                    !progress.wasbuy && buy ||
                    !progress.wasnew && toold;

            progress.wasunlock |= unlock;
            progress.wasbuy |= buy;
            progress.wasnew |= toold;
        }
        return res;
    }

    public bool IsMissionPackWasBuy(IgDatabase.MissionPack.Ident id)
    {
        var progress = Array.Find(data.packsProgress, obj => obj.id == id);
        if (progress == null)
            return false;

        return progress.wasbuy;
    }

    public bool IsMissionPackWasUnlocked(IgDatabase.MissionPack.Ident id)
    {
        var progress = Array.Find(data.packsProgress, obj => obj.id == id);
        if (progress == null)
            return false;

        return progress.wasunlock;
    }

    public bool IsMissionPackOld(IgDatabase.MissionPack.Ident id)
    {
        var progress = Array.Find(data.packsProgress, obj => obj.id == id);
        if (progress == null)
            return false;

        return progress.wasnew;
    }

    public bool IsMissionPackWasPlayed(IgDatabase.MissionPack.Ident id)
    {
        var pack = IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator(id);
        if (pack == null || pack.missions == null || pack.missions.Length == 0)
            return false;
        // True when any mission record's id matches one of the pack's missions, won or not.
        return data.missions.Any(arg => Array.Find(pack.missions, obj => { return arg.id == obj.ident; }) != null);
    }

    public void UpdatePackProgress()
    {
        // Casts indices 1 to count-1 back to the enum, which assumes consecutive values from 0.
        // Index 0 is skipped.
        int count = System.Enum.GetNames(typeof(IgDatabase.MissionPack.Ident)).Length;
        for (int i = 1; i < count; ++i)
        {
            IgDatabase.MissionPack.Ident id = (IgDatabase.MissionPack.Ident)i;
            var pack = IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator(id);
            if (pack == null)
                continue;
            bool isBuyed = true;
            //check if it pack is locked
            if (this.IsDlcMissionPack(id))
                isBuyed = true;
					
            // Unlock depends on the pack named in the pack's condition being completed, and the
            // old flag on this pack having been played. Flags only rise, so earlier unlocks
            // survive.
            SetMissionPackProgress(id, isBuyed, IsMissionPackGeneralCompleted(pack.condition), IsMissionPackWasPlayed(id));
        }

        Modified();
    }

    /// <summary>
    /// A missing pack or missing progress counts as completed. Otherwise summed progress must reach
    /// entirety. For example, progresses 1, 1 and 2 with entirety 3 are complete once the first and
    /// third missions are won.
    /// </summary>
    public bool IsMissionPackGeneralCompleted(IgDatabase.MissionPack.Ident id)
    {
        var pack = IgSingletonClassic<IgDatabase>.i.GetMissionPackByIdentificator(id);
        if (pack == null)
            return true;
        int prog = GetMissionPackCondition(id);
        if (prog == -1)
            return true;
        return prog >= pack.entirety;
    }

    /// <summary>
    /// Sums pack_progress over won missions only. Returns -1 for an unknown pack.
    /// </summary>
    public int GetMissionPackCondition(IgDatabase.MissionPack.Ident id)
    {
        var pack = IgSingletonClassic<IgDatabase>.i.GetMissionPackByIdentificator(id);
        if (pack == null)
            return -1;

        int res = 0;
        for (int j = 0; j < pack.missions.Length; ++j)
        {
            if (IsMissionComplete(pack.missions[j].ident))
                res += pack.missions[j].pack_progress;
        }
        return res;
    }

    public int GetMissionPackEntirety(IgDatabase.MissionPack.Ident id)
    {
        var pack = IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator(id);
        return pack != null ? pack.entirety : -1;
    }

    /// <summary>
    /// Only won missions report a difficulty. Played but unwon missions return the minimum.
    /// </summary>
    public IgMissionDifficulty GetMissionDifficulty(string mission)
    {
        var found = Array.Find(data.missions, x => x.id == mission && x.victory);
        return found != null ? found.difficulty : IgMissionDifficultyLim.min;
    }

    public T GetMissionResults<T>(string mission) where T : class
    {
        var found = Array.Find(data.missions, x => x.id == mission && x.victory);
        return found != null ? found.results as T : null;
    }

    /// <summary>
    /// Every difficulty is reported available, whatever the arguments.
    /// </summary>
    public bool IsDifficultyAvailable(string mission, IgMissionDifficulty diff)
    {
        return true;
    }

    /// <summary>
    /// Records a play without victory, which creates the mission record if it is missing.
    /// </summary>
    public void SetMissionPlayed(string mission)
    {
        UpdateMissionState(mission, false, IgMissionDifficultyLim.min, null);
    }

    public void SetMissionCompleted(string mission, IgMissionDifficulty d)
    {
        UpdateMissionState(mission, true, d, null);
    }

    public void OnGameEvent(BrideRiaEvent.MissionEnd evnt)
    {
        if (evnt.mission != null)
            this.UpdateMissionState(evnt.mission.ident, evnt.victory, evnt.difficulty, evnt.missionResults);
    }

    /// <summary>
    /// Empty ids are ignored. A missing record is created at minimum difficulty. A loss changes
    /// nothing beyond that creation, and Modified runs either way.
    /// </summary>
    void UpdateMissionState(string id, bool victory, IgMissionDifficulty difficulty, object results)
    {
        if (string.IsNullOrEmpty(id))
            return;
        var mission = Array.Find(data.missions, x => x.id == id);
        if (mission == null)
            IgUtils.ArrayAppend(ref data.missions, mission = new MissionStatus { id = id, difficulty = IgMissionDifficultyLim.min });
        if (victory)
        {
            mission.victory = true;
            // Difficulty only rises, so a later win on an easier level keeps the best one.
            if (difficulty > mission.difficulty)
                mission.difficulty = difficulty;

            if (mission.diffs == null)
            {
                // A first victory seeds diffs with every difficulty from min up to the highest won,
                // as the bundle-version-110 patch does for older saves.
                mission.diffs = new System.Int32[((int)mission.difficulty - (int)IgMissionDifficultyLim.min + 1)];
                for (int i = 0; i < mission.diffs.Length; ++i)
                {
                    mission.diffs[i] = (int)IgMissionDifficultyLim.min + i;
                }
            }

            // Adds the current difficulty if the seeding above did not already include it, for
            // example after a later win at an easier level.
            IgUtils.ArrayAppendUnique(ref mission.diffs, (int)difficulty);

            mission.results = results;

            // A victory can complete a pack condition, so pack unlocks are recomputed here.
            UpdatePackProgress();
        }
        Modified();
    }

    /// <summary>
    /// Looks only at the recorded list of won difficulties, not at the highest difficulty field.
    /// </summary>
    public bool IsMissionDifficultyVictoried(string id, IgMissionDifficulty diff)
    {
        var mission = Array.Find(data.missions, x => x.id == id);

        if (mission == null || mission.diffs == null || mission.diffs.Length == 0)
            return false;

        int _diff = (int)diff;
        if (Array.FindIndex(mission.diffs, obj => obj == _diff) != -1)
            return true;

        return false;
    }

    /// <summary>
    /// Marks the mission-screen and team tutorial hints as done and clears the new marker of every
    /// installed, available character.
    /// </summary>
    public void SkipOnlyTutorialHints()
    {
        // missions hint

        SetHint(TutorialHint.MISSIONS_ABOUT, true);

        SetHint(TutorialHint.MISSIONS_LOCK_MISS, true);
        SetHint(TutorialHint.MISSIONS_INFO_PACK, true);
        SetHint(TutorialHint.MISSIONS_LOCK_PACK, true);
        SetHint(TutorialHint.MISSIONS_SELECT_COMP, true);
        SetHint(TutorialHint.MISSIONS_SELECT_NEXT, true);

        SetHint(TutorialHint.MISSIONS_MEX_PACK, true);
        SetHint(TutorialHint.MISSIONS_MEX_PACK_SELECTED, true);

        SetHint(TutorialHint.TEAM_CAROUSEL, true);

        // set all characters old
        var stats = IgSingletonClassic<IgDatabase>.instance.Stats();
        if (stats == null || stats.Length == 0)
            return;
        for (int i = 0; i < stats.Length; ++i)
        {
            // GetUnitInfo creates records for characters that never had one, so this pass can grow
            // unitInfos.
            if (!IsCharacterAvailable(stats[i].id))
                continue;
            var info = this.GetUnitInfo(stats[i].id);
            if (info == null)
                continue;
            ToOldUnit(info.id);
        }

        // special reward
        SetHint(TutorialHint.SPECIAL_REWARD_TUTORIAL_A, true);
        SetHint(TutorialHint.SPECIAL_REWARD_TUTORIAL_B, true);
    }

    public void Save()
    {
        Save(false);
    }

    /// <summary>
    /// Stamps the current bundle version before serializing. It does not update mSaveTag, so the
    /// profile still counts as unsaved. Returns null on any serialization error.
    /// </summary>
    public byte[] SaveBinary()
    {
        Debug.Assert(Application.isPlaying);
        try
        {
            data.bundleVersion = IgApp.bundleVersionNumber;
            byte[] bytes = Serialization.UnitySerializer.SerializeForDeserializeInto(data);
            Debug.Log("IgPlayerProfile.SaveBinary");
            return bytes;
        }
        catch (System.Exception e)
        {
            Debug.LogError("Profile serialize failed : " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Deserializes into a fresh Data and swaps it in only on success, so a failure leaves the
    /// current profile untouched.
    /// </summary>
    public bool LoadBinary(byte[] bytes)
    {
        Debug.Assert(Application.isPlaying);
        try
        {
            var new_data = new Data();
            Serialization.UnitySerializer.DeserializeInto(bytes, new_data);
            data = new_data;
            // Equalizing the tags makes the loaded profile count as saved until the next change.
            data.mSaveTag = data.mTag;

            // Schedules onModify for the next pulse so listeners refresh, then runs the same
            // migrations as Load.
            callOnModify = true;
            OnGameUpdate();

            Debug.Log("IgPlayerProfile.LoadBinary");
            return true;
        }
        catch (System.Exception e)
        {
            Debug.LogError("Profile deserialize failed : " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Writes through IgPrefs only when there are unsaved changes or force is set, and marks the
    /// current tag as saved.
    /// </summary>
    public void Save(bool force)
    {
        Debug.Assert(Application.isPlaying);

        if(data.mSaveTag != data.mTag || force)
        {
            data.bundleVersion = IgApp.bundleVersionNumber;
            data.mSaveTag = data.mTag;
            IgSingletonMonoBehaviourAuto<IgPrefs>.i.Save(PREFS_KEY, data);
        }
    }

    public bool Load()
    {
        Debug.Assert(Application.isPlaying);

        Data load_data = new Data();
        // On failure data is left as it was and false is returned, which the constructor maps to
        // bundleVersionAtStart -1.
        if(IgSingletonMonoBehaviourAuto<IgPrefs>.i.Load(PREFS_KEY, load_data))
        {
            data = load_data;
            data.mSaveTag = data.mTag;

            callOnModify = true;
            OnGameUpdate();
			return true;
        }
		return false;
    }

    /// <summary>
    /// Migrations applied after every load. They run before firstTime is checked in the
    /// constructor.
    /// </summary>
    private void OnGameUpdate()
    {
        Debug.Assert(Application.isPlaying);

        if (data.main.gems > 0)
        {
            // Stored gems become money rounded to hundreds. For example, 2 gems give 2 × 7500 ×
            // 1.1 / 100 = 165, rounded to 165, times 100 = 16500 money. The main gem balance is
            // then zeroed.
            gemsConversion = new GemsConversion { money = Mathf.RoundToInt(data.main.gems * 7500f * 1.1f / 100f) * 100, gems = data.main.gems };
            data.main.money += gemsConversion.money;
            data.main.gems = 0;
            Modified();
        }

        // Saves from before version 110 get diffs filled with every difficulty from the minimum up
        // to the highest one won.
        if (data.bundleVersion < 110) // NOTE: IgApp.bundleVersionNumber is not reliable, use it only before save
        {
            if (data.missions == null || data.missions.Length == 0)
                return;
            foreach (var md in data.missions)
            {
                if (md == null)
                    continue;
                if (!md.victory)
                    continue;
                for (int i = (int)IgMissionDifficultyLim.min, e = (int)md.difficulty; i <= e; i++)
                    IgUtils.ArrayAppendUnique(ref md.diffs, i);
            }
        }

        // start - patch from 1.0 version to 1.1 version

        foreach (var ui in data.main.unitInfos)
        {
            // Fills only null ammunition slots with the unit's default ammunition, position by
            // position, in the main set.
            string[] defAmmo = IgSingletonClassic<IgDatabase>.i.GetDefaultAmmunition(ui.id);
            if (defAmmo != null)
            {
                for (int i = 0; i < ui.desc.ammunitions.Length && i < defAmmo.Length; ++i)
                {
                    if (ui.desc.ammunitions[i] == null)
                        ui.desc.ammunitions[i] = defAmmo[i];
                }
            }
        }
        // end - patch from 1.0 version to 1.1 version
    }

    /// <summary>
    /// Leaving tutorial mode discards the tutorial set, so tutorial money, loot and items are lost.
    /// Anything written with the Main variants remains.
    /// </summary>
    public void SwitchToMain()
    {
        this.isTutorialMode = false;
        this.data.DropTutorial();

        callOnModify = true;
    }

    /// <summary>
    /// The flag is set before CreateTutorial, and the shop states are rebuilt afterwards so sdata
    /// already points at the new empty tutorial set when they are filled.
    /// </summary>
    public void SwitchToTutorial()
    {
        this.isTutorialMode = true;
        this.data.CreateTutorial();
        UpdateShopListForMissionProgress(false);
        UpdateShopListForMissionProgress(true);

        callOnModify = true;
    }

    public bool IsTutorialProfile()
    {
        return this.isTutorialMode;
    }

    void Pulse(float dt)
    {
        // Units whose death time has passed are revived here. With isResurrectionEnabled false
        // nothing counts as dead, so this block does nothing.
        if(isResurrectionEnabled)
        {
            DateTimeOffset now = DateTimeOffset.Now;
            foreach (var ui in sdata.unitInfos)
            {
                if (ui.isDead && ui.deadTill <= now)
                    ResurrectUnit(ui.id);
            }
        }

        // Any number of Modified calls between pulses result in a single onModify call.
        if (callOnModify)
        {
            if (onModify != null)
                onModify();
            callOnModify = false;
        }
    }

    public event Action onModify;
    /// <summary>
    /// Receives the signed amount and currency of every non-zero add or spend.
    /// </summary>
    public event Action<int, IgCurrency> onChangeMoney;
    bool callOnModify = false;

    /// <summary>
    /// Marks the profile dirty for Save, stamps the UTC time and defers onModify to the next Pulse.
    /// </summary>
    public void Modified()
    {
        data.mTag++;
        data.timeStamp = System.DateTime.UtcNow;
        callOnModify = true;
    }

    // debug
    public void DebugResetProfile()
    {
        // Rebuilds a blank profile. In tutorial mode the tutorial set is recreated first, so
        // InitInventory then seeds the tutorial set rather than the main one.
        data = new Data();
        if (this.isTutorialMode)
            this.SwitchToTutorial();
        Modified();

        data.firstTime = false;
        InitInventory();

        Modified();
    }

    public void DebugOpenMissions(IgMissionDifficulty diff)
    {
        for (int i = 0; i < IgSingletonClassic<IgDatabase>.i.GetMissionsCount(); ++i)
        {
            IgDatabase.Mission mission = IgSingletonClassic<IgDatabase>.i.GetMissionByIndex(i);
            DebugSetMissionStatus(mission.ident, true, diff);
        }
    }

    public void DebugResetMissions()
    {
        data.missions = new MissionStatus[0];
        data.packsProgress = new PackStatus[0];
        Modified();
    }

    /// <summary>
    /// Sets victory and difficulty directly without touching diffs, then recomputes pack unlocks.
    /// </summary>
    public void DebugSetMissionStatus(string mission, bool victory, IgMissionDifficulty diff)
    {
        var status = System.Array.Find(data.missions, x => x.id == mission);
        if (status == null)
            IgUtils.ArrayAppend(ref data.missions, status = new MissionStatus { id = mission });
        status.victory = victory;
        status.difficulty = diff;
        UpdatePackProgress();
        Modified();
    }

    public void SetRandomLoot()
    {
        Data.SwitchableData sdata = this.sdata;

        for (int i = 0; i < sdata.loot.Length; ++i)
        {
            // Range with int bounds excludes 4, so each slot gets one of three chests or an empty
            // string with equal odds.
            switch (UnityEngine.Random.Range(0, 4))
            {
                case 0:
                    sdata.loot[i] = "chest_brown";
                    break;
                case 1:
                    sdata.loot[i] = "chest_green";
                    break;
                case 2:
                    sdata.loot[i] = "chest_gold";
                    break;
                default:
                    sdata.loot[i] = string.Empty;
                    break;
            }
        }
        Modified();
    }

    /// <summary>
    /// A character must be installed and its stat's pack must be available.
    /// </summary>
    public bool IsCharacterAvailable(string statId)
    {
        if (!IsCharacterInstalled(statId))
            return false;

        var stat = IgSingletonClassic<IgDatabase>.instance.GetStatById(statId);
        if (!IsMissionPackAvailable(stat.pack))
            return false;
        return true;
    }

    /// <summary>
    /// Only SOMA is gated on an IgDLC check. Every other pack counts as installed.
    /// </summary>
    public bool IsMissionPackInstalled(IgDatabase.MissionPack.Ident id)
    {
        switch (id)
        {
            case IgDatabase.MissionPack.Ident.SOMA:
                return IgDLC.CheckDLC(10000000u);
        }
        return true;
    }

    /// <summary>
    /// Only SOMA can be a DLC pack. Other packs report false.
    /// </summary>
    public bool IsDlcMissionPack(IgDatabase.MissionPack.Ident id)
    {
        switch (id)
        {
            case IgDatabase.MissionPack.Ident.SOMA:
                return IgDLC.IsDLC(10000000u);
        }
        return false;
    }

    /// <summary>
    /// The three listed statIds each depend on their own IgDLC check. Every other statId counts as
    /// installed.
    /// </summary>
    public bool IsCharacterInstalled(string statId)
    {
        switch (statId)
        {
            case "CHA_Scout_2":
                return IgDLC.CheckDLC(10000001u);
            case "CHA_Machinegun_2":
                return IgDLC.CheckDLC(10000002u);
            case "CHA_Sniper_2":
                return IgDLC.CheckDLC(10000003u);
        }
        return true;
    }

    /// <summary>
    /// Consulted by GetUnitInfo, which marks matching existing units as bought.
    /// </summary>
    public bool IsDlcCharacter(string statId)
    {
        switch (statId)
        {
            case "CHA_Scout_2":
                return IgDLC.IsDLC(10000001u);
            case "CHA_Machinegun_2":
                return IgDLC.IsDLC(10000002u);
            case "CHA_Sniper_2":
                return IgDLC.IsDLC(10000003u);
        }
        return false;
    }

    /// <summary>
    /// Each listed ammunition pack has its own IgDLC check. Unlisted packs count as installed.
    /// </summary>
    public bool IsAmmunitionPackInstalled(IgDatabase.AmmunitionPack ammPack)
    {
        switch (ammPack)
        {
            case IgDatabase.AmmunitionPack.City:
                return IgDLC.CheckDLC(10000004u);
            case IgDatabase.AmmunitionPack.Desert:
                return IgDLC.CheckDLC(10000005u);
            case IgDatabase.AmmunitionPack.ExtraWeapon:
                return IgDLC.CheckDLC(10000006u);
            case IgDatabase.AmmunitionPack.Somali:
                return IgDLC.CheckDLC(10000000u);
        }
        return true;
    }

    /// <summary>
    /// Completes every tutorial mission on EASY, which also updates pack progress, then applies the
    /// hint skips and reports to statistics.
    /// </summary>
    public void SkipTutorial(IgDatabase.Mission mision)
    {
        var pack = IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator(IgDatabase.MissionPack.Ident.TUTOR);
        if (pack != null && pack.missions != null && pack.missions.Length > 0)
        {
            for (int i = 0; i < pack.missions.Length; ++i)
            {
                SetMissionCompleted(pack.missions[i].ident, IgMissionDifficulty.EASY);
            }
        }

        SkipOnlyTutorialHints();

        IgStatistics.SkipTutorial(mision);
    }

    /// <summary>
    /// Returns parameters for the first MEX pack mission, or null when that pack is missing or
    /// empty.
    /// </summary>
    public IgMissionParameters SkipTutorialNextMission()
    {
        var pack = IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator(IgDatabase.MissionPack.Ident.MEX);
        if (pack != null && pack.missions != null && pack.missions.Length > 0)
        {
            return new IgMissionParameters { mission = pack.missions[0] };
        }
        return null;
    }

    public void DebugRemoveCompleteChallenge(string id)
    {
        if(data.completeChallenges != null)
        {
            IgUtils.ArrayRemoveIf(ref data.completeChallenges, x => x.id == id);
            Modified();
        }
    }

    public void DebugSetMoney(int money)
    {
        sdata.money = money;
        Modified();
    }

    public void DebugSetGems(int gems)
    {
        sdata.gems = gems;
        Modified();
    }

    /// <summary>
    /// Clears unit records of the active set only. GetUnitInfo recreates them on the next lookup.
    /// </summary>
    public void DebugResetUnitInfo()
    {
        sdata.unitInfos = new UnitInfo[0];
        Modified();
    }

    public void DebugResetTeam()
    {
        data.team = new string[MAX_TEAM_SIZE];
        Modified();
    }

    public void DebugResetTutorialHints()
    {
        this.ResetAllHints();
    }

    /// <summary>
    /// Key under which IgPrefs stores the whole Data object. Changing it makes existing saves
    /// unreachable.
    /// </summary>
    public static readonly string PREFS_KEY = "PROFILE";
}
