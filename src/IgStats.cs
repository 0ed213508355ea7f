/*
 * Records gameplay statistics as a singleton. A handler passes each game event, together with this
 * instance, to BrideRiaEvent.Dispatch, and the OnGameEvent overloads fold each event into up to
 * three scopes: lifetime CommonStats inside Data, per-mission MissionStats and per-turn TurnStats.
 * Many events are also forwarded to IgStatistics analytics. Add merges repeated occurrences into
 * one entry when IsEqual matches. AddId turns identifier strings into small uint ids kept in Data.
 * Save writes Data to IgPrefs under PREFS_KEY when it changed, on pause, focus loss and quit,
 * while IgApp pulses accumulate play, combat and session time.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Globalization;

[SaveGameSerialize]
public class IgStats : IgSingletonClassic<IgStats> {
	/// <summary>
	/// Each value is a separate bit so onAddEntry listeners can test masks. ChestLoss is its own
	/// bit OR Money, so a listener testing the Money bit also fires for chest losses. Any sets
	/// every bit.
	/// </summary>
	public enum EntryType : uint {
		Nothing = 0,
		Mission = 1u << 0,
		Death = 1u << 1,
		Damage = 1u << 2,
		SkillUse = 1u << 3,
		Spotted = 1u << 4,
		Move = 1u << 5,
		ItemPurchase = 1u << 6,
		ItemUse = 1 << 7,
		Money = 1 << 8,
		ChestOpen = 1 << 9,
		ChestLoss = 1 << 10 | Money,
		Time = 1 << 11,
		StartTurn = 1 << 12,

		Any = uint.MaxValue,
	}

	////

    static readonly string SESSION_DURATION = "SESSION_DURATION";
	/// <summary>
	/// Raised by OnAdd after each recorded change with its EntryType, and from Pulse60 with Time.
	/// </summary>
	public event Action<EntryType> onAddEntry;
	public static readonly string PREFS_KEY = "STATS";
	/// <summary>
	/// Cleared whenever a new id is interned or OnAdd runs. Set after Save writes or Load succeeds.
	/// While true, Save(false) skips the prefs write.
	/// </summary>
	public bool saved { get; private set; }

	////

	public CommonStats common { get { return data.stats; } }
	public MissionStats mission { get { return missionStats; } }
	public TurnStats turn { get { return turnStats; } }

	/// <summary>
	/// Looks up the id without interning it, so an unseen string yields 0. It sums all matching
	/// entries: one chest can have two, since ChestLostEntry.IsEqual also compares removed.
	/// </summary>
	public int GetLostChestCount( string _id ) {
		var id = GetId( _id );
		int count = 0;
		foreach( var chL in common.chestsLost )
			if( chL.id == id )
				count += chL.count;
		return count;
	}

	/// <summary>
	/// Only one entry exists per chest id, because ChestOpenEntry.IsEqual compares the id alone.
	/// </summary>
	public int GetOpenChestCount( string _id ) {
		var id = GetId( _id );
		int count = 0;
		foreach( var chO in common.chestsOpen )
			if( chO.id == id )
				count += chO.count;
		return count;
	}

	////

	public abstract class Entry {
		public int count = 1;
		protected Entry() { }
		public abstract bool IsEqual( Entry o );
		public virtual void Merge( Entry o ) {
			count += o.count;
		}
	}

	[SaveGameSerialize]
	public class CommonStats {
		public int hpLost;
		public int armorLost;
		public int hpRestored;
		public int armorRestored;
		public int itemsUsed;
		public int steps;
		public int moneyEarned;
		public int moneySpent;
		public int chestsOpened;
		/// <summary>
		/// victorySeries and defeatSeries hold the best streaks ever, while the current fields hold
		/// the running streak. All four are updated by the MissionEnd handler.
		/// </summary>
		public int victorySeries;
		public int currentVictorySeries;      
		public int defeatSeries;
		public int currentDefeatSeries;
		/// <summary>
		/// time accumulates every Pulse5 dt, and combatTime only while onMission is true.
		/// </summary>
		public float time;
		public float combatTime;
		/// <summary>
		/// Incremented once each time Team2 starts a turn outside tutorial mode.
		/// </summary>
		public int turns;
		public MissionEntry[] missions= new MissionEntry[0];
		public MissionStartEntry[] missionsStarted = new MissionStartEntry[0];
		public DeathEntry[] deaths= new DeathEntry[0];
		public SkillEntry[] skills= new SkillEntry[0];
		public ItemPurchaseEntry[] boughtItems = new ItemPurchaseEntry[0];
		public TeamUnitEntry[] team = new TeamUnitEntry[0];
		public ChestLostEntry[] chestsLost= new ChestLostEntry[0];
		public ChestOpenEntry[] chestsOpen= new ChestOpenEntry[0];
		public string startDate;
	}

	[SaveGameSerialize]
	public class MissionStartEntry : Entry {
		public uint mission; // id
		public MissionStartEntry( BrideRiaEvent.MissionStart e ) {
			// A missing mission maps to id 0. Interning through the singleton also marks the stats
			// unsaved, so the IgStats instance must exist before any entry is built from an event.
			this.mission = (e.mission == null ? 0 : IgSingletonClassic<IgStats>.i.AddId( e.mission.ident ));
		}
		public MissionStartEntry() {}
		public override bool IsEqual( Entry o ) {
			var oo = (MissionStartEntry)o;
			return mission == oo.mission;
		}
	}

	[SaveGameSerialize]
	public class MissionEntry : Entry {
		public uint mission; // id
		public int pack; // db::MissionPack id
		public int difficulty; // enum
		public int team; // teamId ( subtype of diff )
		public bool victory;
		public bool surrender;
		public bool survivours;
		public bool boss;
		public bool perfect;

		/// <summary>
		/// Entries merge only when every field matches, so count tallies each exact outcome
		/// combination per mission. survivours becomes true when at least one survivor is reported.
		/// </summary>
		public MissionEntry( BrideRiaEvent.MissionEnd e ) {
			mission = (e.mission == null ? 0 : IgSingletonClassic<IgStats>.i.AddId( e.mission.ident ));
			// Without a pack, the mission is filed under pack NONE.
			pack = (int)((e.mission != null && e.mission.pack != null) ? e.mission.pack.ident : IgDatabase.MissionPack.Ident.NONE);
			difficulty = (int)e.difficulty;
			team = e.team;
			victory = e.victory;
			surrender = e.surrender;
			survivours = e.survivors > 0;
			boss = e.boss;
			perfect = e.perfect;
		}
		public MissionEntry() {}
		public override bool IsEqual( Entry o ) {
			var oo = (MissionEntry)o;
			// For example, two plain wins on the same mission, pack, difficulty and team collapse
			// into one entry with count 2, while a perfect win on it gets its own entry.
			return mission == oo.mission && pack == oo.pack && difficulty == oo.difficulty
				&& team == oo.team && victory == oo.victory && surrender == oo.surrender
				&& survivours == oo.survivours && boss == oo.boss && perfect == oo.perfect;
		}
	}

	[SaveGameSerialize]
	public class DeathEntry : Entry {
		public uint victim; // id
		public uint killer; // id
		public uint mission; // id
		public IgUnit.Side victimSide;
		public IgUnit.Side killerSide;
		public uint skill; // id
		public bool close;

		public DeathEntry( BrideRiaEvent.Death e ) {
			// The victim is dereferenced and must be present. A missing killer maps to id 0.
			this.victim = IgSingletonClassic<IgStats>.i.AddId( e.victim.statId );
			this.killer = (e.killer != null ? IgSingletonClassic<IgStats>.i.AddId( e.killer.statId ) : 0u);
			this.mission = (e.mission == null ? 0 : IgSingletonClassic<IgStats>.i.AddId( e.mission.ident ));
			// Skill id order: the event's skill if any, else a fixed name for container deaths,
			// else 0.
			this.skill = 0u;
			if( e.skill != null )
				this.skill = IgSingletonClassic<IgStats>.i.AddId( e.skill.id );
			else if( e.reason == IgUnit.DieReason.Container )
				this.skill = IgSingletonClassic<IgStats>.i.AddId( "killed_by_container" );
			this.victimSide = e.victim.originalSide;
			// Without a killer, the killer side is taken as the opposite of the victim's original
			// side.
			this.killerSide = (e.killer != null ? e.killer.originalSide : IgUnit.OppositeSide( victimSide ));
			// A kill counts as close when the distance is 0 or 1.
			this.close = e.distance <= 1;
		}
		public DeathEntry() {}
		public override bool IsEqual( Entry o ) {
			var oo = (DeathEntry)o;
			return victim == oo.victim && killer == oo.killer && mission == oo.mission
				&& skill == oo.skill && victimSide == oo.victimSide && killerSide == oo.killerSide
				&& close == oo.close;
		}
	}

	[SaveGameSerialize]
	public class DamageEntry : Entry {
		public uint attacker; // id
		public IgUnit.Side attackerSide;
		public IgUnit.Side attackerOriginalSide;
		public uint target; // id
		public IgUnit.Side targetSide;
		public int hp;
		public int armor;

		public DamageEntry( BrideRiaEvent.Damage e ) {
			// With no attacker, the id is 0 and both attacker sides default to Team1.
			this.attacker = (e.attacker != null ? IgSingletonClassic<IgStats>.i.AddId( e.attacker.statId ) : 0u);
			this.attackerSide = (e.attacker != null ? e.attacker.side : IgUnit.Side.Team1);
			this.attackerOriginalSide = (e.attacker != null ? e.attacker.originalSide : IgUnit.Side.Team1);
			this.target = IgSingletonClassic<IgStats>.i.AddId( e.target.statId );
			this.targetSide = e.target.side;
			this.hp = e.hp;
			this.armor = e.armor;
		}
		public DamageEntry() {}
		public override bool IsEqual( Entry o ) {
			var oo = (DamageEntry)o;
			// Only the signs of hp and armor are compared, so damage and healing between the same
			// pair stay in separate entries while same-sign amounts accumulate. Unity's Mathf.Sign
			// returns 1 for zero, so zero groups with positive values. Example: hp 5 then hp 3
			// merge to hp 8, count 2; hp -4 starts a new entry.
			return attacker == oo.attacker && attackerSide == oo.attackerSide && attackerOriginalSide == oo.attackerOriginalSide
				&& target == oo.target && targetSide == oo.targetSide
				&& Mathf.Sign( hp ) == Mathf.Sign( oo.hp )
				&& Mathf.Sign( armor ) == Mathf.Sign( oo.armor );
		}
		/// <summary>
		/// Sums the amounts, then lets the base add the count.
		/// </summary>
		public override void Merge( Entry o ) {
			var oo = (DamageEntry)o;
			hp += oo.hp;
			armor += oo.armor;
			base.Merge( o );
		}
	}

	[SaveGameSerialize]
	public class SkillEntry : Entry {
		public uint skill; // id
		public uint owner; // id
		public int targetsNum;
		public IgSkill.Type type;
		public IgUnit.Side side;

		public SkillEntry( BrideRiaEvent.SkillUse e ) {
			this.skill = IgSingletonClassic<IgStats>.i.AddId( e.skill.id );
			this.owner = IgSingletonClassic<IgStats>.i.AddId( e.owner.statId );
			this.type = e.skill.type;
			this.side = e.owner.side;
			// The target count is part of the identity, so casting the same skill at 1 and at 3
			// targets yields two entries.
			this.targetsNum = e.targets.Length;
		}
		public SkillEntry() {}
		public override bool IsEqual( Entry o ) {
			var oo = (SkillEntry)o;
			return skill == oo.skill && owner == oo.owner && type == oo.type
				&& side == oo.side && targetsNum == oo.targetsNum;
		}
	}

	[SaveGameSerialize]
	public class SpottedEntry : Entry {
		/// <summary>
		/// Stored as the raw ints from the event, not as interned ids.
		/// </summary>
		public int spotterId; // id
		public int spottedId; // id

		public SpottedEntry( BrideRiaEvent.Spotted e ) {
			this.spotterId = e.spotterId;
			this.spottedId = e.spottedId;
		}
		public SpottedEntry() {}
		public override bool IsEqual( Entry o ) {
			var oo = (SpottedEntry)o;
			return spotterId == oo.spotterId && spottedId == oo.spottedId;
		}
	}

	[SaveGameSerialize]
	public class ItemPurchaseEntry : Entry {
		public uint item; // id
		public ItemPurchaseEntry( BrideRiaEvent.ItemPurchase e ) {
			this.item = IgSingletonClassic<IgStats>.i.AddId( e.item );
			// count takes the purchased quantity, so merging sums quantities per item regardless
			// of price.
			count = e.count;
		}
		public ItemPurchaseEntry() {}
		public override bool IsEqual( Entry o ) {
			var oo = (ItemPurchaseEntry)o;
			return item == oo.item;
		}
	}

	[SaveGameSerialize]
	public class TeamUnitEntry {
		public uint id;
		public int missions;
	}

	[SaveGameSerialize]
	public class ItemUsedEntry {
		public uint id;
		public ItemUsedEntry( string itemId ) {
			this.id = IgSingletonClassic<IgStats>.i.AddId( itemId );
		}
	}

	[SaveGameSerialize]
	public class ChestLostEntry : Entry {
		public uint id; // id
		public bool removed;

		public ChestLostEntry( BrideRiaEvent.ChestLoss e ) {
			this.id = IgSingletonClassic<IgStats>.i.AddId( e.id );
			this.removed = e.removed;
		}

		public ChestLostEntry() {}

		public override bool IsEqual( Entry o ) {
			var oo = (ChestLostEntry)o;
			return this.id == oo.id && this.removed == oo.removed ;
		}
	}

	[SaveGameSerialize]
	public class ReturnFireSeriesEntry : IgStats.Entry {
		public uint id; // id

		public ReturnFireSeriesEntry()
		{
			this.count = 0;
		}

		public override bool IsEqual(Entry o) {
			var oo = (ReturnFireSeriesEntry)o;
			return this.id == oo.id;
		}

		/// <summary>
		/// Replaces the base sum. An incoming count of 0 resets the run, and any other value
		/// extends it by one. Example: item, item, normal, item gives counts 1, 2, 0, 1.
		/// </summary>
		public override void Merge(Entry o) {
			var oo = (ReturnFireSeriesEntry)o;
			if( oo.count == 0 )
				this.count = 0; // reset
			else
				++this.count; // new series
		}
	}

	[SaveGameSerialize]
	public class ChestOpenEntry : Entry {
		public uint id; // id

		public ChestOpenEntry( BrideRiaEvent.ChestOpen e ) {
			this.id = IgSingletonClassic<IgStats>.i.AddId( e.id );
		}

		public ChestOpenEntry() {}

		public override bool IsEqual( Entry o ) {
			var oo = (ChestOpenEntry)o;
			return this.id == oo.id;
		}
	}

	[SaveGameSerialize]
	public class MissionStats {
		public int turns;
		public float time;
		public DeathEntry[] deaths = new DeathEntry[0];
		public DamageEntry[] damage = new DamageEntry[0];
		public SkillEntry[] skills = new SkillEntry[0];
		public ItemUsedEntry[] itemsUsed = new ItemUsedEntry[0];
		public ReturnFireSeriesEntry[] returnFireByItemSeries = new ReturnFireSeriesEntry[0];
	}

	[SaveGameSerialize]
	public class TurnStats {
		public int hpLost;
		public int armorLost;
		public int hpRestored;
		public int armorRestored;
		public DeathEntry[] deaths = new DeathEntry[0];
		public DamageEntry[] damage = new DamageEntry[0];
		public SpottedEntry[] spotted = new SpottedEntry[0];
	}

	////

	[SaveGameSerialize]
	class Data {
		public uint nextId;
		public CommonStats stats = new CommonStats();
		public Dictionary<string, uint> ids = new Dictionary<string, uint>();
	}

	[DoNotSerialize]
	Cached cached;
	/// <summary>
	/// Set by MissionStart or OnDeserialized and cleared by MissionEnd or OnStartMission. It gates
	/// combat and mission time in Pulse5.
	/// </summary>
	[DoNotSerialize]
	bool    onMission;
	/// <summary>
	/// Accumulated by Pulse5 and written to PlayerPrefs on every Save, so a run that ends without
	/// OnQuit can still be reported at the next start.
	/// </summary>
	[DoNotSerialize]
	float   sessionDuration;

	[Serialize]
	Data data = new Data();
	[Serialize]
	MissionStats missionStats = new MissionStats();
	[Serialize]
	TurnStats turnStats = new TurnStats();

	////

	public IgStats() {
		BrideRiaEvent.AddHandler( ( e ) => {
			BrideRiaEvent.Dispatch( this, e );
		} );
		IgSingletonMonoBehaviourAuto<IgApp>.i.AddPulse( Pulse5, 5 );
		IgSingletonMonoBehaviourAuto<IgApp>.i.AddPulse( Pulse60, 60 );
		IgSingletonMonoBehaviourAuto<IgApp>.i.onPause += ( p ) => { if( p ) Save(); };
		IgSingletonMonoBehaviourAuto<IgApp>.i.onFocus += ( f ) => { if( !f ) Save(); };
		IgSingletonMonoBehaviourAuto<IgApp>.i.onQuit += OnQuit;

		Load();

		// OnQuit reports the session and leaves 0 stored, so a positive value here is a duration
		// from a run that did not pass through OnQuit. It is reported once, then the key is
		// removed.
		float sessionDuration = PlayerPrefs.GetFloat( SESSION_DURATION );
		if ( sessionDuration > 0 ) {
			FlurrySendSessionEnd( sessionDuration );
			PlayerPrefs.DeleteKey( SESSION_DURATION );
			PlayerPrefs.Save();
		}
	}

	////

	public void OnStartTurn() {
		// Must be called at each turn start, because turn-scoped arrays are only ever appended to
		// or merged.
		turnStats = new TurnStats();
	}

	/// <summary>
	/// Lowercasing makes case variants share one id. Null or empty input returns 0 without
	/// interning anything. Example on fresh data: "Sniper" gets 1, "SNIPER" then returns 1, and
	/// "medic" gets 2.
	/// </summary>
	public uint AddId( string str ) {
		if( string.IsNullOrEmpty( str ) )
			return 0u;
		str = str.ToLower();
		if( data.ids.ContainsKey( str ) )
			return data.ids[str];
		var id = ++data.nextId;
		data.ids.Add( str, id );
		saved = false;
		return id;
	}

	/// <summary>
	/// Never interns, and returns 0 for unseen strings. The input must not be null because it is
	/// lowercased first.
	/// </summary>
	public uint GetId( string str ) {
		str = str.ToLower();
		if( data.ids.ContainsKey( str ) )
			return data.ids[str];
		return 0u;
	}

	/// <summary>
	/// Reverse lookup by scanning the whole map. It returns null for 0 or any id not issued.
	/// </summary>
	public string GetIdString( uint id ) {
		foreach( var kvp in data.ids )
			if( kvp.Value == id )
				return kvp.Key;
		return null;
	}

	/// <summary>
	/// Combat time stops until the MissionStart event sets onMission again.
	/// </summary>
	public void OnStartMission() {
		onMission       = false;
		missionStats    = new MissionStats();
	}

	/// <summary>
	/// A mission restored from a save receives no MissionStart event, so the in-mission flag is set
	/// here instead.
	/// </summary>
	public void OnDeserialized( IgMissionParameters missionParams ) {
		onMission = true;
		if( missionParams.mission != null ) {
			IgStatistics.Event( "Mission Resumed", new string[] { "mission", missionParams.mission.ident, "mission_uuid", BrideRia.GameUUID() } );
		}
	}

	/// <summary>
	/// Team mission counts are skipped in tutorial mode. The analytics events and the
	/// missionsStarted entry are recorded in every mode.
	/// </summary>
	public void OnGameEvent( BrideRiaEvent.MissionStart e ) {
		onMission = true;
		if( !BrideRia.isTutorialMode ) {
			foreach( var u in e.team ) {
				var uId = AddId( u.statId );
				var tUnit = Array.Find( common.team, x => x.id == uId );
				if( tUnit == null )
					IgUtils.ArrayAppend( ref common.team, tUnit = new TeamUnitEntry() { id = uId } );
				++tUnit.missions;
			}
		}

		// flurry events
		SendFlurryUnitPlayed(IgSingletonMonoBehaviour<BrideRia>.i.missionParams);
		SendFlurryMissionStart(IgSingletonMonoBehaviour<BrideRia>.i.missionParams);

		IgStatistics.MissionStartEnd( e.mission, e.difficulty, IgStatistics.MissionEvent.Start );
		Add( ref data.stats.missionsStarted, new MissionStartEntry( e ) );
		OnAdd( EntryType.Mission );
	}

	/// <summary>
	/// Per unit, builds a key/value array starting with unit, mission and mission_uuid, then
	/// appends ammunition type/id pairs and item_&lt;slot&gt; pairs. The slot number is the array
	/// index, so empty slots leave gaps in the numbering. The upgrades event reuses the first six
	/// elements, the three base pairs.
	/// </summary>
	void SendFlurryUnitPlayed(IgMissionParameters missionParams)
	{
		if (missionParams.mission != null)
		{
			foreach (var u in missionParams.team)
			{
				if (u != null && !string.IsNullOrEmpty(u.statId))
				{
					string[] track = new string[] { "unit", u.statId, "mission", missionParams.mission.ident, "mission_uuid", BrideRia.GameUUID() };

					if (u.ammunitions != null)
					{
						var i = 0;
						var P1 = u.ammunitions.Length;
						while (i < P1)
						{
							var am = IgSingletonClassic<IgDatabase>.i.FindAmmunitionById(u.ammunitions[i]);
							if (am != null)
							{
								IgUtils.ArrayAppend(ref track, new string[] { am.type.ToString(), am.id });
							}
							i++;
						}
					}

					if (u.items != null)
					{
						var i2 = 0;
						var P2 = u.items.Length;
						while (i2 < P2)
						{
							if (!string.IsNullOrEmpty(u.items[i2]))
								IgUtils.ArrayAppend(ref track, new string[] { ("item_" + i2), u.items[i2] });
							i2++;
						}
					}

					IgStatistics.EventA("Unit Played", track);

					var unitInfo = IgSingletonClassic<IgPlayerProfile>.i.GetUnitInfo(u.statId);
					var upgradeHelper = new IgUnitUpgradeHelper(IgSingletonClassic<IgDatabase>.instance.GetStatById(u.statId), unitInfo.upgrades);

					IgStatistics.Event("Unit Played Upgrades", new string[] { track[0], track[1], track[2], track[3], track[4], track[5],
						"health", upgradeHelper.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.Health).ToString(),
						"armor", upgradeHelper.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.Armor).ToString(),
						"ap", upgradeHelper.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.Ap).ToString(),
						"damage", upgradeHelper.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.Damage).ToString(),
						"skill_a", upgradeHelper.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.SecondaryA).ToString(),
						"skill_b", upgradeHelper.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.SecondaryB).ToString()
					});
				}
			}
		}
	}

	void SendFlurryMissionStart(IgMissionParameters missionParams)
	{
		if (missionParams.mission != null)
		{
			// The result is read at indices 0 to 2, so MakeTeamArray must return at least three
			// entries.
			var result      = IgStatistics.MakeTeamArray(missionParams);
			var trackEvent	= new string[] { "mission", missionParams.mission.ident, "mission_uuid", BrideRia.GameUUID(), "difficulty", missionParams.difficulty.ToString(), "unit1", result[0], "unit2", result[1], "unit3", result[2] };
			IgStatistics.EventA( "Mission Start", trackEvent );
		}
	}


	public void OnGameEvent( BrideRiaEvent.MissionEnd e ) {
		onMission = false;
		// The outcome is chosen in order: surrender first, then victory, otherwise a loss.
		IgStatistics.MissionStartEnd( e.mission, e.difficulty, e.surrender ? IgStatistics.MissionEvent.Surrender : e.victory ? IgStatistics.MissionEvent.Win : IgStatistics.MissionEvent.Lost );
		IgStatistics.MissionUsedItems( e.mission );
		Add( ref data.stats.missions, new MissionEntry( e ) );
		// A surrender leaves both streaks unchanged.
		if( !e.surrender ) {
			// Example: win, win, loss sets currentVictorySeries to 1, then 2, with victorySeries
			// reaching 2. The loss then zeroes currentVictorySeries and sets currentDefeatSeries
			// to 1.
			if( e.victory ) {
				common.currentDefeatSeries = 0;
				common.currentVictorySeries++;
				IgMath.UpdateMax( ref common.victorySeries, common.currentVictorySeries );
			} else {
				common.currentVictorySeries = 0;
				common.currentDefeatSeries++;
				IgMath.UpdateMax( ref common.defeatSeries, common.currentDefeatSeries );
			}
		}
		OnAdd( EntryType.Mission );
	}

	public void OnGameEvent( BrideRiaEvent.StartTurn e ) {
		if( BrideRia.isTutorialMode )
			return;
		// Only Team2's turn start counts, so each round adds one turn.
		if( e.side == IgUnit.Side.Team2 ) {
			common.turns++;
			missionStats.turns++;
			OnAdd( EntryType.StartTurn );
		}
	}

	public void OnGameEvent( BrideRiaEvent.Death e ) {
		if( BrideRia.isTutorialMode )
			return;
		// Three separate instances are needed because Merge changes the stored object. Sharing one
		// would let a merge in one array alter another's counts.
		Add( ref data.stats.deaths, new DeathEntry( e ) );
		Add( ref missionStats.deaths, new DeathEntry( e ) );
		Add( ref turnStats.deaths, new DeathEntry( e ) );
		// The analytics death event is sent only for units originally on Team1 during a mission.
		if( e.victim.originalSide == IgUnit.Side.Team1 && e.mission != null )
			IgStatistics.Event( "Death", new string[] { "unit", e.victim.statId, "mission", e.mission.ident, "mission_uuid", BrideRia.GameUUID() } );
		OnAdd( EntryType.Death );
	}

	public void OnGameEvent( BrideRiaEvent.SkillUse e ) {
		if( BrideRia.isTutorialMode )
			return;
		Add( ref data.stats.skills, new SkillEntry( e ) );
		Add( ref missionStats.skills, new SkillEntry( e ) );
		OnAdd( EntryType.SkillUse );
	}

	public void OnGameEvent( BrideRiaEvent.Damage e ) {
		if( BrideRia.isTutorialMode )
			return;
		// common
		if( e.target.side == IgUnit.Side.Team1 && e.target.parms.clas != IgUnit.Class.Console ) {
			if( e.hp > 0 )
				data.stats.hpLost += e.hp;
			else
				data.stats.hpRestored += -e.hp;
			if( e.armor > 0 )
				data.stats.armorLost += e.armor;
			else
				data.stats.armorRestored += -e.armor;
		}
		// Turn and mission damage entries are recorded for every side.
		Add( ref turn.damage, new DamageEntry( e ) );
		Add( ref missionStats.damage, new DamageEntry( e ) );
		OnAdd( EntryType.Damage );
	}

	public void OnGameEvent( BrideRiaEvent.Move e ) {
		if( BrideRia.isTutorialMode )
			return;
		// common            
		if( e.side == IgUnit.Side.Team1 ) {
			data.stats.steps += e.steps;
			OnAdd( EntryType.Move );
		}
	}

	public void OnGameEvent( BrideRiaEvent.ItemUse e ) {
		if( BrideRia.isTutorialMode )
			return;
		// common
		if( e.owner.side == IgUnit.Side.Team1 ) {
			data.stats.itemsUsed++;
			IgStatistics.ItemUse(e.item.id);
			IgUtils.ArrayAppend( ref missionStats.itemsUsed, new ItemUsedEntry( e.item.id ) );
			OnAdd( EntryType.ItemUse );
		}
	}

	public void OnGameEvent( BrideRiaEvent.ItemPurchase e ) {
		Add( ref data.stats.boughtItems, new ItemPurchaseEntry( e ) );
		IgStatistics.ItemPurchase( e.item, e.count, e.price, IgStatistics.Purchase.Item );
		OnAdd( EntryType.ItemPurchase );
	}

	public void OnGameEvent( BrideRiaEvent.AmmoPurchase e ) {
		IgStatistics.ItemPurchase( e.id, 1, e.price, IgStatistics.Purchase.Ammunition );
	}

	public void OnGameEvent( BrideRiaEvent.ItemTransfer e ) {
		IgStatistics.Event( "Item Transfer", new string[] { "item", e.item, "mission_uuid", BrideRia.GameUUID() } );
	}

	public void OnGameEvent( BrideRiaEvent.Money e ) {
		// common
		if( e.amount > 0 )
			data.stats.moneyEarned += e.amount;
		else {
			data.stats.moneySpent += -e.amount;
			IgStatistics.Event( "Money Spend", new string[] { "amount", e.amount.ToString(), "reason", e.reason.ToString() } );
		}
		OnAdd( EntryType.Money );
	}

	public void OnGameEvent( BrideRiaEvent.Gems e ) {
		// Only spending is reported; gains record nothing.
		if( e.amount > 0 ) {
		} else {
			IgStatistics.Event( "Gems Spend", new string[] { "amount", e.amount.ToString(), "reason", e.reason.ToString() } );
		}
	}

	public void OnGameEvent( BrideRiaEvent.ChestOpen e ) {
		// Keeps both the overall counter and the per-chest entry that GetOpenChestCount reads.
		data.stats.chestsOpened++;
		Add( ref data.stats.chestsOpen, new ChestOpenEntry( e ) );
		IgStatistics.ChestOpen( e );
		OnAdd( EntryType.ChestOpen );
	}

	public void OnGameEvent( BrideRiaEvent.ChestLoss e ) {
		Add( ref data.stats.chestsLost, new ChestLostEntry( e ) );
		IgStatistics.Event( "Chest Loss", new string[] { "chest", e.id, "removed", e.removed.ToString() } );
		OnAdd( EntryType.ChestLoss );
	}

	public void OnGameEvent( BrideRiaEvent.UnitPurchase e ) {
		// common
		IgStatistics.ItemPurchase( e.unit, 1, e.price, IgStatistics.Purchase.Character );
	}

	public void OnGameEvent( BrideRiaEvent.UnitUpgrade e ) {
		IgStatistics.Event( "Unit Upgrade", new string[] { "unit", e.unit, "what", e.what, "level", e.level.ToString() } );
		
		// A rank upgrade is reported twice: once as a generic upgrade and once as a rank upgrade.
		if (e.what == "rank")
			IgStatistics.Event( "Unit Rank Upgrade", new string[] { "unit", e.unit, "level", e.level.ToString() } );
	}

	public void OnGameEvent( BrideRiaEvent.CurrencyPurchase e ) {
		IgStatistics.Event( "Currency Purchase", new string[] { "type", e.type.ToString(), "amount", e.amount.ToString() } );
	}

	public void OnGameEvent( BrideRiaEvent.Spotted e ) {
		if( BrideRia.isTutorialMode )
			return;
		Add( ref turnStats.spotted, new SpottedEntry( e ) );
		OnAdd( EntryType.Spotted );
	}

	public void OnGameEvent( BrideRiaEvent.ReturnFire e ) {
		if( BrideRia.isTutorialMode )
			return;

		// Series are tracked only for units originally on the player's side.
		if( e.unit == null || e.unit.originalSide != IgUnit.Side.Team1 ) // in player team only!
			return;

		var s = new ReturnFireSeriesEntry();
		// Normal and Additional become a 0-count reset entry, and AdditionalByItem becomes a
		// 1-count entry. Cant and any other mode record nothing.
		switch( e.mode ) {
		default: // unsupported modes
		case BrideRiaEvent.ReturnFire.Mode.Cant:
			return;

		case BrideRiaEvent.ReturnFire.Mode.Normal: // treat it same as return fire for 0
		case BrideRiaEvent.ReturnFire.Mode.Additional:
			s.count = 0; // used to reset
			break;

		case BrideRiaEvent.ReturnFire.Mode.AdditionalByItem:
			s.count = 1; // means on not 0 item series was successfully used
			break;
		}
		s.id = IgSingletonClassic<IgStats>.i.AddId( e.unit.statId );
		// Add matches the unit's existing series by id, so ReturnFireSeriesEntry.Merge updates the
		// run.
		Add( ref missionStats.returnFireByItemSeries, s );
	}

	////

	public void Save() {
		// Writes Data only when something changed since the last save.
		Save( false );
	}

	////

	void Add<T>( ref T[] array, T e ) where T : Entry {
		var o = Array.Find( array, x => x.IsEqual( e ) );
		if( o != null )
			o.Merge( e );
		else
			IgUtils.ArrayAppend( ref array, e );
	}

	/// <summary>
	/// Marks data unsaved and the cache stale before notifying listeners, so a listener that saves
	/// writes the new state.
	/// </summary>
	void OnAdd( EntryType type ) {
		saved = false;
		cached.updated = false;
		if( onAddEntry != null )
			onAddEntry( type );
	}

	public void Save( bool force ) {
		// The session duration is written on every call, even when Data itself is skipped.
		PlayerPrefs.SetFloat(SESSION_DURATION, sessionDuration);
		if( !saved || force ) {
			IgSingletonMonoBehaviourAuto<IgPrefs>.i.Save( PREFS_KEY, data );
			saved = true;
		}
    }
    
	public void Load() {
		// Loads into a fresh object and replaces data only on success, so a failed load keeps the
		// current data.
		var d = new Data();
		if( IgSingletonMonoBehaviourAuto<IgPrefs>.i.Load( PREFS_KEY, d ) ) {
			data = d;
			saved = true;
			cached.updated = false;
		} 

		// Ensures a start date whether the data was loaded or is brand new.
		if( string.IsNullOrEmpty( data.stats.startDate ) )
			CreateStartDate();
	}

	void CreateStartDate() {
		var now = DateTime.Now;
		// Local date as day-month-year, with two-digit day and month and a four-digit year.
		data.stats.startDate = string.Format( "{0:D2}-{1:D2}-{2:D4}", now.Day, now.Month, now.Year );
	}

	////
	
	struct Cached {
		public bool updated;
	}

	void UpdateCached() {
		if( cached.updated )
			return;

		cached.updated = true;
	}

	/// <summary>
	/// Play and session time always grow. Combat and mission time grow only while onMission is
	/// true.
	/// </summary>
	void Pulse5( float dt ) {
		data.stats.time += dt;
		sessionDuration += dt;
		if( onMission ) {
			data.stats.combatTime += dt;
			missionStats.time += dt;
		}
	}
	void Pulse60( float dt ) {
		// Marks data unsaved at each of these pulses so the next Save writes the accumulated time.
		OnAdd( EntryType.Time );
	}

	void OnQuit() {
		// Reports the session, clears the stored duration and zeroes the field before Save, which
		// then stores 0.
		FlurrySendSessionEnd( sessionDuration ) ;
		PlayerPrefs.DeleteKey( SESSION_DURATION );
		sessionDuration = 0;
		Save();
	}

	private static void FlurrySendSessionEnd( float time )
	{
		// Invariant culture with no decimals. For example, 125.6 is sent as "126".
		IgStatistics.Event( "Session End", new string[] { "time", time.ToString( "F0", CultureInfo.InvariantCulture ) } );
	}

	////
	
	public void DebugReset() {
		data = new Data();
		missionStats = new MissionStats();
		turnStats = new TurnStats();
		cached.updated = false;
		CreateStartDate();
		Save( true );
	}

	/// <summary>
	/// Logs the three scopes as JSON under section headers.
	/// </summary>
	public void DebugDump() {
		var s = string.Empty;
		s += "==== Common ====\n";
		s += MiniJSON.jsonEncode( data.stats );
		s += "==== Mission ====\n";
		s += MiniJSON.jsonEncode( missionStats );
		s += "==== Turn ====\n";
		s += MiniJSON.jsonEncode( turnStats );
		Debug.Log( s );
	}

	/// <summary>
	/// Appends each public field of every element as name='value'. uint fields are read as interned
	/// ids and shown as their strings, so 0 or an unknown id prints empty. Example: a DeathEntry
	/// with victim 3, where 3 maps to "sniper", prints victim='sniper'.
	/// </summary>
	public void Dump<T>( T[] array, ref string o ) {
		var t = typeof(T);
		foreach( var e in array ) {
			foreach( var f in t.GetFields() ) {
				o += f.Name + "='";
				if( f.FieldType == typeof(uint) ) {
					o += GetIdString( (uint)f.GetValue( e ) );
				} else {
					o += f.GetValue( e );
				}
				o += "' ";
			}
			o += "\n";
		}
	}
}
