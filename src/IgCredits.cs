/*
 * Builds a credits list from a JSON resource, one row per entry, each cloned from a style template
 * and coloured, aligned and sized from that entry, then auto-scrolls it in a loop while the back
 * panel is shown. Start sets everything up on its first run, and ShowCredits calls it if Unity has
 * not yet done so. ShowCredits starts the scroll coroutine once the panel has been brought in.
 * HideCredits stops it and rewinds after the dismissal. Scroll changes check the last row for an
 * achievement, and a separate enumerator reports each entry's localization tag with its template
 * text.
 */
using System.Collections;
using static IgAchievements;
using UnityEngine;

public class IgCredits : IgSingletonMonoBehaviour<IgCredits>
{
    public UIScrollList list;
    public UIPanel backPanel;
    public UIPanel[] otherPanels;
    /// <summary>
    /// Template rows, matched by upper-cased GameObject name against an entry's "style" value;
    /// index 0 is the fallback for unknown styles.
    /// </summary>
    public UIListItemContainer[] allStyles = new UIListItemContainer[] { }; // Styles
    /// <summary>
    /// Guards setup, since ShowCredits may call Start before Unity does and handlers must not be
    /// wired twice.
    /// </summary>
    private bool wasStarted = false;
    public System.Action HideCreditsCallBack;
    public IgGUIInputHelper backBnt;
    /// <summary>
    /// Seconds of scrolling per list item, so 20 items take 15 s for a full pass.
    /// </summary>
    public float oneTime = 0.75f;
    static readonly string srcFile = "Data/Credits";
	
    void Start()
    {
        if (this.wasStarted) {
			return;
		}
		this.wasStarted = true;
        this.AddCredits();
        this.backBnt.Clicked += this.HideCredits;
        this.list.scrollPosChanged += this.CheckAchievement;
        this.backPanel.DismissImmediate();
        IgGUIManager.SetStatePanels(this.otherPanels, false, true);
    }
	
    public void ShowCredits() {
        if (!this.wasStarted) {
            this.Start();
        }
        // Scrolling waits until the panel has finished coming in.
        this.backPanel.onBroughtIn += this.StartCor;
        this.backPanel.BringIn();
        IgGUIManager.SetStatePanels(this.otherPanels, true, false);
    }

    void StartCor() {
        StartCoroutine(this.Scroll());
    }
	
    public void HideCredits() {
        if (this.HideCreditsCallBack != null) {
            // These handlers run on dismissal, so stopping and rewinding happen after the panel
            // has gone.
            this.backPanel.onDismissed += this.HideCreditsCallBack;
        }
        this.backPanel.onDismissed += this.StopAllCoroutines;		
        this.backPanel.onDismissed += this.ScrollToBegin;
        this.backPanel.Dismiss();
        IgGUIManager.SetStatePanels(this.otherPanels, false, false);
    }

    void ScrollToBegin() {
        this.list.ScrollListTo(0f);
    }

    void AddCredits() {
        TextAsset textAsset = (TextAsset)Resources.Load(srcFile);
        ArrayList creditsData = (ArrayList)MiniJSON.jsonDecode(textAsset.text);
        this.list.ClearList(true);
        // Stops any running scroll before the rows are rebuilt.
        this.StopAllCoroutines();
        for (int i = 0; i < creditsData.Count; i++) {
            Hashtable item = (Hashtable)creditsData[i];
            UIListItemContainer row = this.CreateRow(item);
            this.list.AddItem(row);
        }
    }
	
    int FindStyleId(string id) {
        for (int i = 0; i < this.allStyles.Length; i++) {
            // Only the name is upper-cased, so style values in the data must already be upper case
            // to match.
            if (this.allStyles[i].gameObject.name.ToUpper() == id) {
                return i;
            }
        }
        return 0;
    }

    UIListItemContainer CreateRow(Hashtable sett) {
        UIListItemContainer style = this.allStyles[this.FindStyleId(sett["style"].ToString())];
        // Clones the chosen template as a child of this object.
        GameObject obj = Radical.AddChild(this.gameObject, style.transform);
        SpriteText text = obj.GetComponentInChildren<SpriteText>();
        IgLocalized local = obj.GetComponentInChildren<IgLocalized>();
        UIListItemContainer container = obj.GetComponent<UIListItemContainer>();
        if (text != null) {
            string colHex = sett["color_hex"].ToString();
            int col = 0;
            if (!string.IsNullOrEmpty(colHex)) {
                // Parsed as RRGGBB; an empty value leaves black.
                col = int.Parse(colHex, System.Globalization.NumberStyles.HexNumber);
            }
            // For "FF8000", col is 16744448, giving red 16744448/65536 = 255 (1.0), green
            // (16744448/256)%256 = 128 (about 0.5) and blue 0.
            text.SetColor(new Color((col / (256 * 256)) / 255f, ((col / 256) % 256) / 255f, (col % 256) / 255f, 1f));
			string anchor = sett["anchor"].ToString();
			col = IgUtils.ParseInt(anchor);
			switch (col){
				case 0: text.SetAnchor(SpriteText.Anchor_Pos.Middle_Center); break;
				// Anchors 1 and 2 also shift the text by half the container width toward that
				// edge; values outside 0–2 leave the anchor unchanged.
				case 1: text.SetAnchor(SpriteText.Anchor_Pos.Middle_Left); text.gameObject.transform.localPosition -= new Vector3(container.width/2, 0, 0);  break;
				case 2: text.SetAnchor(SpriteText.Anchor_Pos.Middle_Right); text.gameObject.transform.localPosition += new Vector3(container.width/2, 0, 0);  break;
			}
			string align = sett["align"].ToString();
			col = IgUtils.ParseInt(align);
			switch (col){
				case 0: text.SetAlignment(SpriteText.Alignment_Type.Center); break;
				case 1: text.SetAlignment(SpriteText.Alignment_Type.Left); break;
				case 2: text.SetAlignment(SpriteText.Alignment_Type.Right); break;
			}
            string size = sett["size"].ToString();
            col = IgUtils.ParseInt(size);
            text.SetCharacterSize(col);
        }
        if (local != null) {
            local.Localize(new IgLocalizationTag(sett["tag"].ToString()));
        }
        return container;
    }

    IEnumerator Scroll() {
        this.ScrollToBegin();
        // The duration grows with the item count, keeping speed per item constant.
        this.list.ScrollToItem(this.list.Count - 1, this.oneTime * this.list.Count);
        while (true) {
            // Polls once a second until the list stops moving.
            yield return new WaitForSeconds(1f); // After every second we will check is scrool is finished
            if (this.list.IsScrolling) {
                continue;
            }
            UIListItemContainer item = this.list.GetItem(this.list.Count - 1) as UIListItemContainer;
            // If the last row is active with a visible clip rect, the end was reached: pause 3 s
            // and restart from the top.
            if (item.gameObject.IsActiveSafe() && item.ClipRect.height > 0.001f) {
                yield return new WaitForSeconds(3f);
                this.ScrollToBegin();
                this.list.ScrollToItem(this.list.Count - 1, this.oneTime * this.list.Count);
            } else {
                // Otherwise resumes over the remaining fraction; with 20 items at position 0.5
                // that is int(10) × 0.75 = 7.5 s.
                this.list.ScrollToItem(this.list.Count - 1, this.oneTime * (int)(this.list.Count * (1f - this.list.ScrollPosition)));
            }
        }
    }

    void CheckAchievement() {
        // Completes the achievement as soon as scrolling makes the last row active.
        if (this.list.GetItem(this.list.Count - 1).gameObject.IsActiveSafe()) {
            IgEventAchievement.Complete();
        }
    }
	
    /// <summary>
    /// Yields one entry per item with a non-empty tag, first setting the template's character size
    /// to that entry's size; the component passed may be null if the template has no SpriteText.
    /// </summary>
    [LocalizationTag]
    IEnumerator LocalizationTags() {
        TextAsset textAsset = (TextAsset)Resources.Load(srcFile);
        ArrayList creditsData = (ArrayList)MiniJSON.jsonDecode(textAsset.text);
        for (int i = 0; i < creditsData.Count; i++) {
            Hashtable element = (Hashtable)creditsData[i];
            if(element == null) {
                continue;
            }
            string tag = element["tag"].ToString();
            if (string.IsNullOrEmpty(tag)) {
                continue;
            }
            string size = element["size"].ToString();
            string style = element["style"].ToString();
            SpriteText tt = null;
            GameObject obj = this.allStyles[this.FindStyleId(style)].gameObject;
            if(obj != null) {
                tt = obj.GetComponentInChildren<SpriteText>();
                if (tt != null) {
                    tt.characterSize = IgUtils.ParseInt(size);
                }
            }			
            yield return new IgLocalizationTagInfo(new IgLocalizationTag(tag), new Component[] { tt });
        }
    }
}
