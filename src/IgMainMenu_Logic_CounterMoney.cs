/*
 * Shows an integer as a row of per-digit sprite texts under parent, and rolls it from one value to
 * another in steps, with each digit sliding one row to reveal the next value. Show sets the
 * starting value and the step size. Update then starts each step through the two-value Display
 * once the previous digit animations have ended. After the last step it rebuilds the digit objects
 * for the end value and slides them into their new layout. Digit objects are named by decimal
 * place, "0" for units, and each holds a second text named "child" that carries the incoming
 * value.
 */
using UnityEngine;

public class IgMainMenu_Logic_CounterMoney : MonoBehaviour
{
    const float standartTime = 3f;
    /// <summary>
    /// Number of steps a long count is split into; Show divides the range by it, so 138 to 1385
    /// moves 41 per step.
    /// </summary>
    const int standartStep = 30;
    /// <summary>
    /// Ratio of a 768-pixel reference height to the screen height, applied to every font width and
    /// height; at a screen height of 1536 it is 0.5, so a glyph 40 wide lays out as 20.
    /// </summary>
    float decelcoef;

    [System.Serializable]
    public class pr
    {
        public GameObject prSpriteText;
        public float width, height;
    }

    [System.Serializable]
    public enum Alignment
    {
        left,
        right,
        center,
    }
    /// <summary>
    /// Chooses where the digit row sits relative to the parent when SetPosition computes firstPosX.
    /// </summary>
    public Alignment alig = Alignment.left;
    /// <summary>
    /// Number of digit objects that now exist under parent; CreateDestroyNumber keeps it equal to
    /// the digit count of the last number it was given.
    /// </summary>
    int digit = 0;
    /// <summary>
    /// Local x of the units digit; each higher place sits one glyph width further left.
    /// </summary>
    float firstPosX;
    public pr[] font;
    /// <summary>
    /// Current and target values of a running count; numberBegin advances by delta on each step.
    /// </summary>
    int numberBegin, numberEnd;
    int numberFont = 0;
    public GameObject parent;
    /// <summary>
    /// Signed step of a running count; zero means no count is running.
    /// </summary>
    int delta = 0;
    /// <summary>
    /// Set after the final step so that Update relays out the digits once that last animation has
    /// ended.
    /// </summary>
    bool changePos = false;
    bool upToDown = true;
    bool wasAwake = false;

    #region
    /// <summary>
    /// Selects the font entry used for new digits and for spacing; digit objects that already exist
    /// keep the prefab they were cloned from.
    /// </summary>
    public void SetNumberFont(int number)
    {
        numberFont = number;
    }

    /// <summary>
    /// Scales the font sizes; the wasAwake guard keeps the scaling from compounding if this runs
    /// again.
    /// </summary>
    void MyAwake()
    {
        if (wasAwake)
        {
            return;
        }

        decelcoef = 768f / Screen.height;

        for (int i = 0; i < font.Length; i++)
        {
            font[i].width *= decelcoef;
            font[i].height *= decelcoef;
        }

        wasAwake = true;
    }
    void Awake()
    {
        MyAwake();
        // Starts a count from 138 to 1385 with new digits coming up from below; with a step of 41
        // this is 30 full steps to 1368, then a last step to 1385.
        Show(138, 1385, false);
    }

    void Update()
    {
        // A new step starts only when no digit is still moving, so each step waits for the
        // previous animations to end.
        if (delta != 0)
        {
            if (!isAnim())
            {
            // Takes a full step while it stays strictly short of the target in either direction;
            // otherwise the last step lands exactly on numberEnd. When begin equals end neither
            // test holds, so a single step to the same value ends the count.
            if ((numberBegin < numberEnd && numberBegin + delta < numberEnd) || (numberBegin > numberEnd && numberBegin + delta > numberEnd))
            {
                Display(numberBegin, numberBegin + delta, upToDown);
                numberBegin += delta;
                changePos = false;
            }
            else
            {
                Display(numberBegin, numberEnd, upToDown);
                delta = 0;
                changePos = true;
            }
            }
            else
            {
                // While digits move, every text is clipped to a band 1024 wide and one row high,
                // centred on the parent's y, which hides the outgoing and incoming digits outside
                // the row.
                SpriteText[] texts = parent.GetComponentsInChildren<SpriteText>();
                for (int i = 0; i < texts.Length; i++)
                {
                    texts[i].ClippingRect = new Rect3D(new Rect(-512f, parent.transform.position.y - font[numberFont].height / 2, 1024f, font[numberFont].height));
                }
            }
        }

        // Runs after the last step's animation has ended: it removes digit objects the end value
        // no longer needs, slides the rest to their x for the end value's width and writes the end
        // value into them.
        if (changePos && !isAnim())
        {
            changePos = false;
            CreateDestroyNumber(numberEnd);
            SetPosition(true, true, true, true, false);
            
            Display(numberEnd);
        }
    }

    /// <summary>
    /// Shows x at once with no animation, first building or removing digit objects to match its
    /// length.
    /// </summary>
    public void Show(int x)
    {
        CreateDestroyNumber(x);
        SetPosition(true, true, true, false, false);
        Display(x);
    }

    public void Show(int begin, int end, bool moveUpToDown)
    {
        // Lays out for begin's width first; extra places added next for a longer end keep this
        // firstPosX, so they line up to the left and stay blank until the count reaches them.
        Show(begin);

        if (GetDigit(begin) < GetDigit(end))
        {
            CreateDestroyNumber(end);
        }

        numberBegin = begin;
        numberEnd = end;
        // Integer step over standartStep parts. Ranges shorter than 30 give zero and fall back to
        // one unit, so 5 to 20 takes 15 steps of 1. Equal ends give -1 and finish in one step.
        delta = (end - begin) / standartStep;
        if (delta == 0)
        {
            if (end > begin)
            {
                delta = 1;
            }
            else
            {
                delta = -1;
            }
        }
        upToDown = moveUpToDown;
    }

    /// <summary>
    /// Adds digit objects named after their place, each with an animation component and a child
    /// text, until their number matches x's digit count. When x is shorter, it destroys the digit
    /// objects whose place is at or above the new count.
    /// </summary>
    void CreateDestroyNumber(int x)
    {
        int currDigit = GetDigit(x);
        if (currDigit == digit)
        {
            return;
        }

        if (currDigit > digit)
        {
            for (int i = 0; i < currDigit - digit; i++)
            {
                GameObject gm = Radical.AddChild(parent, font[numberFont].prSpriteText.transform);

                gm.name = (digit + i).ToString();
                gm.AddComponent<IgMainMenu_StandartGUIAnimations>();
                GameObject child = Radical.AddChild(gm, font[numberFont].prSpriteText.transform);
                child.name = "child";
            }
        }
        else
        {
            // Inactive objects are included so that hidden digits are removed too; the "child"
            // texts are skipped because their names are not numbers, and they go with their
            // destroyed parent.
            SpriteText[] components = parent.GetComponentsInChildren<SpriteText>(true);

            for (int i = 0; i < components.Length; i++)
            {
                if (string.Compare(components[i].gameObject.name, "child") != 0 && int.Parse(components[i].gameObject.name) >= currDigit)
                {
                    Destroy(components[i].gameObject);
                }
            }
        }

        digit = currDigit;
    }

    /// <summary>
    /// Counts decimal digits by dividing by ten until nothing is left, e.g. 1385 gives 4; zero and
    /// negative values give 1.
    /// </summary>
    int GetDigit(int x)
    {
        int cnt = 1;

        while (x > 0)
        {
            x /= 10;

            if (x > 0)
            {
                ++cnt;
            }
        }
        return cnt;
    }

    /// <summary>
    /// Places each digit object at firstPosX minus its place times the glyph width, with y resting
    /// at 0. changeX and changeY choose which axes take the new value, and animX and animY choose
    /// between setting the position at once and moving it with a 0.1 duration animation. When both
    /// change flags are false, nothing moves.
    /// </summary>
    void SetPosition(bool changeFirstPosX, bool changeX, bool changeY, bool animX, bool animY)
    {
        if (changeFirstPosX)
        {
            // Example with width 20 and four digits: left gives 10 + 80 = 90, so the places sit at
            // 90, 70, 50 and 30; center gives 50, so 50 down to -10; right keeps 10, so 10 down to
            // -50.
            firstPosX = font[numberFont].width * 0.5f;

            if (alig == Alignment.left)
            {
                firstPosX += font[numberFont].width * digit;
            }

            if (alig == Alignment.center)
            {
                firstPosX += font[numberFont].width * digit * 0.5f;
            }

            if (alig == Alignment.right)
            {
                firstPosX = firstPosX;
            }
        }

        IgMainMenu_StandartGUIAnimations[] ass = parent.GetComponentsInChildren<IgMainMenu_StandartGUIAnimations>();
        for (int j = 0; j < ass.Length; ++j)
        {
            // Only names below digit match, so objects whose Destroy has not yet taken effect this
            // frame are not positioned.
            for (int i = 0; i < digit; i++)
            {
                if (string.Compare(ass[j].gameObject.name, i.ToString()) == 0)
                {
                    float posX = firstPosX - i * font[numberFont].width, nX = ass[j].gameObject.transform.localPosition.x, nY = 0,
                            posY = ass[j].gameObject.transform.localPosition.y;

                    if (!animX && !animY)
                    {
                        if (changeX && changeY)
                        {
                            ass[j].gameObject.transform.localPosition = new Vector3(posX, nY, -1);
                        }
                        if (changeX && !changeY)
                        {
                            ass[j].gameObject.transform.localPosition = new Vector3(posX, posY, -1);
                        }
                        if (!changeX && changeY)
                        {
                            ass[j].gameObject.transform.localPosition = new Vector3(nX, nY, -1);
                        }
                    }

                    if (animX && animY)
                    {
                        if (changeX && changeY)
                        {
                            ass[j].AnimationMove(new Vector3(posX, nY - 1), 0.1f);
                        }
                        if (changeX && !changeY)
                        {
                            ass[j].AnimationMove(new Vector3(posX, posY - 1), 0.1f);
                        }
                        if (!changeX && changeY)
                        {
                            ass[j].AnimationMove(new Vector3(nX, nY - 1), 0.1f);
                        }
                    }

                    if (animX && !animY)
                    {
                        if (changeX && changeY)
                        {
                            // Snaps to the resting row at the current x, then slides horizontally
                            // to the new x; Update uses this case after the last step.
                            ass[j].gameObject.transform.localPosition = new Vector3(nX, nY, -1);
                            ass[j].AnimationMove(new Vector3(posX, nY - 1), 0.1f);
                        }
                        if (changeX && !changeY)
                        {
                            ass[j].AnimationMove(new Vector3(posX, posY - 1), 0.1f);
                        }
                        if (!changeX && changeY)
                        {
                            ass[j].gameObject.transform.localPosition = new Vector3(nX, nY, -1);
                        }
                    }

                    if (!animX && animY)
                    {
                        if (changeX && changeY)
                        {
                            ass[j].gameObject.transform.localPosition = new Vector3(posX, posY, -1);
                            ass[j].AnimationMove(new Vector3(posX, nY - 1), 0.1f);
                        }
                        if (changeX && !changeY)
                        {
                            ass[j].gameObject.transform.localPosition = new Vector3(posX, posY, -1);
                        }
                        if (!changeX && changeY)
                        {
                            ass[j].AnimationMove(new Vector3(nX, nY - 1), 0.1f);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Puts every incoming child text one row above its digit when isUp, or one row below
    /// otherwise, so moving the digit down or up by one row brings the child into view.
    /// </summary>
    void SetPositionChild(bool isUp)
    {
        SpriteText[] components = parent.GetComponentsInChildren<SpriteText>(true);

        for (int i = 0; i < components.Length; i++)
        {
            if (string.Compare(components[i].gameObject.name, "child") == 0)
            {
                if (isUp)
                {
                    components[i].gameObject.transform.localPosition = new Vector3(0, font[numberFont].height, -1);
                }
                else
                {
                    components[i].gameObject.transform.localPosition = new Vector3(0, -font[numberFont].height, -1);
                }
            }
        }
    }

    /// <summary>
    /// Writes each place's digit of x into the digit objects, e.g. place 2 of 1385 is 1385 / 100 %
    /// 10 = 3. Places at or past x's length are left blank, which hides the leading positions of a
    /// longer row.
    /// </summary>
    void Display(int x)
    {
        SpriteText[] components = parent.GetComponentsInChildren<SpriteText>();

        for (int j = 0; j < components.Length; j++)
        {
            for (int i = 0; i < digit; i++)
            {
                if (string.Compare(components[j].gameObject.name, i.ToString()) == 0)
                {
                    if (i < GetDigit(x))
                    {
                        int d = 1;
                        for (int n = 0; n < i; n++)
                        {
                            d *= 10;
                        }
                        components[j].Text = ((x / d) % 10).ToString();
                    }
                    else
                    {
                        components[j].Text = string.Empty;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Prepares and starts one step: it resets every digit to its resting row showing begin, writes
    /// end's digits into the child texts, then moves by one row height only the digits whose two
    /// texts differ. Because each step begins with this reset and the new begin, the jump back to
    /// the resting row is not seen.
    /// </summary>
    void Display(int begin, int end, bool moveUpToDown)
    {
        SetPosition(false, true, true, false, false);
        Display(begin);
        SetPositionChild(moveUpToDown);

        SpriteText spr = null;


        IgMainMenu_StandartGUIAnimations[] components = parent.GetComponentsInChildren<IgMainMenu_StandartGUIAnimations>();

        for (int j = 0; j < components.Length; j++)
            
        {
            for (int i = 0; i < digit; i++)
            {
                if (string.Compare(components[j].gameObject.name, i.ToString()) == 0)
                {
                    SpriteText[] texts = components[j].GetComponentsInChildren<SpriteText>();

                    if (texts.Length != 2)
                    {
                        Debug.Log(texts.Length);
                        Debug.Log(texts[0].gameObject);
                    }

                    for (int n = 0; n < texts.Length; n++)
                    {
                        if (texts[n].gameObject.name == "child")
                        {
                            spr = texts[n];
                        }
                    }

                    // Same place arithmetic as the one-value Display, applied to end, with blanks
                    // past end's length.
                    if (i < GetDigit(end))
                    {
                        int d = 1;
                        for (int n = 0; n < i; n++)
                        {
                            d *= 10;
                        }
                        if (spr == null)
                        {
                            Debug.Log("child == null");
                        }
                        spr.Text = ((end / d) % 10).ToString();
                    }
                    else
                    {
                        spr.Text = string.Empty;
                    }

                    // Places whose shown and incoming digits match stay still, so in a step from
                    // 1368 to 1385 only the tens and units roll.
                    if (string.Compare(texts[0].Text, texts[1].Text) != 0)
                    {
                        // Moving down reveals a child placed above; moving up reveals one placed
                        // below.
                        if (moveUpToDown)
                        {
                            components[j].AnimationMove(new Vector3(components[j].gameObject.transform.localPosition.x, -font[numberFont].height, -1), 0.1f);
                        }
                        else
                        {
                            components[j].AnimationMove(new Vector3(components[j].gameObject.transform.localPosition.x, font[numberFont].height, -1), 0.1f);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// True while any digit's animation component reports that it is running; Update uses this to
    /// hold back both the next step and the final relayout.
    /// </summary>
    bool isAnim()
    {
        IgMainMenu_StandartGUIAnimations[] components = parent.GetComponentsInChildren<IgMainMenu_StandartGUIAnimations>();

        for (int j = 0; j < components.Length; j++)
        {
            if (components[j].isAnimated)
            {
                return true;
            }
        }

        return false;
    }
    #endregion
}
