/*
 * Abstract base for mission scripts. Subclasses override the coroutine hooks (init, start, end,
 * turn start, death events), and this class supplies helpers for cutscenes, dialogs, the task
 * panel, the camera, waiting and scripted unit movement. Coroutines are started through
 * RadicalRoutine and copy the current `pause` flag, so OnPause can pause the ones tracked by this
 * object together. Cutscenes run one at a time: later ones wait in a queue and are drained inside
 * a single Cutscene scope. Ending a mission goes StopCombat, then a successStopCombat check, then
 * StopMission. Save and load go through PrepareToSaveGame and OnDeserialized, which restore the
 * task panel, the combat UI disabler state and the pause state.
 */
#define ENABLE_LOG
using UnityEngine;
using System.Linq;
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// StoreInformation must sit on the same GameObject. Fields marked [DoNotSerialize] hold their
/// defaults after a load unless code sets them again. The [Serialize] fields (stateCombatUI,
/// currentTask, currentTaskTapAction) are what OnDeserialized restores from.
/// </summary>
[SaveGameCoroutineSerialize]
[RequireComponent(typeof(StoreInformation))]
public abstract class IgMissionScript : MonoBehaviour
{
    /// <summary>
    /// When true, RandomSkipableDialog and RandomSkipableDialogWithArt return at once. Nothing in
    /// this class sets it, so only subclasses turn it on.
    /// </summary>
    [DoNotSerialize]
    protected bool skipAllDialogs = false;

    [DoNotSerialize]
    public IgCameraTask missionStartCameraTask;

    [DoNotSerialize]
    public bool skipTutorialMode { get; protected set; }

    //################################################################
    // CUT SCENES
    //################################################################
    [DoNotSerialize]
    private readonly Queue<IEnumerator> cutScenesQueue = new Queue<IEnumerator>();
    /// <summary>
    /// Cutscenes are accepted only while the game is in COMBAT. In any other state StartCutScene
    /// drops the scene; it is not queued.
    /// </summary>
    public bool canPlayCutScenes
    {
        get { return BrideRia.i.gameState == BrideRiaState.COMBAT; }
    }

    /// <summary>
    /// If a cutscene is already running, the scene joins the queue. Otherwise it starts at once as
    /// a routine tracked by this script, using the current pause flag. Example: scenes A, B and C
    /// started in one frame: A plays, B and C are queued and then played in that order.
    /// </summary>
    public void StartCutScene(IEnumerator scene)
    {
        if (!canPlayCutScenes) return;

        if (runningCutScene != null)
            cutScenesQueue.Enqueue(scene);
        else
        {
            runningCutScene = RadicalRoutine.Create(PlayCutScene(scene));
            runningCutScene.trackedObject = this;
            runningCutScene.paused = pause;
            runningCutScene.Run();
        }
    }

    /// <summary>
    /// Clears only the queued scenes. A scene that is already running keeps going, which is why
    /// StopCombat then waits for runningCutScene to become null.
    /// </summary>
    public void StopCutScenes()
    {
        cutScenesQueue.Clear();
    }

    /// <summary>
    /// Captured by PrepareToSaveGame and handed back to the combat UI in OnDeserialized.
    /// </summary>
    [Serialize]
    private int stateCombatUI;
    /// <summary>
    /// Non-null exactly while PlayCutScene is active. StartCutScene uses it to decide between
    /// queueing and starting.
    /// </summary>
    [DoNotSerialize]
    private RadicalRoutine runningCutScene = null;

    /// <summary>
    /// One Cutscene scope covers the first scene and every queued one, so input and UI stay
    /// disabled between them. The loop checks Count again after each scene, so scenes queued during
    /// playback still play. runningCutScene is cleared before the scope is disposed.
    /// </summary>
    private IEnumerator PlayCutScene(IEnumerator scene)
    {
        using (new Cutscene(true))
        {
            yield return scene;
            while (cutScenesQueue.Count > 0)
                yield return cutScenesQueue.Dequeue();
            runningCutScene = null;
        }
    }

    //################################################################
    // PAUSE
    //################################################################
    [DoNotSerialize]
    public bool pause { get; private set; }

    /// <summary>
    /// Stores the flag and pauses or resumes every coroutine tracked by this object, including
    /// cutscenes and Exec(IEnumerator) routines. OnDeserialized calls it again to re-apply the
    /// saved state.
    /// </summary>
    public virtual void OnPause(bool p)
    {
        pause = p;
        RadicalRoutineHelper.Current.PauseObjectCoroutines(this, pause);
    }

    //################################################################
    // MISSIONS API START
    //################################################################

    #region MISSIONS API

    //================================================================
    // coroutines
    //================================================================
    public virtual IEnumerator OnMissionInit() { return null; }
    /// <summary>
    /// The default starts combat directly and returns no coroutine.
    /// </summary>
    public virtual IEnumerator OnMissionStart() { StartCombat(); return null; }
    /// <summary>
    /// On VICTORY the default moves to the next mission. Any other state exits to the missions
    /// list.
    /// </summary>
    public virtual IEnumerator OnMissionEnd()
    {
        if (BrideRia.i.gameState == BrideRiaState.VICTORY)
            NextMission();
        else
            BrideRia.instance.ExitToMissionsList();
        return null;
    }

    /// <summary>
    /// Neutral defaults for the results screen: no result object, never perfect, always max reward.
    /// Subclasses override as needed.
    /// </summary>
    public virtual System.Object GetMissionResults() { return null; }
    public virtual bool IsMissionPerfect() { return false; }
    public virtual bool IsMaxReward() { return true; }

    /// <summary>
    /// The default starts every turn immediately, ignoring turn number and side.
    /// </summary>
    public virtual IEnumerator OnTurnStart(int turn, IgUnit.Side side) { StartTurn(); return null; }

    /// <summary>
    /// Only an ally death that leaves no Team1 unit visually alive ends the mission in DEFEAT.
    /// Enemy deaths do nothing by default.
    /// </summary>
    public virtual void OnGameEvent(BrideRiaEvent.Death e)
    {
        // last team died -> total defeat
        if (IsLastAllyDied(e.victim))
        {
            DefaultMissionEnd(BrideRiaState.DEFEAT);
        }
    }

    /// <summary>
    /// Starts the named coroutine on this script with the current pause flag. It returns null when
    /// the GameObject is not active, so callers must handle a null result.
    /// </summary>
    public RadicalRoutine Exec(string method, params object[] parms)
    {
        if (Util.IsActiveSafe(gameObject))
        {
            RadicalRoutine coroutine = RadicalRoutine.Create(this, method, parms);
            coroutine.paused = pause;
            coroutine.Run();
            return coroutine;
        }
        return null;
    }

    /// <summary>
    /// Same as the string overload, but tracks the routine on this script so OnPause reaches it. It
    /// also returns null when the GameObject is inactive.
    /// </summary>
    public RadicalRoutine Exec(IEnumerator coroutine)
    {
        if (Util.IsActiveSafe(gameObject))
        {
            RadicalRoutine routine = RadicalRoutine.Create(coroutine);
            routine.trackedObject = this;
            routine.paused = pause;
            routine.Run();
            return routine;
        }
        return null;
    }

    // ========================================================================
    public IgUnit[] alivePlayerUnits
    {
        get
        {
            // Builds a new array on every read. Callers that need a stable snapshot should keep
            // the result.
            return IgCombat.i.playerTeam.Where(x => x.alive).ToArray();
        }
    }

    /// <summary>
    /// Maps a unit's statId to its dialog name through playerDlg. Example: a unit whose statId
    /// equals sunnyDlg yields "Sunny", while an unlisted statId is returned unchanged.
    /// </summary>
    protected string UnitDlgId(IgUnit u)
    {
        PlayerDlgChar pdch = Array.Find(playerDlg, x => x.id == u.statId);
        return pdch != null ? pdch.name : u.statId;
    }

    protected class PlayerDlgChar
    {
        public string id;
        public string name;
    }

    /// <summary>
    /// Speaker keys for dialogs. The first five also serve as player unit statIds in the playerDlg
    /// table.
    /// </summary>
    protected static readonly string roseDlg = "CHA_Scout_1";
    protected static readonly string sunnyDlg = "CHA_Machinegun_1";
    protected static readonly string bucketDlg = "CHA_Grenade_1";
    protected static readonly string cactusDlg = "CHA_Sniper_1";
    protected static readonly string teddyDlg = "CHA_Assault_1";

    protected static readonly string banditFatDlg = "ENM_BanditFat";
    protected static readonly string banditHoodDlg = "ENM_BanditHood";
    protected static readonly string radioDlg = "Radiocharacter";

    protected static readonly string loudhailerDlg = "Loudhailer";
    protected static readonly string desperadoDlg = "ENM_Desperado";
    protected static readonly string moroDlg = "ENM_Moro";

    protected static readonly PlayerDlgChar[] playerDlg =
        new PlayerDlgChar[] {
        new PlayerDlgChar(){ id = roseDlg, name = "Rose" },
        new PlayerDlgChar(){ id = sunnyDlg, name = "Sunny" },
        new PlayerDlgChar(){ id = bucketDlg, name = "Bucket" },
        new PlayerDlgChar(){ id = cactusDlg, name = "Cactus" },
        new PlayerDlgChar(){ id = teddyDlg, name = "Teddy" },
    };

    /// <summary>
    /// Random.Range with int bounds excludes the maximum, so the index runs from 0 to
    /// playerDlg.Length - 1.
    /// </summary>
    protected PlayerDlgChar RandomPlayerDlg()
    {
        return playerDlg[UnityEngine.Random.Range(0, playerDlg.Length)];
    }

    /// <summary>
    /// Returns null when no player unit is alive.
    /// </summary>
    protected IgUnit RandomAlivePlayerUnit()
    {
        IgUnit[] candidates = alivePlayerUnits;
        if (candidates.Length == 0)
            return null;
        else
            return candidates[UnityEngine.Random.Range(0, candidates.Length)];
    }

    /// <summary>
    /// Written only by StopCombat. It is true only after StopCombat has finished and the game state
    /// matches the requested outcome.
    /// </summary>
    [DoNotSerialize]
    protected bool successStopCombat { get; private set; }

    protected static void StartCombat()
    {
        BrideRia.instance.StartCombat();
    }

    /// <summary>
    /// Callers must yield on this and then read successStopCombat. Cell info is blocked before the
    /// request, even when BrideRia refuses. On refusal the flag stays false. Otherwise queued
    /// cutscenes are dropped, the running one and the post-combat delay are waited out, and the
    /// final state is compared with the request.
    /// </summary>
    protected IEnumerator StopCombat(BrideRiaState victoryOrDefeat)
    {
        successStopCombat = false;
        IgTutorialHacks.BlockAllCellsInfo(true);
        if (!BrideRia.i.StopCombat(victoryOrDefeat)) yield break;
        StopCutScenes();
        while (runningCutScene != null)
            yield return null;
        while (BrideRia.i.postCombatDelay)
            yield return null;
        successStopCombat = BrideRia.instance.gameState == victoryOrDefeat;
    }

    /// <summary>
    /// Runs as a separate routine through Exec and returns at once. Nothing happens if the
    /// GameObject is inactive.
    /// </summary>
    protected void StopMission()
    {
        Exec(_StopMission());
    }

    /// <summary>
    /// Waits while notifications are pending or showing, and for at least one second. Example:
    /// started at time 10.0 with no notifications, it ends on the first frame where time is 11.0 or
    /// later. Notifications are then disabled and the mission is stopped.
    /// </summary>
    private IEnumerator _StopMission()
    {
        float delay = UnityEngine.Time.time + 1.0f;
        while ((IgCombatUI.i.Notification.isEnabled && !IgCombatUI.i.Notification.isEmpty)
            || IgCombatUI.i.Notification.isShows || UnityEngine.Time.time < delay)
        {
            yield return null;
        }
        IgCombatUI.instance.Notification.Disable(this);
        BrideRia.instance.StopMission();
    }

    protected static void NextMission()
    {
        BrideRia.instance.NextMission();
    }

    protected static void StartTurn()
    {
        BrideRia.instance.StartTurn();
    }

    public void DefaultMissionEnd(BrideRiaState state)
    {
        Exec(_DefaultMissionEnd(state));
    }

    /// <summary>
    /// StopMission is reached only when StopCombat reports success. A refused or mismatched stop
    /// leaves the mission running.
    /// </summary>
    private IEnumerator _DefaultMissionEnd(BrideRiaState state)
    {
        yield return StopCombat(state);
        if (!successStopCombat) yield break;
        StopMission();
    }

    #endregion

    //################################################################
    // QUESTS API
    //################################################################

    #region MISSION QUESTS

    protected IEnumerator SimpleVictoryFinal(string dialog, string art = null)
    {
        // SimpleVictoryFinal: inside a cutscene it ends combat as a victory, marks the task
        // complete, waits for idle before and after burying the dead, pauses one second, stops
        // aiming and plays an optional random dialog with art. If the stop fails, yield break
        // disposes the scope and StopMission is skipped.
        using (new Cutscene(true))
        {
            yield return StopCombat(BrideRiaState.VICTORY);
            if (!successStopCombat) yield break;
            TaskComplete();
            yield return WaitForIdle();
            BrideRia.i.BuryAllDeadBodies();
            yield return WaitForIdle();
            yield return Wait(1.0f);
            foreach (IgUnit u in alivePlayerUnits)
                u.StopAiming();

            if (dialog != null)
            {
                yield return RandomSkipableDialogWithArt(dialog, art);
            }
        }
        // Called after the Cutscene scope is disposed, so input and panels come back before
        // _StopMission waits on notifications.
        StopMission();
    }

    #endregion

    //##########################################################
    // STANDARD HELPERS
    //##########################################################

    #region CAMERA HELPERS

    public static IgCameraThread Camera(params IgCameraTask[] tasks)
    {
        return IgCamera.Script(tasks);
    }

    public static IgCameraThread CameraEx(params IgCameraTask[] tasks)
    {
        // Adds an exclusive camera thread on IgCamera. WaitOrTap and the spawn animations use this
        // one, unlike the plain Camera helper.
        return IgCamera.i.AddExclusiveThread(tasks);
    }

    #endregion

    #region DIALOG HELPERS

    /// <summary>
    /// A speaker key paired with the localization tag of the line to show.
    /// </summary>
    public struct Phrase
    {
        public string character;
        public IgLocalizationTag msgId;

        public Phrase(string character, [LocalizationTag("DialogPhrase")] IgLocalizationTag msgId)
        {
            this.character = character;
            this.msgId = msgId;
        }
    }

    protected static IEnumerator SkipableDialog(params Phrase[] phrases)
    {
        return SkipableDialogWithArt(null, phrases);
    }

    /// <summary>
    /// As an iterator it does nothing until yielded. A null or empty phrase list shows nothing, and
    /// phrases IgNovell reports as unavailable are skipped. With art, the screen is hidden at once
    /// if the player chose skip-all; otherwise it waits for a click, and the coroutine ends only
    /// when the art is gone.
    /// </summary>
    protected static IEnumerator SkipableDialogWithArt(string art, params Phrase[] phrases)
    {
        if (phrases == null || phrases.Length == 0)
            yield break;
        if (art != null)
            IgArtScreen.i.Show(art);
        IgCombatUI.i.ShowSkipDialogsPanel();
        foreach (Phrase p in phrases)
        {
            if (IgNovell.i.IsPhraseAvailable(p.msgId))
            {
                yield return Dialog(p.character, p.msgId);
            }
        }
        if (art != null)
        {
            if (!IgCombatUI.i.Dialog.isSkipAll)
                IgArtScreen.i.SetHideByClick();
            else
                IgArtScreen.i.Hide();
        }
        IgCombatUI.i.HideSkipDialogsPanel();
        if (art != null)
        {
            while (IgArtScreen.i.isShown)
                yield return null;
        }
    }

    public IEnumerator RandomSkipableDialog(string dialogId)
    {
        if (skipAllDialogs)
            yield break;
        yield return SkipableDialog(RandomDialogPhrases(dialogId));
    }

    public IEnumerator RandomSkipableDialogWithArt(string dialogId, string art)
    {
        if (skipAllDialogs)
            yield break;
        yield return SkipableDialogWithArt(art, RandomDialogPhrases(dialogId));
    }

    /// <summary>
    /// An unknown dialog id gives an empty array, which SkipableDialogWithArt treats as nothing to
    /// show. Talkers are updated before MakeRandomDialog builds the node list, and each node
    /// becomes a Phrase in the same order.
    /// </summary>
    protected Phrase[] RandomDialogPhrases(string dialogId)
    {
        IgNovell.NovellDialog dlg = IgNovell.instance.FindDialog(dialogId);
        if (dlg == null)
            return new Phrase[0];
        IgNovell.instance.UpdateTalkersForGame();
        IgNovell.DialogNode[] nodes = dlg.MakeRandomDialog();
        Phrase[] phrases = new Phrase[nodes.Length];
        for (int k = 0; k < phrases.Length; k++)
            phrases[k] = new Phrase(nodes[k].talker, new IgLocalizationTag(nodes[k].tag));
        return phrases;
    }

    /// <summary>
    /// Returns true only when every link from BrideRia to the mission pack exists and the pack's
    /// language list contains the current language in lower case. Example: current language "EN"
    /// becomes "en" before the lookup.
    /// </summary>
    protected bool CheckRandomDialogRegim()
    {
        if (!BrideRia.isInstantiated || BrideRia.instance.missionParams == null ||
            BrideRia.instance.missionParams.mission == null ||
            BrideRia.instance.missionParams.mission.pack == null)
            return false;
        string[] langs = BrideRia.instance.missionParams.mission.pack.novellLangs;
        if (langs == null || langs.Length == 0)
            return false;
        string lang = IgLocalization.instance.currentLanguage;
        if (string.IsNullOrEmpty(lang))
            return false;
        lang = lang.ToLower();
        return Array.IndexOf(langs, lang) != -1;
    }

    /// <summary>
    /// Writes the phrase to the mission log before queueing it in the dialog UI, passing true as
    /// the last argument. The returned WaitPhrase is what callers yield on.
    /// </summary>
    protected static IgDialogUI.WaitPhrase Dialog(string character, [LocalizationTag("DialogPhrase")] IgLocalizationTag msgId)
    {
        IgLocString phrase = new IgLocString(msgId);

        // save to mission log
        BrideRia.instance.AddToMissionLog(character, phrase);
        return IgCombatUI.instance.Dialog.AddPhrase(character, phrase.text, true);
    }

    /// <summary>
    /// Identical to Dialog except it passes false as the last argument of AddPhrase.
    /// </summary>
    protected static IgDialogUI.WaitPhrase DialogWithContinue(string character, [LocalizationTag("DialogPhrase")] IgLocalizationTag msgId)
    {
        IgLocString phrase = new IgLocString(msgId);

        // save to mission log
        BrideRia.instance.AddToMissionLog(character, phrase);
        return IgCombatUI.instance.Dialog.AddPhrase(character, phrase.text, false);

    }

    /// <summary>
    /// Only the remaining seconds are saved. Load builds a new WaitForSeconds that starts at the
    /// current Time.time, so a wait with 2.5 s left resumes with 2.5 s whatever the clock read at
    /// save time.
    /// </summary>
    [Serialization.Serializer(typeof(IgMissionScript.WaitForSeconds))]
    protected class SerializeWaitForSeconds : SerializerExtensionBase<IgMissionScript.WaitForSeconds>
    {
        public override IEnumerable<System.Object> Save(IgMissionScript.WaitForSeconds target)
        {
            yield return target.remaining;
        }
        public override System.Object Load(System.Object[] data, System.Object instance)
        {
            return new IgMissionScript.WaitForSeconds((float)data[0]);
        }
    }

    /// <summary>
    /// A coroutine wait measured in Time.time. It finishes once the time reaches start plus
    /// seconds, so a zero or negative duration finishes on the first check.
    /// </summary>
    [SaveGameSerialize]
    protected class WaitForSeconds : CoroutineReturn
    {
        private float _time;
        private float _seconds;

        public WaitForSeconds(float seconds)
        {
            _time = Time.time;
            _seconds = seconds;
        }

        public override bool finished { get { return Time.time >= (_time + _seconds); } }

        public float remaining
        {
            // Clamped to the range 0 to 10,000,000 seconds, so an expired wait reports 0. The
            // setter restarts the wait from now with the new duration.
            get { return Mathf.Clamp((_time + _seconds) - Time.time, 0, 10000000f); }
            set { _time = UnityEngine.Time.time; _seconds = value; }
        }
    }

    #endregion

    #region TASKS

    /// <summary>
    /// Shows the task with no tap action. Any earlier tap action is dropped.
    /// </summary>
    protected void ShowTask([LocalizationTag("TaskName")] IgLocalizationTag strid)
    {
        currentTask = strid;
        currentTaskTapAction = null;
        IgCombatUI.instance.SetNewTask(strid, TaskTapActionLauncher);
    }

    /// <summary>
    /// Does nothing when the same tag is already shown, keeping its tap action. Otherwise it
    /// behaves like the one-argument ShowTask.
    /// </summary>
    protected void ShowTaskIfNeed([LocalizationTag("TaskName")] IgLocalizationTag strid)
    {
        if (currentTask == strid)
            return;
        currentTask = strid;
        currentTaskTapAction = null;
        IgCombatUI.instance.SetNewTask(strid, TaskTapActionLauncher);
    }

    /// <summary>
    /// onTap names a coroutine on this script. TaskTapActionLauncher starts it when the player taps
    /// the task.
    /// </summary>
    protected void ShowTask([LocalizationTag("TaskName")] IgLocalizationTag strid, string onTap)
    {
        currentTask = strid;
        currentTaskTapAction = onTap;
        IgCombatUI.instance.SetNewTask(strid, TaskTapActionLauncher);
    }

    /// <summary>
    /// Clears the task so that OnDeserialized will not show it again after a load.
    /// </summary>
    protected void TaskComplete()
    {
        currentTask = IgLocalizationTag.empty;
        currentTaskTapAction = null;
        IgCombatUI.instance.SetTaskComplete();
    }

    protected IgLocalizationTag CurrentTask()
    {
        return currentTask;
    }

    [Serialize]
    IgLocalizationTag currentTask;
    [Serialize]
    string currentTaskTapAction = null;

    /// <summary>
    /// Starts the tap action only when one is set, the game is in COMBAT, the mission has not
    /// paused it, the current side is player-controlled and BrideRia reports idle. Otherwise the
    /// tap is ignored.
    /// </summary>
    void TaskTapActionLauncher()
    {
        if (!string.IsNullOrEmpty(currentTaskTapAction) &&
            BrideRia.i.gameState == BrideRiaState.COMBAT &&
            !BrideRia.i.pauseByMission &&
            IgCombat.i.IsControledByPlayer(IgCombat.i.side) &&
            BrideRia.i.IsIdle(false, true))
        {
            this.StartExtendedCoroutine(TaskTapActionWrapper());
        }
    }

    /// <summary>
    /// Runs the named coroutine inside a Cutscene scope, so input and panels stay disabled until it
    /// finishes.
    /// </summary>
    IEnumerator TaskTapActionWrapper()
    {
        using (new Cutscene(false))
        {
            yield return this.StartExtendedCoroutine(currentTaskTapAction);
        }
    }

    #endregion

    #region VISUAL EFFECTS

    /// <summary>
    /// Yields until the blackout reaches the requested state, so code after it sees the screen
    /// fully dark or fully clear.
    /// </summary>
    protected static IEnumerator Blackout(bool on)
    {
        if (on)
        {
            IgBlackout.i.Show();
            while (!IgBlackout.i.shown)
            {
                yield return null;
            }
        }
        else
        {
            IgBlackout.i.Hide();
            while (IgBlackout.i.shown)
            {
                yield return null;
            }
        }
    }

    /// <summary>
    /// WithHUD leaves the unit HUD visible during the cutscene.
    /// </summary>
    protected enum CutsceneMode
    {
        Default,
        WithHUD,
    };

    /// <summary>
    /// A using scope that registers this instance as a disabler on input, panels, switches, turbo
    /// mode, mission pause and save lock, then removes exactly those in Dispose. The parameterless
    /// constructor sets deserialized, which turns Dispose into a no-op.
    /// </summary>
    protected class Cutscene : IDisposable
    {
        bool deserialized = false;

        public Cutscene()
        {
            deserialized = true;
        }

        /// <summary>
        /// The argument only selects this overload; it behaves as CutsceneMode.Default.
        /// </summary>
        public Cutscene(bool ignoresTargetUnits)
        {
            CutsceneImpl(CutsceneMode.Default);
        }

        public Cutscene(CutsceneMode mode)
        {
            CutsceneImpl(mode);
        }

        private void CutsceneImpl(CutsceneMode mode)
        {
            deserialized = false;
            IgInput.instance.Disable(this);
            IgCombatUI.instance.HideMainPanel(this);
            if (mode != CutsceneMode.WithHUD)
            {
                IgCombatUI.instance.HideUnitHUD(this);
            }
            IgCombatUI.instance.Notification.Disable(this);
            IgCombatUI.instance.TaskPanel.autoPullInDisabled += this;
            IgCombatUI.instance.CounterPanel.autoPullInDisabled += this;
            IgSwitch.disableSwitches += this;
            IgCombat.instance.disableTurboMode += this;
            BrideRia.i.pauseByMission += this;
            BrideRia.i.lockSaveMission += this;
        }

        public void Dispose()
        {
            if (!deserialized)
            {
                IgInput.instance.Enable(this);
                IgCombatUI.instance.ShowMainPanel(this);
                IgCombatUI.instance.ShowUnitHUD(this);
                IgCombatUI.instance.Notification.Enable(this);
                IgCombatUI.instance.TaskPanel.autoPullInDisabled -= this;
                IgCombatUI.instance.CounterPanel.autoPullInDisabled -= this;
                IgSwitch.disableSwitches -= this;
                IgCombat.instance.disableTurboMode -= this;
                BrideRia.i.pauseByMission -= this;
                BrideRia.i.lockSaveMission -= this;
            }
        }
    }

    /// <summary>
    /// A lighter scope than Cutscene: it leaves the unit HUD alone and does not add
    /// lockSaveMission. The parameterless constructor again makes Dispose a no-op.
    /// </summary>
    protected class CutsceneLite : IDisposable
    {
        bool deserialized = false;

        public CutsceneLite()
        {
            deserialized = true;
        }

        public CutsceneLite(bool dummy)
        {
            deserialized = false;
            IgInput.instance.Disable(this);
            IgCombatUI.instance.HideMainPanel(this);
            IgCombatUI.instance.Notification.Disable(this);
            IgCombatUI.instance.TaskPanel.autoPullInDisabled += this;
            IgCombatUI.instance.CounterPanel.autoPullInDisabled += this;
            IgSwitch.disableSwitches += this;
            IgCombat.instance.disableTurboMode += this;
            BrideRia.i.pauseByMission += this;
        }

        public void Dispose()
        {
            if (!deserialized)
            {
                IgInput.instance.Enable(this);
                IgCombatUI.instance.ShowMainPanel(this);
                IgCombatUI.instance.Notification.Enable(this);
                IgCombatUI.instance.TaskPanel.autoPullInDisabled -= this;
                IgCombatUI.instance.CounterPanel.autoPullInDisabled -= this;
                IgSwitch.disableSwitches -= this;
                IgCombat.instance.disableTurboMode -= this;
                BrideRia.i.pauseByMission -= this;
            }
        }

    }

    /// <summary>
    /// Throws ArgumentException when the object has no clip with that name. Otherwise it
    /// cross-fades over 0.3 s and returns a wait as long as the clip, which the caller must yield
    /// on.
    /// </summary>
    protected static WaitForSeconds PlayAnimation(GameObject go, string name)
    {
        AnimationState state = go.animation[name];
        if (state == null)
        {
            throw new System.ArgumentException("animation '" + name + "' not found in '" + go.name + "'");
        }
        go.animation.CrossFade(name, 0.3f);
        return Wait(state.length);
    }

    #endregion

    #region HELPERS

    protected static WaitForSeconds Wait(float seconds)
    {
        return new WaitForSeconds(seconds);
    }

    /// <summary>
    /// Ends on a screen tap or when the time runs out, whichever comes first. The tap camera thread
    /// is stopped only when the time ran out.
    /// </summary>
    protected static IEnumerator WaitOrTap(float seconds)
    {
        bool tap = false;
        IgCameraThread thr = CameraEx(new IgCameraWaitTapScreen(() => tap = true));
        IgMissionScript.WaitForSeconds thr2 = Wait(seconds);
        while (!thr2.finished && !tap)
        {
            yield return null;
        }
        if (!tap)
            thr.Stop();
    }

    /// <summary>
    /// Schedules IsIdleWatchdog on BrideRia for 5 s later and cancels it once idle, so the watchdog
    /// fires only if the wait lasts longer. CancelInvoke by name also cancels the same invoke
    /// scheduled by another waiting helper.
    /// </summary>
    protected static IEnumerator WaitForIdle()
    {
        BrideRia.i.Invoke("IsIdleWatchdog", 5);
        while (!BrideRia.i.IsIdle(false, false))
        {
            yield return null;
        }
        BrideRia.i.CancelInvoke("IsIdleWatchdog");
    }

    protected static IEnumerator WaitUnitIdle(IgUnit unit)
    {
        BrideRia.i.Invoke("IsIdleWatchdog", 5);
        // Waits until this one unit reports isIdle, guarded by the same 5 s watchdog.
        while (!unit.isIdle)
        {
            yield return null;
        }
        BrideRia.i.CancelInvoke("IsIdleWatchdog");
    }

    /// <summary>
    /// Waits until unit.IsBusy() returns false, guarded by the same 5 s watchdog.
    /// </summary>
    protected static IEnumerator WaitUnitBusy(IgUnit unit)
    {
        BrideRia.i.Invoke("IsIdleWatchdog", 5);
        while (unit.IsBusy())
        {
            yield return null;
        }
        BrideRia.i.CancelInvoke("IsIdleWatchdog");
    }

    /// <summary>
    /// Polls every frame with no watchdog or timeout.
    /// </summary>
    protected static IEnumerator WaitDoorIsOpen(IgDoor door)
    {
        while (!door.isOpen)
        {
            yield return null;
        }
    }

    #endregion

    public static bool IsLastEnemyDied(IgUnit _u)
    {
        // True only when the victim started on Team2 and no Team2 unit among all units is still
        // visually alive.
        return _u.originalSide == IgUnit.Side.Team2 && AllEnemiesIsDead();
    }

    public static bool AllEnemiesIsDead()
    {
        return !IgUnit.units.Any(u => (u.originalSide == IgUnit.Side.Team2) && u.visualAlive);
    }

    public static bool IsLastAllyDied(IgUnit _u)
    {
        return _u.originalSide == IgUnit.Side.Team1 && AllAlliesIsDead();
    }

    /// <summary>
    /// Checks only units in the player team that started on Team1.
    /// </summary>
    public static bool AllAlliesIsDead()
    {
        IgUnit[] allys = IgCombat.i.playerTeam;
        return !allys.Any(u => (u.originalSide == IgUnit.Side.Team1) && u.visualAlive);
    }

    protected IgCameraThread LookAtTarget(System.Object target)
    {
        return LookAtTarget(target, true, null);
    }

    protected IgCameraThread LookAtTarget(System.Object target, bool retrn)
    {
        return LookAtTarget(target, retrn, null);
    }

    protected IgCameraThread LookAtTarget(System.Object target, bool retrn, Action onTap)
    {
        // The camera state is read before the thread is added. When retrn is true, the thread ends
        // by changing back to that state; otherwise the camera stays where the look-at left it.
        var oldState = IgCamera.i.state;
        return IgCamera.i.AddThread(
            new IgCameraLookAt(target, 2f) & new IgCameraZoom(0f, 2f) & new IgCameraWait(5f) | new IgCameraWaitTapScreen(onTap),
            retrn ? new IgCameraChangeState(oldState) : null
        );
    }

    protected IEnumerator ShowEnemies()
    {
        // With no living Team2 unit, nothing is shown.
        Vector3[] points = IgUnit.FindAliveUnits(IgUnit.Side.Team2).Select(x => x.position).ToArray();
        if (points.Length == 0) yield break;
        yield return IgCameraUtils.ShowGroupPoints(points, 7f, 3f, 0f);
    }

    /// <summary>
    /// A null zone does nothing. Each living player unit outside the zone moves to the first zone
    /// cell with no unit on it, and only when that coordinate isValid.
    /// </summary>
    public void PlaceTeamAtZone(IgZone zone)
    {
        if (zone != null)
        {
            foreach (IgUnit u in IgCombat.i.playerTeam.Where(x => x.alive && !zone.Check(x.coord)))
            {
                IgCoord coord = Array.Find(zone.cells, x => IgUnit.FindByCoord(x) == null);
                if (coord.isValid)
                    u.SetupPositionCoord(coord);
            }
        }
    }

    /// <summary>
    /// The void overload discards the walk result.
    /// </summary>
    protected static void UnitWalk(IgUnit unit, Vector3 dst)
    {
        UnitWalk(unit, IgGrid.i.RemapToCoord(dst));
    }

    /// <summary>
    /// Swaps in a delegate that reports no locked nodes so BuildPath ignores locks, and restores
    /// the saved one before returning. With stopAtLocked, the path is cut at its first locked node
    /// after the start, using the saved delegate. Example: path s,a,b,c with b locked becomes s,a
    /// with one step. It returns true only when at least one step is walked.
    /// </summary>
    protected static bool UnitWalk(IgUnit unit, IgCoord dst, bool stopAtLocked, bool spendAp)
    {
        int end = IgGrid.i.FindCellIndexById(dst.id);

        IgCombat.PathDetails details = new IgCombat.PathDetails();
        IgGraph.NodeLockDelegate NodeLockDelegateTmp = BrideRia.i.graph.GetNodeLockDelegate();
        BrideRia.i.graph.SetNodeLockDelegate((int x) => { return false; });
        bool res = false;
        if (IgCombat.i.BuildPath(unit, end, details))
        {
            if (stopAtLocked)
            {
                for (int k = 1; k < details.path.Length; k++)
                {
                    if (NodeLockDelegateTmp(details.path[k]))
                    {
                        Array.Resize<int>(ref details.path, k);
                        break;
                    }
                }
            }

            // The start cell is path[0], so the step count is Length - 1.
            details.stepsAvailable = details.path.Length - 1;
            if (details.stepsAvailable > 0)
            {
                // spendAp false passes true as the third FollowPath argument, and spendAp true
                // passes false.
                if (spendAp)
                    IgCombat.FollowPath(unit, details, false);
                else
                    IgCombat.FollowPath(unit, details, true);
                res = true;
            }
        }
        BrideRia.i.graph.SetNodeLockDelegate(NodeLockDelegateTmp);
        return res;
    }

    /// <summary>
    /// Builds one path that respects locks and one that ignores them. If the lock-respecting path
    /// does not end at the destination node, the lock-free path is used. Otherwise the
    /// lock-respecting path wins when lockFree + checkLen &gt; lockRespecting. Example: checkLen 9
    /// and lock-free 4: lock-respecting 12 gives 13 &gt; 12, so it is chosen; at 14, the lock-free
    /// path is chosen.
    /// </summary>
    protected static bool UnitWalkSeriously(IgUnit unit, IgCoord dst, int checkLen)
    {
        int end = IgGrid.i.FindCellIndexById(dst.id);
        // walk_checking_locks
        IgCombat.PathDetails details = new IgCombat.PathDetails();
        IgCombat.i.BuildPath(unit, end, details);
        // walk_ignore_locks;
        IgCombat.PathDetails detailsNotLocks = new IgCombat.PathDetails();
        IgGraph.NodeLockDelegate NodeLockDelegateTmp = BrideRia.i.graph.GetNodeLockDelegate();
        BrideRia.i.graph.SetNodeLockDelegate((int x) => { return false; });
        IgCombat.i.BuildPath(unit, end, detailsNotLocks);
        BrideRia.i.graph.SetNodeLockDelegate(NodeLockDelegateTmp);
        // select path
        IgCombat.PathDetails d = null;
        if (details == null || (BrideRia.instance.graph.FindNodeIndexAt(dst) != details.goalNode))
        {
            d = detailsNotLocks;
            detailsNotLocks.stepsAvailable = detailsNotLocks.path.Length - 1;
        }
        else
        {
            int notLocksLen = detailsNotLocks.stepsAvailable = detailsNotLocks.path.Length - 1;
            int locksLen = details.stepsAvailable = details.path.Length - 1;
            if (notLocksLen + checkLen > locksLen)
            {
                d = details;
            }
            else
            {
                d = detailsNotLocks;
            }
        }
        if (d == null)
            return false;
        // The drop-object step is recomputed only when the current value lies within the walked
        // steps.
        if (d.stepsToDropObject >= 0 && d.stepsToDropObject < d.stepsAvailable)
        {
            // calc drop object index
            d.stepsToDropObject = IgCombat.i.CheckPathDropObjects(d.path, true);
        }
        // Walk
        bool res = false;
        if (d == detailsNotLocks)
        {
            // A lock-free walk needs the no-lock delegate installed during FollowPath. The saved
            // delegate is restored right after.
            BrideRia.i.graph.SetNodeLockDelegate((int x) => { return false; });
        }
        if (d.stepsAvailable > 0)
        {
            IgCombat.FollowPath(unit, d, true);
            res = true;
        }
        if (d == detailsNotLocks)
        {
            BrideRia.i.graph.SetNodeLockDelegate(NodeLockDelegateTmp);
        }
        return res;
    }

    protected static bool UnitWalk(IgUnit unit, IgCoord dst)
    {
        return UnitWalk(unit, dst, false, false);
    }

    /// <summary>
    /// With skip, the unit is placed on the target cell instantly and does not walk.
    /// </summary>
    protected static void UnitWalk(IgUnit unit, Vector3 dst, bool skip)
    {
        if (!skip)
            UnitWalk(unit, IgGrid.i.RemapToCoord(dst));
        else
            unit.SetupPositionCoord(IgGrid.i.RemapToCoord(dst));
    }

    #region DEFAULT SPAWN ANIMATIONS

    /// <summary>
    /// The unit is parented to the first child of the spawned prefab so it moves with the
    /// animation. Afterwards it is unparented, snapped back to the target cell, the dead bodies in
    /// that cell are buried, and the prefab is destroyed. Camera threads are stopped at the end.
    /// </summary>
    public static IEnumerator DefaultSpawnAnimation1(GameObject prefabAnimation, IgUnit unit, IgCoord endPoind)
    {
        Vector3 pos = BrideRia.instance.grid.CalcCellCenter(endPoind);

        IgCombatUI.instance.HideUnitStates(unit);
        unit.SetupPositionCoord(endPoind);
        unit.drawContour = false;
        unit.checkPositionChanged = false;
        CameraEx(new IgCameraLookAt(pos, 1f) & new IgCameraZoom(0f, 1f));
        GameObject go = Instantiate(prefabAnimation) as GameObject;
        go.transform.position = new Vector3(pos.x, 0f, pos.z);
        unit.gameObject.transform.parent = go.transform.GetChild(0);
        go.animation.Play();
        while (go.animation.isPlaying)
            yield return null;
        unit.gameObject.transform.parent = null;
        unit.drawContour = false;
        unit.checkPositionChanged = false;
        unit.SetupPositionCoord(endPoind);
        BrideRia.i.BuryDeadBodyInCell(endPoind);
        DestroyImmediate(go);
        IgCombatUI.instance.ShowUnitStates(unit);
        IgCamera.instance.StopThreads();
    }

    /// <summary>
    /// Yields on the camera move first, then walks the unit with checkLen 9 and waits until it is
    /// no longer busy before burying the bodies in the cell.
    /// </summary>
    public static IEnumerator DefaultSpawnAnimation2(IgUnit unit, IgCoord endPoind)
    {
        IgCombatUI.instance.HideUnitStates(unit);

        Vector3 pos = BrideRia.instance.grid.CalcCellCenter(endPoind);
        yield return CameraEx(new IgCameraLookAt(pos, 1f) & new IgCameraZoom(0f, 1f));

        UnitWalkSeriously(unit, endPoind, 9);
        yield return WaitUnitBusy(unit);
        BrideRia.i.BuryDeadBodyInCell(endPoind);
        IgCombatUI.instance.ShowUnitStates(unit);
        IgCamera.instance.StopThreads();
    }

    /// <summary>
    /// No animation: the unit is placed and the bodies in the cell are buried, with one frame
    /// yielded.
    /// </summary>
    public static IEnumerator DefaultSpawnAnimation(IgUnit unit, IgCoord endPoind)
    {
        unit.SetupPositionCoord(endPoind);
        BrideRia.i.BuryDeadBodyInCell(endPoind);
        yield return null;
    }

    #endregion 

    /// <summary>
    /// Uses the difficulty value as an index into difficultySkills. Example: with skills ("",
    /// "skA"), difficulty 0 finds an empty id and does nothing, 1 applies skA, and 2 is out of
    /// range and does nothing. An id the database cannot resolve only logs a warning.
    /// </summary>
    public static void UpgradeBoss(IgUnit unit, params string[] difficultySkills)
    {
        // check difficulty
        if (difficultySkills == null)
            return;
        if ((int)BrideRia.i.missionParams.difficulty >= difficultySkills.Length)
            return;
        string skid = difficultySkills[((int)BrideRia.i.missionParams.difficulty)];
        if (string.IsNullOrEmpty(skid))
            return;

        // create skill
        IgSkill sk = IgSkill.CreateSkill(IgDatabase.i.FindSkill(skid), IgSkill.Type.Other, null, unit);
        if (sk != null)
        {
            IgUnitParams.UpdateSkill(sk, null, null);
            IgCombat.i.UseSkill(sk, unit, false);
        }
        else
        {
            Debug.LogWarning("skill not found : " + skid);
        }
    }

    /// <summary>
    /// Registers the event handler. OnDestroy removes it, so subclasses that override OnDestroy
    /// must call the base version.
    /// </summary>
    void Awake()
    {
        BrideRiaEvent.AddHandler(DispatchGameEvent);
    }

    protected virtual void OnDestroy()
    {
        BrideRiaEvent.RmHandler(DispatchGameEvent);
    }

    void DispatchGameEvent(BrideRiaEvent e)
    {
        // Unity's overloaded == treats a destroyed object as null, so events reaching a destroyed
        // script only log a warning.
        if (this != null)
        {
            Debug.Log("IgMissionScript.DispatchGameEvent( " + e + " )");
            // Passes the event to BrideRiaEvent.Dispatch with this script as the target, after
            // logging it.
            BrideRiaEvent.Dispatch(this, e);
        }
        else
        {
            Debug.LogWarning("DispatchGameEvent : this==null!!!");
        }
    }

    public virtual void PrepareToSaveGame()
    {
        // Stores the combat UI disabler state so OnDeserialized can re-apply it.
        stateCombatUI = IgCombatUI.i.GetDisablerState(this);
    }

    /// <summary>
    /// Shows the saved task again together with its tap action. It hides the counter panel before
    /// re-applying the saved disabler state, then runs OnPause so the restored coroutines match the
    /// pause flag.
    /// </summary>
    protected virtual void OnDeserialized()
    {
        if (!currentTask.IsEmpty())
            ShowTask(currentTask, currentTaskTapAction);
        IgCombatUI.instance.HideCounterPanel(this);
        IgCombatUI.instance.SetDisablerState(stateCombatUI, this);
        IgSceneUI.i.UpdateMesh();
        OnPause(pause);
    }
}
