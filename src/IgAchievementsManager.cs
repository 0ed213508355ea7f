/*
 * Tracks progress for every achievement. The constructor reads a JSON table of ids and scores,
 * finds the achievement classes nested in IgAchievements by reflection, restores saved state from
 * prefs, and hooks a pulse plus saves on focus loss, pause and quit. Stats entries and profile
 * changes call Update, which ORs their type into an event mask and queues a full lap over the
 * entries. Process then walks the entries round-robin, one slice per pulse or all at once, raising
 * points and completing those whose condition is met. The saved flag records unwritten changes, so
 * Save writes prefs only when needed or when forced.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

#pragma warning disable CS0618

public partial class IgAchievementsManager : IgSingletonClassic<IgAchievementsManager>
{
    public static readonly string PREFS_KEY = "ACHIEVEMENTS";
    public static readonly string dataFile = "Data/Achievements.json";
    static readonly string scoreColumnName = "steam score";

    /// <summary>
    /// The entries are sorted by their Achievement attribute num, followed by three extra entries
    /// appended with num -1.
    /// </summary>
    AchievementEntry[] achievements = new AchievementEntry[0];
    /// <summary>
    /// This counts only the reflection-found achievements, so the three appended entries lie past
    /// it. Loops bounded by this value skip them, while allAchievementsCount includes them.
    /// </summary>
    public int achievementsCount { get; private set; }
    public int[] availableAchievements
    {
        get
        {
            // Collects the indices of available entries in order, then trims the array. For
            // example, five entries where 1 and 3 are unavailable give [0,2,4].
            int[] ret = new int[achievementsCount];
            int count = 0;
            for (int i = 0; i < achievementsCount; i++)
                if (achievements[i].achievement.isAvailable())
                    ret[count++] = i;
            if (count < ret.Length)
                Array.Resize(ref ret, count);
            return ret;
        }
    }

    public int allAchievementsCount
    {
        get
        {
            return achievements.Length;
        }
    }

    /// <summary>
    /// A value of -1 marks the cached sum as stale. Process sets it back to -1 whenever an entry
    /// completes, so the next read recomputes it.
    /// </summary>
    private int _totalScore = -1;

    public int totalScore
    {
        get
        {
            if (_totalScore == -1)
            {
                _totalScore = 0;
                for (int i = 0; i < achievementsCount; i++)
                    if (achievements[i].complete)
                        _totalScore += achievements[i].achievement.score;
            }
            return _totalScore;
        }
    }

    /// <summary>
    /// Marking an entry shown is left to SetShown, so entries keep being reported here until it is
    /// called.
    /// </summary>
    public void ForeachUnshown(Action<IgAchievementInfo> act)
    {
        for (int i = 0; i < achievementsCount; i++)
            if (achievements[i].complete && !achievements[i].shown)
                act(GetAchievement(i));
    }

    /// <summary>
    /// The predicate receives each entry's id and last update time, letting the caller pick entries
    /// changed after some moment.
    /// </summary>
    public void ForeachUpdated(Func<string, DateTimeOffset, bool> pred, Action<IgAchievementInfo> act)
    {
        for (int i = 0; i < achievementsCount; i++)
            if (pred(achievements[i].achievement.id, achievements[i].updateTime))
                act(GetAchievement(i));
    }

    /// <summary>
    /// A negative index, such as Find's -1 for an unknown id, yields null instead of an array
    /// access.
    /// </summary>
    public string GetId(int idx)
    {
        if (idx >= 0)
            return achievements[idx].achievement.id;
        return null;
    }

    public int Find(string id)
    {
        // Returns -1 when no entry has that id. The index-based methods treat -1 as not found.
        return Array.FindIndex(achievements, x => x.achievement.id == id);
    }

    public IgAchievementInfo GetKillingScore()
    {
        // Returns null when no entry has that id, because Find gives -1.
        return GetAchievement(IgAchievementsManager.i.Find("ACH_KILLING_SCORE"));
    }

    public IgAchievementInfo GetAchievement(int idx)
    {
        if (idx >= 0)
        {
            AchievementEntry entry = achievements[idx];
            // A new object is built on each call, so editing its scalar fields doesn't change
            // manager state. Its shared field, however, is the entry's own array reference.
            return new IgAchievementInfo
            {
                idx = idx,
                id = entry.achievement.id,
                icon = entry.achievement.icon,
                complete = entry.complete,
                points = entry.points,
                condition = entry.achievement.condition,
                score = entry.achievement.score,
                shown = entry.shown,
                perc = entry.perc,
                updateTime = entry.updateTime,
                shared = entry.shared
            };
        }
        return null;
    }

    public DateTimeOffset GetAchievementUpdateTime(int idx)
    {
        if (idx >= 0)
            return achievements[idx].updateTime;
        // For a negative index this returns the same value a never-updated entry holds by default.
        return DateTimeOffset.MinValue;
    }

    public int GetAchievementPercent(int idx)
    {
        if (idx >= 0)
            return achievements[idx].perc;
        return 0;
    }

    public void SetShown(int idx)
    {
        // Only completed entries can be marked. Clearing saved makes the next Save write the
        // change.
        if (idx != -1 && achievements[idx].complete)
        {
            achievements[idx].shown = true;
            saved = false;
        }
    }

    public void SetShared(SocialType st, string id)
    {
        SetShared(st, Find(id));
    }

    public void SetShared(SocialType st, int idx)
    {
        if (idx != -1 && achievements[idx].complete)
        {
            int ist = (int)st;
            // Grows the array to fit the social type's index. For example, type 2 on an empty
            // array gives length 3 with slot 2 set.
            if (ist >= achievements[idx].shared.Length)
                Array.Resize(ref achievements[idx].shared, ist + 1);
            achievements[idx].shared[ist] = true;
            saved = false;
        }
    }

    public bool GetShared(SocialType st, string id)
    {
        return GetShared(st, Find(id));
    }

    public bool GetShared(SocialType st, int idx)
    {
        // Growing the array here does not clear saved.
        if (idx != -1 && achievements[idx].complete)
        {
            int ist = (int)st;
            if (ist >= achievements[idx].shared.Length)
                Array.Resize(ref achievements[idx].shared, ist + 1);
            return achievements[idx].shared[ist];
        }
        // Unknown and incomplete achievements report as already shared.
        return true;
    }

    /// <summary>
    /// This is false after any change not yet written to prefs. Save, Load and a change-free Merge
    /// set it to true.
    /// </summary>
    public bool saved { get; private set; }

    /// <summary>
    /// Process invokes this with a fresh info object at the moment an entry completes.
    /// </summary>
    public Action<IgAchievementInfo> onAchievement;

    public void Save()
    {
        Save(false);
    }

    /// <summary>
    /// eventsMask is the OR of stat entry types since the last finished lap. current is the
    /// round-robin position, unprocessed counts the entries left in the lap, and processPerPulse
    /// caps how many entries a pulse evaluates.
    /// </summary>
    IgStats.EntryType eventsMask = IgStats.EntryType.Nothing;
    int current, unprocessed, processPerPulse;

    public IgAchievementsManager()
    {
        // The data file must load first because FillScores reads its table. Init must run before
        // Load because Load matches saved records to entries by id.
        LoadDataFile();
        InitAchievements();
        Load();
        IgApp.i.AddPulse(Pulse, 0.1f);
        IgApp.i.onFocus += (f) => { if (!f) Save(); };
        IgApp.i.onPause += (p) => { if (p) Save(); };
        IgApp.i.onQuit += Save;
        IgStats.i.onAddEntry += Update;
        // Passing Nothing adds no event bits but still restarts a lap, so achievements whose mask
        // is Nothing are re-evaluated.
        IgPlayerProfile.i.onModify += () => Update(IgStats.EntryType.Nothing);
        // The initial Any mask makes the first lap evaluate every achievement.
        Update(IgStats.EntryType.Any);
    }

    public void Update(IgStats.EntryType type)
    {
        eventsMask |= type;
        // Each call restarts a full lap from the current position instead of from zero.
        unprocessed = achievements.Length;
    }

    public void OnStartMission()
    {
    }

    public void OnEndMission()
    {
        // Evaluates everything still pending so the save that follows includes it.
        Process(true);
        Save();
    }

    void Pulse(float dt)
    {
        Process(false);
    }

    void Process(bool all)
    {
        int count = achievements.Length;
        int loops = 0;
        // loops counts only entries actually evaluated, so skipped entries don't use up the pulse
        // budget. With fewer than 10 entries processPerPulse is 0, so pulses make no progress and
        // only Process(true) evaluates. When there are no entries, unprocessed is 0 and the modulo
        // below is never reached.
        while (unprocessed > 0 && (all || loops < processPerPulse))
        {
            AchievementEntry entry = achievements[current];
            if (entry.achievement.isAvailable())
            {
                if (!entry.complete)
                {
                    // A mask of Nothing means the entry is evaluated on any update. Otherwise its
                    // mask must overlap the accumulated event types.
                    if (entry.achievement.mask == IgStats.EntryType.Nothing || (entry.achievement.mask & eventsMask) != IgStats.EntryType.Nothing)
                    {
                        loops++;
                        try
                        {
                            // The percentage is captured before the points change because perc is
                            // derived from points.
                            int oldPerc = entry.perc;
                            if (IgMath.UpdateMax(ref entry.points, entry.achievement.Points()))
                            {
                                // A points change stamps updateTime only if the achievement asks
                                // for it or the percentage moved. With condition 1000, going from
                                // 500 to 505 points stays at 50%, so there is no stamp.
                                if (entry.achievement.commitOnPointsChange || entry.perc != oldPerc)
                                {
                                    entry.updateTime = DateTimeOffset.Now;
                                    IgUtils.LogDebug($"Achievement [{entry.achievement.id}] updated at [{entry.updateTime}]");
                                }
                            }
                            if (entry.points >= entry.achievement.condition)
                            {
                                entry.complete = true;
                                // Clamping points to the condition makes perc exactly 100.
                                // Resetting shown lets ForeachUnshown report the entry, and -1
                                // invalidates the score cache.
                                entry.points = entry.achievement.condition;
                                entry.shown = false;
                                saved = false;
                                _totalScore = -1;
                                if (onAchievement != null)
                                {
                                    onAchievement(GetAchievement(current));
                                }
                                IgStatistics.Event("Achievement", "id", entry.achievement.id);
                            }
                        }
                        catch (Exception e)
                        {
                            // A throwing achievement is logged, and the lap still advances past
                            // it.
                            Debug.LogError(e.FullMessage());
                        }
                    }
                }
            }
            unprocessed--;
            // Wraps to the start, so a lap visits each entry once whatever position it begins at.
            current = (current + 1) % count;
        }
        // The mask is cleared only after a full lap, so events keep accumulating across partial
        // pulses.
        if (unprocessed == 0)
            eventsMask = IgStats.EntryType.Nothing;
    }

    void InitAchievements()
    {
        // Rebuilding replaces every entry with a fresh default one, which discards in-memory
        // progress.
        achievements = new AchievementEntry[0];
        achievementsCount = 0;
        Type ca = typeof(IgAchievements);
        // Only public nested types are returned, and only those deriving from IgAchievement with
        // an Achievement attribute become entries.
        foreach (Type t in ca.GetNestedTypes())
        {
            if (!t.IsSubclassOf(typeof(IgAchievement)))
                continue;
            object[] atts = t.GetCustomAttributes(typeof(Achievement), false);
            if (atts == null || atts.Length == 0)
                continue;
            try
            {
                // Types that fail to instantiate are logged and skipped.
                var ach = Activator.CreateInstance(t) as IgAchievement;
                if (ach != null)
                {
                    Achievement att = (Achievement)atts[0];
                    IgUtils.ArrayAppend(ref achievements, new AchievementEntry
                    {
                        achievement = ach,
                        num = att.num
                    });
                    achievementsCount++;
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e.FullMessage());
            }
        }
        Array.Sort(achievements, (x, y) => x.num - y.num);
        // These are appended after the sort, so they stay at the end, beyond achievementsCount.
        IgUtils.ArrayAppend(ref achievements, new AchievementEntry
        {
            achievement = new IgAchievements.KILLING_SCORE(),
            num = -1
        });
        IgUtils.ArrayAppend(ref achievements, new AchievementEntry
        {
            achievement = new IgAchievements.DEAD_BOSSES(),
            num = -1
        });
        IgUtils.ArrayAppend(ref achievements, new AchievementEntry
        {
            achievement = new IgAchievements.HONEST_INCOME(),
            num = -1
        });
        // Uses integer division, so 43 entries give 4 per pulse.
        processPerPulse = achievements.Length / 10;
        FillScores();
    }

    #region Save/Load

    public void Save(bool force)
    {
        // Pending progress is processed first so that it is included in what gets written.
        Process(true);
        if (!saved || force)
        {
            AchievementsSaveData asd = new AchievementsSaveData
            {
                achs = new AchievementSaveData[achievements.Length]
            };
            // Writes every entry, including the three appended ones, each keyed by its id.
            for (int i = 0; i < achievements.Length; i++)
            {
                asd.achs[i] = new AchievementSaveData
                {
                    id = achievements[i].achievement.id
                };
                asd.achs[i].Copy(achievements[i]);
            }
            IgPrefs.i.Save(PREFS_KEY, asd);
            saved = true;
        }
    }

    public void Load()
    {
        try
        {
            AchievementsSaveData asd = new AchievementsSaveData
            {
                achs = new AchievementSaveData[0]
            };
            if (IgPrefs.i.Load(PREFS_KEY, asd))
            {
                // Records are matched by id. Entries without a record keep their defaults, and
                // records with unknown ids are ignored.
                foreach (var cas in achievements)
                {
                    int idx = Array.FindIndex(asd.achs, x => cas.achievement.id == x.id);
                    if (idx != -1)
                    {
                        // Copy replaces the entry's state outright, including its shared array
                        // reference.
                        cas.Copy(asd.achs[idx]);
                    }
                }
                saved = true;
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e.FullMessage());
        }
    }

    /// <summary>
    /// Unlike Load, Merge combines saved and live state through Update, so live values are never
    /// lowered. If anything changed, saved stays false so the next Save writes the merged result
    /// back.
    /// </summary>
    public void Merge()
    {
        try
        {
            AchievementsSaveData asd = new AchievementsSaveData
            {
                achs = new AchievementSaveData[0]
            };
            if (IgPrefs.i.Load(PREFS_KEY, asd))
            {
                saved = true;
                foreach (var cas in achievements)
                {
                    int idx = Array.FindIndex(asd.achs, x => cas.achievement.id == x.id);
                    if (idx != -1)
                    {
                        if (cas.Update(asd.achs[idx]))
                            saved = false;
                    }
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e.FullMessage());
        }
    }

    #endregion

    #region Debug

    public void DebugReset(int idx)
    {
        if (idx >= 0)
        {
            // Copying from a fresh AchievementData clears the points, complete, shown and shared
            // fields.
            achievements[idx].Copy(new AchievementData());
            achievements[idx].updateTime = DateTimeOffset.Now;
            saved = false;
        }
    }

    public int DebugGetFirstIncomplete()
    {
        for (int i = 0; i < achievementsCount; i++)
            if (!achievements[i].complete)
                return i;
        return -1;
    }

    public void DebugComplete(int idx)
    {
        if (idx >= 0)
        {
            // Only points are set here. The entry becomes complete when a later processing pass
            // evaluates it.
            achievements[idx].points = achievements[idx].achievement.condition;
            achievements[idx].updateTime = DateTimeOffset.Now;
            saved = false;
        }
    }

    public void DebugResetAll()
    {
        // Prefs stay untouched until the next Save writes the rebuilt defaults over them.
        InitAchievements();
        saved = false;
    }

    public void DebugSetAll()
    {
        InitAchievements();
        foreach (var ce in achievements)
        {
            // Entries are marked complete without raising their points.
            ce.complete = true;
            ce.updateTime = DateTimeOffset.Now;
        }
        saved = false;
    }

    public void DebugUpdate()
    {
        Update(IgStats.EntryType.Any);
        Process(true);
    }

    #endregion

    #region Data file

    struct AchievementTableEntry
    {
        public string id;
        public string googleId;
        public int score;
    }

    AchievementTableEntry[] achievementsTable;

    public string GoogleIdById(string id)
    {
        if (achievementsTable == null)
            return null;
        var entry = Array.Find(achievementsTable, e => e.id == id);
        // Array.Find returns a default struct when nothing matches, so an unknown id yields a null
        // googleId.
        return entry.googleId;
    }

    public string IdByGoogleId(string googleId)
    {
        if (achievementsTable == null)
            return null;
        var entry = Array.Find(achievementsTable, e => e.googleId == googleId);
        return entry.id;
    }

    private void LoadDataFile()
    {
        TextAsset textAsset = (TextAsset)Resources.Load(dataFile);
        string text = textAsset.text;

        // The file must hold a JSON array of objects with "id" and "google id" keys and a string
        // score column.
        ArrayList atable = (ArrayList)MiniJSON.jsonDecode(text);
        achievementsTable = new AchievementTableEntry[atable.Count];
        for (int i = 0; i < atable.Count; i++)
        {
            var row = (Hashtable)atable[i];
            // A missing or non-numeric score becomes 0.
            if (!int.TryParse((string)row[scoreColumnName], out int score))
                score = 0;
            achievementsTable[i] = new AchievementTableEntry
            {
                id = (string)row["id"],
                googleId = (string)row["google id"],
                score = score
            };
        }
    }

    public void DebugReloadAchievements()
    {
        LoadDataFile();
        FillScores();
    }

    private void FillScores()
    {
        // Only attributed achievements, those with an index below achievementsCount, receive
        // scores. Appended entries and unknown ids are skipped.
        foreach (var t in achievementsTable)
        {
            int i = Find(t.id);
            if (i < 0 || i >= achievementsCount)
                continue;
            achievements[i].achievement.score = t.score;
        }
    }

    private void ExportScores()
    {
        List<string> lines = new List<string>();
        foreach (var t in achievementsTable)
        {
            int i = Find(t.id);
            if (i < 0 || i >= achievementsCount)
                continue;
            // Each output line is the id, a space, and the current score, written to a fixed file
            // path.
            lines.Add(t.id + " " + achievements[i].achievement.score);
        }
        File.WriteAllLines(@"c:\scores.txt", lines.ToArray());
    }

    /// <summary>
    /// Logs diagnostics for the table: ids not found among the entries, ids belonging to the
    /// appended entries, duplicate ids or google ids, and attributed achievements with no google
    /// id.
    /// </summary>
    private void CheckAchievementsTable()
    {
        HashSet<string> ids = new HashSet<string>();
        HashSet<string> googleIds = new HashSet<string>();
        foreach (var t in achievementsTable)
        {
            int i = Find(t.id);
            if (i < 0)
                Debug.LogError("Unknown id : " + t.id);
            else
            if (i >= achievementsCount)
                Debug.LogError("Closed id : " + t.id);
            if (ids.Contains(t.id))
                Debug.LogError("Duplicated id : " + t.id);
            else
                ids.Add(t.id);
            if (googleIds.Contains(t.googleId))
                Debug.LogError("Duplicated google id : " + t.googleId);
            else
                googleIds.Add(t.googleId);
        }
        for (int i = 0; i < achievementsCount; i++)
        {
            string id = achievements[i].achievement.id;
            if (GoogleIdById(id) == null)
                Debug.LogError("Not found google id for id : " + id);
        }
    }
    #endregion
}
