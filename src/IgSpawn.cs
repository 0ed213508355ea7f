/*
 * Scene component that describes where and how a unit is spawned (side, stat id, difficulty, AI
 * behaviour, route) and copies that into a SpawnParameters snapshot through GetSpawnParameters.
 * Enabled spawns are tracked in a static set, and player spawns sent to the team occupy a static
 * three-entry array whose index serves as the slot. IgUnitDesc describes a unit by stat id,
 * ammunition ids and item ids, and sizes the item array from the slot changes of the ammunitions
 * that apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[ExecuteInEditMode, RequireComponent(typeof(StoreInformation))]
[SaveGameSerialize]
public class IgSpawn : MonoBehaviour
{
	[System.Serializable]
	[SaveGameSerialize]
	public class SpawnParameters
	{
		[Serialize]
		public bool _player;

		[Serialize]
		public bool _auto;

		[Serialize]
		public int _slot;

		[Serialize]
		public string _statId;

		[Serialize]
		public IgMissionDifficulty _difficulty;

		[Serialize]
		public string _uuid;

		[Serialize]
		public LORROTEC.FendeTia.Ai.Units.Behaviours.BehaviourType _behaviourType;

		[Serialize]
		public bool _dummyMode;

		[Serialize]
		public LORROTEC.FendeTia.Ai.Units.PerceptionState _perceptionState;

		[Serialize]
		public string _squad;

		[Serialize]
		public IgPatrolRoute _personalRoute;

		[Serialize]
		public IgDestinationPoints _destinationPoints;

		[Serialize]
		public float _angle;

		[Serialize]
		public Vector3 _position;

		[Serialize]
		public IgUnit.Side _side;

		[Serialize]
		public string _name;

		[Serialize]
		public bool _ignoreSpawnLimit;

		[Serialize]
		[HideInInspector]
		public IgAutoSpawn parentAutoSpawn;

		[Serialize]
		[HideInInspector]
		public IgAutoSpawn.AutoSpawnParameters parentAutoSpawnParameters;
		
		[Serialize]
		public bool _toTeam = true;
		
		[Serialize]
		public string[] _statIdVariants = new string[0];
		
		[Serialize]
		public bool _dropChest = true;
		
		public SpawnParameters()
		{
		}

		/// <summary>
		/// Copies each field except _dropChest... rather, each listed field, including _dropChest;
		/// arrays and object references are shared with the source, not duplicated.
		/// </summary>
		public SpawnParameters(SpawnParameters cop)
		{
			this._player = cop._player;
			this._auto = cop._auto;
			this._toTeam = cop._toTeam;
			this._slot = cop._slot;
			this._statId = cop._statId;
			this._statIdVariants = cop._statIdVariants;
			this._difficulty = cop._difficulty;
			this._dropChest = cop._dropChest;
			this._uuid = cop._uuid;
			this._behaviourType = cop._behaviourType;
			this._dummyMode = cop._dummyMode;
			this._perceptionState = cop._perceptionState;
			this._squad = cop._squad;
			this._personalRoute = cop._personalRoute;
			this._destinationPoints = cop._destinationPoints;
			this._angle = cop._angle;
			this._position = cop._position;
			this._side = cop._side;
			this._name = cop._name;
			this._ignoreSpawnLimit = cop._ignoreSpawnLimit;
			this.parentAutoSpawn = cop.parentAutoSpawn;
			this.parentAutoSpawnParameters = cop.parentAutoSpawnParameters;
		}
	}

	[Serialize] public bool player = true;
	[Serialize] public bool auto = true;
	[Serialize] public bool toTeam = true;
	[Serialize] public string statId = "*";
	[Serialize] public IgMissionDifficulty difficulty = IgMissionDifficultyLim.min;
	[Serialize] public bool dropChest = true;
	[Serialize] public bool ignoreSpawnLimit;
	[Serialize] public string[] ammunitions;
	[Serialize] public string[] statIdVariants;

	[Serialize]
	private static IgSpawn[] playerSpawns = new IgSpawn[3];

	private string _uuid;

	/// <summary>
	/// Cached from UniqueIdentifier; without that component the empty-Guid string is returned
	/// uncached, so later reads try again.
	/// </summary>
	[HideInInspector] public string uuid
	{
		get
		{
			if (string.IsNullOrEmpty(_uuid))
			{
				var component = GetComponent<UniqueIdentifier>();
				if (component != null)
					_uuid = component.Id;
				else
					return Guid.Empty.ToString();
			}
			return _uuid;
		}
	}

	[Serialize] public LORROTEC.FendeTia.Ai.Units.Behaviours.BehaviourType behaviourType;
	[Serialize] public bool dummyMode;
	[Serialize] public LORROTEC.FendeTia.Ai.Units.PerceptionState perceptionState;
	[Serialize] public string squad;
	[Serialize] public IgPatrolRoute personalRoute;
	[Serialize] public IgDestinationPoints destinationPoints;

	public float angle { get { return transform.eulerAngles.y; } }
	public Vector3 position { get { return transform.position; } }
	/// <summary>
	/// Player spawns belong to Team1 and all others to Team2.
	/// </summary>
	[DoNotSerialize] public IgUnit.Side side { get { return player ? IgUnit.Side.Team1 : IgUnit.Side.Team2; } }

	public SpawnParameters GetSpawnParameters()
	{
		var sp = new SpawnParameters();
		sp._player = player;
		sp._auto = auto;
		sp._toTeam = toTeam;
		sp._slot = slot;
		sp._statId = statId;
		sp._statIdVariants = statIdVariants;
		// Default is replaced with the minimum difficulty.
		sp._difficulty = difficulty == IgMissionDifficulty.Default ? IgMissionDifficultyLim.min : difficulty;
		sp._dropChest = dropChest;
		sp._uuid = uuid;
		sp._behaviourType = behaviourType;
		sp._dummyMode = dummyMode;
		sp._perceptionState = perceptionState;
		sp._squad = squad;
		sp._personalRoute = personalRoute;
		sp._destinationPoints = destinationPoints;
		sp._angle = angle;
		sp._position = position;
		sp._side = side;
		sp._name = gameObject.name;
		sp._ignoreSpawnLimit = ignoreSpawnLimit;
		// A placed spawn has no auto-spawn parent, so both links are cleared.
		sp.parentAutoSpawn = null;
		sp.parentAutoSpawnParameters = null;
		return sp;
	}

	/// <summary>
	/// The index in playerSpawns, or -1 for a non-player spawn or one absent from the array.
	/// </summary>
	public int slot
	{
		get { return player ? System.Array.IndexOf<IgSpawn>(playerSpawns, this) : -1; }
	}

	[DoNotSerialize]
	private static readonly HashSet<IgSpawn> instances = new HashSet<IgSpawn>();
	
	private void Awake()
	{
		if (player)
			UpdatePlayerSlots();
	}

	/// <summary>
	/// Only enabled spawns are tracked; GetAllInstances returns a new array, so callers may change
	/// it freely.
	/// </summary>
	private void OnEnable()
	{
		instances.Add(this);
	}

	private void OnDisable()
	{
		instances.Remove(this);
	}
	
	public static IgSpawn[] GetAllInstances()
	{
		return instances.ToArray();
	}

	/// <summary>
	/// Moves non-null entries to the front in order, so [null, A, B] becomes [A, B, null], then
	/// adds this spawn only when it is a player spawn sent to the team and removes it otherwise.
	/// </summary>
	public void UpdatePlayerSlots()
	{
		// Compress
		for (int i = 0, j = 0; i < playerSpawns.Length; i++)
		{
			if (playerSpawns[i] != null)
			{
				if (i != j)
					IgUtils.Swap(ref playerSpawns[j], ref playerSpawns[i]);
				j++;
			}
		}

		if (player && toTeam)
		{
			IgUtils.ArrayAppendUnique(ref playerSpawns, this);
		}
		else
		{
			IgUtils.ArrayRemove(ref playerSpawns, this);
		}
	}
}

[System.Serializable, SaveGameSerialize]
public class IgUnitDesc
{
	public IgUnitDesc()
	{
	}

	[Serialize]
	public string statId;
	[Serialize]
	public string[] ammunitions;
	[Serialize]
	public string[] items;

	/// <summary>
	/// Sums slot_change over every database ammunition that applies to statId and whose id is
	/// listed here; two matches with 1 and 2 give 3, and no listed ammunitions give 0.
	/// </summary>
	[DoNotSerialize]
	public int ItemsCount
	{
		get
		{
			if (this.ammunitions == null || this.ammunitions.Length == 0)
			{
				return 0;
			}

			int num = 0;

			var ammos = IgDatabase.instance.ammunitions;
			if (ammos == null || ammos.Length == 0)
			{
				return 0;
			}

			for (int i = 0; i < ammos.Length; i++)
			{
				if (!ammos[i].IsAmmunitionFor(this.statId))
				{
					continue;
				}

				int index = Array.FindIndex(this.ammunitions, (string obj) => obj == ammos[i].id);
				if (index == -1)
				{
					continue;
				}
				num += ammos[i].slot_change;
			}
			return num;
		}
	}

	/// <summary>
	/// Array.Resize keeps existing entries up to the new length and pads with null.
	/// </summary>
	public void ResizeItems()
	{
		int itemsCount = this.ItemsCount;
		if (this.items == null)
		{
			this.items = new string[itemsCount];
		}
		else
		{
			Array.Resize<string>(ref this.items, itemsCount);
		}
	}

	/// <summary>
	/// The arrays are copied, so changing the clone's entries leaves this description's entries
	/// unchanged.
	/// </summary>
	public IgUnitDesc Clone()
	{
		var desc = new IgUnitDesc();
		desc.statId = this.statId;
		if (this.ammunitions != null)
		{
			desc.ammunitions = this.ammunitions.Clone() as string[];
		}

		if (this.items != null)
		{
			desc.items = this.items.Clone() as string[];
		}

		return desc;
	}

	/// <summary>
	/// An overload rather than an override, so object.Equals and hashing collections do not use it;
	/// statId is checked first, then items and ammunitions through IgUtils.ArrayCompare.
	/// </summary>
	public bool Equals(IgUnitDesc od)
	{
		if (od == null)
		{
			return false;
		}

		if (this.statId != od.statId)
		{
			return false;
		}

		return IgUtils.ArrayCompare(this.items, od.items)
					 && IgUtils.ArrayCompare(this.ammunitions, od.ammunitions);
	}
}
