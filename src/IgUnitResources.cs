/*
 * Builds a unit's visual and audio presentation and then drives it from animation events. Create
 * looks up the unit's stat, instantiates the body prefab, adds an IgUnitAnimator and this
 * component to it, and fills three weapon slots (skill1 to skill3) with models, laser scopes,
 * muzzle flashes, shell ejects and a sound. It also adds a collider if needed, loads step and die
 * sounds, and links GUI anchors. Most later methods are animation-event receivers; the skill,
 * effect and sound ones first ask the animator whether the event is filtered. The activeSkillIndex
 * field, set through SetActiveSkill, decides which slot shell ejects, shot sounds and skill-model
 * swaps use. Many effects end through coroutines that wait a duration or poll an AnimationState
 * until it is disabled.
 */
#define ENABLE_LOG

using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

/// <summary>
/// Unity adds an AudioSource when this component is added, so Awake normally finds one; its
/// fallback AddComponent covers the null case anyway.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class IgUnitResources : MonoBehaviour
{
    /// <summary>
    /// Each value is both an index into the anchors array and a name searched for,
    /// case-insensitively, under the instantiated GUI anchor prefab. Adding a value grows anchors
    /// automatically, because the array is sized from Enum.GetValues.
    /// </summary>
    public enum Anchor : int
    {
        Actions,
        State,
        Interceptors,
        Balloon,
        Camera,
        Loot,
        UnitInfo,
        Armor
    }

    /// <summary>
    /// Per-slot weapon data filled by InstantiateSkillResources. When no weapon model was created
    /// for a slot, the arrays stay null, and a null skillModels is what the rest of the class
    /// treats as an empty slot. The sound can still be set for an empty slot.
    /// </summary>
    private struct SkillResources
    {
        public GameObject[] skillModels;
        public GameObject[] laserScopes;
        public GameObject[] muzzleFlashEffects;
        public ParticleSystem[] shellEjectEffects;
        public AudioClip sound;
    }

    /// <summary>
    /// Assigned only in Create, together with animator; the animation-event handlers dereference
    /// both.
    /// </summary>
    private IgUnit unit;
    private IgUnitAnimator animator;

    /// <summary>
    /// Holds the last requested shadow state, not the state a running fade has reached, so
    /// EnableShadow can ignore repeated requests for the same value.
    /// </summary>
    private bool shadowIsEnabled = true;
    private GameObject blobShadow;

    /// <summary>
    /// Instantiated in Create from the stat's gui_anchor prefab and destroyed in Destroy; anchors
    /// point at nodes inside it.
    /// </summary>
    private GameObject anchorGUI;

    /// <summary>
    /// Always three entries after Create: slot 0 from the WEAPON ammunition, slot 1 from WEAPON_SA
    /// and slot 2 from WEAPON_SB.
    /// </summary>
    private SkillResources[] skillsResources;

    private AudioSource audioSource;
    private AudioClip[] stepSounds;
    private AudioClip[] dieSounds;

    /// <summary>
    /// Names of looped particle effects that are currently running. PlayParticlesLoop refuses a
    /// second loop with the same name until StopParticlesLoop removes the name.
    /// </summary>
    private readonly HashSet<string> playingParticles = new HashSet<string>();

    public GameObject bodyResources;
    public Renderer bodyRenderer;

    /// <summary>
    /// Slot read by ShellEject, the "shot" sound, EnableMuzzleFlashImpl and SwitchSkillModels.
    /// Create steps it through every slot and then resets it to 0.
    /// </summary>
    private int activeSkillIndex;
    /// <summary>
    /// Cleared by a ChangeBarrelSpeed event with intParameter 0, which ends the
    /// StopGunRotationOnStopAnimation poll without stopping the rotation.
    /// </summary>
    private bool needStopGunRotationOnStopAnimation;

    /// <summary>
    /// Stepped manually from Update rather than through StartCoroutine. Any ShowSkillModels call
    /// for slot 0 sets it to null, which cancels the pending re-show.
    /// </summary>
    private IgCoroutine showWeaponOnStopAnimation = null;

    private GameObject[] anchors = new GameObject[Enum.GetValues(typeof(Anchor)).Length];

    /// <summary>
    /// Sets up the source for linear falloff between 12 and 50 units. playOnAwake is off, so sound
    /// comes only from PlayOneShot in PlaySound.
    /// </summary>
    private void Awake()
    {
        audioSource = GetComponent<AudioSource>();
        if (audioSource == null)
        {
            audioSource = gameObject.AddComponent<AudioSource>();
        }

        audioSource.minDistance = 12.0f;
        audioSource.maxDistance = 50.0f;
        audioSource.rolloffMode = AudioRolloffMode.Linear;
        audioSource.playOnAwake = false;
    }

    /// <summary>
    /// Returns null when the stat is missing, when the body ammunition source has no usable first
    /// prefab, or when that prefab fails to instantiate. Otherwise the returned body carries both
    /// IgUnitAnimator and IgUnitResources, with weapon slots, sounds and anchors already set.
    /// </summary>
    public static GameObject Create(IgUnit unit, GameObject parentObject)
    {
        IgDatabase.Stat stat = IgSingletonClassic<IgDatabase>.instance.GetStatById(unit.statId);

        if (stat == null)
        {
            return null;
        }

        IgDatabase.Stat.Resources resourcesSource = stat.resources;

        string bodyAmmunitionSource = unit.GetDescAmmunition(IgDatabase.Ammunition.AmmunitionType.BODY);
        IgDatabase.AmmunitionSource bodySource = IgSingletonClassic<IgDatabase>.instance.FindAmmunitionSource(bodyAmmunitionSource);

        if (bodySource == null ||
            bodySource.prefabs == null ||
            bodySource.prefabs.Length == 0 ||
            String.IsNullOrEmpty(bodySource.prefabs[0]))
        {
            Debug.LogError("Can't find ammunition source [" + bodyAmmunitionSource + "] for '" + unit.name + "' " + stat.id);
            return null;
        }

        // The three-argument overload passes resetLocal true, so the body sits at the parent's
        // origin.
        GameObject body = InstantiatePrefab(parentObject, bodySource.prefabs[0], "body");
        if (body == null)
        {
            return null;
        }

        IgUnitAnimator animator = body.AddComponent<IgUnitAnimator>();
        animator.SetPrefabName(bodySource.prefabs[0]);
        animator.SwitchToIdle();

        if (stat.disable_si)
        {
            animator.DisableSpecialIdles();
        }

        // The component lives on the body, not on parentObject, so animation events raised by the
        // body's animation reach its handler methods.
        IgUnitResources resources = body.AddComponent<IgUnitResources>();
        resources.unit = unit;
        resources.animator = animator;

        resources.bodyResources = body;
        resources.bodyRenderer = body.GetComponentInChildren<Renderer>();

        // The slot count is fixed at three; ShowSkillModels, ShowLaserScope and PlaySkillSound
        // index this array without range checks.
        resources.skillsResources = new SkillResources[3];

        // Mount points are searched from parentObject's transform, which now also holds the body
        // instantiated above.
        InstantiateSkillResources(unit.GetDescAmmunition(IgDatabase.Ammunition.AmmunitionType.WEAPON),
                                  parentObject.transform, "skill1",
                                  ref resources.skillsResources[0]);
        // Slot 0 is shown unless the stat sets not_show_primary. Slots 1 and 2 always start hidden
        // and are shown by events or SwitchWeapon.
        resources.ShowSkillModels(0, !stat.not_show_primary);

        InstantiateSkillResources(unit.GetDescAmmunition(IgDatabase.Ammunition.AmmunitionType.WEAPON_SA),
                                  parentObject.transform, "skill2",
                                  ref resources.skillsResources[1]);
        resources.ShowSkillModels(1, false);

        InstantiateSkillResources(unit.GetDescAmmunition(IgDatabase.Ammunition.AmmunitionType.WEAPON_SB),
                                  parentObject.transform, "skill3",
                                  ref resources.skillsResources[2]);
        resources.ShowSkillModels(2, false);

        // Any node named FX_CollisionPlane is moved directly under the body and placed at zero
        // local offset.
        IgUtils.Enumerate(body, (obj) =>
        {
            if (obj.name == "FX_CollisionPlane")
            {
                Radical.SetParent(obj.transform, body.transform);
                obj.transform.localPosition = Vector3.zero;
                return false;
            }

            return true;
        });

        // The fallback capsule runs along Y (direction 1) with height 2 and radius 0.5. Its centre
        // at y = 1 makes it span from the pivot to 2 units above it.
        if (body.GetComponent<Collider>() == null)
        {
            CapsuleCollider collider = body.AddComponent<CapsuleCollider>();
            collider.height = 2.0f;
            collider.radius = 0.5f;
            collider.direction = 1;
            collider.center = new Vector3(0.0f, collider.height / 2.0f, 0.0f);
        }

        // Clips that fail to load are dropped, so these arrays hold only loaded clips and can be
        // empty.
        resources.stepSounds = LoadAudioClips(resourcesSource.step_sounds);
        resources.dieSounds = LoadAudioClips(resourcesSource.die_sounds);

        // ShellEject takes no slot parameter and reads activeSkillIndex, so the index is set per
        // iteration. The loop turns every slot's scopes, flashes and shell objects off at start.
        for (int i = 0; i < resources.skillsResources.Length; ++i)
        {
            resources.activeSkillIndex = i;
            resources.ShowLaserScope(false, i);
            resources.MuzzleFlash(false, i);
            resources.ShellEject(false);

            SetActiveParticles(resources.skillsResources[i].shellEjectEffects, false);
        }

        resources.activeSkillIndex = 0;

        // For this one stat id, the gun model's gun_ranec node is moved under the body's ranec
        // node with a zero local transform, so it follows the body hierarchy from then on.
        if (stat.id == "CHA_Machinegun_1" && resources.skillsResources[0].skillModels != null)
        {
            GameObject gunModel = resources.skillsResources[0].skillModels[0];

            Transform parent = IgUtils.FindTransform("ranec", body.transform);
            Transform child = IgUtils.FindTransform("gun_ranec", gunModel.transform);

            if (parent != null && child != null)
            {
                Radical.SetParent(child, parent);
                child.localPosition = Vector3.zero;
                child.localEulerAngles = Vector3.zero;
            }
        }

        // Anchors hang under the body by default. A named gui_anchor_parent that can't be found
        // logs a warning and falls back to the body.
        GameObject anchorParent = body;
        if (!String.IsNullOrEmpty(resourcesSource.gui_anchor_parent))
        {
            anchorParent = body.FindChild(resourcesSource.gui_anchor_parent);
            if (anchorParent == null)
            {
                Debug.LogWarning("can't find '" + resourcesSource.gui_anchor_parent + "' in '" + unit.name + "'");
                anchorParent = body;
            }
        }
        resources.anchorGUI = IgUtils.InstantiatePrefab(resourcesSource.gui_anchor, "gui_anchor", anchorParent, false);
        if (resources.anchorGUI != null)
        {
            // For each Anchor value, the first node whose name matches the enum name, ignoring
            // case, is stored; for example a child called "unitinfo" fills the UnitInfo slot.
            // Values with no match stay null.
            for (int anchorIndex = 0; anchorIndex < resources.anchors.Length; ++anchorIndex)
            {
                resources.anchorGUI.FindRecursively((x) =>
                {
                    if (x.name.Equals(((Anchor)anchorIndex).ToString(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        resources.anchors[anchorIndex] = x;
                        return true;
                    }

                    return false;
                });
            }
        }

        return body;
    }

    /// <summary>
    /// Children are removed by name, so any child of parentObject matching skill1 to skill3 or body
    /// is destroyed immediately. The remaining references held by resources are cleared after that.
    /// </summary>
    public static void Destroy(IgUnitResources resources, GameObject parentObject)
    {
        for (int i = 0; i < 3; ++i)
        {
            KillChildrenByName(parentObject, "skill" + (i + 1));
        }

        KillChildrenByName(parentObject, "body");

        if (resources != null)
        {
            if (resources.blobShadow != null)
            {
                GameObject.DestroyImmediate(resources.blobShadow);
            }

            if (resources.anchorGUI != null)
            {
                GameObject.DestroyImmediate(resources.anchorGUI);
            }

            GameObject.DestroyImmediate(resources);
        }
    }

    /// <summary>
    /// StopCoroutine with a string stops only coroutines started by name, which matches how
    /// EnableShadow starts the fade. The final visibility is then applied at once.
    /// </summary>
    public void EnableShadowImmediately(bool show)
    {
        StopCoroutine("EnableShadowImpl");
        shadowIsEnabled = show;
        if (blobShadow != null)
        {
            blobShadow.SetRenderableRecursively(show);
        }
    }

    /// <summary>
    /// Does nothing when the requested state is already recorded. Otherwise it restarts the fade
    /// from the current frame, so a show request arriving mid-hide begins a fresh 0.5 s fade-in.
    /// </summary>
    public void EnableShadow(bool show)
    {
        if (shadowIsEnabled == show)
        {
            return;
        }

        StopCoroutine("EnableShadowImpl");
        shadowIsEnabled = show;
        StartCoroutine("EnableShadowImpl", show);
    }

    /// <summary>
    /// Collects renderers that have exactly one shared material with a _Color property and fades
    /// their alpha over 0.5 s. Reading renderer.material gives each renderer its own material
    /// instance. Once the fade ends, that instance is destroyed and the original shared material is
    /// put back.
    /// </summary>
    private IEnumerator EnableShadowImpl(bool show)
    {
        if (blobShadow != null)
        {
            Dictionary<Renderer, Material> needDestroyMaterials = new Dictionary<Renderer, Material>();

            string propertyName = "_Color";

            IgUtils.ForeachRecursively(blobShadow, (o) =>
            {
                Renderer[] renderers = o.GetComponents<Renderer>();
                if (renderers == null)
                {
                    return;
                }

                foreach (Renderer renderer in renderers)
                {
                    Material[] materials = renderer.sharedMaterials;
                    if (materials == null)
                    {
                        continue;
                    }

                    if (materials.Length != 1)
                    {
                        continue;
                    }

                    Material material = renderer.sharedMaterial;
                    if (material == null)
                    {
                        continue;
                    }

                    if (!material.HasProperty(propertyName))
                    {
                        continue;
                    }

                    needDestroyMaterials[renderer] = material;
                }
            });

            // If no material qualifies, there is no fade and only the visibility switch at the end
            // runs.
            if (needDestroyMaterials.Count > 0)
            {
                float time_start = Time.time;
                float time_duration = 0.5f;
                while (Time.time < time_start + time_duration)
                {
                    // The alpha is the elapsed fraction; for example, 0.1 s into the fade lerp is
                    // 0.2, so showing gives alpha 0.2 and hiding gives 0.8.
                    float lerp = (Time.time - time_start) / time_duration;
                    Color color = new Color(1, 1, 1, show ? lerp : 1.0f - lerp);

                    foreach (var rm in needDestroyMaterials)
                    {
                        if (rm.Key && rm.Key.material)
                        {
                            rm.Key.material.color = color;
                        }
                    }

                    yield return null;
                }
            }

            // A renderer whose shared material no longer matches the stored one is holding the
            // instance created during the fade; that instance is destroyed and the stored material
            // restored.
            foreach (var rm in needDestroyMaterials)
            {
                if (rm.Key && rm.Key.sharedMaterial != rm.Value)
                {
                    UnityEngine.Object.Destroy(rm.Key.sharedMaterial);
                    rm.Key.sharedMaterial = rm.Value;
                }
            }

            if (blobShadow != null)
            {
                blobShadow.SetRenderableRecursively(show);
            }
        }
    }

    /// <summary>
    /// Destroys the matching children immediately rather than at the end of the frame, so a
    /// following Create under the same parent doesn't find the old objects by name.
    /// </summary>
    private static void KillChildrenByName(GameObject parent, string name)
    {
        IgUtils.ForeachChildren(parent, (c) =>
        {
            if (c.name == name)
            {
                GameObject.DestroyImmediate(c);
                return;
            }
        });
    }

    /// <summary>
    /// Logs the prefab path when instantiation fails and returns null, leaving the caller to stop.
    /// </summary>
    private static GameObject InstantiatePrefab(GameObject parent, string prefab, string name, bool resetLocal)
    {
        GameObject obj = IgUtils.InstantiatePrefab(prefab, name, parent, resetLocal);
        if (obj == null)
        {
            Debug.LogError("can't instantiate prefab \"" + prefab + "\"");
        }

        return obj;
    }

    /// <summary>
    /// Same as the four-argument overload but always resets the local transform.
    /// </summary>
    private static GameObject InstantiatePrefab(GameObject parent, string prefab, string name)
    {
        GameObject obj = InstantiatePrefab(parent, prefab, name, true);
        if (obj == null)
        {
            Debug.LogError("can't instantiate prefab \"" + prefab + "\"");
        }

        return obj;
    }

    /// <summary>
    /// Leaves the slot untouched when the ammunition source is unknown. prefabs[0] goes under Wp_L
    /// and prefabs[1] under Wp_R, both named with the slot name. Effect nodes are collected by
    /// scanning those mount points afterwards.
    /// </summary>
    private static void InstantiateSkillResources(string ammunitionSource,
                                                  Transform parent, string name,
                                                  ref SkillResources skillResources)
    {
        IgDatabase.AmmunitionSource ammo = IgSingletonClassic<IgDatabase>.instance.FindAmmunitionSource(ammunitionSource);
        if (ammo == null)
        {
            return;
        }

        GameObject primary = null;
        GameObject secondary = null;

        GameObject[] laserScopes = new GameObject[0];
        GameObject[] muzzleFlashes = new GameObject[0];
        ParticleSystem[] shellEjects = new ParticleSystem[0];

        // Matches the lowercased node name by substring, checking muzzleflash, then shells, then
        // laser. A node named "MuzzleFlash_Laser" therefore counts only as a muzzle flash. A
        // "shells" node without a ParticleSystem falls through to return true.
        IgUtils.EnumerateAction enumerateWeaponNode = (obj) =>
        {
            string _name = obj.name.ToLower();

            if (_name.Contains("muzzleflash"))
            {
                // Muzzle flash objects are registered with IgObjectWithoutContour when they are
                // found.
                IgObjectWithoutContour.Add(obj);
                IgUtils.ArrayAppend(ref muzzleFlashes, obj);
                return false;
            }
            else if (_name.Contains("shells"))
            {
                ParticleSystem ps = obj.GetComponent<ParticleSystem>();
                if (ps)
                {
                    IgUtils.ArrayAppend(ref shellEjects, ps);
                    return false;
                }
            }
            else if (_name.Contains("laser"))
            {
                IgUtils.ArrayAppend(ref laserScopes, obj);
                return false;
            }

            return true;
        };

        // A primary model needs a non-empty first prefab path; a missing Wp_L only logs a warning.
        if (ammo.prefabs != null && ammo.prefabs.Length >= 1 && !String.IsNullOrEmpty(ammo.prefabs[0]))
        {
            Transform Wp_L = IgUtils.FindTransform("Wp_L", parent);
            if (Wp_L)
            {
                primary = InstantiatePrefab(Wp_L.gameObject, ammo.prefabs[0], name);

                // The scan walks the whole Wp_L subtree, so any matching node already under it is
                // collected as well as those of the new prefab.
                IgUtils.Enumerate(Wp_L.gameObject, enumerateWeaponNode);
            }
            else
            {
                Debug.LogWarning("Object Wp_L is not found into '" + name + "'");
            }
        }

        if (ammo.prefabs != null && ammo.prefabs.Length >= 2 && !String.IsNullOrEmpty(ammo.prefabs[1]))
        {
            Transform Wp_R = IgUtils.FindTransform("Wp_R", parent);
            if (Wp_R)
            {
                secondary = InstantiatePrefab(Wp_R.gameObject, ammo.prefabs[1], name);

                IgUtils.Enumerate(Wp_R.gameObject, enumerateWeaponNode);
            }
            else
            {
                Debug.LogWarning("Object Wp_R is not found into '" + name + "'");
            }
        }

        // set weapon models
        if (primary || secondary)
        {
            // The primary model is appended first, so skillModels[0] is the primary model when
            // both exist. With only a secondary model, skillModels[0] is that secondary model.
            skillResources.skillModels = new GameObject[0];
            if (primary)
            {
                IgUtils.ArrayAppend(ref skillResources.skillModels, primary);
            }

            if (secondary)
            {
                IgUtils.ArrayAppend(ref skillResources.skillModels, secondary);
            }

            skillResources.laserScopes = laserScopes;

            // set muzzle flash effects
            skillResources.muzzleFlashEffects = muzzleFlashes;

            // set shell eject effects
            skillResources.shellEjectEffects = shellEjects;
        }

        // set weapon sound
        skillResources.sound = LoadAudioClip(ammo.sound);
    }

    /// <summary>
    /// Keeps the order of filenames and skips entries that load as null.
    /// </summary>
    private static AudioClip[] LoadAudioClips(string[] filenames)
    {
        AudioClip[] list = new AudioClip[0];

        foreach (string filename in filenames)
        {
            AudioClip clip = LoadAudioClip(filename);

            if (clip)
            {
                IgUtils.ArrayAppend(ref list, clip);
            }
        }

        return list;
    }

    /// <summary>
    /// Casts whatever IgResources loads to AudioClip; PlaySound ignores a null clip.
    /// </summary>
    private static AudioClip LoadAudioClip(string filename)
    {
        return (AudioClip)IgSingletonClassic<IgResources>.i.Load(filename);
    }

    /// <summary>
    /// Returns null for anchors that were not found or when no GUI anchor prefab was created.
    /// </summary>
    public GameObject GetAnchor(Anchor a)
    {
        return anchors[(int)a];
    }

    /// <summary>
    /// Uses the active slot only. Enabling reactivates the shell objects, plays them, and starts a
    /// watcher that deactivates them once they finish. Disabling only stops emission and leaves
    /// deactivation to that watcher.
    /// </summary>
    public void ShellEject(bool enable)
    {
        SkillResources res = skillsResources[activeSkillIndex];

        if (res.shellEjectEffects != null)
        {
            if (enable)
            {
                SetActiveParticles(res.shellEjectEffects, true);
            }

            foreach (ParticleSystem particleSystem in res.shellEjectEffects)
            {
                if (enable != false)
                {
                    particleSystem.Play();
                }
                else
                {
                    particleSystem.Stop();
                }
            }

            if (enable)
            {
                StartCoroutine(DisableShellsAfterFinish(res.shellEjectEffects));
            }
        }
    }

    /// <summary>
    /// Polls once per frame until no system in the array is playing; destroyed entries count as
    /// finished. With two systems, it waits until neither reports isPlaying and then deactivates
    /// both.
    /// </summary>
    private static IEnumerator DisableShellsAfterFinish(ParticleSystem[] effects)
    {
        while (true)
        {
            bool allFinished = true;
            foreach (ParticleSystem i in effects)
            {
                if ((i != null) && i.isPlaying)
                {
                    allFinished = false;
                    break;
                }
            }

            if (allFinished)
            {
                break;
            }

            yield return null;
        }

        SetActiveParticles(effects, false);
    }

    /// <summary>
    /// Toggles the GameObjects rather than the emitters; a null array or null entries are skipped.
    /// </summary>
    private static void SetActiveParticles(ParticleSystem[] effects, bool e)
    {
        if (effects == null)
        {
            return;
        }

        foreach (ParticleSystem i in effects)
        {
            if (i != null)
            {
                i.gameObject.SetActiveSafe(e);
            }
        }
    }

    /// <summary>
    /// The event's floatParameter is the number of seconds the shells keep ejecting before
    /// ShellEject(false).
    /// </summary>
    private void EnableShellEject(AnimationEvent animEvent)
    {
        if (animator.IsFiltered(animEvent))
        {
            return;
        }

        float duration = animEvent.floatParameter;
        StartCoroutine(EnableShellEjectImpl(duration));
    }

    private IEnumerator EnableShellEjectImpl(float duration)
    {
        ShellEject(true);
        yield return new WaitForSeconds(duration);
        ShellEject(false);
    }

    /// <summary>
    /// Slots 1 and 2 are used only when in range and holding models; anything else, including 0 or
    /// a negative index, falls back to slot 0. For example, MuzzleFlash(true, 2) with an empty slot
    /// 2 flashes slot 0's effects.
    /// </summary>
    public void MuzzleFlash(bool enable, int skillIndex)
    {
        SkillResources res;
        if (skillIndex > 0 && skillIndex < skillsResources.Length && skillsResources[skillIndex].skillModels != null)
        {
            res = skillsResources[skillIndex];
        }
        else
        {
            res = skillsResources[0];
        }

        if (res.muzzleFlashEffects != null)
        {
            foreach (GameObject muzzleFlash in res.muzzleFlashEffects)
            {
                muzzleFlash.SetActiveRecursivelySafe(enable);

                if (muzzleFlash.animation)
                {
                    // Each legacy animation state is rewound to time 0 before playing, so a
                    // repeated flash restarts instead of resuming.
                    foreach (AnimationState state in muzzleFlash.animation)
                    {
                        if (enable)
                        {
                            muzzleFlash.animation[state.name].time = 0;
                            muzzleFlash.animation.Play(state.name);
                        }
                        else
                        {
                            muzzleFlash.animation.Stop(state.name);
                        }
                    }
                }

                // Particle systems anywhere below the flash object are started or stopped along
                // with it.
                IgUtils.Enumerate(muzzleFlash, (obj) =>
                {
                    ParticleSystem ps = obj.GetComponent<ParticleSystem>();
                    if (ps)
                    {
                        if (enable)
                        {
                            ps.Play();
                        }
                        else
                        {
                            ps.Stop();
                        }
                    }

                    return true;
                });
            }
        }
    }

    /// <summary>
    /// The event's floatParameter is how long the flash stays on.
    /// </summary>
    private void EnableMuzzleFlash(AnimationEvent animEvent)
    {
        if (animator.IsFiltered(animEvent))
        {
            return;
        }

        float duration = animEvent.floatParameter;
        StartCoroutine(EnableMuzzleFlashImpl(duration));
    }

    private IEnumerator EnableMuzzleFlashImpl(float duration)
    {
        // The slot is captured before the wait, so a SetActiveSkill call during the flash still
        // turns off the same slot that was turned on.
        int skillIndex = activeSkillIndex;
        MuzzleFlash(true, skillIndex);
        yield return new WaitForSeconds(duration);
        MuzzleFlash(false, skillIndex);
    }

    /// <summary>
    /// Forwards to the first IgAiTaskDoDamage in the unit's task queue; without one the event does
    /// nothing.
    /// </summary>
    public void EnemyHit(AnimationEvent animEvent)
    {
        if (animator.IsFiltered(animEvent))
        {
            return;
        }

        IgAiTaskDoDamage task = unit.taskQueue.FindByType<IgAiTaskDoDamage>();
        if (task != null)
        {
            task.PlayHitAnimations();
        }
    }

    /// <summary>
    /// Maps stringParameter to a damage type: "buckshot", "slash" and "explosion" pick their types,
    /// and any other value, including empty, means Bullet.
    /// </summary>
    public void EnemyBlood(AnimationEvent animEvent)
    {
        if (animator.IsFiltered(animEvent))
        {
            return;
        }

        string type = animEvent.stringParameter;

        IgAiTaskDoDamage task = unit.taskQueue.FindByType<IgAiTaskDoDamage>();
        if (task != null)
        {
            IgUnit.DamageType damageType = IgUnit.DamageType.Bullet;
            if (type == "buckshot")
            {
                damageType = IgUnit.DamageType.Buckshot;
            }
            else if (type == "slash")
            {
                damageType = IgUnit.DamageType.Slash;
            }
            else if (type == "explosion")
            {
                damageType = IgUnit.DamageType.Explosion;
            }

            task.PlayBloodEffects(damageType);
        }
    }

    /// <summary>
    /// The stringParameter picks the effect kind; PlaySkillEffectsImpl does nothing when the unit
    /// has no damage task.
    /// </summary>
    public void PlaySkillEffects(AnimationEvent animEvent)
    {
        if (animator.IsFiltered(animEvent))
        {
            return;
        }

        string type = animEvent.stringParameter;

        IgAiTaskDoDamage task = unit.taskQueue.FindByType<IgAiTaskDoDamage>();

        PlaySkillEffectsImpl(type, task);
    }

    /// <summary>
    /// Dispatches on type: "self" on this unit, "splash" on splash-damaged units, "target" on the
    /// target unit, "targetcell" at the task's target cell, and "splashcells" at each splash cell.
    /// Unknown types do nothing.
    /// </summary>
    public void PlaySkillEffectsImpl(string type, IgAiTaskDoDamage task)
    {
        if (task != null)
        {
            IgSkill skill = task.skill;

            if (type == "self")
            {
                if (skill.raw.use_effect_self != string.Empty)
                {
                    unit.AddSkillFX(skill, skill.raw.use_effect_self);
                }
            }
            else if (type == "splash")
            {
                if (skill.raw.use_effect_splash != string.Empty)
                {
                    // Units for which isDeny(skill) is true are skipped.
                    foreach (IgUnit splashUnit in task.GetSplashDamageUnits())
                    {
                        if (!splashUnit.isDeny(skill))
                        {
                            splashUnit.AddSkillFX(skill, skill.raw.use_effect_splash);
                        }
                    }
                }
            }
            else if (type == "target")
            {
                if (skill.raw.use_effect_target != string.Empty && task.targetUnit != null)
                {
                    // A continuous skill that has a parent skill shows no target effect here.
                    if (!skill.isContinuous || skill.parent == null)
                    {
                        if (!task.targetUnit.isDeny(skill))
                        {
                            task.targetUnit.AddSkillFX(skill, skill.raw.use_effect_target);
                        }
                    }
                }
            }
            else if (type == "targetcell")
            {
                if (skill.raw.use_effect_target != string.Empty && task.targetCell.isValid)
                {
                    // The cell is read before AdvanceTargetCell is called, so the effect appears
                    // at the cell current when the event fired.
                    IgCoord targetCell = task.targetCell;
                    task.AdvanceTargetCell();
                    // The prefab is loaded from Prefabs/FX/ and the object name replaces '/' with
                    // '_'; for example "Fire/Big" becomes "Fire_Big". The cleanup coroutine runs
                    // on the unit, not on this component.
                    GameObject go = IgUtils.InstantiatePrefabAtPosition("Prefabs/FX/" + skill.raw.use_effect_target,
                                                                        skill.raw.use_effect_target.Replace('/', '_'),
                                                                        IgGrid.i.CalcCellCenter(targetCell),
                                                                        Quaternion.identity);
                    if (go)
                    {
                        unit.StartCoroutine(IgUtils.DestroyWhenParticlesAndAnimationsEnds(go, false, false));
                    }
                }
            }
            else if (type == "splashcells")
            {
                if (skill.raw.use_effect_target != string.Empty)
                {
                    // Each returned id indexes BrideRia.i.visibility, whose coord is converted to
                    // a world position through IgGrid.i.CalcCellCenter.
                    foreach (int id in IgCombat.i.FindSplashDamageCells(skill, IgCoord.invalid))
                    {
                        GameObject go = IgUtils.InstantiatePrefabAtPosition("Prefabs/FX/" + skill.raw.use_effect_target,
                                                                            skill.raw.use_effect_target.Replace('/', '_'),
                                                                            IgGrid.i.CalcCellCenter(BrideRia.i.visibility[id].coord),
                                                                            Quaternion.identity);
                        if (go)
                        {
                            unit.StartCoroutine(IgUtils.DestroyWhenParticlesAndAnimationsEnds(go, false, false));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// "step" plays only while the animator is in Run, "die" plays a random die clip, and "shot"
    /// plays the active slot's sound. An empty string stops everything on the source, and other
    /// strings are ignored.
    /// </summary>
    public void PlaySound(AnimationEvent animEvent)
    {
        if (animator.IsFiltered(animEvent))
        {
            return;
        }

        string type = animEvent.stringParameter;

        switch (type)
        {
        case "step":
            if (animator.state == IgUnitAnimator.State.Run)
            {
                PlayRandomSound(stepSounds, 0.8f, 1.2f, 0.5f, 1.0f);
            }
            break;

        case "die":
            PlayRandomSound(dieSounds, 0.8f, 1.2f, 0.5f, 1.0f);
            break;

        case "shot":
            PlaySkillSound(activeSkillIndex);
            break;

        case "":
            if (audioSource != null)
            {
                audioSource.Stop();
            }
            break;
        }
    }

    /// <summary>
    /// A slot without its own sound falls back to slot 0's sound; for example slot 2 with no clip
    /// plays the primary weapon's sound.
    /// </summary>
    public void PlaySkillSound(int skillId)
    {
        AudioClip sound = (skillsResources[skillId].sound == null ? skillsResources[0].sound : skillsResources[skillId].sound);
        PlaySound(sound, 0.8f, 1.2f, 0.8f, 1.0f);
    }

    public void PlayDieSound()
    {
        PlayRandomSound(dieSounds, 0.8f, 1.2f, 0.5f, 1.0f);
    }

    /// <summary>
    /// Random.Range with int arguments excludes the upper bound, so the index runs from 0 to Length
    /// - 1.
    /// </summary>
    private void PlayRandomSound(AudioClip[] clips, float pitchMin, float pitchMax, float volumeMin, float volumeMax)
    {
        if (audioSource == null)
        {
            return;
        }

        if (clips == null || clips.Length == 0)
        {
            return;
        }

        int soundId = UnityEngine.Random.Range(0, clips.Length);
        PlaySound(clips[soundId], pitchMin, pitchMax, volumeMin, volumeMax);
    }

    /// <summary>
    /// Does nothing when SFX are globally disabled or the clip is null.
    /// </summary>
    private void PlaySound(AudioClip clip, float pitchMin, float pitchMax, float volumeMin, float volumeMax)
    {
        if (IgAudioManager.i.disabledSfxSounds)
        {
            return;
        }

        if (audioSource == null || clip == null)
        {
            return;
        }

        // Pitch is scaled by Time.timeScale; for example, a roll of 1.0 at timeScale 0.5 gives
        // pitch 0.5, so slow motion lowers shots too. Pitch and volume are set on the shared
        // source, so they also apply to clips still playing on it.
        audioSource.pitch = UnityEngine.Random.Range(pitchMin, pitchMax) * Time.timeScale;
        audioSource.volume = UnityEngine.Random.Range(volumeMin, volumeMax);

        audioSource.PlayOneShot(clip);
    }

    /// <summary>
    /// A non-zero intParameter speeds the barrels up and starts a watcher that slows them again
    /// when the animation state ends. Zero slows them and ends that watcher. Neither happens unless
    /// an IgSannyGunRotation was found.
    /// </summary>
    private void ChangeBarrelSpeed(AnimationEvent animEvent)
    {
        if (animator.IsFiltered(animEvent))
        {
            return;
        }

        bool enable = animEvent.intParameter != 0;
        bool found = SetupBarrelSpeed(enable);

        if (found)
        {
            if (enable)
            {
                StartCoroutine(StopGunRotationOnStopAnimation(animEvent.animationState));
            }
            else
            {
                needStopGunRotationOnStopAnimation = false;
            }
        }
    }

    /// <summary>
    /// Visits every object under bodyResources, which includes weapon models mounted inside the
    /// body, and reports whether at least one IgSannyGunRotation was changed.
    /// </summary>
    private bool SetupBarrelSpeed(bool enable)
    {
        bool found = false;
        IgUtils.Enumerate(bodyResources, (obj) =>
        {
            IgSannyGunRotation r = obj.GetComponent<IgSannyGunRotation>();
            if (r)
            {
                r.ChangeSpeed(enable);

                found = true;
            }

            return true;
        });

        return found;
    }

    /// <summary>
    /// All watchers share one flag, so a disable event ends every running watcher, not just the
    /// latest.
    /// </summary>
    private IEnumerator StopGunRotationOnStopAnimation(AnimationState state)
    {
        needStopGunRotationOnStopAnimation = true;
        while (needStopGunRotationOnStopAnimation)
        {
            if (state == null)
            {
                break;
            }

            if (!state.enabled)
            {
                SetupBarrelSpeed(false);
                break;
            }

            yield return null;
        }
    }

    /// <summary>
    /// The order matters: HideWeapon(0) goes through ShowSkillModels, which clears
    /// showWeaponOnStopAnimation. Assigning the new coroutine first would cancel it immediately.
    /// </summary>
    public void TemporaryHideWeapon(AnimationEvent animEvent)
    {
        if (animator.IsFiltered(animEvent))
        {
            return;
        }

        HideWeapon(0);
        showWeaponOnStopAnimation = new IgCoroutine(ShowWeaponOnStopAnimation(animEvent.animationState));
    }

    /// <summary>
    /// Shows slot 0 again once the animation state is disabled. A null state ends the coroutine
    /// without showing the weapon.
    /// </summary>
    private IEnumerator ShowWeaponOnStopAnimation(AnimationState state)
    {
        while (state != null)
        {
            if (!state.enabled)
            {
                ShowWeapon(0);
                break;
            }

            yield return null;
        }
    }

    public void SetActiveSkill(int skillIndex)
    {
        activeSkillIndex = skillIndex;
    }

    public void ShowWeapon(int skillIndex)
    {
        ShowSkillModels(skillIndex, true);
    }

    public void HideWeapon(int skillIndex)
    {
        ShowSkillModels(skillIndex, false);
    }

    /// <summary>
    /// The skill type's integer value is used as the slot index; for example a value of 1 shows
    /// slot 1 and hides slots 0 and 2. Empty slots are skipped.
    /// </summary>
    public void SwitchWeapon(IgSkill.Type skillIndex)
    {
        for (int i = 0; i < skillsResources.Length; ++i)
        {
            ShowSkillModels(i, (int)skillIndex == i);
        }
    }

    /// <summary>
    /// Returns early for an empty slot. Any call for slot 0, show or hide, drops a pending re-show
    /// from TemporaryHideWeapon. Both the active flag and the renderers are switched.
    /// </summary>
    public void ShowSkillModels(int skillIndex, bool show)
    {
        if (skillsResources[skillIndex].skillModels == null)
        {
            return;
        }

        if (skillIndex == 0)
        {
            showWeaponOnStopAnimation = null;
        }

        foreach (GameObject go in skillsResources[skillIndex].skillModels)
        {
            go.SetActiveSafe(show);

            IgUtils.SetRenderableRecursively(go, show);
        }
    }

    /// <summary>
    /// Only acts when a non-primary slot is active: slot 0 is swapped out for that slot for
    /// floatParameter seconds and then swapped back.
    /// </summary>
    private void SwitchSkillModels(AnimationEvent animEvent)
    {
        if (animator.IsFiltered(animEvent))
        {
            return;
        }

        float duration = animEvent.floatParameter;

        if (activeSkillIndex != 0)
        {
            StartCoroutine(SwitchSkillModelsImpl(duration));
        }
    }

    private IEnumerator SwitchSkillModelsImpl(float duration)
    {
        // The slot is captured before the wait, so the swap back restores the same slot even if
        // the active skill changes meanwhile.
        int n = activeSkillIndex;
        ShowSkillModels(0, false);
        ShowSkillModels(n, true);

        yield return new WaitForSeconds(duration);

        ShowSkillModels(0, true);
        ShowSkillModels(n, false);
    }

    /// <summary>
    /// Hides slot 0 until the state stops playing or floatParameter seconds pass, whichever comes
    /// first.
    /// </summary>
    private void HidePrimarySkillModel(AnimationEvent animEvent)
    {
        if (animator.IsFiltered(animEvent))
        {
            return;
        }

        float duration = animEvent.floatParameter;

        StartCoroutine(HideSkillModelImpl(0, animEvent.animationState, duration));
    }

    /// <summary>
    /// For example, with a duration of 1.5 s and 0.8 s of the clip left, the model returns after
    /// about 0.8 s. A duration of zero or less shows it again in the same frame.
    /// </summary>
    private IEnumerator HideSkillModelImpl(int n, AnimationState state, float _duration)
    {
        ShowSkillModels(n, false);
        while (animator.animation.IsPlaying(state.name) && _duration > 0)
        {
            _duration -= Time.deltaTime;
            yield return null;
        }

        ShowSkillModels(n, true);
    }

    /// <summary>
    /// Shows slot 1 for as long as the event's animation is playing, capped at floatParameter
    /// seconds, then hides it again.
    /// </summary>
    private void ShowSecondarySkillModel(AnimationEvent animEvent)
    {
        if (animator.IsFiltered(animEvent))
        {
            return;
        }

        float duration = animEvent.floatParameter;

        StartCoroutine(ShowSkillModelImpl(1, animEvent.animationState, duration));
    }

    /// <summary>
    /// Same as ShowSecondarySkillModel but for slot 2.
    /// </summary>
    private void ShowThirdSkillModel(AnimationEvent animEvent)
    {
        if (animator.IsFiltered(animEvent))
        {
            return;
        }

        float duration = animEvent.floatParameter;

        StartCoroutine(ShowSkillModelImpl(2, animEvent.animationState, duration));
    }

    private IEnumerator ShowSkillModelImpl(int n, AnimationState state, float _duration)
    {
        ShowSkillModels(n, true);
        while (animator.animation.IsPlaying(state.name) && _duration > 0)
        {
            _duration -= Time.deltaTime;
            yield return null;
        }

        ShowSkillModels(n, false);
    }

    /// <summary>
    /// Aiming only toggles the primary slot's laser scopes.
    /// </summary>
    public void OnAim(bool aim)
    {
        ShowLaserScope(aim, 0);
    }

    /// <summary>
    /// Skips scope objects that have been destroyed; an empty slot has a null array and returns
    /// early.
    /// </summary>
    private void ShowLaserScope(bool show, int skillId)
    {
        SkillResources res = skillsResources[skillId];
        if (res.laserScopes == null)
        {
            return;
        }

        foreach (GameObject scope in res.laserScopes)
        {
            if (scope)
            {
                scope.SetActiveRecursivelySafe(show);
            }
        }
    }

    /// <summary>
    /// Requires a damage task in the unit's queue; otherwise the event is ignored.
    /// </summary>
    public void ThrowObject(AnimationEvent animEvent)
    {
        if (animator.IsFiltered(animEvent))
        {
            return;
        }

        IgAiTaskDoDamage task = unit.taskQueue.FindByType<IgAiTaskDoDamage>();
        if (task != null)
        {
            ThrowObject(task);
        }
    }

    /// <summary>
    /// EventStarted is always called first. The skill's slot is searched for an IgThrowableObject;
    /// if found, a thrown copy is created for the task and the held one is hidden. If none is
    /// found, EventFire is called directly so the task still goes ahead.
    /// </summary>
    public void ThrowObject(IgAiTaskDoDamage task)
    {
        task.EventStarted();
        
        IgThrowableObject throwable = null;

        // GetSkillIndex gives -1 when the skill has no slot, which skips the search and leads to
        // the warning branch.
        int weaponIdx = unit.GetSkillIndex(task.skill);
        if (weaponIdx != -1 && skillsResources[weaponIdx].skillModels != null)
        {
            foreach (GameObject go in skillsResources[weaponIdx].skillModels)
            {
                // The search stops at the first model that holds a match.
                IgUtils.FindRecursively(go, (o) =>
                {
                    throwable = o.GetComponent<IgThrowableObject>();
                    return throwable != null;
                });
                if (throwable != null)
                {
                    break;
                }
            }
        }

        if (throwable)
        {
            IgThrowableObject.Create(throwable, task);
            throwable.gameObject.SetRenderableRecursively(false);
        }
        else
        {
            Debug.LogWarning("no throwable found for " + weaponIdx + " of " + unit);
            task.EventFire();
        }
    }

    /// <summary>
    /// Returns the first IgCameraFxRecoil found under the slot's models in model order, or null for
    /// -1 or an empty slot.
    /// </summary>
    private IgCameraFxRecoil FindRecoilFX(int skillIdx)
    {
        IgCameraFxRecoil recoilFx = null;

        if (skillIdx != -1 && skillsResources[skillIdx].skillModels != null)
        {
            foreach (GameObject go in skillsResources[skillIdx].skillModels)
            {
                IgUtils.FindRecursively(go, (o) =>
                {
                    recoilFx = o.GetComponent<IgCameraFxRecoil>();
                    return recoilFx != null;
                });
                if (recoilFx != null)
                {
                    break;
                }
            }
        }

        return recoilFx;
    }

    /// <summary>
    /// Kicks the recoil effect opposite to the unit's facing.
    /// </summary>
    public void Recoil(AnimationEvent animEvent)
    {
        if (animator.IsFiltered(animEvent))
        {
            return;
        }

        IgAiTaskDoDamage task = unit.taskQueue.FindByType<IgAiTaskDoDamage>();
        if (task != null)
        {
            int weaponIdx = unit.GetSkillIndex(task.skill);
            IgCameraFxRecoil recoilFx = FindRecoilFX(weaponIdx);
            if (recoilFx)
            {
                recoilFx.Fire(-(unit.transform.forward));
            }
        }
    }

    /// <summary>
    /// GetComponentInChildren without includeInactive skips inactive objects, so a hidden weapon
    /// model yields no explosion effect.
    /// </summary>
    private IgCameraFxExplosion FindExplosionFX(int skillIdx)
    {
        IgCameraFxExplosion fx = null;

        if (skillIdx != -1 && skillsResources[skillIdx].skillModels != null)
        {
            foreach (GameObject go in skillsResources[skillIdx].skillModels)
            {
                fx = go.GetComponentInChildren<IgCameraFxExplosion>();
                if (fx != null)
                {
                    break;
                }
            }
        }

        return fx;
    }

    /// <summary>
    /// Uses the slot of the current damage task's skill; without a task or an effect, nothing
    /// fires.
    /// </summary>
    public void Explosion(AnimationEvent animEvent)
    {
        if (animator.IsFiltered(animEvent))
        {
            return;
        }

        IgAiTaskDoDamage task = unit.taskQueue.FindByType<IgAiTaskDoDamage>();
        if (task != null)
        {
            int weaponIdx = unit.GetSkillIndex(task.skill);
            IgCameraFxExplosion fx = FindExplosionFX(weaponIdx);
            if (fx)
            {
                fx.Fire();
            }
        }
    }

    public void ExplosionFX(AnimationEvent animEvent)
    {
        if (animator.IsFiltered(animEvent))
        {
            return;
        }

        string name = animEvent.stringParameter;
        ExplosionFXImpl(name);
    }
    
    /// <summary>
    /// Looks the child up by name under this object, which is the body, and fires its
    /// IgCameraFxExplosion if it has one.
    /// </summary>
    public void ExplosionFXImpl(string n)
    {
        GameObject go = gameObject.FindChild(n);

        if (go == null)
        {
            return;
        }

        IgCameraFxExplosion fx = go.GetComponent<IgCameraFxExplosion>();

        if (fx != null)
        {
            fx.Fire();
        }
    }

    /// <summary>
    /// For example, a skill with id 42 gives "SkillEffect_42"; this name is how OnSkillEffectAdd
    /// and OnSkillEffectRemove find the live effect on the unit.
    /// </summary>
    private static string MakeSkillEffectName(IgSkill skill)
    {
        return "SkillEffect_" + skill.id;
    }

    /// <summary>
    /// The effect is parented to the unit with a reset local transform and destroyed once its
    /// particles and animations end.
    /// </summary>
    public static void PlayFX(IgUnit unit, string fx)
    {
        GameObject go;
        go = IgUtils.InstantiatePrefab("Prefabs/FX/" + fx, fx.Replace('/', '_'), unit.gameObject, true);
        if (go)
        {
            unit.StartCoroutine(IgUtils.DestroyWhenParticlesAndAnimationsEnds(go, false, false));
        }
    }

    /// <summary>
    /// Reference-counts one effect object per skill on the unit. A second add for the same skill
    /// only increments the existing counter and creates no new instance. A new instance gets an
    /// IgSkillFx (IgDefaultSkillFx if the prefab has none) with a counter of 1.
    /// </summary>
    public void OnSkillEffectAdd(IgSkill skill, string fx)
    {
        string name = MakeSkillEffectName(skill);

        int refCounter = 0;

        Transform prevFX = this.unit.transform.FindChild(name);
        if (prevFX)
        {
            IgSkillFx skfx = prevFX.GetComponent<IgSkillFx>();
            if (skfx)
            {
                ++skfx.refCounter;
            }

            return;
        }

        GameObject go;
        go = IgUtils.InstantiatePrefab("Prefabs/FX/" + fx, name, unit.gameObject, true);

        if (go)
        {
            IgSkillFx skillfx = go.GetComponent<IgSkillFx>();
            if (skillfx == null)
            {
                skillfx = go.AddComponent<IgDefaultSkillFx>();
            }

            IgObjectWithoutContour.Add(go);

            skillfx.refCounter = refCounter + 1;

            skillfx.OnActivate(this.unit);

            // Effects of non-continuous skills clean themselves up once their particles end,
            // whatever the counter says.
            if (!skill.isContinuous)
            {
                unit.StartCoroutine(IgUtils.DestroyWhenParticlesEnds(go, false));
            }
        }
    }

    /// <summary>
    /// With a counter of 1 or less and an active unit, the effect is destroyed after its particles
    /// and animations end. Otherwise the counter drops by one. For example, two adds give 2, the
    /// first remove leaves 1, and the second destroys the effect.
    /// </summary>
    public void OnSkillEffectRemove(IgSkill skill)
    {
        GameObject go = IgUtils.FindGameObject(MakeSkillEffectName(skill), unit.transform);

        if (go != null)
        {
            IgSkillFx skFx = go.GetComponent<IgSkillFx>();

            if (!skFx || skFx.refCounter <= 1)
            {
                if ((unit.gameObject != null) && unit.gameObject.IsActiveSafe())
                {
                    unit.StartCoroutine(IgUtils.DestroyWhenParticlesAndAnimationsEnds(go, true, false));
                    return;
                }
            }

            --skFx.refCounter;
        }
    }

    /// <summary>
    /// stringParameter names a node under the body; a non-zero intParameter includes all its
    /// children. A positive floatParameter stops the systems after that many seconds.
    /// </summary>
    public void PlayParticles(AnimationEvent animEvent)
    {
        if (animator.IsFiltered(animEvent))
        {
            return;
        }

        float duration = animEvent.floatParameter;
        ParticleSystem[] particles = PlayParticlesImpl(animEvent.stringParameter, animEvent.intParameter);

        if (duration > 0)
        {
            StartCoroutine(DelayedStopParticles(particles, duration));
        }
    }

    /// <summary>
    /// At most one loop per name runs; it stops when the event's animation state is disabled.
    /// </summary>
    public void PlayParticlesLoop(AnimationEvent animEvent)
    {
        if (animator.IsFiltered(animEvent))
        {
            return;
        }

        string fxName = animEvent.stringParameter;

        if (playingParticles.Contains(fxName))
        {
            return;
        }

        playingParticles.Add(fxName);
        ParticleSystem[] particles = PlayParticlesImpl(fxName, animEvent.intParameter);
        StartCoroutine(StopParticlesLoop(particles, animEvent.animationState, fxName));
    }

    /// <summary>
    /// Activates any IgAutoDestructParticles first, then calls Stop and Play on each system so it
    /// restarts from the beginning.
    /// </summary>
    public ParticleSystem[] PlayParticlesImpl(string stringParameter, int intParameter)
    {
        ParticleSystem[] particles = FindObjectsWith<ParticleSystem>("PlayParticles", stringParameter, intParameter != 0);

        foreach (ParticleSystem s in particles)
        {
            IgAutoDestructParticles fxn = s.GetComponent<IgAutoDestructParticles>();
            if (fxn != null)
            {
                fxn.Activate();
            }
        }

        foreach (ParticleSystem s in particles)
        {
            s.Stop();
            s.Play();
        }
        
        return particles;
    }

    public void StopParticlesImpl(ParticleSystem[] particles)
    {
        foreach (ParticleSystem s in particles)
        {
            s.Stop();
        }
    }

    public void StopParticlesImpl(string stringParameter, int intParameter)
    {
        ParticleSystem[] particles = FindObjectsWith<ParticleSystem>("StopParticles", stringParameter, intParameter != 0);
        StopParticlesImpl(particles);
    }

    public void StopParticles(AnimationEvent animEvent)
    {
        if (animator.IsFiltered(animEvent))
        {
            return;
        }

        StopParticlesImpl(animEvent.stringParameter, animEvent.intParameter);
    }

    private IEnumerator DelayedStopParticles(ParticleSystem[] particles, float duration)
    {
        yield return new WaitForSeconds(duration);
        StopParticlesImpl(particles);
    }

    /// <summary>
    /// When the state is disabled, the name is freed so the loop can be started again, and the
    /// systems are stopped.
    /// </summary>
    private IEnumerator StopParticlesLoop(ParticleSystem[] particles, AnimationState state, string fxName)
    {
        while (state != null)
        {
            if (!state.enabled)
            {
                if (playingParticles.Contains(fxName))
                {
                    playingParticles.Remove(fxName);
                }

                StopParticlesImpl(particles);
                break;
            }

            yield return null;
        }
    }

    /// <summary>
    /// Each found Animation is activated, stopped, rewound and played, so its default clip restarts
    /// from the beginning. A positive floatParameter stops and deactivates them after that many
    /// seconds.
    /// </summary>
    public void PlayAnimation(AnimationEvent animEvent)
    {
        if (animator.IsFiltered(animEvent))
        {
            return;
        }

        float duration = animEvent.floatParameter;

        Animation[] _anims = FindObjectsWith<Animation>("PlayAnimation", animEvent.stringParameter, animEvent.intParameter != 0);
        foreach (Animation anim in _anims)
        {
            anim.gameObject.SetActiveRecursivelySafe(true);

            anim.Stop();
            anim.Rewind();
            anim.Play();
        }

        if (duration > 0)
        {
            StartCoroutine(DelayedStopAnimations(_anims, duration));
        }
    }

    public void StopAnimation(AnimationEvent animEvent)
    {
        if (animator.IsFiltered(animEvent))
        {
            return;
        }

        Animation[] _anims = FindObjectsWith<Animation>("StopAnimation", animEvent.stringParameter, animEvent.intParameter != 0);
        StopAnimationImpl(_anims);
    }

    /// <summary>
    /// Stops each animation and deactivates its object, skipping entries destroyed since they were
    /// found.
    /// </summary>
    private static void StopAnimationImpl(Animation[] anims)
    {
        foreach (Animation _anim in anims)
        {
            if (_anim == null)
            {
                continue;
            }

            _anim.Stop();
            _anim.gameObject.SetActiveRecursivelySafe(false);
        }
    }

    private static IEnumerator DelayedStopAnimations(Animation[] _anims, float _duration)
    {
        yield return new WaitForSeconds(_duration);
        StopAnimationImpl(_anims);
    }

    /// <summary>
    /// Never returns null, so callers can loop over the result directly. An empty name silently
    /// gives an empty array. A missing node or component logs a warning tagged with the caller name
    /// and also gives an empty array. Recursive mode includes inactive children; otherwise only the
    /// node itself is checked.
    /// </summary>
    private T[] FindObjectsWith<T>(string _func, string _obj_name, bool _recursive) where T : Component
    {
        if (!string.IsNullOrEmpty(_obj_name))
        {
            Transform _trans = IgUtils.FindTransform(_obj_name, bodyResources.transform);

            if (_trans != null)
            {
                T[] _components = null;

                if (_recursive)
                {
                    _components = _trans.GetComponentsInChildren<T>(true);
                }
                else
                {
                    T _sub_comp = _trans.GetComponent<T>();
                    if (_sub_comp)
                    {
                        _components = new T[] { _sub_comp };
                    }
                }

                if (_components != null && _components.Length > 0)
                {
                    return _components;
                }
                else
                {
                    Debug.LogWarning(_func +" : "+ unit.name +" ("+ unit.statId +") : object '"+ _obj_name +"' has not "+ typeof(T).Name);
                }
            }
            else
            {
                Debug.LogWarning(_func +" : "+ unit.name +" ("+ unit.statId +") : can't find object '"+ _obj_name +"'");
            }
        }

        return new T[0];
    }

    /// <summary>
    /// Passes the event straight through with no IsFiltered check.
    /// </summary>
    public void PlayAudioSource(AnimationEvent animEvent)
    {
        IgAudioSourceControl.PlayAudioSourceImpl(bodyResources.transform, animEvent.animationState, animEvent.stringParameter, animEvent.intParameter);
    }

    public void StopAudioSource(AnimationEvent animEvent)
    {
        IgAudioSourceControl.StopAudioSourceImpl(bodyResources.transform, animEvent.animationState, animEvent.stringParameter, animEvent.intParameter);
    }

    /// <summary>
    /// Hides only the renderers; the objects stay active.
    /// </summary>
    public void HideObject(AnimationEvent animEvent)
    {
        if (!string.IsNullOrEmpty(animEvent.stringParameter))
        {
            Transform tr = IgUtils.FindTransform(animEvent.stringParameter, bodyResources.transform);

            if (tr != null)
            {
                tr.gameObject.SetRenderableRecursively(false);
            }
            else
            {
                Debug.LogWarning("HideObject : "+ unit.name +" ("+ unit.statId +") : can't find object '"+ animEvent.stringParameter +"'");
            }
        }
    }

    /// <summary>
    /// A positive floatParameter deactivates the object again after that many seconds, but only if
    /// it was found.
    /// </summary>
    public void ActivateObject(AnimationEvent animEvent)
    {
        if (!string.IsNullOrEmpty(animEvent.stringParameter))
        {
            Transform tr = IgUtils.FindTransform(animEvent.stringParameter, bodyResources.transform);

            if (tr != null)
            {
                tr.gameObject.SetActiveRecursivelySafe(true);
            }
            else
            {
                Debug.LogWarning("ActivateObject : "+ unit.name +" ("+ unit.statId +") : can't find object '"+ animEvent.stringParameter +"'");
            }

            float duration = animEvent.floatParameter;
            if (duration > 0 && tr != null)
            {
                StartCoroutine(DelayedDeactivateObject(tr.gameObject, duration));
            }
        }
    }

    private IEnumerator DelayedDeactivateObject(GameObject go, float duration)
    {
        yield return new WaitForSeconds(duration);

        if (go != null)
        {
            go.SetActiveRecursivelySafe(false);
        }
    }

    public void DeactivateObject(AnimationEvent animEvent)
    {
        if (!string.IsNullOrEmpty(animEvent.stringParameter))
        {
            Transform tr = IgUtils.FindTransform(animEvent.stringParameter, bodyResources.transform);

            if (tr != null)
            {
                tr.gameObject.SetActiveRecursivelySafe(false);
            }
            else
            {
                Debug.LogWarning("DeactivateObject : "+ unit.name +" ("+ unit.statId +") : can't find object '"+ animEvent.stringParameter +"'");
            }
        }
    }

    /// <summary>
    /// Builds a separate "dead_body" under the unit with a fresh Create, forces it into Idle and
    /// locks special idles. Materials using replaceShader, and every material on skinned mesh
    /// renderers, switch to shader. Every object under the new root then gets the given layer, and
    /// the root is returned even when Create fails.
    /// </summary>
    public static GameObject CreateDeadModel(IgUnit unit, int layer, Shader replaceShader, Shader shader)
    {
        GameObject go = new GameObject("dead_body");
        go.SetParent(unit.gameObject);

        GameObject body = Create(unit, go);
        if (body != null)
        {
            IgUnitAnimator animator = body.GetComponent<IgUnitAnimator>();
            animator.ForceState(IgUnitAnimator.State.Idle, IgUnitAnimator.AimSide.None, false);
            animator.disableSpecialIdle.Lock(body);
            
            IgUtils.ForeachRecursively(body, (o) =>
            {
                Renderer[] renderers = o.GetComponents<Renderer>();
                if (renderers == null)
                {
                    return;
                }

                foreach (Renderer renderer in renderers)
                {
                    // renderer.materials gives per-renderer instances, so changing their shaders
                    // leaves the shared materials alone.
                    Material[] materials = renderer.materials;
                    if (materials == null)
                    {
                        continue;
                    }

                    bool isSkinnedMeshRenderer = (renderer is SkinnedMeshRenderer);

                    foreach (Material material in materials)
                    {
                        if (material.shader == replaceShader || isSkinnedMeshRenderer)
                        {
                            material.shader = shader;
                        }
                    }
                }
            });
        }

        IgUtils.ForeachRecursively(go, (o) =>
        {
            o.layer = layer;
        });

        return go;
    }

    /// <summary>
    /// Invoke calls BBImpl by name after floatParameter seconds.
    /// </summary>
    public void BuryBody(AnimationEvent animEvent)
    {
        Invoke("BBImpl", animEvent.floatParameter);
    }

    /// <summary>
    /// Works through unit.resources rather than this instance and hides its body renderers after
    /// burial.
    /// </summary>
    private void BBImpl()
    {
        unit.BuryDeadBody(null, true);
        IgUtils.SetRenderableRecursively(unit.resources.bodyResources, false);
    }

    public void HideBody(AnimationEvent animEvent)
    {
        Invoke("HideBodyImpl", animEvent.floatParameter);
    }

    /// <summary>
    /// Disables only the first active SkinnedMeshRenderer found under the body.
    /// </summary>
    private void HideBodyImpl()
    {
        if (unit.resources.bodyResources == null)
        {
            return;
        }

        SkinnedMeshRenderer deadBodyRenderer = unit.resources.bodyResources.GetComponentInChildren<SkinnedMeshRenderer>();
        if (deadBodyRenderer != null)
        {
            deadBodyRenderer.renderer.enabled = false;
        }
    }

    /// <summary>
    /// The shadow always fades out; the blood spot is created only when the unit asks for one.
    /// </summary>
    public void BloodSpot(AnimationEvent ev)
    {
        EnableShadow(false);

        if (unit.needBloodSpot)
        {
            StartCoroutine(CreateBloodSpot());
        }
    }

    /// <summary>
    /// Toggles the body's first Collider, which may be the capsule added in Create; it does nothing
    /// without a body or collider.
    /// </summary>
    public void EnableCollider(bool en)
    {
        if (this.bodyResources == null)
        {
            return;
        }

        Collider col = this.bodyResources.GetComponent<Collider>();
        if (col == null)
        {
            return;
        }

        col.enabled = en;
    }

    /// <summary>
    /// Waits until the end of the frame before asking the unit to create the spot.
    /// </summary>
    private IEnumerator CreateBloodSpot()
    {
        yield return new WaitForEndOfFrame();
        unit.CreateBloodSpot(false);
    }

    /// <summary>
    /// Steps the stored coroutine once per frame and drops the reference when Process returns
    /// false.
    /// </summary>
    private void Update()
    {
        if (showWeaponOnStopAnimation != null)
        {
            if (!showWeaponOnStopAnimation.Process())
            {
                showWeaponOnStopAnimation = null;
            }
        }
    }
}
