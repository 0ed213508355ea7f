/*
 * Drives the camera's zoom along an AnimationCurve over a duration, starting from the current
 * zoom. The constructors set the curve, the duration and a factor that maps elapsed time to curve
 * time. OnStart overwrites the first key with the current zoom, and OnExecute clamps elapsed time,
 * evaluates the curve and finishes at the duration.
 */
using UnityEngine;

/// <summary>
/// グローバルカメラのズームアップ・ダウン
/// </summary>
public class IgCameraZoomFn : IgCameraTask
{
	AnimationCurve zoomFn;
	float duration;
	float time;
	float timeFactor = 1f;

	/// <summary>
	/// 時間はAnimationCurveから決定される
	/// </summary>
	/// <param name="zoomFn">値関数</param>
	public IgCameraZoomFn(AnimationCurve zoomFn)
	{
		this.zoomFn = zoomFn;
		this.duration = (zoomFn.length > 0) ? zoomFn.keys[zoomFn.keys.Length - 1].time : 0f;
	}

	/// <summary>
	/// 時間を指定する
	/// </summary>
	/// <param name="zoomFn">値関数</param>
	/// <param name="duration">遷移時間</param>
	public IgCameraZoomFn(AnimationCurve zoomFn, float duration)
	{
		this.zoomFn = zoomFn;
		this.duration = duration;
		if (this.duration > 0f)
		{
			float zoomDuration = (zoomFn.length > 0) ? zoomFn.keys[zoomFn.keys.Length - 1].time : 0f;
			// A curve ending at 2s with a duration of 4 gives a factor of 0.5, so elapsed time 4
			// samples curve time 2.
			timeFactor = zoomDuration / duration;
		}
	}

	/// <summary>
	/// ズーム値の配列から値関数と遷移時間を生成する
	/// </summary>
	/// <param name="vals">ズーム値の配列</param>
	/// <param name="duration">遷移時間</param>
	public IgCameraZoomFn(float[] vals, float duration)
	{
		this.duration = duration;
		// Key 0 stays free for the starting zoom set in OnStart, so vals {a, b} over 2s place keys
		// at 0, 1 and 2.
		var keys = new Keyframe[vals.Length + 1];
		float interval = this.duration / vals.Length;
		keys[0].time = 0f;
		for (int i = 0, k = 1; i < vals.Length; i++, k++)
		{
			keys[k].time = interval * k;
			keys[k].value = vals[i];
		}
		zoomFn = new AnimationCurve(keys);
		for (int i = 0; i < zoomFn.length; i++)
		{
			zoomFn.SmoothTangents(i, 0.5f);
		}
		timeFactor = 1f;
	}

	public override void OnStart()
	{
		if (zoomFn.keys.Length > 0)
		{
			// 開始時のキーフレームの値を、現在のズーム値に置換する
			zoomFn.MoveKey(0, new Keyframe { time = zoomFn[0].time, value = camera.state.zoom });
		}
	}

	public override void OnExecute(float dt)
	{
		// 今回の更新分の時間を加算
		time = Mathf.Clamp(time + dt, 0f, duration);

		// 値関数を評価して、カメラ距離を変化させる
		camera.state.zoom = zoomFn.Evaluate(time * timeFactor);

		// 時間が経ったら終わり
		if (time >= duration)
		{
			Finish();
		}
	}
}
