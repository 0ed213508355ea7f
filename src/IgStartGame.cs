/*
 * Runs the start scene's boot sequence. Start creates the core singletons and launches GameStart.
 * GameStart waits for resources, creates the loading UI, waits for Update's frame countdown, and
 * starts ProgressResourcesInitialize alongside its own wait for readiness. It then may show a
 * conversion message and finally either shows the continue dialog or loads the saved game or main
 * menu. need_restore_loading_ui is shared between GameStart and the message coroutines so the
 * loading UI hidden for a message is brought back before loading. The dialog buttons lead to
 * MainMenu or Continue, and each loads once the loading UI is brought in.
 */
using System.Collections;
using UnityEngine;

public class IgStartGame : MonoBehaviour
{
    /// <summary>
    /// Share of the loading bar given to resource install and unpack; later loads start from this
    /// value.
    /// </summary>
    const float resourcesProgressPart = 0.7f;

    public UIPanel dialog;
    public AudioSource sound;

    public GameObject loadingUIPrefab;
    public IgSingletonBase loadingUISingleton;

    /// <summary>
    /// Update counts this down from 4 to 0, one step per frame, and GameStart waits for 0.
    /// </summary>
    int startCounter = 4;

    /// <summary>
    /// Makes the dialog buttons one-shot: nothing here resets it, so only the first press of either
    /// button takes effect.
    /// </summary>
    bool pressed = false;
    float initialLoadingProgress = 0f;

    /// <summary>
    /// True once a message box has dismissed the loading UI, so GameStart must bring it back before
    /// loading and must not dismiss it again.
    /// </summary>
    bool need_restore_loading_ui;

    void Awake()
    {
        IgApp.SkipLoadResources();
    }

    void Start()
    {
        IgSingletonClassic<BrideRiaOptions>.Instantiate();
        IgSingletonClassic<IgAchievementsManager>.Instantiate();
        IgSingletonClassic<IgPlayerProfile>.Instantiate();
        IgSingletonClassic<IgStats>.Instantiate();
        IgSingletonClassic<IgLocalization>.Instantiate();

        IgSingletonMonoBehaviourAuto<IgCursorManager>.i.SetCursor(IgCursor.Default);

        StartCoroutine(GameStart());
    }

    void Update()
    {
        if (startCounter == 0)
            return;

        --startCounter;
        if (startCounter > 0)
            return;
    }

    void CreateLoadingUI()
    {
        // At most one loading UI is created; an existing instance is reused.
        IgSingletonBase ui = IgPrefabId.GetInstance<IgSingletonBase>(loadingUISingleton);
        if (ui != null)
            return;
        GameObject uiObj = Instantiate(loadingUIPrefab, Vector3.zero, Quaternion.identity) as GameObject;
        // Uses the prefab's name instead of the one Unity gives a clone, which ends in "(Clone)".
        uiObj.name = loadingUIPrefab.name;
    }

    IEnumerator GameStart()
    {
        IgSingletonMonoBehaviourAuto<IgApp>.i.InitResources();

        while (!IgSingletonClassic<IgResources>.i.isObbLoaded)
            yield return null;

        CreateLoadingUI();
        // Yields two frames after creating the loading UI before going on.
        yield return null;
        yield return null;

        while (startCounter != 0)
            yield return null;

        // Runs alongside the readiness wait below so the progress bar can be set up while
        // resources load.
        StartCoroutine(ProgressResourcesInitialize());

        while (!IgSingletonClassic<IgResources>.i.isReady)
            yield return null;

        // On error the sequence stops here, leaving only the game data error shown.
        if (IgSingletonClassic<IgResources>.i.isError)
        {
            IgSingletonMonoBehaviour<IgLoadingUI>.i.ShowGameDataError();
            yield break;
        }

        need_restore_loading_ui = false;

        if (IgSingletonClassic<IgPlayerProfile>.i.gemsConversion != null)
            yield return StartCoroutine(ShowConversionInfo());

        // Worked example: no saved game gives -1 and loads the main menu, 0 continues the game
        // directly, and 3 shows the continue dialog.
        int tries = BrideRia.CheckCanContinueGame() ? BrideRia.GetContinueGameTries() : -1;
        if (tries > 0)
        {
            if (!need_restore_loading_ui)
                IgSingletonMonoBehaviour<IgLoadingUI>.i.Dismiss();
            dialog.BringIn();
            IgGUIManager.PlayGUIAudioSource(sound);
        }
        else
        {
            if (need_restore_loading_ui)
            {
                IgSingletonMonoBehaviour<IgLoadingUI>.i.BringIn();
                // The do-while always yields at least one frame, then waits until the panel's
                // bring-in transition has finished.
                do { yield return null; } while (IgSingletonMonoBehaviour<IgLoadingUI>.i.panel.IsTransitioning);
            }

            if (tries == 0)
            {
                string scene;
                // Starts at 0.7 if the resource bar was shown, otherwise at 0.
                BrideRia.ContinueGameLoad(initialLoadingProgress, out scene);
                IgSingletonMonoBehaviour<IgLoadingUI>.i.SetTips(BrideRiaTips.GetTipsForContinueMission(scene));
            }
            else
            {
                IgMissionLoader.LoadMainMenuImmediately(initialLoadingProgress);
            }
        }
    }

    IEnumerator ProgressResourcesInitialize()
    {
        yield return new WaitForSeconds(2f);   // иначе при первоначальной установке игры <1 с. это не успеет сделать
        // Resources that are ready within the delay show no bar, and initialLoadingProgress stays
        // 0.
        if (IgSingletonClassic<IgResources>.i.isReady)
            yield break;

        bool progressSet = false;
        while (!IgSingletonClassic<IgResources>.i.isReady)
        {
            // The setup runs once, and only after the loading UI exists and is active and a
            // progress object is available.
            if (!progressSet && IgSingletonMonoBehaviour<IgLoadingUI>.isInstantiated && IgSingletonMonoBehaviour<IgLoadingUI>.i.isActive)
            {
                IgProgress progress = IgSingletonClassic<IgResources>.i.loadingProgress;
                if (progress != null)
                {
                    // Install/Unpack progress
                    progressSet = true;

                    IgSingletonMonoBehaviour<IgLoadingUI>.i.Setup(new IgProgressRange(progress, 0f, resourcesProgressPart), 0f);

                    // use when loading initialization
                    initialLoadingProgress = resourcesProgressPart;
                }
            }

            yield return null;
        }
    }

    public void OnMainMenu()
    {
        if (!pressed)
        {
            pressed = true;
            // Invoke calls by method name after a 0.5 second delay, so the string must match
            // MainMenu exactly.
            Invoke("MainMenu", 0.5f);
        }
    }

    void MainMenu()
    {
        dialog.Dismiss();
        // The handler is subscribed before BringIn so the load starts only after the loading UI
        // has fully appeared.
        IgSingletonMonoBehaviour<IgLoadingUI>.i.onBroughtIn += () =>
        {
            BrideRia.SuccessTryContinueGame();
            BrideRia.ClearContinueGame();
            IgMissionLoader.LoadMainMenuImmediately(0f);
        };
        IgSingletonMonoBehaviour<IgLoadingUI>.i.BringIn();
    }

    public void OnContinue()
    {
        if (!pressed)
        {
            pressed = true;
            Invoke("Continue", 0.5f);
        }
    }
    void Continue()
    {
        dialog.Dismiss();
        IgSingletonMonoBehaviour<IgLoadingUI>.i.onBroughtIn += () =>
        {
            string scene;
            // Starts from 0 because the loading bar is shown fresh here.
            BrideRia.ContinueGameLoad(0f, out scene);
            IgSingletonMonoBehaviour<IgLoadingUI>.i.SetTips(BrideRiaTips.GetTipsForContinueMission(scene));
        };
        IgSingletonMonoBehaviour<IgLoadingUI>.i.BringIn();
    }

    IEnumerator ShowUpdateInfo()
    {
        string[] ids = null;
        foreach (IgMessageBoxDialog.Information nfo in IgSingletonMonoBehaviour<IgMessageBoxDialog>.i.informations)
        {
            string id = nfo.id;
            // An id such as "UPD_2_5" becomes "2.5" and is kept only if its parsed version is
            // newer than the version at start and not newer than the running one.
            if (id.StartsWith("UPD_", System.StringComparison.OrdinalIgnoreCase))
            {
                int ver = -1;
                if (IgApp.ParseBundleVersion(id.Substring("UPD_".Length).Replace('_', '.'), ref ver) &&
                    ver > IgSingletonClassic<IgPlayerProfile>.i.bundleVersionAtStart &&
                    ver <= IgApp.bundleVersionNumber)
                {
                    IgUtils.ArrayAppend(ref ids, nfo.id);
                }
            }
        }

        // ids stays null when no entry matched, so nothing is shown.
        if (ids != null)
        {
            if (!need_restore_loading_ui)
            {
                IgSingletonMonoBehaviour<IgLoadingUI>.i.Dismiss();
                need_restore_loading_ui = true;
            }

            // Waits for any message box already open to close before showing this one.
            while (IgSingletonMonoBehaviour<IgMessageBoxDialog>.instance.IsShow)
                yield return null;

            bool cont = false;
            IgSingletonMonoBehaviour<IgMessageBoxDialog>.instance.ShowInfoRegim(() => { cont = true; }, ids);
            while (!cont)
                yield return null;
        }
    }

    IEnumerator ShowConversionInfo()
    {
        if (!need_restore_loading_ui)
        {
            IgSingletonMonoBehaviour<IgLoadingUI>.i.Dismiss();
            need_restore_loading_ui = true;
        }

        while (IgSingletonMonoBehaviour<IgMessageBoxDialog>.instance.IsShow)
            yield return null;
        
        // The message shows the gems and money amounts taken from the profile's conversion record.
        IgLocString text = new IgLocString(IgLocTag.GUI_GEMS_CONVERSION,IgSingletonClassic<IgPlayerProfile>.i.gemsConversion.gems,
                                                                         IgSingletonClassic<IgPlayerProfile>.i.gemsConversion.money);
        bool cont = false;
        // The callback sets cont when the player closes the box, ending the wait below.
        IgSingletonMonoBehaviour<IgMessageBoxDialog>.instance.Show(IgLocalizationTag.space,
            text, IgLocTag.GUI_CONTINUE, IgLocTag._TECHNICAL_SPACE, () => { cont = true; }, null, true, 1);
        while (!cont)
            yield return null;
    }
}
