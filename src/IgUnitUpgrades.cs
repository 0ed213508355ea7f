/*
 * Save-serialized upgrade state of one unit: a level and bonus per primary stat, skill records and
 * an upgrade cap. The first three ParamType values double as indices into stats, and the other
 * three are looked up by id in skills. FindSkill never returns null, because a missing id gets a
 * new record added at the front.
 */
using System;

[Serializable]
[SaveGameSerialize]
public class IgUnitUpgrades
{
    public enum ParamType
    {
        None = -1,
        Health = 0,
        Ap = 1,
        Armor = 2,
        SecondaryA = 3,
        SecondaryB = 4,
        Damage = 5,
    }

    [Serializable]
    [SaveGameSerialize]
    public class Stat
    {
        public int level;
        public int up;
    }

    [Serializable]  [SaveGameSerialize]
    public class Skill { 
        public string id; 
        public int  level;
        public int  use_costUp;
        public int  cooldownUp;
        public int  durationUp;
        public int  target_damageUp;
        public int  splash_damageUp;
        public int  pierceUp;
        public int  ap_changeUp;
        public bool ignore_armor; 
    }



    public Stat [] stats ;

    public Stat health{ get{ return stats[(int)ParamType.Health];  } }
    public Stat ap    { get{ return stats[(int)ParamType.Ap];  } }
    public Stat armor { get{ return stats[(int)ParamType.Armor];  } }

    public Skill[] skills ;

    [DoNotSerialize]
    public static readonly IgUnitUpgrades zero = new IgUnitUpgrades();

    public IgUnitUpgrades()
    {
        // Armor is the last primary value, so this gives 3 slots: Health 0, Ap 1 and Armor 2.
        int statsCount = (int)ParamType.Armor + 1;
        stats = new Stat[statsCount];
        for (int i = 0; i < statsCount; i ++)
        {
            stats[i] = new Stat();        
        }
        skills = new Skill[0];
    }
    
    public static IgUnitUpgrades Create(string statId)
    {
        IgUnitUpgrades result = new IgUnitUpgrades();
        // Create starts the cap at 1, whereas the constructor alone leaves it at 0.
        result.UnitUpgradeCap = 1;
        return result;
    }

    public int UnitUpgradeCap;

    public Skill FindSkill( string id)
    {
        int i = Array.FindIndex(this.skills, (Skill e) => e.id == id);
        if( i != -1)
        {
            return skills[i];
        }

        // A missing skill is added as a fresh level-0 record at index 0, so the lookup itself
        // changes skills.
        IgUtils.ArrayPushFront(ref this.skills, new Skill());
        this.skills[0].id = id;

        return this.skills[0];
    }
}
