/*
 * Holds per-achievement state shared by live entries and save records. AchievementData has the
 * progress fields, AchievementEntry adds the achievement, its sort number and a derived
 * percentage, and the SaveGameSerialize classes form the prefs payload keyed by id.
 */
using UnityEngine;
using System;

#pragma warning disable CS0618

public partial class IgAchievementsManager
{
    class AchievementData
    {
        public bool shown = false;
        public int points = 0;
        public bool complete = false;
        public bool[] shared = new bool[0];
        public DateTimeOffset updateTime = DateTimeOffset.MinValue;

        public void Copy(AchievementData o)
        {
            shown = o.shown;
            points = o.points;
            complete = o.complete;
            updateTime = o.updateTime;
            // The array is assigned by reference, so both objects share one shared array
            // afterwards.
            shared = o.shared;
        }

        /// <summary>
        /// Merges without ever lowering anything. Flags only go from false to true, points go
        /// through UpdateMax, the later updateTime wins, and shared is grown and then ORed slot by
        /// slot. The return value tells Merge whether anything changed.
        /// </summary>
        public bool Update(AchievementData o)
        {
            var changed = false;
            if (o.complete && o.complete != complete)
            {
                complete = true;
                changed = true;
            }
            if (o.shown && o.shown != shown)
            {
                shown = true;
                changed = true;
            }
            if (IgMath.UpdateMax(ref points, o.points))
            {
                changed = true;
            }
            if (o.updateTime > updateTime)
            {
                updateTime = o.updateTime;
                changed = true;
            }
            int len = o.shared.Length;
            int len2 = shared.Length;
            if (len > len2)
            {
                Array.Resize(ref shared, len);
                changed = true;
            }
            for (int i = 0; i < len; i++)
            {
                if (!shared[i] && o.shared[i])
                {
                    shared[i] = true;
                    changed = true;
                }
            }
            return changed;
        }
    }

    class AchievementEntry : AchievementData
    {
        public IgAchievement achievement;
        public int num;

        public int perc
        {
            get
            {
                // Uses integer percent with a floor of 1 once any points exist. With condition
                // 1000, 5 points gives 0, which is returned as 1, and 999 points gives 99. A
                // condition of 0 throws.
                int p = points * 100 / achievement.condition;
                if (points > 0 && p == 0)
                    return 1;
                if (points < achievement.condition && p == 100)
                    return 99;
                return p;
            }
        }
    }

    [SaveGameSerialize]
    private class AchievementSaveData : AchievementData
    {
        public string id;
    }

    [SaveGameSerialize]
    private class AchievementsSaveData
    {
        public AchievementSaveData[] achs;
    }
}
