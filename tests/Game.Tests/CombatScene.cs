using System.Reflection;
using UnityEngine;

/// <summary>
/// Test helper: the smallest combat scene that the editor would build for a mission (an IgGrid of walkable
/// cells, IgCombat, BrideRia with its CombatUI child), and database records for the units placed on it.
/// </summary>
public static class CombatScene
{
	/// <summary>A skill record whose expressions are all zero except the ones given (name, text pairs).</summary>
	public static IgDatabase.Skill Skill(string id, IgDatabase.Skill.Target target, params string[] exprs)
	{
		var skill = new IgDatabase.Skill { id = id, target = target, weapon = IgSkill.Weapon.Gun };
		foreach (FieldInfo f in typeof(IgDatabase.Skill).GetFields())
			if (f.FieldType == typeof(IgExpression) && f.GetValue(skill) == null)
				f.SetValue(skill, IgExpression.zero);
		for (int i = 0; i < exprs.Length; i += 2)
			typeof(IgDatabase.Skill).GetField(exprs[i]).SetValue(skill, IgExpression.Parse(exprs[i + 1]));
		return skill;
	}

	public static IgDatabase.Stat Stat(string id, int health, int armor, int ap, int moveCost, IgDatabase.Skill primary)
	{
		return new IgDatabase.Stat
		{
			id = id, clas = IgUnit.Class.Assault, health = health, armor = armor, ap = ap, move_cost = moveCost,
			primary_skill = primary, move_speed = 4f, rotation_speed = 360f, skills = new IgDatabase.Skill[0],
			visibility_range = new float[] { 10f, 10f, 10f, 10f },
			resources = new IgDatabase.Stat.Resources { ammunition = new string[0] },
		};
	}

	/// <summary>The database with the given records, and the five stats the profile's first-run inventory names.</summary>
	public static IgDatabase Database(IgDatabase.Skill[] skills, params IgDatabase.Stat[] stats)
	{
		var db = GameWorld.Database();
		var all = new System.Collections.Generic.List<IgDatabase.Stat>(stats);
		foreach (string id in GameWorld.firstProfileUnits)
			all.Add(Stat(id, 10, 0, 6, 1, null));
		GameWorld.Set(db, "stats", all.ToArray());
		GameWorld.Set(db, "skills", skills);
		return db;
	}

	/// <summary>A rows x cols grid of walkable cells (cell size 1) and the mission objects on it.</summary>
	public static BrideRia Build(int rows, int cols)
	{
		var grid = new GameObject("Grid").AddComponent<IgGrid>();
		grid.Init(1f);
		for (int r = 0; r < rows; r++)
			for (int c = 0; c < cols; c++)
				grid.AddCellAt(r, c);
		new GameObject("Combat").AddComponent<IgCombat>();
		var root = new GameObject("Mission");
		root.AddComponent<StoreInformation>();
		var ui = new GameObject("CombatUI");
		ui.transform.parent = root.transform;
		var combatUI = ui.AddComponent<IgCombatUI>();
		var mission = root.AddComponent<BrideRia>();
		// Their Start runs the mission's start-up and the HUD's prefabs, which these tests do without.
		combatUI.enabled = false;
		mission.enabled = false;
		return mission;
	}

	/// <summary>The scene's input and its camera with IgCamera, the parameters as the editor's defaults give them.</summary>
	public static IgCamera Camera()
	{
		new GameObject("Input").AddComponent<IgInput>();
		var go = new GameObject("Camera");
		go.SetActive(false);
		go.AddComponent<UnityEngine.Camera>();
		var cam = go.AddComponent<IgCamera>();
		cam.common = new IgCamera.CommonParams();
		cam.motion = new IgCamera.MotionParams();
		cam.focus = new IgCamera.FocusParams();
		cam.userControl = new IgCamera.UserControlParams();
		go.SetActive(true);
		return cam;
	}

	/// <summary>
	/// A unit of the stat in the cell, started as IgUnit.OnStart starts it (parameters, health, AP), less the
	/// model, the animations' clips and the UI widgets, which need art prefabs: its body carries a bare animator.
	/// </summary>
	public static IgUnit Unit(string statId, IgUnit.Side side, int row, int col)
	{
		var unit = new GameObject(statId).AddComponent<IgUnit>();
		var desc = new IgUnitDesc { statId = statId, ammunitions = new string[0] };
		desc.ResizeItems();
		unit.Init(desc, side, IgGrid.instance.CalcCellCenter(row, col), 0f, statId + row + col);
		unit.UpdateParams();
		unit.SetupPosition(unit.position);
		unit.OnDefaultStart();
		var body = new GameObject("body");
		body.transform.parent = unit.transform;
		body.AddComponent<Animation>();
		unit.animator = body.AddComponent<IgUnitAnimator>();
		return unit;
	}
}
