/*
 * Base for challenge condition checks, with an UntilMissionComplete check that reports 1 when a
 * mission is won and Fail otherwise.
 */
using UnityEngine;

/// <summary>
/// チャレンジ条件判定用のスーパークラス・インターフェースのようなもの
/// </summary>
[SaveGameSerialize]
public abstract class IgChallengeCode
{
	/// <summary>
	/// Fail and Reset sit at the int extremes, away from ordinary results such as the 1 returned on
	/// victory.
	/// </summary>
	public static readonly int Fail = int.MaxValue;
	public static readonly int Reset = int.MinValue;

	protected IgChallengeCode()
	{
	}

	/// <summary>
	/// このコードが利用可能かどうかを取得する。
	/// 利用可能でない場合、そのイベント以降イベントは呼び出されない。
	/// </summary>
	/// <returns>利用可能かどうか</returns>
	public virtual bool isAvailable(int group)
	{
		return true;
	}
}

/// <summary>
/// ミッション完了まで継続する条件判定
/// </summary>
public class IgChallengeUntilMissionComplete : IgChallengeCode
{
	public IgChallengeUntilMissionComplete()
	{
	}

	/// <summary>
	/// ミッション完了
	/// </summary>
	public int OnGameEvent(BrideRiaEvent.MissionEnd evnt)
	{
		return evnt.victory ? 1 : Fail;
	}
}
