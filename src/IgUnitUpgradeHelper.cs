/*
 * Reads and changes one unit's upgrade levels using upgrade tables fetched from the IgDatabase
 * singleton. The constructor resolves four tables once, keyed by the stat id and its three skill
 * ids. Levels come from the IgUnitUpgrades record: stat slots for Health, Ap and Armor, and skill
 * records for the other three types. Maximums and prices come from table lengths and entries.
 * BuyParamUpgrade raises a level and recomputes the stat bonus or cascades skill upgrades, then
 * fires an upgrade event and records statistics. UnCup raises the cap that GetCapLevel measures
 * against.
 */
using UnityEngine;
using System;

public class IgUnitUpgradeHelper
{    
    private IgDatabase.Stat                 stats          ;
    private IgUnitUpgrades                  upgrades       ;
    private IgDatabase.PrimaryUpgrade       primaryUpgrade ;
    private IgDatabase.SecondaryUpgrade     secondary_a    ;
    private IgDatabase.SecondaryUpgrade     secondary_b    ;
    private IgDatabase.SecondaryUpgrade     damage_skill   ;
    
    /// <summary>
    /// All four tables are looked up here, so the helper keeps the database entries found at
    /// construction. Level changes are written into the IgUnitUpgrades instance that was passed in.
    /// </summary>
    public IgUnitUpgradeHelper(IgDatabase.Stat stats , IgUnitUpgrades upgrades)
    {
        this.stats     = stats;
        this.upgrades  = upgrades;
        primaryUpgrade = IgSingletonClassic<IgDatabase>.instance.GetPrimaryUpgrade   ( stats.id                       );
        secondary_a    = IgSingletonClassic<IgDatabase>.instance.GetSecondaryUpgrade ( stats.secondary_skill_a.id     );
        secondary_b    = IgSingletonClassic<IgDatabase>.instance.GetSecondaryUpgrade ( stats.secondary_skill_b.id     );
        // The table for the primary skill's id is the one served under ParamType.Damage.
        damage_skill   = IgSingletonClassic<IgDatabase>.instance.GetSecondaryUpgrade ( stats.primary_skill.id        );
    }

    /// <summary>
    /// Maps the three skill types to their table's skillId; Health, Ap, Armor and None give an
    /// empty string.
    /// </summary>
    public string GetSecondarySkillId( IgUnitUpgrades.ParamType type  )
    {
        switch( type)
        {
        case IgUnitUpgrades.ParamType.SecondaryA : return secondary_a.skillId;
        case IgUnitUpgrades.ParamType.SecondaryB : return secondary_b.skillId;
        case IgUnitUpgrades.ParamType.Damage     : return damage_skill.skillId;
        default : return string.Empty;
        };
    }

    /// <summary>
    /// Primary types read the stats slot at the enum's index (Health 0, Ap 1, Armor 2). Skill types
    /// go through FindSkill, which adds a level-0 record when the id is absent, so this read can
    /// grow the skills array.
    /// </summary>
    public int        GetParamUpgradeLevel    ( IgUnitUpgrades.ParamType type )
    {
        switch( type)
        {
        case IgUnitUpgrades.ParamType.Health     : 
        case IgUnitUpgrades.ParamType.Ap         : 
        case IgUnitUpgrades.ParamType.Armor      : 
            return upgrades.stats[ ( int)type].level;
        case IgUnitUpgrades.ParamType.SecondaryA :
        case IgUnitUpgrades.ParamType.SecondaryB :
        case IgUnitUpgrades.ParamType.Damage     :
            IgUnitUpgrades.Skill skill =  upgrades.FindSkill( GetSecondarySkillId( type));
            return skill!=null ? skill.level : 0;
        default :
            return 0;
        }
    }

    /// <summary>
    /// The maximum is the entry count of the matching table, so a 5-entry table allows levels 0 to
    /// 5; None gives 0.
    /// </summary>
    public int        GetParamUpgradeMaxLevel ( IgUnitUpgrades.ParamType type )
    {
        switch( type )
        {
        case IgUnitUpgrades.ParamType.Health     :  return primaryUpgrade.health.Count;
        case IgUnitUpgrades.ParamType.Ap         :  return primaryUpgrade.ap.Count;
        case IgUnitUpgrades.ParamType.Armor      :  return primaryUpgrade.armor.Count;
        case IgUnitUpgrades.ParamType.SecondaryA :  return secondary_a.skillupgrades.Count;
        case IgUnitUpgrades.ParamType.SecondaryB :  return secondary_b.skillupgrades.Count;
        case IgUnitUpgrades.ParamType.Damage     :  return damage_skill.skillupgrades.Count;
        default : return 0;
        }
    }
        
    /// <summary>
    /// Returns the table entry at index level, which is the cost of going from level to level+1.
    /// With 3 entries, level 2 reads entry 2, and level 3 returns a Money price whose amount was
    /// never set. The early return also keeps the index in range.
    /// </summary>
    public IgCurrencyConverter.Price GetParamUpgradePrice( IgUnitUpgrades.ParamType type , int level)
    {

        IgCurrencyConverter.Price price = new IgCurrencyConverter.Price();
        price.curr = IgCurrency.Money;
        
        if( level >= GetParamUpgradeMaxLevel( type) )
        {
            return price;            
        }

        switch( type )
        {
        case IgUnitUpgrades.ParamType.Health      :  price.price = primaryUpgrade.health[      level].price; break;
        case IgUnitUpgrades.ParamType.Ap          :  price.price = primaryUpgrade.ap[          level].price; break;
        case IgUnitUpgrades.ParamType.Armor       :  price.price = primaryUpgrade.armor[       level].price; break;
        case IgUnitUpgrades.ParamType.SecondaryA  :  price.price = secondary_a.skillupgrades[  level].price; break;
        case IgUnitUpgrades.ParamType.SecondaryB  :  price.price = secondary_b.skillupgrades[  level].price; break;
        case IgUnitUpgrades.ParamType.Damage      :  price.price = damage_skill.skillupgrades[level].price; break;
        }

        return price;
    }

    /// <summary>
    /// Sums delta over the first level entries; for example, level 2 with deltas 5, 3, 4 gives 8.
    /// Skill types return 0.
    /// </summary>
    public int CalculatePrimaryBonus( IgUnitUpgrades.ParamType type  )
    {
        int level = GetParamUpgradeLevel( type);
        System.Collections.Generic.List<IgDatabase.PrimaryUpgrade.Content> list = null;

        switch( type)
        {
        case IgUnitUpgrades.ParamType.Health      : list = primaryUpgrade.health;     break;
        case IgUnitUpgrades.ParamType.Ap          : list = primaryUpgrade.ap;         break;
        case IgUnitUpgrades.ParamType.Armor       : list = primaryUpgrade.armor;      break;
        default                                   : return 0;    
        }

        int bonus = 0;
        // The count bound stops a level above the table size from indexing past the end.
        for( int i = 0, count = GetParamUpgradeMaxLevel( type); i < level && i < count; i ++  )
        {
            bonus +=  list[ i].delta;
        }

        return bonus;
    }

    /// <summary>
    /// Returns the delta of the entry at index level, which is what the next upgrade adds: with
    /// deltas 5, 3, 4, level 1 gives 3. At level equal to the table length the loop finds no match
    /// and gives 0, as do skill types.
    /// </summary>
    public int GetPrimaryBonus( IgUnitUpgrades.ParamType type)
    {
        int level = GetParamUpgradeLevel( type);
        if( level > GetParamUpgradeMaxLevel( type) )
        {
            return 0;
        }

        System.Collections.Generic.List<IgDatabase.PrimaryUpgrade.Content> list = null;

        switch( type)
        {
        case IgUnitUpgrades.ParamType.Health      : list = primaryUpgrade.health;     break;
        case IgUnitUpgrades.ParamType.Ap          : list = primaryUpgrade.ap;         break;
        case IgUnitUpgrades.ParamType.Armor       : list = primaryUpgrade.armor;      break;
        default                                   : return 0;    
        }

        for( int i = 0; i < list.Count; i ++  )
        {
            if( i == level )
            {
                return list[ i].delta;
            }
        }

        return 0;
    }

    /// <summary>
    /// Does nothing at or above the maximum level. The price argument is only forwarded to the
    /// event and the statistics call.
    /// </summary>
    public void BuyParamUpgrade(IgUnitUpgrades.ParamType type , IgCurrencyConverter.Price price )
    {
        int prevLevel = GetParamUpgradeLevel( type );
        if ( prevLevel >= GetParamUpgradeMaxLevel( type ) ) 
        {
            return; 
        }

        switch( type )
        {
          case IgUnitUpgrades.ParamType.Health     :
          case IgUnitUpgrades.ParamType.Ap         :
          case IgUnitUpgrades.ParamType.Armor      : 
              // The level is raised first so CalculatePrimaryBonus sums one more entry; up then
              // holds the total of all bought deltas, for example 5+3=8 at level 2.
              upgrades.stats[ ( int)type].level ++; 
              upgrades.stats[ ( int)type].up = CalculatePrimaryBonus( type); 
              break;
      case IgUnitUpgrades.ParamType.SecondaryA :
      case IgUnitUpgrades.ParamType.SecondaryB :
      case IgUnitUpgrades.ParamType.Damage     :   UpgradeSecondarySkill( GetSecondarySkillId( type)); break;
        }

        // Both reports use prevLevel + 1, the level just bought, for example 3 after buying from
        // 2.
        BrideRiaEvent.Fire( new BrideRiaEvent.UnitUpgrade(){ unit = stats.id , what = type.ToString() , level = prevLevel + 1 , price = price});
        IgStatistics.UpgradeUnit( stats.id , type.ToString( ) , prevLevel + 1 , upgrades.UnitUpgradeCap, price );
    }

    /// <summary>
    /// Raises the named skill by one, then recursively raises every skill listed in the bought
    /// level's additional entry, so one purchase can lift several skills. The additional list is
    /// read at the old level's index, and only while that index is inside the table. If the
    /// database has no entry for the id nothing is raised, although FindSkill may already have
    /// added a record.
    /// </summary>
    private void UpgradeSecondarySkill( string skillId )
    {
      IgUnitUpgrades.Skill unitSkill     =  upgrades.FindSkill( skillId );
      IgDatabase.SecondaryUpgrade dbSkill =  IgSingletonClassic<IgDatabase>.instance.GetSecondaryUpgrade( skillId);
        if ( unitSkill != null && dbSkill != null) 
          {
              int previousLevel = unitSkill.level;
              unitSkill.level ++;
              if ( previousLevel < dbSkill.skillupgrades.Count) 
              {
                  foreach( string additional in dbSkill.skillupgrades[ previousLevel].additional )
                  {
                      UpgradeSecondarySkill( additional );
                  }
              }
          }
    }

    /// <summary>
    /// An unknown id gets a new level-0 record from FindSkill, so this returns 0 for it.
    /// </summary>
    public int GetSecondaryUpgradeLevel( string id )
    {
        IgUnitUpgrades.Skill skill =  upgrades.FindSkill( id );
        return skill.level;
    }

    /// <summary>
    /// Result of GetCapLevel: two table indices, plus a flag set when the cap sum never reaches the
    /// unit's cap.
    /// </summary>
    public class CapInfo
    {
        public int lastcap; 
        public int nextcap; 
        public bool isfinally;
    }

    /// <summary>
    /// Walks the table keeping a running sum of cap values. nextcap is the first index where the
    /// sum reaches UnitUpgradeCap, and lastcap is the last earlier index with a positive cap, or 0
    /// by default. Example: caps 0, 1, 0, 1 and UnitUpgradeCap 2 give lastcap 1 and nextcap 3. A
    /// cap of 0 gives nextcap 0 at once.
    /// </summary>
    public CapInfo GetCapLevel( IgUnitUpgrades.ParamType type)
    {
        switch ( type )
        {
        case IgUnitUpgrades.ParamType.Health :
        case IgUnitUpgrades.ParamType.Ap :
        case IgUnitUpgrades.ParamType.Armor : 
        {
            System.Collections.Generic.List<IgDatabase.PrimaryUpgrade.Content> list = null;
            switch( type)
            {
            case  IgUnitUpgrades.ParamType.Health      :               list = primaryUpgrade.health;     break;
            case  IgUnitUpgrades.ParamType.Armor       :               list = primaryUpgrade.armor;      break;
            case  IgUnitUpgrades.ParamType.Ap          :               list = primaryUpgrade.ap;         break;
            }


            int capSum = 0;
            CapInfo res = new CapInfo();
            res.nextcap = -1;

            for ( int i = 0; i < list.Count; i ++)
            {
                capSum += list[i].cap;
                if( capSum >= upgrades.UnitUpgradeCap)
                {
                    res.nextcap = i;
                    break;
                }
                
                if( list[i].cap > 0)
                {
                    res.lastcap = i;
                }
            } 
            
            // The sum never reached UnitUpgradeCap, so nextcap points one past the last entry and
            // isfinally is set. With caps 0, 1, 0, 1 and cap 3 this gives nextcap 4.
            if( res.nextcap == -1)
            {
                res.nextcap = list.Count;
                res.isfinally = true;
            }
            return res;
        }
        // Runs the same scan over the skill table's cap values.
        case IgUnitUpgrades.ParamType.SecondaryA: 
        case IgUnitUpgrades.ParamType.SecondaryB: 
        case IgUnitUpgrades.ParamType.Damage: 
        {
            System.Collections.Generic.List < IgDatabase.SecondaryUpgrade.Content > list = null;
            switch ( type)
            {
                case IgUnitUpgrades.ParamType.SecondaryA: list = secondary_a.skillupgrades; break;
                case IgUnitUpgrades.ParamType.SecondaryB: list = secondary_b.skillupgrades; break;
                case IgUnitUpgrades.ParamType.Damage:     list = damage_skill.skillupgrades; break;
            }
            
            int capSum = 0;
            CapInfo res = new CapInfo();
            res.nextcap = -1;

            for ( int i = 0; i < list.Count; i ++)
            {
                capSum += list[i].cap;
                if( capSum >= upgrades.UnitUpgradeCap)
                {
                    res.nextcap = i;
                    break;
                }
                if( list[i].cap > 0)
                {
                    res.lastcap = i;
                }
            } 


            if( res.nextcap == -1)
            {
                res.nextcap = list.Count;
                res.isfinally = true;
            }

            return res;
        }
        }
        // None and any other value fall through to null, so callers get no CapInfo for them.
        return null ;
    }

    /// <summary>
    /// The converter prices by the current cap value, so this is read before UnCup raises it.
    /// </summary>
    public IgCurrencyConverter.Price GetCapPrice()
    {
        return IgCurrencyConverter.GetUnitCapPrice( upgrades.UnitUpgradeCap);
    }

    /// <summary>
    /// Raises the cap by one and reports the new value as the event level; no upper bound is
    /// checked, and the price is only passed along.
    /// </summary>
    public void UnCup( IgCurrencyConverter.Price price )
    {
        ++ upgrades.UnitUpgradeCap; 
        BrideRiaEvent.Fire( new BrideRiaEvent.UnitUpgrade(){ unit = stats.id , what = "cap" , level = upgrades.UnitUpgradeCap , price = price});        
    }
}
