/*
 * Captures a victory picture into shotTexture. MakeShot keeps the alive units, moves them onto the
 * poses of a randomly chosen locator, and disables every other renderer that should stay out of
 * view. Render then draws the decoration camera, the main camera and a title overlay, and copies
 * the decoration target into the texture. Afterwards the moved units get their positions and
 * rotations back and the disabled renderers are re-enabled. MakeUIShot reuses the decoration
 * camera and the same texture for a UI panel; Awake builds the texture, OnDestroy releases it, and
 * shotMaterial shows it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class IgWinshotMaker : IgSingletonMonoBehaviour<IgWinshotMaker>
{
	/// <summary>
	/// Render places this camera at the locator's camera pose with the locator's fov, and restores
	/// only the fov afterwards.
	/// </summary>
	public Camera camera;
	/// <summary>
	/// Its targetTexture fixes the size of shotTexture and is the render target that
	/// CopyShotTexture reads from, so it must be assigned before Awake.
	/// </summary>
	public Camera decoration;
	public GameObject back;
    public GameObject overlay;
    /// <summary>
    /// Render activates only the frame whose index equals the difficulty cast to int: value 1 shows
    /// frames[1], and a value outside 0..2 shows none.
    /// </summary>
    public GameObject[] frames = new GameObject[3];
    public SpriteText missionName;
    public SpriteText missionDesc;
    public Material shotMaterial;

    /// <summary>
    /// Holds the latest capture; created in Awake, recreated in CopyShotTexture if null, destroyed
    /// in OnDestroy.
    /// </summary>
    private Texture2D shotTexture;

    //--------------------------------------------------------------------------
    public bool MakeShot(IgUnit[] _units, IgMissionParameters _mparams)
    {
        // Without any IgWinshotLocator this returns false and nothing is moved. Title and
        // description stay null when the parameters carry no mission, and Render turns null into
        // empty text.
        if (IgWinshotLocator.locators.Length > 0)
        {
            //
            // Get strings
            //
            string name = null;
            string desc = null;
            if (_mparams.mission != null)
            {
                name = IgSingletonClassic <IgLocalization>.i.GetString(IgLocTag.FB_MISSION_NAME);
                string missionName = IgSingletonClassic <IgLocalization>.i.GetString(_mparams.mission.GetNameTag());
                // The localized template marks the place for the mission name with $(name).
                name = name.Replace("$(name)", missionName);

                desc = IgSingletonClassic <IgLocalization>.i.GetString(
                    GetDifficultyTag(_mparams.difficulty));
                // A description that localizes to a single dot counts as no description.
                if (desc == ".")
                    desc = string.Empty;
            }

            //
            // Shoot!
            //
            int i = UnityEngine.Random.Range(0, IgWinshotLocator.locators.Length);
            return MakeShot(
                IgWinshotLocator.locators[i], 
                IgSingletonMonoBehaviour<IgCombat>.i.playerTeam, 
                _mparams.difficulty,
                name, desc);
        }
        return false;
    }

    //--------------------------------------------------------------------------
    private static IgLocalizationTag GetDifficultyTag(IgMissionDifficulty difficulty)
    {
        // The key is FB_DIFFICULTY_ followed by the difficulty's string form; LocalizationTags
        // yields the same keys.
        return new IgLocalizationTag("FB_DIFFICULTY_" + difficulty);
    }

    //--------------------------------------------------------------------------
    [LocalizationTag]
    private static IEnumerator LocalizationTags()
    {
        // Yields one tag for every index from 0 to IgMissionDifficultyIndex.Count - 1.
        for (int i = 0; i < IgMissionDifficultyIndex.Count; ++i)
            yield return GetDifficultyTag((IgMissionDifficulty)new IgMissionDifficultyIndex(i));
    }

    //--------------------------------------------------------------------------
    private static void HideObject(GameObject go, List<GameObject> hidden)
    {
        if (go == null)
            return;

        IgUtils.ForeachRecursively (go,
            (GameObject x) =>
            {
                // Only renderers that are currently enabled are turned off and recorded, so the
                // unhide step in MakeShot re-enables exactly these and leaves already-disabled
                // ones off.
                if (x.renderer && x.renderer.enabled)
                {
                    x.renderer.enabled = false;
                    hidden.Add (x);
                }
            }
        );
    }

    //--------------------------------------------------------------------------
    private static void OffscreenUpdateSkinnedMeshes(GameObject go)
    {
        IgUtils.ForeachRecursively(go, 
            (GameObject o) =>
            {
                Renderer[] renderers = o.GetComponents<Renderer>();
                if (renderers == null)
                    return;

                foreach (Renderer r in renderers)
                {
                    SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
                    if (skinned == null)
                        continue;
                    // Disabled renderers are skipped because the off-and-on toggle below would
                    // leave them enabled.
                    if (!skinned.enabled)
                        continue;
                    
                    // MakeShot runs this right after the unit is moved and forced to Idle, before
                    // any rendering.
                    skinned.enabled = false;
                    skinned.enabled = true;
                }
            }
        );
    }

    //--------------------------------------------------------------------------
    public bool MakeShot(
        IgWinshotLocator    _locator,
        IgUnit[]            _units,
        IgMissionDifficulty _diff,
        string              _title,
        string              _desc)
    {
        // A null locator or unit array throws; an array without alive units returns false before
        // anything is moved or hidden.
        if (_locator == null)
            throw new ArgumentNullException("_locator");
        if (_units == null)
            throw new ArgumentNullException("_units");

        //
        // Get alive units only
        //
        IgUnit[] units = new IgUnit[_units.Length];
        int count = 0;
        for (int i = 0; i < _units.Length; ++i)
        {
            if (_units[i] != null && _units[i].alive)
                units[count++] = _units[i];
        }

        if (count == 0)
            return false;

        //
        // Order poses from nearest to farest
        //
        IgWinshotLocator.Pose[] poses = new IgWinshotLocator.Pose[_locator.unitPosesCount];
        float[]                 dists = new float[_locator.unitPosesCount];
        for (int i = 0; i < _locator.unitPosesCount; ++i)
        {
            poses[i] = _locator.GetPose(i);
            Vector3 dist = ((_locator.GetPose(i).position - _locator.cameraPose.position).normalized);
            // The camera-to-pose direction is turned into camera space, where z is the cosine of
            // its angle from the view axis. The key 1 - z is 0 straight ahead, 1 at 90 degrees and
            // 2 behind, so poses are ordered by angle, not distance: 30 degrees off-axis (key
            // 0.13) comes before 60 degrees (0.5), whatever the range.
            dists[i] = 1.0f - (Quaternion.Inverse(_locator.cameraPose.rotation) * dist).z;
        }
        // Array.Sort with two arrays reorders poses by their matching dists keys.
        Array.Sort(dists, poses);

        //
        // Randomly assign poses and substitute units
        //
        IgWinshotLocator.Pose[] oldPoses = new IgWinshotLocator.Pose[count];
        // The loop ends when units or poses run out. With 3 alive units and 2 poses it ends at
        // count 1, and units[0] keeps its place.
        for (int j = 0; count > 0 && j < poses.Length; ++j)
        {
            //
            // Swap random unit with last one
            //
            IgUtils.Swap(ref units[UnityEngine.Random.Range(0, count)], ref units[count - 1]);
            --count;
            // oldPoses shares the unit's slot index, which lets the restore loop pair them.
            IgUnit unit = units[count];

            //
            // Remember original pose
            //
            oldPoses[count] = new IgWinshotLocator.Pose()
                {
                    position    = unit.transform.position,
                    rotation    = unit.transform.rotation,
                };

            //
            // Assign new location and update animator
            //
            unit.transform.position = poses[j].position;
            unit.transform.rotation = poses[j].rotation;

            unit.animator.StopAllAnimations();
            unit.animator.ForceState(IgUnitAnimator.State.Idle, 
                IgUnitAnimator.AimSide.None, true);
            OffscreenUpdateSkinnedMeshes(unit.gameObject);
        }

        //
        // Hide things which shouldn't be displayed
        //
        List<GameObject> hidden = new List<GameObject>();
        foreach (IgUnit unit in IgUnit.units)
        {
            // Units that stays in units after the shuffle, so every alive team member counts as
            // shown, placed or not; bosses are never hidden.
            if ((unit.parms.clas != IgUnit.Class.Boss) && (Array.IndexOf(units, unit) == -1))
                HideObject(unit.gameObject, hidden);
        }
        foreach (IgCombat.DropObject drop in IgSingletonMonoBehaviour<IgCombat>.i.GetDropObjects())
        {
            if (drop != null)
                HideObject(drop.model, hidden);
        }
        HideObject(IgSingletonMonoBehaviour<IgSceneUI>.i.gameObject, hidden);

        //
        // MAKE A SHOT!
        //
        Render (_locator, _title, _desc, _diff);
        
        //
        // Disable walls and enemies
        //
        gameObject.SetActiveChildrenRecursively(false);

        //
        // Restore unit poses
        //
        for (int i = count; i < oldPoses.Length; ++i)
        {
            // Starts at the final count, so only moved units get their recorded transforms back.
            units[i].transform.position = oldPoses[i].position;
            units[i].transform.rotation = oldPoses[i].rotation;
        }

        //
        // Unhide hidden objects
        //
        foreach (GameObject go in hidden)
        {
            // Recorded objects are re-enabled only if they still have a renderer.
            if (go.renderer)
                go.renderer.enabled = true;
        }
        
        return true;
    }

    //--------------------------------------------------------------------------
    public void Render(IgWinshotLocator _locator, string _title, string _desc, IgMissionDifficulty _diff)
    {
        //
        // Render walls and shadows
        //
        using (new TemporaryActivate (back))
        using (new TemporaryActivate (decoration.gameObject))
        {
            // Passes run in order: decoration with back, then the 3D camera, then decoration again
            // with the overlay. CopyShotTexture then reads decoration.targetTexture.
            decoration.Render ();
        }

        //
        // Render 3D stuff
        //
        using (new TemporaryActivate(camera.gameObject))
        {
            camera.transform.position = _locator.cameraPose.position;
            camera.transform.rotation = _locator.cameraPose.rotation;
            // Only fov is saved and put back; position and rotation keep the locator pose.
            float fov = camera.fieldOfView;
            camera.fieldOfView = _locator.fov;

            camera.Render();

            camera.fieldOfView = fov;
        }

        //
        // Update strings
        //
        missionName.Text = _title ?? string.Empty;
        // A null title or description becomes empty text.
        missionDesc.Text = _desc  ?? string.Empty;

        //
        // Render overlay
        //
        using (new TemporaryActivate(decoration.gameObject))
        {
            // The overlay and the matching difficulty frame are on only for the second decoration
            // render; the overlay is switched off right after it.
            Util.SetActiveRecursivelySafe(overlay, true);
            for (int i = 0; i < frames.Length; ++i)
                Util.SetActiveRecursivelySafe(frames[i], (int)_diff == i);

            using (new TemporaryActivate(decoration.gameObject))
            {
                decoration.Render();
            }

            Util.SetActiveRecursivelySafe(overlay, false);
        }

        //
        // Copy to shot texture
        //
        CopyShotTexture();
    }

    private void CopyShotTexture()
    {
        // ReadPixels reads from the current render target, so the target is set first and reset to
        // null afterwards. Apply pushes the pixels into the texture that shotMaterial uses.
        Graphics.SetRenderTarget(decoration.targetTexture);
        if (shotTexture == null)
            CreateShotTexture();
        // The rect covers the whole texture, which was sized from the target texture when it was
        // created.
        shotTexture.ReadPixels(new Rect(0, 0, shotTexture.width, shotTexture.height), 0, 0);
        shotTexture.Apply();
        Graphics.SetRenderTarget(null);
    }

    //--------------------------------------------------------------------------
    public void MakeUIShot(GameObject panel, Vector3 cameraOffset, float viewSize, float viewDepth)
    {
        // Without a decoration camera no UI shot is taken.
        if (decoration == null)
            return;

        using (new TemporaryActivate (decoration.gameObject))
        {
            Vector3 panelPos = panel.transform.position;
            // The panel goes to the camera position minus cameraOffset: with cameraOffset (0, 0,
            // -10) it sits 10 units along +z from the camera. viewDepth becomes the far clip plane
            // for this render.
            panel.transform.position = decoration.transform.position - cameraOffset;
            float viewSizeOld = decoration.orthographicSize;
            decoration.orthographicSize = viewSize;
            float depthOld = decoration.farClipPlane;
            decoration.farClipPlane = viewDepth;

            decoration.Render();

            // Clip plane, view size and panel position are restored before the copy, which reads
            // what the render already left in the target.
            decoration.farClipPlane = depthOld;
            decoration.orthographicSize = viewSizeOld;
            panel.transform.position = panelPos;

            CopyShotTexture();
        }
    }

    //--------------------------------------------------------------------------
    public override bool Awake()
    {
        // If base.Awake fails, children and the texture are left untouched.
        if (!base.Awake())
            return false; 

        // Children start inactive, and MakeShot deactivates them again after each capture.
        gameObject.SetActiveChildrenRecursively(false);

        CreateShotTexture();

        return true;
    }

    //--------------------------------------------------------------------------
    public override void OnDestroy()
    {
        // shotMaterial drops its reference before SafeDestroy releases the texture.
        shotMaterial.mainTexture = null;
        IgUtils.SafeDestroy(ref shotTexture);
        base.OnDestroy();
    }

    //--------------------------------------------------------------------------
    private void CreateShotTexture()
    {
        // RGB24 with no mipmaps, sized to decoration.targetTexture so that the full-rect read in
        // CopyShotTexture fits.
        shotTexture = new Texture2D(
            decoration.targetTexture.width, decoration.targetTexture.height, 
            TextureFormat.RGB24, false);
        shotTexture.filterMode = FilterMode.Bilinear;
        // Every later capture updates this same texture, so it appears through shotMaterial.
        shotMaterial.mainTexture = shotTexture;
    }
}
