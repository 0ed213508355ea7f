/*
 * Controls a door whose zone opens it when a unit steps in. Opening moves it from CLOSED to OPENS
 * while the open animation plays, then Update sets OPEN once the animation stops, updates the
 * fences and fires a Door event. Closing is immediate. The grid fences touching the zone's cells
 * stay enabled while the door is not OPEN and are disabled only once it is fully open. Only locked
 * and state are saved. Fences are looked up again after loading, and the animation is snapped to
 * match.
 */
using UnityEngine;

[SaveGameSerialize]
public class IgDoor : MonoBehaviour
{
	/// <summary>
	/// OPENS is the in-between state while the open animation plays. Fences stay closed until it
	/// becomes OPEN.
	/// </summary>
	enum State
	{
		CLOSED,
		OPENS,
		OPEN,
	}

    [HideInInspector]
    [DoNotSerialize]
	public string openAnimation;

	[DoNotSerialize]
    [HideInInspector]
	public string closeAnimation;

	[SerializeField]
    [Serialize]
	bool locked = false;

    [DoNotSerialize]
    [SerializeField]
    bool openOnStart;

    [SerializeField]
    [DoNotSerialize()]
    bool notAutoUpdateFences;

    [SerializeField]
    [DoNotSerialize()]
    bool autoClose;

    [SerializeField]
    [DoNotSerialize]
    bool addWaiting = false;

    [Serialize]
    State state;

    [DoNotSerialize]
    public IgZone zone;

    [DoNotSerialize]
    [HideInInspector]
    int[] fenceIndices;

    public bool isOpen { get { return state == State.OPEN; } }
    public bool isClosed { get { return state == State.CLOSED; } }
    public bool isLocked { get { return locked; } }

	void Awake()
	{
		if(zone==null)
		{
			zone = GetComponentInChildren<IgZone>();
		}

		if(zone==null)
		{
			Debug.LogError("Door \""+gameObject.name+"\" don't have component IgZone");
		}
        
        if(GetComponent<StoreInformation>()==null)
        {
            Debug.LogError("Door \""+gameObject.name+"\" don't have component StoreInformation");
        }

        // When no clip is set, the first clip whose name contains "open", case-insensitive, is
        // used. The close clip is picked the same way below.
        if (string.IsNullOrEmpty(openAnimation) && animation)
        {
            string[] names = OpenAnimations();
            if (names.Length > 0)
            {
                openAnimation = names[0];
            }
        }

        if (string.IsNullOrEmpty(closeAnimation) && animation)
        {
            string[] names = CloseAnimations();
            if (names.Length > 0)
            {
                closeAnimation = names[0];
            }
        }
	}

	void Start()
	{
        FindFences();
        BrideRiaEvent.AddHandler(OnDispatchGameEvent);

        if (openOnStart)
        {
            // Starting open jumps to the animation's end and opens the fences without firing a
            // Door event.
            state = State.OPEN;
            PlayAnimation(true);
            UpdateFences();
        }
	}

    void OnDestroy()
    {
        BrideRiaEvent.RmHandler(OnDispatchGameEvent);
    }

    void OnDispatchGameEvent(BrideRiaEvent e)
    {
        BrideRiaEvent.Dispatch(this, e);
    }

	public void OnGameEvent(BrideRiaEvent.UnitInCell ev)
	{
        // Any unit reaching a zone cell opens the door, whatever its side.
        if (!locked && isClosed && zone != null && zone.Check(ev.unit.coord))
		{
            Open();
		}

        // With autoClose, every unit move closes the door, even mid-opening, unless some unit
        // stands on one of its zone cells.
        if (autoClose && !isClosed && zone != null)
        {
            IgCoord[] coords = zone.cells;
            bool ok = false;
            foreach (IgCoord coord in coords)
            {
                if (IgSingletonMonoBehaviour<BrideRia>.instance.FindUnitInCell(coord) != null)
                {
                    ok = true;
                    break;
                }
            }

            if (!ok)
            {
                Close();
            }
        }
	}
    
    void FindFences()
    {
        // The list is rebuilt from scratch, so running again after loading adds no duplicates.
        fenceIndices = new int[0];
        if (zone == null) return;
        IgGrid grid = IgGrid.instance;
        for (int i = 0; i < grid.fenceCount; ++i)
        {
            IgCoord cell1 = new IgCoord(grid.GetFence(i).cellCoord1);
            IgCoord cell2 = new IgCoord(grid.GetFence(i).cellCoord2);
            // A fence belongs to the door when either of its two cells lies in the zone.
            if (zone.Check(cell1) || zone.Check(cell2)) IgUtils.ArrayAppendUnique(ref fenceIndices, i);
        }
    }

    public void Lock()
    {
        locked = true;
    }

    public void Unlock()
    {
        locked = false;
    }

    public void Open() 
    {
        // Open acts only from CLOSED and unlocked. Calls while opening, open or locked do nothing.
        if (!locked && state == State.CLOSED)
        {
            state = State.OPENS;
            PlayAnimation(false);
        }
    }

    public void Close()
    {
        // Close is also refused while locked, so a caller that wants a closed locked door must
        // close before locking.
        if (!locked && state != State.CLOSED)
        {
            state = State.CLOSED;
            PlayAnimation(false);
            // Unlike opening, closing updates fences and fires the Door event at once.
            UpdateFences();
            BrideRiaEvent.Fire(new BrideRiaEvent.Door() { door = this });
        }
    }

    void UpdateFences()
    {
        if (notAutoUpdateFences) return;
        SetFencesState(state != State.OPEN);
    }

    public void SetFencesState(bool closeFence)
    {
        IgGrid grid = IgGrid.instance;
        foreach (int index in fenceIndices) grid.EnableFence(index, closeFence);
        // BrideRia is told after every fence change.
        IgSingletonMonoBehaviour<BrideRia>.i.OnUpdateFences();
    }

    void PlayAnimation(bool immediately)
    {
        // Both OPENS and OPEN play the open clip.
        string anim = (state == State.CLOSED ? closeAnimation : openAnimation);
        if (!string.IsNullOrEmpty(anim) && animation != null && animation[anim] != null)
        {
            animation.Play(anim);
            // immediately jumps to the clip's last frame. Otherwise addWaiting makes BrideRia wait
            // the clip's length.
            if (immediately) IgUtils.SetEndOfAnimation(gameObject, anim);
            else if (addWaiting) IgSingletonMonoBehaviour<BrideRia>.instance.StartWaitingCoroutine(animation[anim].length);
        }
    }

    void OnDeserialized()
    {
        FindFences(); // will be better if we serialize fenceIndices, but is's more lite and consistent just to find it
        // OPENS counts as open. If the loaded state differs from openOnStart, the door snaps to
        // OPEN or CLOSED to match the saved state.
        bool open = state != State.CLOSED;
        if (openOnStart != open)
        {
            state = open ? State.OPEN : State.CLOSED;
            PlayAnimation(true);
            UpdateFences();
        }
    }

    public string[] OpenAnimations()
    {
        return FindAnimations("open");
    }

    public string[] CloseAnimations()
    {
        return FindAnimations("close");
    }

    string[] FindAnimations(string ids)
    {
        if (animation)
        {
            // The array is sized for every clip and then trimmed to the number of matches.
            string[] names = new string[animation.GetClipCount()];
            int n = 0;

            foreach (AnimationState a in animation)
            if (a.name.IndexOf(ids, System.StringComparison.InvariantCultureIgnoreCase) != -1)
            {
                names[n++] = a.name;
            }

            System.Array.Resize(ref names, n);

            return names;
        }
        else
        {
            return new string[0];
        }
    }

    public void UpdateNow()
    {
        // Lets callers finish an OPENS→OPEN change now instead of on the next frame.
        Update();
    }

	void Update()
	{
		if(state == State.OPENS)
		{
            // No Animation component, or the open clip no longer playing, counts as the opening
            // having finished.
            if (animation == null || !animation.IsPlaying(openAnimation))
			{
                state = State.OPEN;
			    UpdateFences();
                BrideRiaEvent.Fire(new BrideRiaEvent.Door() { door = this});
			}
		}
	}
}
