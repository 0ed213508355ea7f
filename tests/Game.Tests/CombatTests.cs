using System.Linq;
using UnityEngine;
using Xunit;

public class CombatTests
{
	// Damage 2*min(3,5) = 6: min and max bind tighter than * and /.
	static IgDatabase.Skill Gun()
	{
		return CombatScene.Skill("gun", IgDatabase.Skill.Target.Enemy, "target_damage", "2*3<5", "range", "5", "use_cost", "4", "pierce", "1");
	}

	// A 5x5 field, the hero (20 AP, 5 a step) at (0,0) and an armoured enemy at (4,4).
	static IgUnit[] Field(int heroAp)
	{
		IgUnit.units = new IgUnit[0];
		var gun = Gun();
		CombatScene.Database(new[] { gun }, CombatScene.Stat("hero", 10, 0, heroAp, 5, gun), CombatScene.Stat("bad", 10, 2, 20, 5, gun));
		CombatScene.Build(5, 5);
		return new[] { CombatScene.Unit("hero", IgUnit.Side.Team1, 0, 0), CombatScene.Unit("bad", IgUnit.Side.Team2, 4, 4) };
	}

	// A player turn. The sniper (20 AP, 5 a step) and an enemy, spawned from their markers, in combat; a tap and a
	// double tap on a cell four steps away, in the enemy's sight, send the sniper there for all its AP; then the
	// turn passes to the enemy and back.
	[Fact]
	public void PlayerTurn_ATapSendsTheUnitToTheCellInTheEnemysSightPayingApAndTheTurnPassesToTheEnemy()
	{
		using (new GameWorld())
		{
			SpawnedField(new IgCoord(0, 0), new IgCoord(7, 0));
			var hero = IgUnit.units.Single(u => u.side == IgUnit.Side.Team1);
			var enemy = IgUnit.units.Single(u => u.side == IgUnit.Side.Team2);
			Assert.True(hero == IgCombat.i.activeAlly);
			TapTwice(4, 0);
			Assert.True(hero.taskQueue.FindByType<IgAiTaskFaceTo>() == hero.taskQueue.CurrentTask);
			Assert.True(GameWorld.Frames(() => hero.taskQueue.IsEmpty, 600));
			Assert.Equal(new IgCoord(4, 0), hero.coord);
			Assert.Equal(0, hero.ap);
			Assert.NotNull(IgAi.i.GetEnemiesThatSeeUnit(hero));

			IgCombat.i.NextTurn();
			Assert.Equal(IgUnit.Side.Team2, IgCombat.i.side);
			Assert.Equal(0, IgCombat.i.turn);
			Assert.Equal(20, enemy.ap);
			IgCombat.i.NextTurn();
			Assert.Equal(1, IgCombat.i.turn);
			Assert.Equal(20, hero.ap);
		}
	}

	// A tap on the head of an enemy that stands, as the camera sees it, in front of another enemy targets the
	// front one, whose body the ray meets first.
	[Fact]
	public void PlayerTurn_ATapOnAnEnemyInFrontOfAnotherTargetsTheFrontOne()
	{
		using (new GameWorld())
		{
			var level = SpawnedLevel(new IgCoord(0, 0), new IgCoord(3, 1));
			Marker(false, "bad", new IgCoord(2, 2));
			// The units' bodies as the model gives them: a capsule two units tall.
			((GameObject)Resources.Load("Prefabs/Body")).AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
			level.Begin(IgMissionDifficulty.NORMAL);
			GameWorld.Frames(() => IgInput.i.IsEnabled, 60);
			var front = IgUnit.units.Single(u => u.coord == new IgCoord(3, 1));
			var point = BrideRia.i.mainCamera.WorldToScreenPoint(front.position + Vector3.up * 1.75f);
			((System.Action<Vector2>)GameWorld.Get(IgInput.i, "onTap"))(point);
			Assert.True(front == IgCombat.i.targetEnemy);
		}
	}

	// A team with its first place empty and two player markers: the two units whose places have no marker of
	// their own are spawned on the two markers, one each.
	[Fact]
	public void TeamUnitsWithoutTheirOwnMarkerTakeOneFreeMarkerEach()
	{
		using (new GameWorld())
		{
			var m = SpawnedLevel(new IgCoord(0, 0), new IgCoord(7, 0));
			Marker(true, "CHA_Sniper_1", new IgCoord(0, 2));
			IgMissionLoader.Parameters.team = new[] { null, new IgUnitDesc { statId = "CHA_Sniper_1" }, new IgUnitDesc { statId = "CHA_Sniper_1" } };
			m.Begin(IgMissionDifficulty.NORMAL);
			var cells = IgUnit.units.Where(u => u.side == IgUnit.Side.Team1).Select(u => u.coord.col).OrderBy(c => c);
			Assert.Equal(new[] { 0, 2 }, cells);
		}
	}

	/// <summary>Two taps on the cell, as IgInput raises them: a tap, then a double tap.</summary>
	internal static void TapTwice(int row, int col)
	{
		var point = BrideRia.i.mainCamera.WorldToScreenPoint(IgGrid.i.CalcCellCenter(row, col));
		((System.Action<Vector2>)GameWorld.Get(IgInput.i, "onTap"))(point);
		((System.Action<Vector2>)GameWorld.Get(IgInput.i, "onDoubleTap"))(point);
	}

	/// <summary>
	/// An 8x5 level with a player marker for the team's sniper and an enemy marker, run through the mission's start
	/// (the units spawned from the template, the AI on) to the player's first turn.
	/// </summary>
	static void SpawnedField(IgCoord heroCell, IgCoord enemyCell)
	{
		SpawnedLevel(heroCell, enemyCell).Begin(IgMissionDifficulty.NORMAL);
		// The turn is set up when it takes input.
		GameWorld.Frames(() => IgInput.i.IsEnabled, 60);
	}

	/// <summary>That level as its scene holds it, before the mission starts.</summary>
	internal static MissionScene SpawnedLevel(IgCoord heroCell, IgCoord enemyCell)
	{
		// The level's cells, from which BrideRia.Awake builds its graphs.
		var grid = new GameObject("Grid").AddComponent<IgGrid>();
		grid.Init(1f);
		for (int r = 0; r < 8; r++)
			for (int c = 0; c < 5; c++)
				grid.AddCellAt(r, c);
		var m = new MissionScene();
		// The scene's overlays (range meshes, outlines), idle here: their Start loads art.
		new GameObject("SceneUI").AddComponent<IgSceneUI>().enabled = false;
		new GameObject("Outline").AddComponent<IgCameraOutline>();
		IgCamera.i.gameObject.tag = "MainCamera";
		IgAi.i.enableAi = true;
		var db = IgSingletonClassic<IgDatabase>.i;
		var gun = Gun();
		var stats = new[] { CombatScene.Stat("CHA_Sniper_1", 10, 0, 20, 5, gun), CombatScene.Stat("bad", 10, 0, 20, 5, gun) };
		// The sniper's other skills and the skills' upgrade tables, which the mission's statistics read.
		stats[0].secondary_skill_a = CombatScene.Skill("a", IgDatabase.Skill.Target.Enemy);
		stats[0].secondary_skill_b = CombatScene.Skill("b", IgDatabase.Skill.Target.Enemy);
		GameWorld.Set(db, "stats", db.Stats().Where(s => s.id != "CHA_Sniper_1").Concat(stats).ToArray());
		GameWorld.Set(db, "skills", new[] { gun, stats[0].secondary_skill_a, stats[0].secondary_skill_b });
		GameWorld.Set(db, "secondaryUpgrades", new[] { "gun", "a", "b" }.Select(id => new IgDatabase.SecondaryUpgrade { skillId = id, skillupgrades = new System.Collections.Generic.List<IgDatabase.SecondaryUpgrade.Content>() }).ToList());
		Template(m, stats);
		IgMissionLoader.Parameters.team = new[] { new IgUnitDesc { statId = "CHA_Sniper_1" } };
		Marker(true, "CHA_Sniper_1", heroCell);
		Marker(false, "bad", enemyCell);
		return m;
	}

	// The unit template, its body and GUI anchor, and the HUD's effect signs, as the editor's assets hold them;
	// the stats' resources name them.
	static void Template(MissionScene m, params IgDatabase.Stat[] stats)
	{
		foreach (var stat in stats)
			stat.resources = new IgDatabase.Stat.Resources { ammunition = new[] { null, null, null, "body" }, step_sounds = new string[0], die_sounds = new string[0], gui_anchor = "Prefabs/Anchor" };
		GameWorld.Set(IgSingletonClassic<IgDatabase>.i, "ammunitionSources", new[] { new IgDatabase.AmmunitionSource { id = "body", prefabs = new[] { "Prefabs/Body" } } });
		Asset("Prefabs/CHA_Template", typeof(StoreInformation), typeof(IgUnit));
		Asset("Prefabs/Body", typeof(Animation));
		Asset("Prefabs/Anchor");
		m.ui.UnitEffectSigns = Asset(null, typeof(IgUnitEffectSignsUI)).GetComponent<IgUnitEffectSignsUI>();
	}

	static void Marker(bool player, string statId, IgCoord cell)
	{
		var go = new GameObject(statId);
		go.SetActive(false);
		go.transform.position = IgGrid.i.CalcCellCenter(cell.row, cell.col);
		go.AddComponent<StoreInformation>();
		var spawn = go.AddComponent<IgSpawn>();
		spawn.player = player;
		spawn.statId = statId;
		spawn.statIdVariants = new string[0];
		go.SetActive(true);
	}

	[Theory]
	[InlineData(20, 4)]
	[InlineData(12, 2)]
	[InlineData(4, 0)]
	public void BuildPath_StepsAreLimitedByApOverMoveCost(int ap, int steps)
	{
		using (new GameWorld())
		{
			var hero = Field(ap)[0];
			var path = new IgCombat.PathDetails();
			IgCombat.i.BuildPath(hero, IgGrid.i.FindCellIndexById(IgCoord.Pack(0, 4)), path);
			Assert.Equal(steps, path.stepsAvailable);
		}
	}

	[Fact]
	public void FindPath_GoesAroundUnwalkableCellsAndFailsWhenWalledIn()
	{
		using (new GameWorld())
		{
			Field(20);
			var grid = IgGrid.i;
			// A wall across column 2 with a gap in row 4.
			for (int r = 0; r < 4; r++)
				grid.SetCellType(grid.FindCellIndexById(IgCoord.Pack(r, 2)), IgGrid.Cell.Type.NotWalkableOpaque);
			var graph = new IgGraph();
			graph.BuildMovementGraph(grid);
			int[] path, cost;
			Assert.True(graph.FindPath(grid.CalcCellCenter(0, 0), grid.CalcCellCenter(0, 4), out path, out cost));
			Assert.Equal(13, path.Length);
			Assert.Equal(new IgCoord(4, 2), graph[path[6]].coord);
			grid.SetCellType(grid.FindCellIndexById(IgCoord.Pack(4, 2)), IgGrid.Cell.Type.NotWalkableOpaque);
			graph.BuildMovementGraph(grid);
			Assert.False(graph.FindPath(grid.CalcCellCenter(0, 0), grid.CalcCellCenter(0, 4), out path, out cost));
		}
	}

	[Fact]
	public void CalcDamage_ArmourTakesThePierceAndShieldsHealthUntilGoneOrIgnored()
	{
		using (new GameWorld())
		{
			var units = Field(20);
			var skill = units[0].parms.primary;
			int damage, armor;
			IgCombat.i.CalcDamage(skill, units[1], false, out damage, out armor);
			Assert.Equal(0, damage);
			Assert.Equal(-1, armor);
			IgCombat.i.CalcDamage(skill, units[0], false, out damage, out armor);
			Assert.Equal(-6, damage);
			Assert.Equal(0, armor);
			skill.raw.ignore_armor = true;
			IgUnitParams.UpdateSkill(skill);
			IgCombat.i.CalcDamage(skill, units[1], false, out damage, out armor);
			Assert.Equal(-6, damage);
			Assert.Equal(-1, armor);
		}
	}

	// The mission spawns the enemies of every level; the difficulty picked on the loading screen removes those above it.
	[Fact]
	public void SetDifficulty_RemovesEnemiesSpawnedOnlyForHarderLevels()
	{
		using (new GameWorld())
		{
			// The loading screen the mission came in under, its difficulty buttons calling their handlers by name.
			IgLoadingUI loading = ((GameObject)Object.Instantiate(Program.LoadingUIPrefab())).GetComponent<IgLoadingUI>();
			var m = new MissionScene();
			m.Unit(10, 10);
			var db = IgSingletonClassic<IgDatabase>.i;
			var bad = CombatScene.Stat("bad", 10, 0, 6, 1, null);
			GameWorld.Set(db, "stats", db.Stats().Concat(new[] { bad }).ToArray());
			Template(m, bad);
			foreach (var d in new[] { IgMissionDifficulty.EASY, IgMissionDifficulty.NORMAL, IgMissionDifficulty.HARD })
			{
				var go = new GameObject(d.ToString());
				go.SetActive(false);
				go.AddComponent<StoreInformation>();
				var spawn = go.AddComponent<IgSpawn>();
				spawn.player = false;
				spawn.statId = "bad";
				spawn.difficulty = d;
				spawn.statIdVariants = new string[0];
				go.SetActive(true);
			}
			// The mission's start-up spawns the enemies and offers the difficulties.
			Assert.True(GameWorld.Frames(() => loading.difficulty.prevMode == UIPanelManager.SHOW_MODE.BringInForward && !loading.difficulty.IsTransitioning, 60));
			Assert.Equal(new[] { "HARD", "NORMAL", "EASY" }, IgUnit.units.Select(u => u.name));
			var hard = IgUnit.units[0];

			MissionScene.Tap(loading.diffBtns[(int)(IgMissionDifficultyIndex)IgMissionDifficulty.NORMAL]);
			Assert.True(GameWorld.Frames(() => m.game.gameState == BrideRiaState.COMBAT, 120));
			Assert.Equal(new[] { "NORMAL", "EASY" }, IgUnit.units.Select(u => u.name));
			Assert.True(hard == null);
		}
	}

	internal static GameObject Asset(string resourcesPath, params System.Type[] components)
	{
		var go = new GameObject(resourcesPath ?? "asset");
		go.SetActive(false);
		foreach (var c in components)
			go.AddComponent(c);
		return Engine.Prefab(go, resourcesPath);
	}

	[Theory]
	[InlineData("1+2*3", 7f)]
	[InlineData("8/4-1", 1f)]
	[InlineData("1+2<5", 3f)]
	[InlineData("2*3>1", 6f)]
	[InlineData("min(4, 2) + max(1, 3)", 5f)]
	[InlineData("ceil(1.2) + floor(1.8)", 3f)]
	[InlineData("-2 + 5", 3f)]
	public void Expression_OperatorsAndFunctions(string text, float value)
	{
		Assert.Equal(value, IgExpression.Parse(text).Evaluate(null));
	}

	[Fact]
	public void Expression_VariablesAreAskedForAndUnparsableTextIsZero()
	{
		var e = IgExpression.Parse("level*2+base");
		Assert.Equal(11f, e.Evaluate(v => v == "level" ? 3f : 5f));
		Assert.Equal(13f, e.Add(IgExpression.Parse("2")).Evaluate(v => v == "level" ? 3f : 5f));
		Assert.Same(IgExpression.zero, IgExpression.Parse("2+*"));
	}
}
