/*
 * Keeps game data in PlayerPrefs and mirrors selected entries to a single cloud value through
 * IgSteam. Save serializes and encrypts an object into a pref, and NeedSyncData sets an upload
 * deadline that SyncThread checks every frame before calling ForceSync. ForceSync runs
 * ReplaceDataInCloud unless the cloud copy is newer. At startup FirstCheckThread waits for options
 * and cloud availability, then CheckCloudData compares the timestamp in the cloud header with the
 * locally stored one. When the cloud copy wins, or was written by a newer app version, a coroutine
 * retries until a dialog can be shown. Choosing restore runs GetDataFromCloud, which re-encrypts
 * the cloud entries for this device, writes them back and reloads profile, stats and achievements.
 */
using UnityEngine;
using System.IO;
using System;
using System.Collections;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;


public partial class IgPrefs : IgSingletonMonoBehaviourAuto<IgPrefs>
{
    const string magic = "MGCK";
    const float syncPeriod = 5.0f;

    /// <summary>
    /// Payload kept under the one cloud key. Profile, stats and achievements hold ciphertext bytes
    /// made with the uploading device's encryption key. The saved mission string is copied as
    /// stored. A further string field carries that key in wrapped form, so another device can
    /// decrypt the rest.
    /// </summary>
    [SaveGameSerialize]
    class iCloudKeyData
    {
        public DateTime time;
        public byte[] profile;
        public byte[] stats;
        public byte[] achivements;
        public string savedMission;
        public string flurryId;
    }

    public const string storedTimeKey = "STORED_DATE_AND_TIME";
    const string iCloudKey = "STORED_DATA";
    const bool debugSaveToFile = false;

    /// <summary>
    /// Real-time deadline in Time.realtimeSinceStartup seconds; negative means no upload is
    /// pending. Each NeedSyncData call moves it to now + 3 s, so a burst of saves leads to a single
    /// upload 3 s after the last one.
    /// </summary>
    static float needSyncData = -1;
    static readonly float needSyncDataDelay = 3.0f;

    /// <summary>
    /// Set by the first CheckCloudData that runs with cloud enabled; until then ForceSync returns
    /// without uploading, so no upload happens before the cloud copy has been compared with local
    /// data.
    /// </summary>
    static bool checkedCloudData = false;
    /// <summary>
    /// Makes the "cannot replace" dialog appear at most once per run, since this static is never
    /// reset.
    /// </summary>
    static bool shownCanNotReplaceDataInCloud = false;
    static readonly int headerSize = magic.Length + 2 + 16;

    /// <summary>
    /// True while a TryShowSyncCloudDialogThread is running or its dialog is open; CheckCloudData
    /// starts no second coroutine while it is set.
    /// </summary>
    static bool tryingToShowSyncCloudDialog = false;

    public static event Action OnSave;

    /// <summary>
    /// Written into the cloud header as two hex digits, for example 26 becomes "1A".
    /// </summary>
    static int version { get { return IgApp.bundleVersionNumber; } }
    static bool canSaveInCloud { get { return true; } }

    public static bool isCloudEnabled
    {
        get
        {
            if (!canSaveInCloud)
                return false;

            return isCloudAvailabe;
        }
    }

    /// <summary>
    /// With debugSaveToFile false, this is true only when the IgSteam singleton exists and reports
    /// the cloud as available.
    /// </summary>
    public static bool isCloudAvailabe
    {
        get
        {
            bool debugSaveInFile = debugSaveToFile;
        
            if (debugSaveInFile)
                return true;

            return
                IgSteam.isInstantiated && IgSteam.i.IsCloudAvailable();
        }
    }

    public static DateTime iCloudTimestamp { get; private set; }
    public static DateTime localTimestamp { get; private set; }

    /// <summary>
    /// Ignored until the options singleton exists and cloud is enabled; otherwise the pending
    /// deadline is pushed forward on every call.
    /// </summary>
    public static void NeedSyncData()
    {
        if (IgSingletonClassic<BrideRiaOptions>.isInstantiated && isCloudEnabled)
        {
            Debug.Log("NeedSyncData()\n" + new StackTrace());
            needSyncData = Time.realtimeSinceStartup + needSyncDataDelay;
        }
    }

    /// <summary>
    /// Serializes data, encrypts it with a prefix and stores the string under tag, then schedules a
    /// cloud sync. PlayerPrefs is not flushed here. Any exception is logged and turns into a false
    /// result.
    /// </summary>
    public bool Save(string tag, object data)
    {
        try
        {
            var json = Serialization.UnitySerializer.SerializeForDeserializeInto(data);

            string _dataToSave = IgEncrypt.EncryptWithPrefix(json);

            SetString(tag, _dataToSave);

            NeedSyncData();

            Debug.Log(tag + " saved : " + _dataToSave.Length + " bytes");

            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError(tag + " save failed : " + ex.Message + "\n" + ex.StackTrace);
        }

        return false;
    }

    /// <summary>
    /// Fills the existing object data in place rather than creating one. Returns false when the
    /// pref is missing or empty, when DecryptIfNeed yields null, or when anything throws.
    /// </summary>
    public bool Load(string tag, object data)
    {
        try
        {
            string _loadedData = GetString(tag);

            if (!string.IsNullOrEmpty(_loadedData))
            {
                bool _isBinary;

                byte[] _dataToRestore = IgEncrypt.DecryptIfNeed(_loadedData, out _isBinary);

                if (_dataToRestore != null)
                {
                    Serialization.UnitySerializer.DeserializeInto(_dataToRestore, data);

                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError(tag + " load failed : " + ex.Message + "\n" + ex.StackTrace);
        }

        return false;
    }

    public static void OnSaveData()
    {
        if (OnSave != null)
            OnSave();
    }

    /// <summary>
    /// Null is stored as an empty string, so the key then exists and GetString returns "" for it
    /// instead of its default.
    /// </summary>
    public static void SetString(string tag, string data)
    {
        PlayerPrefs.SetString(tag, data ?? string.Empty);
    }

    /// <summary>
    /// PlayerPrefs returns def only when the tag has never been set.
    /// </summary>
    public static string GetString(string tag, string def = null)
    {
        string _res = null;
        _res = PlayerPrefs.GetString(tag, def);
        Debug.Log("GetString(" + tag + ") : from prefs");
        return _res;
    }

    public static void Flush()
    {
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Stops if the base singleton Awake returns false. Otherwise it keeps the object across scene
    /// loads, so the coroutines started in Start keep running.
    /// </summary>
    public override bool Awake()
    {
        if (!base.Awake())
            return false;

        Util.DontDestroyOnLoad(gameObject);

        return true;
    }

    static string GetDebugCloudFilePath()
    {
        return Application.persistentDataPath + "/icloudfile.dat";
    }



    /// <summary>
    /// Normally writes to IgSteam under the single cloud key and does nothing when IgSteam is not
    /// instantiated. The debug branch replaces the file with the value on one line.
    /// </summary>
    static void SetCloudKey(string val)
    {
        bool debugSaveInFile = debugSaveToFile;

        if (!debugSaveInFile)
        {
            if (IgSteam.isInstantiated)
                IgSteam.i.CloudStore(iCloudKey, val);
        }
        else
        {
            var path = GetDebugCloudFilePath();

            if (File.Exists(path))
                File.Delete(path);

            using (StreamWriter sw = File.CreateText(path))
                sw.WriteLine(val);
        }
    }

    /// <summary>
    /// Returns null when IgSteam is missing or the debug file is absent; the debug branch reads
    /// just the first line, which matches the single line SetCloudKey writes.
    /// </summary>
    static string GetCloudKey()
    {
        bool debugSaveInFile = debugSaveToFile;

        if (!debugSaveInFile)
        {
            if (!IgSteam.isInstantiated)
                return null;

            return IgSteam.i.CloudRestore(iCloudKey);
        }
        else
        {
            var path = GetDebugCloudFilePath();

            if (!File.Exists(path))
                return null;

            using (StreamReader sr = File.OpenText(path))
            {
                return sr.ReadLine();
            }
        }
    }

    /// <summary>
    /// Builds magic + 2 hex digits of version + 16 hex digits of ToBinary, which keeps the
    /// DateTimeKind, so FromBinary in ParseCloudDataHeader gives back a UTC time.
    /// </summary>
    static string MakeCloudDataHeader(DateTime _timestamp)
    {
        return magic
            + version.ToString("X2")
            + _timestamp.ToBinary().ToString("X16");
    }

    /// <summary>
    /// Fails with version 0 and DateTime.MinValue when the data is null, shorter than headerSize,
    /// or lacks the magic prefix. Otherwise it reads the two fixed-width fields as hex with no
    /// further checks.
    /// </summary>
    static bool ParseCloudDataHeader(string _data, out int _version, out DateTime _timestamp)
    {
        if (_data == null || _data.Length < headerSize || !_data.StartsWith(magic))
        {
            _version = 0;
            _timestamp = DateTime.MinValue;
            return false;
        }

        _version = int.Parse(_data.Substring(magic.Length, 2), System.Globalization.NumberStyles.HexNumber);
        long _time = long.Parse(_data.Substring(magic.Length + 2, 16), System.Globalization.NumberStyles.HexNumber);

        _timestamp = DateTime.FromBinary(_time);

        return true;
    }

    /// <summary>
    /// Returns null for a missing or malformed header, for a cloud version newer than this app, or
    /// when Base64 decoding or deserialization throws. timestamp is still filled from the header in
    /// the version case, and GetDataFromCloud stores it either way.
    /// </summary>
    static iCloudKeyData GetCloudData(out DateTime timestamp)
    {
        timestamp = DateTime.MinValue;

        try
        {
            string _loadedData = GetCloudKey();

            int _version;

            if (!ParseCloudDataHeader(_loadedData, out _version, out timestamp) || _version > version)
                return null;

            var d = new iCloudKeyData();

            Serialization.UnitySerializer.DeserializeInto(Convert.FromBase64String(_loadedData.Substring(IgPrefs.headerSize)), d);
            d.time = timestamp;
            return d;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// True when there is no parseable cloud data. False only when the cloud was written by a newer
    /// app version, for example cloud 27 against app 26.
    /// </summary>
    public static bool CanReplaceDataInCloud()
    {
        string _loadedData = GetCloudKey();

        int _version;
        DateTime _timestamp;

        if (!ParseCloudDataHeader(_loadedData, out _version, out _timestamp))
            return true;

        return _version <= version;
    }

    /// <summary>
    /// Reads the stored local time; false when none has been recorded.
    /// </summary>
    static bool LocalDataTimestamp(out DateTime timestamp)
    {
        long ticks;
        bool found = long.TryParse(GetString(storedTimeKey, string.Empty), out ticks);
        // When parsing fails ticks stays 0, so timestamp is the zero DateTime. The ticks are read
        // back without a DateTimeKind, and comparisons with the UTC cloud time use ticks alone.
        timestamp = new DateTime(ticks);
        return found;
    }

    /// <summary>
    /// False when cloud is disabled, the header is invalid, or the cloud version is newer; that
    /// last case is handled by CanReplaceDataInCloud in CheckCloudData instead. True when no local
    /// time was ever stored. Otherwise both public timestamps are updated and the cloud wins only
    /// if strictly later; future times are only logged.
    /// </summary>
    public static bool DataInCloudIsNewest()
    {
        if (!isCloudEnabled)
            return false;

        string _loadedData = GetCloudKey();

        int _version;
        DateTime _timestamp;

        if (!ParseCloudDataHeader(_loadedData, out _version, out _timestamp))
            return false;

        if (_version > version)
            return false;

        DateTime _localTimestamp;

        if (!LocalDataTimestamp(out _localTimestamp))
            return true;

        if (_timestamp > DateTime.UtcNow)
            Debug.LogWarning("time machine detected! cloud timestamp from future: " + _timestamp);

        if (_localTimestamp > DateTime.UtcNow)
            Debug.LogWarning("time machine detected! local timestamp from future: " + _localTimestamp);

        localTimestamp = _localTimestamp;
        iCloudTimestamp = _timestamp;

        return _timestamp > _localTimestamp;
    }

    /// <summary>
    /// Called when a sync deadline passes, when focus is lost and on quit. The pending flag is
    /// cleared before the check, so when the cloud copy is newer the upload is dropped rather than
    /// retried.
    /// </summary>
    public static void ForceSync()
    {
        if (needSyncData < 0)
            return;

        if (!checkedCloudData)
            return;

        needSyncData = -1;

        if (isCloudEnabled && !DataInCloudIsNewest())
            ReplaceDataInCloud();
    }

    /// <summary>
    /// Returns early when the cloud holds newer-version data or no encryption key exists. Each of
    /// the three prefs goes into the payload as ciphertext bytes: prefixed values have the prefix
    /// removed and are Base64-decoded, and plain Base64 values are encrypted.
    /// </summary>
    static void ReplaceDataInCloud()
    {
        if (!CanReplaceDataInCloud())
            return;

        string _key = IgEncrypt.encryptionKey;

        if (_key.IsBlank())
            return;

        var d = new iCloudKeyData();

        string _profileData = GetString(IgPlayerProfile.PREFS_KEY);

        // A field stays null when IsValuable rejects its pref; GetDataFromCloud then writes null,
        // which SetString stores as an empty string.
        if (_profileData.IsValuable())
            d.profile = IgEncrypt.IsEncrypted(_profileData) ? Convert.FromBase64String(IgEncrypt.RemovePrefix(_profileData)) : IgEncrypt.Encrypt(Convert.FromBase64String(_profileData));

        string _statsData = GetString(IgStats.PREFS_KEY);

        if (_statsData.IsValuable())
            d.stats = IgEncrypt.IsEncrypted(_statsData) ? Convert.FromBase64String(IgEncrypt.RemovePrefix(_statsData)) : IgEncrypt.Encrypt(Convert.FromBase64String(_statsData));

        string _achievementsData = GetString(IgAchievementsManager.PREFS_KEY);

        if (_achievementsData.IsValuable())
            d.achivements = IgEncrypt.IsEncrypted(_achievementsData) ? Convert.FromBase64String(IgEncrypt.RemovePrefix(_achievementsData)) : IgEncrypt.Encrypt(Convert.FromBase64String(_achievementsData));

        // The key is wrapped in three steps: string to bytes, then SimpleCrypt, then EncryptBytes
        // with a fixed key array, and the result is Base64-encoded. GetDataFromCloud undoes these
        // steps in reverse order.
        d.flurryId = Convert.ToBase64String(IgEncrypt.EncryptBytes(IgEncrypt.SimpleCrypt(_key.ToBytesArray()), IgEncrypt.MakeKeyArray("CLOUD_KEY_PLACEHOLDER"), null));
        d.savedMission = GetString("_SAVE_GAME_");
        d.time = DateTime.UtcNow;

        try
        {
            // Cloud value is the header plus Base64 of the serialized payload; GetCloudData strips
            // headerSize characters before decoding.
            string _resultdata = MakeCloudDataHeader(d.time) + Convert.ToBase64String(Serialization.UnitySerializer.SerializeForDeserializeInto(d));

            SetCloudKey(_resultdata);
        }
        catch (Exception)
        {
            Debug.LogError("Error save data to cloud");
        }

        // The same UTC instant is stored locally as decimal ticks, so DataInCloudIsNewest reports
        // false until another upload carries a later time.
        var timeKey = d.time.Ticks.ToString();

        SetString(storedTimeKey, timeKey);
        Flush();

        localTimestamp = d.time;
        iCloudTimestamp = d.time;

        Debug.Log("IgPrefs.ReplaceDataInCloud : icloud data replaced with timestamp " + d.time);
    }

    /// <summary>
    /// Before checking the payload, the cloud timestamp is saved as the local one and any pending
    /// upload is dropped. From then on DataInCloudIsNewest sees equal times, even when the restore
    /// below fails.
    /// </summary>
    static bool GetDataFromCloud()
    {
        DateTime _cloudTimestamp;
        var d = GetCloudData(out _cloudTimestamp);

        iCloudTimestamp = _cloudTimestamp;
        localTimestamp = _cloudTimestamp;

        string timeKey = localTimestamp.Ticks.ToString();

        SetString(storedTimeKey, timeKey);
        Flush();

        needSyncData = -1;

        if (d == null)
        {
            Debug.LogError("GetDataFromCloud() : no data");
            return false;
        }

        if (d.flurryId.IsBlank())
        {
            Debug.LogError("GetDataFromCloud() : no key");
            return false;
        }

        string profileTarget;
        string statsTarget;
        string achievementsTarget;
        string savedMissionTarget;
        string restoredFlurryKeyString;
        byte[] keyTarget;

        // Unwraps the source device's key, decrypts each cloud entry with it and re-encrypts it
        // with EncryptWithPrefix; null entries stay null. If any step throws, false is returned
        // before any pref is overwritten.
        try
        {
            restoredFlurryKeyString = IgEncrypt.SimpleDecrypt(IgEncrypt.DecryptBytes(Convert.FromBase64String(d.flurryId), IgEncrypt.MakeKeyArray("CLOUD_KEY_PLACEHOLDER"), null)).FromBytesArray();

            keyTarget = IgEncrypt.MakeKeyArray(restoredFlurryKeyString);
            Debug.Log("Key decrypted");
            profileTarget = d.profile == null ? null : IgEncrypt.EncryptWithPrefix(IgEncrypt.Decrypt(Convert.ToBase64String(d.profile), keyTarget));
            Debug.Log("Profile re-encrypted");
            statsTarget = d.stats == null ? null : IgEncrypt.EncryptWithPrefix(IgEncrypt.Decrypt(Convert.ToBase64String(d.stats), keyTarget));
            Debug.Log("Stats re-encrypted");
            achievementsTarget = d.achivements == null ? null : IgEncrypt.EncryptWithPrefix(IgEncrypt.Decrypt(Convert.ToBase64String(d.achivements), keyTarget));
            Debug.Log("Achievements re-encrypted");
            savedMissionTarget = IgEncrypt.EncryptedLevelStore(IgEncrypt.EncryptedLevelRestore(d.savedMission, keyTarget));
            Debug.Log("Savegame re-encrypted");
        }
        catch (Exception ex)
        {
            Debug.LogError("iCloud data reading failed : " + ex);
            return false;
        }


        BrideRia.ClearContinueGame();

        SetString(IgPlayerProfile.PREFS_KEY, profileTarget);
        SetString(IgStats.PREFS_KEY, statsTarget);
        SetString(IgAchievementsManager.PREFS_KEY, achievementsTarget);
        SetString("_SAVE_GAME_", savedMissionTarget);

        BrideRia.SuccessTryContinueGame();

        Flush();

        // Singletons reload from the prefs just written; achievements are merged and then saved
        // back.
        IgSingletonClassic<IgPlayerProfile>.i.Load();
        IgSingletonClassic<IgStats>.i.Load();
        IgSingletonClassic<IgAchievementsManager>.i.Merge();
        IgSingletonClassic<IgAchievementsManager>.i.Save();

        // Discards any sync scheduled by the reload calls above, so the restored data is not
        // uploaded again at once.
        needSyncData = -1;

        Debug.Log("IgPrefs.GetDataFromCloud : local data replaced with timestamp " + d.time);

        return true;
    }

    /// <summary>
    /// Losing focus uploads pending data without waiting for the deadline.
    /// </summary>
    static void OnFocus(bool focused)
    {
        if (!focused)
            ForceSync();
    }

    /// <summary>
    /// Because the local flag is false, the else branch runs: it hooks focus and quit to ForceSync
    /// and starts the per-frame sync loop plus a one-time cloud check.
    /// </summary>
    void Start()
    {
        bool debugSaveInFile = false;

        if (debugSaveInFile)
        {
            IgSingletonMonoBehaviourAuto<IgApp>.i.onFocus += OnFocus;
            IgSingletonMonoBehaviourAuto<IgApp>.i.onQuit += ForceSync;
            StartCoroutine(SyncThread());
            StartCoroutine(CheckThread());
        }
        else
        {
            IgSingletonMonoBehaviourAuto<IgApp>.i.onFocus += OnFocus;
            IgSingletonMonoBehaviourAuto<IgApp>.i.onQuit += ForceSync;
            StartCoroutine(SyncThread());
            StartCoroutine(FirstCheckThread());
        }
    }

    /// <summary>
    /// Polls every 0.5 s until options exist and cloud is enabled, runs CheckCloudData once, then
    /// ends.
    /// </summary>
    IEnumerator FirstCheckThread()
    {
        while (true)
        {

            if (IgSingletonClassic<BrideRiaOptions>.isInstantiated && isCloudEnabled)
            {
                CheckCloudData();
                break;
            }
            else
            {
                yield return new WaitForSeconds(0.5f);
            }
        }
    }

    static IEnumerator SyncThread()
    {
        while (true)
        {
            if (canSaveInCloud && needSyncData >= 0 && needSyncData <= Time.realtimeSinceStartup)
            {
                ForceSync();
            }

            yield return null;
        }
    }

    /// <summary>
    /// Unlike FirstCheckThread, this repeats the cloud check every second without end.
    /// </summary>
    static IEnumerator CheckThread()
    {
        while (true)
        {
            if (canSaveInCloud)
                CheckCloudData();

            yield return new WaitForSeconds(1.0f);
        }
    }

    /// <summary>
    /// Starts the dialog coroutine when the cloud copy is newer, or when it came from a newer app
    /// version and the deny dialog has not been shown yet.
    /// </summary>
    static void CheckCloudData()
    {
        if (!isCloudEnabled)
            return;

        if (!checkedCloudData)
        {
            Debug.Log("IgPrefs.CheckCloudData : First check");
            checkedCloudData = true;
        }

        if (DataInCloudIsNewest() || (!CanReplaceDataInCloud() && !shownCanNotReplaceDataInCloud))
        {
            Debug.Log("IgPrefs.CheckCloudData : Data In Cloud Is Newest");

            if (!tryingToShowSyncCloudDialog)
            {
                tryingToShowSyncCloudDialog = true;
                IgSingletonMonoBehaviourAuto<IgPrefs>.i.StartCoroutine(TryShowSyncCloudDialogThread());
            }
        }
    }

    /// <summary>
    /// The first attempt happens at once; after that it retries every second. If cloud becomes
    /// disabled it gives up and clears the flag, so a later check can start again.
    /// </summary>
    static IEnumerator TryShowSyncCloudDialogThread()
    {
        while (!TryShowSyncCloudDialog())
        {
            yield return new WaitForSeconds(1f);

            if (!isCloudEnabled)
            {
                tryingToShowSyncCloudDialog = false;
                break;
            }
        }
    }

    /// <summary>
    /// Returns false, meaning retry later, while the dialog is unavailable, input is blocked or a
    /// pointer is active. In game it needs combat running and not already paused, pauses it and
    /// uses the abort message. Outside the game it needs the main menu to allow the dialog. True
    /// means a dialog was shown.
    /// </summary>
    static bool TryShowSyncCloudDialog()
    {
        if (!IgCloudRestoreDialog.isAvailable)
            return false;

        if (UIManager.instance.blockInput)
            return false;

        if (UIManager.instance.IsAnyPointerActive())
            return false;

        IgLocalizationTag _msgloctag = IgLocTag.GUI_SYNC_ICLOUD;

        bool needResume = false;

        if (BrideRia.isInstantiated)
        {
            if (!IgCombatUI.isInstantiated)
                return false;

            if (!IgCombat.isInstantiated)
                return false;

            if (!BrideRia.isInstantiated)
                return false;

            if (BrideRia.i.gameState != BrideRiaState.COMBAT)
                return false;

            if (IgCombatUI.i.isPaused)
                return false;

            IgCombatUI.i.PauseGame();
            needResume = true;

            _msgloctag = IgLocTag.GUI_SYNC_ICLOUD_ABORT;

        }
        else
        {
            if (IgMainMenu_Logic.isInstantiated)
            {
                if (!IgMainMenu_Logic.i.canShowCloudDialog)
                    return false;
            }
            else
            {
                return false;
            }
        }

        // Newer-version cloud data gets the deny dialog once; closing it resumes combat if this
        // call paused it and allows later attempts.
        if (!CanReplaceDataInCloud() && !shownCanNotReplaceDataInCloud)
        {
            shownCanNotReplaceDataInCloud = true;

            IgCloudRestoreDialog.i.ShowDeny(() =>
                {
                    if (needResume && IgCombatUI.isInstantiated)
                        IgCombatUI.i.ResumeGame();

                    tryingToShowSyncCloudDialog = false;
                });

            return true;
        }

        // Restore callback: on success it continues the saved game when possible, otherwise it
        // loads the main menu, and combat is not resumed because a load follows. On failure it
        // shows an error and resumes. Keep-local callback: it overwrites the cloud with local data
        // and clears the pending sync.
        IgCloudRestoreDialog.i.Show(_msgloctag, () =>
            {
                if (GetDataFromCloud())
                {
                    if (BrideRia.CheckCanContinueGame())
                    {
                        BrideRia.ContinueGameLoadWithUI();
                    }
                    else
                    {
                        IgMissionLoader.LoadMainMenu(null, BrideRiaState.INIT);
                    }

                    tryingToShowSyncCloudDialog = false;
                }
                else
                {
                    IgCloudRestoreDialog.i.ShowError(() =>
                        {
                            if (needResume && IgCombatUI.isInstantiated)
                                IgCombatUI.i.ResumeGame();

                            tryingToShowSyncCloudDialog = false;
                        });
                }
            }, () =>
            {
                ReplaceDataInCloud();
                needSyncData = -1;

                if (needResume && IgCombatUI.isInstantiated)
                    IgCombatUI.i.ResumeGame();

                tryingToShowSyncCloudDialog = false;
            });

        return true;
    }

    public static void EraseCloudData()
    {
    }
}
