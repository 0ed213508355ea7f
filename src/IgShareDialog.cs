/*
 * Runs a Unity share dialog that shows a picture and localized text and lets the player post them
 * to Facebook and Twitter, then pays a sharing reward for the post. One of the Show methods first
 * picks the picture and icon name, then the private Show stores the text, picture, reason and
 * close callback that OnShare later reads. OnShare posts through each LoginButton whose mustPost
 * is true and calls AfterSharing, which pays points, gems or coins through AddSharePoint. Awake
 * must run before any Show, because it wires the social managers, button clicks and state-change
 * events that keep both login buttons refreshed.
 */
#define ENABLE_LOG
using UnityEngine;
using System;
using System.Collections.Generic;

public class IgShareDialog : IgSingletonMonoBehaviour<IgShareDialog>
{
	/// <summary>
	/// Side length in pixels of the square render target and readback texture that MakeIcon reuses
	/// for every icon.
	/// </summary>
	private const int iconTargetSize = 64;

	public UIPanel[] panels;

	public SimpleSprite picture;
	public UITextField editor;
	public SpriteText text;
	public IgGUIInputHelper shareButton;
	public IgGUIInputHelper backButton;
	public UIPanel loginPanel;

	public Material winshotMaterial;
	public Material pictureMaterial;
		
	/// <summary>
	/// The big size is used by SetFullPicture for the simple and winshot views, and the small size
	/// by ShowIcon.
	/// </summary>
	public Vector2 picSize_big = new Vector2(254, 246);
	public Vector2 picSize_small = new Vector2(128, 128);
	
	/// <summary>
	/// Maps an icon name to a file name. When OnShare finds the current iconName here, Facebook
	/// gets a text post linking IgFacebookManager.picturesLink plus the file, and no PNG is
	/// uploaded.
	/// </summary>
	readonly private Dictionary<string, string> icons = new Dictionary<string, string>();
	
	public bool IsShow { get; private set; }
	
	/// <summary>
	/// These tag strings are wrapped in IgLocalizationTag for the reachability check that runs
	/// before a login window opens.
	/// </summary>
	public string err_netw_title = IgLocTag.GUI_NOINTERNET_TITLE.tag;
	public string err_netw_message = IgLocTag.GUI_NOINTERNET_MESSAGE.tag;
	
	[Serializable]
	public class LoginButton {
		public SimpleSprite avatar;
		public PackedSprite sign;
		public IgGUIInputHelper signButton;
		public IgGUIInputHelper button;
		public Texture defaultTexture;
		public Texture unloggedTexture;
		
		public IgSocial social;
		
		public GameObject loginPrefab;
		public PackedSprite sandClock;
		public SpriteText userName;

		public IgAutoSetupIcon sharingMoneyIcon;
		public ActionR<string, LoginButton> getMoneyIconState;

		public bool UseDefaultTexture { get; set; }
		
		/// <summary>
		/// OnShare posts to this service only when posting is toggled on, the user is logged in,
		/// and no request is pending.
		/// </summary>
		public bool mustPost
		{
			get { return this.social.post && this.social.loggedIn && !this.social.isWaiting; }
		}
		
		public void PostPicture(bool linkToSite, string userText, string mainText, byte[] picture, OnSocialPostResult res) {
			this.social.PostPicture(linkToSite, picture, userText, mainText, true, res);
		}
		
		public void PostText(string userText, string mainText, string picture, OnSocialPostResult res) {
			this.social.PostText(true, userText, mainText, picture, true, res);
		}
		
		/// <summary>
		/// Picks the avatar in this order: the service avatar, then defaultTexture when the avatar
		/// is null, with unloggedTexture overriding both when logged out. For example, a logged-in
		/// user with no avatar gets defaultTexture and UseDefaultTexture true, while a logged-out
		/// user always gets UseDefaultTexture false.
		/// </summary>
		public virtual void UpdateState(ChangeStateReason reason)
		{
			bool logged = social.loggedIn;
			bool postEnabled = social.post;
			Texture tex = social.avatar;
			
			if(tex == null) {
				tex = defaultTexture;
				this.UseDefaultTexture = true;
			} else {
				this.UseDefaultTexture = false;
			}
			
			if(!logged) {
				tex = unloggedTexture;
				this.UseDefaultTexture = false;
			}
			
			avatar.renderer.material.mainTexture = tex;
			avatar.SetUVs(new Rect(0, 0, 1, 1));
			
			// Sign frame 0 means logged in with posting on, and frame 1 covers every other case.
			sign.SetState(logged && postEnabled ? 0 : 1);
			
			// The spinner is rendered only while the service is waiting, and it loops until the
			// next update hides it.
			if(sandClock != null) {
				sandClock.SetRenderableRecursively(social.isWaiting);
				if(social.isWaiting) {
					sandClock.animations[0].loopCycles = -1; // infinity
					sandClock.PlayAnim(0);
				}
			}
			
			if(userName != null) {
				userName.Text = social.userName;
			}
			
			this.UpdateMoneyIconState();
		}

		/// <summary>
		/// The icon name comes from getMoneyIconState, which Awake sets to GetMoneyIdentificator
		/// ("COIN" or "EMPTY"). With no delegate the icon is left empty.
		/// </summary>
		public void UpdateMoneyIconState()
		{
			if (this.sharingMoneyIcon != null)
			{
				if (this.getMoneyIconState != null) {
					this.sharingMoneyIcon.SetupIcon(this.getMoneyIconState(this));
				}
				else {
					this.sharingMoneyIcon.SetupEmptyIcon();
				}
			}
		}
	}

	public enum ShowReason {
		OVER,
		ACHIEVEMENT,
		CHALLENGE,
		MISSION_VICTORY,
	}

	public LoginButton buttonFacebook = new LoginButton();
	public LoginButton buttonTwitter = new LoginButton();

	/// <summary>
	/// Challenge or achievement id used for the already-shared checks. Only ShowWithMoneyCheck
	/// assigns it, so other Show calls keep the previous value.
	/// </summary>
	private string reasonid = String.Empty;
	
	/// <summary>
	/// False once a post has been made, until the next Show clears afterPostMode. This disables the
	/// share button and makes further OnShare calls do nothing.
	/// </summary>
	private bool isPostEnabled {
		get { return (buttonFacebook.mustPost || buttonTwitter.mustPost) && !this.afterPostMode; }
	}
	
	/// <summary>
	/// When base Awake returns false, nothing is wired. Both the main button and the optional sign
	/// button of each service go to ProcessButtonInput, and the state-change subscriptions are
	/// removed again in OnDestroy.
	/// </summary>
	public override bool Awake() {
		if(!base.Awake()) {
			return false;
		}
		
		this.FillIcons();
		
		buttonFacebook.social = IgFacebookManager.instance;
		buttonFacebook.button.Clicked += () => {
			this.ProcessButtonInput(buttonFacebook);
		};
		if(buttonFacebook.signButton != null) {
			buttonFacebook.signButton.Clicked += () => {
				this.ProcessButtonInput(buttonFacebook);
			};
		}
		
		buttonFacebook.getMoneyIconState += GetMoneyIdentificator;
		
		buttonTwitter.social = IgTwitterManager.instance;
		buttonTwitter.button.Clicked += () => {
			this.ProcessButtonInput(buttonTwitter);
		};
		if(buttonTwitter.signButton != null) {
			buttonTwitter.signButton.Clicked += () => {
				this.ProcessButtonInput(buttonTwitter);
			};
		}
		
		buttonTwitter.getMoneyIconState += GetMoneyIdentificator;
		
		IgFacebookManager.instance.changeFacebookState += UpdateFacebookButton;
		IgTwitterManager.instance.changeTwitterState += UpdateTwitterButton;
		
		shareButton.Clicked += OnShare;
		backButton.Clicked += OnClose;
		
		return true;
	}
	
	/// <summary>
	/// Starts hidden, with the login panel dismissed at once and deactivated so it takes no input.
	/// </summary>
	void Start() {
		this.testShare = false;
		IgGUIManager.SetStatePanels(this.panels, false, true);
		loginPanel.DismissImmediate();
		loginPanel.gameObject.SetActiveRecursivelySafe(false);
	}
	
	/// <summary>
	/// Set in OnDestroy so that AfterSharing pays nothing once the dialog is being destroyed.
	/// </summary>
	private bool dest;
	public override void OnDestroy() {
		dest = true;
		
		if(IgFacebookManager.isInstantiated)
			IgFacebookManager.instance.changeFacebookState -= UpdateFacebookButton;
				
		if(IgTwitterManager.isInstantiated)
			IgTwitterManager.instance.changeTwitterState -= UpdateTwitterButton;
		
		// Frees the render target and readback texture that MakeIcon creates on first use.
		IgUtils.SafeDestroyImmediate(ref iconTarget);
		IgUtils.SafeDestroyImmediate(ref iconTexture2D);
		
		// Show disables input for this dialog, so it is re-enabled here in case the dialog is
		// destroyed while still shown.
		if(IgInput.isInstantiated)
			IgInput.i.Enable(this);
		
		base.OnDestroy();
	}
	
	/// <summary>
	/// The guard keeps a second call from adding keys again, which Dictionary.Add would reject with
	/// an exception.
	/// </summary>
	private void FillIcons() {
		if(icons.Count != 0)
			return;
		
		icons.Add("ACHIEVEMENT_ALLY", "GUI_ACHIEV_Ally.png");
		icons.Add("ACHIEVEMENT_CHALLENGE", "GUI_ACHIEV_Challenge.png");
		icons.Add("ACHIEVEMENT_ENEMY", "GUI_ACHIEV_Enemy.png");
		icons.Add("ACHIEVEMENT_ITEM", "GUI_ACHIEV_Item.png");
		icons.Add("ACHIEVEMENT_MISSION", "GUI_ACHIEV_Mission.png");
		icons.Add("ACHIEVEMENT_UNSORTED", "GUI_ACHIEV_Unsorted.png");
		
		icons.Add("CHALLENGE_DIFF_1", "GUI_Challenge_dif_1.png");
		icons.Add("CHALLENGE_DIFF_2", "GUI_Challenge_dif_2.png");
		icons.Add("CHALLENGE_DIFF_3", "GUI_Challenge_dif_3.png");
		
		icons.Add("simple",  "Icon.png");
	}
	
	#region Show dialogs
	
	/// <summary>
	/// "simple" maps to Icon.png, so Facebook posts a link to that file. The picture passed to Show
	/// is null, so no PNG is encoded.
	/// </summary>
	public void ShowSimple(IgLocalizationTag constText, System.Action action, ShowReason reason) {
		this.iconName = "simple";
		this.SetFullPicture(this.pictureMaterial);
		this.Show(constText, null, action, reason);
	}
	
	/// <summary>
	/// The icon is shown at the small size and also rendered into the shared 64x64 texture, which
	/// becomes the picture to post.
	/// </summary>
	public void ShowIcon(IgLocalizationTag constText, string icon, System.Action action, ShowReason reason) {
		this.iconName = icon;
		IgIconDesc desc = IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(icon);
		this.picture.SetSize(picSize_small.x, picSize_small.y);
		IgIconsTools.SetupIcon(picture, desc);
		Texture2D shot = MakeIcon(desc);
		Show(constText, shot, action, reason);
	}

	public void ShowWithMoneyCheck(IgLocalizationTag constText, string icon, System.Action action, ShowReason reason, string ids)
	{
		this.reasonid = ids;
		this.ShowIcon(constText, icon, action, reason);
	}
	
	/// <summary>
	/// A null iconName makes Facebook upload the PNG without a site link. If the shot texture is
	/// not a Texture2D, the cast gives null and MakePicture returns null.
	/// </summary>
	public void ShowShot(IgLocalizationTag constText, System.Action action, ShowReason reason) {
		this.iconName = null;
		this.winshotMaterial.mainTexture = IgSingletonMonoBehaviour<IgWinshotMaker>.i.shotMaterial.mainTexture;
		this.SetFullPicture(this.winshotMaterial);
		this.Show(constText, winshotMaterial.mainTexture as Texture2D, action, reason);
	}
	
	private ShowReason showReason { get; set; }
	
	/// <summary>
	/// Resets afterPostMode so sharing works again, refreshes both buttons, then disables game
	/// input and registers with the background and the pause source; OnClose undoes all of this.
	/// </summary>
	private void Show(IgLocalizationTag constText, Texture2D picture, Action action, ShowReason reason) {
		this.IsShow = true;
		this.showReason = reason;
		
		this.pictureToPost = picture;
		this.postText = IgSingletonClassic<IgLocalization>.i.GetString(constText);
		this.onClose = action;
		this.text.Text = this.postText;
		this.afterPostMode = false;
		
		this.UpdateFacebookButton(ChangeStateReason.NOREASON);
		this.UpdateTwitterButton(ChangeStateReason.NOREASON);
		
		// The clip height is 5.3 line spans measured down from the text's position. With LineSpan
		// 20 the visible box is 106 units tall, about five lines.
		float bottom = this.text.LineSpan * 5.3f;
		Rect3D textRect = new Rect3D(new Rect(this.text.transform.position.x, this.text.transform.position.y - bottom, this.text.maxWidth, bottom));
		this.text.ClippingRect = textRect;
		
		this.editor.showCaretOnMobile = true;
		this.editor.ShowCaret();
		
		IgGUIManager.SetStatePanels(this.panels, true, false);
		this.loginPanel.gameObject.SetActiveRecursivelySafe(true);
		
		if(IgBackground.isInstantiated) {
			// Passing OnClose to the background lets the background close the dialog too.
			IgBackground.i.Show(this, OnClose);
		}
		
		if(BrideRia.isInstantiated) {
			BrideRia.i.pause += this;
		}
		
		if(IgInput.isInstantiated) {
			IgInput.i.Disable(this);
		}
	}
	
	/// <summary>
	/// While the dialog is shown, the caret is restored whenever the keyboard hides.
	/// </summary>
	private void OnKeyboardChange(bool st) {
		if(!this.IsShow) {
			return;
		}
		
		if(this.editor == null) {
			return;
		}
		
		Debug.Log("Keyboard in share dialog: "+ (st ? "show" : "hide"));
		
		if(!st) {
			this.editor.ShowCaret();
		}
	}
	
	#endregion
	
	#region Handlers
	
	/// <summary>
	/// The PNG is encoded once and shared by both services. AfterSharing runs before each post, so
	/// any reward effect plays before the close delay is chosen.
	/// </summary>
	private void OnShare() {
		if(!this.isPostEnabled) {
			return;
		}
		
		byte [] compressed = this.MakePicture(this.pictureToPost);
		
		// Cleared here so that only an effect played during this share lengthens the close delay.
		this.playedEffect = false;
		
		this.afterPostMode = true;
		if(buttonFacebook.mustPost) {
			this.AfterSharing(SocialType.FACEBOOK, this.reasonid, this.showReason);
			
			string url = null;
			if(!string.IsNullOrEmpty(this.iconName)) {
				icons.TryGetValue(this.iconName, out url);
			}
			
			if(!string.IsNullOrEmpty(url)) {
				buttonFacebook.PostText(this.editor.text, this.postText,
					IgFacebookManager.picturesLink + url, null);
			} else {
				// This branch is reached when no icon file matched. linkToSite is true only when
				// an iconName was set but has no entry in icons.
				buttonFacebook.PostPicture(!string.IsNullOrEmpty(iconName), this.editor.text, this.postText, compressed, null);
			}
			
			IgStatistics.Event("Share", "type", "facebook");
		}
		
		if(buttonTwitter.mustPost) {
			this.AfterSharing(SocialType.TWITTER, this.reasonid, this.showReason);
			
			// Achievements and challenges go to Twitter as text only, without the player's typed
			// text; other reasons upload the picture with that text.
			if(showReason == ShowReason.ACHIEVEMENT || showReason == ShowReason.CHALLENGE) {
				buttonTwitter.PostText(string.Empty, this.postText, null, null);
			} else {
				buttonTwitter.PostPicture(false, this.editor.text, this.postText, compressed, null);
			}
			
			IgStatistics.Event("Share", "type", "twitter");
		}
		
		this.UpdateShareButton();
		
		// With a reward effect the dialog closes after 3 seconds, otherwise after 0.1 seconds. The
		// method is called by name through Invoke.
		this.Invoke("OnClose", this.playedEffect ? 3 : 0.1f);
	}
	
	/// <summary>
	/// The caret is hidden even when the dialog is not shown. The onClose callback runs while
	/// IsShow is still true.
	/// </summary>
	private void OnClose() {
		if(this.editor != null) {
			this.editor.HideCaret();
		}

		if(!this.IsShow) {
			return;
		}
		
		if(IgBackground.isInstantiated) {
			IgBackground.i.Hide(this);
		}
		
		if(BrideRia.isInstantiated) {
			BrideRia.i.pause -= this;
		}
		
		if(this.onClose != null) {
			this.onClose();
		}
		
		this.IsShow = false;
		
		// The login panel is deactivated only after HideLoginPanel finishes its dismiss, or at
		// once when no dismiss is needed.
		this.HideLoginPanel(() => {
			this.loginPanel.gameObject.SetActiveRecursivelySafe(false);
		});
		
		IgGUIManager.SetStatePanels(this.panels, false, false);
		
		if(IgInput.isInstantiated)
			IgInput.i.Enable(this);
	}
	
	private void UpdateFacebookButton(ChangeStateReason reason) {
		this.UpdateButton(buttonFacebook, reason);
	}
	private void UpdateTwitterButton(ChangeStateReason reason) {
		this.UpdateButton(buttonTwitter, reason);
	}
	
	/// <summary>
	/// The enabled flag is set inside a TemporaryActivate block on the share button's object.
	/// </summary>
	private void UpdateShareButton() {
		using(new TemporaryActivate(shareButton.gameObject)) {
			shareButton.Control.controlIsEnabled = isPostEnabled;
		}
	}
	
	/// <summary>
	/// Every refresh also turns off EZGUI on the Twitter button's object and recomputes whether
	/// sharing is allowed.
	/// </summary>
	private void UpdateButton(LoginButton button, ChangeStateReason reason) {
		button.UpdateState(reason);
		
		if(button == buttonTwitter)
			IgGUIManager.SetEnableEZGUI(buttonTwitter.button.gameObject, false);
		
		UpdateShareButton();
	}
	
	/// <summary>
	/// Clicking the button whose login window is open, while the panel is not moving, closes that
	/// window. A logged-in click toggles posting. A logged-out click with no network only
	/// refreshes. Otherwise posting is switched on and a new login window replaces any previous
	/// one.
	/// </summary>
	private void ProcessButtonInput(LoginButton button) {		
		if(button == this.activeLoginButton && !this.loginPanel.IsTransitioning) {
			this.HideLoginPanel(()=>{});
			return;
		}
		
		if(button.social.loggedIn) {
			button.social.post = !button.social.post;
			this.UpdateButton(button, ChangeStateReason.NOREASON);
			return;
		} else {
			if(!IgWWWInputHelper.CheckReachability(new IgLocalizationTag(this.err_netw_title), new IgLocalizationTag(this.err_netw_message))) {
				this.UpdateButton(button, ChangeStateReason.NOREASON);
				return;
			}
		}
		
		button.social.post = true;
		this.HideLoginPanel(() => {
			this.loginWindow = Instantiate(button.loginPrefab) as GameObject;
			this.loginWindow.transform.parent = this.loginPanel.transform;
			this.loginWindow.transform.localPosition = Vector3.zero;
			this.loginWindow.transform.localEulerAngles = Vector3.zero;
						
			this.loginPanel.AddSubjects(this.loginWindow);
			this.loginPanel.gameObject.SetActiveRecursivelySafe(true);
			// The panel is cleared of actions and left dismissed. The window gets AutoStartLogin,
			// and no receiver is required for it.
			this.loginPanel.AllActionsToNull();
			this.loginPanel.DismissImmediate();
			
			this.loginWindow.SendMessage("AutoStartLogin", null, SendMessageOptions.DontRequireReceiver);
			
			this.activeLoginButton = button;
		});
	}
	
	#endregion
	
	#region Login dialog
	private GameObject loginWindow;
	private LoginButton activeLoginButton;
	/// <summary>
	/// Records whether BringIn has been called, so the show and hide paths know whether a dismiss
	/// animation is needed.
	/// </summary>
	private bool shownLoginPanel;
	
	/// <summary>
	/// When the panel is already in, onFinish runs at once; otherwise it runs from the onBroughtIn
	/// event.
	/// </summary>
	public void ShowLoginPanel(Action onFinish) {
		if(!this.shownLoginPanel) {
			this.shownLoginPanel = true;
			
			if(onFinish != null) {
				this.loginPanel.onBroughtIn += () => {
					onFinish();
				};
			}
			
			this.loginPanel.BringIn();
		} else {
			if(onFinish != null) {
				onFinish();
			}
		}
	}
	
	/// <summary>
	/// Dismisses with animation only when a login button is active and the panel was brought in. In
	/// every other case the window is destroyed and onFinish runs at once. activeLoginButton is
	/// cleared first, so later clicks take the login path.
	/// </summary>
	public void HideLoginPanel(Action onFinish) {
		if(this.activeLoginButton != null) {
			this.activeLoginButton = null;
			
			if(this.shownLoginPanel) {
				this.shownLoginPanel = false;
				
				this.loginPanel.onDismissed += () => {
					IgUtils.SafeDestroy(ref this.loginWindow);
					if(onFinish != null) {
						onFinish();
					}
				};
				
				this.loginPanel.Dismiss();
			} else {
				IgUtils.SafeDestroy(ref this.loginWindow);
				if(onFinish != null) {
					onFinish();
				}
			}
		} else {
			IgUtils.SafeDestroy(ref this.loginWindow);
			if(onFinish != null) {
				onFinish();
			}
		}
	}
	
	#endregion
	
	bool afterPostMode;
	private Texture2D pictureToPost;
	private string postText;
	private Action onClose;
	private string iconName;
	
	private RenderTexture iconTarget = null;
	private Texture2D iconTexture2D = null;
	/// <summary>
	/// Clears the target to a light grey, then draws the icon's UV region over the whole 64x64
	/// target. LoadPixelMatrix(0, 64, 64, 0) puts y = 0 at the top. ReadPixels copies from the
	/// active target, which is why the target is reset only after the copy. The same Texture2D is
	/// returned each time, so a later call overwrites the previous icon.
	/// </summary>
	Texture2D MakeIcon(IgIconDesc desc) {
		if(iconTarget == null) {
			iconTarget = new RenderTexture(iconTargetSize, iconTargetSize, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
		}
		
		if(iconTexture2D == null) {
			iconTexture2D = new Texture2D(iconTargetSize, iconTargetSize, TextureFormat.RGB24, false);
			iconTexture2D.filterMode = FilterMode.Bilinear;
		}
		
		Graphics.SetRenderTarget(iconTarget);
		GL.Clear(false, true, new Color32(247, 247, 247, 1));
		GL.PushMatrix();
		GL.LoadPixelMatrix(0, iconTargetSize, iconTargetSize, 0);
		Graphics.DrawTexture(new Rect(0, 0, iconTargetSize, iconTargetSize), desc.material.mainTexture, desc.uv, 0, 0, 0, 0);
		GL.PopMatrix();
		
		iconTexture2D.ReadPixels(new Rect(0, 0, iconTexture2D.width, iconTexture2D.height), 0, 0);
		iconTexture2D.Apply();
		
		Graphics.SetRenderTarget(null);
		
		return iconTexture2D;
	}
	
	/// <summary>
	/// Returns null for a null texture or a failed encode, logging the message in the failure case.
	/// </summary>
	private byte [] MakePicture(Texture2D texture) {
		if(texture == null) {
			return null;
		}		
		
		try {
			return texture.EncodeToPNG();
		}
		catch(Exception e) {
			Debug.LogError(e.Message);
			return null;
		}
	}
	
	public static IgLocalizationTag FormatAchievementTag(string id) {
		return new IgLocalizationTag(id);
	}
		
	/// <summary>
	/// For example, id "7" gives the tag "FB_CHALLENG_NAME_7".
	/// </summary>
	public static IgLocalizationTag FormatChallengeTag(string id) {
		return new IgLocalizationTag("FB_CHALLENG_NAME_" + id);
	}
	
	/// <summary>
	/// The id is upper-cased and the difficulty's integer value appended, so "m1" with difficulty
	/// value 2 gives "FB_M1_2".
	/// </summary>
	public static IgLocalizationTag FormatMissionTag(string id, IgMissionDifficulty _diff) {
		return new IgLocalizationTag("FB_" + id.ToUpper() + "_" + ((int)_diff).ToString());
	}
	
	/// <summary>
	/// The OVER reason pays nothing, but the share button is still refreshed.
	/// </summary>
	private void AfterSharing(SocialType st, string ids, ShowReason sr) {
			if(this.dest)
					return;
			
			switch(sr) {
			case ShowReason.CHALLENGE:
					ShareChallengeInSocial(st, ids);
					break;
			case ShowReason.ACHIEVEMENT:
					ShareAchievementInSocial(st, ids);
					break;
			case ShowReason.MISSION_VICTORY:
					ShareMissionVictoryInSocial(st);
					break;
			}
			UpdateShareButton();
	}
	
	/// <summary>
	/// Pays only when the service is available and this id is not yet marked shared for it. The
	/// mark is set before the reward.
	/// </summary>
	private void ShareChallengeInSocial(SocialType st, string id) {
		if(!IgApp.IsSocialAvailable(st)) {
			return;
		}
			if(IgSingletonClassic<IgChallengesManager>.instance.GetShared(st, id)) {
				return;
			}
			IgSingletonClassic<IgChallengesManager>.instance.SetShared(st, id);
			AddSharePoint(st);
	}
	
	private void ShareAchievementInSocial(SocialType st, string id) {
		if(!IgApp.IsSocialAvailable(st)) {
			return;
		}
			if(IgSingletonClassic<IgAchievementsManager>.instance.GetShared(st, id)) {
				return;
			}
			IgSingletonClassic<IgAchievementsManager>.instance.SetShared(st, id);
			AddSharePoint(st);
	}
	
	/// <summary>
	/// Per-instance flags that are only ever set to true. After a mission reward on a service,
	/// later mission shares on it pay nothing and its money icon shows EMPTY.
	/// </summary>
	private bool fbmissionShared;
	private bool twmissionShared;
	private void ShareMissionVictoryInSocial(SocialType st) {
		if(st == SocialType.FACEBOOK) {
				if(this.fbmissionShared)
					return;
				this.fbmissionShared = true;
		}
		if(st == SocialType.TWITTER) {
				if(this.twmissionShared)
					return;
				this.twmissionShared = true;
		}
		AddSharePoint(st);
	}
	
	/// <summary>
	/// Adds one sharing point and compares the new total with every mark. A matching mark pays its
	/// gems plus the special reward instead of coins. For example, with marks at 5 and 10, the
	/// fourth share pays sharing_coins and the fifth pays the first mark's gems.
	/// </summary>
	private void AddSharePoint(SocialType st) {
			int sh = IgSingletonClassic<IgPlayerProfile>.instance.AddSharingPoints(1);
			List<IgDatabase.AwardMark> list = IgSingletonClassic<IgDatabase>.instance.sharingMarks;
			bool payCoins = true;
			for(int i = 0; i < list.Count; i++) {
					if(list[i].progress == sh) {
							IgSingletonClassic<IgPlayerProfile>.instance.AddGems(list[i].gems);
							IgCurrencyConverter.Price rew = IgCurrencyConverter.GetShareSpecialReward(list[i].gems);
							IgCurrencyConverter.AddCurrency(rew);
							this.PlayShareEffect(st, rew);
							// A matching mark is paid instead of the coins.
							payCoins = false; 
							break;
					}
			}
			if(payCoins) {
					int money = IgSingletonClassic<IgDatabase>.instance.GetGeneralVariables().sharing_coins;
					IgSingletonClassic<IgPlayerProfile>.instance.AddMoney(money);
					IgCurrencyConverter.Price rew = new IgCurrencyConverter.Price();
							rew.curr = IgCurrency.Money;
									rew.price = money;
					this.PlayShareEffect(st, rew);
			}
			// The button is refreshed only while the dialog is shown, so its money icon reflects
			// the new shared state.
			if(!this.IsShow)
					return;
			switch(st) {
			case SocialType.FACEBOOK:
					this.UpdateFacebookButton(ChangeStateReason.NOREASON);
					break;
			case SocialType.TWITTER:
					this.UpdateTwitterButton(ChangeStateReason.NOREASON);
					break;
			}
	}
	
	public GameObject sharePlusPrefab;
	/// <summary>
	/// Spawns the reward balloon at the paying service's money icon, moved 0.01 along negative z.
	/// Money below 5000 uses COIN and larger amounts COINS_MED; any currency other than Gems falls
	/// through to the money case.
	/// </summary>
	private void PlayShareEffect(SocialType st, IgCurrencyConverter.Price rew) {
			if(!this.IsShow || !this.sharePlusPrefab)
					return;
			
			GameObject go = Radical.AddChild(this.gameObject, this.sharePlusPrefab.transform);
			if(go == null) {
					return;
			}
			Vector3 p = new Vector3(0, 0, 0);
			if(st == SocialType.TWITTER) {
					p = buttonTwitter.sharingMoneyIcon.gameObject.transform.position;
			}
			if(st == SocialType.FACEBOOK) {
					p = buttonFacebook.sharingMoneyIcon.gameObject.transform.position;
			}
			p.z -= 0.01f;
			go.transform.position = p;
			IgAutoSetupIcon icon = IgGUIManager.GetComponent<IgAutoSetupIcon>(go);
			IgSpeechBalloon sp = IgGUIManager.GetComponent<IgSpeechBalloon>(go);
					switch(rew.curr) {
					default:
					case IgCurrency.Money:
							if(rew.price < 5000) {
									icon.SetupIcon("COIN");
							} else {
									icon.SetupIcon("COINS_MED");
							}
							break;
					case IgCurrency.Gems:
									icon.SetupCurrencyIcon(IgCurrency.Gems);
							break;
					}
			
			sp.SetText("+ " + rew.price.ToString());
			
			// Once the balloon is in, it is handed to the GUI manager for destruction with a value
			// of 2.
			sp.panel.onBroughtIn += () => {
					IgSingletonMonoBehaviour<IgGUIManager>.instance.DestroyGameObject(go, 2);
			};
			
			sp.BringIn();
			
			// Setting this tells OnShare to wait 3 seconds before closing.
			this.playedEffect = true;
	}	


	public bool testShare;
	private bool playedEffect;
		/// <summary>
		/// Returns "EMPTY" when sharing would pay nothing: the mission is already shared on that
		/// service, the service is unavailable, or the challenge or achievement id is already
		/// marked. Every other case returns "COIN". A button that is neither of the two counts as
		/// Facebook.
		/// </summary>
		private string GetMoneyIdentificator(LoginButton button) {
					SocialType st = SocialType.FACEBOOK;
						if(button == this.buttonFacebook)
								st = SocialType.FACEBOOK;
						if(button == this.buttonTwitter)
								st = SocialType.TWITTER;

						if(st == SocialType.FACEBOOK && this.fbmissionShared == true
										&& showReason == ShowReason.MISSION_VICTORY) 
								return "EMPTY";
								
						if(st == SocialType.TWITTER && this.twmissionShared == true
										&& showReason == ShowReason.MISSION_VICTORY) 
										return "EMPTY";
						
						if(!IgApp.IsSocialAvailable(st)) {
								return "EMPTY";
						}
						
						if(showReason == ShowReason.CHALLENGE) {
								
								if(IgSingletonClassic<IgChallengesManager>.instance.GetShared(st, this.reasonid)) {
										return "EMPTY";
								}
								return "COIN";
						} else if(showReason == ShowReason.ACHIEVEMENT) {
								if(IgSingletonClassic<IgAchievementsManager>.instance.GetShared(st, this.reasonid)) {
										return "EMPTY";
								}
								return "COIN";
						}
						return "COIN";
		}
		
		/// <summary>
		/// Shows the whole material texture (UVs 0 to 1) at the big size and refreshes the UVs
		/// after setting bleed compensation.
		/// </summary>
		private void SetFullPicture(Material mat)
		{
			this.picture.SetMaterial(mat);
			this.picture.SetUVs(new Rect(0, 0, 1, 1));
			this.picture.SetSize(picSize_big.x, picSize_big.y);
			this.picture.SetBleedCompensation();
			this.picture.UpdateUVs();
		}
}
