/// <summary>
/// チャレンジ用の例外クラス
/// </summary>
public class IgChallengeException : System.Exception
{
	/// <summary>
	/// 指定したチャレンジタイプをメッセージに持つ。
	/// </summary>
	/// <param name="type">例外を起こしたチャレンジタイプ</param>
	public IgChallengeException(string type) : base(type)
	{
	}
}
