using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Класс для управлением ресурсами в игре.
/// </summary>
public class IgResources : IgSingletonClassic<IgResources>
{
    #region application methods
    /// <summary>
    /// Канонычное название файла с бандлом сцен
    /// </summary>
    public const string scenesBundleName = "scenes_bundle.unity3d";

    /// <summary>
    /// Канонычное название файла с бандлом ресурсов
    /// </summary>
    public const string resourcesBundleName = "resources_bundle.unity3d";

    /// <summary>
    /// Файл с версией бандлов
    /// </summary>
    public const string versionFileName = "version.txt";

    // Бандл сцен
    private AssetBundle scenesBundle = null;

    // Бандл ресурсов
    private AssetBundle resourcesBundle = null;

    // Бандлы DLC
    private AssetBundle[] dlcBundle = new AssetBundle[0];

    // Сборка инициализирована?
    private bool initialized = false;

    // Основной файл OBB найден?
    private bool obbReady = false;

    // DLC готовы
    private bool dlcReady = false;

    // DLC содержат ошибки
    private bool dlcError = false;

    // OBB файл загружен в кеш?
    private bool obbLoaded = false;

    // Состояние кэширования из OBB завершено?
    public bool isReady
    {
        // Both steps must finish: InitializeBundles sets obbReady and InitializeDLC sets dlcReady.
        // A failed load still counts as ready.
        get { return obbReady && dlcReady; }
    }

    // OBB файл загружен в кеш?
    public bool isObbLoaded
    {
        get { return obbLoaded; }
    }

    public bool isError
    {
        // && binds tighter than ||, so dlcError alone raises this. A missing bundle counts only
        // after obbReady is set, and only while useBundles is true.
        get { return obbReady && useBundles && (scenesBundle == null || resourcesBundle == null) || dlcError; }
    }

    // Прогресс загрузки ресурсов
    public IgProgress loadingProgress { get; private set; }

    // Используются бандлы?
    public bool useBundles
    {
        // Since this returns false, InitializeBundles loads nothing and resourcesBundle stays
        // null, so Load always reads from Resources.
        get { return false; }
    }

    // Используется DLC?
    public bool useDLC
    {
        // Нет, не используются
        get { return false; }
    }
    #endregion


    #region private methods
    /// <summary>
    /// Returns a WWW URL prefix ending in "/". Null means there is no bundle location for this
    /// platform, and callers then skip loading.
    /// </summary>
    public string GetBundlePath()
    {
        // Путь к бандлам ресурсов
        if (Application.isEditor)
        {
            return "file://" + Application.streamingAssetsPath + "/";
        }
        else if (Application.platform == RuntimePlatform.WindowsPlayer)
        {
            return "file://" + Application.streamingAssetsPath + "/";
        }
        else if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            return "file:/" + Application.streamingAssetsPath + "/";
        }
        else
        { 
            return null;
        }
    }

    /// <summary>
    /// Корутин инициализации бандлов
    /// </summary>
    /// <returns></returns>
    public IEnumerator InitializeBundles()
    {
        // Cleared first so that no stale progress from an earlier load is reported.
        loadingProgress = null;
        if (initialized)
            yield break;
        // Set before the first yield, so a second call ends at once even while the first is still
        // running.
        initialized = true;

        // Without bundles both flags are set at once, so isReady then waits only on DLC.
        if (!useBundles)
        {
            obbLoaded = true;
            obbReady = true;
            yield break;
        }

        string bundlePath = null;
        if (Application.platform == RuntimePlatform.Android)
        {
            // Stepped by hand with MoveNext, one frame per step, so no MonoBehaviour is needed.
            // Values it yields are not awaited.
            var fetchOBB = FetchOBBBundlePath();
            while(fetchOBB.MoveNext())
                yield return null;

            // Read only after the fetch ends. Null here takes the no-path branch below.
            bundlePath = mainOBBPath;
        }
        else
            bundlePath = GetBundlePath();

        // This marks that the path lookup is done, not that the bundles loaded.
        obbLoaded = true;

        // With no path there are no bundles, and Load falls back to Resources.
        if (bundlePath == null)
        {
            obbReady = true;
            yield break;
        }

        // Чтение версии билда
        string buildVersion = IgApp.ReadBuildNumber();
        // Trimmed the same way as the version file, so a trailing newline or space does not cause
        // a mismatch.
        buildVersion = buildVersion.Trim('\n', '\r', ' ');
        // The leading digits become the cache version for LoadFromCacheOrDownload. For example,
        // "57.2" gives 57.
        int version = MakeVersionNumber(buildVersion);
        Debug.Log("Resources version : " + version);

        // Чтение версии OBB
        var wwwVersion = new WWW(bundlePath + versionFileName);
        while (!wwwVersion.isDone)
            yield return null;

        // A missing or empty version file ends loading with no bundles. isError then reports it,
        // since the bundles stay null.
        if (!String.IsNullOrEmpty(wwwVersion.error) || String.IsNullOrEmpty(wwwVersion.text))
        {
            Debug.LogError("Not found version file in obb");
            obbReady = true;
            yield break;
        }

        string obbVersion = wwwVersion.text.Trim('\n', '\r', ' ');
        Debug.Log("OBB version : " + obbVersion);

        // The strings must match exactly after trimming. On a mismatch the built-in Resources are
        // used.
        if (obbVersion != buildVersion)
        {
            Debug.LogError("Different obb version");
            obbReady = true;
            yield break;
        }

        // Бандл сцен
        WWW wwwScenes = WWW.LoadFromCacheOrDownload(bundlePath + scenesBundleName, version);

        // Бандл ресурсов
        WWW wwwResources = WWW.LoadFromCacheOrDownload(bundlePath + resourcesBundleName, version);
       
        // Ожидаем окончания загрузки бандлов из OBB
        loadingProgress = new IgProgressCombine(new IgProgress[] { new IgWWWProgress(wwwScenes), new IgWWWProgress(wwwResources) });
        // UI can read the combined progress of both downloads while this loop waits.
        while (!loadingProgress.isDone)
            yield return null;
        loadingProgress = null;

        // Получаем объекты бандлов
        this.scenesBundle = wwwScenes.assetBundle;
        // Either bundle may be null if its download failed, and isError reports that.
        this.resourcesBundle = wwwResources.assetBundle;

        Debug.Log("Loaded scenes: " + (scenesBundle == null ? "no" : "yes"));
        Debug.Log("Loaded resources: " + (resourcesBundle == null ? "no" : "yes"));

        // Set last so isReady does not turn true in the middle of the load.
        obbReady = true;
    }
    #endregion

    public static readonly string somaliBundleName = "somali.unity3d";

    // Идентификатор DLC
    private const uint somaliDLCID = 10000000u;

    /// <summary>
    /// The app runs the nested coroutine. dlcReady is set even if the load failed, and the failure
    /// shows only in dlcError.
    /// </summary>
    public IEnumerator InitializeDLC (MonoBehaviour app)
    {
        if (!useDLC)
        {
            dlcReady = true;
            yield break;
        }

        // Both IgDLC checks must pass before the bundle is loaded.
        if (IgDLC.IsDLC(somaliDLCID) && IgDLC.CheckDLC(somaliDLCID))
            yield return app.StartCoroutine(InitializeDLC(somaliBundleName));
      
        dlcReady = true;
    }

    /// <summary>
    /// Leaves dlcReady untouched. Shares loadingProgress with InitializeBundles, so running both at
    /// once overwrites the progress.
    /// </summary>
    public IEnumerator InitializeDLC(string dlcName)
    {
        IgDebugTimer timer = IgDebug.Timer("Loading DLC '" + dlcName + "'");
        timer.Reset("Start");

        string bundlePath = GetBundlePath();
        // With no path this returns without setting dlcError or a timer checkpoint.
        if (bundlePath == null) yield break;

        WWW wwwDLC = new WWW(bundlePath + dlcName);
        loadingProgress = new IgWWWProgress(wwwDLC);
        while (!loadingProgress.isDone)
            yield return null;
        loadingProgress = null;

        AssetBundle dlc = wwwDLC.assetBundle;
        if (dlc != null)
        {
            // Appended, so earlier DLC bundles are kept.
            IgUtils.ArrayAppend(ref dlcBundle, dlc);
        }
        else
        {
            dlcError = true;
        }

        timer.Checkpoint(dlc == null ? "Failed" : "Loaded");
    }

    /// <summary>
    /// Parses the leading run of digits. Returns 1 for null, for no leading digit, or when TryParse
    /// fails. For example, "57b" gives 57, "b57" gives 1, and "99999999999" overflows int and gives
    /// 1.
    /// </summary>
    int MakeVersionNumber(string buildVersion)
    {
        if (buildVersion == null)
            return 1;

        int endDigits = 0;
        for (; endDigits < buildVersion.Length; endDigits++)
        {
            if (!Char.IsDigit(buildVersion[endDigits]))
                break;
        }

        if (endDigits == 0)
            return 1;

        int version;
        if (!int.TryParse(buildVersion.Substring(0, endDigits), out version))
            return 1;

        return version;
    }

    /// <summary>
    /// InitializeBundles reads mainOBBPath only after this coroutine has finished.
    /// </summary>
    IEnumerator FetchOBBBundlePath()
    {
        yield break;
    }

    string mainOBBPath;

    #region public methods
    /// <summary>
    /// Загрузка ассета из бандла ресурсов или Resources в случае отсутствия бандла или ассета в бандле.
    /// </summary>
    /// <param name="path">Путь ассета в Resources</param>
    /// <returns>Загруженный ассет</returns>
    public UnityEngine.Object Load(string path)
    {
        if (resourcesBundle == null)
            return Resources.Load(path);

        // Bundle keys use lower case and backslashes, so "UI/Icons/Gold" becomes "ui\icons\gold".
        // The fallback uses the original path.
        string bundlePath = path.Replace('/', '\\').ToLowerInvariant();
        if (!resourcesBundle.Contains(bundlePath))
            return Resources.Load(path);

        return resourcesBundle.Load(bundlePath);
    }

    /// <summary>
    /// Загрузка ассета из бандла ресурсов или Resources в случае отсутствия бандла или ассета в бандле.
    /// </summary>
    /// <param name="path">Путь ассета в Resources</param>
    /// <param name="type">Тип загружаемого ассета</param>
    /// <returns>Загруженный ассет</returns>
    public UnityEngine.Object Load(string path, Type type)
    {
        if (resourcesBundle == null)
            return Resources.Load(path, type);

        string bundlePath = path.Replace('/', '\\').ToLowerInvariant();
        if (!resourcesBundle.Contains(bundlePath))
            return Resources.Load(path, type);

        return resourcesBundle.Load(bundlePath, type);
    }

    /// <summary>
    /// Выгрузка ассета с диска
    /// </summary>
    /// <param name="obj">Выгружаемый объект</param>
    public void Unload(UnityEngine.Object obj)
    {
        if (obj == null)
            return;

        // Пытаемся освободить память
        Resources.UnloadAsset(obj);
    }
    #endregion
}
