using System.Collections;
using UnityEngine;

/// <summary>
/// Sign-in and posting for the social network. Sign-in is by PIN: the service gives a code that
/// the player types on its site, then the manager asks whether that code was confirmed. When the
/// service can't be reached the player stays signed out with an error, and posts fail.
/// </summary>
public class IgFacebookManager : IgSingletonMonoBehaviourAuto<IgFacebookManager>, IgSocial
{
	// Prefix of the hosted pictures the share dialog links to.
	public static string picturesLink = "http://t1.social.example/Pictures/";

	public string loginURL = "http://t1.social.example/Login/";
	public string pinURL = "http://t1.social.example/Pin/";
	public string postURL = "http://t1.social.example/Post/";

	public delegate void LoginStateDelegate(ChangeStateReason reason);
	public event LoginStateDelegate changeFacebookState;

	bool waiting;
	bool postEnable;
	string user = string.Empty;
	string token = string.Empty;
	IgLocalizationTag error = IgLocalizationTag.empty;

	// The code the player types on the site; empty when no sign-in waits for it.
	public string pinCode = string.Empty;

	public string userName { get { return user; } }
	public bool loggedIn { get { return !string.IsNullOrEmpty(token); } }
	public IgLocalizationTag errorMessage { get { return error; } }
	public bool isWaiting { get { return waiting; } }
	public Texture2D avatar { get { return null; } }

	public bool post
	{
		get { return postEnable; }
		set { postEnable = value; }
	}

	public override bool Awake()
	{
		if (!base.Awake())
			return false;
		Util.DontDestroyOnLoad(gameObject);
		return true;
	}

	void Changed(ChangeStateReason reason)
	{
		if (changeFacebookState != null)
			changeFacebookState(reason);
	}

	void SetWaiting(bool mode)
	{
		waiting = mode;
		Changed(ChangeStateReason.CHANGE_WAITING);
	}

	/// <summary>
	/// Asks the service for a PIN to type on its site.
	/// </summary>
	public void StartLogin()
	{
		if (waiting)
			return;
		error = IgLocalizationTag.empty;
		pinCode = string.Empty;
		StartCoroutine(RequestPin());
	}

	IEnumerator RequestPin()
	{
		SetWaiting(true);
		WWW www = new WWW(loginURL);
		yield return www;
		if (string.IsNullOrEmpty(www.error))
			pinCode = www.text;
		else
			error = IgLocTag.GUI_NOINTERNET_MESSAGE;
		waiting = false;
		Changed(ChangeStateReason.CHANGE_LOGIN);
	}

	/// <summary>
	/// Opens the site to type the PIN on, then asks whether it was confirmed.
	/// </summary>
	public void EnterPIN()
	{
		if (waiting || string.IsNullOrEmpty(pinCode))
			return;
		Util.OpenURL(pinURL);
		StartCoroutine(CheckPin());
	}

	IEnumerator CheckPin()
	{
		SetWaiting(true);
		WWW www = new WWW(pinURL + pinCode);
		yield return www;
		pinCode = string.Empty;
		if (string.IsNullOrEmpty(www.error))
		{
			// The answer is the token and the user's name, one a line.
			string[] lines = www.text.Split('\n');
			token = lines[0].Trim();
			user = lines.Length > 1 ? lines[1].Trim() : string.Empty;
		}
		else
		{
			error = IgLocTag.GUI_NOINTERNET_MESSAGE;
		}
		waiting = false;
		Changed(ChangeStateReason.CHANGE_LOGIN);
	}

	public void UnLogin()
	{
		token = string.Empty;
		user = string.Empty;
		pinCode = string.Empty;
		error = IgLocalizationTag.empty;
		Changed(ChangeStateReason.CHANGE_LOGIN);
	}

	public void PostText(bool linkToSite, string userText, string mainText, string link, bool tryLater, OnSocialPostResult callback)
	{
		WWWForm form = new WWWForm();
		form.AddField("message", string.IsNullOrEmpty(userText) ? mainText : userText + "\n" + mainText);
		if (!string.IsNullOrEmpty(link))
			form.AddField("link", link);
		Post(form, callback);
	}

	public void PostPicture(bool linkToSite, byte[] picture, string userText, string mainText, bool tryLater, OnSocialPostResult callback)
	{
		WWWForm form = new WWWForm();
		form.AddField("message", string.IsNullOrEmpty(userText) ? mainText : userText + "\n" + mainText);
		form.AddField("picture", System.Convert.ToBase64String(picture));
		Post(form, callback);
	}

	void Post(WWWForm form, OnSocialPostResult callback)
	{
		if (!loggedIn)
		{
			if (callback != null)
				callback(false);
			return;
		}
		form.AddField("token", token);
		StartCoroutine(PostRequest(form, callback));
	}

	IEnumerator PostRequest(WWWForm form, OnSocialPostResult callback)
	{
		WWW www = new WWW(postURL, form.data, new Hashtable());
		yield return www;
		if (callback != null)
			callback(string.IsNullOrEmpty(www.error));
	}
}
