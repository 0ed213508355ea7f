using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

// The engine and the game keep their state in statics, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Test helper: a fresh engine loop with its own persistentDataPath, and the game's singletons cleared,
/// so that no saved value or live object leaks from one test into another.
/// </summary>
public sealed class GameWorld : IDisposable
{
	/// <summary>The units a new profile equips (IgPlayerProfile.InitInventory): the database must hold their stats.</summary>
	public static readonly string[] firstProfileUnits = { "CHA_Assault_1", "CHA_Machinegun_1", "CHA_Sniper_1", "CHA_Scout_1", "CHA_Grenade_1" };

	public readonly string dataPath;

	public GameWorld()
	{
		Engine.Reset();
		ResetSingletons();
		dataPath = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
		Engine.persistentDataPath = dataPath;
		// The tests' world has no network: nothing is sent from a test unless it says otherwise.
		Engine.networkReachable = false;
	}

	/// <summary>Ends the loop and starts it again on the same data folder, as a restart of the game would.</summary>
	public void Restart()
	{
		Engine.Reset();
		ResetSingletons();
		Engine.persistentDataPath = dataPath;
	}

	public void Dispose()
	{
		Engine.Reset();
		ResetSingletons();
		try { Directory.Delete(dataPath, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
	}

	/// <summary>Clears the game's static state: every singleton's instance, the mission's parameters, the unit list, the event achievements' flag, the hints' dialog lock.</summary>
	public static void ResetSingletons()
	{
		SetStatic(typeof(IgMissionLoader), "parameters", null);
		IgUnit.units = new IgUnit[0];
		SetStatic(typeof(IgAchievements.IgEventAchievement), "flag", false);
		SetStatic(typeof(IgGuideDialog), "lockedDialog", 0);
		SetStatic(typeof(IgGuideDialog), "needUnlock", false);
		foreach (Type type in typeof(IgApp).Assembly.GetTypes())
		{
			for (Type t = type.BaseType; t != null; t = t.BaseType)
			{
				if (!t.IsGenericType || t.ContainsGenericParameters)
					continue;
				Type def = t.GetGenericTypeDefinition();
				if (def == typeof(IgSingletonClassic<>) || def == typeof(IgSingletonMonoBehaviourAuto<>) || def == typeof(IgSingletonMonoBehaviour<>))
				{
					foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
						if (!f.IsInitOnly && !f.IsLiteral)
							f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
				}
			}
		}
	}

	/// <summary>
	/// Runs frames until the condition holds; unlike Engine.RunUntil it goes on past the licence gate's quit,
	/// which comes as soon as something creates IgApp.
	/// </summary>
	public static bool Frames(Func<bool> condition, int max)
	{
		for (int n = 0; n < max && !condition(); n++)
			Engine.Frame();
		return condition();
	}

	public static void Frames(int n)
	{
		for (int i = 0; i < n; i++)
			Engine.Frame();
	}

	/// <summary>
	/// An IgDatabase made without reading Data/Gamedata.json (which is encrypted and signed, and not shipped):
	/// the test fills in the records it needs with Set, and the game finds it through IgSingletonClassic.
	/// </summary>
	public static IgDatabase Database()
	{
		IgDatabase db = (IgDatabase)RuntimeHelpers.GetUninitializedObject(typeof(IgDatabase));
		foreach (FieldInfo f in typeof(IgDatabase).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
		{
			if (f.FieldType.IsArray)
				f.SetValue(db, Array.CreateInstance(f.FieldType.GetElementType(), 0));
			else if (!f.FieldType.IsValueType && f.FieldType.GetConstructor(Type.EmptyTypes) != null && f.FieldType != typeof(string))
				f.SetValue(db, Activator.CreateInstance(f.FieldType));
		}
		SetStatic(typeof(IgSingletonClassic<IgDatabase>), "_instance", db);
		return db;
	}

	public static void Set(object target, string field, object value)
	{
		Type t = target.GetType();
		FieldInfo f = null;
		for (; f == null && t != null; t = t.BaseType)
			f = t.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
		f.SetValue(target, value);
	}

	public static object Get(object target, string field)
	{
		Type t = target.GetType();
		FieldInfo f = null;
		for (; f == null && t != null; t = t.BaseType)
			f = t.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
		return f.GetValue(target);
	}

	public static void SetStatic(Type type, string field, object value)
	{
		type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).SetValue(null, value);
	}
}
