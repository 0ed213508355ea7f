using UnityEngine;

/// <summary>
/// Sign-in and posting for the social network. Its service can't be reached here, so a sign-in
/// ends at once with the no-connection error, the player stays signed out, and posts fail.
/// </summary>
public class IgFacebookManager : IgSingletonMonoBehaviourAuto<IgFacebookManager>, IgSocial
{
	// Prefix of the hosted pictures the share dialog links to; there are none here.
	public static string picturesLink = string.Empty;

	public delegate void LoginStateDelegate(ChangeStateReason reason);
	public event LoginStateDelegate changeFacebookState;

	IgLocalizationTag error = IgLocalizationTag.empty;

	// The code the player would type on the site; the service gives none here.
	public string pinCode { get { return string.Empty; } }

	public string userName { get { return string.Empty; } }
	public bool loggedIn { get { return false; } }
	public IgLocalizationTag errorMessage { get { return error; } }
	public bool isWaiting { get { return false; } }
	public Texture2D avatar { get { return null; } }
	public bool post { get; set; }

	public override bool Awake()
	{
		if (!base.Awake())
			return false;
		Util.DontDestroyOnLoad(gameObject);
		return true;
	}

	void SetError(IgLocalizationTag tag)
	{
		error = tag;
		if (changeFacebookState != null)
			changeFacebookState(ChangeStateReason.CHANGE_LOGIN);
	}

	public void StartLogin()
	{
		SetError(IgLocTag.GUI_NOINTERNET_MESSAGE);
	}

	// No PIN is ever given, so there is none to confirm.
	public void EnterPIN()
	{
	}

	public void UnLogin()
	{
		SetError(IgLocalizationTag.empty);
	}

	public void PostText(bool linkToSite, string userText, string mainText, string link, bool tryLater, OnSocialPostResult callback)
	{
		if (callback != null)
			callback(false);
	}

	public void PostPicture(bool linkToSite, byte[] picture, string userText, string mainText, bool tryLater, OnSocialPostResult callback)
	{
		PostText(linkToSite, userText, mainText, null, tryLater, callback);
	}
}
