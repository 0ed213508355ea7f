/*
 * Keeps a Facebook options widget in step with IgFacebookManager. It subscribes to
 * changeFacebookState in Awake and redraws in SetupData, which shows a waiting state, a PIN to
 * enter on the site, or the logged-in or logged-out view with any error message. The login button
 * toggles between StartLogin and UnLogin, and the URL button calls EnterPIN. In mini mode, set by
 * AutoStartLogin, state changes also show or hide the share dialog's login panel.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;


public class IgOptionsFacebook : MonoBehaviour
{
    bool wasStarted = false;

    public SpriteText userName;

    [LocalizationField("OptionsFacebookMessage")]
    public IgLocalized message;

    public UIButton loginButton;
    [LocalizationField("OptionsFacebookLogin")]
    public IgLocalized loginText;

    public GameObject wait = null;
    
    public Sprite avatar;


	public UIButton urlButton;
	public SpriteText pinText;
	public GameObject pinElements = null;
	

	bool miniMode = false;
    void Awake()
    {
        // Subscribing in Awake lets events arrive before Start; SetupData ignores them until
        // wasStarted is set.
        IgFacebookManager.i.changeFacebookState += SetupData;
    }
    
    void OnDestroy()
    {
        // The manager may already be gone during teardown, so it is checked before unhooking.
        if(IgFacebookManager.isInstantiated)
        {
            IgFacebookManager.i.changeFacebookState -= SetupData;
        }
    }

    void Start()
    {

        if (wasStarted)
            return;

        wasStarted = true;

        SetupData(ChangeStateReason.NOREASON);

        if(loginButton)
            IgGUIManager.i.AddInput(loginButton, LoginClick, false);
		if(urlButton)
			IgGUIManager.i.AddInput(urlButton, URLClick, false);

    }

    void SetOptionsFacebookMessage([LocalizationTag("OptionsFacebookMessage")] IgLocalizationTag strId)
    {
        message.Localize(strId);
    }

    void SetOptionsFacebookLogin([LocalizationTag("OptionsFacebookLogin")] IgLocalizationTag strId)
    {
        if(loginText)
            loginText.Localize(strId);
    }

    void SetupData(ChangeStateReason reason)
    {
		if(!wasStarted)
			return;

        SetWaiting(IgFacebookManager.i.isWaiting);

        // While waiting, the message, PIN, user name, PIN elements and login button are all
        // cleared or disabled.
        if(IgFacebookManager.i.isWaiting)
        {
            SetOptionsFacebookMessage(IgLocalizationTag.space);
			if(pinText)
				pinText.text = string.Empty;
            if(userName)
                userName.Text = string.Empty;
			if(pinElements)
				IgGUIManager.SetEnableEZGUI(pinElements, false);
            if(loginButton)
                IgGUIManager.SetEnableEZGUI(loginButton.gameObject, false);
        }
        else
        {
			// A pending PIN takes priority over the login view: the PIN is shown and the login
			// button disabled.
			if(!string.IsNullOrEmpty(IgFacebookManager.i.pinCode))
			{
						SetOptionsFacebookMessage (IgLocTag.FB_PIN_ON_SITE);
						if (pinText)
								pinText.Text = IgFacebookManager.i.pinCode;
						if (userName)
								userName.Text = string.Empty;
						if (pinElements)
								IgGUIManager.SetEnableEZGUI (pinElements, true);
						if (loginButton)
								IgGUIManager.SetEnableEZGUI (loginButton.gameObject, false);
			}
			else
			{
				
		        if (IgFacebookManager.i.errorMessage.IsEmpty())
		        {
		            SetOptionsFacebookMessage(IgLocalizationTag.space);
		            
		        }
		        else
		        {		
					SetOptionsFacebookMessage(IgFacebookManager.i.errorMessage);
					// In mini mode an error brings up the share dialog's login panel.
					if (miniMode)
						IgShareDialog.i.ShowLoginPanel (delegate { });
		        }
		            
		        
		        if(IgFacebookManager.i.loggedIn)
		        {
		            if(userName)
		                userName.Text = IgFacebookManager.i.userName;
		            SetOptionsFacebookLogin(IgLocTag.TWI_UNLOGIN);
					if (miniMode)
						IgShareDialog.i.HideLoginPanel (delegate { });
		        }
		        else
		        {
		            if(userName)
		                userName.Text = string.Empty;
		            SetOptionsFacebookLogin(IgLocTag.TWI_LOGIN);
					// When logged out in mini mode, the panel is hidden after a quiet delay rather
					// than at once.
					if (miniMode) 
						StartCoroutine(DelayedHidePanel());
		        }
		        
		        if(loginButton)
		            IgGUIManager.SetEnableEZGUI(loginButton.gameObject, true);
				if(pinText)
					pinText.text = string.Empty;
				if(pinElements)
					IgGUIManager.SetEnableEZGUI(pinElements, false);
			}
        }
    }


    void LoginClick()
    {
        if(!IgFacebookManager.i.loggedIn)
        {
            IgFacebookManager.i.StartLogin();
        }
        else
        {
            IgFacebookManager.i.UnLogin();
        }
    }
	
	void URLClick()
	{
		IgFacebookManager.i.EnterPIN();
	}


    void SetWaiting(bool en)
    {
        if(!wait)
            return;
        if(en)
        {
            IgGUIManager.SetEnableEZGUI(wait, true);
            if(wait.animation != null)
                wait.animation.Play();
        }
        else
        {
            IgGUIManager.SetEnableEZGUI(wait, false);
            if(wait.animation != null)
                wait.animation.Stop();
        }
            
    }

	void AutoStartLogin()
	{
		miniMode = true;
		IgFacebookManager.i.StartLogin ();
	}


	/// <summary>
	/// Hides the share dialog's login panel once the manager has gone a little over five seconds
	/// without waiting, counted in 0.1 second steps. Any check that finds it waiting resets the
	/// timer to zero, so waiting for 2 seconds and then going idle still needs the full idle
	/// stretch before the panel hides.
	/// </summary>
	IEnumerator DelayedHidePanel()
	{
		float timer = 0f;
		while(true)
		{
			if(IgFacebookManager.i.isWaiting)
			{
				timer = 0f;
				yield return null;
			}
			float t = 0.1f;
			yield return new WaitForSeconds(t);
			timer += t;
			if(timer > 5f)
				break;
		}
		IgShareDialog.i.HideLoginPanel (delegate { });
	}
    
}
