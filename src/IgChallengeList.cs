/*
 * Builds a scrolling list of the player's current and completed challenges, each shown as a toggle
 * button, plus one shared description item placed in the list right under the tapped button. Start
 * refreshes the profile's challenge list, creates the buttons (current ones first) and then the
 * description item. Both report clicks to ClickFunction, which ignores clicks while the list
 * scrolls, updates the tap states and moves or hides the description. ShowChallengeList and
 * HideChellengeList bring in or dismiss the panels, and hiding also closes the description.
 */
using UnityEngine;
using System.Collections.Generic;

public class IgChallengeList : MonoBehaviour 
{
	public delegate void ClickChallengeButtonDelegate(string id, int ind);
	
	public int maxListSize = 5;
	public int infoSize = 3;
	
	//info btn(without description)
	private class ChallengeBtn
	{
		UIStateToggleBtn btn;
		public IgLocalized loc;
		PackedSprite mod;

		public ClickChallengeButtonDelegate del;
		
		string id;
		public string Id
		{
			get{return id;}
		}

		UIListItemContainer cont;
		
		public UIListItemContainer Initial(GameObject obj)
        {
			btn = obj.GetComponentsInChildren<UIStateToggleBtn>(true)[0];
			btn.AddInputDelegate(ClickFunction);
			
			loc = obj.GetComponentsInChildren<IgLocalized>(true)[0];
			mod = obj.GetComponentsInChildren<PackedSprite>(true)[0];
			
			cont = obj.GetComponentsInChildren<UIListItemContainer>(true)[0];

			return cont;
        }
		public void SetInfo(string _id, bool cur) //current/complete
		{
			// The state sprite is active only for the resize. The width is set from the frame's UV
			// ratio: with UVs of 0.2 high and 0.1 wide, mult is 2, so a height of 40 gives a width
			// of 20.
			using(new TemporaryActivate(mod.gameObject))
			{
				string state;
				if (cur)
				{
					state = "current";
				}
				else
				{
					state = "complete";
				}

				mod.SetState(mod.GetStateIndex(state));
				float mult = mod.States[mod.GetStateIndex(state)].spriteFrames[0].uvs.height/mod.States[mod.GetStateIndex(state)].spriteFrames[0].uvs.width;
			
				mod.SetSize(mod.height/mult, mod.height);
			}

			id = _id;
			loc.Localize(IgChallengeInfo.IdToName(id));

			// Every SetInfo call leaves the button untapped.
			btn.SetToggleState("untap");
		}

		public void SetTap(bool tap)
		{
			if (tap)
			{
				btn.SetToggleState("tap");
			}
			else
			{
				btn.SetToggleState("untap");
			}
		}

		void ClickFunction(ref POINTER_INFO ptr)
		{
			// Both tap and release count as a click, and buttons without an id ignore it. An
			// untapped button sends its id and its container Index so the description lands under
			// it; a tapped one sends an empty id and -1 to close the description.
			if(ptr.evt==POINTER_INFO.INPUT_EVENT.TAP || 
				ptr.evt == POINTER_INFO.INPUT_EVENT.RELEASE)
            {
                if (del == null)
                    return;
                    
                if (string.IsNullOrEmpty(id))
                    return;
                    
                if (btn.StateName=="untap")
                    del(id, cont.Index); //tap
                    
                else
                    del(string.Empty, -1); //untap
            }
		}
	}
	
	//info, what show in list
	private class ChallengeInfoBtn
	{
		string id;
		
		UIPanel panel;
		GameObject obj;
		SpriteText desc;
		UIListItemContainer cont;
		UIStateToggleBtn btn;
		UIScrollList slist;
		bool isActive;

		public int maxListSize;
		public int infoSize;
		
		public ClickChallengeButtonDelegate del;
		
		public void Initial(GameObject _obj, UIScrollList _slist, int lsi, int isi)
		{
			obj = _obj;
			slist = _slist;
			
			infoSize = isi;
			maxListSize = lsi;
			
			panel = obj.GetComponentsInChildren<UIPanel>(true)[0];
			
			btn = obj.GetComponentsInChildren<UIStateToggleBtn>(true)[0];
			btn.AddInputDelegate(ClickFunction);
			
			cont = obj.GetComponentsInChildren<UIListItemContainer>(true)[0];
			
			desc = obj.GetComponentsInChildren<SpriteText>(true)[0];
			
			panel.DismissImmediate();
			obj.SetRenderableRecursively(false);
			isActive = false;
		}
		
		public void SetInfo(int pos, string _id)
		{
			id = _id;
			desc.Text = IgSingletonClassic<IgLocalization>.instance.GetString(IgChallengeInfo.IdToDesc(id));
			
			// If the item is already in the list, it is removed first. When it sat above the
			// target, pos drops by one because the removal shifts later items up. Example: with
			// the info at 2 and a tap on item 4, pos becomes 3 and the info is reinserted at 4,
			// right below that item.
			if(isActive)
			{
				if(cont.Index<pos)
				{
					pos--;
				}
				slist.RemoveItem(cont.Index, false);
			}
			
			//info not active
			if(pos<0)
			{
				// A negative pos hides the item, and touch scrolling then depends only on the
				// plain item count.
				panel.DismissImmediate();
				obj.SetRenderableRecursively(false);
				isActive = false;
				slist.TouchScroll = slist.Count>=maxListSize;
				return;
			}
			
			isActive = true;
			slist.InsertItem(cont, pos+1);
			// The inserted item counts infoSize extra rows when deciding on scrolling: with
			// maxListSize 5, infoSize 3 and a count of 3, 3 + 3 > 5 turns scrolling on.
			slist.TouchScroll = slist.Count + infoSize > maxListSize;
			
			obj.SetRenderableRecursively(true);
			panel.BringIn();
		}
	
		private void ClickFunction(ref POINTER_INFO ptr)
		{
            if(ptr.evt==POINTER_INFO.INPUT_EVENT.TAP || 
				ptr.evt == POINTER_INFO.INPUT_EVENT.RELEASE)
            {
                if (del == null)
                    return;
            
                // Tapping the description closes it and untaps every button.
                del(string.Empty, -1);
            }
		}
	}
	
	public UIScrollList list;

	public UIPanel[] panels;

	public GameObject challBtnPref; //prefabs for buttons

	public GameObject challInfoPref; //prefabs for info

	List<ChallengeBtn> allBtns; //button array

	bool wasStarted = false;

	ChallengeInfoBtn infoBtn; 	//challenge info 

	bool isShow = false;

	public void Start()
	{
        if (wasStarted)
        {
            return;
        }
        wasStarted = true;
        
        //add scroll by GUI
        IgSingletonMonoBehaviour<IgGUIManager>.instance.AddScroll(list);

        //update (fin/not fin)
        IgSingletonClassic<IgChallengesManager>.instance.UpdateProfileChallengesList();

        //make button array for list
        allBtns = new List<ChallengeBtn>();

        IgPlayerProfile prof = IgSingletonClassic<IgPlayerProfile>.instance;
        foreach (var chalPair in prof.currentChallenges)
        {
            ChallengeBtn b = new ChallengeBtn();
            list.AddItem(b.Initial(Radical.AddChild(gameObject, challBtnPref.transform)));

            b.SetInfo(chalPair.id, true);
            b.SetTap(false);

            b.del = ClickFunction;

            allBtns.Add(b);
        }

        foreach (var chalPair in prof.completeChallenges)
        {
            ChallengeBtn b = new ChallengeBtn();
            list.AddItem(b.Initial(Radical.AddChild(gameObject, challBtnPref.transform)));

            b.SetInfo(chalPair.id, false);
            b.SetTap(false);

            b.del = ClickFunction;

            allBtns.Add(b);
        }

        // Touch scrolling is enabled only once the list holds maxListSize items or more.
        list.TouchScroll = list.Count >= maxListSize;

        //make description info class
        infoBtn = new ChallengeInfoBtn();
        infoBtn.Initial(Radical.AddChild(gameObject, challInfoPref.transform), list, maxListSize, infoSize);
        infoBtn.del = ClickFunction;

        for (int i = 0; i < panels.Length; i++)
        {
            // The panels are dismissed at once, so the list stays hidden until ShowChallengeList
            // is called.
            panels[i].DismissImmediate();
        }
	}
	
	
	//pos - where to info place, id - for whitch
	void ClickFunction(string id, int pos)
	{
		// Clicks that arrive while the GUI manager reports a scrolling list are dropped entirely.
		if(IgSingletonMonoBehaviour<IgGUIManager>.instance.IsScrollingList())
		{
			return;
		}

		for(int i = 0; i < allBtns.Count; i++)
		{
			allBtns[i].SetTap(id == allBtns[i].Id);
		}
		
		infoBtn.SetInfo(pos, id);
	}
	
	public bool IsShow 
	{
		get { return isShow; }
	}

	public void ShowChallengeList()
	{
		if (!wasStarted) Start();

		isShow = true;

		for (int i = 0; i < panels.Length; i++)
		{
			panels[i].BringIn(); ;
		}
	}

	public void HideChellengeList()
	{
		isShow = false;

		// Hiding sends an empty id and -1 to untap every button and remove the description, unless
		// a scroll is in progress.
		ClickFunction(string.Empty, -1);

		for (int i = 0; i < panels.Length; i++)
		{
			panels[i].Dismiss();
		}
	}
}
