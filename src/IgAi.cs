/*
 * Builds and owns the AI's service locator, registers the AI services and behaviour types in it,
 * and passes game calls through to them. For a fresh mission, OnStart builds the locator, copies
 * settings into AiSettings, and wires the turn-start and skill-used events to MainAi and the
 * attack registry; MainAi's completion event then hands the turn back to BrideRia. When a save is
 * loading, Start reuses or rebuilds the locator, and OnDeserialized completes the setup. Update
 * drives MainAi while the AI is enabled and the game is unpaused. Most public methods delegate to
 * the IAiApi service and return null or do nothing before the locator exists.
 */
using LORROTEC.FendeTia.AI;
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai;
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.Ai.Units;
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using UnityEngine;

[SaveGameSerialize]
public class IgAi : IgSingletonMonoBehaviour<IgAi>
{
    /// <summary>
    /// Saved with the game; while false, Update returns before MainAi is ticked.
    /// </summary>
    [Serialize] public bool enableAi = false;

    [DoNotSerialize]
    public bool drawPerception = true;

    [DoNotSerialize]
    public bool showDebugInfo = true;

    /// <summary>
    /// Copied into AiSettings.DumbPathCriteria by AfterStart, both on a fresh start and after
    /// loading.
    /// </summary>
    [DoNotSerialize]
    public float dumbPathCriteria = 2f;

    /// <summary>
    /// Saved with the game, so after a load SetUpServiceLocator finds it already set and keeps the
    /// restored services instead of creating new ones.
    /// </summary>
    [Serialize]
    private ServiceLocator _locator = null;
    
    /// <summary>
    /// Not saved; Start and OnStart each look it up again from the locator.
    /// </summary>
    [DoNotSerialize]
    private MainAi _mainAi = null;

    [DoNotSerialize]
    private int _frameCounter = 0;

    private void Start()
    {
        // Start only works during a load; a fresh mission is set up through OnStart instead.
        if (!LevelSerializer.IsDeserializing)
        {
            return;
        }

        this.SetUpServiceLocator();

        AiSettings.Instance.AiTeam = IgUnit.Side.Team2;

        this._mainAi = this._locator.FindService<MainAi>();

        // Static hook that stays set until OnDeserialized clears it, which gives deserialization
        // access to this locator.
        ServiceLocator.DeserializeCreator.locator = this._locator;
        this._locator.StoreReferences();
    }

    public void OnStart()
    {
        // The debug flags are pushed into AiSettings both before and after the difficulty and path
        // settings are copied.
        this.UpdateAiSettings();
        this.SetUpServiceLocator();
        this.AfterStart();
        this.UpdateAiSettings();
        
        // The AI side is fixed to Team2; OnUnitChangeSide compares units against this value.
        AiSettings.Instance.AiTeam = IgUnit.Side.Team2;

        this._mainAi = this._locator.FindService<MainAi>();
        // Requests
        IgSingletonMonoBehaviour<BrideRia>.instance.TurnStartEvent += this._mainAi.OnNextTurn;
        // The cast needs the IAttackRegistry service to be an AttackRegistry, which
        // SetUpServiceLocator registers.
        IgSingletonMonoBehaviour<IgCombat>.instance.SkillUsedEvent += ((AttackRegistry)this._locator.FindService<IAttackRegistry>()).SkillUsedHandler;
        // events
        this._mainAi.AiTurnCompleted += this.OnAiTurnCompleted;
        
        this._locator.StoreReferences();
    }

    private void AfterStart()
    {
        AiSettings.Instance.Difficulty = IgSingletonMonoBehaviour<BrideRia>.instance.missionParams.difficulty;
        AiSettings.Instance.DumbPathCriteria = this.dumbPathCriteria;
    }

    private void OnDeserialized()
    {
        // Cleared once loading ends, so the static hook no longer refers to this locator.
        ServiceLocator.DeserializeCreator.locator = null;
        this.AfterStart();
        this._mainAi.OnDeserialized(this._locator);
    }

    private void SetUpServiceLocator()
    {
        // When a restored or earlier locator exists, no services are registered a second time.
        if (this._locator != null)
        {
            return;
        }
        
        this._locator = new ServiceLocator();
        

        // Singletons:
        
        this._locator.AddSingleton<global::LORROTEC.FendeTia.Ai.ILogger>(new UnityLogger());
        
        this._locator.AddSingleton<IUnitCollection>(new UnitCollection());
        this._locator.AddSingleton<IUnitAiCollection>(new UnitAiCollection());
        
        this._locator.AddSingleton<ISquadCollection>(new SquadAiCollection());
        this._locator.AddSingleton<IPathBuilder>(new PathBuilder());
        this._locator.AddSingleton<ActionFactory>(new ActionFactory());
        this._locator.AddSingleton<MainAi>(new MainAi());
        this._locator.AddSingleton<IBehaviourFactory>(new BehaviourFactory());

        this._locator.AddSingleton<UnitInfoPresenter>(new UnitInfoPresenter());

        // AddSingleton stores the single instance passed in, while AddType only registers a type
        // with the locator.
        this._locator.AddType<ISquadRouteProvider, SquadRouteProvider>();
        this._locator.AddSingleton<IAttackRegistry>(new AttackRegistry());
        this._locator.AddSingleton<IDropObjectRegistry>(new DropObjectRegistry());
        
        
        // Logic & Data:
        this._locator.AddType<IPerception, Perception>();

        this._locator.AddType<StraightForwardAttack>();
        this._locator.AddType<ProtectPosition>();
        this._locator.AddType<Follow>();
        this._locator.AddType<Patrol>();
        this._locator.AddType<MoveToPoint>();
        this._locator.AddType<Panic>();
        this._locator.AddType<InvestigateSuspiciousPoint>();
        this._locator.AddType<InvestigateBeacon>();
        this._locator.AddType<UnitBehaviourSwitcher>();
        
        this._locator.AddType<TurnPriorityCalculator>();

        // Developer api
        this._locator.AddSingleton<IAiApi>(new AiApi());
        
        // switch behaviours
        this._locator.AddType<MoveToDestinationPoint>();
        this._locator.AddType<Depredator>();
        this._locator.AddType<Hunter>();
    }
    
    private void OnAiTurnCompleted()
    {
        IgSingletonMonoBehaviour<BrideRia>.instance.OnNextTurn();
    }

    /// <summary>
    /// _mainAi is still null when neither Start nor OnStart found it, so only the base cleanup
    /// runs.
    /// </summary>
    public override void OnDestroy()
    {
        if (this._mainAi != null)
        {
            this._mainAi.Dispose();
        }

        base.OnDestroy();
    }

    public void Update()
    {
        if (LevelSerializer.IsDeserializing)
        {
            return;
        }

        if (!this.enableAi || IgSingletonMonoBehaviour<BrideRia>.i.isPaused)
        {
            return;
        }
        
        if (this._mainAi == null)
        {
            return;
        }

        this._frameCounter++;
        // With a 200-frame period, the debug flags reach AiSettings on frames 200, 400 and so on,
        // so changes to them show up after a short delay.
        if (this._frameCounter % 200 == 0)
        {
            this.UpdateAiSettings();
        }

        this._mainAi.Update();
    }

    private void UpdateAiSettings()
    {
        AiSettings.Instance.DrawPerception = this.drawPerception;
        AiSettings.Instance.ShowDebugInfo = this.showDebugInfo;
    }

    public void RegisterUnit(IgUnit unit)
    {
        if (this._locator == null)
        {
            return;
        }
        
        this._locator.FindService<IAiApi>().RegisterUnit(unit);
    }
    
    public void AddUnitToAiTeam(IgUnit unit)
    {
        this._locator.FindService<IAiApi>().AddUnitToAiTeam(unit);
    }

    public void RemoveUnitFromAiTeam(IgUnit unit)
    {
        // MainAi is told about the removal before the API drops the unit from the AI team.
        this._mainAi.OnRemoveUnit(unit);
        this._locator.FindService<IAiApi>().RemoveUnitFromAiTeam(unit);
    }

    public void RemoveUnit(IgUnit unit)
    {
        if (this._locator == null)
        {
            return;
        }
        
        // MainAi is notified first, then the team membership is removed if present, and the unit
        // leaves the unit collection last.
        this._mainAi.OnRemoveUnit(unit);

        if (this.UnitInAiTeam(unit))
        {
            this._locator.FindService<IAiApi>().RemoveUnitFromAiTeam(unit);
        }

        this._locator.FindService<IUnitCollection>().RemoveUnit(unit);
    }

    public bool UnitInAiTeam(IgUnit unit)
    {
        return this._locator.FindService<IAiApi>().UnitInAiTeam(unit);
    }

    public void IncludeUnitIntoSquad(IgUnit unit)
    {
        this._locator.FindService<IAiApi>().AddUnitToSquad(unit);
    }

    public void ExcludeUnitFromAnySquad(IgUnit unit)
    {
        this._locator.FindService<IAiApi>().RemoveUnitFromSquad(unit);
    }

    public void AssignRouteToSquad(string squad, IgPatrolRoute route)
    {
        this._locator.FindService<IAiApi>().AssignRouteToSquad(squad, route);
    }

    public void OnUnitChangeSide(IgUnit unit, IgUnit.Side newSide)
    {
        // unit.side still holds the old side here, and only that old side picks the branch: a unit
        // leaving the AI team is removed, and any other unit is added.
        if (unit.side == newSide)
        {
            return;
        }

        if (unit.side == AiSettings.Instance.AiTeam)
        {
            this.RemoveUnitFromAiTeam(unit);
        }
        else
        {
            this.AddUnitToAiTeam(unit);
        }
    }
    
    public global::LORROTEC.FendeTia.AI.Units.IUnit GetUnitByIgUnit(IgUnit unit)
    {
        // Returns null before the locator is built, the same as the other query methods below.
        if (this._locator == null)
        {
            return null;
        }
        
        return this._locator.FindService<IAiApi>().GetUnitByIgUnit(unit);
    }
    
    public IUnitAi GetUnitAIByIgUnit(IgUnit unit)
    {
        if (this._locator == null)
        {
            return null;
        }
        
        return this._locator.FindService<IAiApi>().GetUnitAIByIgUnit(unit);
    }

    public IgUnit[] GetEnemiesThatSeeUnit(IgUnit target)
    {
        if (this._locator == null)
        {
            return null;
        }
        
        return this._locator.FindService<IAiApi>().GetEnemiesThatSeeUnit(target);
    }

    public global::LORROTEC.FendeTia.AI.Units.IUnit[] getAllUnits()
    {
        if (this._locator == null)
        {
            return null;
        }
        
        return this._locator.FindService<IAiApi>().getAllUnits();
    }

    public global::LORROTEC.FendeTia.AI.Units.IUnit[] getUnitsBySide(IgUnit.Side side)
    {
        if (this._locator == null)
        {
            return null;
        }
        
        return this._locator.FindService<IAiApi>().getUnitsBySide(side);
    }

    public void SwitchUnitBehavior(IgUnit unit, BehaviourType behaviourType)
    {
        if (this._locator == null)
        {
            return;
        }
        
        // Each missing piece (locator, unit AI, factory or created behaviour) ends the call with
        // no change, and only a behaviour that was fully created replaces the unit's current one.
        IUnitAi aiUnit = this.GetUnitAIByIgUnit(unit);

        if (aiUnit == null)
        {
            return;
        }

        IBehaviourFactory behaviourFactory = this._locator.FindService<IBehaviourFactory>();
        if (behaviourFactory == null)
        {
            return;
        }
        
        IBehaviour behaviour = behaviourFactory.CreateBehaviourByType(behaviourType);

        if (behaviour == null)
        {
            return;
        }

        aiUnit.ChangeBehaviour(behaviour);
    }
}
