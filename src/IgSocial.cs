/*
 * Declares a platform list, a post-result callback, a social network contract and the network
 * kinds. Platform values are explicit, 1 through 9, so no member maps to 0. PostText and
 * PostPicture take an OnSocialPostResult callback that receives a success flag. userName,
 * loggedIn, errorMessage, isWaiting and avatar are read-only, while post can also be set.
 * SocialType is marked serializable.
 */
using System;
using UnityEngine;

public enum Platform {
    iPhone                  = 1,
    WebPlayer               = 2,
    iPad                    = 3,
    iPhoneRetina            = 4,
    Standalone              = 5,
    Android                 = 6,
    FlashPlayer             = 7,
    NaCl                    = 8,
    iPadRetina              = 9,
}

public delegate void OnSocialPostResult(bool success);

public interface IgSocial
{
    string          userName        { get; }
    bool            loggedIn        { get; }
    IgLocalizationTag errorMessage    { get; }
    bool            isWaiting       { get; }
    Texture2D       avatar          { get; }
    bool            post            { get; set; }

    void PostText   (bool linkToSite, string userText, string mainText, string link, bool tryLater, OnSocialPostResult callback);
    void PostPicture(bool linkToSite, byte[] picture,  string userText, string mainText, bool tryLater, OnSocialPostResult callback);
    void UnLogin    ();
}

[System.Serializable]
public enum SocialType
{
	TWITTER,
	FACEBOOK,
	GOOGLEPLUS
};
