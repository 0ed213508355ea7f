/*
 * Draws a two-part progress bar toward an award mark from the database's challengeMarks, along
 * with that mark's reward icon and amount. SetBarElements must run first, to take the sprites and
 * load the marks. ShowSlider then places the bar without motion, while PlaySliderAnimation runs a
 * coroutine that fills the bar one mark at a time, plays each reached reward and then calls back.
 * StopAnimation sets a flag that the coroutine checks after every frame.
 */
using UnityEngine;
using System.Collections;

using System.Collections.Generic;

//inside active challenge menu

public class IgChallengeBarClass : MonoBehaviour
{
    // slider
    SimpleSprite slider_new;
    SimpleSprite slider_old;
	SpriteText countText;

    //reward
    IgAutoSetupIcon rewardIcon;
    SpriteText rewardText;

    /// <summary>
    /// Loaded in SetBarElements; every other method indexes into this list.
    /// </summary>
    List<IgDatabase.AwardMark> awardMarks;

    bool stop;

    //set proper info and go
    public void SetBarElements(
        SimpleSprite sl_n, SimpleSprite sl_o,
        SpriteText pr,
        IgAutoSetupIcon ri, SpriteText rt)
    {
        slider_old = sl_o;
        slider_new = sl_n;

        countText = pr;

        rewardIcon = ri;
        rewardText = rt;

        awardMarks = IgSingletonClassic<IgDatabase>.instance.challengeMarks;
  }

    //short path
    private void SetSliderPositions(
        float p_old, float p_new, float slider_length)
    {
        // slider_old is truncated and clipped from its left edge up to the p_old fraction, and
        // slider_new is clipped between the p_old and p_new fractions, so it shows only the gain.
        // Example: for 25 and 40 of 50, old spans local x from -0.5w to 0 and new spans 0 to 0.3w.
        // The rectangles are moved into world space before they are used as clip rects.
        var r = new Rect3D(Vector3.zero, Vector3.zero, Vector3.zero);

        //1 elem
        slider_old.TruncateRight(p_old / slider_length);

        r.FromPoints(
                            new Vector3(slider_old.width * -0.5f, slider_old.height / 2, 0)
                            , new Vector3(slider_old.width * (p_old / slider_length - 0.5f), slider_old.height / 2, 0)
                            , new Vector3(slider_old.width * -0.5f, -slider_old.height / 2, 0)
                            );
        r.MultFast(slider_old.gameObject.transform.localToWorldMatrix);
        slider_old.ClippingRect = r;

        //2 elem
        r.FromPoints(
                            new Vector3(slider_new.width * (p_old / slider_length - 0.5f), slider_new.height / 2, 0)
                            , new Vector3(slider_new.width * (p_new / slider_length - 0.5f), slider_new.height / 2, 0)
                            , new Vector3(slider_new.width * (p_old / slider_length - 0.5f), -slider_new.height / 2, 0)
                            );
        r.MultFast(slider_new.gameObject.transform.localToWorldMatrix);
        slider_new.ClippingRect = r;

        // Adding 0.1 before truncating lifts values just under a whole number, so 24.95 shows 25.
        countText.Text = ((int)(p_old + 0.1f)).ToString() + "/" + slider_length.ToString();
    }

    public void PlaySliderAnimation(int p_old, int p_new, float speed, System.Action onEndAnimation)
    {
        stop = false;
        RadicalRoutine.Create(SliderAnimation(p_old, p_new, speed, onEndAnimation)).Run();
    }

    public void ShowSlider(int p_old, int p_new)
    {
        //get current mark progress level
        int i = awardMarks.Count - 1;

        // Picks the first mark whose progress is at least p_new, or the last mark when none is.
        // Example: with marks 10, 30 and 60, p_new = 20 gives index 1.
        for (int j = 0; j < awardMarks.Count; j++)
        {
            if (awardMarks[j].progress >= p_new)
            {
                i = j;
                break;
            }
        }

        // When the mark was reached exactly and nothing was gained, the bar moves on to the next
        // mark if there is one. Example: 30 and 30 with marks 10, 30 and 60 shows 30/60.
        if (awardMarks[i].progress == p_old && p_old == p_new)
        {
            if (i < awardMarks.Count - 1)
            {
                i++;
            }
        }

        SetSliderPositions(p_old, p_new, awardMarks[i].progress);
        SetupReward(i);
    }

    void SetupReward(int mark)
    {
        var p = IgCurrencyConverter.GetChallengeReward(awardMarks[mark]);

        switch (p.curr)
        {
            case IgCurrency.Gems:
                rewardIcon.SetupCurrencyIcon(IgCurrency.Gems);
                rewardText.Text = "+" + p.price;
                break;
            case IgCurrency.Money:
                rewardIcon.SetupIcon("COINS_MED");
                rewardText.Text = "+" + p.price;
                break;
            default:
                rewardIcon.SetupEmptyIcon();
                rewardText.Text = string.Empty;
                break;
        }
    }

    //animate from start progress to new progress
    IEnumerator SliderAnimation(int p_old, int p_new, float speed, System.Action onEndAnimation)
    {
        //calculate end mark 
        int[] endMarks = new int[0];

        // Example: with marks 10, 30 and 60, p_old = 5 and p_new = 20, the first two marks are
        // kept and 60 is not, giving segments to 10 and then to 20 on a bar of length 30.
        for (int i = 0; i < awardMarks.Count; i++)
        {
            if (awardMarks[i].progress > p_old)
            {
                // Keeps every mark above p_old reached by p_new plus the next mark after them, so
                // the bar always has a target.
                if (endMarks.Length == 0 || awardMarks[endMarks[endMarks.Length - 1]].progress <= p_new)
                {
                    IgUtils.ArrayAppend(ref endMarks, i);
                }
            }
        }

       // If no mark lies above p_old, the animation targets only the last mark.
       if(endMarks.Length>0)
        {
            int lastEndmark = endMarks[endMarks.Length - 1];

            if (awardMarks[lastEndmark].progress == p_new)
            {
                if (lastEndmark < awardMarks.Count-1)
                {
                    IgUtils.ArrayAppend(ref endMarks, lastEndmark + 1);
                }
            }
        }
    else
    {
    endMarks=new int[] { awardMarks.Count - 1 };

    }

        int startPos = p_old;

        //set
        for (int i = 0; i < endMarks.Length; i++)
        {
            // Each segment shows the reward of the mark it is heading for.
            SetupReward(endMarks[i]);

            int awardMarkProgress = awardMarks[endMarks[i]].progress;

            // A segment runs from startPos to whichever is smaller, the mark or p_new, on a bar
            // whose full length is the mark's progress.
            int endPos = Mathf.Min(awardMarkProgress, p_new);
            int length = awardMarks[endMarks[i]].progress;

            // The duration scales with the share of the bar covered: speed 2, from 5 to 10 on a
            // length of 10 gives 1 second.
            float time = speed * (endPos - startPos) / length;

            for (float t = 0; t <= time; )
            {
                SetSliderPositions(Interpolate(startPos, endPos, t / time), endPos, length);
                t += IgUtils.RealTimeStep();

                // The stop flag is checked after each frame; stopping ends the coroutine without
                // calling onEndAnimation.
                yield return null;

                if (stop)
                {
                    yield break;
                }
            }
            startPos = endPos;

            // Snaps to the exact end value, since t can overshoot time in its last step.
            SetSliderPositions(endPos, endPos, length);

            // The reward animation plays only when the segment fully reached its mark, and the
            // coroutine waits for it to finish.
            if (rewardIcon.animation != null && endPos == awardMarkProgress)
            {
                rewardIcon.animation.Play();

                while (rewardIcon.animation.isPlaying)
                {
                    yield return null;
                }
            }

            yield return null;
        }

        if (onEndAnimation != null)
        {
            onEndAnimation();
        }
    }

    float Interpolate(float a, float b, float t)
    {
        return a + (b - a) * Mathf.Clamp01(t);
    }

    public void StopAnimation()
    {
        stop = true;
    }
}
