using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

#if ENABLE_LOG
using Log = IgDebug;
#endif

/// <summary>
/// チャレンジャーの条件を管理するクラス
/// </summary>
[SaveGameSerialize]
public sealed class IgChallenge
{
	private Type type;

	private string _id;
	public string id
	{
		get { return _id; }
		private set { _id = value; }
	}

	public int score { get; private set; }

	public bool typicallity { get; private set; }

	public int condition { get; private set; }

	public int group { get; private set; }

	public IgDatabase.AmmunitionPack installedPack;

	public static IgChallenge Create(Hashtable desc)
	{
		string ctype = ((string)desc["type"]).ToUpper();

		// 指定したチャレンジャークラスが存在しなかった場合は例外を投げる
		Type type = typeof(IgChallenges).GetNestedType(ctype);
		if (type == null || type.IsSubclassOf(typeof(IgChallengeCode)) == false)
		{
			throw new IgChallengeException(ctype);
		}

		IgChallenge challenge = new IgChallenge();
		challenge.type = type;
		challenge.id = desc["id"].ToString();
		challenge.score = IgUtils.ParseInt(desc["score"].ToString());
		challenge.condition = IgUtils.ParseInt(desc["condition"].ToString());
		challenge.typicallity = IgUtils.ParseBool(desc["typicality"].ToString());
		challenge.group = IgUtils.ParseInt(desc["group"].ToString());
		string ammoPack = desc["installed_pack"] as string;
		if (!string.IsNullOrEmpty(ammoPack))
		{
			try
			{
				challenge.installedPack = (IgDatabase.AmmunitionPack)Enum.Parse(typeof(IgDatabase.AmmunitionPack), ammoPack, true);
			}
			catch (Exception ex)
			{
				Debug.LogError(ex.Message);
			}
		}

		if (challenge.condition <= 0)
		{
			challenge.condition = 1;
		}

		return challenge;
	}

	public IgChallengeCode CreateCode()
	{
		IgChallengeCode code = Activator.CreateInstance(type) as IgChallengeCode;
		if (code == null)
		{
			throw new IgChallengeException(type.ToString());
		}
		return code;
	}

	/// <summary>
	/// 利用可能かどうか
	/// </summary>
	public bool IsAvailable()
	{
		try
		{
			if (IgSingletonClassic<IgPlayerProfile>.i.IsAmmunitionPackInstalled(installedPack) == false)
			{
				return false;
			}

			return CreateCode().isAvailable(group);
		}
		catch (IgChallengeException ex)
		{
			Debug.LogWarning(ex);
			return false;
		}
	}
}
