/*
 * Runs one tactical mission as a scene-wide singleton. Awake wires the shared subsystems and
 * builds the movement and visibility graphs. Start runs PreInitMission, which leads through
 * difficulty selection to InitMission and, once the loading screen is dismissed, to the mission
 * script's start. A requested state in newGameState is applied once per frame by Update, which
 * runs PreCombat on INIT to COMBAT and PostCombat or Surrender on a finishing state. Turns
 * alternate through OnNextTurn and StartTurn, and each player turn autosaves through
 * LevelSerializer into prefs. On load, OnDeserialized rebuilds runtime state from the store fields
 * and AfterDeserialized hands control back.
 */
#define ENABLE_LOG

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LORROTEC.FendeTia.AI;
using LORROTEC.FendeTia.AI.Units;
using LevelSerialization;

/// <summary>
/// Fields marked Serialize, including the store* snapshot, make up the mission state kept in a
/// save; fields marked DoNotSerialize are rebuilt in Awake, Start or OnDeserialized.
/// </summary>
[SaveGameCoroutineSerialize]
public class BrideRia : IgSingletonMonoBehaviour<BrideRia>
{
    /// <summary>
    /// Mission payout built up in three stages: DropLoot adds lootMoney and lootChest during
    /// combat, CalculateReward sets bonusMoney, modFactor, rating and the special reward, and
    /// ApplyReward pays it out and fills specMoney and place.
    /// </summary>
    [SaveGameSerialize]
    public struct Reward
    {
        public int               lootMoney;
        public int               bonusMoney;
        public int               rating;
        /// <summary>
        /// Percentage applied to subtotalMoney by modMoney; it is negative when the outcome takes
        /// money away.
        /// </summary>
        public float             modFactor;
        public string            lootChest;
        /// <summary>
        /// Profile loot slot that received lootChest, or -1 when there was no chest or no free
        /// slot.
        /// </summary>
        public int               place;

        /// <summary>
        /// Extra coins from a special reward; ApplyReward sets this only after paying totalMoney,
        /// and totalMoney adds it without scaling by modFactor.
        /// </summary>
        public int               specMoney;
        /// <summary>
        /// Special reward key: "coins", "coins_special", "gems", or otherwise a shop item id handed
        /// to the profile.
        /// </summary>
        public string            sreward;
        /// <summary>
        /// Mission hint set on the profile once the special reward is granted, so
        /// CalculateExtraReward will not offer it again for that mission; NONE skips marking.
        /// </summary>
        public IgPlayerProfile.MissionHint  srewardFlag;
        
        public int subtotalMoney { get { return lootMoney + bonusMoney; } }
        /// <summary>
        /// The percentage of the subtotal goes through IgMath.RoundInt with 100, then is capped so
        /// it never removes more than the subtotal: subtotal 1000 with modFactor -150 gives -1500,
        /// which is clamped to -1000, so subtotal plus modMoney stays at or above zero.
        /// </summary>
        public int modMoney { get { return Mathf.Max(IgMath.RoundInt(subtotalMoney * modFactor / 100.0f, 100), -subtotalMoney); } }
        /// <summary>
        /// Example: loot 600 + bonus 400 = 1000, modFactor 20 gives modMoney 200, and specMoney 500
        /// brings the total to 1700.
        /// </summary>
        public int totalMoney { get { return subtotalMoney + modMoney + specMoney; } }
    };
    
    /// <summary>
    /// Used as the mission_uuid tag on statistics events; yields an empty string when no instance
    /// exists.
    /// </summary>
    public static string GameUUID()
    {
        return isInstantiated ? i.gameUUID : string.Empty;
    }

    [Serialize]
    private string gameUUID;
    
    /// <summary>
    /// Current applied state. Outside Awake, InitMission and OnDeserialized, only Update changes
    /// it, by copying newGameState.
    /// </summary>
    [DoNotSerialize]
    public BrideRiaState gameState { get; private set; }

    /// <summary>
    /// Requested state. StartCombat and StopCombat write it, and Update applies it on the next
    /// unpaused frame, so every transition reaction runs from one place.
    /// </summary>
    [DoNotSerialize]
    BrideRiaState         newGameState;
    
    [HideInInspector][DoNotSerialize]
    public IgGrid       grid;

    [HideInInspector][DoNotSerialize]
    public IgGraph      graph;
    
    [HideInInspector][DoNotSerialize]
    public IgGraph      visibility;

    [HideInInspector][DoNotSerialize]
    public Camera       mainCamera;

    [HideInInspector][DoNotSerialize]
    public IgCombat     combat;

    [DoNotSerialize]
    public bool debugAI;
    [DoNotSerialize]
    public bool debugGrid;
    [DoNotSerialize]
    public bool debugGraph;
    [DoNotSerialize]
    public bool debugScript;

    [HideInInspector][DoNotSerialize]
    public IgCombatUI   CombatUI;

    [DoNotSerialize]
    public IgUnit       selectedAllyUnit;
    [DoNotSerialize]
    public IgUnit       selectedEnemyUnit;

    /// <summary>
    /// One limit per IgUnit.Class value, sized from the enum's value count.
    /// </summary>
    [SerializeField][Serialize]
    public int[]        enemyLimits = new int[IgUtils.EnumValuesCount<IgUnit.Class>()];

    /// <summary>
    /// Lock that holds blockers added with += and removed with -=; it reads as true while any
    /// blocker remains, and its change event drives _OnPause.
    /// </summary>
    [DoNotSerialize]
    public IgLocker     pause = new IgLocker();

    [DoNotSerialize]
    public IgLocker     pauseByMission = new IgLocker();
    
    [Serialize]
    public IgMissionParameters missionParams { get; private set; }

    /// <summary>
    /// Also true whenever the state is not COMBAT, so INIT and the finishing states count as
    /// paused.
    /// </summary>
    public bool isPaused { get { return pause || pauseByMission || gameState != BrideRiaState.COMBAT; } }

    /// <summary>
    /// Set by OnNextTurn and cleared in NextTurnImpl after combat.NextTurn, so a second end-turn
    /// request in between is ignored and saving is refused.
    /// </summary>
    [DoNotSerialize]
    public bool          awaitTurnEnd { get; private set; }

    /// <summary>
    /// True while StartTurnImpl runs; _IsIdle with canSaveMission rejects saving during this
    /// window.
    /// </summary>
    [DoNotSerialize]
    bool                processStartTurn;

    [Serialize]
    public Reward        reward;

    /// <summary>
    /// Pending autosave request; Update retries SaveMission every frame until CanSaveGame allows it
    /// and the save succeeds.
    /// </summary>
    [DoNotSerialize]
    public bool         needSaveMission { get; private set; }
    
    /// <summary>
    /// While this lock holds any blocker, _IsIdle with canSaveMission reports busy, which blocks
    /// saving.
    /// </summary>
    [DoNotSerialize]
    public IgLocker     lockSaveMission = new IgLocker();

    /// <summary>
    /// True from the moment StopCombat accepts a finishing state until PostCombat ends; during it
    /// StopCombat only accepts a late DEFEAT.
    /// </summary>
    [DoNotSerialize]
    public bool         postCombatDelay { get; private set; }
    
    /// <summary>
    /// Snapshot written by PrepareToSaveGame just before serialization and read back by
    /// OnDeserialized and AfterDeserialized.
    /// </summary>
    [Serialize]
    IgCamera.State      storeCameraState;
    /// <summary>
    /// Binary profile saved with the mission, so a continued game restores the profile as it was at
    /// save time; it is cleared after loading.
    /// </summary>
    [Serialize]
    byte[]              storeProfile;
    /// <summary>
    /// Chooses which profile OnDeserialized switches to before loading storeProfile.
    /// </summary>
    [Serialize]
    bool                storedTutorialProfile;
    [Serialize]
    IgStats             storeStatistics;
    [Serialize]
    IgChallengesManager storeChallenges;
    [Serialize]
    IgUnit              storeUnitInFocus;
    /// <summary>
    /// Mission ident stored in place of the mission object; OnDeserialized looks it up again in
    /// IgDatabase.
    /// </summary>
    [Serialize]
    string              storeMissionId;
    /// <summary>
    /// True for the turn-start autosave; on load the camera then looks at the active ally before
    /// handing control to the user.
    /// </summary>
    [Serialize]
    bool                storeOnStartTurn;
    /// <summary>
    /// Kept here so AfterDeserialized can redraw the boss attack cells after a load.
    /// </summary>
    [Serialize]
    int[]               bossAttackCells;

    /// <summary>
    /// When set, ExitToMissionsList sends the player to the first mission of the MEX pack instead
    /// of the normal flow.
    /// </summary>
    [HideInInspector][Serialize]
    public bool         isFirstTutorialGame;
    
    [DoNotSerialize]
    IgMissionScript     missionScript;

    /// <summary>
    /// False when there is no instance, no parameters or no mission, so callers need no null
    /// checks.
    /// </summary>
    public static bool isTutorialMode
    {
        get
        {
            if ( !isInstantiated ) { return false; }
            IgMissionParameters params_ = i.missionParams;
            if ( params_ == null )      { return false; }
            if ( params_.mission == null ) { return false; }
            return params_.mission.isTutorial;
        }
    }

    /// <summary>
    /// Per-cell offsets read by GetLootOffset, which returns 0 for cells never set.
    /// </summary>
    [HideInInspector][DoNotSerialize]
    readonly Dictionary<IgCoord, float>   lootOffsets = new Dictionary<IgCoord, float>();

    /// <summary>
    /// Schedules IsIdleWatchdog after 5 seconds to turn on idle tracing if the wait drags on, and
    /// returns a yield object that ends when everything is idle or after 10 seconds.
    /// </summary>
    public CoroutineReturn WaitUnitsIdle()
    {
        Debug.Log("WaitUnitsIdle");
        Invoke("IsIdleWatchdog", 5.0f);
        return new _WaitUnitsIdle(10.0f);
    }
    
    /// <summary>
    /// Yield object that polls IsIdle each time finished is read and latches once done.
    /// </summary>
    class _WaitUnitsIdle : CoroutineReturn
    {
        float _time;
        bool  _finished;

        public _WaitUnitsIdle(float _timeout)
        {
            _finished   = false;
            // Absolute deadline: starting at Time.time 12 with a 10-second timeout, the wait ends
            // at the latest once Time.time passes 22.
            _time       = Time.time + _timeout;
        }
        
        /// <summary>
        /// With this constructor _time stays 0, so the wait ends once Time.time is past zero.
        /// </summary>
        public _WaitUnitsIdle() { }

        public override bool finished
        {
            get
            {
                if ( !_finished )
                {
                    // Also ends when the singleton is gone, so a coroutine waiting on it is not
                    // left hanging after the mission object is destroyed.
                    _finished = !isInstantiated || i.IsIdle(false, false) || Time.time > _time;
					if (_finished)
					{
			            // Stops the watchdog chain started by WaitUnitsIdle; any other pending
			            // IsIdleWatchdog invoke is cancelled as well.
			            i.CancelInvoke("IsIdleWatchdog");
					}
                }
                return _finished;
            }
            // The setter ignores assignments, so only polling changes the result.
            set {}
        }
    }
    
    /// <summary>
    /// Turns tracing on and re-arms itself every second. IsIdle clears traceIsIdle after each call,
    /// so each tick logs the reason for at most one IsIdle call.
    /// </summary>
    void IsIdleWatchdog()
    {
        traceIsIdle = true;
        BrideRia.i.Invoke("IsIdleWatchdog", 1.0f);
    }

	/// <summary>
	/// When true, the next _IsIdle call logs which check reported busy.
	/// </summary>
	public static bool traceIsIdle = false;

    /// <summary>
    /// Does nothing and returns false when the base singleton Awake refuses this instance.
    /// Otherwise the order matters: the graphs need the grid, and the default mission script must
    /// exist before Start and PreInitMission use it.
    /// </summary>
    public override bool Awake()
    {
        if ( !base.Awake() ) { return false; }
        
        IgDebug.Timer("mission").Checkpoint("Awake");
        
        // Only logs; without StoreInformation the mission still runs.
        if ( this.GetComponent<StoreInformation>() == null )
        {
            Debug.LogError( "IgCombat \"" + this.gameObject.name + "\" don't have component StoreInformation" );
        }

        IgPlatform.Init();
        
        Physics.gravity = new Vector3( 0.0f, -9.8f, 0.0f );
        
        CombatUI        = IgPrefabRef.FindChild(this.gameObject, "CombatUI").GetComponent<IgCombatUI>();

        // Pause changes reach the mission script through _OnPause, which may force the flag to
        // true.
        pause.onChange += _OnPause;

        // Every fired BrideRiaEvent is dispatched back onto this component; OnDestroy removes the
        // handler.
        BrideRiaEvent.AddHandler(_OnDispatchGameEvent);

        grid        = IgGrid.instance;
        graph       = new IgGraph();
        visibility  = new IgGraph();
        combat      = IgCombat.instance;
        
        reward           = new Reward();
        // A null lootChest tells DropLoot that no chest has dropped yet this mission.
        reward.lootChest = null;

        shadowmap.shadowFactor = 1.0f;

        // Without a grid both graphs stay empty as constructed.
        if ( grid != null )
        {
            graph.BuildMovementGraph(grid);
            visibility.BuildVisibilityGraph(grid);
        }
        
        // When the scene has no mission script, a default one is created on a new object named
        // "_mission_". Its StoreInformation, if present, is set to list only that component.
        missionScript = FindObjectOfType( typeof(IgMissionScript) ) as IgMissionScript;
        if ( missionScript == null )
        {
            GameObject go   = new GameObject();
            missionScript   = go.AddComponent<IgMissionScriptDefault>();
            StoreInformation storeInfo = missionScript.GetComponent<StoreInformation>();
            if ( storeInfo != null )
            {
                storeInfo.StoreAllComponents = false;
                storeInfo.AddComponent( typeof(IgMissionScriptDefault) );
            }
            go.name = "_mission_";
        }
        
        postCombatDelay = false;

        // Starts below INIT, so Update does nothing until InitMission or OnDeserialized sets a
        // state.
        newGameState    = default(BrideRiaState);
        gameState       = newGameState;
        
        // Overlay visibility pauses the game through OnOverlayPause; OnDestroy unsubscribes.
        IgSteam.i.OnShowOverlay += OnOverlayPause;

        return true;
    }
    
    /// <summary>
    /// PreInitMission is skipped while a save is being deserialized, because OnDeserialized
    /// rebuilds the state in that case.
    /// </summary>
    void Start()
    {
        mainCamera = Camera.main;
        
        if (!LevelSerializer.IsDeserializing)
        {
            StartCoroutine(PreInitMission());
        }
        
        // Tips are set only when not deserializing, FetchMissionParameters returns false and the
        // loading UI exists; the && chain also skips the fetch itself during deserialization.
        if( !LevelSerializer.IsDeserializing && !IgMissionLoader.FetchMissionParameters(this) && IgLoadingUI.isInstantiated )
        {
            IgLoadingUI.i.SetTips(BrideRiaTips.GetTipsForStartMission(this.missionParams));
        }
		
        // A new id on every Start, used to tag this mission's statistics events.
        gameUUID = IgUtils.MakeUUID();
        Debug.Log("Game UUID: " + gameUUID);

        IgAudioManager.i.EnableSfxSounds();

		IgAudioManager.i.Start ();
    }
    
    void _OnDispatchGameEvent(BrideRiaEvent e)
    {
        BrideRiaEvent.Dispatch(this, e);
    }

    /// <summary>
    /// Waits two frames before touching other systems, then initializes combat, AI, stats,
    /// challenges and UI with input and HUD hidden. It ends by showing the loading screen's choice;
    /// InitMission runs from that callback and StartMission when the screen is dismissed.
    /// </summary>
    IEnumerator PreInitMission()
    {
        if (LevelSerializer.IsDeserializing)
        {
            yield break;
        }

        yield return null;
        yield return null;
    
        IgDebug.Timer("mission").Checkpoint("PreInit");
    
        // Set to IgMissionDifficultyLim.max until InitMission overwrites it with the selected
        // difficulty.
        missionParams.difficulty = IgMissionDifficultyLim.max;
    
        missionScript.Exec("OnMissionInit");
    
        // combat.OnStart receives a null ident when there is no mission.
        combat.OnStart(missionParams.mission != null ? missionParams.mission.ident : null);
        IgAi.instance.OnStart();
        IgInput.i.Disable(this);
        IgStats.i.OnStartMission();
    
        IgChallengesManager.i.UpdateProfileChallengesList();
        IgChallengesManager.i.OnStartMission();

        IgAchievementsManager.i.OnStartMission();

        CombatUI.InitHandlers();

        CombatUI.HideMainPanel(this);
        CombatUI.HideUnitHUD(this);
        CombatUI.Notification.Disable(this);

        yield return null;
        yield return null;
    
        IgDebug.Timer("mission").Checkpoint("TapToContinue");

        // Tutorials skip difficulty selection and always use EASY. Both branches add StartMission
        // to onDismissed, so the mission script's start runs only after the loading screen closes.
        if ( isTutorialMode )
        {
            IgLoadingUI.instance.ShowTapToContinue( () => InitMission(IgMissionDifficulty.EASY) );
            IgLoadingUI.i.onDismissed += () => StartMission();
        }
        else
        {
            IgLoadingUI.i.ShowDifficultySelection( missionParams, (IgMissionDifficulty diff) => InitMission(diff) );
            IgLoadingUI.i.onDismissed += () => StartMission();
        }
    }

    /// <summary>
    /// Sets the difficulty everywhere it is read, announces the mission start, picks default
    /// selections and points the camera. It ignores calls while deserializing.
    /// </summary>
    public void InitMission(IgMissionDifficulty difficulty)
    {
        if (LevelSerializer.IsDeserializing)
        {
            return;
        }
        
        // Both fields are set together, so Update sees no transition; the next change comes from
        // StartCombat.
        newGameState            = BrideRiaState.INIT;
        gameState               = newGameState;
        
        missionParams.difficulty = difficulty;
        LORROTEC.FendeTia.Ai.AiSettings.Instance.Difficulty = difficulty;
        Debug.Log("Mission difficulty: " + missionParams.difficulty);
        
        combat.SetDifficulty(difficulty);
        
        if ( missionParams.mission != null )
        {
            Debug.Log( "Start mission: " + missionParams.mission.ident + " variant: " + missionParams.mission.missionVariant + " difficulty: " + missionParams.difficulty );
            BrideRiaEvent.Fire(new BrideRiaEvent.MissionStart
            {
                mission = missionParams.mission, 
                difficulty = missionParams.difficulty,
                team = IgCombat.instance.playerTeam
            });
        }

        // Keeps an existing ally selection while it is still an ally; otherwise it takes the first
        // alive Team1 unit marked for the player team, or null if there is none.
        if(selectedAllyUnit == null || !combat.IsAlly(selectedAllyUnit))
        {
            selectedAllyUnit = Array.Find(IgUnit.units, (arg) => arg.alive && arg.includeToPlayerTeam == true && arg.side == IgUnit.Side.Team1);
        }

        if (selectedEnemyUnit == null || !(combat.IsEnemy(selectedEnemyUnit)))
        {
            // Takes the first alive Team2 unit when the current enemy selection is missing or no
            // longer an enemy; with no alive enemies the old value stays.
            if (IgUnit.FindAliveUnits(IgUnit.Side.Team2).Length > 0)
            {
                selectedEnemyUnit = IgUnit.FindAliveUnits(IgUnit.Side.Team2)[0];
            }
        }

        IgCamera.instance.ResetState();
        IgCamera.instance.StopThreads();

        // A camera task supplied by the mission script takes precedence; with neither a task nor
        // an ally the camera is left reset.
        if ( missionScript.missionStartCameraTask != null )
        {
            IgCamera.Script(missionScript.missionStartCameraTask);
        }
        else if ( selectedAllyUnit != null )
        {
            IgCamera.Script(new IgCameraLookAt((object)selectedAllyUnit));
        }

		// Music starts only if nothing is playing, using the mission's sound type or the generic
		// mission type when there is no mission.
		if(IgAudioManager.instance.isPlaying == false)
		{
			if(missionParams.mission == null)
			{
				IgAudioManager.instance.Play(IgAudioManager.TypeSound.Mission);
			}
			else
			{
				IgAudioManager.instance.Play(missionParams.mission.sound_type);
			}
		}
    }

    public void StartMission()
    {
        missionScript.Exec( "OnMissionStart" );
    }
    
    /// <summary>
    /// Only requests COMBAT; Update runs PreCombat on the INIT to COMBAT change on the next
    /// unpaused frame.
    /// </summary>
    public void StartCombat()
    {
        newGameState    = BrideRiaState.COMBAT;
    }

    /// <summary>
    /// Initializes the selected units, refreshes both graphs so the first turn sees current
    /// blocking, shows the combat UI, marks the mission as played, applies secret skills and
    /// finally starts the first turn.
    /// </summary>
    void PreCombat()
    {
        if ( selectedAllyUnit != null && combat.IsAlly(selectedAllyUnit) )
        {
            combat.InitAlly(selectedAllyUnit);
        }
        
        if ( selectedEnemyUnit != null && combat.IsEnemy(selectedEnemyUnit) )
        {
            combat.InitEnemy(selectedEnemyUnit);
        }

        UpdateMovementGraph();
        UpdateVisibilityGraph();

        CombatUI.ShowMainPanel(this);
        CombatUI.Notification.Enable(this);

        if (missionParams.mission != null)
        {
            IgPlayerProfile.i.SetMissionPlayed(missionParams.mission.ident);
        }
        
        SecretSkills();

        StartTurn();
    }

    /// <summary>
    /// Gives each Team2 unit, alive or dead, every skill listed in BrideRiaOptions.secretSkills. It
    /// skips tutorials, missing options and empty lists; with 3 enemies and 2 skills that is up to
    /// 6 UseSkill calls, and skills that cannot be created are skipped.
    /// </summary>
    void SecretSkills()
    {
        if (isTutorialMode) { return; }

        if (!BrideRiaOptions.isInstantiated  || 
            BrideRiaOptions.instance.secretSkills == null ||
            BrideRiaOptions.instance.secretSkills.Length == 0)
        {   return; }
        
        IgUnit[] enemyUnits = IgUnit.FindUnits( IgUnit.Side.Team2 );
        if (enemyUnits == null) { return; }

        var secretSkills = BrideRiaOptions.instance.secretSkills;
        
        for (int i = 0; i < enemyUnits.Length; i++)
        {
            for( int j=0; j<secretSkills.Length; ++j )
            {
                IgSkill skill = IgSkill.CreateSkill( IgDatabase.i.FindSkill(secretSkills[j]), IgSkill.Type.Other, null, enemyUnits[i] );

                if (skill != null)
                {
                    IgUnitParams.UpdateSkill( skill, null, null );
                    IgCombat.i.UseSkill(skill, enemyUnits[i], false);
                }
            }
        }
    }

    /// <summary>
    /// VICTORY, DEFEAT and SURRENDER are the only states that end a mission.
    /// </summary>
    static bool IsFinishGameState(BrideRiaState state)
    {
        switch ( state )
        {
            case BrideRiaState.VICTORY:
            case BrideRiaState.DEFEAT:
            case BrideRiaState.SURRENDER:
              return true;

            default:
              return false;
        }
    }

    /// <summary>
    /// Returns whether the requested state was accepted. Outside the post-combat delay, only a
    /// finishing state requested during INIT or COMBAT is accepted; it hides the UI, disables input
    /// and switches and starts the delay. During the delay only DEFEAT is accepted, and only if it
    /// is neither current nor pending, so a VICTORY requested then returns false.
    /// </summary>
    public bool StopCombat(BrideRiaState state)
    {
        Debug.Log( "BrideRia.StopCombat( " + state + " )" );
        if ( postCombatDelay )
        {
            if ( state == BrideRiaState.DEFEAT && gameState != BrideRiaState.DEFEAT && newGameState != BrideRiaState.DEFEAT )
            {
                newGameState = state;
                return true;
            }

            return false;
        }

        switch ( gameState )
        {

            case BrideRiaState.INIT:
            case BrideRiaState.COMBAT:
                if ( IsFinishGameState(state) )
                {
                    CombatUI.HideMainPanel(this);
                    CombatUI.HideUnitHUD(this);
                    IgInput.instance.Disable(this);
                    
                    // Adds this object to the lock on switches; OnDestroy removes it.
                    IgSwitch.disableSwitches += this;

                    newGameState = state;
                    postCombatDelay = true;
                    
                    return true;
                }
                return false;

            default:
                return false;
        }
    }

    /// <summary>
    /// Wraps up a finished mission in a fixed order: end event, challenge and achievement hooks,
    /// reward calculation, profile commit, clearing the continue save, statistics, then burying
    /// bodies between two idle waits. It clears postCombatDelay last, so StopCombat keeps rejecting
    /// most requests until all of this is done.
    /// </summary>
    IEnumerator PostCombat()
    {
        Debug.Log( "BrideRia.PostCombat()" );

        IgPlayerProfile.i.SwitchToMain();

        // All Team2 units, dead or alive, against those still alive; both feed the end event and
        // the survivor percentage.
        int enemies_count = IgUnit.FindUnits(IgUnit.Side.Team2).Length;
        int survivors_count = IgUnit.FindAliveUnits(IgUnit.Side.Team2).Length;
        

        if (missionParams.mission != null)
        {
            // team counts mission team entries that are non-null and have a stat id; results and
            // perfect are only queried on victory.
            BrideRiaEvent.Fire(new BrideRiaEvent.MissionEnd
            {
                mission         = missionParams.mission,
                difficulty      = missionParams.difficulty,
                missionResults  = gameState == BrideRiaState.VICTORY ? missionScript.GetMissionResults() : null,
                victory         = gameState == BrideRiaState.VICTORY,
                surrender       = gameState == BrideRiaState.SURRENDER,
                team            = missionParams.team.Where(x => x != null && !String.IsNullOrEmpty(x.statId)).Count(),
                enemies         = enemies_count,
                survivors       = survivors_count,
                boss            = IgUnit.units.Any(x => x.isMaxiBoss),
                perfect         = gameState == BrideRiaState.VICTORY ? missionScript.IsMissionPerfect() : false
            });
        }

        IgChallengesManager.i.OnEndMission();
        IgAchievementsManager.i.OnEndMission();

        // CalculateReward must run first, because ApplyReward inside CommitProfileChanges pays out
        // what it leaves in reward.
        CalculateReward(gameState);
        CommitProfileChanges();
        
        // A finished mission can no longer be continued from the autosave.
        ClearContinueGame();
        
        // The coins flag also accepts "coins_special", although ApplyReward has already renamed
        // that value to "coins" by this point.
        IgStatistics.MissionEnd( missionParams.mission, missionParams.difficulty, 
            reward.lootMoney, gameState == BrideRiaState.VICTORY && (reward.sreward == "coins" || reward.sreward == "coins_special" ) );
        if (missionParams.mission != null)
        {
            string status = gameState.ToString().ToLowerInvariant();
            int wounded = combat.playerTeam.Count(x => x.health < x.maxHealth);
            int dead = combat.playerTeam.Count(x => x.dead);
            IgStatistics.Event("Mission End", 
                               "mission", missionParams.mission.ident, 
                               "mission_uuid", GameUUID(), 
                               "status", status, 
                               "rating", ""+reward.rating, 
                               "dead", ""+dead, 
                               "wounded", ""+wounded,
                               "survivors", ""+ (enemies_count > 0 ? survivors_count * 100 / enemies_count : 0),
                               "time", ""+IgStats.i.mission.time.ToString("F0", System.Globalization.CultureInfo.InvariantCulture));
            
            IgStatistics.Event("Mission " + status, "mission", missionParams.mission.ident, "mission_uuid", GameUUID() );
        }

        // Burial starts only once every unit is idle, and the second wait lets the burials finish
        // before the delay ends.
        yield return WaitUnitsIdle();
        BuryAllDeadBodies();
        yield return WaitUnitsIdle();

        postCombatDelay = false;
    }
    
    /// <summary>
    /// Tutorials leave straight for the mission list without PostCombat or rewards; otherwise
    /// PostCombat finishes first and then the end screen is shown.
    /// </summary>
    IEnumerator Surrender()
    {
        IgPlayerProfile.i.SwitchToMain();
        if (isTutorialMode)
        {
            ExitToMissionsList();
        }
        else
        {
            yield return this.StartExtendedCoroutine(PostCombat());
            StopMission();
        }
    }
    
    /// <summary>
    /// Shows the end screen only in a finishing state.
    /// </summary>
    public void StopMission()
    {
        Debug.Log( "BrideRia.StopMission()" );
        if ( !IsFinishGameState(gameState) ) { return; }
        CombatUI.ShowMissionEnd();
    }

    /// <summary>
    /// After a surrender the mission script's end hook is skipped and the game goes back to the
    /// mission list.
    /// </summary>
    public void PostMission()
    {
        Debug.Log( "BrideRia.PostMission()" );
        if ( gameState != BrideRiaState.SURRENDER )
        {
            missionScript.Exec( "OnMissionEnd" );
        }
        else
        {
            instance.ExitToMissionsList();
        }
    }
    
    [DoNotSerialize]
    public event Action<IgUnit.Side> TurnEndEvent;
    [DoNotSerialize]
    public event Action TurnNextEvent;
    [DoNotSerialize]
    public event Action<IgUnit.Side> TurnStartEvent;
    [DoNotSerialize]
    public event Action NeedUpdatePath;
    [DoNotSerialize]
    public event Action ChangeWorldEvent;

    [DoNotSerialize]
    public event Action OneOfUnitsChangeEvent;
    
    /// <summary>
    /// Set by RestartMission and consumed by Update; a restart requested before COMBAT is dropped.
    /// </summary>
    [DoNotSerialize]
    bool  doRestart;
    
    /// <summary>
    /// Runs once per frame in this order: a pending restart, an autosave retry, then, unless
    /// paused, unit change notification and the application of newGameState. A pause therefore
    /// freezes state transitions but not a pending save.
    /// </summary>
    public void Update()
    {
        if (LevelSerializer.IsDeserializing)
        {
            return;
        }

        if (doRestart)
        {
            doRestart = false;
            // The enum's numeric order is relied on here: COMBAT and the states after it allow a
            // restart.
            if ((int)gameState >= (int)BrideRiaState.COMBAT)
            {
                DoRestartMission();
                return;
            }
        }

        if ((int) gameState < (int) BrideRiaState.INIT)
        {
            return;
        }
        
        // A pending save is retried before the pause check. CanSaveGame(false) also requires the
        // camera to be idle.
        if ( needSaveMission && CanSaveGame(false) )    { SaveMission(true, saveGameProperty); }

        if ( this.pause )                               { return; }
        
        if ( IgUnit.CheckOneOfUnitsChange() && OneOfUnitsChangeEvent != null )
        { OneOfUnitsChangeEvent(); }
        
        // The requested state is applied here; the reactions below run only when it differs from
        // the old one.
        BrideRiaState _gameState = gameState;
        gameState              = newGameState;
        if ( gameState != _gameState )
        {
            // After the copy both state fields match, so _OnPause forwards the real pause flag
            // except in SURRENDER, where it forces true.
            _OnPause( this.pause );
            
            // Only INIT to COMBAT runs PreCombat; a state restored directly as COMBAT never
            // reaches this branch.
            if ( _gameState == BrideRiaState.INIT && gameState == BrideRiaState.COMBAT )
            {
                PreCombat();
            }
            else if ( gameState == BrideRiaState.DEFEAT || gameState == BrideRiaState.VICTORY )
            {
                this.StartExtendedCoroutine(PostCombat());
            }
            else if ( gameState == BrideRiaState.SURRENDER )
            {
                this.StartExtendedCoroutine(Surrender());
            }
        }
    }

    /// <summary>
    /// Prefs key for the continue autosave; the debug save uses its own key.
    /// </summary>
    [DoNotSerialize]
    public const string saveGameProperty = "_SAVE_GAME_";
    
    /// <summary>
    /// Captures the camera, stats, challenges, profile, focused unit and mission id into the
    /// serialized fields. It returns false only when the profile cannot be written to binary.
    /// </summary>
    bool PrepareToSaveGame()
    {
        storeCameraState        = IgCamera.i.state;
        storeStatistics         = IgStats.i;
        storeChallenges         = IgChallengesManager.i;
        storedTutorialProfile   = IgPlayerProfile.i.IsTutorialProfile();
        storeProfile            = IgPlayerProfile.i.SaveBinary();
        storeUnitInFocus        = CombatUI.GetUnitInFocus();
        storeMissionId          = missionParams.mission != null ? missionParams.mission.ident : null;

        missionScript.PrepareToSaveGame();

        if( storeProfile == null )
        {   return false; }

        return true;
    }

    /// <summary>
    /// Pauses with this object as blocker until AfterDeserialized removes it. It restores the
    /// matching profile, reinitializes AI, input, challenges, UI and units, sets COMBAT directly so
    /// PreCombat does not run again, and restores the camera. It waits three frames before
    /// rebuilding the graphs and stats.
    /// </summary>
    IEnumerator OnDeserialized()
    {
        IgDebug.Timer("mission").Checkpoint("OnDeserialized Bgn");

        pause += this;

        // The profile must be switched first so that LoadBinary overwrites the right one.
        if( storedTutorialProfile )
            IgPlayerProfile.i.SwitchToTutorial();
        else
            IgPlayerProfile.i.SwitchToMain();

        IgPlayerProfile.i.LoadBinary(storeProfile);
        // The snapshot references are dropped once applied; the next save fills them again.
        storeProfile = null;
        
        storeStatistics = null;
        storeChallenges = null;

        shadowmap.UpdateGrid();
        
        IgAi.instance.OnStart();
        IgInput.i.Disable(this);
        IgChallengesManager.i.OnDeserialized();

        CombatUI.InitHandlers();

        CombatUI.HideMainPanel(this);
        CombatUI.HideUnitHUD(this);
        CombatUI.Notification.Disable(this);

        IgUnit.UpdateUnitsOnDeserialized();
        IgSkill.UpdateSkillsOnDeserialized();
        
        // Both fields are set together, so Update reacts to no transition after loading.
        newGameState        = BrideRiaState.COMBAT;
        gameState           = newGameState;
        
        IgCamera.instance.state  = storeCameraState;

        // For a turn-start save the camera looks at the active ally and then hands control to the
        // user; otherwise it goes straight to user control.
        if ( storeOnStartTurn && combat.activeAlly != null )
        {
            IgCamera cam = IgCamera.instance;
            cam.StopThreads().AddThread(new IgCameraLookAt((object)combat.activeAlly.gameObject), new IgCameraUserControl());
        }
        else
        {
            IgCamera.Script(new IgCameraUserControl());
        }

        // Resolves the stored ident again, giving null when there was none or it is no longer
        // found.
        missionParams.mission = IgDatabase.i.GetMissionByIdentificator(storeMissionId);
        if ( missionParams.mission != null )
        {
            Debug.Log( "Restored mission: " + missionParams.mission.ident + " variant: " + missionParams.mission.missionVariant + " difficulty: " + missionParams.difficulty );
        }

        if ( ChangeWorldEvent != null ) { ChangeWorldEvent(); }

        yield return null;
        yield return null;
        yield return null;

        UpdateMovementGraph();
        UpdateVisibilityGraph();
        
        IgStats.i.OnDeserialized( missionParams );

        IgDebug.Timer("mission").Checkpoint("OnDeserialized End");
    }
    
    /// <summary>
    /// Finishes a load once the loading screen is gone: releases the pause, re-enables the auto
    /// pull-in panels, restores focus and boss cells, and gives input back only when the player
    /// controls the current side.
    /// </summary>
    void AfterDeserialized()
    {
        pause -= this;
        
        // Removes the blockers added in OnFinishContinueGameLoad.
        IgCombatUI.i.TaskPanel.autoPullInDisabled -= this;
        IgCombatUI.i.CounterPanel.autoPullInDisabled -= this;
        
        CombatUI.ShowMainPanel(this);
        CombatUI.Notification.Enable(this);
        CombatUI.OnChangeActiveTargets();
        CombatUI.FocusOnUnit(storeUnitInFocus, false);

        IgSceneUI.i.SetBossAttackCells( bossAttackCells, graph );

        if ( combat.IsControledByPlayer(combat.side) )
        {
            IgInput.instance.Enable(this);
            CombatUI.ShowUnitHUD(this);
        }

		if(IgAudioManager.instance.isPlaying == false)
		{
			if(missionParams.mission == null)
			{
				IgAudioManager.instance.Play(IgAudioManager.TypeSound.Mission);
			}
			else
			{
				IgAudioManager.instance.Play(missionParams.mission.sound_type);
			}
		}
    }

    /// <summary>
    /// Reverses the subscriptions made in Awake and StopCombat and gives input back before the
    /// singleton is torn down.
    /// </summary>
    public override void OnDestroy()
    {
        IgChallengesManager.i.OnDestroyMission();
        BrideRiaEvent.RmHandler(_OnDispatchGameEvent);
        IgInput.instance.Enable(this);
        IgSwitch.disableSwitches -= this;

		// The overlay source may already be destroyed during teardown, so it is checked first.
		if (IgSteam.isInstantiated)
		{
			IgSteam.i.OnShowOverlay -= OnOverlayPause;
		}
        StopAllCoroutines();
        base.OnDestroy();
    }

    /// <summary>
    /// Pays the reward, records dead team members when resurrection is enabled, then saves the
    /// profile once at the end.
    /// </summary>
    public void CommitProfileChanges()
    {
        string mid = missionParams.mission == null ? string.Empty : missionParams.mission.ident;
        ApplyReward( gameState, mid );
        
        if ( IgPlayerProfile.isResurrectionEnabled )
        {
            foreach ( IgUnit unit in combat.playerTeam )
            {
                if ( unit.dead )
                { IgPlayerProfile.i.SetUnitDead( unit.statId ); }
            }
        }

        IgPlayerProfile.i.Save();
    }
    
    /// <summary>
    /// Mission variables are looked up through the mission ident, or an empty ident when there is
    /// no mission. Each call resets the mod factor, the bonus and the rating, but not the loot totals.
    /// </summary>
    public void CalculateReward(BrideRiaState state)
    {
        IgDatabase cfg              = IgDatabase.instance;
        var        gameVars         = cfg.GetGeneralVariables();
        var        missionVars      = cfg.GetMissionVariables( missionParams.mission != null ? missionParams.mission.ident : string.Empty );
        
        reward.modFactor            = 0.0f;
        reward.bonusMoney           = 0;
        reward.rating               = 0;

        if ( !isTutorialMode )
        {
            switch ( state )
            {
                case BrideRiaState.VICTORY:
                    
                    // Three stars need every team member at full health and the mission script's
                    // max-reward check; for a difficulty below zero the three-star rating still
                    // uses the two-star factor.
                    if ( combat.playerTeam.All(x => x.health == x.maxHealth) && missionScript.IsMaxReward() )
                    {
                        reward.modFactor    = ((int)missionParams.difficulty < 0) ? gameVars.reward_mod_twostar : gameVars.reward_mod_threestar;
                        reward.rating       = 3;
                    }
                    else if ( combat.playerTeam.All(x => x.alive) )
                    {
                        reward.modFactor    = gameVars.reward_mod_twostar;
                        reward.rating       = 2;
                    }
                    else
                    {
                        reward.modFactor    = gameVars.reward_mod_onestar;
                        reward.rating       = 1;
                    }

                    // Only the "coins" special reward is offered through CalculateExtraReward
                    // here, and only for difficulties from zero up.
                    string type             = "coins";
                    
                    // Difficulty tiers are chosen by numeric order: below 0 is casual, below
                    // NORMAL is easy, below HARD is normal, and the rest is hard, so NORMAL itself
                    // falls into the normal tier.
                    if ( (int)missionParams.difficulty < 0 )
                    { reward.bonusMoney = (int)missionVars.reward_bonus_casual; }
                    else if ( (int)missionParams.difficulty < (int)IgMissionDifficulty.NORMAL )
                    {
                        reward.bonusMoney = (int)missionVars.reward_bonus_easy;
                        CalculateExtraReward(type, IgPlayerProfile.MissionHint.PERFECT_EASY);
                    }
                    else if ( (int)missionParams.difficulty < (int)IgMissionDifficulty.HARD )
                    {
                        reward.bonusMoney = (int)missionVars.reward_bonus_normal;
                        CalculateExtraReward(type, IgPlayerProfile.MissionHint.PERFECT_NORMAL);
                    }
                    else {
                        reward.bonusMoney = (int)missionVars.reward_bonus_hard;
                        CalculateExtraReward(type, IgPlayerProfile.MissionHint.PERFECT_HARD);
                    }
                    
                    break;

                case BrideRiaState.DEFEAT:
                    reward.modFactor = gameVars.reward_mod_loose;
                    break;

                case BrideRiaState.SURRENDER:
                    reward.modFactor = gameVars.reward_mod_surrender;
                    break;

                default:
                    break;
            }
        }
        else
        if ( state == BrideRiaState.VICTORY && missionParams != null )
        {
            CalculateExtraRewardForutorial( missionParams.mission );
        }
    }

    /// <summary>
    /// Offers the special reward only for a three-star result in a non-tutorial mission whose hint
    /// flag is not yet set on the profile.
    /// </summary>
    void CalculateExtraReward(string type, IgPlayerProfile.MissionHint flag)
    {
        if (reward.rating >= 3 && missionParams.mission != null && !missionParams.mission.isTutorial 
            && !IgPlayerProfile.instance.GetMissionHint(missionParams.mission.ident, flag) )
        {
            reward.sreward = type;
            reward.srewardFlag = flag;
        }
    }

    /// <summary>
    /// Counts how many missions precede this one by following prev links: in a chain A, B, C,
    /// mission C has step 2. Step 1 and step 2 each give a fixed reward once, because the matching
    /// tutorial hint is set as soon as it is granted.
    /// </summary>
    void CalculateExtraRewardForutorial(IgDatabase.Mission mis)
    {
        if ( mis == null ) { return; }

        IgDatabase.Mission  m    = mis;
        int                 step = 0;

        while (m.prev != null)
        {
            m = m.prev;
            ++step;
        }

        if (step == 1 && !IgPlayerProfile.instance.GetHint( IgPlayerProfile.TutorialHint.SPECIAL_REWARD_TUTORIAL_A ))
        {
            reward.sreward      = "i_shootingbelt";
            reward.srewardFlag  = IgPlayerProfile.MissionHint.NONE;
            
            IgPlayerProfile.instance.SetHint( IgPlayerProfile.TutorialHint.SPECIAL_REWARD_TUTORIAL_A );
        }

        if (step == 2 && !IgPlayerProfile.instance.GetHint( IgPlayerProfile.TutorialHint.SPECIAL_REWARD_TUTORIAL_B ))
        {
            reward.sreward      = "coins_special";
            reward.srewardFlag  = IgPlayerProfile.MissionHint.NONE;

            IgPlayerProfile.instance.SetHint( IgPlayerProfile.TutorialHint.SPECIAL_REWARD_TUTORIAL_B );
        }
    }
    
    /// <summary>
    /// Pays totalMoney, puts the chest in the first free loot slot, and on victory grants the
    /// special reward and marks its hint. totalMoney is paid before specMoney is filled below, so
    /// the special coins are added only by their own call.
    /// </summary>
    public void ApplyReward(BrideRiaState state, string mid)
    {
        IgPlayerProfile profile  = IgPlayerProfile.instance;

        profile.AddMoney( reward.totalMoney );
        
        int lootCell = -1;

        if ( !string.IsNullOrEmpty(reward.lootChest) )
        {
            // Scans slots from 0 up to LOOT_CAP; with every slot taken, lootCell stays -1 and the
            // chest is not stored.
            for ( int i = 0; i < IgPlayerProfile.LOOT_CAP; i++ )
            {
                if ( string.IsNullOrEmpty(profile.loot(i)) )
                {
                    lootCell = i;
                    profile.SetLoot( lootCell, reward.lootChest );
                    break;
                }
            }
        }

        // The special reward is granted only on victory and only when sreward holds a value
        // according to IsValuable.
        if ( reward.sreward.IsValuable() && state == BrideRiaState.VICTORY )
        {
            switch ( reward.sreward )
            {
                case "gems":
                    profile.AddGems(1);
                    break;

                case "coins":
                    // The amount comes from the general variables and is kept in specMoney, so
                    // totalMoney includes it afterwards.
                    reward.specMoney = IgDatabase.instance.GetGeneralVariables().reward_mod_coins;
                    profile.AddMoney( reward.specMoney );
                    break;

                case "coins_special":
                    // Renamed to "coins" after granting, so later readers see the ordinary key;
                    // the amount is fixed in code and paid through AddMoneyMain.
                    reward.sreward = "coins";
                    reward.specMoney = 25000;
                    profile.AddMoneyMain( reward.specMoney );
                    break;

                default:
                    profile.AddShopItemToMainData( reward.sreward, 1 );
                    break;
            }

            if (reward.srewardFlag != IgPlayerProfile.MissionHint.NONE)
            { profile.SetMissionHint(mid, reward.srewardFlag ); }
        }

        // Recorded even when no chest was placed, as -1.
        reward.place = lootCell;
    }
    
    /// <summary>
    /// Draws a circle slightly above each unit that splash damage from the skill would reach; it
    /// does nothing without a skill or target.
    /// </summary>
    void HighlightSplashDamageTargets(IgSkill skill, IgUnit target, IgCoord cell, Color color, float radius)
    {
        if ( skill == null || target == null ) { return; }

        var damageUnits = combat.FindSplashDamageUnits( skill, target, cell );
        
        foreach (var unit in damageUnits)
        {
            Vector3 pos = unit.position + new Vector3(0.0f, 0.05f, 0.0f);
            IgDebugDraw.Circle(pos, radius, 16, color);
        }
    }
    
    /// <summary>
    /// Returns the first alive, non-hidden unit occupying the cell in IgUnit.units order, or null.
    /// </summary>
    public IgUnit FindUnitInCell(IgCoord cell)
    {
        foreach ( IgUnit unit in IgUnit.units )
        {
            if ( unit.alive && unit.OccupyCell(cell) && !CheckHideUnit(unit) )
            {
                return unit;
            }
        }
        return null;
    }

    /// <summary>
    /// Collects every dead unit in the cell, including hidden ones; the list is empty when there
    /// are none.
    /// </summary>
    public List<IgUnit> FindDeadUnitsInCell(IgCoord cell)
    {
        var result = new List<IgUnit>();
        
        foreach ( IgUnit unit in IgUnit.units )
        {
            if ( unit.dead && unit.OccupyCell(cell) )
            {
                result.Add( unit );
            }
        }
        
        return result;
    }
    
    /// <summary>
    /// Returns the first unit in the cell that can be resurrected now, or null.
    /// </summary>
    public IgUnit FindResurrectUnitInCell(IgCoord cell)
    {
        foreach ( IgUnit unit in IgUnit.units )
        {
            if ( unit.canResurrectNow && unit.OccupyCell(cell) )
            {
                return unit;
            }
        }
        return null;
    }

    /// <summary>
    /// Collects movement graph nodes to lock. Alive units block their zone cells or, without a
    /// zone, their own cell; blocked nodes from skills are optional, and disabled walkable nodes
    /// are always added. Cells with no node (-1) are skipped.
    /// </summary>
    public HashSet<int> MakeBlockedMovementNodes( bool units, bool skills )
    {
        HashSet<int> result = new HashSet<int>();
        if ( units )
        {
            foreach ( IgUnit unit in IgUnit.aliveUnits )
            {
                if ( unit.unitZone == null )
                {
                    int nodeIndex = graph.FindNodeIndexAt(unit.coord);
                    if ( nodeIndex != -1 && !result.Contains(nodeIndex) )
                    { result.Add(nodeIndex); }
                }
                else
                {
                    foreach ( var coord in unit.unitZone.cells )
                    {
                        int nodeIndex = graph.FindNodeIndexAt(coord);
                        if ( nodeIndex != -1 && !result.Contains(nodeIndex) )
                        { result.Add(nodeIndex); }
                    }
                }
            }
        }

        if ( skills )
        {
            foreach ( int index in combat.GetBlockedWalkableNodes() )
            {
                if ( !result.Contains(index) )
                { result.Add(index); }
            }
        }

        foreach ( int index in combat.GetDisabledWalkableNodes() )
        {
            if ( !result.Contains(index) )
            { result.Add(index); }
        }

        return result;
    }

    /// <summary>
    /// The lock delegate captures the set built now, so blocking goes stale until the next call;
    /// OnUnitDie and PreCombat call this after changes.
    /// </summary>
    public void UpdateMovementGraph()
    {
        HashSet<int> blockedNodes = MakeBlockedMovementNodes(true, true);
        
        graph.SetNodeLockDelegate(delegate(int nodeIndex)
        {
            return blockedNodes.Contains(nodeIndex);
        });

        if ( ChangeWorldEvent != null ) { ChangeWorldEvent(); }
    }
    
    public void UpdateVisibilityGraph()
    {
        // This delegate asks combat on every query, so visibility locks stay current without
        // rebuilding a set.
        visibility.SetNodeLockDelegate( combat.IsNodeVisibilityBlocked );
        
        if ( ChangeWorldEvent != null ) { ChangeWorldEvent(); }
    }

    /// <summary>
    /// Fence changes alter links between nodes, so both graphs are rebuilt from the grid before
    /// listeners are told.
    /// </summary>
    public void OnUpdateFences()
    {
        graph.SetNodeLinkLockDelegate( IgCombat.i.IsBlockedFenceWalkableNodes );
        graph.UpdateMovementGraph(grid);
        visibility.UpdateVisibilityGraph(grid);
        
        if ( ChangeWorldEvent != null ) { ChangeWorldEvent(); }
    }

    /// <summary>
    /// Among the units whose colliders the ray hits, the one nearest to the ray origin is
    /// returned. Units outside the game are only tried when no game unit matched.
    /// </summary>
    public IgUnit TraceUnit( Ray ray, bool alive=true )
    {
        IgUnit      result      = null;
        // Starting at positive infinity makes sure the first matching hit is always taken.
        float       distance    = float.PositiveInfinity;
        foreach ( IgUnit unit in IgUnit.units )
        {
            if( CheckHideUnit(unit) ) { continue; }
            RaycastHit hit;
            Collider collider       = unit.resources.bodyResources.GetComponent<Collider>();
            if ( collider && collider.Raycast( ray, out hit, Mathf.Infinity ) )
            {
                // Ranking uses the distance from the ray origin to the unit position, not to the
                // hit point.
                float currDistance  = Vector3.Distance(ray.origin, unit.position);
                // A hit counts only when the unit's alive state matches the request, so
                // alive=false picks corpses.
                if ( unit.alive == alive && currDistance < distance )
                {
                    result          = unit;
                    distance        = currDistance;
                }
            }
        }

        if ( result != null ) return result;
        
        // This loop runs only when no game unit matched, so distance is still infinite here and
        // any matching non-game unit can win.
        foreach ( IgUnit unit in IgUnit.nongameUnits )
        {
            if( CheckHideUnit(unit) ) { continue; }
            RaycastHit hit;
            Collider collider       = unit.resources.bodyResources.GetComponent<Collider>();
            if ( collider && collider.Raycast( ray, out hit, Mathf.Infinity ) )
            {
                float currDistance  = Vector3.Distance(ray.origin, unit.position);
                if ( unit.alive == alive && currDistance < distance )
                {
                    result          = unit;
                    distance        = currDistance;
                }
            }
        }
        
        return result;
    }

    /// <summary>
    /// Returns false for null or when no units are hidden; otherwise it checks membership by
    /// reference.
    /// </summary>
    public static bool CheckHideUnit(IgUnit unit)
    {
        if( unit == null ) { return false; }
        if( IgUnit.hidedUnits == null || IgUnit.hidedUnits.Length==0 ) { return false; }
        return Array.FindIndex( IgUnit.hidedUnits, obj => obj==unit ) != -1;
    }

    /// <summary>
    /// Stops the current ally's path first. When switching to another ally while the target enemy
    /// is still alive, both allies are marked modified and the target is kept. In every other case
    /// the target and active cell are cleared and listeners are asked to recompute the path.
    /// </summary>
    void OnNewAllySelect(IgUnit ally)
    {
        if ( combat.activeAlly != null && ally && combat.activeAlly )
        {
            combat.activeAlly.InterruptFollowPath();
        }
        
        if ( ally != null && ally != combat.activeAlly && combat.targetEnemy != null && combat.targetEnemy.alive )
        {
            if ( combat.activeAlly && combat.activeAlly.alive )
            {
                combat.activeAlly.Modified();
                ally.Modified();
            }
        }
        else
        {
            combat.targetEnemy = null;
            combat.activeCell  = -1;
            
            if ( NeedUpdatePath != null ) { NeedUpdatePath(); }
        }
    }
    
    /// <summary>
    /// Without a target enemy the active cell is reset and the path recomputed; a null selection
    /// marks the active ally as modified.
    /// </summary>
    public void OnNewEnemySelect(IgUnit enemy)
    {
        if ( combat.targetEnemy == null )
        {
            combat.activeCell = -1;
            
            if ( NeedUpdatePath != null ) { NeedUpdatePath(); }
        }
        
        if ( enemy == null && combat.activeAlly != null )
        {
            combat.activeAlly.Modified();
        }
    }
    
    /// <summary>
    /// Picking a cell drops the enemy target before the path is recomputed.
    /// </summary>
    public void OnNewCellSelect()
    {
        combat.targetEnemy = null;
        if ( NeedUpdatePath != null ) { NeedUpdatePath(); }
    }

    /// <summary>
    /// Handles a death in order: skill effects are removed, loot is dropped, selections are fixed,
    /// the movement graph is refreshed, and the camera may show a long death before the event
    /// fires. The killer is the skill owner, or null without a skill.
    /// </summary>
    public void OnUnitDie(IgUnit unit, IgSkill skill, IgUnit.DieReason reason)
    {
        IgUnit      killer  = skill != null ? skill.owner : null;
        bool        gunlayerTarget = unit.IsGunlayerTarget();

        combat.RemoveSkillEffectsFromUnit(unit);

        // Loot drops only for non-Team1 victims killed without a skill or by a Team1 skill owner,
        // unless tutorial hacks block it; without parameters EASY difficulty is used.
        if( unit.side != IgUnit.Side.Team1 && !IgTutorialHacks.blockLoot )
        {
            if ( skill == null || skill.owner.side == IgUnit.Side.Team1 )
            {
                DropLoot(unit, skill, missionParams != null ? missionParams.difficulty : IgMissionDifficulty.EASY, reason);
            }
        }

        if ( skill == null || skill.owner.side == IgCombat.i.allySide )
        {
            if ( combat.targetEnemy == unit )
            {
                OnNewEnemySelect(null);
                combat.targetEnemy = null;
            }
            else if ( combat.activeAlly == unit ) 
            {
                combat.activeCell  = -1;
            
                // When the active ally dies, the nearest playable unit of the current side is
                // selected after the death animation through SelectAllyDelayed.
                IgUnit target = combat.FindClosestUnit(IgUnit.FindPlayableUnits(combat.side), combat.activeAlly);
                
                if ( target != null )
                { this.StartExtendedCoroutine(SelectAllyDelayed(target, unit)); }
            }
        }

        UpdateMovementGraph();

        // For a long death the game pauses while the camera looks at the body until the dead
        // animation stops, waits one second and returns control; ResumeAfterCameraTask lifts the
        // pause when that wait ends.
        if ( unit.needLongDeath && skill != null && !skill.noLongDeath )
        {
            IgCameraWait        wait        = new IgCameraWait(1.0f);
            
            pause += this;
            IgCamera.instance.StopThreads().AddThread(
                new IgCameraLookAt((object)unit.gameObject),
                new IgCameraWaitEvent(() => !unit.animator.IsPlayingDead()),
                wait,
                new IgCameraUserControl());

            StartCoroutine(ResumeAfterCameraTask(wait));
        }

        BrideRiaEvent.Fire(new BrideRiaEvent.Death
        {
            victim          = unit,
            killer          = killer,
            mission         = missionParams != null ? missionParams.mission : null,
            skill           = skill,
            distance        = killer != null ? unit.coord.ManhattanDistance(killer.coord) : int.MaxValue,
            isGunlayerTarget= gunlayerTarget,
            reason          = reason
        });
    }

    /// <summary>
    /// Polls once per frame so the pause lasts exactly until the camera wait task reports finished.
    /// </summary>
    IEnumerator ResumeAfterCameraTask(IgCameraTask waitTask)
    {
        while( !waitTask.finished ) { yield return null; }
        pause -= this;
    }

    public void StartWaitingCoroutine(float time)
    {
        StartCoroutine(WaitingCoroutine(time));
    }

    /// <summary>
    /// Holds the pause lock for the given number of seconds.
    /// </summary>
    IEnumerator WaitingCoroutine(float time)
    {
        string blocker = string.Empty;
        pause += blocker;
        yield return new WaitForSeconds(time);
        pause -= blocker;
    }

    /// <summary>
    /// When the active ally changes side, the nearest remaining ally takes over; when the target
    /// enemy changes side, the target is cleared.
    /// </summary>
    public void OnUnitChangeSide(IgUnit unit, IgUnit.Side side)
    {
        IgCombat i = IgCombat.instance;

        if ( unit == i.activeAlly )
        {
            IgUnit closest = i.FindClosestUnit( i.FindAllies(unit), unit );
            OnNewAllySelect( closest );
            i.activeAlly = closest;
        }
        else if ( unit == i.targetEnemy )
        {
            OnNewEnemySelect(null);
            i.targetEnemy = null;
        }
    }

    /// <summary>
    /// Asks combat whether the attacker's primary skill can hit the target, with no fixed cell.
    /// </summary>
    public bool CanAttack(IgUnit attacker, IgUnit attackee)
    {
        return combat.CanUseSkill( attacker.parms.primary, attackee, IgCoord.invalid ) == IgCombat.CantUseSkill.Ok;
    }
    
    /// <summary>
    /// Lets only one delayed ally selection run at a time; _IsIdle reports busy while it is held.
    /// </summary>
    [DoNotSerialize]
    readonly IgRunningCoroutine runningCoroutineSelectAlly = new IgRunningCoroutine();
    
    /// <summary>
    /// Blocks tutorial ally and enemy selection while waiting for the die animation, when the clip
    /// exists, plus one more second, then selects the unit and restores the previous block flags.
    /// </summary>
    IEnumerator SelectAllyDelayed(IgUnit _unit, IgUnit _dead)
    {
        yield return runningCoroutineSelectAlly.Wait();
        using ( runningCoroutineSelectAlly.Lock() )
        {
            bool blockAllySelect = IgTutorialHacks.blockAllySelect;
            bool blockEnemySelect = IgTutorialHacks.blockEnemySelect;
            
            IgTutorialHacks.blockAllySelect  = true;
            IgTutorialHacks.blockEnemySelect = true;
            
            if ( _dead.body.animation.GetClip(IgUnitAnimator.a_die) != null )
            { yield return new WaitForAnimation(_dead.body.gameObject, IgUnitAnimator.a_die); }
            
            yield return new WaitForSeconds(1.0f);
            
            SelectAlly( _unit, true );

            IgTutorialHacks.blockAllySelect  = blockAllySelect;
            IgTutorialHacks.blockEnemySelect = blockEnemySelect;
        }
    }
    
    /// <summary>
    /// Ignores null or non-ally units. It clears the enemy target, switches the active ally and,
    /// unless turbo mode is on, either centers the camera on the unit or focuses on it before
    /// handing control back.
    /// </summary>
    public void SelectAlly( IgUnit _unit, bool _cameraCenter )
    {
        if ( _unit == null )    { return; }
        if ( !combat.IsAlly(_unit) ) { return; }
        
        combat.targetEnemy = null;

        OnNewAllySelect(_unit);
        combat.activeAlly = _unit;

        if ( !IgCombat.i.turboMode )
        {
            IgCameraTask    x   = null;
            if ( _cameraCenter )
            {
                x  = new IgCameraLookAt((object) _unit.gameObject);
            }
            else
            {
                x  = new IgCameraFocusOnUnit(_unit);
            }
            
            IgCamera cam = IgCamera.instance;
            cam.StopThreads().AddThread(x, new IgCameraUserControl());
        }
    }

    /// <summary>
    /// Locks input and hides the unit actions and arrows, tells listeners the current side's turn
    /// is ending, then lets NextTurnImpl advance once units are idle.
    /// </summary>
    public void OnNextTurn()
    {
        if ( awaitTurnEnd ) { return; }
        
        awaitTurnEnd = true;
        IgInput.instance.Disable(this);

        CombatUI.HideUnitActions(this);
        CombatUI.HideUnitArrows(this);
        if ( TurnEndEvent != null ) { TurnEndEvent(combat.side); }
        
        this.StartExtendedCoroutine(NextTurnImpl());
    }

    /// <summary>
    /// Waits for idle, settles drop objects, advances combat, clears awaitTurnEnd and hands the new
    /// turn to the mission script; StartTurn runs from there or elsewhere, not from this method.
    /// </summary>
    IEnumerator NextTurnImpl()
    {
        yield return WaitUnitsIdle();
        
        IgUnit.RemoveChekedDropObjects(combat.side);

        // On a human side every alive unit touches the drop objects in its cell before the turn
        // passes.
        if( !combat.IsAiTeam(combat.side) )
        {
            foreach( var unit in IgUnit.units.Where(x => x.alive) )
            {
                combat.ProcessDropObjectsContact(unit, unit.coord, false);
            }
        }

        combat.NextTurn();

        if ( TurnNextEvent != null ) { TurnNextEvent(); }
        awaitTurnEnd = false;

        BrideRiaEvent.Fire(new BrideRiaEvent.PreStartTurn
        {
            turn = combat.turn,
            side = combat.side
        });

        // Stops the warning started in StartTurnImpl for AI turns.
        CancelInvoke("AITurnWatchdog");
        missionScript.Exec( "OnTurnStart", combat.turn, combat.side );
    }

    /// <summary>
    /// Warns every 5 seconds while an AI turn runs unpaused; while paused it only checks again
    /// after 10 seconds.
    /// </summary>
    void AITurnWatchdog()
    {
        if ( !isPaused )
        {
            Debug.LogWarning( "AI Turn is too long!" );
            Invoke("AITurnWatchdog", 5.0f);
        }
        else
        {
            Invoke("AITurnWatchdog", 10.0f);
        }
    }

    /// <summary>
    /// processStartTurn is set before the coroutine starts, so saving is refused from this call on.
    /// </summary>
    public void StartTurn()
    {
        processStartTurn = true;
        StartCoroutine(StartTurnImpl());
    }
    
    /// <summary>
    /// On player turns, dead units count down first: a unit at 2 drops to 1 and shows a balloon,
    /// and at the next player turn it reaches 0, gets a blood spot and is buried with the camera on
    /// it. Units already at 0 are skipped. Then turn events fire and, for the player, the game
    /// autosaves, selects the active ally and enables input.
    /// </summary>
    public IEnumerator StartTurnImpl()
    {
        if (combat.IsControledByPlayer(combat.side))
        {
            IgUnit[] deadUnits = IgUnit.FindDeadUnits(combat.side);
            foreach ( IgUnit unit in deadUnits )
            {
                if ( unit.deathCountdown <= 0 )
                    continue;
            
                unit.deathCountdown--;
                if ( unit.deathCountdown == 0 )
                {
                    IgCamera cam = IgCamera.instance;
                    yield return cam.StopThreads().AddThread(new IgCameraLookAt((object)unit.gameObject));
    
                    unit.CreateBloodSpot(true);
                    yield return new WaitForSeconds(1.0f);
                    unit.BuryDeadBody(null, true);
                    while (!unit.isIdle) { yield return null; }
                }
                else
                {
                    IgCombatUI.i.ShowUnitBalloon( unit, new IgLocString(IgLocTag.TLP_DEAD_MAN_WHOOP) );
                }
            }
        }

        // In turbo mode the camera looks at the Team1 active ally during non-player turns, with a
        // short pause.
        if ( !combat.IsControledByPlayer(combat.side) && combat.turboMode )
        {
            IgCamera cam = IgCamera.instance;
            yield return cam.StopThreads().AddThread(new IgCameraLookAt((object)combat.ActiveAlly(IgUnit.Side.Team1)));
            yield return new WaitForSeconds(0.25f);
        }
        else
        {
            yield return null;
        }

        if ( combat.IsAiTeam(combat.side) )
        {
            // The watchdog first fires 30 seconds into an AI turn; NextTurnImpl cancels it.
            Invoke("AITurnWatchdog", 30);
        }

        BrideRiaEvent.Fire(new BrideRiaEvent.StartTurn
        {
            turn    = combat.turn,
            side    = combat.side
        });
        
        IgStats.i.OnStartTurn();

        if ( TurnStartEvent != null ) { TurnStartEvent(combat.side); }

        // Must be cleared before the autosave below, because _IsIdle rejects saving while it is
        // set.
        processStartTurn = false;
        
        if ( combat.IsControledByPlayer(combat.side) )
        {
            IgChallengesManager.i.FlushEvents();

            if ( gameState == BrideRiaState.COMBAT )
            {
                // The flag is set before the attempt, so if SaveMission refuses now, Update keeps
                // retrying it.
                needSaveMission = true;
                SaveMission(true, saveGameProperty);
            }

            if (!IgTutorialHacks.blockAutoSelectAlly)
            {
                IgCamera.instance.AddThread(new IgCameraRestoreZoom());
                SelectAlly(combat.activeAlly, true);
            }

            IgInput.instance.Enable(this);
            CombatUI.ShowUnitHUD(this);
        }
    }

    /// <summary>
    /// The camera follows the unit until the user pans or its follow-path task is gone, then
    /// returns to user control.
    /// </summary>
    public void TrackUnitWhileFollowPath(IgUnit unit)
    {
        IgCamera cam = IgCamera.instance;
        cam.StopThreads().AddThread(
            (new IgCameraFocusOnUnit(unit, true) |
            new IgCameraWaitUserControl(IgCameraWaitUserControl.When.ON_PAN)) |
            new IgCameraWaitEvent(() => unit.taskQueue.FindByType<IgAiTaskFollowPath>() == null)).AddThread(new IgCameraUserControl());
    }

    /// <summary>
    /// Same as TrackUnitWhileFollowPath, but ends when the special-move task is gone.
    /// </summary>
    public void TrackUnitWhileSpecialMove(IgUnit unit)
    {
        IgCamera cam = IgCamera.instance;
        cam.StopThreads().AddThread(
            (new IgCameraLookAt((object)unit, true) |
            new IgCameraWaitUserControl(IgCameraWaitUserControl.When.ON_PAN)) |
            new IgCameraWaitEvent(() => unit.taskQueue.FindByType<IgAiTaskSpecialMove>() == null)).AddThread(new IgCameraUserControl());
    }

    /// <summary>
    /// Clears the continue save, then either goes to the first pack mission or loads the main menu.
    /// When the mission script asks to skip the tutorial, the profile marks it skipped and supplies
    /// the parameters of the next mission.
    /// </summary>
    public void ExitToMissionsList()
    {
        ClearContinueGame();
        
        if (isFirstTutorialGame)
        {
            ExitToFirstPackMission();
            return;
        }

        // in tutorial mode missionParams can change its missionParams.mission
        IgMissionParameters newMissionParams = missionParams;
        if (missionScript != null && missionScript.skipTutorialMode)
        {
            IgPlayerProfile.instance.SkipTutorial(missionParams != null ? missionParams.mission : null);
            newMissionParams = IgPlayerProfile.instance.SkipTutorialNextMission();
        }
        
        IgMissionLoader.LoadMainMenu(newMissionParams, gameState);
    }

    /// <summary>
    /// Points missionParams at the first mission of the MEX pack when that pack is available and
    /// not empty; otherwise the current mission is kept.
    /// </summary>
    void ExitToFirstPackMission()
    {
        if (IgPlayerProfile.i.IsMissionPackAvailable(IgDatabase.MissionPack.Ident.MEX))
        {
            IgDatabase.MissionPack pack = IgDatabase.i.GetMissionPackByIdentificator(IgDatabase.MissionPack.Ident.MEX);
            if (pack != null && pack.missions.Length > 0)
            {
                missionParams.mission = pack.missions[0];
            }
        }
        IgMissionLoader.LoadMainMenu(missionParams, gameState);
    }

    /// <summary>
    /// Deferred to Update, which restarts only in COMBAT or a later state.
    /// </summary>
    public void RestartMission()
    {
        doRestart = true;
    }
    
    /// <summary>
    /// Tries the next mission in the chain, then the current tutorial mission when the chain ends,
    /// then the first mission of the next available pack. If none applies, the mission is cleared
    /// and the game goes back to the mission list.
    /// </summary>
    public void NextMission()
    {
        IgDatabase.Mission mis  =  missionParams.mission;
        
        if ( mis != null )
        {
            if ( mis.next != null )
            {
                missionParams.mission   = mis.next;
                IgMissionLoader.LoadMainMenu(missionParams, gameState);
                return;
            }

            if ( mis.isTutorial )    // we have an at least one tutorial mission and don't have a next mission in a tutorial
            {                        // go to MainMenu are disable continue-button using missionParams.mission
                missionParams.mission  = mis;
                IgMissionLoader.LoadMainMenu(missionParams, gameState);
                return;
            }

			if ( mis.pack.next != null && IgPlayerProfile.i.IsMissionPackAvailable(mis.pack.next.ident) )
            {
                missionParams.mission   = mis.pack.next.missions[0];
                IgMissionLoader.LoadMainMenu(missionParams, gameState);
                return;
            }
        }

        missionParams.mission   = null;
        ExitToMissionsList();
    }

    /// <summary>
    /// Chooses one kind of loot per victim, in priority order: a chest, then a skill bonus, then
    /// money. Nothing but money drops inside the no-loot zone, and only one chest can drop per
    /// mission.
    /// </summary>
    public void DropLoot(IgUnit victim, IgSkill skill, IgMissionDifficulty diff, IgUnit.DieReason dieReason)
    {
        bool gotLoot         = reward.lootChest != null;
        bool inNoLootZone    = IgGrid.instance.blockLootZone != null && IgGrid.instance.blockLootZone.Check(victim.coord);
        bool chestDropAllowed = false;

        if ( !inNoLootZone && !gotLoot && victim.dropChest )
        {
            // Counts other chest carriers on the victim's side and how many of them are dead.
            int count = 0, deadCount = 0;
            foreach( IgUnit unit in IgUnit.units )
            {
                if ( unit == victim ) continue;
                if ( !unit.dropChest ) continue;
                if ( unit.side != victim.side ) continue;
                ++count;
                if ( unit.dead ) ++deadCount;
            }
            chestDropAllowed = true;
            // A drop is certain when at most one other chest carrier is still alive. Otherwise,
            // with 4 others of which 2 are dead, the chance is 20 + 75 * 2 / 4 = 57.5 before
            // IgMath.RoundInt, compared against a roll from 0 to 99.
            if ( count-deadCount > 1 )
            {
                int chance = IgMath.RoundInt(20+75 * deadCount / (float)count, 2);
                chestDropAllowed = chance > UnityEngine.Random.Range(0, 100);
            }
        }

        if ( !inNoLootZone && chestDropAllowed )
        {
            IgDatabase.Loot[] lootBuffer = IgDatabase.i.GetLootByType( IgDatabase.LootType.Chest );

            if ( lootBuffer.Length > 0 )
            {
                // The chest type is picked from the chest loot list weighted by drop_chance; only
                // bosses add money to the chest.
                IgDatabase.Loot loot    = lootBuffer[IgMath.RandomItem(lootBuffer, x=>x.drop_chance)];
                int     chestMoney      = 0;

                if ( victim.parms.clas == IgUnit.Class.Boss )
                {
                    chestMoney  = LootRandomValue(victim.parms.lootBase);
                }
                
                victim.loot = new IgLootChest(loot, chestMoney);
                reward.lootChest = loot.id;
                reward.lootMoney += chestMoney;
                return;
            }
        }

        // A bonus needs a skill that can drop one and a victim that is not marked no_bury; the
        // chance comes from the mission variables for the difficulty, and unknown difficulties use
        // the hard chance.
        if ( !inNoLootZone && skill != null && skill.raw.drop_bonus && !victim.parms.raw.no_bury )
        {
            IgSkill bonus = skill.owner.parms.GetBonus(victim.parms.raw.threat_level);
            
            string mid = missionParams!=null && missionParams.mission != null ? missionParams.mission.ident : string.Empty;
            IgDatabase.MissionVariables mvars = IgDatabase.i.GetMissionVariables(mid);

            if ( bonus != null )
            {
                int chance = 0;

                switch ( diff )
                {
                    case IgMissionDifficulty.CASUAL:
                        chance = mvars.bonus_chance_casual;
                        break;

                    case IgMissionDifficulty.EASY:
                        chance = mvars.bonus_chance_easy;
                        break;

                    case IgMissionDifficulty.NORMAL:
                        chance = mvars.bonus_chance_normal;
                        break;

                    case IgMissionDifficulty.HARD:
                    default:
                        chance = mvars.bonus_chance_hard;
                        break;
                }

                if ( UnityEngine.Random.Range(0, 100) < chance )
                {
                    victim.loot = new IgLootBonus( bonus );
                    return;
                }
            }
        }

        // Money is the fallback: tank and container deaths give a fixed amount from the general
        // variables, and every other death rolls LootRandomValue.
        int   quantity  = 0;

        // Boom! Boom! Boom!
        if ( dieReason == IgUnit.DieReason.Tank || dieReason == IgUnit.DieReason.Container )
        {
            quantity    = IgDatabase.i.GetGeneralVariables().loot_tank_victims;
        }
        else
        {
            quantity    = LootRandomValue(victim.parms.lootBase);
        }

        victim.loot     = new IgLootMoney(quantity);
        reward.lootMoney += quantity;
    }

    /// <summary>
    /// Picks one of loot_values evenly spread amounts around lootBase. With base 100, loot_dev 20
    /// and 3 values the offset is 20, so groups 0, 1 and 2 give 80, 100 and 120. Casual missions
    /// then scale it by loot_casual_factor percent, and rounding snaps it to the nearest multiple:
    /// 120 with loot_rounding 50 becomes (240 + 50) / 100 * 50 = 100. The result never goes below
    /// 0.
    /// </summary>
    public int LootRandomValue(int lootBase)
    {
        IgDatabase.GeneralVariables gameVars    = IgDatabase.instance.GetGeneralVariables();
        
        int quantity = lootBase;
        if (gameVars.loot_values > 1)
        {
            int group       = UnityEngine.Random.Range(0, gameVars.loot_values);
            int offset      = Mathf.Clamp( gameVars.loot_dev, 0, 100 ) * lootBase / 100;
            quantity        = (lootBase - offset) + (offset * 2) * group / (gameVars.loot_values - 1);
        }
        if ( (int)missionParams.difficulty <= (int)IgMissionDifficulty.CASUAL )
            quantity    = (quantity * gameVars.loot_casual_factor) / 100;

        if (gameVars.loot_rounding > 1)
        {
            // Integer math rounds halves upward: 125 with rounding 50 gives (250 + 50) / 100 * 50
            // = 150.
            quantity = ((quantity * 2) + gameVars.loot_rounding) / (2 * gameVars.loot_rounding) * gameVars.loot_rounding;
        }
        return Mathf.Max(quantity, 0);
    }

    [SaveGameSerialize]
    public struct MissionLogEntry
    {
        public string character;
        public IgLocString locString;
    }
    
    /// <summary>
    /// Serialized, so the log survives save and continue; it starts as an empty array rather than
    /// null.
    /// </summary>
    [Serialize]
    public MissionLogEntry[] missionLog = new MissionLogEntry[0];

    /// <summary>
    /// Appends one entry by growing the array through ArrayPush.
    /// </summary>
    public void AddToMissionLog(string character, IgLocString locString)
    {
        MissionLogEntry newEntry;
        newEntry.character = character;
        newEntry.locString = locString;
        IgUtils.ArrayPush(ref missionLog, newEntry);
    }

    [DoNotSerialize]
    const string debugSaveGameProperty = "_DEBUG_SAVE_GAME_";

    /// <summary>
    /// Shows a message and returns false when saving is not possible now; otherwise it saves to the
    /// debug key without the turn-start flag.
    /// </summary>
    public static bool DebugSaveGame()
    {
        if ( !i.CanSaveGame(false) )
        {
            IgMessageBox.i.ShowMessageBoxYes(IgLocTag.GUI_CANT_SAVE_GAME_NOW, IgLocTag.GUI_ATTENTION, (bool yes) => {});
            return false;
        }
        
        return i.SaveMission(false, debugSaveGameProperty);
    }

    /// <summary>
    /// Only flags the request; Update performs the save once CanSaveGame allows it. Tutorial hacks
    /// can suppress it.
    /// </summary>
    public static void NeedSaveMission()
    {
        if ( !isInstantiated ) { return; }
        if ( IgTutorialHacks.blockMissionSave )
        { return; }
        instance.needSaveMission    = true;
    }
    
    /// <summary>
    /// Refuses when CanSaveGame fails or the snapshot cannot be prepared. It serializes the level
    /// with the mission name set, writes the text under the given prefs key and flushes, and then
    /// resets the continue counters. Any exception is logged and reported as false.
    /// </summary>
    bool SaveMission(bool onStartTurn, string property)
    {
        if ( !CanSaveGame(onStartTurn) )
        {
            Debug.LogWarning( "Can't save mission now" );
            return false;
        }
        
        storeOnStartTurn   = onStartTurn;
        if ( !PrepareToSaveGame() ) { return false; }

        try
        {
            // The name is cleared first, so a mission-less save does not carry a previous
            // mission's ident.
            LevelSerializer.missionName = null;
            if ( missionParams.mission != null )
            { LevelSerializer.missionName = missionParams.mission.ident; }
            string saveContent  = LevelSerializer.SerializeLevel(false, IgApp.i.loadedLevelName);
            if ( saveContent == null ) { return false; }
            
            IgPrefs.OnSaveData();
            IgPrefs.SetString(property, saveContent);
            IgPrefs.Flush();
            // The request is cleared only after the data is written and flushed.
            needSaveMission     = false;

            IgPrefs.NeedSyncData();
            
            // A fresh save resets the failed-load flag and the try counter.
            SuccessTryContinueGame();
            
            return true;
        }
        catch(Exception e)
        {
            Debug.LogError( "Game serialize failed : " + e.Message );
            return false;
        }
    }

    public static void DebugLoadGame()
    {
        LoadGame( IgPrefs.GetString(debugSaveGameProperty, string.Empty) );
    }

    /// <summary>
    /// Reports false through onFinish for empty data, a missing loader or a level load that fails
    /// to start; in the last case the loader is destroyed first. On success the loader calls
    /// onFinish later, and _scene already holds the saved scene name.
    /// </summary>
    private static void StartLoadGame(string saveData, Action<bool> onFinish, float initialLoadingProgress, out string _scene)
    {
        _scene = null;
        if ( string.IsNullOrEmpty(saveData) )
        {
            if (onFinish != null) { onFinish(false); }
            return;
        }
        
        LevelLoader loader      = LevelSerializer.CreateSavedLevelLoader(saveData);
        if ( loader == null )
        {
            if (onFinish != null) { onFinish(false); }
            return;
        }
        
        loader.InitAllPrefabs();
        // These prefabs are registered with the loader in addition to its own.
        loader.AddResourcesPrefab   (IgResources.i.Load("Prefabs/CHA_Template", typeof(GameObject)));
        loader.AddResourcesPrefab   (IgResources.i.Load("Prefabs/Characters/BOS_Desperado_Unit", typeof(GameObject)));
		loader.AddResourcesPrefab   (IgResources.i.Load("Prefabs/Characters/KOR_FlameTurret_Unit", typeof(GameObject)));
        
	    _scene                  = loader.Data.Name;
	    IgProgress progress 	= IgApp.i.LoadLevelAsync( loader.Data.Name );
        
        if ( progress == null )
        {
            UnityEngine.Object.DestroyImmediate(loader);
            if (onFinish != null) { onFinish(false); }
            return;
        }
        
        IgLoadingUI.instance.Setup(progress, initialLoadingProgress);
        
        loader.onFinish = onFinish;
        
        var mission = IgDatabase.i.GetMissionByIdentificator( loader.Data.Mission );
        // Loading music uses the saved mission's sound type, or the generic mission type when it
        // is not found.
        IgAudioManager.instance.LoadingSceneMusic(progress, mission != null ? mission.sound_type : IgAudioManager.TypeSound.Mission);
    }
    
    /// <summary>
    /// The load starts only once the loading screen has finished coming in.
    /// </summary>
    private static void LoadGame(string saveData)
    {
        if ( string.IsNullOrEmpty(saveData) )
        {   return; }

		string scene = null;
        IgLoadingUI.instance.onBroughtIn += delegate()
        {
            StartLoadGame(saveData, OnFinishGameLoad, 0.0f, out scene);
        };
        IgLoadingUI.instance.BringIn( BrideRiaTips.GetTipsForContinueMission(scene) );
    }

    private static void OnFinishGameLoad(bool success)
    {
        IgLoadingUI.i.Dismiss();
        BrideRia.i.AfterDeserialized();
    }

    /// <summary>
    /// Checks that the debug save exists and its level data can be read, without loading it.
    /// </summary>
    public static bool DebugCheckGame()
    {
        string saveData = IgPrefs.GetString(debugSaveGameProperty, string.Empty);
        return saveData.IsValuable() && LevelSerializer.DeserializeLevelData(saveData)!=null;
    }

    [DoNotSerialize]
    const string tryLoadGameProperty = "_TRY_LOAD_GAME_";
    [DoNotSerialize]
    const string failLoadGameProperty = "_FAIL_LOAD_GAME_";
    [DoNotSerialize]
    const int maxTryLoadGame = 5;

    /// <summary>
    /// The main save must exist and its level data must be readable for continue to be offered.
    /// </summary>
    public static bool CheckCanContinueGame()
    {
        string saveData = IgPrefs.GetString(saveGameProperty, string.Empty);
        return saveData.IsValuable() &&  LevelSerializer.DeserializeLevelData(saveData) != null;
    }

    /// <summary>
    /// Returns -1 when the last continue attempt never completed, otherwise the number of attempts
    /// since the last successful save.
    /// </summary>
    public static int GetContinueGameTries()
    {
        if (PlayerPrefs.GetInt(failLoadGameProperty, 0) == 1) return -1;
        return PlayerPrefs.GetInt(tryLoadGameProperty, 0);
    }

    public static void SuccessTryContinueGame()
    {
        PlayerPrefs.SetInt(failLoadGameProperty, 0);
        PlayerPrefs.SetInt(tryLoadGameProperty, 0);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Sets the fail flag and increments the try counter before loading; a successful load clears
    /// only the flag. If loading stops midway, GetContinueGameTries reports -1 next time.
    /// </summary>
    static void ContinueGameLoadInit()
    {
        IgDebug.Timer("mission").Reset("ContinueGameLoad");

        PlayerPrefs.SetInt(failLoadGameProperty, 1);

        int tryLoadGame = PlayerPrefs.GetInt(tryLoadGameProperty, 0);
        PlayerPrefs.SetInt(tryLoadGameProperty, tryLoadGame + 1);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// The scene name is returned through _scene immediately, while the load finishes
    /// asynchronously.
    /// </summary>
    public static void ContinueGameLoad(float initialLoadingProgress, out string _scene)
    {
        ContinueGameLoadInit();
        
        StartLoadGame(IgPrefs.GetString(saveGameProperty, string.Empty), OnFinishContinueGameLoad, initialLoadingProgress, out _scene);
    }
    
    /// <summary>
    /// Always returns true; the actual load starts once the loading screen is in and the tips
    /// follow the scene found in the save.
    /// </summary>
    public static bool ContinueGameLoadWithUI()
    {
        ContinueGameLoadInit();

        IgLoadingUI.instance.onBroughtIn += delegate()
        {
            string scene = null;
            StartLoadGame(IgPrefs.GetString(saveGameProperty, string.Empty), OnFinishContinueGameLoad, 0.0f, out scene);
            IgLoadingUI.instance.SetTips(BrideRiaTips.GetTipsForContinueMission(scene));
        };
        IgLoadingUI.instance.BringIn();

        return true;
    }

    /// <summary>
    /// On success it clears the fail flag, keeps the task and counter panels from pulling in until
    /// AfterDeserialized, and waits for a tap. On failure it deletes the save and returns to the
    /// main menu, bringing the loading screen in first when it is not already shown.
    /// </summary>
    private static void OnFinishContinueGameLoad(bool success)
    {
        IgDebug.Timer("mission").Checkpoint("OnFinishContinueGameLoad");

        if ( success )
        {
            PlayerPrefs.SetInt(failLoadGameProperty, 0);
            PlayerPrefs.Save();
            
            IgCombatUI.i.TaskPanel.autoPullInDisabled += BrideRia.i;
            IgCombatUI.i.CounterPanel.autoPullInDisabled += BrideRia.i;
            
            IgLoadingUI.i.ShowTapToContinue( () => {} );
            IgLoadingUI.i.onDismissed += () => BrideRia.i.AfterDeserialized();
        }
        else
        {
            ClearContinueGame();
            
            if (!IgLoadingUI.i.isActive)
            {
            IgLoadingUI.instance.onBroughtIn += delegate()
            { IgMissionLoader.LoadMainMenuImmediately(0.0f); };
            IgLoadingUI.i.BringIn();
            }
            else
            {   IgMissionLoader.LoadMainMenuImmediately(0.0f); }
        }
    }
    
    /// <summary>
    /// Writes an empty string rather than deleting the key; CheckCanContinueGame then reports
    /// false.
    /// </summary>
    public static void ClearContinueGame()
    {
        IgPrefs.SetString(saveGameProperty, string.Empty);
        IgPrefs.Flush();
    }
    
    /// <summary>
    /// Closes challenge and achievement tracking and drops the continue save, then reloads the
    /// current level behind the loading screen.
    /// </summary>
    private void DoRestartMission()
    {
        IgChallengesManager.i.OnEndMission();
        IgAchievementsManager.i.OnEndMission();

        ClearContinueGame();

        IgLoadingUI.instance.onBroughtIn += delegate ()
        {
            IgProgress progress = IgApp.i.LoadLevelAsync(IgApp.i.loadedLevelName);
            IgLoadingUI.instance.Setup(progress, 0.0f);
        };
        IgLoadingUI.instance.BringIn(BrideRiaTips.GetTipsForStartMission(this.missionParams));
    }

    void _OnPause(bool p)
    {
        // The mission script sees a pause while a state change is pending or after a surrender,
        // whatever the lock says.
        if ( gameState != newGameState || gameState == BrideRiaState.SURRENDER ) { p = true; }
        missionScript.OnPause(p);
    }

    /// <summary>
    /// Throws for null, so missionParams is never set to null here.
    /// </summary>
    public void SetMissionParameters(IgMissionParameters p)
    {
        if ( p == null ) { throw new ArgumentNullException("p"); }
        missionParams = p;
    }

    /// <summary>
    /// Wrapper that always turns tracing off afterwards, so a watchdog tick traces only one check.
    /// </summary>
    public bool IsIdle(bool canSaveMission = false, bool ignoreCamera = false)
    {
        bool res = _IsIdle(canSaveMission, ignoreCamera);
        traceIsIdle = false;
        return res;
    }

    /// <summary>
    /// The game counts as idle only when combat, the camera (unless ignored), challenges and the
    /// delayed ally selection are all idle. Saving also requires no save lock, no turn start in
    /// progress and every unit passing the stricter IsIdling check instead of isIdle.
    /// </summary>
    bool _IsIdle(bool canSaveMission, bool ignoreCamera)
    {
        if ( !combat.IsIdle() )
        {
			if (traceIsIdle)
			{
				Debug.Log("IsIdle : !combat.IsIdle()");
			}
			return false;
        }
        if ( !ignoreCamera && !IgCamera.i.IsIdle() )
        {
			if (traceIsIdle)
			{
				Debug.Log("IsIdle : !IgCamera.i.IsIdle()");
			}
			return false;
        }
        if ( !IgChallengesManager.i.IsIdle() )
        {
			if (traceIsIdle)
			{
				Debug.Log("IsIdle : !IgChallengesManager.i.IsIdle()");
			}
			return false;
        }
        if ( runningCoroutineSelectAlly )
        {
			if (traceIsIdle)
			{
				Debug.Log("IsIdle : runningCoroutineSelectAlly");
			}
			return false;
        }
        
        if ( canSaveMission )
        {
            if ( lockSaveMission || processStartTurn )
            {
                if (traceIsIdle)
                {
	                Debug.Log("IsIdle : lockSaveMission");
                }
                return false;
            }
        }

        // Per-unit checks are not traced, so a unit that blocks leaves no log line.
        foreach (IgUnit unit in IgUnit.units)
        {
            if (canSaveMission)
            {
                if ( !unit.IsIdling() )
                { return false; }
            }
            else 
            {
                if ( !unit.isIdle ) 
                { return false; }
            }
        }

        return true;
    }

    /// <summary>
    /// True as soon as any unit has a damage task queued.
    /// </summary>
    public bool HasAttackers()
    {
        foreach (IgUnit unit in IgUnit.units)
        {
            if ( unit.taskQueue.FindByType<IgAiTaskDoDamage>() != null )
            { return true; }
        }

        return false;
    }

    /// <summary>
    /// Polls once per frame with no timeout, unlike WaitUnitsIdle.
    /// </summary>
    IEnumerator WaitForIdle()
    {
        while ( !IsIdle(false, false) ) { yield return null; }
    }
    
    /// <summary>
    /// Saving needs applied COMBAT with nothing pending, everything idle in save mode, no end turn
    /// in progress, no tutorial block, and the player controlling the current side.
    /// </summary>
    public bool CanSaveGame( bool ignoreCamera )
    {
        if( gameState != BrideRiaState.COMBAT )           { return false; }
        if( newGameState != gameState )                 { return false; }
        if( !IsIdle(true, ignoreCamera) )               { return false; }
        if( awaitTurnEnd )                              { return false; }
        if( IgTutorialHacks.blockMissionSave )          { return false; }
        if( !combat.IsControledByPlayer(combat.side) )  { return false; }
        return true;
    }

    /// <summary>
    /// Same as CanSaveGame but always ignores the camera and does not check the tutorial block or
    /// which side is acting.
    /// </summary>
    public bool CanShowUnitInfo()
    {
        if( gameState != BrideRiaState.COMBAT )           { return false; }
        if( newGameState != gameState )                 { return false; }
        if( !IsIdle(true, true) )                       { return false; }
        if( awaitTurnEnd )                              { return false; }
        return true;
    }
    
    /// <summary>
    /// Scans the square around the center, keeping cells within IsCoordInRange that have a clear
    /// visibility line. Range 2 scans 5 by 5 = 25 candidates.
    /// </summary>
    public IgIntSet BuildAttackZone(IgCoord center, int range)
    {
        IgIntSet result = new IgIntSet();
        
        IgCoord pos;

        pos     = new IgCoord();
        pos.col = center.col - range;
        for ( ; pos.col <= center.col + range; ++pos.col )
        {
            pos.row = center.row - range;
            for ( ; pos.row <= center.row + range; ++pos.row )
            {
                if ( center.IsCoordInRange(pos, range) &&  visibility.CheckLine(center, pos) )
                {
                    result.Add( visibility.FindNodeIndexAt(pos) );
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Keeps cells from which at least one enemy can be attacked; the scan stops at the first
    /// target found per cell.
    /// </summary>
    public IgIntSet BuildCanAttackCells(IgUnit unit)
    {
        IgIntSet result = new IgIntSet();
        
        AttackCell[] attackCells = BuildCanAttackAttackCells(unit, false, true);
        if ( attackCells == null ) { return result; }

        foreach( AttackCell cell in attackCells )
        {
            if ( cell.targets == null || cell.targets.Length == 0 )
            { continue; }

            result.Add( cell.cellnumber );
        }

        return result;
    }

    /// <summary>
    /// Returns reachable attack cells that have targets, with a step count for each: 0 when the
    /// unit already stands there, the path length when a path exists, and 10000 when no usable path
    /// was built.
    /// </summary>
    public AttackCell[] BuildCanAttackTargets(IgUnit unit, bool maxap)
    {
        AttackCell[] attackCells = BuildCanAttackAttackCells(unit, maxap, false);

        if ( attackCells == null || attackCells.Length == 0 ) { return attackCells; }

        IgUtils.ArrayRemoveIf( ref attackCells, (obj) =>
        {
            return obj.targets == null || obj.targets.Length == 0;
        } );

        for ( int i = 0; i < attackCells.Length; ++i )
        {
            IgCombat.PathDetails path = new IgCombat.PathDetails();

            IgCoord startPoint  = unit.coord;
            IgCoord endPoint    = graph[attackCells[i].cellnumber].coord;

            attackCells[i].endPoint = endPoint;

            if ( endPoint == startPoint )
            {
                attackCells[i].steps = 0;
                continue;
            }

            IgCombat.i.BuildPath(unit, IgGrid.i.FindCellIndexById(endPoint.id), path);

            // A path counts only with at least one available step and two or more points.
            if ( path.stepsAvailable < 1 || path.path == null || path.path.Length < 2 )
            {
                attackCells[i].steps = 10000;
            }
            else
            {
                attackCells[i].steps = path.path.Length;
            }
        }

        return attackCells;
    }

    /// <summary>
    /// Builds one entry per possible attack node of the unit, with the enemies hit from there. It
    /// returns an empty array without a primary skill or enemies.
    /// </summary>
    public AttackCell[] BuildCanAttackAttackCells(IgUnit unit, bool maxap, bool anyTarget)
    {
        var result = new AttackCell[0];

        IgSkill primary = unit.parms.primary;
        if ( primary == null ) { return result; }

        IgUnit[] attackees = IgCombat.i.FindEnemies(unit);
        if ( attackees == null || attackees.Length == 0 ) { return result; }

        // With anyTarget the enemies are sorted nearest first, so the single target kept per cell
        // is the closest one; enemies at squared distances 9 and 4 are ordered 4, then 9.
        if ( anyTarget )
        { Array.Sort(attackees, (a, b) => unit.coord.IntDistanceSqr(a.coord) - unit.coord.IntDistanceSqr(b.coord)); }

        IgIntSet pos = IgCombat.i.getPossibleAttackNodes(unit, maxap);
        result = new AttackCell[pos.Count];
        int i = 0;

        foreach (int j in pos)
        {
            IgGraph.Node node = graph[j];
            AttackCell current = new AttackCell();
            current.targets = CheckAttackTargetsFrom(unit, primary, node.coord, attackees, anyTarget);
            current.cellnumber = j;
            result[i++] = current;
        }

        return result;
    }

    /// <summary>
    /// For the duration of the using block, smoke does not block sight for skills that ignore it;
    /// other locks keep using the previous delegate. A target is kept only when it is in skill
    /// range and visible from the firing position.
    /// </summary>
    public IgUnit[] CheckAttackTargetsFrom(IgUnit unit, IgSkill skill, IgCoord firepos, IgUnit[] enemies, bool anyTarget)
    {
        IgGraph.NodeLockDelegate nld = BrideRia.i.visibility.GetNodeLockDelegate();
        using( new IgGraph.ReplaceNodeLockDelegate(BrideRia.i.visibility, (id) => { return skill.targetIgnoreSmoke ? false : nld(id); } ) )
        {
            var result = new IgUnit[0];

            for ( int i = 0; i < enemies.Length; ++i )
            {
                IgUnit target = enemies[i];

                if ( !IgCombat.i.CheckSkillRange(skill, firepos, target) )
                { continue; }

                if ( !IgCombat.CheckVisibility(firepos, target) )
                { continue; }

                IgUtils.ArrayAppend(ref result, target);
                if( anyTarget ) break;
            }

            return result;
        }
    }

    /// <summary>
    /// Result entry for BuildCanAttack*: a graph node index, the step count, the node coordinate
    /// and the reachable targets.
    /// </summary>
    public struct AttackCell
    {
        public int cellnumber;
        public int steps;
        public IgCoord endPoint;
        public IgUnit[] targets;
    }

    /// <summary>
    /// Scans a square sized by the visibility range in cells, then keeps cells whose centers lie
    /// strictly inside the range circle, exist in both graphs, are not locked for movement and are
    /// visible to the unit. A range of 7.5 with cell size 2 gives crange 4, so 9 by 9 cells are
    /// checked.
    /// </summary>
    public IgIntSet BuildCanSeeCells(IgUnit unit)
    {
        IgIntSet            result  = new IgIntSet();

        float               range2  = Unit.CalculateVisibilityRange(unit);

        IgCoord             center  = unit.coord;
        int                 crange  = Mathf.CeilToInt(range2 / IgGrid.i.cellSize);

        for ( int ix = -crange; ix <= crange; ++ix )
        {
            for ( int iy = -crange; iy <= crange; ++iy ) 
            {
                IgCoord     pos     = center + new IgCoord(iy, ix);
                Vector2     v       = (IgUtils.To2D(IgGrid.i.CalcCellCenter(pos) - unit.position));

                if( v.sqrMagnitude >= range2*range2 ) { continue; }

                if ( BrideRia.i.visibility.FindNodeIndexAt(pos) < 0 )
                { continue; }

                int         index   = BrideRia.i.graph.FindNodeIndexAt(pos);
                if ( index < 0 )
                { continue; }
                if ( BrideRia.i.graph.IsNodeLocked(index) )
                { continue; }

                if ( !IgCombat.CheckVisibility(unit, pos) )
                { continue; }

                result.Add( index );
            }
        }

        return result;
    }

    /// <summary>
    /// Buries every dead unit, passing true as the second argument as StartTurnImpl does.
    /// </summary>
    public void BuryAllDeadBodies()
    {
        foreach ( IgUnit unit in IgUnit.units )
        {
            if( unit.alive ) { continue; }
            unit.BuryDeadBody(null, true);
        }
    }

    /// <summary>
    /// Buries dead units in the cell that are not already buried and pass the optional check.
    /// </summary>
    public void BuryDeadBodyInCell(IgCoord coord, Func<IgUnit, bool> check=null)
    {
        foreach ( IgUnit unit in IgUnit.units )
        {
            if( unit.coord != coord ) { continue; }
            if( unit.alive ) { continue; }
            if( unit.isBuried ) { continue; }
            if( check != null && !check(unit) ) { continue; }

            unit.BuryDeadBody(null, false);
        }
    }

    /// <summary>
    /// Stored so the cells survive a save and AfterDeserialized can show them again.
    /// </summary>
    public void SetBossAttackCells(int[] cells)
    {
        bossAttackCells = cells;
        IgSceneUI.i.SetBossAttackCells(bossAttackCells, graph);
    }

    /// <summary>
    /// Ends combat through the mission script's default end handling.
    /// </summary>
    public void DebugStopCombat(BrideRiaState state)
    {
        missionScript.DefaultMissionEnd(state);
    }

    /// <summary>
    /// False for a missing, dead or weaponless ally, or a missing or dead enemy; otherwise
    /// CanAttack decides.
    /// </summary>
    public bool CheckAllyAim(IgUnit ally, IgUnit enemy)
    {
        if ( ally == null )             { return false; }
        if ( !ally.alive )              { return false; }
        if ( ally.parms.primary == null) { return false; }

        if ( enemy == null )            { return false; }
        if ( !enemy.alive )             { return false; }

        return CanAttack(ally, enemy);
    }

    public float GetLootOffset(IgCoord coord)
    {
        float    result;
        if ( lootOffsets.TryGetValue(coord, out result) )
        { return result; }

        return 0.0f;
    }

    public void SetLootOffset(IgCoord coord, float offset)
    {
        lootOffsets[coord] = offset;
    }

    /// <summary>
    /// Serialized with the mission; Awake sets its shadow factor and OnDeserialized refreshes it
    /// from the grid.
    /// </summary>
    [Serialize]
    public IgShadowMap shadowmap = new IgShadowMap();

    /// <summary>
    /// Uses a fixed string as blocker, so the overlay pause is held and released independently of
    /// the other blockers.
    /// </summary>
    void OnOverlayPause(bool p)
    {
        Debug.Log("OnOverlayPause " + p);
        if (p)
        {
            pause += overlayPauseBlocker;
        }
        else
        {
            pause -= overlayPauseBlocker;
        }
    }
    
    [DoNotSerialize]
    const string overlayPauseBlocker = "overlayPauseBlocker";
}
