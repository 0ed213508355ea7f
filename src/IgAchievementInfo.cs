/*
 * Holds a snapshot of one achievement's state as handed out by the manager. Its localization tags
 * and icon resource name are built from the id and icon, and NeedShare checks whether a completed
 * achievement still has to be shared on some available social network.
 */
using System;

public class IgAchievementInfo
{
    public static IgLocalizationTag Name(string id)
    {
        // The key is the upper-cased id with a prefix, so id "ach_x" gives "NAME_ACH_X".
        return new IgLocalizationTag("NAME_" + id.ToUpper());
    }

    public static IgLocalizationTag Desc(string id)
    {
        return new IgLocalizationTag("DESC_" + id.ToUpper());
    }

    public int idx;
    public string id;
    public IgAchievement.Icon icon;
    public bool complete = false;
    public bool shown = false;
    public int points;
    public int condition;
    public int score;
    public int perc;
    public DateTimeOffset updateTime;
    public bool[] shared;

    public IgLocalizationTag name => Name(id);
    public IgLocalizationTag desc => Desc(id);
    public string iconName => "ACHIEVEMENT_" + icon.ToString().ToUpper();

    public bool NeedShare
    {
        get
        {
            if (!complete)
                return false;
            // A missing array, or one with fewer slots than there are SocialType names, counts as
            // not yet shared. Otherwise only the networks that IgApp reports as available are
            // checked.
            if (shared == null || shared.Length < Enum.GetNames(typeof(SocialType)).Length)
                return true;
            for (int i = 0; i < shared.Length; i++)
            {
                if (!IgApp.IsSocialAvailable((SocialType)i))
                    continue;
                if (!shared[i])
                    return true;
            }
            return false;
        }
    }
}
