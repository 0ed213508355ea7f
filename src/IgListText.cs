/*
 * Lays out a string as pages in a UIScrollList, with one indicator button per page. SetString
 * tab-indents each paragraph and lets a hidden SpriteText (devText) wrap it. ReanimateColors then
 * restores the color tags, and the wrapped lines are cut into pages of stringsInHeinht lines.
 * Items and indicators are then added or removed from the end to match the page count, and
 * SnappedFunction highlights the indicator of the item the list snaps to. SetString runs Start
 * itself if Unity has not yet.
 */
using UnityEngine;
using System.Collections.Generic;

public class IgListText : MonoBehaviour
{
	public UIScrollList list;
	public GameObject prefabContainer;
	public GameObject prefabPunct;
	public GameObject punctPanel;
	public UIStateToggleBtn punctContainer;
	
	public int interval;
	
	/// <summary>
	/// alltext, puncts and the list's items are added and removed together, so index i of each
	/// belongs to page i.
	/// </summary>
	private List<TextContainer> alltext;
	public List<UIStateToggleBtn> puncts;
	
	private SpriteText devText;
	
	public Color color = Color.white;
	public IgGUIManager.CLICKS soundScroll = IgGUIManager.CLICKS.SLIDER3;
	
	public int stringsInHeinht = 5;
	
	private bool wasStarted = false;
	
	void Start()
	{
		if(wasStarted) return;
		wasStarted = true;
		
		IgSingletonMonoBehaviour<IgGUIManager>.instance.AddScroll(list);
		alltext = new List<TextContainer>();
		puncts = new List<UIStateToggleBtn>();
		list.AddItemSnappedDelegate(SnappedFunction);
		list.scrollPosChanged += MovingScroll;
		
		punctPanel.gameObject.renderer.enabled = false;
		
		#region  sprite text dev
		// devText is a clone of the first SpriteText in a throwaway item instance, so it wraps
		// like the page text. It sits at z 10 and is never rendered, and the throwaway instance is
		// destroyed.
		GameObject go = Radical.AddChild(gameObject, prefabContainer.transform);
		SpriteText st = go.GetComponentsInChildren<SpriteText>(true)[0];
		GameObject newspritext = Radical.AddChild(gameObject, st.gameObject.transform);
		newspritext.transform.localPosition = new Vector3(0,0,10);
		newspritext.SetRenderableRecursively(false);
		devText = newspritext.GetComponentInChildrenSafe<SpriteText>();
		IgSingletonMonoBehaviour<IgGUIManager>.instance.DestroyGameObject(go);
		#endregion
		
	}
	
	public void SetTag(IgLocalizationTag tag)
	{		
		if(tag == IgLocalizationTag.space || tag == IgLocalizationTag.empty)
			SetString(" ");
		else
			SetString(IgLocalization.instance.GetString(tag));
	}
	
	/// <summary>
	/// Sets the string.
	/// new line \e 
	/// next page /br
	/// </summary>
	/// <param name="txt"></param>
	public void SetString(string txt)
	{
		if(!wasStarted) Start();
		
		txt = txt.Replace(@"\e","\n");
		// Empty chunks are dropped, so "a/br/brb" gives two chunks, not three; each remaining
		// chunk starts a new page.
		string[] lines = txt.Split(new string[]{"/br"}, System.StringSplitOptions.RemoveEmptyEntries);
		
		List<string> totalLines = new List<string>();
		for(int i=0;i<lines.Length;i++)
		{
			string[] pall = lines[i].Split('\n');
			string strAll = string.Empty;
			for(int j=0;j<pall.Length;j++)
			{
				strAll+= '\t' + pall[j];
				if(j != pall.Length-1)
					strAll+= '\n';
			}
			
			using (new TemporaryActivate(devText.gameObject))
			{
				devText.Text = strAll;
			}
			
			string[] arrOutput = devText.Lines;
			
			if(arrOutput == null || arrOutput.Length == 0)
			{
				arrOutput = new string[]{devText.Text};
				if(string.IsNullOrEmpty(arrOutput[0])) arrOutput[0] = " ";
			}
			
			ReanimateColors(arrOutput, devText.cols_r, devText.colorInserts_r, devText.color);
			
			int count = 0;
			string start = string.Empty;
			
			for(int k=0;k<arrOutput.Length;k++)
			{
				if(count < stringsInHeinht)
				{
					count ++;
					start += arrOutput[k] + '\n';
				}
				else
				{
					totalLines.Add(start);
					
					count = 1;
					start = arrOutput[k] + '\n';
				}
			}
			totalLines.Add(start);
		}
		
		int size = totalLines.Count;
		// Surplus pages are removed from the end: the item, its list entry, then its indicator,
		// which is detached from the container when there is one and then destroyed.
		if(alltext.Count > size)
		{
			for(int i=alltext.Count,cur=size;i>cur;i--)
			{
				alltext.RemoveAt(alltext.Count-1);
				list.RemoveItem(list.Count-1, true);
				
				IUIContainer PunctContainer = punctContainer.Container;
				
				if(PunctContainer != null)
					PunctContainer.RemoveSubject(puncts[puncts.Count-1].gameObject);
				Destroy(puncts[puncts.Count-1].gameObject);
				puncts.RemoveAt(puncts.Count-1);
			}
		}
		
		if(alltext.Count < size)
		{
			for(int i=alltext.Count;i<size;i++)
			{
				alltext.Add(new TextContainer());
				
				list.AddItem(alltext[i].Initial(Radical.AddChild(gameObject, prefabContainer.transform)));
				puncts.Add(Radical.AddChild(punctPanel, prefabPunct.transform).GetComponent<UIStateToggleBtn>());
				
				((AutoSpriteControlBase)puncts[i]).SetInputDelegate(ClicPunctFunction);
				
				IUIContainer cont = punctContainer.Container;
				if(cont != null)
					cont.AddSubject(puncts[i].gameObject);
			}
		}
			
		
		// Indicators are centered on zero: 3 pages at interval 20 give bigInterval 40 and x values
		// of -20, 0 and 20. They show, and touch scrolling is allowed, only with more than one
		// page.
		int bigInterval = (size-1)*interval;
		for(int i=0;i<size;i++)
		{
			alltext[i].SetInfo(totalLines[i], color);
			
			puncts[i].transform.localPosition = new Vector3(-bigInterval/2 + i*interval,0,-0.5f);
			puncts[i].gameObject.name = i.ToString(); //tag
			puncts[i].gameObject.SetRenderableRecursively(size > 1);

		}
		list.ScrollToItem(0,0);
		list.TouchScroll = (size > 1) ;
	}
	
	/// <summary>
	/// Puts devText's recorded colors back into the wrapped lines. colorInserts are positions
	/// counted across all lines, with each line end taking one position. At each position the
	/// matching color's tag is inserted at the current column, and the column skips past the tag. A
	/// finished line is prefixed with the color in effect at its start. Any null or empty input
	/// leaves the lines as they are.
	/// </summary>
	private void ReanimateColors(string[] lines, Color[] colors, int[] colorInserts, Color dc)
	{
		if(lines == null || lines.Length == 0 || colors == null || colors.Length == 0 || colorInserts == null || colorInserts.Length == 0) return;
		int colcount = 0, chcount = 0, lcount = 0;
		
		Color curColor = dc;
		for(int i=0;i <= colorInserts[colorInserts.Length-1]; i++)
		{
			// For "abcdef" with insert position 3 and red, the tag lands at column 3, giving
			// "abc[#FF0000]def".
			if(i == colorInserts[colcount])
			{
				string line = lines[lcount];
				string begin = (chcount > 0) ? line.Substring(0, chcount) : string.Empty;
				string color = ColorToColorTag(colors[colcount]);
				string end = (chcount < line.Length) ? line.Substring(chcount, line.Length - chcount) : string.Empty;
				lines[lcount] = begin + color + end;
				chcount += 9; //[#ffffff] - plus the lenght of color
				colcount++;
			}
			
			if(chcount >= lines[lcount].Length)
			{
				chcount = 0;
				lines[lcount] = ColorToColorTag(curColor) + lines[lcount];
				if(colcount > 0) curColor = colors[colcount-1];
				lcount++;
			}
			else chcount ++;
		}
	}
	
	private string ColorToColorTag(Color c)
	{
		return "[#" + FloatToHex(c.r) + FloatToHex(c.g) + FloatToHex(c.b) + "]";
	}
	
	/// <summary>
	/// Scales by 256: 1.0 gives 256, whose high digit 16 prints as F and whose remainder 0 is
	/// turned into 16 and also prints as F, giving "FF". A value at or below float.Epsilon gives
	/// "00".
	/// </summary>
	private string FloatToHex(float f)
	{
		int i = 0;
		string str = string.Empty;
		string str2 = string.Empty;
		if(float.Epsilon < f)
			i = Mathf.RoundToInt(f * 256)/16;
		if(i == 10) str = "A";
		if(i == 11) str = "B";
		if(i == 12) str = "C";
		if(i == 13) str = "D";
		if(i == 14) str = "E";
		if(i >= 15) str = "F";
		if(i < 10) str = i.ToString();
		
		
		i = 0;
		
		if(float.Epsilon < f) 
		{
			i = Mathf.RoundToInt(f * 256)%16;
			if(i == 0) i = 16;
		}
		
		if(i == 10) str2 = "A";
		if(i == 11) str2 = "B";
		if(i == 12) str2 = "C";
		if(i == 13) str2 = "D";
		if(i == 14) str2 = "E";
		if(i >= 15) str2 = "F";
		if(i < 10) str2 = i.ToString();
		
		return str + str2;
	}
	
	/// <summary>
	/// The indicator whose index matches the snapped item goes to "tap" and plays its animation.
	/// All others go to "untap" and get IgUtils.SetEndOfAnimation before playing.
	/// </summary>
	private void SnappedFunction(IUIListObject item)
	{
		for(int i=0;i<puncts.Count;i++)
		if(i == item.Index)
		{
			puncts[i].SetToggleState("tap");
			if(puncts[i].gameObject.animation != null)
				puncts[i].gameObject.animation.Play();
		}
		else
		{
			puncts[i].SetToggleState("untap");
			if(puncts[i].gameObject.animation != null)
			{
				IgUtils.SetEndOfAnimation(puncts[i].gameObject);
				puncts[i].gameObject.animation.Play();
			}
		}
	}
	
	private void MovingScroll()
	{
		if(!gameObject.IsActiveSafe()) return;
		if(soundScroll != IgGUIManager.CLICKS.NONE)
			IgSingletonMonoBehaviour<IgGUIManager>.instance.PlaySoundClick(soundScroll, false);
	}
	
	
	private void ClicPunctFunction(ref POINTER_INFO ptr)
	{
		
	}
	
	
	
	/// <summary>
	/// Initial keeps the item instance, picks the child SpriteText named "_text" (inactive ones
	/// included) and returns the UIListItemContainer that the list adds. SetInfo writes the page
	/// text into that SpriteText.
	/// </summary>
	public class TextContainer
	{
		UIListItemContainer cont;
		SpriteText text;
		GameObject obj;
		
		public TextContainer(){}
		
		public UIListItemContainer Initial(GameObject o)
		{
			obj = o;
			
			SpriteText[] all = obj.GetComponentsInChildren<SpriteText>(true);
			foreach(var i in all)
			{
				switch(i.gameObject.name)
				{
				case "_text":	text = i;	break;
				}
			}
			cont = obj.GetComponent<UIListItemContainer>();
			return cont;
		}
		
		
		static Dictionary<string,int> bdn;
		public void SetInfo(string ss, Color c)
		{
			text.Text = ss;
		}
	}
}
