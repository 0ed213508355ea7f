// Part of the replacement for the sprite GUI toolkit (EZ GUI): tweens, the animator that runs
// them frame by frame, and the panel transitions built on them.
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract class EZAnimation
{
	public enum ANIM_MODE
	{
		By,
		To,
		FromTo
	}

	public enum ANIM_TYPE
	{
		Translate,
		Scale,
		FadeSprite,
		FadeSpriteAlpha,
		FadeText,
		FadeTextAlpha
	}

	public enum EASING_TYPE
	{
		Linear,
		CubicEaseIn,
		CubicEaseOut,
		Spring,
		Glitch
	}

	public delegate float Interpolator(float time, float start, float delta, float duration);
	public delegate void CompletionDelegate(EZAnimation anim);

	protected ANIM_MODE mode;
	protected Interpolator interpolator;
	protected float duration;
	protected float delay;
	protected float timeElapsed;
	protected bool started;
	protected bool running;
	protected CompletionDelegate startDelegate;
	protected CompletionDelegate completedDelegate;

	public CompletionDelegate CompletedDelegate
	{
		get { return completedDelegate; }
		set { completedDelegate = value; }
	}

	public static Interpolator GetInterpolator(EASING_TYPE type)
	{
		switch (type)
		{
		case EASING_TYPE.CubicEaseIn:
			return CubicIn;
		case EASING_TYPE.CubicEaseOut:
			return CubicOut;
		case EASING_TYPE.Spring:
			return Spring;
		case EASING_TYPE.Glitch:
			return Glitch;
		}
		return Linear;
	}

	static float Linear(float t, float b, float c, float d)
	{
		return c * t / d + b;
	}

	static float CubicIn(float t, float b, float c, float d)
	{
		t /= d;
		return c * t * t * t + b;
	}

	static float CubicOut(float t, float b, float c, float d)
	{
		t = t / d - 1f;
		return c * (t * t * t + 1f) + b;
	}

	// Overshoots the end and settles on it.
	static float Spring(float t, float b, float c, float d)
	{
		t /= d;
		return c * (1f - Mathf.Cos(t * Mathf.PI * 2.5f) * Mathf.Exp(-5f * t) * (1f - t)) + b;
	}

	// Moves in steps with a jitter, ending on the end value.
	static float Glitch(float t, float b, float c, float d)
	{
		t /= d;
		float step = Mathf.Floor(t * 8f) / 8f;
		return c * (step + Mathf.Sin(t * 53f) * 0.1f * (1f - t)) + b;
	}

	protected void Begin(ANIM_MODE m, Interpolator interp, float dur, float del, CompletionDelegate startDel, CompletionDelegate del2)
	{
		mode = m;
		interpolator = interp != null ? interp : Linear;
		duration = dur;
		delay = del;
		startDelegate = startDel;
		completedDelegate = del2;
		timeElapsed = 0f;
		started = false;
		running = true;
		EZAnimator.instance.Add(this);
	}

	// Advances the animation; false once it has ended.
	public bool Step(float dt)
	{
		if (!running)
			return false;
		timeElapsed += dt;
		if (!started)
		{
			if (timeElapsed < delay)
				return true;
			timeElapsed -= delay;
			started = true;
			if (!TargetExists())
			{
				running = false;
				return false;
			}
			StartValue();
			if (startDelegate != null)
				startDelegate(this);
		}
		if (!TargetExists())
		{
			running = false;
			return false;
		}
		if (timeElapsed >= duration)
		{
			Finish();
			return false;
		}
		Apply(timeElapsed / duration);
		return true;
	}

	// Stops where it is; the completion delegate is not called.
	public void Stop()
	{
		running = false;
		EZAnimator.instance.Remove(this);
	}

	// Jumps to the end and calls the completion delegate.
	public void End()
	{
		if (!running)
			return;
		if (!started)
		{
			started = true;
			if (TargetExists())
				StartValue();
		}
		Finish();
		EZAnimator.instance.Remove(this);
	}

	public void Clear()
	{
		startDelegate = null;
		completedDelegate = null;
	}

	void Finish()
	{
		running = false;
		if (TargetExists())
			Apply(1f);
		if (completedDelegate != null)
			completedDelegate(this);
	}

	protected float Ease(float t)
	{
		return t >= 1f ? 1f : interpolator(t, 0f, 1f, 1f);
	}

	protected abstract bool TargetExists();
	protected abstract void StartValue();
	protected abstract void Apply(float t);
}

// A tween of one value of a subject: vec is the end (To, FromTo) or the offset (By) the caller gave.
public abstract class EZValueAnimation<T, S> : EZAnimation where S : UnityEngine.Object
{
	protected S subject;
	protected T start;
	protected T dest;
	protected T vec;

	protected void Begin(S sub, T from, T to, ANIM_MODE m, Interpolator interp, float dur, float del, CompletionDelegate startDel, CompletionDelegate del2)
	{
		subject = sub;
		start = from;
		vec = to;
		Begin(m, interp, dur, del, startDel, del2);
	}

	protected override bool TargetExists()
	{
		return subject != null;
	}

	protected override void StartValue()
	{
		T cur = Current;
		if (mode == ANIM_MODE.By)
		{
			start = cur;
			dest = By(cur, vec);
		}
		else if (mode == ANIM_MODE.To)
		{
			start = cur;
			dest = vec;
		}
		else
			dest = vec;
	}

	protected override void Apply(float t)
	{
		Current = Mix(start, dest, Ease(t));
	}

	protected abstract T Current { get; set; }
	protected abstract T By(T cur, T offset);
	protected abstract T Mix(T a, T b, float e);
}

public abstract class EZVectorAnimation : EZValueAnimation<Vector3, GameObject>
{
	protected override Vector3 By(Vector3 cur, Vector3 offset)
	{
		return cur + offset;
	}

	protected override Vector3 Mix(Vector3 a, Vector3 b, float e)
	{
		return a + (b - a) * e;
	}
}

public abstract class EZColorAnimation<S> : EZValueAnimation<Color, S> where S : UnityEngine.Object
{
	protected override Color By(Color cur, Color offset)
	{
		return cur + offset;
	}

	protected override Color Mix(Color a, Color b, float e)
	{
		return new Color(a.r + (b.r - a.r) * e, a.g + (b.g - a.g) * e, a.b + (b.b - a.b) * e, a.a + (b.a - a.a) * e);
	}
}

public class AnimatePosition : EZVectorAnimation
{
	public static AnimatePosition Do(GameObject sub, ANIM_MODE mode, Vector3 dest, Interpolator interp, float dur, float delay, CompletionDelegate startDel, CompletionDelegate del)
	{
		return Do(sub, mode, Vector3.zero, dest, interp, dur, delay, startDel, del);
	}

	public static AnimatePosition Do(GameObject sub, ANIM_MODE mode, Vector3 start, Vector3 dest, Interpolator interp, float dur, float delay, CompletionDelegate startDel, CompletionDelegate del)
	{
		var a = new AnimatePosition();
		a.Begin(sub, start, dest, mode, interp, dur, delay, startDel, del);
		return a;
	}

	protected override Vector3 Current
	{
		get { return subject.transform.localPosition; }
		set { subject.transform.localPosition = value; }
	}
}

public class AnimateScale : EZVectorAnimation
{
	public static AnimateScale Do(GameObject sub, ANIM_MODE mode, Vector3 dest, Interpolator interp, float dur, float delay, CompletionDelegate startDel, CompletionDelegate del)
	{
		return Do(sub, mode, Vector3.one, dest, interp, dur, delay, startDel, del);
	}

	public static AnimateScale Do(GameObject sub, ANIM_MODE mode, Vector3 start, Vector3 dest, Interpolator interp, float dur, float delay, CompletionDelegate startDel, CompletionDelegate del)
	{
		var a = new AnimateScale();
		a.Begin(sub, start, dest, mode, interp, dur, delay, startDel, del);
		return a;
	}

	protected override Vector3 Current
	{
		get { return subject.transform.localScale; }
		set { subject.transform.localScale = value; }
	}

	protected override Vector3 By(Vector3 cur, Vector3 offset)
	{
		return Vector3.Scale(cur, offset);
	}
}

public class FadeSprite : EZColorAnimation<SpriteRoot>
{
	public static FadeSprite Do(SpriteRoot sprite, ANIM_MODE mode, Color dest, Interpolator interp, float dur, float delay, CompletionDelegate startDel, CompletionDelegate del)
	{
		return Do(sprite, mode, Color.white, dest, interp, dur, delay, startDel, del);
	}

	public static FadeSprite Do(SpriteRoot sprite, ANIM_MODE mode, Color start, Color dest, Interpolator interp, float dur, float delay, CompletionDelegate startDel, CompletionDelegate del)
	{
		var a = new FadeSprite();
		a.Begin(sprite, start, dest, mode, interp, dur, delay, startDel, del);
		return a;
	}

	protected override Color Current
	{
		get { return subject.color; }
		set { subject.SetColor(value); }
	}
}

public class FadeText : EZColorAnimation<SpriteText>
{
	public static FadeText Do(SpriteText text, ANIM_MODE mode, Color dest, Interpolator interp, float dur, float delay, CompletionDelegate startDel, CompletionDelegate del)
	{
		return Do(text, mode, Color.white, dest, interp, dur, delay, startDel, del);
	}

	public static FadeText Do(SpriteText text, ANIM_MODE mode, Color start, Color dest, Interpolator interp, float dur, float delay, CompletionDelegate startDel, CompletionDelegate del)
	{
		var a = new FadeText();
		a.Begin(text, start, dest, mode, interp, dur, delay, startDel, del);
		return a;
	}

	protected override Color Current
	{
		get { return subject.color; }
		set { subject.SetColor(value); }
	}
}

// Waits out a time with nothing to move: the length of a transition.
class EZWait : EZAnimation
{
	public static EZWait Do(float dur, CompletionDelegate del)
	{
		var a = new EZWait();
		a.Begin(ANIM_MODE.By, null, dur, 0f, null, del);
		return a;
	}

	protected override bool TargetExists()
	{
		return true;
	}

	protected override void StartValue()
	{
	}

	protected override void Apply(float t)
	{
	}
}

// Keeps the running animations and steps them each frame.
public class EZAnimator : MonoBehaviour
{
	static EZAnimator s_instance;
	readonly List<EZAnimation> animations = new List<EZAnimation>();

	public static EZAnimator instance
	{
		get
		{
			if (s_instance == null)
			{
				// Kept across level loads, so a tween started before a load still ends.
				s_instance = new GameObject("EZAnimator").AddComponent<EZAnimator>();
				DontDestroyOnLoad(s_instance.gameObject);
			}
			return s_instance;
		}
	}

	public static bool Exists()
	{
		return s_instance != null;
	}

	public static int GetNumAnimations()
	{
		return s_instance != null ? s_instance.animations.Count : 0;
	}

	public void Add(EZAnimation anim)
	{
		if (!animations.Contains(anim))
			animations.Add(anim);
	}

	public void Remove(EZAnimation anim)
	{
		animations.Remove(anim);
	}

	public void Update()
	{
		// A completion delegate may start or stop animations, so the step runs over a copy.
		float dt = Time.deltaTime;
		foreach (EZAnimation anim in animations.ToArray())
		{
			if (!animations.Contains(anim))
				continue;
			if (!anim.Step(dt))
				animations.Remove(anim);
		}
	}
}

// The settings of one animation of a transition.
public class AnimParams
{
	public float delay;
	public float duration;
	public EZAnimation.ANIM_MODE mode = EZAnimation.ANIM_MODE.By;
	public EZAnimation.EASING_TYPE easing = EZAnimation.EASING_TYPE.Linear;
	public Vector3 vec;
	public Vector3 vec2;
	public Color color = Color.white;
	public Color color2 = Color.white;
}

// A named set of animations run together on a panel; it ends when the longest has ended.
public class EZTransition
{
	public delegate void OnTransitionEndDelegate(EZTransition transition);

	public string name;
	public EZAnimation.ANIM_TYPE[] animationTypes;
	public AnimParams[] animParams;

	readonly List<EZAnimation> running = new List<EZAnimation>();
	EZWait timer;
	OnTransitionEndDelegate onEnd;

	public EZTransition(string n)
	{
		name = n;
		animationTypes = new EZAnimation.ANIM_TYPE[0];
		animParams = new AnimParams[0];
	}

	public bool IsRunning()
	{
		return timer != null;
	}

	// The longest delay plus duration of its animations.
	public float Duration()
	{
		float d = 0f;
		if (animParams == null)
			return d;
		foreach (AnimParams p in animParams)
		{
			if (p != null)
				d = Mathf.Max(d, p.delay + p.duration);
		}
		return d;
	}

	public void Start(GameObject subject, OnTransitionEndDelegate del)
	{
		StopSilently();
		onEnd = del;
		for (int i = 0; animParams != null && i < animParams.Length; i++)
		{
			AnimParams p = animParams[i];
			if (p == null)
				continue;
			EZAnimation.ANIM_TYPE type = (animationTypes != null && i < animationTypes.Length) ? animationTypes[i] : EZAnimation.ANIM_TYPE.Translate;
			EZAnimation a = StartAnim(subject, type, p);
			if (a != null)
				running.Add(a);
		}
		timer = EZWait.Do(Duration(), a2 => Ended());
	}

	// From-to animations go from vec/color to vec2/color2; the others use vec/color.
	EZAnimation StartAnim(GameObject subject, EZAnimation.ANIM_TYPE type, AnimParams p)
	{
		EZAnimation.Interpolator interp = EZAnimation.GetInterpolator(p.easing);
		bool fromTo = p.mode == EZAnimation.ANIM_MODE.FromTo;
		switch (type)
		{
		case EZAnimation.ANIM_TYPE.Translate:
			return fromTo ? AnimatePosition.Do(subject, p.mode, p.vec, p.vec2, interp, p.duration, p.delay, null, null)
				: AnimatePosition.Do(subject, p.mode, p.vec, interp, p.duration, p.delay, null, null);
		case EZAnimation.ANIM_TYPE.Scale:
			return fromTo ? AnimateScale.Do(subject, p.mode, p.vec, p.vec2, interp, p.duration, p.delay, null, null)
				: AnimateScale.Do(subject, p.mode, p.vec, interp, p.duration, p.delay, null, null);
		case EZAnimation.ANIM_TYPE.FadeSprite:
		// FadeSpriteAlpha runs here as the same full-colour fade as FadeSprite. In EZ GUI,
		// FadeSpriteAlpha changes only the sprite's alpha and keeps its colour.
		case EZAnimation.ANIM_TYPE.FadeSpriteAlpha:
			SpriteRoot sprite = subject.GetComponent<SpriteRoot>();
			if (sprite == null)
				return null;
			return fromTo ? FadeSprite.Do(sprite, p.mode, p.color, p.color2, interp, p.duration, p.delay, null, null)
				: FadeSprite.Do(sprite, p.mode, p.color, interp, p.duration, p.delay, null, null);
		case EZAnimation.ANIM_TYPE.FadeText:
		// FadeTextAlpha runs here as the same full-colour fade as FadeText. In EZ GUI,
		// FadeTextAlpha changes only the text's alpha and keeps its colour.
		case EZAnimation.ANIM_TYPE.FadeTextAlpha:
			SpriteText text = subject.GetComponent<SpriteText>();
			if (text == null)
				return null;
			return fromTo ? FadeText.Do(text, p.mode, p.color, p.color2, interp, p.duration, p.delay, null, null)
				: FadeText.Do(text, p.mode, p.color, interp, p.duration, p.delay, null, null);
		}
		return null;
	}

	// Jumps every animation to its end and ends the transition.
	public void End()
	{
		if (timer == null)
			return;
		foreach (EZAnimation a in running.ToArray())
			a.End();
		timer.End();
	}

	// Stops the animations where they are; the end is not reported.
	public void StopSilently()
	{
		foreach (EZAnimation a in running)
			a.Stop();
		running.Clear();
		if (timer != null)
			timer.Stop();
		timer = null;
		onEnd = null;
	}

	void Ended()
	{
		running.Clear();
		timer = null;
		OnTransitionEndDelegate del = onEnd;
		onEnd = null;
		if (del != null)
			del(this);
	}
}

public class EZTransitionList
{
	public EZTransition[] list;

	public EZTransitionList(EZTransition[] l)
	{
		list = l;
	}

	public EZTransition Find(string name)
	{
		foreach (EZTransition t in list)
		{
			if (t.name == name)
				return t;
		}
		return null;
	}
}
