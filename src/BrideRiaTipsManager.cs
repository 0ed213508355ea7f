#define ENABLE_LOG
using System.Linq;
using System;
using System.Collections.Generic;
#if ENABLE_LOG
using Debug = UnityEngine.Debug;
#endif // ENABLE_LOG

class BrideRiaTipsManager : IgSingletonClassic<BrideRiaTipsManager>
{
    public readonly static int START = 1;
    public readonly static int CONT = 2;
    public readonly static int EXIT = 4;
    public readonly static int DEFEAT = 8;
    public readonly static int SURRENDER = CONT | EXIT | 16;

    readonly static int EASY = 1 << (int)(IgMissionDifficultyIndex)IgMissionDifficulty.EASY;
    readonly static int NORMAL = 1 << (int)(IgMissionDifficultyIndex)IgMissionDifficulty.NORMAL;
    readonly static int HARD = 1 << (int)(IgMissionDifficultyIndex)IgMissionDifficulty.HARD;
    readonly static int ANY = (1 << 28) - 1;

    public readonly TC[] tips;
    readonly Dictionary<string, MDA> mda;

    readonly string[] skillsIcons;

    public BrideRiaTipsManager()
    {
        mda = new Dictionary<string, MDA>()
        {
            { "tutor1_st_cn",  new MDA { mission = "tutor",    diff = ANY,                 action = START | CONT } },
            { "tutor1_ex",     new MDA { mission = "tutor",    diff = ANY,                 action = EXIT } },

            { "tutor2_st_cn",  new MDA { mission = "tutor_a",  diff = ANY,                 action = START | CONT } },
            { "tutor2_ex",     new MDA { mission = "tutor_a",  diff = ANY,                 action = EXIT } },

            { "tutor3_st_cn",  new MDA { mission = "tutor_b",  diff = ANY,                 action = START | CONT } },
            { "tutor3_ex",     new MDA { mission = "tutor_b",  diff = ANY,                 action = EXIT } },

            { "mini1",         new MDA { mission = "mini1",    diff = ANY,                 action = ANY } },
            { "mini2",         new MDA { mission = "mini2",    diff = ANY,                 action = ANY } },
            { "mini3",         new MDA { mission = "mini3",    diff = ANY,                 action = ANY } },
            { "mini4",         new MDA { mission = "mini4",    diff = ANY,                 action = ANY } },
            { "mini5",         new MDA { mission = "mini5",    diff = ANY,                 action = ANY } },
            { "mini6",         new MDA { mission = "mini6",    diff = ANY,                 action = ANY } },
            { "mini7",         new MDA { mission = "mini7",    diff = ANY,                 action = ANY } },
            { "mini8",         new MDA { mission = "mini8",    diff = ANY,                 action = ANY } },
            { "mini9",         new MDA { mission = "mini9",    diff = ANY,                 action = ANY } },
            { "mini10",        new MDA { mission = "mini10",   diff = ANY,                 action = ANY } },

            { "mex1_easy_st", new MDA { mission = "mex1",   diff = EASY,                action = START } },
            { "mex1_easy_cn", new MDA { mission = "mex1",   diff = EASY,                action = CONT } },
            { "mex1_easy_ex", new MDA { mission = "mex1",   diff = EASY,                action = EXIT } },
            { "mex2_easy_st_ex", new MDA { mission = "mex2",   diff = EASY,                action = START | EXIT } },
            { "mex2_easy_cn", new MDA { mission = "mex2",   diff = EASY,                action = CONT } },
            { "mex1_norm_st_ex", new MDA { mission = "mex1",  diff = NORMAL | HARD,       action = START | EXIT } },
            { "mex3_easy_st_ex", new MDA { mission = "mex3",   diff = EASY,                action = START | EXIT } },
            { "mex3_easy_cn", new MDA { mission = "mex3",   diff = EASY,                action = CONT } },
            { "mex4_easy_st_ex", new MDA { mission = "mex4",   diff = EASY,                action = START | EXIT } },
            { "mex4_easy_cn", new MDA { mission = "mex4",   diff = EASY,                action = CONT } },
            { "mex5_easy_st_ex", new MDA { mission = "mex5",   diff = EASY,                action = START | EXIT } },

            { "kndr1_easy_st", new MDA { mission = "kndr1",   diff = EASY,                action = START } },

            { "soma1_easy_st", new MDA { mission = "soma1",   diff = EASY,                action = START } },

            { "soma_defeat", new MDA { mission = "*",    pack = IgDatabase.MissionPack.Ident.SOMA, diff = ANY,                action = DEFEAT | SURRENDER, nextIfEmpty = true } },

            { "other",         new MDA { mission = "*",    diff = ANY,                 action = ANY } },
        };

        skillsIcons = new[] {
            "S_KNIFE", "S_GUARDIAN", "S_GRENADE",
            "S_LANDMINE", "S_BULLETSTORM", "S_SIEGE",
            "S_ACID", "S_SMOKE", "S_CHARM", "S_STUNMASS",
            "S_BLIND", "S_SPRINT", "S_WORKUP", "S_ROBBERY",
        };

        tips = new[]
        {
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_1,
                icon = skillsIcons[0],
                conds = new Dictionary<string, Condition> {
                    { "tutor1_ex",     TRUE },
                    { "mini1",         TRUE },
                    { "mex1_easy_ex",  units => Array.IndexOf(units, "cha_assault_1") != -1 },
                    { "mex2_easy_cn",  TRUE },
                    { "mex1_norm_st_ex", units => Array.IndexOf(units, "cha_assault_1") != -1 },

                    { "mex5_easy_st_ex",  units => Array.IndexOf(units, "cha_assault_1") != -1 },

                    { "other",         TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_2,
                icon = skillsIcons[1],
                conds = new Dictionary<string, Condition> {
                    { "tutor1_ex",       TRUE },
                    { "mini2",           TRUE },
                    { "mex1_easy_cn",    TRUE },
                    { "mex2_easy_st_ex", units => Array.IndexOf(units, "cha_assault_1") != -1 },
                    { "mex1_norm_st_ex", units => Array.IndexOf(units, "cha_assault_1") != -1 },

                    { "mex5_easy_st_ex", units => Array.IndexOf(units, "cha_assault_1") != -1 },

                    { "other",           TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_3,
                icon = skillsIcons[2],
                conds = new Dictionary<string, Condition> {
                    { "tutor3_ex",      TRUE },
                    { "mini3",          TRUE },
                    { "mex1_easy_ex",   units => Array.IndexOf(units, "cha_grenade_1") != -1 },
                    { "mex2_easy_cn",   TRUE },
                    { "mex1_norm_st_ex",  units => Array.IndexOf(units, "cha_grenade_1") != -1 },

                    { "mex5_easy_st_ex",  units => Array.IndexOf(units, "cha_grenade_1") != -1 },

                    { "other",          TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_4,
                icon = skillsIcons[3],
                conds = new Dictionary<string, Condition> {
                    { "tutor3_ex",       TRUE },
                    { "mini4",           TRUE },
                    { "mex1_easy_cn",    TRUE },
                    { "mex2_easy_st_ex", units => Array.IndexOf(units, "cha_grenade_1") != -1 },
                    { "mex1_norm_st_ex",   units => Array.IndexOf(units, "cha_grenade_1") != -1 },

                    { "mex5_easy_st_ex",   units => Array.IndexOf(units, "cha_grenade_1") != -1 },

                    { "other",           TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_5,
                icon = skillsIcons[4],
                conds = new Dictionary<string, Condition> {
                    { "tutor2_ex",        TRUE },
                    { "mini5",            TRUE },
                    { "mex1_easy_ex",     units => Array.IndexOf(units, "cha_machinegun_1") != -1 },
                    { "mex2_easy_cn",     TRUE },
                    { "mex1_norm_st_ex",   units => Array.IndexOf(units, "cha_machinegun_1") != -1 },

                    { "mex5_easy_st_ex",   units => Array.IndexOf(units, "cha_machinegun_1") != -1 },

                    { "other",            TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_6,
                icon = skillsIcons[5],
                conds = new Dictionary<string, Condition> {
                    { "tutor2_ex",       TRUE },
                    { "mini6",           TRUE },
                    { "mex2_easy_st_ex", units => Array.IndexOf(units, "cha_machinegun_1") != -1 },
                    { "mex1_norm_st_ex", units => Array.IndexOf(units, "cha_machinegun_1") != -1 },

                    { "mex5_easy_st_ex",   units => Array.IndexOf(units, "cha_machinegun_1") != -1 },

                    { "other",           TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_7,
                icon = skillsIcons[6],
                conds = new Dictionary<string, Condition>
                {
                    { "tutor2_ex",       TRUE },
                    { "mini7",           TRUE },
                    { "mex1_easy_ex",    units => Array.IndexOf(units, "cha_scout_1") != -1 },
                    { "mex2_easy_cn",    TRUE },
                    { "mex1_norm_st_ex",   units => Array.IndexOf(units, "cha_scout_1") != -1 },

                    { "mex5_easy_st_ex",   units => Array.IndexOf(units, "cha_scout_1") != -1 },

                    { "other",           TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_8,
                icon = skillsIcons[7],
                conds = new Dictionary<string, Condition> {
                    { "tutor2_ex",      TRUE },
                    { "mini8",          TRUE },
                    { "mex2_easy_st_ex", units => Array.IndexOf(units, "cha_scout_1") != -1 },
                    { "mex1_norm_st_ex",  units => Array.IndexOf(units, "cha_scout_1") != -1 },

                    { "mex5_easy_st_ex",  units => Array.IndexOf(units, "cha_scout_1") != -1 },

                    { "other",          TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_9,
                icon = skillsIcons[8],
                conds = new Dictionary<string, Condition> {
                    { "mex1_easy_ex",   units => Array.IndexOf(units, "cha_scout_2") != -1 },
                     { "mex1_norm_st_ex",   units => Array.IndexOf(units, "cha_scout_2") != -1 },

                     { "mex5_easy_st_ex",   units => Array.IndexOf(units, "cha_scout_2") != -1 },

                     { "other", TRUE },
                },
                isAvailable = () => IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Scout_2")
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_10,
                icon = skillsIcons[9],
                conds = new Dictionary<string, Condition> {
                    { "mex2_easy_st_ex", units => Array.IndexOf(units, "cha_scout_2") != -1 },
                     { "mex1_norm_st_ex", units => Array.IndexOf(units, "cha_scout_2") != -1 },

                     { "mex5_easy_st_ex",  units => Array.IndexOf(units, "cha_scout_2") != -1 },

                    { "other", TRUE },
                },
                isAvailable = () => IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Scout_2")
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_11,
                icon = skillsIcons[10],
                conds = new Dictionary<string, Condition> {
                    { "mini9",            TRUE },
                    { "mex1_easy_ex",     units => Array.IndexOf(units, "cha_sniper_1") != -1 },
                    { "mex2_easy_cn",     TRUE },
                    { "mex1_norm_st_ex",  units => Array.IndexOf(units, "cha_sniper_1") != -1 },

                    { "mex5_easy_st_ex",  units => Array.IndexOf(units, "cha_sniper_1") != -1 },

                    { "other",            TRUE },
                }
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_12,
                icon = skillsIcons[11],
                conds = new Dictionary<string, Condition> {
                    { "mini10",           TRUE },
                    { "mex1_easy_cn",     TRUE },
                    { "mex2_easy_st_ex",  units => Array.IndexOf(units, "cha_sniper_1") != -1 },
                    { "mex1_norm_st_ex",  units => Array.IndexOf(units, "cha_sniper_1") != -1 },

                    { "mex5_easy_st_ex",  units => Array.IndexOf(units, "cha_sniper_1") != -1 },

                    { "other",            TRUE },
                }
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_13,
                icon = skillsIcons[12],
                conds = new Dictionary<string, Condition> {
                    { "mex1_easy_ex",     units => Array.IndexOf(units, "cha_machinegun_2") != -1 },
                     { "mex1_norm_st_ex",  units => Array.IndexOf(units, "cha_machinegun_2") != -1 },

                     { "mex5_easy_st_ex",  units => Array.IndexOf(units, "cha_machinegun_2") != -1 },

                     { "other",            TRUE },
                },
                isAvailable = () => IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Machinegun_2")
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_14,
                icon = skillsIcons[13],
                conds = new Dictionary<string, Condition> {
                    { "mex2_easy_st_ex",  units => Array.IndexOf(units, "cha_machinegun_2") != -1 },
                     { "mex1_norm_st_ex",  units => Array.IndexOf(units, "cha_machinegun_2") != -1 },

                     { "mex5_easy_st_ex",  units => Array.IndexOf(units, "cha_machinegun_2") != -1 },

                     { "other",            TRUE },
                },
                isAvailable = () => IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Machinegun_2")
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_15,
                icon = "INVENTORY",
                conds = new Dictionary<string, Condition> {
                    { "mex1_easy_cn",    TRUE },
                     { "mex1_norm_st_ex", units => BoughtItemsCount () <= 2 },
                     { "mex3_easy_st_ex",    TRUE },
                     { "mex3_easy_cn",    TRUE },
                     { "mex4_easy_st_ex", units => BoughtItemsCount () <= 2 },

                     { "other",           TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_59,
                icon = "INVENTORY",
                conds = new Dictionary<string, Condition>
                {
                    { "mex1_norm_st_ex",    TRUE },
                     { "mex3_easy_st_ex",    TRUE },
                     { "mex3_easy_cn",    TRUE },

                     { "other",           TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_60,
                icon = "INVENTORY",
                conds = new Dictionary<string, Condition>
                {
                    { "mex1_norm_st_ex",    TRUE },
                     { "mex3_easy_st_ex",    TRUE },
                     { "mex3_easy_cn",    TRUE },

                     { "other",           TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_61,
                icon = "UPGRADE",
                conds = new Dictionary<string, Condition> {
                    { "mex2_easy_st_ex", units => DefeatsCount () >= 2 },
                     { "mex1_norm_st_ex", units => DefeatsCount () >= 2 },
                     { "mex3_easy_st_ex", units => DefeatsCount () >= 2 },
                     { "mex4_easy_st_ex",  units => DefeatsCount () >= 2 },
                     { "mex5_easy_st_ex",  units => DefeatsCount () >= 2 },

                     { "other",           TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_16,
                icon = "CHEST_BROWN",
                conds = new Dictionary<string, Condition> {
                    { "mex1_norm_st_ex", TRUE },
                     { "mex3_easy_st_ex", units => IgSingletonClassic<IgPlayerProfile>.i.IsFullLoot },
                     { "mex3_easy_cn", TRUE },
                     { "mex5_easy_st_ex", units => IgSingletonClassic<IgPlayerProfile>.i.IsFullLoot },

                     { "other", TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_17,
                icon = "CHEST_GREEN",
                conds = new Dictionary<string, Condition> {
                    { "mex3_easy_st_ex",  units => IgSingletonClassic<IgPlayerProfile>.i.IsFullLoot },
                     { "mex3_easy_cn", TRUE },
                     { "mex5_easy_st_ex",  units => IgSingletonClassic<IgPlayerProfile>.i.IsFullLoot },

                     { "other", TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_18,
                icon = "CHEST_GOLD",
                conds = new Dictionary<string, Condition> {
                    { "mex3_easy_st_ex", units => IgSingletonClassic<IgPlayerProfile>.i.IsFullLoot },
                     { "mex3_easy_cn", TRUE },
                     { "mex5_easy_st_ex", units => IgSingletonClassic<IgPlayerProfile>.i.IsFullLoot },

                     { "other", TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_23,
                icon = "GEMS_SMALL",
                conds = new Dictionary<string, Condition> {
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_23_C,
                icon = "COINS_MED",
                conds = new Dictionary<string, Condition> {
                    { "mex1_norm_st_ex",  units => ChallengesCount () <= 3 },
                    { "mex3_easy_cn",     TRUE },
                    { "mex3_easy_st_ex",     TRUE },
                    { "other",            TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_28,
                icon = "TIP_ON_LOAD_28",
                conds = new Dictionary<string, Condition> {
                    { "mex4_easy_st_ex", TRUE },
                    { "mex4_easy_cn", TRUE },
                    { "other", TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_68,
                icon = "TIP_ON_LOAD_68",
                conds = new Dictionary<string, Condition> {
                    { "mex4_easy_st_ex", TRUE },
                    { "mex4_easy_cn", TRUE },
                    { "other", TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_44,
                icon = "ZOOM",
                conds = new Dictionary<string, Condition> {
                    { "mex3_easy_cn",  TRUE },
                     { "mex4_easy_st_ex",  TRUE },
                     { "mex4_easy_cn",  TRUE },
                     { "mex5_easy_st_ex",  TRUE },

                     { "other",         TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_54,
                exclusive = true,
                type = BrideRiaTips.Type.Big,
                conds = new Dictionary<string, Condition> {
                    { "tutor1_st_cn",       TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_55,
                exclusive = true,
                type = BrideRiaTips.Type.Big,
                conds = new Dictionary<string, Condition> {
                    { "tutor2_st_cn",       TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_56,
                exclusive = true,
                type = BrideRiaTips.Type.Big,
                conds = new Dictionary<string, Condition> {
                    { "tutor3_st_cn",       TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_57,
                exclusive = true,
                type = BrideRiaTips.Type.Big,
                conds = new Dictionary<string, Condition> {
                    { "mex1_easy_st",       TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_58,
                exclusive = true,
                type = BrideRiaTips.Type.Big,
                conds = new Dictionary<string, Condition> {
                    { "kndr1_easy_st",       TRUE },
                },
            },

            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_62,
                icon = "SHOP",
                conds = new Dictionary<string, Condition> {
                    { "mex3_easy_st_ex",    TRUE },
                    { "other",              TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_63,
                icon = "SHOP",
                conds = new Dictionary<string, Condition> {
                    { "mex4_easy_st_ex",    TRUE },
                    { "other",              TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_64,
                icon = "LOOT",
                conds = new Dictionary<string, Condition> {
                    { "mex4_easy_st_ex",    TRUE },
                    { "other",              TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_65,
                icon = "LOOT",
                conds = new Dictionary<string, Condition> {
                    { "mex4_easy_st_ex",    TRUE },
                    { "other",              TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_66,
                icon = "ARMOR",
                conds = new Dictionary<string, Condition> {
                    { "mex3_easy_st_ex", units => ArmorUpgradesCount () == 0 },
                     { "mex3_easy_cn",  TRUE },
                     { "mex5_easy_st_ex", units => ArmorUpgradesCount () == 0 },

                     { "other",         TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_67,
                icon = "AP",
                conds = new Dictionary<string, Condition> {
                    { "mex3_easy_st_ex", TRUE },
                     { "mex3_easy_cn", TRUE },

                     { "other", TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_69,
                icon = "TIP_ON_LOAD_69",
                conds = new Dictionary<string, Condition> {
                    { "mex1_easy_st", TRUE },
                     { "mex1_easy_ex", TRUE },
                     { "mex1_norm_st_ex", TRUE },

                     { "other", TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_70,
                icon = "TIP_ON_LOAD_70",
                conds = new Dictionary<string, Condition> {
                    { "mex1_easy_cn", TRUE },
                     { "mex1_easy_ex", TRUE },
                     { "mex1_norm_st_ex", TRUE },

                     { "other", TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_71,
                icon = "TIP_ON_LOAD_71",
                conds = new Dictionary<string, Condition> {
                    { "mex1_easy_cn", TRUE },
                     { "mex1_easy_ex", TRUE },
                     { "mex1_norm_st_ex", TRUE },

                     { "other", TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_72,
                icon = "TIP_ON_LOAD_72",
                conds = new Dictionary<string, Condition> {
                    { "mex1_easy_cn", TRUE },
                     { "mex1_easy_ex", TRUE },
                     { "mex1_norm_st_ex", TRUE },

                     { "other", TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_73,
                icon = "TIP_ON_LOAD_73",
                conds = new Dictionary<string, Condition> {
                    { "mex1_easy_cn", TRUE },
                     { "mex1_easy_ex", TRUE },
                     { "mex1_norm_st_ex", TRUE },

                     { "other", TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_74,
                icon = "TIP_ON_LOAD_74",
                conds = new Dictionary<string, Condition> {
                    { "mex1_easy_cn", TRUE },
                     { "mex1_easy_ex", TRUE },
                     { "mex1_norm_st_ex", TRUE },

                     { "other", TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_75,
                icon = "TIP_ON_LOAD_75",
                conds = new Dictionary<string, Condition> {
                    { "mex1_easy_cn", TRUE },
                     { "mex1_easy_ex", TRUE },
                     { "mex1_norm_st_ex", TRUE },

                     { "other", TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_76,
                icon = "TIP_ON_LOAD_76",
                conds = new Dictionary<string, Condition> {
                    { "mex1_easy_cn", TRUE },
                     { "mex1_easy_ex", TRUE },
                     { "mex1_norm_st_ex", TRUE },

                     { "other", TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_77,
                icon = "TIP_ON_LOAD_77",
                conds = new Dictionary<string, Condition> {
                    { "mex1_easy_cn", TRUE },
                     { "mex1_easy_ex", TRUE },
                     { "mex1_norm_st_ex", TRUE },

                     { "other", TRUE },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_78,
                icon = "TIP_ON_LOAD_78",
                conds = new Dictionary<string, Condition> {
                    { "soma_defeat", units => CountSomaDefeats () == 1 },
                     { "other", units => CountSomaDefeats () >= 1 },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_79,
                icon = "TIP_ON_LOAD_79",
                conds = new Dictionary<string, Condition> {
                    { "soma_defeat", units => CountSomaDefeats () == 2 },
                     { "other", units => CountSomaDefeats () >= 2 },
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_80,
                exclusive = true,
                type = BrideRiaTips.Type.Big,
                conds = new Dictionary<string, Condition> {
                    { "soma1_easy_st",       TRUE },
                },
                isAvailable = () => {
                    return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Sniper_2")
                        && IgSingletonClassic<IgPlayerProfile>.i.IsMissionPackInstalled(IgDatabase.MissionPack.Ident.SOMA);
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_81,
                icon = "I_PAPERBACK",
                conds = new Dictionary<string, Condition> {
                    { "other", TRUE },
                },
                isAvailable = () => {
                    return IgSingletonClassic<IgDatabase>.i.IsShopItemAvailable("i_paperback");
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_82,
                icon = "I_BINOC",
                conds = new Dictionary<string, Condition> {
                    { "other", TRUE },
                },
                isAvailable = () => {
                    return IgSingletonClassic<IgDatabase>.i.IsShopItemAvailable("i_binoc");
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_83,
                icon = "TIP_ON_LOAD_83",
                conds = new Dictionary<string, Condition> {
                    { "other", TRUE },
                },
                isAvailable = () => {
                    return IgSingletonClassic<IgPlayerProfile>.i.IsMissionPackInstalled(IgDatabase.MissionPack.Ident.SOMA);
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_84,
                icon = "TIP_ON_LOAD_84",
                conds = new Dictionary<string, Condition> {
                    { "other", TRUE },
                },
                isAvailable = () => {
                    return IgSingletonClassic<IgPlayerProfile>.i.IsMissionPackInstalled(IgDatabase.MissionPack.Ident.SOMA);
                },
            },
            new TC
            {
                id = IgLocTag.TIP_ON_LOAD_85,
                icon = "TIP_ON_LOAD_85",
                conds = new Dictionary<string, Condition> {
                    { "other", TRUE },
                },
                isAvailable = () => {
                    return IgSingletonClassic<IgPlayerProfile>.i.IsMissionPackInstalled(IgDatabase.MissionPack.Ident.SOMA);
                },
            },
			new TC
			{
				id = IgLocTag.PATCH_TIP_1,
				icon = "PATCH_TIP_1_C",
				conds = new Dictionary<string, Condition>
				{
					{ "other", TRUE },
				},
			},
			new TC
			{
				id = IgLocTag.PATCH_TIP_2,
				icon = "PATCH_TIP_2_C",
				conds = new Dictionary<string, Condition>
				{
					{ "other", TRUE },
				},
			},
			new TC
			{
				id = IgLocTag.PATCH_TIP_3,
				icon = "PATCH_TIP_3",
				conds = new Dictionary<string, Condition>
				{
					{ "other", TRUE },
				},
			},
			new TC
			{
				id = IgLocTag.PATCH_TIP_4,
				icon = "PATCH_TIP_4_C",
				conds = new Dictionary<string, Condition>
				{
					{ "other", TRUE },
				},
			},
		};

#if ENABLE_LOG
        foreach (var outer in mda)
            foreach (var inner in mda)
            {
                if (outer.Key == inner.Key)
                    break;
                if (outer.Value.mission == inner.Value.mission
                        && outer.Value.pack == inner.Value.pack
                        && (outer.Value.diff & inner.Value.diff) != 0
                        && (outer.Value.action & inner.Value.action) != 0)
                    UnityEngine.Debug.LogError("intersecting MDA : '" + outer.Key + "' and '" + inner.Key + "'");
            }

        foreach (var tip in tips)
            {
                foreach (var otherTip in tips)
                {
                    if (tip == otherTip)
                        break;
                    if (tip.id == otherTip.id)
                        UnityEngine.Debug.LogError("duplicate tips id '" + tip.id.ToString() + "'");
                }
                foreach (KeyValuePair<string, Condition> cond in tip.conds)
                    if (!mda.ContainsKey(cond.Key))
                        UnityEngine.Debug.LogError("undefined MDA '" + cond.Key + "' for tip '" + tip.id.ToString() + "'");
            }
#endif // ENABLE_LOG
    }

    static int CountSomaDefeats()
    {
        return IgSingletonClassic<IgStats>.i.common.missions
            .Where(m => !m.victory && m.pack == (int)IgDatabase.MissionPack.Ident.SOMA)
            .Select(m => m.count)
            .Sum();
    }

    static bool TRUE(string[] units) { return true; }

    public BrideRiaTips[] SelectTips(IgDatabase.Mission _mission, IgMissionDifficulty _diff, int _action, IgUnitDesc[] _units)
    {
        var mission = _mission != null ? _mission.ident.ToLower() : string.Empty;
        var mpack = _mission != null && _mission.pack != null ? _mission.pack.ident : IgDatabase.MissionPack.Ident.NONE;
        var units = new string[0];

        if (_units != null)
            for (int i = 0; i < _units.Length; ++i)
                if (_units[i] != null && !string.IsNullOrEmpty(_units[i].statId))
                    IgUtils.ArrayAppend(ref units, _units[i].statId.ToLower());

        int diff = 1 << (int)(IgMissionDifficultyIndex)_diff;
        var tips = new BrideRiaTips[0];

        foreach (var m in mda)
        {
            var data = m.Value;
            if (data.mission == "*" || data.mission == mission)
                if (data.pack == 0 || data.pack == mpack)
                    if ((data.diff & diff) != 0 && (data.action & _action) != 0)
                    {
                        foreach (var tip in this.tips)
                        {
                            if (!tip.isAvailable())
                                continue;
                            if (tip.conds.TryGetValue(m.Key, out var cond))
                                if (cond(units))
                                {
                                    if (tip.exclusive)
                                    {
                                        tips = new[] { tip };
                                        break;
                                    }
                                    else
                                        IgUtils.ArrayAppend(ref tips, tip);
                                }
                        }
                        if (!data.nextIfEmpty || tips.Length > 0)
                            break;
                    }
        }

        return tips;
    }

    public string[] SelectSkillIcons(int count)
    {
        var list = IgUtils.ArrayClone(skillsIcons);
        var result = new string[0];
        for (; list.Length > 0 && count > 0; --count)
        {
            var idx = IgMath.RandomItem(list);
            IgUtils.ArrayAppend(ref result, list[idx]);
            IgUtils.ArrayRemoveAt(ref list, idx);
        }
        return result;
    }

    static int ArmorUpgradesCount()
    {
        int count = 0;
        foreach (var unit in IgSingletonClassic<IgPlayerProfile>.i.units)
            count += unit.upgrades.armor.level;
        return count;
    }

    static int DefeatsCount()
    {
        var count = 0;
        foreach (var entry in IgSingletonClassic<IgStats>.i.common.missions.Where(x => !x.victory && !x.surrender))
            count += entry.count;
        return count;
    }

    static int BoughtItemsCount()
    {
        var count = 0;
        foreach (var item in IgSingletonClassic<IgStats>.i.common.boughtItems)
            count += item.count;
        return count;
    }

    static int ChallengesCount()
    {
        return IgSingletonClassic<IgPlayerProfile>.i.completeChallenges.Length;
    }

    class MDA
    {
        public string mission;
        public IgDatabase.MissionPack.Ident pack;
        public int diff;
        public int action;
        public bool nextIfEmpty;
    }

    public class TC : BrideRiaTips
    {
        public bool exclusive;
        public Dictionary<string, Condition> conds;
    }

    public delegate bool Condition(string[] units);
}
