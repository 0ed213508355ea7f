/*
 * Plays background music by category (menu, mission, boss) on one AudioSource and one-shot effects
 * on a second. Start builds both sources, applies the option volumes and builds a per-category
 * list of track paths from the database; clips are loaded only when needed. Play(TypeSound)
 * records the wanted category and either starts AudioCoroutine or flags the running one to fade
 * out and switch. The coroutine polls once per second to start, replace or unload tracks.
 * StopManager only clears isPlaying, which the coroutine acts on at its next poll;
 * LoadingSceneMusic queues a switch for when a progress object reports done.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public class IgAudioManager : IgSingletonMonoBehaviourAuto<IgAudioManager>
{
  public enum TypeSound
  {
    Menu,
    Mission,
    Boss,
  }

  private class Track
  {
    public AudioClip clip;
    public string clipName;
  }

  /// <summary>
  /// SoundType is the category whose tracks are loaded; NextSoundType is the requested one, copied
  /// into SoundType only when the coroutine loads a new track.
  /// </summary>
  public TypeSound SoundType { get; private set; }
  private TypeSound NextSoundType { get; set; }

  public bool isPlaying { get; private set; }

  /// <summary>
  /// Indexed by (int)TypeSound; an entry is null when no database sound type has an id equal to
  /// that enum name.
  /// </summary>
  private List<Track[]> tracks;

  /// <summary>
  /// Index into tracks[(int)SoundType]; -1 means no track has been chosen yet.
  /// </summary>
  private int nowTrackNumber = -1;
  private float _volumeLevel = 1.0f;
  public float VolumeLevel
  {
    get { return _volumeLevel; }
    private set
    {
      _volumeLevel = value;
      if (aSource != null)
      {
        aSource.volume = _volumeLevel;
      }
    }
  }
  public float SfxLevel
  {
    get {
      // Maps the stored option onto 0..1, e.g. min 0, max 10, value 5 gives (5-0)/10 = 0.5.
      return (IgSingletonClassic<BrideRiaOptions>.instance.sfxVolume -
        IgSingletonClassic<BrideRiaOptions>.instance.sfxVolumeMin) / (float)
          (IgSingletonClassic<BrideRiaOptions>.instance.sfxVolumeMax -
          IgSingletonClassic<BrideRiaOptions>.instance.sfxVolumeMin);
    }
  }

  /// <summary>
  /// Seconds between coroutine polls, and the pause before a newly prepared clip starts.
  /// </summary>
  private float coroutineTimeCheck = 1.0f;
  private float nextAudioPlayCheck = 1.0f;

  /// <summary>
  /// A fade lowers the volume every fadeStepTime seconds until fadeTime has passed: about five
  /// steps with these values.
  /// </summary>
  private float fadeTime = 1.0f;
  private float fadeStepTime = 0.2f;

  private float fadeNowTime = 0.0f;
  private float fadeOldVolume = 1.0f;
  private bool needFading = false;

  public void setMusicVolume(int newlev)
  {
    VolumeLevel = (newlev-IgSingletonClassic<BrideRiaOptions>.instance.musicVolumeMin)/
                    (float)(IgSingletonClassic<BrideRiaOptions>.instance.musicVolumeMax-
                    IgSingletonClassic<BrideRiaOptions>.instance.musicVolumeMin);
  }

  public void setSfxVolume(int newlev)
  {
    // Effects volume goes to the global AudioListener; the music source ignores listener volume,
    // so this slider leaves music alone.
    AudioListener.volume = (newlev-IgSingletonClassic<BrideRiaOptions>.instance.sfxVolumeMin)/
                    (float)(IgSingletonClassic<BrideRiaOptions>.instance.sfxVolumeMax-
                    IgSingletonClassic<BrideRiaOptions>.instance.sfxVolumeMin);
  }

  private AudioSource aSource;

  private AudioSource smallSource;

  private bool wasStarted = false;

  public void Start()
  {
    // Start runs from Unity and also from each Play overload called before it, so the flag keeps
    // setup to one run.
    if (wasStarted)
    { // Already awake
      return;
    }

    wasStarted = true;

    UnityEngine.Random.seed = GetHashCode ();

    Util.DontDestroyOnLoad (this.gameObject);

    aSource = gameObject.AddComponent("AudioSource") as AudioSource;
    aSource.loop = false;
    aSource.playOnAwake = false;
    aSource.priority = 128;
    aSource.pan = 0.0f;

    // Music volume is driven only by VolumeLevel, not by the listener volume that setSfxVolume
    // changes.
    aSource.ignoreListenerVolume = true;

    smallSource = gameObject.AddComponent("AudioSource") as AudioSource;
    smallSource.loop = false;
    smallSource.playOnAwake = false;
    smallSource.priority = 128;
    smallSource.pan = 0.0f;

    smallSource.ignoreListenerVolume = false;

    smallSource.volume = 1.0f;

    setMusicVolume(IgSingletonClassic<BrideRiaOptions>.instance.musicVolume);
    setSfxVolume(IgSingletonClassic<BrideRiaOptions>.instance.sfxVolume);

    LoadList ();

    isPlaying = false;
  }

  private void LoadList()
  {
    IgDatabase.SoundType[] tns = IgSingletonClassic<IgDatabase>.instance.soundTypes;

    tracks = new List<Track[]>();

    // Enum values are used as list indices, so each category's tracks sit at index (int)category;
    // the database entry is matched by the enum name.
    int sz = Enum.GetValues(typeof(TypeSound)).Length;
    for (int j = 0; j < sz; j++)
    {
      string val = ((TypeSound)j).ToString();
      Track[] tk = null;

      for (int i = 0; i < tns.Length; i++)
      {
        if (tns[i].id == val)
        {
          tk = new Track[tns[i].files.Length];
          for (int j1 = 0; j1 < tns[i].files.Length; j1++)
          {
            tk[j1] = new Track();
            // Only the resource path is stored here; the clip itself is loaded later by LoadTrack.
            tk[j1].clipName = "Sounds/" + tns[i].folder
              + "/" + tns[i].files[j1];
          }
          break;
        }
      }

      // Added even when null so list positions stay aligned with enum values.
      tracks.Add(tk);
    }
  }

  public void Play(AudioClip clip)
  {
    if (!wasStarted)
    {
      Start();
    }

    Play(clip, smallSource.volume);
  }

  public void Play(AudioClip clip, float vol)
  {
    if (!wasStarted)
    {
      Start();
    }

    smallSource.PlayOneShot(clip, vol);
  }

  public void Play()
  {
    Play(SoundType);
  }

  public void Play(TypeSound ts)
  {
    Play(ts, true);
  }

  public void Play(TypeSound ts, bool withZeroVolume)
  {
    if (!wasStarted)
    {
      Start();
    }

    if (isPlaying && ts == NextSoundType) return;

    // With withZeroVolume (the default from Play(ts)), a near-zero music volume skips playback
    // entirely and NextSoundType is left unchanged.
    if (withZeroVolume && Mathf.Approximately(VolumeLevel, 0.0f)) {
      return;
    }

    Debug.Log("AUDIO_MANAGER: playing");

    NextSoundType = ts;

    // A running coroutine only needs the fade flag to switch categories; otherwise a fresh
    // coroutine is started, and a fade is requested if the source is still sounding from an
    // earlier run.
    if (isPlaying)
    {
      needFading = true;
    }
    else
    {
      isPlaying = true;
      StopCoroutine("AudioCoroutine");
      if (aSource.isPlaying) needFading = true;
      StartCoroutine("AudioCoroutine");
    }

    // Any one-shot effect is cut when music changes.
    smallSource.Stop();
  }

  public void StopManager()
  {
    isPlaying = false;

    Debug.Log("AUDIO_MANAGER: stopping");
  }

  private IgProgress loadingOperation = null;
  private TypeSound loadingNextSoundType;

  public void LoadingSceneMusic(IgProgress aos, TypeSound next)
  {
    // A null progress is ignored and keeps any earlier pending switch.
    if (aos == null) return;

    loadingNextSoundType = next;
    loadingOperation = aos;
  }

  IEnumerator AudioCoroutine()
  {
    for (;;)
    {
      if (!isPlaying)
      {
        if (aSource.clip != null)
        {
          // Stopping path: the current clip is stopped, and after a short wait its asset is
          // unloaded before the coroutine ends.
          if (nowTrackNumber >= 0 && nowTrackNumber < tracks[(int)SoundType].Length)
          {
            aSource.Stop();
            yield return new WaitForSeconds(nextAudioPlayCheck);

            UnLoadTrack(tracks[(int)SoundType][nowTrackNumber]);
          }
        }

        yield break;
      }

      // A finished loading operation triggers the queued category switch through the same fade
      // path as Play.
      if (loadingOperation != null && loadingOperation.isDone)
      {
        loadingOperation = null;
        NextSoundType = loadingNextSoundType;
        needFading = true;
      }

      if (needFading)
      {
        fadeOldVolume = aSource.volume;
        fadeNowTime = 0.0f;
        // With fadeTime 1 and step 0.2 the volume goes to roughly 0.8, 0.6, 0.4, 0.2 and 0 of the
        // starting volume.
        while (fadeNowTime < fadeTime)
        {
          fadeNowTime += fadeStepTime;
          aSource.volume = fadeOldVolume * (1.0f - fadeNowTime / fadeTime);

          yield return new WaitForSeconds(fadeStepTime);
        }

        needFading = false;
        aSource.Stop();

        yield return new WaitForSeconds(fadeStepTime);
      }

      // A new clip is only prepared once the source has stopped, either because the track ended or
      // because a fade stopped it.
      if (!aSource.isPlaying)
      {
        bool needLoad = false;
        if (SoundType != NextSoundType)
        {
          needLoad = true;
        }
        else
        {
          // Within one category, a single-track list replays its loaded clip, while a multi-track
          // list, or no clip loaded, picks a track again.
          needLoad = tracks[(int)SoundType].Length > 1 || aSource.clip == null;
        }

        if (needLoad) {
          // Unloads using the old SoundType before it is replaced.
          if (nowTrackNumber >= 0 && nowTrackNumber < tracks[(int)SoundType].Length)
          {
            UnLoadTrack(tracks[(int)SoundType][nowTrackNumber]);
          }

          SoundType = NextSoundType;

          // The range is 0 to the track count; the previous index is passed in as the value to
          // exclude.
          nowTrackNumber = IgMath.RandomExcept(0, tracks[(int)SoundType].Length, nowTrackNumber);

          bool loaded = LoadTrack(tracks[(int)SoundType][nowTrackNumber]);

          if (!loaded)
          {
            if (aSource.clip != null)
            {
              aSource.Stop();
            }

            // On a failed load the coroutine ends and clears isPlaying, so a later Play starts a
            // fresh one.
            isPlaying = false;
            yield break;
          }
        }

        // Restores the music volume, which a fade may have brought to zero.
        aSource.volume = _volumeLevel;

        yield return new WaitForSeconds(nextAudioPlayCheck);

        aSource.Play();
      }

      yield return new WaitForSeconds(coroutineTimeCheck);
    }
  }

  private void UnLoadTrack(Track tr)
  {
    if (tr == null || tr.clip == null)
    {
      return;
    }

    // The source is stopped and detached before the asset is unloaded; clearing tr.clip lets
    // LoadTrack load it again later.
    aSource.Stop();
    aSource.clip = null;
    Resources.UnloadAsset(tr.clip);
    Debug.Log("AUDIO_MANAGER: unload track " + tr.clipName);

    tr.clip = null;
  }

  private bool LoadTrack(Track tr)
  {
    if (tr == null) return false;

    bool loaded = false;

    // Only an object that casts to AudioClip counts as loaded; anything else returns false and
    // logs a warning.
    UnityEngine.Object c = IgSingletonClassic<IgResources>.i.Load(tr.clipName, typeof(AudioClip));
    if (c != null && c as AudioClip != null)
    {
      Debug.Log("AUDIO_MANAGER: load track " + tr.clipName);

      tr.clip = c as AudioClip;
      aSource.clip = tr.clip;

      loaded = true;
    }

    if (!loaded)
    {
      Debug.LogWarning("AUDIO_MANAGER: error load track " + tr.clipName);
    }

    return loaded;
  }


  /// <summary>
  /// Only a flag for callers; this class's own playback does not check it.
  /// </summary>
  public bool disabledSfxSounds { get; private set; }

  /// <summary>
  /// Stops every playing looped AudioSource in the scene, except this manager's two sources.
  /// </summary>
  public void StopSfxSounds()
  {
    disabledSfxSounds = true;

    try {
      AudioSource[] all = GameObject.FindObjectsOfType(typeof(AudioSource)) as AudioSource[];
      if (all == null) return;

      for (int i = 0; i < all.Length; ++i) {
        AudioSource src = all[i];
        if (!src) continue;
        if (!src.isPlaying) continue;
        if (!src.loop) continue;
        if (src == smallSource) continue;
        if (src == aSource) continue;
        src.Stop();
      }
    } catch (Exception) {
    }
  }

  public void EnableSfxSounds()
  {
    disabledSfxSounds = false;
  }
}
