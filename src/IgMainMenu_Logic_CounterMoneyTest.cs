/*
 * Shows an integer as a row of per-digit sprite objects under parent, and counts it upward one
 * unit at a time with a rolling animation. Show lays out and fills the digits, and the
 * two-argument Show queues a number of steps that Update runs one by one, each only after every
 * child animation has finished. Plus works out which digits roll over and moves them through
 * PlusMinusGameObject, and AddDigit grows the row when all digits show 9. Digit objects are found
 * by name: "0" is the most significant digit and each has an inactive sibling-copy named "child"
 * that shows the old value while rolling.
 */
using UnityEngine;

//????? ????????? ?????
public class IgMainMenu_Logic_CounterMoneyTest : MonoBehaviour
{
	//????????????? ?????????
	[System.Serializable]
	public enum Alignment{left, right, center}
	/// <summary>
	/// Horizontal anchor of the digit row around parent's origin, used by SetPosition and AddDigit.
	/// </summary>
	public Alignment alig = Alignment.center;
	/// <summary>
	/// Number of digit objects currently under parent; layout, display and roll-over all loop over
	/// indices 0..digit-1.
	/// </summary>
	private int digit = 0;
	[System.Serializable]
	public class pr
	{
		public GameObject prSpriteText;
		public float width = 0f;
		public float height = 0f;
	}
	/// <summary>
	/// Entries of digit template, width and height; only font[numberFont] is ever read.
	/// </summary>
	public pr[] font;
	public int numberFont = 0;
	//????????
	public GameObject parent = null;
	//?????
	private int ch = 0;
	/// <summary>
	/// Duration in seconds given to each step's animation.
	/// </summary>
	private float timeOne = 0f;
	/// <summary>
	/// Total time spread over all steps of one counting run.
	/// </summary>
	private float standartTime = 3f;
	//?????? ?? ????????? ??? ?????????? ????????? 768
	private float decelcoef = 1f;

	//???????
	public void Show(int x)
	{
		// Parent is reset to its local origin so the row's offsets are measured from it.
		parent.transform.localPosition = new Vector3(0f, 0f, 0f);
		CreateDestroyNumber(x);
		SetPosition();
		Display(x);
	}
	public void Show(int begin, int end)
	{
		Show(begin);
		// Steps left to run; a negative difference leaves ch below one and Update never steps.
		ch = end - begin;
		// Each step gets an equal share of standartTime, e.g. Show(0, 1000) gives 3 / 1000 = 0.003
		// s per step.
		timeOne = standartTime / (float)ch;
		if(timeOne < 0) {timeOne = -timeOne;}
	}
	void Update()
	{
		// One step per frame at most, and only once every digit's move animation has ended, so
		// steps never overlap.
		if(ch > 0 && !isAnim())
		{
			Plus(timeOne);
			ch--;
		}
	}
	//????? ????????, ?? ??? ?????? ???? ? ??????? ????????
	//?????? ?? ???? ????????
	private bool isAnim()
	{
		IgMainMenu_StandartGUIAnimations[] a;
		// Only active children are searched, so an inactive animation never holds up the count.
		a = parent.GetComponentsInChildren<IgMainMenu_StandartGUIAnimations>();	
		for(int i = 0; i < a.Length; i++)
		{
			if(a[i].isAnimated) return true;
		}
		return false;
	}

	//?????? ??? ??????? ???????
	//?????? ?????????/????????
	private void CreateDestroyNumber(int x)
	{
		//?????? ????????? ????? ?? ?????? x
		int a = GetDigit(x);
		if(a > digit)
		{
			GameObject par;
			// The loop runs twice per missing digit but creates only on odd i, so names continue
			// from digit: with digit 1 and a 3, objects "1" and "2" are made.
			for(int i = 0; i < 2*(a-digit); i++)
			{
				if(i % 2 == 1)
				{
				par = Radical.AddChild(parent, font[numberFont].prSpriteText.transform);
				par.name = (digit+i/2).ToString();
				GameObject child = Radical.AddChild(par, font[numberFont].prSpriteText.transform);
				child.name = "child";
				Util.SetActiveSafe(child, false);
				}
			}
		}
		else
		{
			// Inactive objects are included so hidden "child" copies are seen, but they are
			// skipped by name; a destroyed digit takes its child with it.
			SpriteText[] mas = parent.GetComponentsInChildren<SpriteText>(true);
			for(int i = 0; i < mas.Length; i++)
			{
				if(string.Compare(mas[i].gameObject.name, a.ToString()) >= 0 &&
				   string.Compare(mas[i].gameObject.name, "child") != 0)
				{
					Destroy(mas[i].gameObject);
				}
			}
		}
		digit = a;
	}

	//?????? ???? ????? ?? ?????? x
	private int GetDigit(int x)
	{
		// Counts decimal digits, returning 1 for zero or negative input: 1000 goes 100, 10, 1, 0
		// and returns 4.
		int nomer = 1;
		while(x > 0)
		{
			x = x / 10;
			if(x > 0)
			{
				nomer++;
			}
		}
		return nomer;
	}

	//?????? ?????????? SpriteText ? ????????????? ? ???????? ?? ??????????? ?????????
	private void SetPosition()
	{
		// The left edge starts half a width right so each digit is centred on its slot; with width
		// 20 and 3 digits, centre gives -20, 0, 20, left 10, 30, 50 and right -50, -30, -10.
		float prix = font[numberFont].width*0.5f;
		if(alig == Alignment.left)
		{
			prix = prix;
		}
		if(alig == Alignment.center)
		{
			prix += -font[numberFont].width*digit*0.5f;
		}
		if(alig == Alignment.right)
		{
			prix += -font[numberFont].width*digit;
		}
		SpriteText[] mas = parent.GetComponentsInChildren<SpriteText>();
		for(int i = 0; i < mas.Length; i++)
		{
			for(int j = 0; j < digit; j++)
			{
				if(string.Compare(mas[i].gameObject.name, j.ToString()) == 0)
				{
					mas[i].gameObject.transform.localPosition = new Vector3(prix + j*font[numberFont].width, 0f, -1f);
				}
			}
		}
	}

	//??????? ?????? x
	private void Display(int x)
	{
		SpriteText[] mas = parent.GetComponentsInChildren<SpriteText>();
		for(int i = 0; i < mas.Length; i++)
		{
			for(int j = 0; j < digit; j++)
			{
				if(string.Compare(mas[i].gameObject.name, j.ToString()) == 0)
				{
					// st10 is 10 to the power of the digit's distance from the right; for 1000 and
					// digit 4, object "0" gets 1000 and shows 1, object "3" gets 1 and shows 0.
					int st10 = 1;
					for(int k = 0; k < digit-j-1; k++)
					{
						st10*=10;
					}
					mas[i].Text = ((x/st10)%10).ToString();
				}
			}
		}
	}

	//???????? ?????
	//???????????? ???????? ? ??? ? ??????(??????????? ? ???? child) ?? ???? ???????
	private void Plus(float time)
	{
		// key[j] marks digit j as currently showing 9.
		bool[] key = new bool[digit];

		//????? ? ??-?? ???????, ??? ??????? "????????" ????????
		int ToTop = digit-1;

		SpriteText[] mas = parent.GetComponentsInChildren<SpriteText>();
		for(int i = 0; i < mas.Length; i++)
		{
			for(int j = 0; j < digit; j++)
			{
				if(string.Compare(mas[i].gameObject.name, j.ToString()) == 0)
				{
					if(string.Compare(mas[i].Text, "9") == 0) //9
					{
						key[j] = true;
					}
					else
					{
						key[j] = false;
					}
				}
			}
		}

		//?????? ?????? ?????? ???, ??? ??????? ? ????? '9'
		for(int j = digit-1; j > 0; j--)
		{
			// Walks left from the last digit over trailing 9s, so for 1299 ToTop ends at 1 and
			// digits 1 to 3 roll.
			if(key[j]) ToTop = j-1;
			else break;
		}


		//"????????" ???? ???????? : == ToTop - ?? ??? ?????????? ???? ??? digit-1
		for(int i = 0; i < mas.Length; i++)
		{
			if(string.Compare(mas[i].gameObject.name, ToTop.ToString()) >= 0 && 
			   string.Compare(mas[i].gameObject.name, "child") != 0)
			{
				// Every digit from ToTop rightward advances by one with a top-down slide.
				PlusMinusGameObject(time, mas[i].gameObject, true, true);
			}
		}

		// Only when all digits were 9 (ToTop reached 0 and the first digit is 9) is a new leading
		// 1 added.
		if(key[0] && ToTop == 0)
		{
			AddDigit(time, true);
		}
	}

	//????????? ????? ????????? ?? ???? ?????
	private void AddDigit(float time, bool isUpToDown)
	{
		GameObject addObject = Radical.AddChild(parent, font[numberFont].prSpriteText.transform);
		addObject.name = "new";
		GameObject child = Radical.AddChild(addObject, font[numberFont].prSpriteText.transform);
		child.name = "child";
		Util.SetActiveSafe(child, false);

		// Placed one slot left of the current first digit; with width 20, 3 digits and centre, it
		// starts at -40 while old digits sit at -20, 0, 20.
		float prix = -font[numberFont].width*0.5f;
		if(alig == Alignment.left)
		{
			prix = prix;
		}
		if(alig == Alignment.center)
		{
			prix += -font[numberFont].width*digit*0.5f;
		}
		if(alig == Alignment.right)
		{
			prix += -font[numberFont].width*digit;
		}

		if(isUpToDown)
		{
			addObject.transform.localPosition = new Vector3(prix, font[numberFont].height, -1f);
		}
		else
		{
			addObject.transform.localPosition = new Vector3(prix, -font[numberFont].height, -1f);
		}
		addObject.GetComponent<SpriteText>().Text = "1";
		addObject.GetComponent<IgMainMenu_StandartGUIAnimations>().AnimationMove(new Vector3(prix, 0f, -1f), time);

		// Shift that keeps the anchor after growing: centre moves old digits half a width (to -10,
		// 10, 30 and the new one to -30), left a full width, right not at all.
		float addx = 0f;
		if(alig == Alignment.left)
		{
			addx = font[numberFont].width;
		}
		if(alig == Alignment.center)
		{
			addx = font[numberFont].width*0.5f;
		}
		if(alig == Alignment.right)
		{
			addx = 0f;
		}
		SpriteText[] pull = parent.GetComponentsInChildren<SpriteText>();
		for(int i = 0; i < pull.Length; i++)
		{
			if(string.Compare(pull[i].gameObject.name, "child") != 0 && 
			   string.Compare(pull[i].gameObject.name, "new") != 0)
			{
				pull[i].gameObject.GetComponent<IgMainMenu_StandartGUIAnimations>().AnimationMove(new Vector3(addx + pull[i].gameObject.transform.localPosition.x, 0f, 0f), time);
				//????????? ??????
				pull[i].gameObject.name = (int.Parse(pull[i].gameObject.name)+1).ToString();
			}
		}
		addObject.GetComponent<IgMainMenu_StandartGUIAnimations>().AnimationMove(new Vector3(addx + addObject.transform.localPosition.x, 0f, 0f), time);
		// Renamed only after the loop so the new object is not renumbered along with the others.
		addObject.name = (0).ToString();
		digit++;
	}

	//???????? ? ???? child ?? ????? ?????
	private void PlusMinusGameObject(float time, GameObject a, bool isPlus, bool isUpToDown)
	{
		//????? ???? ????/??????
		GameObject child = null;
		// Inactive objects are included because the "child" copy is kept hidden between rolls.
		SpriteText[] mas = a.GetComponentsInChildren<SpriteText>(true);
		for(int j = 0; j < mas.Length; j++)
		{
			if(string.Compare(mas[j].gameObject.name, "child") == 0)
			{
				child = mas[j].gameObject;
				break;
			}
		}
		if(child == null) Debug.Log("child == null");
		Util.SetActiveSafe(child, true);

		//??????? ?????????? ??????
		float newx = a.transform.localPosition.x;
		if(isUpToDown)
		{
			// The digit jumps one height up while its child sits one height below it, so the child
			// starts exactly in the resting row showing the old value, and the slide back to y 0
			// pushes it out downward.
			a.transform.localPosition = new Vector3(newx, font[numberFont].height, -1f);
			child.transform.localPosition = new Vector3(0f, -font[numberFont].height, -1f);
		}
		else
		{
			a.transform.localPosition = new Vector3(newx, -font[numberFont].height, -1f);
			child.transform.localPosition = new Vector3(0f, font[numberFont].height, -1f);
		}

		child.GetComponent<SpriteText>().Text = a.GetComponent<SpriteText>().Text;
		a.GetComponent<SpriteText>().Text = NextPreviousString(a.GetComponent<SpriteText>().Text, isPlus);
		IgMainMenu_StandartGUIAnimations tr = a.GetComponent<IgMainMenu_StandartGUIAnimations>();
		tr.AnimationMove(new Vector3(newx, 0f, -1f), time);
	}
	//?? ????? ???????????????? ??????
	private string NextPreviousString(string str, bool isPlus)
	{
		// Wraps around, so 9 goes to 0 when counting up and 0 goes to 9 when counting down.
		int go = int.Parse(str);
		if(isPlus)
		{
			go++;
			if(go == 10) {go = 0;}
		}
		else
		{
			go--;
			if(go < 0) {go = 9;}
		}
		if(go >= 10 || go < 0) {Debug.Log("error");}
		return go.ToString();
	}

	//???????????? ???? ? ?????
	void Awake()
	{
		// Sizes are rescaled against a 768-pixel-high screen, e.g. a height of 1536 gives 0.5 and
		// a width of 40 becomes 20.
		decelcoef = (float)768 / Screen.height;
		font[numberFont].width *= decelcoef;
		font[numberFont].height *= decelcoef;
		// Starts an animated count from 0 to 1000 as soon as the object wakes.
		Show(0, 1000);
	}

}
