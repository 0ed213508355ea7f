/*
 * Builds the tip lists for three moments: starting a mission, continuing a mission from its scene
 * name, and returning to the main menu after a mission. Each entry point chooses a state flag and
 * asks the BrideRiaTipsManager singleton to select tips for the mission, difficulty, state and
 * team. It then pushes a Skills-type tip to the front of the result, so a Skills entry leads the
 * returned array.
 */
using UnityEngine;
using System;

public class BrideRiaTips
{
    public enum Type
    {
        Small,
        Big,
        Skills,
    }

    public IgLocalizationTag  id;
    public Func<bool>         isAvailable = () => true;
    public Type               type;
    public string             icon;

    public static BrideRiaTips[] GetTipsForStartMission(IgMissionParameters _params)
    {
        var ret = IgSingletonClassic<BrideRiaTipsManager>.i.SelectTips(_params.mission, _params.difficulty,
                                                                           BrideRiaTipsManager.START, _params.team);

        IgUtils.ArrayPushFront(ref ret, new BrideRiaTips() { type = Type.Skills });
        return ret;
    }

    public static BrideRiaTips[] GetTipsForContinueMission(string _scene)
    {
        var mission = IgSingletonClassic<IgDatabase>.i.GetMissionBySceneName(_scene);
        // Only a scene name is known here, so difficulty is fixed to EASY and no team is passed.
        var ret = IgSingletonClassic<BrideRiaTipsManager>.i.SelectTips(mission, IgMissionDifficulty.EASY,
                                                                           BrideRiaTipsManager.CONT, null);

        IgUtils.ArrayPushFront(ref ret, new BrideRiaTips() { type = Type.Skills });
        return ret;
    }

    public static BrideRiaTips[] GetTipsForMainMenu(IgMissionParameters _params, BrideRiaState result)
    {
        if (_params == null)
            return null;

        // The state is a bit set: EXIT is always present and DEFEAT or SURRENDER is ORed into it,
        // so a defeat selects with EXIT | DEFEAT, while any other result keeps plain EXIT.
        int state = BrideRiaTipsManager.EXIT;
        switch (result)
        {
        case BrideRiaState.DEFEAT:
            state |= BrideRiaTipsManager.DEFEAT;
            break;
        case BrideRiaState.SURRENDER:
            state |= BrideRiaTipsManager.SURRENDER;
            break;
        default:
            break;
        }

        BrideRiaTips[] ret = IgSingletonClassic<BrideRiaTipsManager>.i.SelectTips(_params.mission, _params.difficulty,
                                                                               state, _params.team);

        IgUtils.ArrayPushFront(ref ret, new BrideRiaTips() { type = Type.Skills });
        return ret;
    }

}
