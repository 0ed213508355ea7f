/*
 * Keeps one Twitter session for the game alive across scenes and carries out PIN login, posting
 * and avatar loading. Login asks for a request token and opens the authorization page. PinClick
 * trades the typed PIN for an access token, saves it in the player profile when
 * BrideRiaOptions.instance.saveTwitterPrefs is on, and fetches the user icon. Posts go out as
 * coroutines with the stored token, and failed posts marked tryLater wait in a queue that Update
 * processes while logged in. Listeners learn of waiting, login and icon changes through
 * changeTwitterState, and of login results through ChangeTwitterState.
 */
#define ENABLE_LOG

using System;
using System.Collections;
using UnityEngine;

public class IgTwitterManager : IgSingletonMonoBehaviourAuto<IgTwitterManager>, IgSocial
{
    /// <summary>
    /// Tweet text used when a post has none; PostTwitText and PostTwitMedia append the current
    /// local time to it.
    /// </summary>
    public static readonly string defaultMessage = "AntiSquad ";

    #region Fields
    /// <summary>
    /// Whether the user allows posting; it is stored with the token in the player profile.
    /// </summary>
    bool postEnable = false;

    /// <summary>
    /// True while a token, login or icon request is in progress; exposed through isWaiting.
    /// </summary>
    bool waiting = false;

    /// <summary>
    /// Access token and user of the current session; it becomes an empty response, not null, once
    /// LoadTwitterUserInfo has run and after UnLogin.
    /// </summary>
    Twitter.AccessTokenResponse twitterPref;

    Texture2D avatarTexture;

    public delegate void TwitterCallBackDelegate(bool success);

    /// <summary>
    /// Request token from Login, kept until PinClick exchanges it together with the PIN.
    /// </summary>
    Twitter.RequestTokenResponse twitterResponse;

    /// <summary>
    /// True once a complete saved token has loaded or a PIN has succeeded; loggedIn returns it.
    /// </summary>
    bool wasSaveLogin = false;

    bool wasStarted = false;

    /// <summary>
    /// Blocks a second Login until the first request answers.
    /// </summary>
    bool processLogin = false;

    public string CONSUMER_KEY = "YOUR_CONSUMER_KEY";

    public string CONSUMER_SECRET = "YOUR_CONSUMER_SECRET";

    #endregion

    #region Nested Types
    public delegate void LoginStateDelegate(ChangeStateReason reason);


    /// <summary>
    /// Raised with the reason for each waiting, login or icon change.
    /// </summary>
    public event LoginStateDelegate changeTwitterState;

    /// <summary>
    /// Called with the new logged-in state after PinClick succeeds and after UnLogin.
    /// </summary>
    public TwitterCallBackDelegate ChangeTwitterState;

    #endregion

    public string userName
    {
        get 
        {
            return twitter_name;
        }
    }

    public bool loggedIn { get { return wasSaveLogin; } }

    public IgLocalizationTag errorMessage
    {
        get
        {
            return IgLocalizationTag.empty;
        }
    }

    public bool isWaiting { get { return waiting; } }

    public Texture2D avatar { get { return avatarTexture; } }

    public bool post
    {
        get { return postEnable; }
        // Writes to the profile only on a real change, so setting the same value does not save.
        set
        {
            if (value != postEnable)
            {
                postEnable = value;
                StoreProfile();
            }
        }
    }


    public string twitter_name
    {
        get
        {
            return twitterPref == null ? string.Empty : twitterPref.ScreenName;
        }
    }

    public bool WasSaveLogin
    {
        get { return wasSaveLogin; }
    }

    /// <summary>
    /// Stops when the base singleton Awake reports false; otherwise keeps this object across scene
    /// loads.
    /// </summary>
    public override bool Awake()
    {
        if (!base.Awake())
        {
            return false;
        }

        Util.DontDestroyOnLoad(gameObject);

        return true;
    }

    public override void OnDestroy()
    {
        // Textures created at runtime are not freed with the GameObject, so the avatar is
        // destroyed here.
        IgUtils.SafeDestroyImmediate(ref avatarTexture);

        base.OnDestroy();
    }

    #region Methods

    /// <summary>
    /// Restores a saved session once; wasStarted keeps a second call from reloading it.
    /// </summary>
    void Start()
    {
        if (wasStarted)
        {
            return;
        }

        wasSaveLogin = LoadTwitterUserInfo();

        wasStarted = true;
    }

    /// <summary>
    /// Raises CHANGE_WAITING on every call, even when the mode is unchanged.
    /// </summary>
    void SetWaiting(bool mode)
    {
        waiting = mode;

        if (changeTwitterState != null)
        {
            changeTwitterState(ChangeStateReason.CHANGE_WAITING);
        }
    }

    /// <summary>
    /// Returns true only when saving is enabled and all four saved values are non-empty.
    /// twitterPref is set to an empty response first, so it is non-null whichever way this returns.
    /// postEnable is restored even when the token turns out to be incomplete.
    /// </summary>
    bool LoadTwitterUserInfo()
    {
        IgPlayerProfile.TwitterPref t = IgPlayerProfile.instance.GetTwitterPref();

        twitterPref = new Twitter.AccessTokenResponse();

        if (!BrideRiaOptions.instance.saveTwitterPrefs)
        {
            return false;
        }

        twitterPref.UserId = t.user_id;

        twitterPref.ScreenName = t.user_screen_name;

        twitterPref.Token = t.user_token;
        twitterPref.TokenSecret = t.user_token_secret;

        postEnable = t.post;

        if (string.IsNullOrEmpty(twitterPref.UserId)
            || string.IsNullOrEmpty(twitterPref.ScreenName)
            || string.IsNullOrEmpty(twitterPref.Token)
            || string.IsNullOrEmpty(twitterPref.TokenSecret))
        {
            return false;
        }

        string msg = "LoadTwitterUserInfo - succeeded";
        msg += "\n    UserId : " + twitterPref.UserId;
        msg += "\n    ScreenName : " + twitterPref.ScreenName;

        Debug.Log(msg);

        // Fetching the icon marks the manager as waiting until the download ends.
        GetUserIcon();

        return true;
    }

    /// <summary>
    /// The callback reports only whether the request token was obtained; the user still has to
    /// authorize on the opened page and enter the PIN through PinClick.
    /// </summary>
    public void Login(TwitterCallBackDelegate callback)
    {
        if (processLogin)
        {
            return;
        }

        processLogin = true;

        SetWaiting(true);

        StartCoroutine(Twitter.API.GetRequestToken(CONSUMER_KEY, CONSUMER_SECRET,
            (bool success, Twitter.RequestTokenResponse response) =>
            {
                SetWaiting(false);

                if (success)
                {
                    Debug.Log("TWITTER: Request to twitter - success");
                    twitterResponse = response;
                    Twitter.API.OpenAuthorizationPage(response.Token);
                }
                else
                {
                    Debug.Log("TWITTER: Request to twitter - faild");
                }

                if (callback != null)
                {
                    callback(success);
                }

                // Cleared after the callback so that a failed request can be retried.
                processLogin = false;
            }));
    }

    /// <summary>
    /// Drops queued retries and the token. When saving is on, it clears the saved icon and writes
    /// the emptied values to the profile, then notifies both listeners.
    /// </summary>
    public void UnLogin()
    {
        messagesToPost.Clear();

        twitterPref = new Twitter.AccessTokenResponse();

        if (BrideRiaOptions.instance.saveTwitterPrefs)
        {
            IgPlayerProfile.instance.SetTwitterUserIcon(null);
        }

        StoreProfile();

        wasSaveLogin = false;

        if (ChangeTwitterState != null)
        {
            ChangeTwitterState(wasSaveLogin);
        }

        if (changeTwitterState != null)
        {
            changeTwitterState(ChangeStateReason.CHANGE_LOGIN);
        }
    }

    void StoreProfile()
    {
        if (BrideRiaOptions.instance.saveTwitterPrefs)
        {
            IgPlayerProfile.instance.SetTwitterPref(twitterPref.UserId, twitterPref.ScreenName, twitterPref.Token, twitterPref.TokenSecret, post);
            IgPlayerProfile.instance.Save(true);
        }
    }

    /// <summary>
    /// Does nothing, not even calling back, until Login has obtained a request token.
    /// </summary>
    public void PinClick(TwitterCallBackDelegate callback, string spin)
    {
        if (twitterResponse == null)
        {
            return;
        }

        SetWaiting(true);

        // The PIN is sent as typed, less surrounding spaces, so leading zeros are kept, e.g. "0123" stays "0123".
        StartCoroutine(Twitter.API.GetAccessToken(CONSUMER_KEY, CONSUMER_SECRET, twitterResponse.Token,
            spin.Trim(), (bool success, Twitter.AccessTokenResponse response) =>
            {
                SetWaiting(false);

                if (success)
                {
                    string msg = "OnAccessTokenCallback - succeeded";
                    msg += "\n    UserId : " + response.UserId;
                    msg += "\n    ScreenName : " + response.ScreenName;

                    Debug.Log(msg);

                    // The post setter may save before twitterPref changes, which writes the old
                    // token, so StoreProfile runs again below with the new one.
                    post = true;
                    twitterPref = response;

                    StoreProfile();

                    wasSaveLogin = true;

                    if (ChangeTwitterState != null)
                    {
                        ChangeTwitterState(wasSaveLogin);
                    }

                    if (changeTwitterState != null)
                    {
                        changeTwitterState(ChangeStateReason.CHANGE_LOGIN);
                    }

                    GetUserIcon();
                }
                else
                {
                    Debug.Log("TWITTER: PIN - failed.");
                }

                if (callback != null)
                {
                    callback(success);
                }
            }));
    }

    readonly IgSocialMessagesQueue messagesToPost = new IgSocialMessagesQueue();

    /// <summary>
    /// Only mainText is sent; linkToSite, userText and link are not used.
    /// </summary>
    public void PostText(bool linkToSite, string userText, string mainText, string link, bool tryLater, OnSocialPostResult callback)
    {
        PostTwitText(callback, tryLater, mainText);
    }

    public void PostPicture(bool linkToSite, byte[] picture, string userText, string mainText, bool tryLater, OnSocialPostResult callback)
    {
        // A missing or empty picture falls back to a text post.
        if (picture == null || picture.Length == 0)
        {
            PostText(linkToSite, userText, mainText, null, tryLater, callback);
            return;
        }

        PostTwitMedia(callback, tryLater, mainText, picture);
    }


    /// <summary>
    /// Empty text becomes defaultMessage plus the current time. On failure with tryLater the text
    /// is queued, and the callback still receives false.
    /// </summary>
    void PostTwitText(OnSocialPostResult callback, bool tryLater, string twit)
    {
        if (string.IsNullOrEmpty(twit))
        {
            twit = defaultMessage + DateTime.Now.ToString();
        }

        StartCoroutine(Twitter.API.PostTweet(twit, CONSUMER_KEY, CONSUMER_SECRET, twitterPref,
        (bool success) =>
        {
            if (!success && tryLater)
            {
                messagesToPost.Add(false, null, twit, null, null);
            }

            if (callback != null)
            {
                callback(success);
            }
        }));
    }

    void PostTwitMedia(OnSocialPostResult callback, bool tryLater, string twit, byte[] pic)
    {
        if (string.IsNullOrEmpty(twit))
        {
            twit = defaultMessage + DateTime.Now.ToString();
        }

        StartCoroutine(Twitter.API.PostTweetMedia(twit, pic, CONSUMER_KEY, CONSUMER_SECRET, twitterPref,
        (bool success) =>
        {
            if (!success && tryLater)
            {
                // Both the text and the picture bytes are queued, so a retry can send the same
                // image.
                messagesToPost.Add(false, null, twit, pic, null);
            }

            if (callback != null)
            {
                callback(success);
            }
        }));
    }

    /// <summary>
    /// On success the download coroutine clears the waiting flag when it finishes. On failure the
    /// icon bytes stored in the profile are used instead, if there are any.
    /// </summary>
    public void GetUserIcon()
    {
        SetWaiting(true);

        StartCoroutine(Twitter.API.GetUserIcon(CONSUMER_KEY, CONSUMER_SECRET, twitterPref,
            (bool success, string iconurl) =>
            {
                if (success)
                {
                    StartCoroutine(LoadUserIcon(iconurl));
                }
                else
                {
                    SetWaiting(false);
                    CreateUserIcon(IgPlayerProfile.instance.GetTwitterPref().userIcon);
                }
            }));
    }

    /// <summary>
    /// Decodes ui into a new texture, and LoadImage replaces the starting 4 by 4 size with the
    /// image's own. Empty or undecodable bytes return without touching the current avatar.
    /// Otherwise it stores the bytes in the profile, destroys the old avatar, takes the new one and
    /// raises CHANGE_ICON.
    /// </summary>
    void CreateUserIcon(byte[] ui)
    {
        if (ui == null || ui.Length == 0)
        {
            return;
        }

        Texture2D tex = new Texture2D(4, 4, TextureFormat.RGB24, false);

        tex.filterMode = FilterMode.Bilinear;

        if (!tex.LoadImage(ui))
        {
            return;
        }

        IgPlayerProfile.instance.SetTwitterUserIcon(ui);

        IgUtils.SafeDestroy(ref avatarTexture);
        avatarTexture = tex;

        if (changeTwitterState != null)
        {
            changeTwitterState(ChangeStateReason.CHANGE_ICON);
        }
    }

    IEnumerator LoadUserIcon(string picurl)
    {
        if (string.IsNullOrEmpty(picurl))
        {
            yield break;
        }

        WWW www = new WWW(picurl);

        yield return www;

        if (!string.IsNullOrEmpty(www.error))
        {
            Debug.LogWarning("Faild load user twitter icon in " + picurl);
        }
        else
        {
            // When saving is on the bytes are stored here, and CreateUserIcon stores them again
            // once they decode.
            if (BrideRiaOptions.instance.saveTwitterPrefs)
            {
                IgPlayerProfile.instance.SetTwitterUserIcon(www.bytes);
            }

            CreateUserIcon(www.bytes);
        }

        // Reached after both a failed and a successful download, ending the waiting state that
        // GetUserIcon began.
        SetWaiting(false);
    }

    /// <summary>
    /// Queued posts are processed once per frame, only while logged in, with this manager passed to
    /// the queue.
    /// </summary>
    void Update()
    {
        if (loggedIn)
        {
            messagesToPost.Process(this);
        }
    }

    #endregion
}
