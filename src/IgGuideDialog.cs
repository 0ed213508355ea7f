/*
 * Drives one-time tutorial hints across menus and combat. Each public entry point tests a
 * per-profile hint flag, which CheckHint marks as seen at once, or other game state, then starts a
 * non-serialized RadicalRoutine for the sequence. Every sequence yields until the shared lock
 * counter is zero, then raises it together with BlockLock, so only one sequence owns the balloon
 * at a time. Inside the lock it spawns arrow or finger prefabs beside target objects, yields on
 * phrases queued to the GUI dialog or the combat portrait dialog, and destroys the pointers before
 * releasing. Combat sequences also pause play, hide panels and move the camera, then restore them.
 */
#define ENABLE_LOG

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public static class IgGuideDialog {
    // animation delays
    private const float HighlightFadeTime = 0.5f;
    /// <summary>
    /// Default delay passed to AddPhrase by the sequences that have no tuned timing of their own.
    /// </summary>
    private const float DialogDefaultTime = 1.0f;

    // prefab paths
    public const string GuidePointerPrefab = "GuideMousePointer";

    /// <summary>
    /// Unit id given to the combat portrait dialog for every portrait phrase, so all combat hints
    /// share one speaker.
    /// </summary>
    private static readonly string dialogUnit = "CHA_Grenade_1";
    /// <summary>
    /// Nesting counter behind isDialogLocked. Lock adds one and UnLock subtracts one. Sequences
    /// spin while it is non-zero, so every Lock needs a matching UnLock or later hints keep
    /// waiting.
    /// </summary>
    private static int lockedDialog = 0;
    /// <summary>
    /// One-shot flag: when set, the next UnLock lowers BlockLock one step more than lockedDialog
    /// and then clears it.
    /// </summary>
    private static bool needUnlock = false;

    /// <summary>
    /// Public copies of challenge and personnel tip tags. The sequences below show only the _C
    /// variants (challTip1c, challTip4c, tipPers10c).
    /// </summary>
    public static readonly IgLocalizationTag challTip1 = IgLocTag.GUI_TIP_CHALLENGES_1;
    public static readonly IgLocalizationTag challTip1c = IgLocTag.GUI_TIP_CHALLENGES_1_C;
    public static readonly IgLocalizationTag challTip4 = IgLocTag.GUI_TIP_CHALLENGES_4;
    public static readonly IgLocalizationTag challTip4c = IgLocTag.GUI_TIP_CHALLENGES_4_C;
    public static readonly IgLocalizationTag tipPers10 = IgLocTag.GUI_TIP_PERS_10;
    public static readonly IgLocalizationTag tipPers10c = IgLocTag.GUI_TIP_PERS_10_C;

    #region help methods
    /// <summary>
    /// The down and center helpers differ only in which of the dialog's balloon presets they
    /// install before queuing the phrase.
    /// </summary>
    static CoroutineReturn ShowDialogDown([LocalizationTag("GuideDialogDown")] IgLocalizationTag hint, float delay) {
        return ShowDialogWithPosition(hint, delay, IgGUIDialog.i.downPosition);
    }

    static CoroutineReturn ShowDialogCenter([LocalizationTag("GuideDialogCenter")] IgLocalizationTag hint, float delay) {
        return ShowDialogWithPosition(hint, delay, IgGUIDialog.i.centerPosition);
    }

    /// <summary>
    /// Widest local balloon preset: 500 to 600 wide, up to 12 lines, anchored middle-center at the
    /// origin. ShowDialogLocal1 uses it for the upgrade-characteristics tip.
    /// </summary>
    public static IgSpeechBalloon.Parameters localPosition1 =
        new IgSpeechBalloon.Parameters {
            ballonMaxWidth = 600.0f,
            ballonMinWidth = 500.0f,
            ballonMinHeight = 100.0f,
            ballonMaxNumberLines = 12,
            method = IgSpeechBalloon.AnhcorMethod.MIDDLE_CENTER,
            localPos = new Vector2(0.0f, 0.0f)
        };

    static CoroutineReturn ShowDialogLocal1([LocalizationTag("GuideDialogLocal1")] IgLocalizationTag hint, float delay) {
        return ShowDialogWithPosition(hint, delay, localPosition1);
    }

    /// <summary>
    /// Preset 300 to 330 wide. ShowShopItemImpl overwrites its localPos with the world x and y of a
    /// placeholder, and the static field keeps that value for any later ShowDialogLocal2 call.
    /// </summary>
    public static IgSpeechBalloon.Parameters localPosition2 =
        new IgSpeechBalloon.Parameters {
            ballonMaxWidth = 330.0f,
            ballonMinWidth = 300.0f,
            ballonMinHeight = 100.0f,
            ballonMaxNumberLines = 12,
            method = IgSpeechBalloon.AnhcorMethod.MIDDLE_CENTER,
            localPos = new Vector2(0.0f, 0.0f)
        };

    static CoroutineReturn ShowDialogLocal2([LocalizationTag("GuideDialogLocal2")] IgLocalizationTag hint, float delay) {
        return ShowDialogWithPosition(hint, delay, localPosition2);
    }

    /// <summary>
    /// Preset 300 to 400 wide. ShowCharacterUpdateCapImpl overwrites its localPos the same way, and
    /// the value persists afterwards.
    /// </summary>
    public static IgSpeechBalloon.Parameters localPosition3 =
        new IgSpeechBalloon.Parameters {
            ballonMaxWidth = 400.0f,
            ballonMinWidth = 300.0f,
            ballonMinHeight = 100.0f,
            ballonMaxNumberLines = 12,
            method = IgSpeechBalloon.AnhcorMethod.MIDDLE_CENTER,
            localPos = new Vector2(0.0f, 0.0f)
        };

    static CoroutineReturn ShowDialogLocal3([LocalizationTag("GuideDialogLocal3")] IgLocalizationTag hint, float delay) {
        return ShowDialogWithPosition(hint, delay, localPosition3);
    }

    /// <summary>
    /// Installs the preset on the shared balloon and queues the localized text. The preset stays on
    /// the balloon after this call, so a later phrase queued without a preset, such as one from
    /// ShowTextDialog, reuses whichever preset was set last. Sequences yield on the returned
    /// CoroutineReturn.
    /// </summary>
    static CoroutineReturn ShowDialogWithPosition(IgLocalizationTag hint, float delay, IgSpeechBalloon.Parameters pos) {
        IgGUIDialog.i.balloon.parameters = pos;
        return IgGUIDialog.i.AddPhrase(new IgLocString(hint).text, delay);
    }

    /// <summary>
    /// Same as ShowDialogDown, except that each two-character sequence of a backslash followed by e
    /// in the localized text becomes a space before queuing.
    /// </summary>
    static CoroutineReturn ShowOneDialogDown([LocalizationTag("GuideDialogOneDown")] IgLocalizationTag hint, float delay) {
        string str = new IgLocString(hint).text;
        string str2 = str.Replace("\\e", " ");
        IgGUIDialog.instance.balloon.parameters = IgGUIDialog.instance.downPosition;
        return IgGUIDialog.i.AddPhrase(str2, delay);
    }

    /// <summary>
    /// Queues text that is already built and does not touch the balloon preset, so the caller sets
    /// parameters first, as ShowTeamFailImpl does with downPosition.
    /// </summary>
    static CoroutineReturn ShowTextDialog(string txt, float delay) {
        return IgGUIDialog.i.AddPhrase(txt, delay);
    }

    /// <summary>
    /// Portrait phrases go to the combat UI's dialog rather than the GUI balloon, always under
    /// dialogUnit. hidePortrait is passed straight through.
    /// </summary>
    static CoroutineReturn ShowPortraitDialog([LocalizationTag("DialogPhrase")] IgLocalizationTag hint, bool hidePortrait) {
        return IgCombatUI.instance.Dialog.AddPhrase(dialogUnit, new IgLocString(hint).text, hidePortrait);
    }

    /// <summary>
    /// Changes only the world z of obj, to the dialog's z plus offset, and keeps x and y. With the
    /// dialog at z 10, arrows and fingers (offset 0.01) land at 10.01 and highlights (0.005) at
    /// 10.005, which fixes their depth order relative to the dialog.
    /// </summary>
    static void SetOffsetFromDialog(GameObject obj, float offset) {
        var v = obj.transform.position;
        v.z = IgGUIDialog.i.transform.position.z + offset;
        obj.transform.position = v;
    }

    /// <summary>
    /// Arrow pose is local position pos under parent, rotated angle degrees about Z. flip adds 180
    /// degrees about Y to mirror it, so angle 130 with flip gives local Euler (0, 180, 130).
    /// Returns null if the prefab cannot be instantiated, and callers keep null arrows. parent
    /// itself must be non-null.
    /// </summary>
    static GameObject CreateArrow(GameObject parent, Vector3 pos, float angle, bool flip) {
        GameObject prefab = IgUtils.InstantiatePrefab("Prefabs/Tutorial/GuideArrow", "GuideArrow");
        if (prefab == null) {
            return null;
        }

        prefab.transform.parent        = parent.transform;
        prefab.transform.localPosition = pos;
        prefab.transform.localEulerAngles =
        new Vector3(0.0f, flip ? 180.0f : 0.0f, angle);

        SetOffsetFromDialog(prefab, 0.01f);
        PlayAnimation(prefab, string.Empty);
        return prefab;
    }

    /// <summary>
    /// Puts the finger prefab under a new proxy, so the named clip moves the finger relative to the
    /// proxy. The proxy sits under parent, or at the world origin when parent is null. The finger
    /// is returned, not its proxy.
    /// </summary>
    static GameObject CreateFingerAnimated(GameObject parent, string anim) {
        var prefab = IgUtils.InstantiatePrefab("Prefabs/Tutorial/GuideMousePointer", "GuideFinger");
        if (prefab == null) {
            return null;
        }
        var proxy = new GameObject("GuideFingerProxy");

        if (parent != null) {
            proxy.transform.parent = parent.transform;
        } else {
            // An unparented transform's local space is world space, so the localPosition
            // assignment below keeps the proxy at the origin.
            proxy.transform.position = Vector3.zero;
        }

        prefab.transform.parent = proxy.transform;
        proxy.transform.localPosition = Vector3.zero;

        SetOffsetFromDialog(proxy, 0.01f);
        PlayAnimation(prefab, anim);
        return prefab;
    }

    public static GameObject CreateArrow(GameObject parent, Vector3 pos, float angle) {
        return CreateArrow(parent, pos, angle, false);
    }

    public static GameObject CreateArrowAnimated(GameObject parent, string anim) {
        return CreateArrowAnimated(parent, anim, false);
    }

    /// <summary>
    /// Works like CreateFingerAnimated but with the arrow prefab, and it returns the proxy, so
    /// destroying the result removes the proxy and the arrow together. If the prefab has no clip
    /// named anim, the proxy is returned and the arrow is not animated.
    /// </summary>
    public static GameObject CreateArrowAnimated(GameObject parent, string anim, bool stop) {
        var prefab = IgUtils.InstantiatePrefab("Prefabs/Tutorial/GuideArrow", "GuideArrow");
        if (prefab == null) {
            return null;
        }
        var proxy = new GameObject("GuideArrowProxy");

        if (parent != null) {
            proxy.transform.parent = parent.transform;
        } else {
            proxy.transform.position = Vector3.zero;
        }

        prefab.transform.parent = proxy.transform;
        proxy.transform.localPosition = Vector3.zero;

        SetOffsetFromDialog(proxy, 0.01f);
        AnimationState animState = prefab.animation[anim];
        if (animState == null) {
            return proxy;
        }
        // With stop, the clip's wrap mode is reset to Default and its time is set to its full
        // length before playing. ShowMissionNextImpl creates its three arrows this way.
        if (stop) {
            animState.wrapMode = WrapMode.Default;
            animState.time = animState.length;
            PlayAnimation(prefab, anim);
        } else {
            PlayAnimation(prefab, anim);
        }

        return proxy;
    }

    /// <summary>
    /// A null or empty anim plays the object's default clip. Any exception, such as one from a
    /// missing Animation component, is logged and swallowed, so a broken prefab cannot abort the
    /// calling sequence.
    /// </summary>
    static void PlayAnimation(GameObject go, string anim) {
        try {
            if (string.IsNullOrEmpty(anim)) {
                go.animation.Play();
            } else {
                go.animation.Play(anim);
            }
        } catch (Exception e) {
            Debug.LogError("Animaton play error: " + e.Message);
        }
    }

    /// <summary>
    /// Spawns a round highlight one unit toward the viewer in parent's local z, then resets its
    /// world z just above the dialog. Its SpriteRoot fades from black to mid grey over
    /// HighlightFadeTime. If the prefab has no SpriteRoot, it is destroyed and null is returned.
    /// </summary>
    static SpriteRoot CreateHighlight(GameObject parent) {
        var prefab = IgUtils.InstantiatePrefab("Prefabs/Tutorial/HighlightRound", "Highlight");
        if (prefab == null) {
            return null;
        }

        prefab.transform.parent        = parent.transform;
        prefab.transform.localPosition = new Vector3(0.0f, 0.0f, -1.0f);
        prefab.transform.localEulerAngles = Vector3.zero;
        SetOffsetFromDialog(prefab, 0.005f);

        var comp = prefab.GetComponent<SpriteRoot>();
        if (comp == null) {
            IgUtils.SafeDestroy(ref prefab);
            return null;
        }
        FadeSprite.Do(comp, EZAnimation.ANIM_MODE.FromTo,
                      new Color(0.0f, 0.0f, 0.0f, 1.0f),
                      new Color(0.5f, 0.5f, 0.5f, 1.0f),
                      EZAnimation.GetInterpolator(EZAnimation.EASING_TYPE.Linear),
                      HighlightFadeTime, 0.0f, null, null);

        return comp;
    }

    /// <summary>
    /// Same as CreateHighlight, except that when parent has a SpriteRoot the highlight is resized
    /// to twice that sprite, so a 120 by 40 sprite gives a 240 by 80 highlight. Without one, the
    /// prefab keeps its own size.
    /// </summary>
    static SpriteRoot CreateHighlightMega(GameObject parent) {
        var prefab = IgUtils.InstantiatePrefab("Prefabs/Tutorial/HighlightRound", "Highlight");
        if (prefab == null) {
            return null;
        }

        prefab.transform.parent        = parent.transform;
        prefab.transform.localPosition = new Vector3(0.0f, 0.0f, -1.0f);
        prefab.transform.localEulerAngles = Vector3.zero;
        SetOffsetFromDialog(prefab, 0.005f);

        var comp = prefab.GetComponent<SpriteRoot>();
        if (comp == null) {
            IgUtils.SafeDestroy(ref prefab);
            return null;
        }
        var parentSprite = parent.GetComponent<SpriteRoot>();
        if (parentSprite != null) {
            comp.SetSize(parentSprite.width * 2, parentSprite.height * 2);
        }
        FadeSprite.Do(comp, EZAnimation.ANIM_MODE.FromTo,
                      new Color(0.0f, 0.0f, 0.0f, 1.0f),
                      new Color(0.5f, 0.5f, 0.5f, 1.0f),
                      EZAnimation.GetInterpolator(EZAnimation.EASING_TYPE.Linear),
                      HighlightFadeTime, 0.0f, null, null);

        return comp;
    }

    /// <summary>
    /// Fades a highlight back to black over HighlightFadeTime and leaves the object in place. A
    /// null sprite is ignored.
    /// </summary>
    static void FadeHighlight(SpriteRoot sprite) {
        if (sprite == null) {
            return;
        }

        FadeSprite.Do(sprite, EZAnimation.ANIM_MODE.To,
                      new Color(0.0f, 0.0f, 0.0f, 1.0f),
                      EZAnimation.GetInterpolator(EZAnimation.EASING_TYPE.Linear),
                      HighlightFadeTime, 0.0f, null, null);

    }

    /// <summary>
    /// Creates a child of obj named ControlClone. It carries an IgInvisibleControl and a
    /// BoxCollider with the same center and size as obj's, on obj's layer. Its world z is the
    /// dialog's z minus offset, which puts it on the opposite side of the dialog from the arrows.
    /// Returns null when obj is null or has no BoxCollider.
    /// </summary>
    static IgInvisibleControl CloneControl(GameObject obj, float offset) {
        if (obj == null) {
            return null;
        }

        var collider = obj.GetComponent<BoxCollider>();
        if (collider == null) {
            return null;
        }
        var prefab = new GameObject("ControlClone");

        prefab.transform.parent        = obj.transform;
        prefab.transform.localPosition = Vector3.zero;
        prefab.transform.localEulerAngles = Vector3.zero;
        prefab.layer = obj.gameObject.layer;
        SetOffsetFromDialog(prefab, -offset);

        var cloneCollider = prefab.AddComponent<BoxCollider>();
        cloneCollider.center = collider.center;
        cloneCollider.size = collider.size;

        return prefab.AddComponent<IgInvisibleControl>();
    }

    /// <summary>
    /// True when the ray hits this collider at any distance.
    /// </summary>
    static bool TraceCol(Collider col, Ray ray) {
        RaycastHit hit;
        return col.Raycast(ray, out hit, float.PositiveInfinity);
    }

    /// <summary>
    /// A null or empty array counts as a hit, so with no colliders every pointer is treated as
    /// inside. Otherwise the result is true as soon as any collider is hit.
    /// </summary>
    static bool TraceCol(Collider[] cols, Ray ray) {
        if (cols == null || cols.Length == 0) {
            return true;
        }

        for (int i = 0; i < cols.Length; i++) {
            if (TraceCol(cols[i], ray)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True while any sequence holds the lock. Each sequence polls it on every resumption before
    /// calling Lock.
    /// </summary>
    private static bool isDialogLocked {
        get { return lockedDialog != 0; }
    }

    /// <summary>
    /// Raises the local counter and the dialog's BlockLock together, so the two stay in step.
    /// </summary>
    private static void Lock() {
        ++lockedDialog;
        ++IgGUIDialog.i.BlockLock;
    }

    /// <summary>
    /// Undoes one Lock. If needUnlock was set, BlockLock drops one extra step and the flag is
    /// cleared.
    /// </summary>
    private static void UnLock() {
        --lockedDialog;
        --IgGUIDialog.i.BlockLock;
        if (needUnlock) {
            needUnlock = false;
            --IgGUIDialog.i.BlockLock;
        }
    }

    // checking and setting hints
    static bool CheckHint(IgPlayerProfile.TutorialHint hint) {
        // Consumes a one-time hint. Returns false when hints are globally blocked or the hint was
        // already seen. Otherwise it records the hint in the profile immediately and returns true,
        // so the hint counts as shown even if its sequence never finishes.
        if (IgTutorialHacks.blockHints) {
            return false;
        }
        if (IgPlayerProfile.i.GetHint(hint)) {
            return false;
        }
        IgPlayerProfile.i.SetHint(hint);
        return true;
    }

    /// <summary>
    /// True only when every mission of the tutorial pack is complete. A missing pack counts as
    /// incomplete, while a pack with no missions counts as complete.
    /// </summary>
    static bool IsTutorialComplete() {
        var pack = IgDatabase.i.GetMissionPackByIdentificator(IgDatabase.MissionPack.Ident.TUTOR);
        if (pack == null) {
            return false;
        }
        foreach (var mission in pack.missions) {
            if (!IgPlayerProfile.i.IsMissionComplete(mission.ident)) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Requires the first two tutorial missions to be complete. A missing pack, or one with fewer
    /// than two missions, returns true: a one-mission pack passes without its mission being
    /// checked.
    /// </summary>
    public static bool IsMoneyShopOpen() {
        var pack = IgDatabase.i.GetMissionPackByIdentificator(IgDatabase.MissionPack.Ident.TUTOR);
        if (pack == null) {
            return true;
        }
        if (pack.missions.Length < 2) {
            return true;
        }
        if (!IgPlayerProfile.i.IsMissionComplete(pack.missions[0].ident)) {
            return false;
        }
        if (!IgPlayerProfile.i.IsMissionComplete(pack.missions[1].ident)) {
            return false;
        }

        return true;
    }

    public static bool IsSkillInfoAvailable() {
        return true;
    }

    /// <summary>
    /// Every sequence starts here. The routine is flagged not to be serialized and is run
    /// immediately. The handle is returned so a caller can cancel it, as
    /// ShowUnitInfoUpgradeCharacteristicsImpl does with its arrow mover.
    /// </summary>
    static RadicalRoutine StartGuideCoroutine(IEnumerator extendedCoRoutine) {
        RadicalRoutine r = RadicalRoutine.Create(extendedCoRoutine);
        r.dontSerialize = true;
        r.Run();
        return r;
    }

    #endregion

    #region missions
    // Mission list: About pack list
    public static void ShowMissionsAbout(GameObject packs_arrowplace, GameObject missions_arrowplace, GameObject misdesc_arrowplace) {
        // Public entry points follow one shape: CheckHint marks the hint seen, then the coroutine
        // starts, and the sequence itself runs later.
        if (CheckHint(IgPlayerProfile.TutorialHint.MISSIONS_ABOUT)) {
            StartGuideCoroutine(ShowMissionsAboutImpl(packs_arrowplace, missions_arrowplace, misdesc_arrowplace));
        }
    }

    private static IEnumerator ShowMissionsAboutImpl(GameObject packs_arrowplace, GameObject missions_arrowplace, GameObject misdesc_arrowplace) {
        // Every sequence begins with this wait. No yield sits between leaving the loop and Lock(),
        // so two waiting sequences cannot both pass in the same step.
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        // One arrow variable is reused: the first arrow is destroyed before the second is made,
        // and each is skipped when its place is null.
        GameObject arrow = null;
        if (packs_arrowplace != null) {
            arrow = CreateArrowAnimated(packs_arrowplace, "GuideArrowMissionPacksMove");
        }

        yield return ShowDialogDown(IgLocTag.GUI_TIP_MISSION_1, 2.4f);
        IgUtils.SafeDestroy(ref arrow);

        if (missions_arrowplace != null) {
            arrow = CreateArrowAnimated(missions_arrowplace, "GuideArrowMissionListShortMove");
        }

        yield return ShowDialogDown(IgLocTag.GUI_TIP_MISSION_2, 1.5f);
        IgUtils.SafeDestroy(ref arrow);

        UnLock();
    }

    // Mission list: About Mexican pack
    public static void ShowMissionsMexPack(GameObject packsPlace) {
        if (CheckHint(IgPlayerProfile.TutorialHint.MISSIONS_MEX_PACK)) {
            StartGuideCoroutine(ShowMissionsMexPackImpl(packsPlace));
        }
    }

    private static IEnumerator ShowMissionsMexPackImpl(GameObject packsPlace) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        GameObject arrow = null;
        if (packsPlace != null) {
            // Static arrow at local offset (-76, 58) under the packs place, rotated 130 degrees
            // and mirrored.
            arrow = CreateArrow(packsPlace, new Vector3(-76, 58, 0), 130.0f, true);
        }

        yield return ShowDialogCenter(IgLocTag.GUI_TIP_MISSION_4, 2.4f);

        IgUtils.SafeDestroy(ref arrow);

        UnLock();
    }

    // Mission list: Mexican pack selected
    public static void ShowMissionsMexPackSelected() {
        // The tutorial check runs before CheckHint, so the hint is not consumed until the whole
        // tutorial pack is complete.
        if (!IsTutorialComplete()){
            return;
        }
        if (CheckHint(IgPlayerProfile.TutorialHint.MISSIONS_MEX_PACK_SELECTED)) {
            StartGuideCoroutine(ShowMissionsMexPackSelectedImpl());
        }
    }

    private static IEnumerator ShowMissionsMexPackSelectedImpl() {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        yield return ShowDialogCenter(IgLocTag.GUI_TIP_MISSION_5, 0.5f);

        UnLock();
    }

    // Mission list: About difficulty settings for mexican pack
    public static void ShowMissionDifficultyAbout(GameObject place) {
        if (CheckHint(IgPlayerProfile.TutorialHint.MISSIONS_AFTER_FIRST_MEX_MISSION)) {
            StartGuideCoroutine(ShowMissionDifficultyAboutImpl(place));
        }
    }

    private static IEnumerator ShowMissionDifficultyAboutImpl(GameObject place) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        GameObject arrow = null;
        if (place != null) {
            // Mirrored arrow at local offset (165, 180) under place, rotated 130 degrees.
            arrow = CreateArrow(place, new Vector3(165, 180, 0), 130.0f, true);
        }

        yield return ShowDialogDown(IgLocTag.GUI_TIP_MISSION_8, 0.5f);

        IgUtils.SafeDestroy(ref arrow);
        UnLock();
    }

    // Mission info: About lock button and mission "complite"
    public static void ShowMissionCap(GameObject arrowparent) {
        // ShowMissionCap, ShowMissionPackCap and ShowMissionPackInfo each consume their own hint
        // flag but run the same sequence, so each shows once, independently of the others.
        if (CheckHint(IgPlayerProfile.TutorialHint.MISSIONS_LOCK_MISS)) {
            StartGuideCoroutine(ShowMissionCapImpl(arrowparent));
        }
    }

    // Mission info: About lock button
    public static void ShowMissionPackCap(GameObject arrowparent) {
        if (CheckHint(IgPlayerProfile.TutorialHint.MISSIONS_LOCK_PACK)) {
            StartGuideCoroutine(ShowMissionCapImpl(arrowparent));
        }
    }

    // Mission info: About info button
    public static void ShowMissionPackInfo(GameObject arrowparent) {
        if (CheckHint(IgPlayerProfile.TutorialHint.MISSIONS_INFO_PACK)) {
            StartGuideCoroutine(ShowMissionCapImpl(arrowparent));
        }
    }

    private static IEnumerator ShowMissionCapImpl(GameObject arrowparent) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        GameObject arrow = null;
        if (arrowparent != null) {
            arrow = CreateArrowAnimated(arrowparent, "GuideArrowDescNoMove");
        }

        // The balloon is made non-renderable around an empty phrase, so only the arrow is visible
        // while the phrase is held. Rendering is switched back on for later dialogs.
        IgGUIDialog.instance.SetRenderable(false);
        yield return ShowDialogDown(IgLocalizationTag.empty, 0.3f);
        IgGUIDialog.instance.SetRenderable(true);

        IgUtils.SafeDestroy(ref arrow);
        UnLock();
    }

    // Mission info: About "complite missions" button
    public static void ShowMissionComplite(GameObject arrowparent) {
        if (CheckHint(IgPlayerProfile.TutorialHint.MISSIONS_SELECT_COMP)) {
            StartGuideCoroutine(ShowMissionCompliteImpl(arrowparent));
        }
    }

    private static IEnumerator ShowMissionCompliteImpl(GameObject arrowparent) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        GameObject arrow = null;
        if (arrowparent != null) {
            arrow = CreateArrowAnimated(arrowparent, "GuideArrowGoSelect");
        }

        yield return ShowDialogDown(IgLocTag.GUI_TIP_MISSION_9, DialogDefaultTime);

        IgUtils.SafeDestroy(ref arrow);
        UnLock();
    }

    // Mission info: About "next"
    public static void ShowMissionNext(GameObject descplace, GameObject goplace, GameObject punctsplace) {
        if (CheckHint(IgPlayerProfile.TutorialHint.MISSIONS_SELECT_NEXT)) {
            StartGuideCoroutine(ShowMissionNextImpl(descplace, goplace, punctsplace));
        }
    }

    private static IEnumerator ShowMissionNextImpl(GameObject descplace, GameObject goplace, GameObject punctsplace) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        GameObject arrow1 = null, arrow2 = null, arrow3 = null;
        if (descplace != null) {
            // All three arrows are created with stop and share one hidden empty phrase, as in
            // ShowMissionCapImpl. Each place is optional.
            arrow1 = CreateArrowAnimated(descplace, "GuideArrowDescNoMove", true);
        }
        if (goplace != null) {
            arrow2 = CreateArrowAnimated(goplace, "GuideArrowGoSelect", true);
        }
        if (punctsplace != null) {
            arrow3 = CreateArrowAnimated(punctsplace, "GuideArrowListPunct", true);
        }
        IgGUIDialog.instance.SetRenderable(false);
        yield return ShowDialogCenter(IgLocalizationTag.empty, 0.3f);
        IgGUIDialog.instance.SetRenderable(true);

        IgUtils.SafeDestroy(ref arrow1);
        IgUtils.SafeDestroy(ref arrow2);
        IgUtils.SafeDestroy(ref arrow3);
        UnLock();
    }
    #endregion

    #region characters team about
    // delegate for carousel about
    public delegate float RotateCarouselTo(string charId);

    // Character selection: About carousel
    public static void ShowCarouselAbout(GameObject[] indicators, RotateCarouselTo rot) {
        if (CheckHint(IgPlayerProfile.TutorialHint.TEAM_CAROUSEL)) {
            StartGuideCoroutine(ShowCarouselAboutImpl(indicators, rot));
        }
    }

    private static IEnumerator ShowCarouselAboutImpl(GameObject[] indicators, RotateCarouselTo rot) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        GameObject arrow = null;
        // One second passes before the first phrase. The arrow variable stays null until the
        // finger steps.
        yield return new WaitForSeconds(1.0f);

        yield return ShowDialogDown(IgLocTag.GUI_TIP_CAROUSEL_1, 1.0f);

        // Fingers are made without a parent, so their proxies sit at the world origin.
        arrow = CreateFingerAnimated(null, "GuideFingerCarouselDrag");
        yield return ShowDialogDown(IgLocTag.GUI_TIP_CAROUSEL_2, 1.0f);
        IgUtils.SafeDestroy(ref arrow);

        arrow = CreateFingerAnimated(null, "GuideFingerCarouselRot");
        yield return new WaitForSeconds(1);
        // rot is called with the character id when this phrase is queued. Its returned value plus
        // 0.5 becomes the phrase delay, so a return of 1.2 gives 1.7.
        yield return ShowDialogDown(IgLocTag.GUI_TIP_CAROUSEL_3, rot("CHA_Assault_1") + 0.5f);
        IgUtils.SafeDestroy(ref arrow);

        // The caller's indicators array is overwritten in place: each element becomes the arrow
        // created under it and is then destroyed through that slot. The caller cannot rely on the
        // array's contents afterwards.
        if (indicators != null && indicators.Length > 0) {
            for (int i = 0; i < indicators.Length; ++i) {
                indicators[i] = CreateArrow(indicators[i], new Vector3(0, -70, 0), 20.0f, true);
            }
            yield return ShowDialogDown(IgLocTag.GUI_TIP_CAROUSEL_4, DialogDefaultTime);
            for (int i = 0; i < indicators.Length; ++i) {
                IgUtils.SafeDestroy(ref indicators[i]);
            }
        }
        UnLock();
    }

    // Character selection: You takes not full team...
    public static void ShowTeamFail(GameObject[] icons, string[] names) {
        // No hint flag is involved, so this sequence runs on every call with non-empty icons and
        // names.
        if (icons == null || icons.Length == 0 || names == null || names.Length == 0) {
            return;
        }
        StartGuideCoroutine(ShowTeamFailImpl(icons, names));
    }

    private static IEnumerator ShowTeamFailImpl(GameObject[] icons, string[] names) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        // ShowTextDialog sets no preset, so the down preset is installed here before the text is
        // queued.
        IgGUIDialog.instance.balloon.parameters = IgGUIDialog.instance.downPosition;
        // icons is rewritten in place, like the carousel indicators. Null entries stay null and
        // are skipped.
        for (int i = 0; i < icons.Length; ++i) {
            if (icons[i] != null) {
                icons[i] = CreateArrowAnimated(icons[i], "GuideArrowTeamIcon");
            }
        }
        // Builds the tip followed by each localized name. A space goes before every name and a
        // comma after all but the last, so names A, B, C produce tip + " A, B, C".
        string text = IgLocalization.instance.GetString(IgLocTag.GUI_TIP_TEAM_COMPL);
        for (int i = 0; i < names.Length; ++i) {
            text += " " + IgLocalization.instance.GetString(IgUnit.GetNameTag(names[i]));
            if (i != names.Length - 1) {
                text += ",";
            }
        }
        yield return ShowTextDialog(text, DialogDefaultTime);

        for (int i = 0; i < icons.Length; ++i) {
            IgUtils.SafeDestroy(ref icons[i]);
        }

        UnLock();
    }

    // Character selection: About character selection
    public static void ShowCharIconAbout() {
        if (CheckHint(IgPlayerProfile.TutorialHint.TEAM_ICON_TAP)) {
            StartGuideCoroutine(ShowCharIconAboutImpl());
        }
    }

    private static IEnumerator ShowCharIconAboutImpl() {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        yield return ShowDialogDown(IgLocTag.GUI_TIP_TEAM_ICON, DialogDefaultTime);

        UnLock();
    }

    // Character selection: About change of secondary weapon
    public static bool ShowSecondaryAbout(GameObject specials) {
        // The character-selection entry points return true when they started a sequence, and false
        // when the hint was blocked or already seen.
        if (CheckHint(IgPlayerProfile.TutorialHint.TEAM_ARC_SECONDARY)) {
            StartGuideCoroutine(ShowSecondaryAboutImpl(specials));
            return true;
        }
        return false;
    }

    private static IEnumerator ShowSecondaryAboutImpl(GameObject specials) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        GameObject arrow = null;
        if (specials != null) {
            arrow = CreateArrowAnimated(specials, "GuideArrowInfoArcSecondary");
        }

        yield return ShowDialogDown(IgLocTag.GUI_TIP_TEAM_5, DialogDefaultTime);

        IgUtils.SafeDestroy(ref arrow);
        UnLock();
    }

    // Character selection: About change of primary weapon
    public static bool ShowPrimaryAbout(GameObject primary) {
        if (CheckHint(IgPlayerProfile.TutorialHint.TEAM_ARC_PRIMARY)) {
            StartGuideCoroutine(ShowPrimaryAboutImpl(primary));
            return true;
        }
        return false;
    }

    private static IEnumerator ShowPrimaryAboutImpl(GameObject primary) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        GameObject arrow = null;
        if (primary != null) {
            arrow = CreateArrowAnimated(primary, "GuideArrowInfoArcPrimary");
        }

        yield return ShowDialogDown(IgLocTag.GUI_TIP_TEAM_6, DialogDefaultTime);

        IgUtils.SafeDestroy(ref arrow);
        UnLock();
    }

    // Character selection: About transport slot on
    public static bool ShowSlotOnAbout(GameObject slot) {
        if (CheckHint(IgPlayerProfile.TutorialHint.TEAM_ARC_SLOT_ON)) {
            StartGuideCoroutine(ShowSlotOnAboutImpl(slot));
            return true;
        }
        return false;
    }

    private static IEnumerator ShowSlotOnAboutImpl(GameObject slot) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        GameObject arrow = null;
        if (slot != null) {
            arrow = CreateArrowAnimated(slot, "GuideArrowInfoArcSlot");
        }

        yield return ShowDialogDown(IgLocTag.GUI_TIP_TEAM_SLOTON, DialogDefaultTime);

        IgUtils.SafeDestroy(ref arrow);
        UnLock();
    }

    // Character selection: About transport slot off
    public static bool ShowSlotOffAbout(GameObject slot) {
        if (CheckHint(IgPlayerProfile.TutorialHint.TEAM_ARC_SLOT_OFF)) {
            StartGuideCoroutine(ShowSlotOffAboutImpl(slot));
            return true;
        }
        return false;
    }

    private static IEnumerator ShowSlotOffAboutImpl(GameObject slot) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        GameObject arrow = null;
        if (slot != null) {
            arrow = CreateArrowAnimated(slot, "GuideArrowInfoArcSlot");
        }

        yield return ShowDialogDown(IgLocTag.GUI_TIP_TEAM_SLOTOFF, DialogDefaultTime);

        IgUtils.SafeDestroy(ref arrow);
        UnLock();
    }

    // Character selection: About change character array name
    public static bool ShowInfoArcNameAbout(GameObject but) {
        if (CheckHint(IgPlayerProfile.TutorialHint.TEAM_ARC_NAME)) {
            StartGuideCoroutine(ShowInfoArcNameAboutImpl(but));
            return true;
        }
        return false;
    }

    private static IEnumerator ShowInfoArcNameAboutImpl(GameObject but) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        GameObject arrow = null;
        if (but != null) {
            arrow = CreateArrowAnimated(but, "GuideArrowInfoArcName");
        }

        // Unlike its sibling sequences, this one uses the center preset.
        yield return ShowDialogCenter(IgLocTag.GUI_TIP_TEAM_NAME, DialogDefaultTime);

        IgUtils.SafeDestroy(ref arrow);
        UnLock();
    }

    // Character selection: About user interface for remove character
    public static bool ShowInfoArcCenterAbout() {
        if (CheckHint(IgPlayerProfile.TutorialHint.TEAM_ARC_CENTER)) {
            StartGuideCoroutine(ShowInfoArcCenterAboutImpl());
            return true;
        }
        return false;
    }

    private static IEnumerator ShowInfoArcCenterAboutImpl() {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        yield return ShowDialogDown(IgLocTag.GUI_TIP_TEAM_CENTER, DialogDefaultTime);

        UnLock();
    }
    #endregion

    #region character and equipment information
    // About shop of this characters' items
    public static void ShowShopItem(GameObject descitem_place, GameObject packs_place, GameObject leftdialog_place) {
        // Shop, challenge and unit-info hints return early while BrideRia.isInstantiated is true.
        // This test runs before CheckHint, so the flag is not consumed.
        if (BrideRia.isInstantiated) {
            return;
        }
        if (CheckHint(IgPlayerProfile.TutorialHint.UNIT_INFO_SHOP_ITEM)) {
            StartGuideCoroutine(ShowShopItemImpl(descitem_place, packs_place, leftdialog_place));
        }
    }

    private static IEnumerator ShowShopItemImpl(GameObject descitem_place, GameObject packs_place, GameObject leftdialog_place) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        // leftdialog_place is read without a null check, so it must be non-null. Its world x and y
        // become the position of the shared localPosition2 preset, which keeps that value.
        localPosition2.localPos = new Vector2(leftdialog_place.transform.position.x, leftdialog_place.transform.position.y);

        GameObject arrow = null;
        if (descitem_place != null) {
            arrow = CreateArrowAnimated(descitem_place, "GuideArrowDescMove");
        }
        yield return ShowDialogLocal2(IgLocTag.GUI_TIP_EQUIP_4, DialogDefaultTime);
        IgUtils.SafeDestroy(ref arrow);

        if (packs_place != null) {
            arrow = CreateArrowAnimated(packs_place, "GuideArrowPacksMove");
        }
        yield return ShowDialogLocal2(IgLocTag.GUI_TIP_EQUIP_5, DialogDefaultTime);
        IgUtils.SafeDestroy(ref arrow);

        UnLock();
    }

    // About challenges panel
    public static void ShowChallengesPanel(GameObject place, UIPanel[] panels) {
        if (BrideRia.isInstantiated) {
            return;
        }
        if (CheckHint(IgPlayerProfile.TutorialHint.CHALLENGES_PANEL)) {
            StartGuideCoroutine(ShowChallengesPanelImpl(place, panels));
        }
    }

    private static IEnumerator ShowChallengesPanelImpl(GameObject place, UIPanel[] panels) {
        // Before anything is shown, waits until none of the given panels reports IsTransitioning,
        // checking again on each resumption. A null array skips the wait, but any entries present
        // must be non-null.
        if (panels != null) {
            while (true) {
                bool isMoving = false;
                foreach (var p in panels) {
                    if (p.IsTransitioning) {
                        isMoving = true;
                    }
                }
                if (!isMoving) {
                    break;
                }
                yield return null;
            }
        }
        GameObject arrow = null;
        if (place != null) {
            arrow = CreateArrowAnimated(place, "GuideArrowChallengesMove");
        }

        yield return ShowDialogDown(challTip1c, 0.5f);

        IgUtils.SafeDestroy(ref arrow);
    }

    // About "challenges bar"
    public static void ShowChallengesInfo(IgChallengeBarClass bar, Camera cam) {
        if (CheckHint(IgPlayerProfile.TutorialHint.CHALLENGE_PAUSEINFO)) {
            StartGuideCoroutine(ShowChallengesInfoImpl(bar, cam));
        }
    }

    private static IEnumerator ShowChallengesInfoImpl(IgChallengeBarClass bar, Camera cam) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();
        // Waits 0.6 seconds after taking the lock before pointing at anything.
        yield return new WaitForSeconds(0.6f);

        GameObject arrow = null;
        // A supplied camera replaces the dialog's camera before the arrows appear.
        if (cam != null) {
            IgGUIDialog.instance.ReplaceCamera(cam, 0.1f);
        }
        if (bar != null) {
            arrow = CreateArrowAnimated(bar.gameObject, "GuideArrowChallengeButtonsMove");
        }

        yield return ShowDialogDown(challTip1c, 1.0f);

        IgUtils.SafeDestroy(ref arrow);
        
        if (bar != null) {
            arrow = CreateArrowAnimated(bar.gameObject, "GuideArrowChallengeBarMove");
        }
        // This phrase has a zero delay, unlike the 1.0 used for the other three phrases of this
        // sequence.
        yield return ShowDialogDown(IgLocTag.GUI_TIP_CHALLENGES_3, 0.0f);

        IgUtils.SafeDestroy(ref arrow);
        if (bar != null) {
            arrow = CreateArrowAnimated(bar.gameObject, "GuideArrowChallengePointsMove");
        }
        yield return ShowDialogDown(IgLocTag.GUI_TIP_CHALLENGES_5, 1.0f);

        IgUtils.SafeDestroy(ref arrow);
        if (bar != null) {
            // The mark arrow is parented to a child transform named fingerChallengeMarkPoint. If
            // bar has no such child, the phrase still shows without an arrow.
            var mp = IgUtils.FindTransform("fingerChallengeMarkPoint", bar.gameObject.transform);
            if (mp != null) {
                arrow = CreateArrowAnimated(mp.gameObject, "GuideArrowChallengeMark");
            }
        }
        yield return ShowDialogDown(challTip4c, 1.0f);

        IgUtils.SafeDestroy(ref arrow);
        UnLock();
    }

    // About rocket-launcher ammo and additional damage
    public static void ShowUnitInfoSpecialSkill(GameObject place) {
        if (BrideRia.isInstantiated) {
            return;
        }
        if (CheckHint(IgPlayerProfile.TutorialHint.UNIT_INFO_SPECIAL_SKILL)) {
            StartGuideCoroutine(ShowUnitInfoSpecialSkillImpl(place));
        }
    }

    private static IEnumerator ShowUnitInfoSpecialSkillImpl(GameObject place) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        GameObject arrow = null;
        if (place != null) {
            arrow = CreateArrowAnimated(place, "GuideArrowLeftPanelMove 2");
        }

        yield return ShowDialogCenter(IgLocTag.GUI_TIP_PERS_13, DialogDefaultTime);

        IgUtils.SafeDestroy(ref arrow);
        UnLock();
    }

    // About pressing of braces for statistics
    public static void ShowUnitInfoBaseCharacteristics(GameObject place, List<GameObject> canUpgradeObjects) {
        // NeedShowUnitInfoBaseCharacteristics followed by SetHint does the job of CheckHint plus
        // the BrideRia test. Callers can query the Need method alone without consuming the hint.
        if (NeedShowUnitInfoBaseCharacteristics()) {
            IgPlayerProfile.i.SetHint(IgPlayerProfile.TutorialHint.UNIT_INFO_BASE_CHRACTERISTICS);
            StartGuideCoroutine(ShowUnitInfoBaseCharacteristicsImpl(place, canUpgradeObjects));
        }
    }

    public static bool NeedShowUnitInfoBaseCharacteristics() {
        if (IgTutorialHacks.blockHints) {
            return false;
        }
        if (BrideRia.isInstantiated) {
            return false;
        }
        if (IgPlayerProfile.i.GetHint(IgPlayerProfile.TutorialHint.UNIT_INFO_BASE_CHRACTERISTICS)) {
            return false;
        }
        return true;
    }

    private static IEnumerator ShowUnitInfoBaseCharacteristicsImpl(GameObject place, List<GameObject> canUpgradeObjects) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        GameObject arrow = null;
        if (place != null) {
            arrow = CreateArrowAnimated(place, "GuideArrowLeftPanelMove 1");
        }

        yield return ShowDialogCenter(IgLocTag.GUI_TIP_PERS_1, DialogDefaultTime);

        IgUtils.SafeDestroy(ref arrow);
        // The lock is released before chaining, so the follow-up sequence can take it. That call
        // applies its own checks and may start nothing.
        UnLock();

        ShowUnitInfoUpgradeCharacteristics(place, canUpgradeObjects);
    }

    // About braces with available upgrades of statistics
    public static void ShowUnitInfoUpgradeCharacteristics(GameObject place, List<GameObject> canUpgradeObjects) {
        if (BrideRia.isInstantiated) {
            return;
        }
        // Null or empty lists return early, so ShowUpgradeArrowsImpl always receives at least one
        // element.
        if (canUpgradeObjects == null || canUpgradeObjects.Count == 0) {
            return;
        }
        if (!IsTutorialComplete()) {
            return;
        }
        if (CheckHint(IgPlayerProfile.TutorialHint.UNIT_INFO_UPGRADE_CHRACTERISTICS)) {
            StartGuideCoroutine(ShowUnitInfoUpgradeCharacteristicsImpl(place, canUpgradeObjects));
        }
    }

    private static IEnumerator ShowUnitInfoUpgradeCharacteristicsImpl(
    GameObject place, List<GameObject> canUpgradeObjects) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        RadicalRoutine arrowRoutine = null;
        GameObject arrow = null;
        // One arrow, rotated 90 degrees, is moved across the upgradable objects by a separate
        // routine while the phrase is shown. That routine is cancelled before the arrow is
        // destroyed.
        if (place != null && canUpgradeObjects != null && canUpgradeObjects.Count != 0) {
            arrow = CreateArrow(place, Vector3.zero, 90.0f);
            arrowRoutine = StartGuideCoroutine(ShowUpgradeArrowsImpl(canUpgradeObjects, arrow));
        }
        yield return ShowDialogLocal1(IgLocTag.GUI_TIP_PERS_2, 1.0f);

        if (arrowRoutine != null) {
            arrowRoutine.Cancel();
        }
        IgUtils.SafeDestroy(ref arrow);
        UnLock();
    }

    // About buttons of characteristics upgrade
    public static void ShowUnitInfoUpgradeCharacteristicsButton
    (GameObject buttonPlace, GameObject bonusPlace, bool special) {
        // special selects which hint flag is consumed, the special or the normal upgrade button,
        // and which tip the sequence shows. Both cases require a finished tutorial.
        if (BrideRia.isInstantiated) {
            return;
        }
        if (!IsTutorialComplete()) {
            return;
        }
        if (special == false) {
            if (CheckHint(IgPlayerProfile.TutorialHint.UNIT_INFO_UPGRADE_CHRACTERISTICS_BUTTON)) {
                StartGuideCoroutine(ShowUnitInfoUpgradeCharacteristicsButtonImpl(buttonPlace, bonusPlace, special));
            }
        } else {
            if (CheckHint(IgPlayerProfile.TutorialHint.UNIT_INFO_UPGRADE_SPECIAL_BUTTON)) {
                StartGuideCoroutine(ShowUnitInfoUpgradeCharacteristicsButtonImpl(buttonPlace, bonusPlace, special));
            }
        }
    }

    private static IEnumerator ShowUnitInfoUpgradeCharacteristicsButtonImpl
    (GameObject buttonPlace, GameObject bonusPlace, bool special) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        GameObject arrow = null;
        if (buttonPlace != null) {
            arrow = CreateArrow(buttonPlace, Vector3.zero, 180.0f);
        }

        if (special == true) {
            yield return ShowDialogCenter(IgLocTag.GUI_TIP_PERS_4, DialogDefaultTime);
        } else {
            yield return ShowDialogCenter(IgLocTag.GUI_TIP_PERS_3, DialogDefaultTime);
        }

        IgUtils.SafeDestroy(ref arrow);

        // The bonus step runs only when bonusPlace is given, and its arrow is mirrored, unlike the
        // button arrow.
        if (bonusPlace != null) {
            arrow = CreateArrow(bonusPlace, Vector3.zero, 180.0f, true);
            yield return ShowDialogCenter(IgLocTag.GUI_TIP_PERS_5, DialogDefaultTime);

            IgUtils.SafeDestroy(ref arrow);
        }
        UnLock();
    }

    /// <summary>
    /// Loops forever, stepping through the list once per second and wrapping, so with three objects
    /// the arrow visits 0, 1, 2, 0 and so on. Each stop puts the arrow 10 units right of and 10
    /// above the object's world position, keeping the arrow's own z. It needs a non-empty list and
    /// ends only when cancelled.
    /// </summary>
    private static IEnumerator ShowUpgradeArrowsImpl(List<GameObject> canUpgradeObjects, GameObject arrow) {
        int pos = 0;
        while (true) {
            var p = canUpgradeObjects[pos].transform.position;
            arrow.transform.position = new Vector3(p.x + 10, p.y + 10, arrow.transform.position.z);
            yield return new WaitForSeconds(1.0f);
            pos++;
            if (pos >= canUpgradeObjects.Count) {
                pos = 0;
            }
        }
    }

    // About equipment: categories and about to pickup items from equipment
    public static void ShowEquipmentInfo(GameObject[] filterTabs) {
        // Same pattern as the base-characteristics hint: the Need test runs first, then the flag
        // is set directly.
        if (NeedShowEquipmentInfo()) {
            IgPlayerProfile.i.SetHint(IgPlayerProfile.TutorialHint.UNIT_INFO_EQUIPMENT_INFO);
            StartGuideCoroutine(ShowEquipmentInfoImpl(filterTabs));
        }
    }

    public static bool NeedShowEquipmentInfo() {
        if (IgTutorialHacks.blockHints) {
            return false;
        }
        if (BrideRia.isInstantiated) {
            return false;
        }
        if (IgPlayerProfile.i.GetHint(IgPlayerProfile.TutorialHint.UNIT_INFO_EQUIPMENT_INFO)) {
            return false;
        }
        return true;
    }

    private static IEnumerator ShowEquipmentInfoImpl(GameObject[] filterTabs) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        // filterTabs and its entries are read without null checks after the first phrase, because
        // CreateArrow reads each parent's transform.
        var dialog = ShowDialogCenter(IgLocTag.GUI_TIP_PERS_8, DialogDefaultTime);
        yield return dialog;

        var arrows = new GameObject[filterTabs.Length];
        for (int i = 0; i < filterTabs.Length; ++i) {
            arrows[i] = CreateArrow(filterTabs[i], new Vector3(17, -32, 0), 10.0f, true);
        }
        dialog = ShowDialogDown(IgLocTag.GUI_TIP_PERS_9, DialogDefaultTime);

        yield return dialog;
        for (int i = 0; i < arrows.Length; ++i) {
            IgUtils.SafeDestroy(ref arrows[i]);
        }

        // The closing tip shows only after the tab arrows are gone.
        yield return ShowDialogCenter(tipPers10c, DialogDefaultTime);
        UnLock();
    }

    // About equipment: if player has no money, he is going to shop
    public static void ShowUnitInfoShop() {
        if (BrideRia.isInstantiated) {
            return;
        }
        if (CheckHint(IgPlayerProfile.TutorialHint.UNIT_INFO_SHOP)) {
            StartGuideCoroutine(ShowUnitInfoShopImpl());
        }
    }

    private static IEnumerator ShowUnitInfoShopImpl() {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        yield return ShowDialogCenter(IgLocTag.GUI_TIP_EQUIP_3, DialogDefaultTime);

        UnLock();
    }

    // About equipment: player has some money
    public static void ShowUnitInfoInventory() {
        if (BrideRia.isInstantiated) {
            return;
        }
        if (CheckHint(IgPlayerProfile.TutorialHint.UNIT_INFO_INVENTORY)) {
            StartGuideCoroutine(ShowUnitInfoInventoryImpl());
        }
    }

    private static IEnumerator ShowUnitInfoInventoryImpl() {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        yield return ShowDialogCenter(IgLocTag.GUI_TIP_EQUIP_2, DialogDefaultTime);

        UnLock();
    }

    // About equipment: all categories with items
    public static bool ShowUnitInfoChests(Action onEnd) {
        if (BrideRia.isInstantiated) {
            return false;
        }
        if (CheckHint(IgPlayerProfile.TutorialHint.UNIT_INFO_CHESTS)) {
            StartGuideCoroutine(ShowUnitInfoChestsImpl(onEnd));
            return true;
        }
        return false;
    }

    private static IEnumerator ShowUnitInfoChestsImpl(Action onEnd) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        yield return ShowDialogCenter(IgLocTag.GUI_TIP_EQUIP_1, DialogDefaultTime);
        yield return ShowDialogCenter(IgLocTag.GUI_TIP_EQUIP_1A, DialogDefaultTime);

        // onEnd runs after the lock is released, so anything it starts that waits on the lock can
        // proceed.
        UnLock();

        if (onEnd != null) {
            onEnd();
        }
    }

    // About characteristic upgrade button
    public static void ShowCharacterUpdateCap(GameObject dialog_place, GameObject cap, GameObject button) {
        if (BrideRia.isInstantiated) {
            return;
        }
        if (CheckHint(IgPlayerProfile.TutorialHint.UNIT_INFO_CAP)) {
            StartGuideCoroutine(ShowCharacterUpdateCapImpl(dialog_place, cap, button));
        }
    }

    private static IEnumerator ShowCharacterUpdateCapImpl(GameObject dialog_place, GameObject cap, GameObject button) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        // dialog_place must be non-null. Its world x and y go into the shared localPosition3
        // preset, which keeps them.
        localPosition3.localPos = new Vector2(dialog_place.transform.position.x, dialog_place.transform.position.y);

        GameObject arrow = null;
        // The phrase is queued before the arrow is created, and its handle is yielded only
        // afterwards, so the arrow appears while the dialog is already queued.
        var d = ShowDialogLocal3(IgLocTag.GUI_TIP_PERS_16, 3.0f);
        if (button != null) {
            arrow = CreateArrowAnimated(button, "GuideArrowInfoUpgradeButton");
        }
        yield return d;

        IgUtils.SafeDestroy(ref arrow);
        UnLock();
    }

    // Character adding and dropping guide
    public static void ShowChangeItemInfo() {
        if (CheckHint(IgPlayerProfile.TutorialHint.UNIT_TRY_CHANGE_ITEM)) {
            StartGuideCoroutine(ShowChangeItemInfoImpl());
        }
    }

    private static IEnumerator ShowChangeItemInfoImpl() {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        yield return ShowDialogCenter(IgLocTag.GUI_TIP_CHANGE_ITEMS, DialogDefaultTime);

        UnLock();
    }

    /// <summary>
    /// True only when BrideRia is not instantiated and the loaded mission parameters exist and mark
    /// a tutorial mission.
    /// </summary>
    public static bool BeforeTutorialMode() {
        if (BrideRia.isInstantiated) {
            return false;
        }
        if (!IgMissionLoader.ParametersExists) {
            return false;
        }
        if (!IgMissionLoader.Parameters.mission.isTutorial) {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Also requires the current tutorial mission to be still uncompleted.
    /// </summary>
    public static bool BeforeUncompletedTutorialMode() {
        if (!BeforeTutorialMode()) {
            return false;
        }
        if (IgPlayerProfile.i.IsMissionComplete(IgMissionLoader.Parameters.mission.ident)) {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Shown only after the current tutorial mission is complete and the profile owns at least one
    /// ammunition whose database entry exists with a non-zero price. Unknown ids and free entries
    /// are skipped. The hint is consumed only after these checks pass.
    /// </summary>
    public static void ShowUnitSkinInfo() {
        if (!BeforeTutorialMode()) {
            return;
        }
        if (!IgPlayerProfile.i.IsMissionComplete(IgMissionLoader.Parameters.mission.ident)) {
            return;
        }
        bool found = false;
        string[] ammos = IgPlayerProfile.instance.AmmunitionData;

        if (ammos == null || ammos.Length == 0) {
            return;
        }

        for (int i = 0; i < ammos.Length; i++) {
            IgDatabase.Ammunition ammo = IgDatabase.instance.FindAmmunitionById(ammos[i]);
            if (ammo == null || ammo.price == 0) {
                continue;
            }
            found = true;
            break;
        }

        if (!found) {
            return;
        }

        if (CheckHint(IgPlayerProfile.TutorialHint.UNIT_SKIN_INFO)) {
            StartGuideCoroutine(ShowUnitSkinInfoImpl());
        }
    }

    private static IEnumerator ShowUnitSkinInfoImpl() {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        yield return ShowDialogCenter(IgLocTag.GUI_TIP_SKIN, DialogDefaultTime);

        UnLock();
    }

    /// <summary>
    /// Returns true when the game is not in an uncompleted tutorial mission. Otherwise it starts
    /// the tip and returns false. No hint flag is used, so the tip repeats on every call in that
    /// mode.
    /// </summary>
    public static bool ShowUnitTryUpgradeInfo() {
        if (!BeforeUncompletedTutorialMode()) {
            return true;
        }
        StartGuideCoroutine(ShowUnitTryUpgradeInfoImpl());
        return false;
    }

    private static IEnumerator ShowUnitTryUpgradeInfoImpl() {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        yield return ShowDialogCenter(IgLocTag.GUI_TIP_UPGRADE_TRY, DialogDefaultTime);

        UnLock();
    }
    #endregion

    #region game process helpers
    public static void ShowItemSlot(GameObject slot, Action onSlot, Camera cam) {
        if (CheckHint(IgPlayerProfile.TutorialHint.UNIT_INFO_TRANSPORT_EMPTY_SLOT)) {
            StartGuideCoroutine(ShowItemSlotImpl(slot, onSlot, cam));
        }
    }

    /// <param name="onSlot">called if player successfully taps to the slot. not called is slot is wrong</param>
    private static IEnumerator ShowItemSlotImpl(GameObject slot, Action onSlot, Camera cam) {
        // block dialogs
        while (isDialogLocked) {
            yield return null;
        }
        Lock();
        if (cam != null) {
            IgGUIDialog.instance.ReplaceCamera(cam, 0.1f);
        }

        GameObject finger = null;
        if (slot != null) {
            finger = CreateFingerAnimated(slot, "Tutorial_Finger_Tap_single");
        }

        // clicked is overwritten on every tap while the phrase is up, so only the last tap before
        // the dialog ends counts. It is true when that tap's ray hits slot's collider.
        bool clicked = false;

        EZInputDelegate inpDel = (ref POINTER_INFO ptr) => {
            clicked = TraceCol(slot.collider, ptr.ray);
        };
        IgGUIDialog.instance.tapInput += inpDel;
        yield return ShowDialogDown(IgLocTag.GUI_TIP_INFO_1, DialogDefaultTime);

        IgUtils.SafeDestroy(ref finger);
        IgGUIDialog.instance.tapInput -= inpDel;

        // Only a tap on the slot triggers onSlot and, after a one-second pause, the follow-up tip.
        // Otherwise the sequence just releases the lock.
        if (clicked) {
            if (onSlot != null) {
                onSlot();
            }
            yield return new WaitForSeconds(1.0f);

            yield return ShowDialogDown(IgLocTag.GUI_TIP_INFO_2, DialogDefaultTime);
            IgUtils.SafeDestroy(ref finger);
        }
        UnLock();
    }

    /// <summary>
    /// Bundle returned by CreateScrollArrows: the arrow object, the slider it sits on, and the hint
    /// that hides it for good once the user scrolls.
    /// </summary>
    public class ScrollArrows {
        public GameObject go;
        public UISlider scroll;
        public IgPlayerProfile.TutorialHint hint;
    }

    /// <summary>
    /// Returns null for a null slider or a prefab that failed to load. The arrows start hidden at x
    /// equal to half the slider width minus 40, so a 300-wide slider puts them at 110. Their z
    /// comes from knobStartPosDelta.
    /// </summary>
    public static ScrollArrows CreateScrollArrows(UISlider scroll, IgPlayerProfile.TutorialHint hint) {
        if (scroll == null) {
            return null;
        }
        var arrows = new ScrollArrows();

        arrows.hint = hint;
        arrows.go = IgUtils.InstantiatePrefab("Prefabs/Tutorial/scroll_helper_arrow", "ScrollArrows");
        arrows.scroll = scroll;
        if (arrows.go == null) {
            return null;
        }

        arrows.go.SetParent(scroll.gameObject);

        arrows.go.SetRenderableRecursively(false);

        arrows.go.transform.localPosition = new Vector3(scroll.width * 0.5f - 40.0f, 0.0f, scroll.knobStartPosDelta.z);

        // onScroll is declared as null first so the lambda can capture the variable and unregister
        // itself. On the first user change it marks the hint seen, detaches, and hides the arrows,
        // so they never show again for that profile.
        EZValueChangedDelegate onScroll = null;
        onScroll = (IUIObject obj) => {
            IgPlayerProfile.i.SetHint(hint);
            if (obj is UISlider) {
                ((UISlider)obj).RemoveValueChangedByUserDelegate(onScroll);
            }
            SetScrollArrows(arrows, false);
        };
        scroll.AddValueChangedByUserDelegate(onScroll);

        return arrows;
    }

    public static void SetScrollArrows(ScrollArrows arrows, bool show) {
        if (arrows == null) {
            return;
        }
        if (arrows.go == null) {
            return;
        }
        // Arrows show only when requested, the hint is unseen, the slider has a scroll list, and
        // not all of that list is in view. If any test fails, they are hidden and their animation
        // stopped.
        bool should = show && !IgPlayerProfile.i.GetHint(arrows.hint) && arrows.scroll.scrolllist != null && !arrows.scroll.scrolllist.AllInView;
        arrows.go.SetRenderableRecursively(should);

        // When showing, the object is activated before its animation plays. When hiding, only the
        // animation is stopped and the object's active state is left as is.
        if (arrows.go.animation != null) {
            if (should) {
                Util.SetActiveSafe(arrows.go, true);
                arrows.go.animation.Play();
            } else {
                arrows.go.animation.Stop();
            }
        }
    }

    public static void CheckScrollArrowsByUser(ScrollArrows arrows) {
        if (arrows == null) {
            return;
        }
        if (arrows.go == null) {
            return;
        }

        if (arrows.scroll == null) {
            return;
        }
        // Uses the same visibility test as SetScrollArrows, without the show request, and calls
        // OnChangeByUser on the slider when the arrows would be visible.
        bool should = !IgPlayerProfile.i.GetHint(arrows.hint) && arrows.scroll.scrolllist != null && !arrows.scroll.scrolllist.AllInView;
        if (should) {
            arrows.scroll.OnChangeByUser();
        }
    }

    //Bonuses
    public static void ShowBonusDialog(object lookObj) {
        if (lookObj == null) {
            return;
        }

        if (CheckHint(IgPlayerProfile.TutorialHint.BONUS_LOOT)) {
            StartGuideCoroutine(ShowBonusDialogImpl(lookObj));
        }
    }

    private static IEnumerator ShowBonusDialogImpl(object lookObj) {
        while (isDialogLocked) {
            yield return null;
        }

        Lock();
        // Pauses with lookObj as the key and hides the main panel under the same key. The camera
        // then looks at and zooms toward lookObj on an exclusive thread, while the prior camera
        // state is kept in st.
        BrideRia.instance.pause += lookObj;
        IgCombatUI.i.HideMainPanel(lookObj);

        var st = IgCamera.instance.state;
        IgCamera.instance.AddExclusiveThread(new IgCameraLookAt(lookObj, 1.0f, true) & new IgCameraZoom(1.0f, 1.0f));

        yield return new WaitForSeconds(1.0f);
        // The lock is released while the portrait phrase plays and retaken afterwards. The counter
        // is zero during the phrase, so other waiting sequences can pass their wait loop then.
        UnLock();

        yield return ShowPortraitDialog(IgLocTag.GUI_TIP_BONUS, true);
        Lock();

        // Returns the camera to the state captured before the look-at, then undoes the panel and
        // the pause using the same lookObj key.
        yield return IgCamera.instance.AddExclusiveThread(new IgCameraChangeState(st));

        IgCombatUI.i.ShowMainPanel(lookObj);
        BrideRia.instance.pause -= lookObj;
        UnLock();
    }

    /// <summary>
    /// Query-only counterpart of ShowBonusDialog that also excludes tutorial mode and marks
    /// nothing.
    /// </summary>
    public static bool NeedShowBonusDialog() {
        if (IgTutorialHacks.blockHints) {
            return false;
        }
        if (BrideRia.isTutorialMode) {
            return false;
        }
        if (IgPlayerProfile.instance.GetHint(IgPlayerProfile.TutorialHint.BONUS_LOOT)) {
            return false;
        }
        return true;
    }

    public static void ShowPickupBonusDialog(IgSkill bonus) {
        IgPlayerProfile.TutorialHint hintId;
        // Bonus types with no mapping in GetBonusHitId show nothing.
        if (!GetBonusHitId(bonus, out hintId)) {
            return;
        }
        if (CheckHint(hintId)) {
            StartGuideCoroutine(ShowPickupBonusDialogImpl(bonus));
        }
    }

    private static IEnumerator ShowPickupBonusDialogImpl(IgSkill bonus) {
        while (isDialogLocked) {
            yield return null;
        }

        Lock();
        BrideRia.instance.pause += bonus;
        IgCombatUI.i.HideMainPanel(bonus);
        // The tip tag is built from the bonus type name, for example GUI_TIP_BONUS_HP for HP, and
        // a shared help phrase follows it.
        var strid = GetBonusTipTag(bonus.raw.bonus);
        UnLock();

        yield return ShowPortraitDialog(strid, true);
        yield return ShowPortraitDialog(IgLocTag.GUI_TIP_BONUS_HELP, true);
        Lock();

        IgCombatUI.i.ShowMainPanel(bonus);
        BrideRia.instance.pause -= bonus;
        UnLock();
    }

    /// <summary>
    /// Same tests as ShowPickupBonusDialog plus the tutorial-mode exclusion, without consuming the
    /// hint. Unmapped bonus types give false.
    /// </summary>
    public static bool NeedShowPickupBonusDialog(IgSkill bonus) {
        if (BrideRia.isTutorialMode) {
            return false;
        }
        IgPlayerProfile.TutorialHint hintId;
        if (!GetBonusHitId(bonus, out hintId)) {
            return false;
        }
        if (IgTutorialHacks.blockHints) {
            return false;
        }
        if (IgPlayerProfile.instance.GetHint(hintId)) {
            return false;
        }
        return true;
    }

    public static bool GetBonusHitId(IgSkill bonus, out IgPlayerProfile.TutorialHint hintId) {
        // Maps HP, AP, CD, DMG and RF to their own hint flags and returns true. Any other type
        // returns false and leaves hintId as BONUS_LOOT.
        hintId = IgPlayerProfile.TutorialHint.BONUS_LOOT;
        switch (bonus.raw.bonus) {
        case IgDatabase.Skill.BonusType.HP:
            hintId = IgPlayerProfile.TutorialHint.BONUS_LOOT_HP;
            break;
        case IgDatabase.Skill.BonusType.AP:
            hintId = IgPlayerProfile.TutorialHint.BONUS_LOOT_AP;
            break;
        case IgDatabase.Skill.BonusType.CD:
            hintId = IgPlayerProfile.TutorialHint.BONUS_LOOT_CD;
            break;
        case IgDatabase.Skill.BonusType.DMG:
            hintId = IgPlayerProfile.TutorialHint.BONUS_LOOT_DMG;
            break;
        case IgDatabase.Skill.BonusType.RF:
            hintId = IgPlayerProfile.TutorialHint.BONUS_LOOT_RF;
            break;
        default:
            return false;
        }
        return true;
    }

    public static void ShowDestroyBonusDialog(IgSkill bonus) {
        if (CheckHint(IgPlayerProfile.TutorialHint.BONUS_DESTROY)) {
            StartGuideCoroutine(ShowDestroyBonusDialogImpl(bonus));
        }
    }

    private static IEnumerator ShowDestroyBonusDialogImpl(IgSkill bonus) {
        while (isDialogLocked) {
            yield return null;
        }

        Lock();
        // Pause and panel hiding are keyed by the bonus object, and the same key undoes them after
        // the phrase. The lock is dropped while the phrase plays.
        BrideRia.instance.pause += bonus;
        IgCombatUI.i.HideMainPanel(bonus);
        UnLock();

        yield return ShowPortraitDialog(IgLocTag.GUI_TIP_BONUS_DESTROY, true);
        Lock();

        IgCombatUI.i.ShowMainPanel(bonus);
        BrideRia.instance.pause -= bonus;
        UnLock();
    }

    public static bool NeedShowDestroyBonusDialog() {
        if (IgTutorialHacks.blockHints) {
            return false;
        }
        if (BrideRia.isTutorialMode) {
            return false;
        }
        if (IgPlayerProfile.instance.GetHint(IgPlayerProfile.TutorialHint.BONUS_DESTROY)) {
            return false;
        }
        return true;
    }

    public static void ShowNewCharacterDialog(UIScrollList list, IgTeamIconList.TeamIconButton[] tbuttons, int[] indexes) {
        // Runs on every call; no hint flag is involved.
        StartGuideCoroutine(ShowNewCharacterDialogImpl(list, tbuttons, indexes));
    }

    private static IEnumerator ShowNewCharacterDialogImpl(UIScrollList list, IgTeamIconList.TeamIconButton[] tbuttons, int[] indexes) {
        while (isDialogLocked) {
            yield return null;
        }

        Lock();
        yield return new WaitForSeconds(0.1f); // update
        if (list != null && indexes != null && indexes.Length > 0 && tbuttons != null && tbuttons.Length > 0) {
            // Scrolls to the last index given and pulses the border of each button whose index
            // appears in indexes. With indexes {2, 5}, the list scrolls to item 5 and buttons 2
            // and 5 pulse. The loop never reaches indexes at or above tbuttons.Length.
            list.ScrollToItem(indexes[indexes.Length - 1], 1.0f);

            for (int i = 0; i < tbuttons.Length; ++i) {
                // The lambda captures the loop variable i. FindIndex runs immediately, so each
                // check compares against the current i.
                if (Array.FindIndex(indexes, (obj) => {
                    return obj == i;
                }) != -1) {
                    AddPulseAnimation(tbuttons[i].border_white);
                }
            }
            yield return new WaitForSeconds(2.0f);
        }

        UnLock();
    }

    /// <summary>
    /// The pulse takes two seconds in total. Scale goes to 1.1 in one second and back to 1 in the
    /// next, while the colour goes to red and back to white over the same halves. Each second step
    /// starts from the first step's completion callback.
    /// </summary>
    static void AddPulseAnimation(SpriteRoot obj) {
        float animScale = 1.1f;
        float animFade = 2F;

        AnimateScale.Do(obj.gameObject, EZAnimation.ANIM_MODE.To, new Vector3(animScale, animScale, 1f),
                        EZAnimation.GetInterpolator(EZAnimation.EASING_TYPE.CubicEaseOut), animFade * 0.5f, 0f,
                        null, (a) => {
            AnimateScale.Do(obj.gameObject, EZAnimation.ANIM_MODE.To, Vector3.one,
                            EZAnimation.GetInterpolator(EZAnimation.EASING_TYPE.CubicEaseOut), animFade * 0.5f, 0f,
                            null, null);
        });

        FadeSprite.Do(obj, EZAnimation.ANIM_MODE.To, Color.red,
        EZAnimation.GetInterpolator(EZAnimation.EASING_TYPE.Glitch), animFade * 0.5f, 0f, null,
        (a) => {
            FadeSprite.Do(obj, EZAnimation.ANIM_MODE.To, Color.white,
            EZAnimation.GetInterpolator(EZAnimation.EASING_TYPE.Glitch), animFade * 0.5f, 0f, null, null);
        });
    }

    /// <summary>
    /// Yields, for each database skill whose bonus type is not NONE, the same tag GetBonusTipTag
    /// builds at runtime. Skills sharing a type yield duplicates.
    /// </summary>
    [LocalizationTag]
    private static IEnumerator LocalizationTags() {
        foreach (var skill in IgDatabase.i.Skills()) {
            if (skill.bonus != IgDatabase.Skill.BonusType.NONE) {
                yield return GetBonusTipTag(skill.bonus);
            }
        }
    }

    private static IgLocalizationTag GetBonusTipTag(IgDatabase.Skill.BonusType bonus) {
        // The tag name is GUI_TIP_BONUS_ plus the upper-cased enum name, so DMG gives
        // GUI_TIP_BONUS_DMG.
        return new IgLocalizationTag("GUI_TIP_BONUS_" + bonus.ToString().ToUpper());
    }
    #endregion

    #region achievements
    public static void ShowAchievementsAbout(GameObject gc_place_1, GameObject gc_place_2, GameObject total_place, GameObject totalkill_place) {
        if (CheckHint(IgPlayerProfile.TutorialHint.ACHIEVEMENTCENTER_ABOUT)) {
            StartGuideCoroutine(ShowAchievementsAboutImpl(gc_place_1, gc_place_2, total_place, totalkill_place));
        }
    }

    private static IEnumerator ShowAchievementsAboutImpl(GameObject gc_place_1, GameObject gc_place_2, GameObject total_place, GameObject totalkill_place) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        // After half a second, the two-arrow step runs only when both places are given. The total
        // and total-kill tips always show, with arrows only for non-null places.
        yield return new WaitForSeconds(0.5f);

        GameObject arrow1 = null;
        GameObject arrow2 = null;

        if (gc_place_1 != null && gc_place_2 != null) {
            arrow1 = CreateArrowAnimated(gc_place_1, "GuideArrowGameCenterButton");
            arrow2 = CreateArrowAnimated(gc_place_2, "GuideArrowGameCenterButton");
            yield return ShowDialogCenter(IgLocTag.GUI_TIP_ACHIEVEMENTS_1, DialogDefaultTime);

            IgUtils.SafeDestroy(ref arrow1);
            IgUtils.SafeDestroy(ref arrow2);
        }

        if (total_place != null) {
            arrow1 = CreateArrowAnimated(total_place, "GuideArrowGameCenterTotal");
        }
        yield return ShowDialogCenter(IgLocTag.GUI_TIP_ACHIEVEMENTS_2, DialogDefaultTime);

        IgUtils.SafeDestroy(ref arrow1);
        if (totalkill_place != null) {
            arrow1 = CreateArrowAnimated(totalkill_place, "GuideArrowGameCenterTotalKill");
        }
        yield return ShowDialogCenter(IgLocTag.GUI_TIP_ACHIEVEMENTS_3, DialogDefaultTime);

        IgUtils.SafeDestroy(ref arrow1);

        UnLock();
    }
    #endregion

    #region task panel
    public static void ShowTaskPanel() {
        // Runs only during the Plan turn while Team1 is the side. These tests come before
        // CheckHint, so the hint waits for that moment.
        if (IgCombat.instance.turn != IgCombat.Turn.Plan) {
            return;
        }
        if (IgCombat.instance.side != IgUnit.Side.Team1) {
            return;
        }
        if (CheckHint(IgPlayerProfile.TutorialHint.TASK_PANEL)) {
            StartGuideCoroutine(ShowTaskPanelImpl());
        }
    }

    private static IEnumerator ShowTaskPanelImpl() {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        if (IgCombatUI.i.camera != null) {
            IgGUIDialog.instance.ReplaceCamera(IgCombatUI.i.camera, 0.1f);
        }

        // Pulls the task panel out, adds the LockGuideDialog key to autoPullInDisabled, and waits
        // until the panel reports pulled out. The key is removed at the end.
        IgCombatUI.i.TaskPanel.PullOut(false);
        string lockString = "LockGuideDialog";
        IgCombatUI.i.TaskPanel.autoPullInDisabled += lockString;

        while (!IgCombatUI.i.TaskPanel.isPulledOut) {
            yield return null;
        }
        // The lock is released before the arrow and the two portrait phrases, and this sequence
        // does not take it again.
        UnLock();

        GameObject arrow = CreateArrow(IgCombatUI.i.TaskPanel.guideArrowLocator, new Vector3(0.0f, 0.0f, 0.0f), 120.0f, true);

        yield return ShowPortraitDialog(IgLocTag.GUI_TIP_DUDE_1, false);
        yield return ShowPortraitDialog(IgLocTag.GUI_TIP_DUDE_2, true);

        IgUtils.SafeDestroy(ref arrow);

        IgCombatUI.i.TaskPanel.autoPullInDisabled -= lockString;
    }
    #endregion

    #region counter panel
    public static IEnumerator ShowCounterPanel() {
        // Returns an iterator rather than starting a routine. The hint is checked and marked only
        // when the caller starts enumerating it, not when this method is called.
        if (!CheckHint(IgPlayerProfile.TutorialHint.COUNTER_PANEL)) {
            yield break;
        }
        yield return ShowCounterPanelHint(IgLocTag.GUI_TIP_COUNTER_1);
    }

    public static IEnumerator ShowSpawnCounterPanel() {
        if (!CheckHint(IgPlayerProfile.TutorialHint.SPAWN_COUNTER_PANEL)) {
            yield break;
        }
        yield return ShowCounterPanelHint(IgLocTag.GUI_TIP_SPAWN_COUNTER);
    }

    /// <summary>
    /// Same flow as the task panel, applied to the counter panel: pull out, hold with the
    /// LockGuideDialog key, release the lock, point an unmirrored arrow, show the portrait phrase,
    /// then remove the key.
    /// </summary>
    public static IEnumerator ShowCounterPanelHint([LocalizationTag("DialogPhrase")] IgLocalizationTag hint) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        if (IgCombatUI.i.camera != null) {
            IgGUIDialog.instance.ReplaceCamera(IgCombatUI.i.camera, 0.1f);
        }

        IgCombatUI.i.CounterPanel.PullOut(false);
        string lockString = "LockGuideDialog";
        IgCombatUI.i.CounterPanel.autoPullInDisabled += lockString;

        while (!IgCombatUI.i.CounterPanel.isPulledOut) {
            yield return null;
        }
        UnLock();

        GameObject arrow = CreateArrow(IgCombatUI.i.CounterPanel.guideArrowLocator, new Vector3(0.0f, 0.0f, 0.0f), 120.0f);

        yield return ShowPortraitDialog(hint, true);
        IgUtils.SafeDestroy(ref arrow);

        IgCombatUI.i.CounterPanel.autoPullInDisabled -= lockString;
    }
    #endregion

    #region spawns
    public static void ShowSpawnIndications(IgAutoSpawn.PreparedSpawn[] ps) {
        if (ps == null) {
            return;
        }

        // Uses the first non-null prepared spawn and points at its endPoint, even when several
        // spawns exist.
        IgAutoSpawn.PreparedSpawn p = Array.Find(ps, (x) => {
            return x != null;
        });

        if (p == null) {
            return;
        }

        if (CheckHint(IgPlayerProfile.TutorialHint.SPAWN_INDICATOR)) {
            StartGuideCoroutine(ShowSpawnIndicationsImpl(p.endPoint));
        }
    }

    private static IEnumerator ShowSpawnIndicationsImpl(IgCoord point) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        if (IgCombatUI.i.camera != null) {
            IgGUIDialog.instance.ReplaceCamera(IgCombatUI.i.camera, 0.1f);
        }

        var pos = BrideRia.instance.grid.CalcCellCenterWithHeight(point) + new Vector3(0, 0.1f, 0);
        var state = IgCamera.instance.state;

        // Existing camera threads are stopped. The sequence then yields on a combined look-at and
        // 0.5 zoom toward the cell center raised 0.1, before placing the arrow.
        IgCamera.instance.StopThreads();

        yield return IgCamera.instance.AddThread(
            new IgCameraLookAt(pos, 1.0f) & new IgCameraZoom(0.5f));

        // The arrow is a child of the combat UI, placed at the target's UI-space position shifted
        // 15 right and 25 up.
        GameObject arrow = CreateArrow(IgCombatUI.i.gameObject,
                                       IgCombatUI.i.WorldToUISpace(pos, 0.0f) + new Vector3(15.0f, 25.0f, 0.0f),
                                       150.0f);

        UnLock();
        yield return ShowPortraitDialog(IgLocTag.GUI_TIP_SPAWN_INDICATOR, true);

        Lock();
        IgUtils.SafeDestroy(ref arrow);

        // Afterwards the camera aims at the active ally with the zoom saved before the sequence.
        // All threads are then stopped and user control is restored.
        yield return IgCamera.instance.AddThread(
            new IgCameraLookAt(IgCombat.instance.activeAlly) & new IgCameraZoom(state.zoom));

        IgCamera.instance.StopThreads().AddThread(new IgCameraUserControl());
        UnLock();
    }
    #endregion
    #region units
    public static void ShowUnitSign(IgUnit unit) {
        // Requires a live unit during the User turn with Team1 as the side. It uses the
        // UNIT_INFO_CAP flag, the same one ShowCharacterUpdateCap consumes, so whichever runs
        // first uses it up.
        if (unit == null || !unit.alive) {
            return;
        }

        if (IgCombat.instance.turn != IgCombat.Turn.User) {
            return;
        }

        if (IgCombat.instance.side != IgUnit.Side.Team1) {
            return;
        }

        if (CheckHint(IgPlayerProfile.TutorialHint.UNIT_INFO_CAP)) {
            StartGuideCoroutine(ShowUnitSignImpl(unit));
        }
    }

    private static IEnumerator ShowUnitSignImpl(IgUnit unit) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        if (IgCombatUI.i.camera != null) {
            IgGUIDialog.instance.ReplaceCamera(IgCombatUI.i.camera, 0.1f);
        }

        var state = IgCamera.instance.state;

        IgCamera.instance.StopThreads();

        // The look-at target is offset (-2, -2, 0) from the unit, and the arrow aims at a point 2
        // above the unit.
        yield return IgCamera.instance.AddThread(
            new IgCameraLookAt(unit.position + new Vector3(-2.0f, -2.0f, 0.0f), 1.0f)
            & new IgCameraZoom(0.5f));

        GameObject arrow = CreateArrow(IgCombatUI.i.gameObject,
                                       IgCombatUI.i.WorldToUISpace(unit.position + new Vector3(0.0f, 2.0f, 0.0f), 0.0f) + new Vector3(15.0f, 25.0f, 0.0f),
                                       120.0f);
        UnLock();

        yield return ShowPortraitDialog(IgLocTag.GUI_TIP_DUDE_3, true);

        Lock();

        IgUtils.SafeDestroy(ref arrow);
        yield return IgCamera.instance.AddThread(
            new IgCameraLookAt(IgCombat.instance.activeAlly) & new IgCameraZoom(state.zoom));

        IgCamera.instance.StopThreads().AddThread(new IgCameraUserControl());
        UnLock();
    }

    public static void ShowKamikadze(IgUnit unit, IEnumerator _dialog) {
        // Starts the sequence without any checks. The hint test lives in CheckKamikadze, which
        // also supplies the unit.
        StartGuideCoroutine(ShowKamikadzeImpl(unit, _dialog));
    }

    public static bool CheckKamikadze(out IgUnit unit) {
        // Works only while Team2 is the side, hints are not blocked and the flag is unseen. It
        // picks the first alive Suicide-class unit on Team2. The final CheckHint marks the flag,
        // so a true result consumes the hint and later calls return false.
        unit = null;
        if (IgCombat.instance.side != IgUnit.Side.Team2) {
            return false;
        }
        if (IgTutorialHacks.blockHints) {
            return false;
        }
        if (IgPlayerProfile.instance.GetHint(IgPlayerProfile.TutorialHint.KAMIKADZE)) {
            return false;
        }
        IgUnit[] units = IgUnit.FindAliveUnits(IgUnit.Side.Team2);
        foreach (var u in units) {
            if (u.parms.clas == IgUnit.Class.Suicide) {
                unit = u;
                break;
            }
        }
        if (unit == null) {
            return false;
        }
        return CheckHint(IgPlayerProfile.TutorialHint.KAMIKADZE);
    }

    private static IEnumerator ShowKamikadzeImpl(IgUnit unit, IEnumerator _dialog) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();

        if (IgCombatUI.i.camera != null) {
            IgGUIDialog.instance.ReplaceCamera(IgCombatUI.i.camera, 0.1f);
        }

        // Besides the lock, the mission is paused under the LockGuideDialog key for the whole
        // sequence and unpaused at its end.
        string lockString = "LockGuideDialog";
        BrideRia.instance.pauseByMission += lockString;

        var state = IgCamera.instance.state;

        IgCamera.instance.StopThreads();

        yield return IgCamera.instance.AddThread(
                   new IgCameraLookAt(unit.position + new Vector3(-2.0f, -2.0f, 0.0f), 1.0f)
                   & new IgCameraZoom(0.5f));

        GameObject arrow = CreateArrow(IgCombatUI.i.gameObject,
                                       IgCombatUI.i.WorldToUISpace(unit.position + new Vector3(0.0f, 1.5f, 0.0f), 0.0f) + new Vector3(35.0f, 0.0f, 0.0f),
                                       150.0f);

        UnLock();
        // The caller-supplied dialog iterator is yielded while the lock is released.
        yield return _dialog;

        Lock();

        IgUtils.SafeDestroy(ref arrow);
        // Unlike the other unit sequences, the camera returns to the target saved in state rather
        // than to the active ally.
        yield return IgCamera.instance.AddThread(
            new IgCameraLookAt(state.target) & new IgCameraZoom(state.zoom));

        IgCamera.instance.StopThreads().AddThread(new IgCameraUserControl());

        BrideRia.instance.pauseByMission -= lockString;

        UnLock();
    }
    #endregion

    #region shop
    public static void ShowLowCoins(IgGUIInputHelper button, Collider[] cols) {
        // Coins and gems share ShowLowImpl and differ only in hint flag and tip tag.
        if (CheckHint(IgPlayerProfile.TutorialHint.MONEY_LOWCOINS_SHOW)) {
            StartGuideCoroutine(ShowLowImpl(button, cols, IgLocTag.GUI_TIP_LOWCOINS));
        }
    }

    public static void ShowLowGems(IgGUIInputHelper button, Collider[] cols) {
        if (CheckHint(IgPlayerProfile.TutorialHint.MONEY_LOWGEMS_SHOW)) {
            StartGuideCoroutine(ShowLowImpl(button, cols, IgLocTag.GUI_TIP_LOWGEMS));
        }
    }

    private static IEnumerator ShowLowImpl(IgGUIInputHelper button, Collider[] cols, [LocalizationTag("GuideDialogOneDown")] IgLocalizationTag tag) {
        while (isDialogLocked) {
            yield return null;
        }
        Lock();
        yield return new WaitForSeconds(0.5f);

        // While the phrase is up, pointer input on the dialog is forwarded to the button when its
        // ray hits any of cols. With cols null or empty, every pointer counts as a hit and is
        // forwarded.
        EZInputDelegate dialogDel = (ref POINTER_INFO ptr) => {
            if (TraceCol(cols, ptr.ray)) {
                button.EmulateInput(ref ptr);
            }
        };
        IgGUIDialog.instance.input += dialogDel;

        // autonext is turned off, so the phrase stays up until butAct calls Next.
        IgGUIDialog.instance.autonext = false;

        Action butAct = null;
        EZInputDelegate tapInputDel = null;
        // butAct ends the phrase: it detaches itself from the button and both dialog delegates,
        // then calls Next. It fires on a button click, or on a tap whose ray misses every
        // collider. With cols empty no tap can miss, so only a button click ends it.
        butAct = delegate {
            button.Clicked -= butAct;
            IgGUIDialog.instance.Next();

            IgGUIDialog.instance.input -= dialogDel;
            IgGUIDialog.instance.tapInput -= tapInputDel;
        };
        button.Clicked += butAct;
        tapInputDel = (ref POINTER_INFO ptr) => {
            if (!TraceCol(cols, ptr.ray)) {
                butAct();
            }
        };
        // tap on dialog
        IgGUIDialog.instance.tapInput += tapInputDel;

        // The button must have a child named finger, which is read without a null check.
        Transform finger = button.transform.FindChild("finger");
        GameObject arrow = CreateFingerAnimated(finger.gameObject, "Tutorial_Finger_Tap_single_45ccw");
        yield return ShowOneDialogDown(tag, DialogDefaultTime);

        IgUtils.SafeDestroy(ref arrow);
        UnLock();
    }
    #endregion
}
