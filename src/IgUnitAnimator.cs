/*
 * Drives a unit's legacy Animation component through a small state machine (idle, aiming, sitting,
 * running, dead) and plays one-shot clips such as attacks, hits, use and special idles on top of
 * it. Public commands either act at once, defer a state change through setState to the next
 * Update, or push steps onto a queue of cross-fades. The first queued step is often started right
 * away, and Update starts each later one once game time reaches animationFinishTime minus that
 * step's fade. Clips are looked up by base name, with optional _left and _right variants chosen by
 * aimSide or blended by aimRightWeight. Mixins are extra clips on layers from 2 up that are
 * restarted after each main cross-fade, and special idles are scheduled at random intervals while
 * the unit is idle.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class IgUnitAnimator: MonoBehaviour
{
	/// <summary>
	/// Speed factor given to the die cross-fade for allies, so their death plays at half speed and
	/// lasts twice the clip length.
	/// </summary>
	private const float allyDeathAnimationSpeed = 0.5f;
	/// <summary>
	/// Short fade used for transitions, hits and queued poses; ChangeState divides it by the run
	/// speed, so a run speed of 2 fades run in over 0.05 s.
	/// </summary>
	public const float runCrossFade = 0.1f;
	/// <summary>
	/// Update calls Cleanup on this locker and plays no automatic special idle while it converts to
	/// true; DisableSpecialIdles adds this component to it.
	/// </summary>
	public IgLocker disableSpecialIdle = new IgLocker();
	/// <summary>
	/// Sine of 75 degrees, about 0.966: Aim maps sinAngle from minus to plus this value onto a
	/// right weight of 0 to 1, and only values inside that range are blended.
	/// </summary>
	private static readonly float sinMaxAngle = Mathf.Sin(75f * ((float) Math.PI / 180f));
	/// <summary>
	/// Lowest layer a mixin may take; layer 0 holds the main clips and layer 1 the one-shot
	/// left/right blends.
	/// </summary>
	private static readonly int MixinsLayer = 2;
	public static readonly string a_idle = "idle";
	public static readonly string a_run = "run";
	public static readonly string a_aim = "aim";
	public static readonly string a_idleToAim = "idle_to_aim";
	public static readonly string a_aimToIdle = "aim_to_idle";
	public static readonly string a_primaryAttack = "primary";
	public static readonly string a_secondaryAttack1 = "secondary_a";
	public static readonly string a_secondaryAttack2 = "secondary_b";
	public static readonly string a_mortal = "mortal";
	/// <summary>
	/// Candidate special idle clips; Awake keeps only those present on this component in
	/// _specialIdle.
	/// </summary>
	public static readonly string[] a_specialIdle = new string[] {
		"special_idle_1",
		"special_idle_2",
		"special_idle_3"
	};
	public static readonly string a_hitSingle = "hit_single";
	public static readonly string a_hitMultiple = "hit_multiple";
	public static readonly string a_hitAimSingle = "aim_to_hit_single";
	public static readonly string a_hitAimMultiple = "aim_to_hit_multiple";
	public static readonly string a_die = "die";
	public static readonly string a_use = "use";
	public static readonly string a_sit = "sets_idle";
	public static readonly string a_standToSit = "stand_idle_to_sets";
	public static readonly string a_sitToStand = "sets_to_stand_idle";
	public static readonly string secondary_a_idle = "secondary_a_idle";
	public static readonly string secondary_b_idle = "secondary_b_idle";
	/// <summary>
	/// Names from a_specialIdle that exist on the Animation component, filled by Awake; it is
	/// static, so one array serves every instance, and the indexes used by PlaySpecialIdle and
	/// StateData refer to it.
	/// </summary>
	private static string[] _specialIdle = (string[]) null;
	/// <summary>
	/// Lower-case key set by SetPrefabName and passed to the database when die events are looked up
	/// in ForceState.
	/// </summary>
	private string prefabName;
	[SerializeField]
	public IgUnitAnimator.State state = IgUnitAnimator.State.Invalid;
	/// <summary>
	/// Speed factor used when the die clip is cross-faded; PlayDead sets it to 1 or to the ally
	/// speed.
	/// </summary>
	private float deathAnimationSpeed = 1f;
	/// <summary>
	/// Right-side weight of the aim blend, 0 fully left and 1 fully right; SelectSideAnimation
	/// treats anything above 0.5 as right.
	/// </summary>
	private float aimRightWeight = 0.0f;
	/// <summary>
	/// Game time until which IsPlayingDead can report true, set 5 seconds after a death starts.
	/// </summary>
	private float deathAnimationTime = 0.0f;
	/// <summary>
	/// Pending cross-fade steps; ProcessQueuedAnimation takes one at a time, and every direct
	/// AnimationCrossFade clears it.
	/// </summary>
	private readonly Queue<IgUnitAnimator.QueueEntry> queue = new Queue<IgUnitAnimator.QueueEntry>();
	/// <summary>
	/// Left halves of running left/right blends; IsFiltered reports their events, and Update drops
	/// states that are no longer enabled.
	/// </summary>
	private readonly List<UnityEngine.AnimationState> filteredEventStates = new List<UnityEngine.AnimationState>();
	/// <summary>
	/// Mixins now playing, null until the first PlayMixin.
	/// </summary>
	private IgUnitAnimator.Mixin[] mixins = (IgUnitAnimator.Mixin[]) null;
	/// <summary>
	/// Game time after which Update tries a special idle; float.MaxValue means none is scheduled
	/// yet.
	/// </summary>
	private float nextSpecialIdleTime = float.MaxValue;
	/// <summary>
	/// Game time when the last started main clip ends; Update holds the next queued step until this
	/// minus that step's fade.
	/// </summary>
	private float animationFinishTime = -1f;
	/// <summary>
	/// State change deferred to the next Update, or Invalid when none is pending.
	/// </summary>
	private IgUnitAnimator.State setState = IgUnitAnimator.State.Invalid;
	/// <summary>
	/// Invoked at the end of ChangeState with the state that was left, not the new one.
	/// </summary>
	public Action<IgUnitAnimator.State> OnChangeState;

	[SerializeField]
	public IgUnitAnimator.AimSide aimSide {
		get;
		private set;
	}

	private void Awake()
	{
		// Builds the list at full size, keeps only names that have a state, then trims; if only
		// the first and third candidates exist, the result holds those two at indexes 0 and 1.
		IgUnitAnimator._specialIdle = new string[IgUnitAnimator.a_specialIdle.Length];
		int index = 0;
		for (int i = 0; i < IgUnitAnimator.a_specialIdle.Length; ++i)
		{
			if (base.animation[IgUnitAnimator.a_specialIdle[i]] != null)
				IgUnitAnimator._specialIdle[index++] = IgUnitAnimator.a_specialIdle[i];
		}
		Array.Resize<string>(ref IgUnitAnimator._specialIdle, index);
	}

	/// <summary>
	/// Returns the clip's name, or defaultName when there is no clip.
	/// </summary>
	private static string GetAnimName(AnimationClip clip, string defaultName)
	{
		return clip != null ? clip.name : defaultName;
	}

	/// <summary>
	/// Takes any values and does nothing with them.
	/// </summary>
	private void Log(params object[] args)
	{
	}

	/// <summary>
	/// Measured in IgApp game time: a 2 s clip at speed 0.5 passes a duration of 4, so starting at
	/// time 10 gives a finish time of 14.
	/// </summary>
	private void UpdateAnimationFinishTime(float duration)
	{
		this.animationFinishTime = IgSingletonMonoBehaviourAuto<IgApp>.i.gameTime + duration;
	}

	/// <summary>
	/// Plays a clip at once on layer 0, with no fade and no mixin restart; a missing clip is
	/// ignored. The finish time uses whatever speed the state already has.
	/// </summary>
	private void AnimationPlayHook(string animation, bool sample)
	{
		this.Log((object) ("Play - " + animation));
		AnimationState animationState = this.animation[animation];
		if (animationState == null)
			return;
		this.SetupCullingType(animation, sample);
		animationState.layer = 0;
		this.animation.Play(animation);
		this.UpdateAnimationFinishTime(animationState.length / animationState.speed);
	}

	/// <summary>
	/// Stops one clip and returns it to layer 0; callers stop a clip before fading into it, so a
	/// clip that is already playing restarts from its beginning.
	/// </summary>
	private void AnimationStopHook(string animation)
	{
		this.Log((object) ("Stop - " + animation));
		AnimationState animationState = this.animation[animation];
		if (animationState == null)
			return;
		animationState.layer = 0;
		this.animation.Stop(animation);
	}

	/// <summary>
	/// Main fading switch: puts the clip on layer 0, sets its speed, cross-fades with StopAll,
	/// records the finish time and restarts mixins, which StopAll also stops.
	/// </summary>
	private void AnimationCrossFadeHook(string animation, float fadeLength, float speedFactor)
	{
		this.Log((object) ("CrossFade - " + animation), (object) fadeLength);
		AnimationState animationState = this.animation[animation];
		if (animationState == null)
			return;
		this.SetupCullingType(animation, false);
		animationState.layer = 0;
		animationState.speed = speedFactor;
		this.animation.CrossFade(animation, fadeLength, PlayMode.StopAll);
		this.UpdateAnimationFinishTime(animationState.length / animationState.speed);
		this.RefreshMixins();
	}

	/// <summary>
	/// True only when both the _right and _left variants exist.
	/// </summary>
	private bool HasAnimationBlendLeftRight(string animation)
	{
		return this.animation[animation + "_right"] != null && this.animation[animation + "_left"] != null;
	}

	/// <summary>
	/// Plays the _right and _left variants together and moves their weights from oldRightWeight to
	/// newRightWeight over fadeLength; it does nothing if either variant is missing or a weight is
	/// negative, so the -1 defaults from the queue are ignored.
	/// </summary>
	private void AnimationBlendLeftRight(string animation, float fadeLength, float oldRightWeight, float newRightWeight)
	{
		string rightName = animation + "_right";
		string leftName = animation + "_left";
		if (this.animation[rightName] == null || this.animation[leftName] == null || ((double) oldRightWeight < 0.0 || (double) newRightWeight < 0.0))
			return;
		this.Log((object) ("Blend - " + animation), (object) fadeLength, (object) " W: ", (object) oldRightWeight, (object) " - ", (object) newRightWeight);
		AnimationState rightState = this.animation[rightName];
		AnimationState leftState = this.animation[leftName];
		float finishDelay;
		// When the right half plays once, both halves go on layer 1 and count as finished when the
		// longer one ends; looping halves stay on layer 0 and count as finished once the fade is
		// done, so queued steps can follow.
		if (rightState.wrapMode == WrapMode.Once)
		{
			rightState.layer = 1;
			leftState.layer = 1;
			finishDelay = Mathf.Max(leftState.length / leftState.speed, rightState.length / rightState.speed);
		}
		else
		{
			rightState.layer = 0;
			leftState.layer = 0;
			finishDelay = fadeLength;
		}
		// IsFiltered reports events from the left half, leaving the right half's events as the
		// unfiltered ones.
		if (!this.filteredEventStates.Contains(leftState))
			this.filteredEventStates.Add(leftState);
		// The cross-fade to the right half stops every other clip; weights and times are then
		// reset so both halves start together from oldRightWeight.
		this.animation.CrossFade(rightName, fadeLength, PlayMode.StopAll);
		rightState.weight = oldRightWeight;
		leftState.weight = 1f - oldRightWeight;
		rightState.time = 0.0f;
		leftState.time = 0.0f;
		// With old 0.2 and new 0.8, the right half moves from 0.2 to 0.8 and the left from 0.8 to
		// 0.2 over fadeLength.
		this.animation.Blend(rightName, newRightWeight, fadeLength);
		this.animation.Blend(leftName, 1f - newRightWeight, fadeLength);
		this.UpdateAnimationFinishTime(finishDelay);
		this.RefreshMixins();
	}

	private void AnimationCrossFade(string animation, float fadeLength)
	{
		this.AnimationCrossFade(animation, fadeLength, 1f, false);
	}

	private void AnimationCrossFade(string animation, float fadeLength, float speedFactor)
	{
		this.AnimationCrossFade(animation, fadeLength, speedFactor, false);
	}

	/// <summary>
	/// Clears the queue first, so a caller that wants a return pose must queue it after this call.
	/// When sided is set and aimSide is Blend, an existing pair is blended at the current weight
	/// with no change; otherwise the variant picked by SelectSideAnimation is used.
	/// </summary>
	private void AnimationCrossFade(string animation, float fadeLength, float speedFactor, bool sided)
	{
		this.queue.Clear();
		string target = animation;
		if (sided)
		{
			if (this.aimSide == IgUnitAnimator.AimSide.Blend && this.HasAnimationBlendLeftRight(animation))
			{
				this.AnimationBlendLeftRight(animation, fadeLength, this.aimRightWeight, this.aimRightWeight);
				return;
			}
			target = this.SelectSideAnimation(animation, this.aimSide, this.aimRightWeight);
		}
		this.AnimationCrossFadeHook(target, fadeLength, speedFactor);
	}

	/// <summary>
	/// In these overloads, -1 weights mark an entry that carries no blend.
	/// </summary>
	private void AnimationCrossFadeQueued(string animation, float fadeLength, IgUnitAnimator.AimSide side)
	{
		this.AnimationCrossFadeQueued(animation, fadeLength, side, -1f, -1f);
	}

	private void AnimationCrossFadeQueued(string animation, float fadeLength, float oldRightWeight, float newRightWeight)
	{
		this.AnimationCrossFadeQueued(animation, fadeLength, IgUnitAnimator.AimSide.None, oldRightWeight, newRightWeight);
	}

	private void AnimationCrossFadeQueued(string animation, float fadeLength)
	{
		this.AnimationCrossFadeQueued(animation, fadeLength, IgUnitAnimator.AimSide.None, -1f, -1f);
	}

	/// <summary>
	/// Appends one step, which waits for ProcessQueuedAnimation; a Blend entry without a start
	/// weight is rejected with an error and not queued.
	/// </summary>
	private void AnimationCrossFadeQueued(string animation, float fadeLength, IgUnitAnimator.AimSide side, float oldRightWeight, float newRightWeight)
	{
		if (side == IgUnitAnimator.AimSide.Blend && (double) oldRightWeight < 0.0)
		{
			UnityEngine.Debug.LogError((object) "Error setup animation blending");
		}
		else
		{
			this.Log((object) "Queued", (object) animation, (object) fadeLength, (object) side, (object) oldRightWeight, (object) newRightWeight);
			this.queue.Enqueue(new IgUnitAnimator.QueueEntry(animation, fadeLength, side, oldRightWeight, newRightWeight));
		}
	}

	/// <summary>
	/// Queues the resting pose for the current state: when aiming, the aim pose at its current side
	/// and weight, with equal start and end weights so nothing sweeps; otherwise idle. Callers
	/// invoke it after their cross-fade, because that cross-fade clears the queue.
	/// </summary>
	private void QueueRestoreIdleAnimation(float fade)
	{
		if (this.state == IgUnitAnimator.State.IdleAim)
			this.AnimationCrossFadeQueued(IgUnitAnimator.a_aim, fade, this.aimSide, this.aimRightWeight, this.aimRightWeight);
		else
			this.AnimationCrossFadeQueued(IgUnitAnimator.a_idle, fade);
	}

	/// <summary>
	/// Maps a skill type to its clip base name, or null for any other type, which HasAnimation
	/// treats as missing.
	/// </summary>
	private string SelectSkillAnimationName(IgSkill.Type type)
	{
		switch (type)
		{
		case IgSkill.Type.Primary:
			return IgUnitAnimator.a_primaryAttack;
		case IgSkill.Type.SecondaryA:
			return IgUnitAnimator.a_secondaryAttack1;
		case IgSkill.Type.SecondaryB:
			return IgUnitAnimator.a_secondaryAttack2;
		case IgSkill.Type.Mortal:
			return IgUnitAnimator.a_mortal;
		default:
			return (string) null;
		}
	}

	/// <summary>
	/// Appends _left or _right to the base name; Blend picks left for weights up to 0.5 and right
	/// above that, so 0.5 gives _left and 0.51 gives _right. If the variant doesn't exist, or side
	/// is None, the base name is returned.
	/// </summary>
	private string SelectSideAnimation(string animation, IgUnitAnimator.AimSide side, float weight)
	{
		string sideName = animation;
		switch (side)
		{
		case IgUnitAnimator.AimSide.Left:
			sideName = animation + "_left";
			break;
		case IgUnitAnimator.AimSide.Right:
			sideName = animation + "_right";
			break;
		case IgUnitAnimator.AimSide.Blend:
			sideName = animation + ((double) weight <= 0.5 ? "_left" : "_right");
			break;
		}
		if ((bool) this.animation[sideName])
			return sideName;
		return animation;
	}

	private bool HasAnimation(string animation)
	{
		return this.HasAnimation(animation, false);
	}

	/// <summary>
	/// When sided is set, a Blend side counts as available if both halves exist; otherwise the name
	/// SelectSideAnimation would play is checked. Returns false for a null name or a missing
	/// Animation component.
	/// </summary>
	private bool HasAnimation(string animation, bool sided)
	{
		if (animation == null)
			return false;
		if (this.animation == (UnityEngine.Object) null)
			return false;
		string name = animation;
		if (sided)
		{
			if (this.aimSide == IgUnitAnimator.AimSide.Blend && this.HasAnimationBlendLeftRight(animation))
				return true;
			name = this.SelectSideAnimation(animation, this.aimSide, this.aimRightWeight);
		}
		return this.animation[name] != null;
	}

	private float AnimationLength(string animation)
	{
		return this.AnimationLength(animation, false);
	}

	/// <summary>
	/// Length in clip seconds, not scaled by speed; for a Blend side with both halves present it is
	/// the longer half, and it is 0 when the name is null or no state is found.
	/// </summary>
	private float AnimationLength(string animation, bool sided)
	{
		if (animation == null)
			return 0f;
		string name = animation;
		if (sided)
		{
			if (this.aimSide == IgUnitAnimator.AimSide.Blend)
			{
				AnimationState rightState = this.animation[animation + "_right"];
				AnimationState leftState = this.animation[animation + "_left"];
				if (rightState != null && leftState != null)
					return Mathf.Max(rightState.length, leftState.length);
			}
			name = this.SelectSideAnimation(animation, this.aimSide, this.aimRightWeight);
		}
		if (this.animation[name] == null)
			return 0f;
		return this.animation[name].length;
	}

	/// <summary>
	/// Queues a sweep of the aim blend and returns its fade, or 0 when neither the old nor the new
	/// side is Blend, or when the aim clip has no left/right pair. The start weight comes from the
	/// old side (Left 0, Right 1) unless that side is Blend, and a hard new side forces the target
	/// to 0 or 1.
	/// </summary>
	private float ChangeAimDirectionQueued(IgUnitAnimator.AimSide newAimSide, float rightWeight)
	{
		if (newAimSide != IgUnitAnimator.AimSide.Blend && this.aimSide != IgUnitAnimator.AimSide.Blend)
			return 0.0f;
		float aimRightWeight = this.aimRightWeight;
		if (this.aimSide != IgUnitAnimator.AimSide.Blend)
			aimRightWeight = this.aimSide == IgUnitAnimator.AimSide.Right ? 1f : 0.0f;
		this.aimRightWeight = rightWeight;
		if (newAimSide != IgUnitAnimator.AimSide.Blend)
			this.aimRightWeight = newAimSide == IgUnitAnimator.AimSide.Right ? 1f : 0.0f;
		// The fade grows with how far the weight moves: with transition clips of 0.8 s and 1.2 s
		// the average is 1 s, so a move from 0 to 1 takes 1.2 s and one from 0.5 to 0.75 takes
		// 0.45 s.
		float transitionLength = 1f;
		if (this.animation["aim_left_to_aim_right"] != null && this.animation["aim_right_to_aim_left"] != null)
			transitionLength = (float) (((double) this.animation["aim_left_to_aim_right"].length + (double) this.animation["aim_right_to_aim_left"].length) * 0.5);
		float fade = Mathf.Abs(aimRightWeight - this.aimRightWeight) * transitionLength + 0.2f;
		if (!this.HasAnimationBlendLeftRight(IgUnitAnimator.a_aim))
			return 0.0f;
		this.aimSide = newAimSide;
		this.AnimationCrossFadeQueued(IgUnitAnimator.a_aim, fade, IgUnitAnimator.AimSide.Blend, aimRightWeight, this.aimRightWeight);
		return fade;
	}

	/// <summary>
	/// Turns the unit toward a direction given as the sine of its angle, negative meaning left, and
	/// returns how long the queued steps take. Only Idle and IdleAim accept it; any other state
	/// returns 0. A deferred state change is cancelled and earlier queued steps are dropped.
	/// </summary>
	public float Aim(float sinAngle, bool blend)
	{
		this.Log((object) "Comand Aim ", (object) sinAngle, (object) blend);
		this.setState = IgUnitAnimator.State.Invalid;
		float duration = 0.0f;
		bool startedAiming = false;
		this.Log((object) "Queue clear");
		this.queue.Clear();
		IgUnitAnimator.AimSide aimSide = (double) sinAngle <= 0.0 ? IgUnitAnimator.AimSide.Left : IgUnitAnimator.AimSide.Right;
		// From Idle, the state becomes IdleAim at once and the hard side is set; idle_to_aim, if
		// present, is queued first and its length is counted.
		if (this.state == IgUnitAnimator.State.Idle)
		{
			this.state = IgUnitAnimator.State.IdleAim;
			this.aimSide = aimSide;
			if (!this.HasAnimation(IgUnitAnimator.a_aim, true))
				return 0.0f;
			startedAiming = true;
			if (this.HasAnimation(IgUnitAnimator.a_idleToAim, true))
			{
				this.AnimationCrossFadeQueued(IgUnitAnimator.a_idleToAim, IgUnitAnimator.runCrossFade, this.aimSide);
				duration += this.AnimationLength(IgUnitAnimator.a_idleToAim, true);
			}
		}
		else if (this.state != IgUnitAnimator.State.IdleAim)
			return 0.0f;
		// Blend applies only while |sinAngle| is under sinMaxAngle. The weight is (sinAngle /
		// sinMaxAngle + 1) / 2, clamped to 0..1, so sinAngle 0 gives 0.5 and 0.483 gives about
		// 0.75.
		if (blend && (double) Mathf.Abs(sinAngle) < (double) IgUnitAnimator.sinMaxAngle)
			aimSide = IgUnitAnimator.AimSide.Blend;
		float blendDuration = this.ChangeAimDirectionQueued(aimSide, Mathf.Clamp01((float) (((double) sinAngle / (double) IgUnitAnimator.sinMaxAngle + 1.0) * 0.5)));
		// A positive fade means the blend sweep was queued; its first step starts now and Update
		// runs the rest.
		if ((double) blendDuration > 0.0)
		{
			this.ProcessQueuedAnimation();
			return duration + blendDuration;
		}
		// Otherwise hard sides apply: a fresh aim queues the aim pose with a 0.2 s fade, and a
		// side flip queues aim_left_to_aim_right or aim_right_to_aim_left and then the aim pose,
		// counting the transition length plus one short fade.
		IgUnitAnimator.AimSide newAimSide = (double) sinAngle <= 0.0 ? IgUnitAnimator.AimSide.Left : IgUnitAnimator.AimSide.Right;
		if (startedAiming)
		{
			this.AnimationCrossFadeQueued(IgUnitAnimator.a_aim, 0.2f, this.aimSide);
			duration += 0.2f;
		}
		else if (this.aimSide != newAimSide)
		{
			string animation = (string) null;
			if (this.aimSide == IgUnitAnimator.AimSide.Left && newAimSide == IgUnitAnimator.AimSide.Right)
				animation = IgUnitAnimator.a_aim + "_left_to_" + IgUnitAnimator.a_aim + "_right";
			else if (this.aimSide == IgUnitAnimator.AimSide.Right && newAimSide == IgUnitAnimator.AimSide.Left)
				animation = IgUnitAnimator.a_aim + "_right_to_" + IgUnitAnimator.a_aim + "_left";
			// aimSide changes even when the transition clip is missing; in that case nothing is
			// queued and no time is added.
			this.aimSide = newAimSide;
			if (this.HasAnimation(animation))
			{
				this.AnimationCrossFadeQueued(animation, IgUnitAnimator.runCrossFade);
				this.AnimationCrossFadeQueued(IgUnitAnimator.a_aim, IgUnitAnimator.runCrossFade, this.aimSide);
				duration += this.AnimationLength(animation) + IgUnitAnimator.runCrossFade;
			}
		}
		// Starts the first queued step at once; later steps wait for Update.
		this.ProcessQueuedAnimation();
		return duration;
	}

	/// <summary>
	/// Jumps straight to a state's end pose with no fade: plays the clip, sets its speed and puts
	/// its time at its length. For Dead, the database's die events, if the database exists, are
	/// sent at once with SendMessage so their handlers run. With sample set the pose is applied
	/// immediately. Clears the queue and any pending state change.
	/// </summary>
	public void ForceState(IgUnitAnimator.State _state, IgUnitAnimator.AimSide _side, bool sample)
	{
		this.Log((object) "Queue clear");
		this.queue.Clear();
		string animation;
		float speed = 1f;
		AnimationEvent[] animationEvents = (AnimationEvent[]) null;
		switch (_state)
		{
		case IgUnitAnimator.State.Idle:
			animation = IgUnitAnimator.a_idle;
			break;
		case IgUnitAnimator.State.IdleSit:
			animation = IgUnitAnimator.a_sit;
			break;
		case IgUnitAnimator.State.IdleAim:
			// The aim weight resets to 0, so a Blend side resolves to the left variant.
			this.aimSide = _side;
			this.aimRightWeight = 0.0f;
			animation = this.SelectSideAnimation(IgUnitAnimator.a_aim, this.aimSide, this.aimRightWeight);
			break;
		case IgUnitAnimator.State.Run:
			animation = IgUnitAnimator.a_run;
			speed = IgSingletonClassic<BrideRiaOptions>.instance.runSpeed;
			break;
		case IgUnitAnimator.State.Dead:
			animation = IgUnitAnimator.a_die;
			if (IgSingletonClassic<IgDatabase>.isInstantiated)
				animationEvents = IgSingletonClassic<IgDatabase>.i.GetAnimationEvents(this.prefabName, IgUnitAnimator.a_die);
			break;
		default:
			return;
		}
		if (this.animation != (UnityEngine.Object) null)
		{
			if (this.animation[animation] != null)
			{
				this.AnimationPlayHook(animation, sample);
				this.animation[animation].speed = speed;
				this.animation[animation].time = this.animation[animation].length;
				if (animationEvents != null)
				{
					foreach (AnimationEvent animationEvent in animationEvents)
						this.SendMessage(animationEvent.functionName, (object) animationEvent);
				}
			}
			if (sample)
				this.animation.Sample();
		}
		this.state = _state;
		this.setState = IgUnitAnimator.State.Invalid;
	}

	/// <summary>
	/// Starts one queued step: unsided entries cross-fade directly, Left and Right play their
	/// variant, and Blend runs AnimationBlendLeftRight when both halves exist or else the variant
	/// chosen by the target weight. Each start updates animationFinishTime, which times the next
	/// step.
	/// </summary>
	private void ProcessQueuedAnimation()
	{
		if (this.queue.Count == 0)
			return;
		IgUnitAnimator.QueueEntry queueEntry = this.queue.Dequeue();
		if (queueEntry.side == IgUnitAnimator.AimSide.None)
		{
			this.AnimationCrossFadeHook(queueEntry.animation, queueEntry.fade, queueEntry.speed);
		}
		else
		{
			switch (queueEntry.side)
			{
			case IgUnitAnimator.AimSide.None:
			case IgUnitAnimator.AimSide.Left:
			case IgUnitAnimator.AimSide.Right:
				this.AnimationCrossFadeHook(this.SelectSideAnimation(queueEntry.animation, queueEntry.side, 0.0f), queueEntry.fade, queueEntry.speed);
				break;
			case IgUnitAnimator.AimSide.Blend:
				if (this.HasAnimationBlendLeftRight(queueEntry.animation))
				{
					this.AnimationBlendLeftRight(queueEntry.animation, queueEntry.fade, queueEntry.oldBlendFactor, queueEntry.newBlendFactor);
					break;
				}
				this.AnimationCrossFadeHook(this.SelectSideAnimation(queueEntry.animation, queueEntry.side, queueEntry.newBlendFactor), queueEntry.fade, queueEntry.speed);
				break;
			}
		}
	}

	private void LogAllPlayingAnimations()
	{
	}

	private void LogPlayingAnimation(string animation)
	{
	}

	/// <summary>
	/// Repeats the lookup for the base name and, when sided, for both variants.
	/// </summary>
	private void LogPlayingAnimation(string animation, bool sided)
	{
		this.LogPlayingAnimation(animation);
		if (!sided)
			return;
		this.LogPlayingAnimation(animation + "_left");
		this.LogPlayingAnimation(animation + "_right");
	}

	/// <summary>
	/// Each frame it drops disabled states from the event filter, applies a deferred state change,
	/// starts queued steps whose time has come, and then handles the special idle timer.
	/// </summary>
	private void Update()
	{
		this.filteredEventStates.RemoveAll((Predicate<UnityEngine.AnimationState>) (s => !s.enabled));
		if (this.setState != IgUnitAnimator.State.Invalid)
		{
			this.ChangeState(this.setState);
			this.setState = IgUnitAnimator.State.Invalid;
		}
		// A step starts when nothing is playing, or once game time reaches the finish time minus
		// the step's own fade, so the fade overlaps the end of the previous clip: a clip ending at
		// 10.0 with a next fade of 0.2 hands over at 9.8. The loop stops at the first step that
		// must wait.
		for (; this.queue.Count != 0; this.ProcessQueuedAnimation())
		{
			IgUnitAnimator.QueueEntry queueEntry = this.queue.Peek();
			if (this.animation.isPlaying && (double) IgSingletonMonoBehaviourAuto<IgApp>.i.gameTime < (double) this.animationFinishTime - (double) queueEntry.fade)
				break;
		}
		// When the timer runs out, a special idle plays only in Idle with the locker clear, and
		// the next one is scheduled after its length; otherwise the timer is just restarted.
		if ((double) IgSingletonMonoBehaviourAuto<IgApp>.i.gameTime > (double) this.nextSpecialIdleTime)
		{
			this.disableSpecialIdle.Cleanup();
			if (this.state == IgUnitAnimator.State.Idle && !(bool) this.disableSpecialIdle)
			{
				float delay = this.PlayRandomSpecialIdle();
				this.ScheduleSpecialIdle(delay);
			}
			else
				this.ScheduleSpecialIdle(0.0f);
		}
		this.LogAllPlayingAnimations();
	}

	/// <summary>
	/// A negative index picks a random special idle. Returns the clip length, or 0 if nothing
	/// played, and pushes the next automatic special idle past it.
	/// </summary>
	public float PlaySpecialIdle(int n)
	{
		float delay = n < 0 ? this.PlayRandomSpecialIdle() : this.PlaySpecialIdleImpl(n);
		this.ScheduleSpecialIdle(delay);
		return delay;
	}

	/// <summary>
	/// Plays any named clip as a special idle; returns -1 when the clip doesn't exist.
	/// </summary>
	public float PlaySpecialIdle(string aname)
	{
		AnimationState animationState = this.animation[aname];
		if (animationState == null)
			return -1f;
		float delay = this.PlaySpecialIdleImpl(aname);
		this.ScheduleSpecialIdle(delay);
		return delay;
	}

	/// <summary>
	/// Returns 0 without playing when no special idle clip exists.
	/// </summary>
	public float PlayRandomSpecialIdle()
	{
		if (IgUnitAnimator._specialIdle.Length > 0)
			return this.PlaySpecialIdleImpl(UnityEngine.Random.Range(0, IgUnitAnimator._specialIdle.Length));
		return 0.0f;
	}

	/// <summary>
	/// True when any known special idle clip is enabled on the component.
	/// </summary>
	public bool IsPlayingSpecialIdle()
	{
		if (this.animation == (UnityEngine.Object) null)
			return false;
		if (IgUnitAnimator._specialIdle == null || IgUnitAnimator._specialIdle.Length == 0)
			return false;
		foreach (string name in IgUnitAnimator._specialIdle)
		{
			if (this.animation[name] != null && this.animation[name].enabled)
				return true;
		}
		return false;
	}

	/// <summary>
	/// The next special idle comes 8 to 15 s after the delay; a 3 s delay at time 20 gives a time
	/// between 31 and 38.
	/// </summary>
	private void ScheduleSpecialIdle(float delay)
	{
		this.nextSpecialIdleTime = IgSingletonMonoBehaviourAuto<IgApp>.i.gameTime + UnityEngine.Random.Range(8f, 15f) + delay;
	}

	/// <summary>
	/// Applies a state change with its animation and does nothing for the same state. The state is
	/// updated and OnChangeState invoked even when the target clip is missing, and for Invalid,
	/// IdleAim and IdleSit only the field changes.
	/// </summary>
	private void ChangeState(IgUnitAnimator.State newState)
	{
		if (newState == this.state)
			return;
		this.Log((object) "ChangeState ", (object) newState);
		switch (newState)
		{
		case IgUnitAnimator.State.Idle:
			if (!this.HasAnimation(IgUnitAnimator.a_idle))
				break;
			this.Log((object) "Queue clear");
			this.queue.Clear();
			// Leaving aim, the blend first sweeps to the nearer hard side (a weight above 0.5 is
			// right), then aim_to_idle for that side and finally idle are queued, and the first
			// step starts right away.
			if (this.state == IgUnitAnimator.State.IdleAim)
			{
				IgUnitAnimator.AimSide newAimSide = (double) this.aimRightWeight > 0.5 ? IgUnitAnimator.AimSide.Right : IgUnitAnimator.AimSide.Left;
				this.ChangeAimDirectionQueued(newAimSide, 0.0f);
				if (this.HasAnimation(IgUnitAnimator.a_aimToIdle, true))
				{
					this.AnimationCrossFadeQueued(IgUnitAnimator.a_aimToIdle, IgUnitAnimator.runCrossFade, this.aimSide);
				}
			}
			this.AnimationCrossFadeQueued(IgUnitAnimator.a_idle, 0.2f);
			this.ProcessQueuedAnimation();
			break;
		case IgUnitAnimator.State.Run:
			if (!this.HasAnimation(IgUnitAnimator.a_run))
				break;
			// Run speed comes from the options singleton, and the fade length is divided by the
			// same speed.
			float runSpeed = IgSingletonClassic<BrideRiaOptions>.instance.runSpeed;
			this.animation[IgUnitAnimator.a_run].speed = runSpeed;
			this.AnimationCrossFade(IgUnitAnimator.a_run, IgUnitAnimator.runCrossFade / runSpeed, runSpeed);
			break;
		case IgUnitAnimator.State.Dead:
			// The 5 s window for IsPlayingDead starts even without a die clip. Stopping die first
			// makes it play again from its start.
			this.deathAnimationTime = IgSingletonMonoBehaviourAuto<IgApp>.i.gameTime + 5f;
			if (!this.HasAnimation(IgUnitAnimator.a_die))
				break;
			this.AnimationStopHook(IgUnitAnimator.a_die);
			this.AnimationCrossFade(IgUnitAnimator.a_die, 0.2f, deathAnimationSpeed);
			break;
		}
		IgUnitAnimator.State state = this.state;
		this.state = newState;
		if (this.OnChangeState == null)
			return;
		this.OnChangeState(state);
	}

	/// <summary>
	/// Deferred: Update performs the change. This leaves aiming untouched and resets the special
	/// idle timer.
	/// </summary>
	public void SwitchToIdle()
	{
		if (this.state == IgUnitAnimator.State.Idle || this.state == IgUnitAnimator.State.IdleAim)
			return;
		this.setState = IgUnitAnimator.State.Idle;
		this.ScheduleSpecialIdle(0.0f);
	}

	/// <summary>
	/// Deferred to the next Update, which fades into run from any other state.
	/// </summary>
	public void SwitchToRun()
	{
		this.setState = IgUnitAnimator.State.Run;
	}

	/// <summary>
	/// Deferred return to idle through the aim-to-idle steps in ChangeState.
	/// </summary>
	public void StopAiming()
	{
		if (this.state != IgUnitAnimator.State.IdleAim)
			return;
		this.setState = IgUnitAnimator.State.Idle;
	}

	/// <summary>
	/// Changes the state alone, with no animation, and cancels any pending change.
	/// </summary>
	public void StopAimingNow()
	{
		if (this.state != IgUnitAnimator.State.IdleAim)
			return;
		this.state = IgUnitAnimator.State.Idle;
		this.setState = IgUnitAnimator.State.Invalid;
	}

	/// <summary>
	/// Plays the skill's attack clip sided, falling back to the unsided use clip, then queues the
	/// resting pose; returns the clip length, or 0 when nothing plays. A pending change to Idle or
	/// IdleAim is applied first, while any other pending change, such as Run, blocks the attack.
	/// </summary>
	public float Attack(IgSkill.Type type)
	{
		this.Log((object) "Command Attack ", (object) type);
		bool sided = true;
		string animation = this.SelectSkillAnimationName(type);
		if (!this.HasAnimation(animation, true))
		{
			animation = IgUnitAnimator.a_use;
			sided = false;
			if (!this.HasAnimation(animation))
				return 0.0f;
		}
		if (this.setState != IgUnitAnimator.State.Invalid)
		{
			if (this.setState != IgUnitAnimator.State.Idle && this.setState != IgUnitAnimator.State.IdleAim)
				return 0.0f;
			this.ChangeState(this.setState);
			this.setState = IgUnitAnimator.State.Invalid;
		}
		if (this.state != IgUnitAnimator.State.Idle && this.state != IgUnitAnimator.State.IdleAim)
			return 0.0f;
		this.AnimationCrossFade(animation, 0.2f, 1f, sided);
		// The duration is the clip length without speed, and the special idle timer is pushed past
		// it.
		float duration = this.AnimationLength(animation, sided);
		this.QueueRestoreIdleAnimation(0.2f);
		this.ScheduleSpecialIdle(duration);
		return duration;
	}

	/// <summary>
	/// Like Attack, but always unsided and without state checks; a pending state change of any kind
	/// is applied first.
	/// </summary>
	public float PlayUse()
	{
		if (this.HasAnimation(IgUnitAnimator.a_use))
		{
			if (this.setState != IgUnitAnimator.State.Invalid)
			{
				this.ChangeState(this.setState);
				this.setState = IgUnitAnimator.State.Invalid;
			}
			this.AnimationCrossFade(IgUnitAnimator.a_use, 0.2f);
			this.QueueRestoreIdleAnimation(0.2f);
			this.ScheduleSpecialIdle(this.AnimationLength(IgUnitAnimator.a_use));
			return this.AnimationLength(IgUnitAnimator.a_use);
		}
		return 0.0f;
	}

	/// <summary>
	/// Out-of-range indexes and missing clips play nothing and return 0; the fade back to the
	/// resting pose is 0.3 s.
	/// </summary>
	private float PlaySpecialIdleImpl(int n)
	{
		float length = 0.0f;
		if (n >= 0 && n < IgUnitAnimator._specialIdle.Length && this.HasAnimation(IgUnitAnimator._specialIdle[n]))
		{
			this.AnimationCrossFade(IgUnitAnimator._specialIdle[n], 0.2f);
			this.QueueRestoreIdleAnimation(0.3f);
			length = this.AnimationLength(IgUnitAnimator._specialIdle[n]);
		}
		return length;
	}

	/// <summary>
	/// Expects the named clip to exist; PlaySpecialIdle(string) checks this before calling.
	/// </summary>
	private float PlaySpecialIdleImpl(string aname)
	{
		float length = 0.0f;
		this.AnimationCrossFade(aname, 0.2f);
		this.QueueRestoreIdleAnimation(0.3f);
		length = this.AnimationLength(aname);
		return length;
	}

	/// <summary>
	/// fast jumps to the die end pose through ForceState; otherwise the die clip fades in at speed
	/// 1 or the ally speed. Either way a pending state change is dropped.
	/// </summary>
	public void PlayDead(bool isAlly, bool fast = false)
	{
		this.setState = IgUnitAnimator.State.Invalid;
		if (fast)
		{
			this.ForceState(IgUnitAnimator.State.Dead, IgUnitAnimator.AimSide.None, false);
		}
		else
		{
			this.deathAnimationSpeed = !isAlly ? 1f : IgUnitAnimator.allyDeathAnimationSpeed;
			this.ChangeState(IgUnitAnimator.State.Dead);
		}
	}

	/// <summary>
	/// True only while die is playing, enabled, short of its end, at a speed above 0.001, and
	/// within the 5 s window set in ChangeState.
	/// </summary>
	public bool IsPlayingDead()
	{
		return this.animation != (UnityEngine.Object) null && this.animation.IsPlaying(IgUnitAnimator.a_die) && this.animation[IgUnitAnimator.a_die] != null && (this.animation[IgUnitAnimator.a_die].enabled && (double) this.animation[IgUnitAnimator.a_die].normalizedTime < 1.0) && (this.animation[IgUnitAnimator.a_die].speed > 0.001f && (double) this.deathAnimationTime >= (double) IgSingletonMonoBehaviourAuto<IgApp>.i.gameTime);
	}

	/// <summary>
	/// Dead units ignore hits. multiple prefers the multiple-hit clip but falls back to the single
	/// one; each clip is stopped before the fade so a repeated hit restarts it, and the resting
	/// pose is queued behind it.
	/// </summary>
	public void PlayHit(bool multiple)
	{
		if (this.state == IgUnitAnimator.State.Dead)
			return;
		string animation = (string) null;
		// An aimed hit is followed by a queued restore of the aim pose, as an unaimed hit is
		// followed by idle.
		if (this.state == IgUnitAnimator.State.IdleAim)
		{
			// If neither aimed hit clip is usable, the ordinary hit clips below are tried.
			if (this.animation[IgUnitAnimator.a_hitAimSingle] != null && !multiple || multiple && this.animation[IgUnitAnimator.a_hitAimMultiple] == null)
				animation = IgUnitAnimator.a_hitAimSingle;
			if (this.animation[IgUnitAnimator.a_hitAimMultiple] != null && multiple)
				animation = IgUnitAnimator.a_hitAimMultiple;
			if (this.HasAnimation(animation))
			{
				this.AnimationStopHook(animation);
				this.AnimationCrossFade(animation, IgUnitAnimator.runCrossFade);
				this.QueueRestoreIdleAnimation(IgUnitAnimator.runCrossFade);
				this.ScheduleSpecialIdle(this.AnimationLength(animation));
				return;
			}
		}
		if (!multiple || this.animation[IgUnitAnimator.a_hitMultiple] == null)
			animation = IgUnitAnimator.a_hitSingle;
		else
			animation = IgUnitAnimator.a_hitMultiple;
		if (!this.HasAnimation(animation))
			return;
		this.AnimationStopHook(animation);
		this.AnimationCrossFade(animation, IgUnitAnimator.runCrossFade);
		this.QueueRestoreIdleAnimation(IgUnitAnimator.runCrossFade);
		this.ScheduleSpecialIdle(this.AnimationLength(animation));
	}

	/// <summary>
	/// Null events and events without a state count as filtered; otherwise only the left halves of
	/// blends are.
	/// </summary>
	public bool IsFiltered(AnimationEvent ev)
	{
		if (ev == null)
			return true;
		if (ev.animationState == null)
			return true;
		return this.filteredEventStates.Contains(ev.animationState);
	}

	/// <summary>
	/// Snapshot for RestoreIdleState: specialIdleId stays -1 with zero times unless the unit is
	/// Idle and has an Animation component. Only the first enabled special idle is recorded.
	/// </summary>
	public IgUnitAnimator.StateData StoreIdleState()
	{
		IgUnitAnimator.StateData stateData = new IgUnitAnimator.StateData();
		stateData.specialIdleId = -1;
		stateData.idleAnimationTime = 0f;
		stateData.specialIdleAnimationTime = 0f;
		stateData.specialIdleAnimationWeight = 0f;
		if (this.state != IgUnitAnimator.State.Idle || !this.animation)
			return stateData;
		for (int index = 0; index < IgUnitAnimator._specialIdle.Length; ++index)
		{
			AnimationState animationState = this.animation[IgUnitAnimator._specialIdle[index]];
			if (!(animationState == null) && animationState.enabled)
			{
				stateData.specialIdleId = index;
				stateData.specialIdleAnimationTime = animationState.time;
				stateData.specialIdleAnimationWeight = animationState.weight;
				break;
			}
		}
		AnimationState idleState = this.animation[IgUnitAnimator.a_idle];
		if (idleState != null && idleState.enabled)
			stateData.idleAnimationTime = idleState.time;
		return stateData;
	}

	/// <summary>
	/// Forces idle, then winds idle back to the stored time with the weight the special idle
	/// doesn't take, so a stored special weight of 0.3 leaves idle at 0.7. A stored special idle
	/// then resumes at its time and fades to full weight, with the return to idle queued.
	/// </summary>
	public void RestoreIdleState(IgUnitAnimator.StateData data)
	{
		this.ForceState(IgUnitAnimator.State.Idle, IgUnitAnimator.AimSide.None, false);
		AnimationState idleState = this.animation[IgUnitAnimator.a_idle];
		if (idleState != null && idleState.enabled)
		{
			idleState.time = data.idleAnimationTime;
			idleState.weight = 1f - data.specialIdleAnimationWeight;
		}
		// specialIdleId indexes _specialIdle, so it is only valid against the same list it was
		// stored with.
		if (data.specialIdleId < 0 || !this.HasAnimation(IgUnitAnimator._specialIdle[data.specialIdleId]))
			return;
		AnimationState specialIdleState = this.animation[IgUnitAnimator._specialIdle[data.specialIdleId]];
		if (specialIdleState != null)
		{
			specialIdleState.time = data.specialIdleAnimationTime;
			specialIdleState.weight = data.specialIdleAnimationWeight;
		}
		this.AnimationCrossFadeHook(IgUnitAnimator._specialIdle[data.specialIdleId], 0.2f, 1f);
		this.QueueRestoreIdleAnimation(0.3f);
	}

	/// <summary>
	/// Records name, weight, time, wrap mode and layer of every clip now playing, main clips and
	/// mixins alike.
	/// </summary>
	public IgUnitAnimator.StoreData[] StoreCurrentAnimations()
	{
		IgUnitAnimator.StoreData[] result = new IgUnitAnimator.StoreData[0];
		foreach (AnimationState animationState in this.animation)
		{
			if (this.animation.IsPlaying(animationState.name))
			{
				IgUtils.ArrayAppend<IgUnitAnimator.StoreData>(ref result, new IgUnitAnimator.StoreData()
				{
					name = animationState.name,
					weight = animationState.weight,
					time = animationState.time,
					wrapMode = animationState.wrapMode,
					layer = animationState.layer
				});
			}
		}
		return result;
	}

	/// <summary>
	/// Stops everything, then reapplies each record and plays it; every stored name must still have
	/// a state on this component.
	/// </summary>
	public void RestoreCurrentAnimations(IgUnitAnimator.StoreData[] data)
	{
		this.animation.Stop();
		foreach (IgUnitAnimator.StoreData storeData in data)
		{
			AnimationState animationState = this.animation[storeData.name];
			animationState.weight = storeData.weight;
			animationState.time = storeData.time;
			animationState.wrapMode = storeData.wrapMode;
			animationState.layer = storeData.layer;
			this.animation.Play(animationState.name);
		}
	}

	/// <summary>
	/// Does nothing without an Animation component.
	/// </summary>
	public void StopAllAnimations()
	{
		if (!((UnityEngine.Object) this.animation != (UnityEngine.Object) null))
			return;
		this.animation.Stop();
	}

	/// <summary>
	/// Idle and special idle clips, unless sampled, use renderer-based culling so they can pause
	/// while unseen; every other clip, and any sampled one, always animates.
	/// </summary>
	private void SetupCullingType(string _animation, bool sample)
	{
		if ((_animation == IgUnitAnimator.a_idle || Array.IndexOf<string>(IgUnitAnimator._specialIdle, _animation) != -1) && !sample)
			this.animation.cullingType = AnimationCullingType.BasedOnRenderers;
		else
			this.animation.cullingType = AnimationCullingType.AlwaysAnimate;
		this.animation.enabled = false;
		this.animation.enabled = true;
	}

	/// <summary>
	/// Adds this component to the locker, which stops automatic special idles in Update.
	/// </summary>
	public void DisableSpecialIdles()
	{
		this.disableSpecialIdle += (object) this;
	}

	/// <summary>
	/// Plays a clip over the main animation on the lowest free layer from MixinsLayer, optionally
	/// limited to the transform named xform and its children. The layer scan moves upward: with
	/// mixins on 2 and 3 the new one takes 4, and once 2 is freed the next one takes 2. A mixin
	/// with the same name is stopped first.
	/// </summary>
	public void PlayMixin(string anim, string xform, float weight, WrapMode wrap)
	{
		this.StopMixin(anim);
		AnimationState animationState = this.animation[anim];
		if (animationState == null)
		{
			UnityEngine.Debug.LogWarning((object) ("IgUnitAnimator.PlayMixin : can't find animation \"" + anim + "\""));
		}
		else
		{
			int layer = IgUnitAnimator.MixinsLayer;
			if (this.mixins != null)
			{
				for (; Array.Find<IgUnitAnimator.Mixin>(this.mixins, (Predicate<IgUnitAnimator.Mixin>) (x => x.layer == layer)) != null; ++layer)
					;
			}
			animationState.weight = weight;
			animationState.layer = layer;
			animationState.wrapMode = wrap;
			if (!string.IsNullOrEmpty(xform))
			{
				Transform transform = (Transform) null;
				this.gameObject.FindRecursively((IgUtils.FindAction) (o =>
				{
					if (!(o.name == xform))
						return false;
					transform = o.transform;
					return true;
				}));
				if (transform != (UnityEngine.Object) null)
					animationState.AddMixingTransform(transform);
				else
				{
					UnityEngine.Debug.LogWarning((object) ("IgUnitAnimator.PlayMixin : can't find transform \"" + xform + "\""));
					// Clearing xform leaves the record with no transform, so StopMixin won't
					// search for one.
					xform = null;
				}
			}
			UnityEngine.Debug.Log((object) ("IgUnitAnimator.PlayMixin( anim=" + anim + ", xform=" + xform + ", weight=" + (object) weight + ", wrap=" + (object) wrap + " )"));
			IgUtils.ArrayAppend<IgUnitAnimator.Mixin>(ref this.mixins, new IgUnitAnimator.Mixin()
			{
				animation = anim,
				layer = layer,
				xform = xform
			});
			this.animation.Play(animationState.name);
		}
	}

	/// <summary>
	/// Stops a mixin found by name, removes its transform limit and drops it from the list; unknown
	/// names do nothing.
	/// </summary>
	public void StopMixin(string anim)
	{
		IgUnitAnimator.Mixin mixin = this.mixins == null ? (IgUnitAnimator.Mixin) null : Array.Find<IgUnitAnimator.Mixin>(this.mixins, (Predicate<IgUnitAnimator.Mixin>) (x => x.animation == anim));
		if (mixin == null)
			return;
		this.animation.Stop(mixin.animation);
		AnimationState animationState = this.animation[mixin.animation];
		if (animationState != null && !string.IsNullOrEmpty(mixin.xform))
		{
			Transform transform = (Transform) null;
			this.gameObject.FindRecursively((IgUtils.FindAction) (o =>
			{
				if (!(o.name == mixin.xform))
					return false;
				transform = o.transform;
				return true;
			}));
			if (transform != (UnityEngine.Object) null)
				animationState.RemoveMixingTransform(transform);
		}
		IgUtils.ArrayRemove<IgUnitAnimator.Mixin>(ref this.mixins, mixin);
	}

	/// <summary>
	/// Restarts every recorded mixin; it runs after main cross-fades, whose StopAll mode stops
	/// them.
	/// </summary>
	private void RefreshMixins()
	{
		if (this.mixins == null)
			return;
		foreach (IgUnitAnimator.Mixin mixin in this.mixins)
		{
			AnimationState animationState = this.animation[mixin.animation];
			if (animationState != null)
			{
				this.animation.Play(animationState.name);
				UnityEngine.Debug.Log((object) ("RefreshMixin \"" + animationState.name + "\""));
			}
		}
	}

	/// <summary>
	/// Sits the unit and returns the stand-to-sit length. immediately jumps to the sit pose and
	/// samples it. From Idle the state becomes IdleSit at once, and stand_idle_to_sets, if present,
	/// is queued before sets_idle; already sitting returns 0; other states only queue the sit clip.
	/// The queued steps begin in a later Update.
	/// </summary>
	public float Sit(bool immediately)
	{
		if (!this.HasAnimation(IgUnitAnimator.a_sit))
			return 0.0f;
		if (immediately)
		{
			this.ForceState(IgUnitAnimator.State.IdleSit, IgUnitAnimator.AimSide.None, true);
			return 0.0f;
		}
		float duration = 0.0f;
		this.Log((object) "Queue clear");
		this.queue.Clear();
		if (this.state == IgUnitAnimator.State.Idle)
		{
			this.setState = IgUnitAnimator.State.Invalid;
			this.state = IgUnitAnimator.State.IdleSit;
			if (this.HasAnimation(IgUnitAnimator.a_standToSit))
			{
				this.AnimationCrossFadeQueued(IgUnitAnimator.a_standToSit, IgUnitAnimator.runCrossFade);
				duration = this.AnimationLength(IgUnitAnimator.a_standToSit);
			}
		}
		else if (this.state == IgUnitAnimator.State.IdleSit)
			return 0.0f;
		this.AnimationCrossFadeQueued(IgUnitAnimator.a_sit, IgUnitAnimator.runCrossFade);
		return duration;
	}

	/// <summary>
	/// Mirror of Sit: from IdleSit the state becomes Idle at once, and sets_to_stand_idle, if
	/// present, is queued before idle; already Idle returns 0; any other state only queues idle.
	/// There is no clip check here.
	/// </summary>
	public float Stand()
	{
		float duration = 0.0f;
		this.Log((object) "Queue clear");
		this.queue.Clear();
		if (this.state == IgUnitAnimator.State.IdleSit)
		{
			this.setState = IgUnitAnimator.State.Invalid;
			this.state = IgUnitAnimator.State.Idle;
			if (this.HasAnimation(IgUnitAnimator.a_sitToStand))
			{
				this.AnimationCrossFadeQueued(IgUnitAnimator.a_sitToStand, IgUnitAnimator.runCrossFade);
				duration = this.AnimationLength(IgUnitAnimator.a_sitToStand);
			}
		}
		else if (this.state == IgUnitAnimator.State.Idle)
			return 0.0f;
		this.AnimationCrossFadeQueued(IgUnitAnimator.a_idle, IgUnitAnimator.runCrossFade);
		return duration;
	}

	/// <summary>
	/// Lower-cases the name before it is used as the database key.
	/// </summary>
	public void SetPrefabName(string n)
	{
		this.prefabName = n.ToLower();
	}

	/// <summary>
	/// Invalid is the initial state and, in setState, means no change is pending.
	/// </summary>
	public enum State
	{
		Invalid,
		Idle,
		IdleAim,
		IdleSit,
		Run,
		Dead,
	}

	/// <summary>
	/// None selects the base clip, Left and Right select a variant, and Blend plays both weighted.
	/// </summary>
	public enum AimSide
	{
		None,
		Left,
		Right,
		Blend,
	}

	/// <summary>
	/// One pending cross-fade; the blend factors are right weights, and -1 marks an entry with no
	/// blend.
	/// </summary>
	private struct QueueEntry
	{
		public string animation;
		public IgUnitAnimator.AimSide side;
		public float oldBlendFactor;
		public float newBlendFactor;
		/// <summary>
		/// Fade length, which is also how early Update starts this step before the current clip
		/// ends.
		/// </summary>
		public float fade;
		/// <summary>
		/// Both constructors set 1, so queued steps play at normal speed.
		/// </summary>
		public float speed;

		public QueueEntry(string animation, float fade)
		{
			this.animation = animation;
			this.fade = fade;
			this.side = IgUnitAnimator.AimSide.None;
			this.oldBlendFactor = 0.0f;
			this.newBlendFactor = 0.0f;
			this.speed = 1f;
		}

		public QueueEntry(string animation, float fade, IgUnitAnimator.AimSide side, float oldBlendFactor, float newBlendFactor)
		{
			this.animation = animation;
			this.fade = fade;
			this.side = side;
			this.oldBlendFactor = oldBlendFactor;
			this.newBlendFactor = newBlendFactor;
			this.speed = 1f;
		}
	}

	/// <summary>
	/// One playing clip as captured by StoreCurrentAnimations.
	/// </summary>
	public struct StoreData
	{
		public string name;
		public float weight;
		public float time;
		public int layer;
		public WrapMode wrapMode;
	}

	/// <summary>
	/// Idle snapshot from StoreIdleState; specialIdleId indexes _specialIdle, or is -1 for none.
	/// </summary>
	public struct StateData
	{
		public int specialIdleId;
		public float idleAnimationTime;
		public float specialIdleAnimationTime;
		public float specialIdleAnimationWeight;
	}

	/// <summary>
	/// One active mixin: its clip, the layer it holds, and the transform name it is limited to,
	/// null or empty for none.
	/// </summary>
	public class Mixin
	{
		public string animation;
		public int layer;
		public string xform;
	}
}
