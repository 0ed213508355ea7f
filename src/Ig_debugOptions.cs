/*
 * Debug-panel behaviour that shows or hides a set of debug buttons and handles their callbacks.
 * While combat exists, Update watches showDebug and enableDebug and switches the button objects
 * only when the combined state changes; it also keeps the mode label and the "accha" object in
 * step. The value-adjusting handlers change global settings such as time scale, input thresholds
 * and quality level, then call UpdateValues to refresh the matching labels. Start wires the secret
 * buttons to OnSecret, which adds or removes keys in the shared options' secretSkills array. Other
 * handlers log texture or sound lists, force garbage collection or unload unused assets, and many
 * have empty bodies.
 */
using UnityEngine;

using MemoryLeaksSearch;

public class Ig_debugOptions : MonoBehaviour
{
    public bool enableDebug { get; set; }
    public IgLocker hideElements = new IgLocker();

    public SpriteText mode;
    public SpriteText iCloudTimestamp;

    public bool hideShowACHHA = false;
    /// <summary>
    /// Records whether the debug buttons are currently shown, so Update activates or deactivates
    /// them only on a transition instead of every frame.
    /// </summary>
    private bool buttonsActive;


    public GameObject[] buttons;
    public GameObject[] testerButtons;
    public GameObject accha;
    public GameObject kill;

    public SpriteText moveThresholdValue;
    public SpriteText moveDeltaValue;
    public SpriteText dblTapPeriodValue;
    public SpriteText longTapPeriodValue;
    public SpriteText qualityValue;
    public SpriteText timescaleValue;
    public UIScrollList scrollUnitsList;
    public UIPanel scrollUnitsPanel;
    public GameObject scrollUnitsListItem;
    public IgInvisibleControl scrollUnitsBack;

    /// <summary>
    /// Always false here, so Update picks the buttons array rather than testerButtons.
    /// </summary>
    public bool testerMode
    {
        get { return false; }
    }

    /// <summary>
    /// Neither serialized nor shown in the inspector, so it starts false in every session and has
    /// to be set from code to reveal the panel.
    /// </summary>
    [System.NonSerialized]
    [HideInInspector]
    public bool showDebug = false;

    public UIButton [] secrets;

    public void OnVictory()
    {
    }

    public void OnDefeat()
    {
    }

    private void StopMission(BrideRiaState state)
    {
    }

    public void OnFPS()
    {
        IgDeviceDebugInfo.instance.Switch();
    }

    public void OnMode()
    {
    }

    public void OnSave()
    {
    }

    public void OnLoad()
    {
    }

    public void OnClearAssets() {
    }

    public void OnAddMoney()
    {
    }

    public void OnAddMoneyBig()
    {
    }

    public void OnAddGems()
    {
    }

    public void OnOpenMissions()
    {
    }

    public void OnResetProfile()
    {
    }

    public void OnAddLoot()
    {
    }

    public void OnAchievement()
    {
    }

    public void OnChallenge()
    {
    }

    public void OnHideShowAccha()
    {
    }

    public void OnRestart()
    {
    }

    void Update()
    {
        if (IgCombat.isInstantiated)
        {
            // Both flags must be true; on the first frame they are, the buttons are activated once
            // and the labels are refreshed.
            if (showDebug && enableDebug && !buttonsActive)
            {
                buttonsActive = true;

                GameObject[] curButtons = testerMode ? testerButtons : buttons;
                foreach (var button in curButtons)
                {
                    Util.SetActiveRecursivelySafe(button, true);
                }

                UpdateValues();
            }

            // Clearing either flag hides the buttons again, and resetting buttonsActive keeps this
            // from repeating on later frames.
            if ((!showDebug || !enableDebug) && buttonsActive)
            {
                buttonsActive = false;
                foreach (var button in buttons)
                {
                    Util.SetActiveRecursivelySafe(button, false);
                }
            }

            Util.SetActiveSafe(mode.gameObject, IgCombat.instance.demoMode);
        }

        // The activation call runs only when the wanted state differs from the current one, so
        // there is no recursive activation pass every frame.
        bool isActive = hideShowACHHA && !hideElements;
        if (isActive != Util.IsActiveSafe(accha))
        {
            Util.SetActiveRecursivelySafe(accha, isActive);
        }
    }

    public void OnTimescaleDn()
    {
        // Steps by 0.1 and clamps to 0..2; for example, 0.05 - 0.1 becomes 0 (paused) and 1.95 +
        // 0.1 becomes 2.
        Time.timeScale = Mathf.Clamp(Time.timeScale - 0.1f, 0f, 2f);
        UpdateValues();
    }

    public void OnTimescaleUp()
    {
        Time.timeScale = Mathf.Clamp(Time.timeScale + 0.1f, 0f, 2f);
        UpdateValues();
    }

    public void OnMoveThresholdDn()
    {
        // The input tuning values below are stepped by fixed amounts with no bound applied here.
        IgInput.moveThreshold -= 0.1f;
        UpdateValues();
    }

    public void OnMoveThresholdUp()
    {
        IgInput.moveThreshold += 0.1f;
        UpdateValues();
    }

    public void OnMoveDeltaDn()
    {
        IgInput.moveDelta -= 0.1f;
        UpdateValues();
    }

    public void OnMoveDeltaUp()
    {
        IgInput.moveDelta += 0.1f;
        UpdateValues();
    }

    public void OnDblTapPeriodDn()
    {
        IgInput.doubleTapPeriod -= 0.01f;
        UpdateValues();
    }

    public void OnDblTapPeriodUp()
    {
        IgInput.doubleTapPeriod += 0.01f;
        UpdateValues();
    }

    public void OnLongTapPeriodDn()
    {
        IgInput.longTapPeriod -= 0.01f;
        UpdateValues();
    }

    public void OnLongTapPeriodUp()
    {
        IgInput.longTapPeriod += 0.01f;
        UpdateValues();
    }

    public void OnQualityDn()
    {
        // Passing true applies expensive quality changes immediately; UpdateValues then shows the
        // new level's name.
        QualitySettings.DecreaseLevel(true);
        UpdateValues();
    }

    public void OnQualityUp()
    {
        QualitySettings.IncreaseLevel(true);
        UpdateValues();
    }

    public void OnGC()
    {
        Debug.Log("Garbage collect");
        System.GC.Collect();
    }

    public void OnUnloadUnused()
    {
        Debug.Log("Unload unused assets");
        Resources.UnloadUnusedAssets();
    }

    public void OnSkipTutorial()
    {
    }

    private static string SizeToString(int sz)
    {
        // Converts bytes to kilobytes with up to two decimals and digit grouping from the current
        // culture; in an English-style culture 1536 gives "1.5Kb" and 2097152 gives "2,048Kb".
        return (((float)sz)/1024f).ToString("#,##0.##") + "Kb";
    }

    /// <summary>
    /// Pairs a texture with its computed byte size so the list can be sorted by size.
    /// </summary>
    private class TextureDetails
    {
        public Texture texture;
        public int size;
    }

    public void OnTexturesList()
    {
        Object[] objects = Resources.FindObjectsOfTypeAll(typeof(Texture));
        TextureDetails [] details = new TextureDetails[objects.Length];

        for (int i = 0; i < objects.Length; ++i)
        {
            TextureDetails detail = new TextureDetails();
            detail.texture = (Texture)(objects[i]);
            detail.size = IgUtils.CalculateTextureSizeBytes(detail.texture);
            details[i] = detail;
        }

        // The comparer returns y - x, so the array ends up sorted largest first.
        System.Array.Sort(details, (TextureDetails x, TextureDetails y) => { return y.size - x.size; });

        string str = "Textures list:\n";
        int count = 0;

        int namedCount = 0;
        int namedSize = 0;
        int unnamedCount = 0;
        int unnamedSize = 0;

        foreach (TextureDetails detail in details)
        {
            if (!(string.IsNullOrEmpty(detail.texture.name)))
            {
                namedCount++;
                namedSize += detail.size;
            }
            else
            {
                unnamedCount++;
                unnamedSize += detail.size;
            }

            // Lines are logged in chunks of 500 per Debug.Log call, and only the first chunk
            // carries the header. The call after the loop logs whatever remains, which is an empty
            // string when the count is an exact multiple of 500.
            str += SizeToString(detail.size) + " [" + detail.texture.name + "]\n";
            count++;
            if (count == 500)
            {
                Debug.Log(str);
                str = string.Empty;
                count = 0;
            }
        }
        Debug.Log(str);

        // Named and unnamed textures are summed separately; a texture counts as unnamed when its
        // name is null or empty.
        Debug.Log("Total: " + SizeToString(namedSize + unnamedSize) +
            "\n   named (" + namedCount + ") " +
            SizeToString(namedSize) + 
            "\n   unnamed (" + unnamedCount + ") " +
            SizeToString(unnamedSize) +
            "\n");
    }

    public void OnSoundsList()
    {
        Object[] objects = Resources.FindObjectsOfTypeAll(typeof(AudioClip));
        string str = "Sounds list:\n";
        for (int i = 0; i < objects.Length; ++i)
        {
            str += "[" + objects[i].name + "]\n";
        }
        Debug.Log(str);
    }

    public void OnOpenItems()
    {
    }

    public void OnResAchs()
    {
    }

    public void OnKillAlly()
    {
    }

    public void OnKillEnemy()
    {
    }

    public void OnKillEnemyAll()
    {
    }

    public void OnWinshot()
    {
        // Runs only while a combat instance exists.
        if (IgCombat.isInstantiated)
            IgWinshotMaker.i.MakeShot(IgCombat.i.playerTeam, BrideRia.i.missionParams);
    }

    public void UpdateValues()
    {
        if (moveThresholdValue)
        {
            // In this custom numeric pattern the braces are copied literally, so 0.5 is shown as
            // "{0.5}".
            moveThresholdValue.Text = IgInput.moveThreshold.ToString("{0.#}");
        }
        if (moveDeltaValue)
        {
            moveDeltaValue.Text = IgInput.moveDelta.ToString("{0.#}");
        }
        if (dblTapPeriodValue)
        {
            dblTapPeriodValue.Text = IgInput.doubleTapPeriod.ToString("{0.##}");
        }
        if (longTapPeriodValue)
        {
            longTapPeriodValue.Text = IgInput.longTapPeriod.ToString("{0.##}");
        }
        if (qualityValue)
        {
            // QualitySettings.names is indexed by the current level so the label shows the level's
            // name rather than its number.
            qualityValue.Text = QualitySettings.names[QualitySettings.GetQualityLevel()];
        }
        if (timescaleValue)
        {
            timescaleValue.Text = Time.timeScale.ToString("{0.#}");
        }
    }

    void Start()
    {
        enableDebug = false;

        // Registers the back handler on the units-list control; this line and the loop below need
        // scrollUnitsBack and every secrets entry to be assigned.
        scrollUnitsBack.AddInputDelegate(OnInputUnitsListBack);

        if (secrets != null && secrets.Length > 0)
        {
            for (int i = 0; i < secrets.Length; ++i)
            {
                // Copies the loop index so each lambda captures its own value rather than the
                // shared loop variable.
                int k = i;
                secrets[i].AddInputDelegate((ref POINTER_INFO ptr) =>
                {
                    // Only taps toggle a secret; other pointer events are ignored.
                    if (ptr.evt != POINTER_INFO.INPUT_EVENT.TAP)
                        return;

                    OnSecret(k);
                });
                // Two toggles keep the same keys but set the button color to match. A key already
                // present is removed (black) and then re-added (red). An absent key is added and
                // then removed, ending black.
                OnSecret(k);
                OnSecret(k);
            }
        }

        // Switch off debug information
        OnFPS();
        OnFPS();
    }

    public void AddItems()
    {
    }

    /// <summary>
    /// Toggles the key for button i in the shared options array and colors the button red when the
    /// key is now present, black when it is absent; index 0 maps to "p_secret_1".
    /// </summary>
    private void OnSecret(int i)
    {
        // Returns without changing anything, colors included, while the options object is missing
        // or its array is null.
        if (!BrideRiaOptions.isInstantiated || BrideRiaOptions.instance.secretSkills == null)
            return;

        string str = "p_secret_" + (i + 1).ToString();
        if (IgUtils.ArrayContains(BrideRiaOptions.instance.secretSkills, str))
        {
            IgUtils.ArrayRemove(ref BrideRiaOptions.instance.secretSkills, str);
            secrets[i].spriteText.SetColor(Color.black);
        }
        else
        {
            IgUtils.ArrayAppend(ref BrideRiaOptions.instance.secretSkills, str);
            secrets[i].spriteText.SetColor(Color.red);
        }

    }

    public void OnDebGUI()
    {
        if (UIManager.IsInstantiated)
        {
            // Each press flips the UI manager's debug drawing; nothing happens if no manager
            // exists.
            UIManager.instance.DrawDebugInfo = !UIManager.instance.DrawDebugInfo;
        }
    }

    public void OnRemoteMode()
    {
    }

    private void OnSpawnUnit()
    {
    }

    private bool CheckCreateUnitCell()
    {
        return true;
    }

    private void OnInputSelectUnit(IgGUIInputHelper button, string name)
    {
    }

    private void HideUnitsList()
    {
    }

    void OnGUILog()
    {
    }

    void DestroyUnitsList()
    {
    }

    void OnInputUnitsListBack(ref POINTER_INFO info)
    {
    }

    void OnSelectChallenges()
    {
    }

    void EraseProfileCompletely()
    {
    }
}
