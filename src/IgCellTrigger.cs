/*
 * Tracks which units stand on a grid cell or zone and announces entries and exits. Awake registers
 * for game events. UnitInCell, Death and Spawn events each run ProcessUnit, which adds a living
 * unit found in the area, counts the entry, then calls the OnEnter override, the onEnter event and
 * a Trigger game event, and does the reverse when a listed unit leaves or dies. Nothing is
 * processed while the trigger is inactive. Reactivation rescans every unit, and AutoDeactivate can
 * switch the trigger off after its first enter or exit.
 */
using UnityEngine;

[SaveGameSerialize]
public class IgCellTrigger : MonoBehaviour
{
    public enum AutoDeactivate
    {
        Never,
        OnEnter,
        OnExit,
    }

    public enum Side
    {
        /// <summary>
        /// Team1 and Team2 equal the values ProcessUnit casts to IgUnit.Side, and Any uses -1 to
        /// sit outside that range.
        /// </summary>
        Any = -1,
        Team1 = 0,
        Team2 = 1,
    }

    [Serialize]
    [SerializeField]
    protected bool _active = true;

    [Serialize]
    IgUnit[] unitsInTrigger = new IgUnit[0];

    [DoNotSerialize]
    [SerializeField]
    protected AutoDeactivate autoDeactivate;

    [DoNotSerialize]
    [SerializeField]
    protected Side side;
    
    [field: DoNotSerialize]
    [field: HideInInspector]
	public event System.Action<IgUnit> onEnter;

    [field: DoNotSerialize]
    [field: HideInInspector]
	public event System.Action<IgUnit> onExit;

    [DoNotSerialize]
    [SerializeField]
    public Color color = Color.green;

    [SerializeField]
    [DoNotSerialize]
    public bool snapToGrid = true;
    
    [DoNotSerialize]
    [SerializeField]
    public IgZone zone;

    [DoNotSerialize]
    IgCoord coord;

    public AutoDeactivate TriggerAutoDeactivate { get { return autoDeactivate; } }
    public Side TriggerSide { get { return side; } }
    public IgCoord Coord
    {
        // The zone's most central cell is preferred. The cell snapped in Awake is used only when
        // there is no zone or the zone gives an invalid coord.
        get {
            IgCoord newCoord = IgCoord.invalid;
            if (zone != null) newCoord = zone.NearestToCenterCell();
            if (newCoord.isValid) return newCoord;
            return coord; 
        }
    }

    /// <summary>
    /// Holds state as it was just before the latest enter or exit. When the first unit enters,
    /// stateBefore is false and state becomes true.
    /// </summary>
    [DoNotSerialize]
    public bool stateBefore { get; private set; }

    public void Activate()
    {
        // Activation on an already active trigger is a no-op. Only a real switch calls OnActivate
        // and queues a rescan with zero delay.
        bool active = _active;
        _active = true;
        if (!active)
        {
            OnActivate();
            Invoke("CheckOnActivate", 0);
        }
    }

    public void Deactivate()
    {
        // Deactivation keeps unitsInTrigger as it is. After reactivation, the rescan reports exits
        // for listed units that left meanwhile.
        bool active = _active;
        _active = false;
        if (active) OnDeactivate();
    }

	public bool isActive { get { return _active; } }

    public bool state { get { return unitsInTrigger.Length > 0; } }
    
    /// <summary>
    /// Counts entries only and is never reduced on exit. A unit that leaves and comes back counts
    /// twice.
    /// </summary>
    [Serialize]
    int _counter = 0;
    public int counter { get { return _counter; } }

    public IgUnit[] units { get { return unitsInTrigger; } }

    public bool CheckUnit(IgUnit unit) { return System.Array.IndexOf(unitsInTrigger, unit) != -1; }

    /// <summary>
    /// For an empty array CheckAllUnits returns true and CheckAnyUnits returns false.
    /// </summary>
    public bool CheckAllUnits(IgUnit[] units)
    {
        foreach (IgUnit u in units)
            if (System.Array.IndexOf(unitsInTrigger, u) == -1) return false;
        return true;
    }

    public bool CheckAnyUnits(IgUnit[] units)
    {
        foreach (IgUnit u in units)
            if (System.Array.IndexOf(unitsInTrigger, u) != -1) return true;
        return false;
    }

    /// <summary>
    /// A non-empty zone decides membership. Otherwise only the exact cell taken from the transform
    /// in Awake matches.
    /// </summary>
    public bool Check(IgCoord crd) { return zone && !zone.isEmpty ? zone.Check(crd) : crd == coord; }

    public void OnGameEvent(BrideRiaEvent ev)
    {
        // A Death event goes through the same path: the victim is no longer alive, so it takes the
        // exit branch if it was listed.
        if (ev is BrideRiaEvent.UnitInCell) ProcessUnit(((BrideRiaEvent.UnitInCell)ev).unit);
        else if (ev is BrideRiaEvent.Death) ProcessUnit(((BrideRiaEvent.Death)ev).victim);
        else if (ev is BrideRiaEvent.Spawn) ProcessUnit(((BrideRiaEvent.Spawn)ev).unit);
    }

    protected virtual void OnActivate()
    {
    }

    protected virtual void OnDeactivate()
    {
    }

    protected virtual void OnEnter(IgUnit unit)
    {
    }

    protected virtual void OnExit(IgUnit unit)
    {
    }

	protected virtual void Awake()
	{
        if (GetComponent<StoreInformation>() == null) Debug.LogError("Cell Trigger \"" + gameObject.name + "\" don't have component StoreInformation");
        BrideRiaEvent.AddHandler(OnGameEvent);
        // The position is snapped once here, so moving the object later does not change coord.
        coord = IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord(transform.position);
        if (zone == null) zone = GetComponent<IgZone>();
	}

    void OnDestroy()
    {
        BrideRiaEvent.RmHandler(OnGameEvent);
    }

	void Start()
	{
        // Units already standing in the area when the scene starts are picked up here if the
        // trigger starts active.
        if (_active) CheckOnActivate();
	}

    void CheckOnActivate()
    {
        foreach (IgUnit u in IgUnit.units) ProcessUnit(u);
    }

    void ProcessUnit(IgUnit unit)
    {
        if (!_active) return;
        // Filtering uses originalSide, so a unit is matched by the side it started on.
        if (side != Side.Any && unit.originalSide != (IgUnit.Side)side) return;

        if (unit.alive && Check(unit.coord))
        {
            // A unit already listed that moves within the area fires no second enter.
            if (System.Array.IndexOf(unitsInTrigger, unit) == -1)
            {
                stateBefore = state;
                IgUtils.ArrayAppend(ref unitsInTrigger, unit);
                _counter++;
                OnEnter(unit);
                if (onEnter != null) onEnter(unit);
                BrideRiaEvent.Fire(new BrideRiaEvent.Trigger() { enter = true, unit = unit, trigger = this });
                // Auto-deactivation runs after all enter notifications have gone out.
                if (autoDeactivate == AutoDeactivate.OnEnter) Deactivate();
            }
        }
        else if (System.Array.IndexOf(unitsInTrigger, unit) != -1)
        {
            stateBefore = state;
            // Exit leaves _counter untouched.
            IgUtils.ArrayRemove(ref unitsInTrigger, unit);
            OnExit(unit);
            if (onExit != null) onExit(unit);
            BrideRiaEvent.Fire(new BrideRiaEvent.Trigger() { unit = unit, trigger = this });
            if (autoDeactivate == AutoDeactivate.OnExit) Deactivate();
        }
    }
}
