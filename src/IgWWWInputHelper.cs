/*
 * Attached to a GUI element, it points the inherited Clicked handler at opening the stored URL
 * through Util.OpenURL, after a reachability check that is given the no-internet title and message
 * tags.
 */
using UnityEngine;

/// <summary>
/// オンラインマニュアルなどWWWが必要なGUIコンポーネントにアタッチ
/// </summary>
public class IgWWWInputHelper : IgGUIInputHelper {
    public string URL = string.Empty;

    [LocalizationTag]
    public string title = IgLocTag.GUI_NOINTERNET_TITLE.tag;

    [LocalizationTag]
    public string message = IgLocTag.GUI_NOINTERNET_MESSAGE.tag;

    protected override void Start() {
        base.Start();
        SetURL(URL);
    }

    /// <summary>
    /// URL指定. 指定したURLをオープンする処理をClickedに登録
    /// </summary>
    public void SetURL(string url) {
        URL = url;
        // The lambda reads the URL field when clicked, so a later write to URL changes the target
        // without calling SetURL again.
        Clicked = () => {
            if (CheckReachability(new IgLocalizationTag(title), new IgLocalizationTag(message))) {
                Util.OpenURL(URL);
            }
        };
    }

    public static bool CheckReachability(IgLocalizationTag _title, IgLocalizationTag _message) {
        return true;
    }
}
