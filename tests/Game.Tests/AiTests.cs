using UnityEngine;
using Xunit;

public class AiTests
{
	// Gun: 3 damage, range 2, 4 AP a shot. Units: 20 AP, 5 a step.
	static IgDatabase.Stat Stat(string id, IgUnit.Class clas, int health)
	{
		var stat = CombatScene.Stat(id, health, 0, 20, 5, CombatScene.Skill(id + "_gun", IgDatabase.Skill.Target.Enemy, "target_damage", "3", "range", "2", "use_cost", "4"));
		stat.clas = clas;
		return stat;
	}

	/// <summary>
	/// An 8x5 field in combat with the heroes (Team1) and the enemies (Team2, in the row and columns given), the AI set up
	/// as BrideRia's PreInitMission does (IgAi.OnStart) on the difficulty given.
	/// </summary>
	static IgUnit[] Field(IgMissionDifficulty difficulty, IgCoord hero, int enemyRow, IgDatabase.Stat[] enemies, params int[] enemyCols)
	{
		return Field(difficulty, new[] { hero }, enemyRow, enemies, enemyCols);
	}

	static IgUnit[] Field(IgMissionDifficulty difficulty, IgCoord[] heroes, int enemyRow, IgDatabase.Stat[] enemies, params int[] enemyCols)
	{
		IgUnit.units = new IgUnit[0];
		var stats = new System.Collections.Generic.List<IgDatabase.Stat>(enemies) { Stat("hero", IgUnit.Class.Assault, 10) };
		var skills = stats.ConvertAll(s => s.primary_skill).ToArray();
		CombatScene.Database(skills, stats.ToArray());
		var mission = CombatScene.Build(8, 5);
		mission.SetMissionParameters(new IgMissionParameters { difficulty = difficulty });
		CombatScene.Camera();
		// The scene's overlays (range meshes, outlines), idle here: their Start loads art.
		new GameObject("SceneUI").AddComponent<IgSceneUI>().enabled = false;
		new GameObject("Outline").AddComponent<IgCameraOutline>();
		var units = new IgUnit[heroes.Length + enemyCols.Length];
		for (int i = 0; i < heroes.Length; i++)
			units[i] = CombatScene.Unit("hero", IgUnit.Side.Team1, heroes[i].row, heroes[i].col);
		for (int i = 0; i < enemyCols.Length; i++)
			units[heroes.Length + i] = CombatScene.Unit(enemies[i].id, IgUnit.Side.Team2, enemyRow, enemyCols[i]);
		// The bodies' resources as IgUnitResources.Create leaves them, less the models.
		foreach (var u in units)
		{
			u.resources = u.animator.gameObject.AddComponent<IgUnitResources>();
			var slots = typeof(IgUnitResources).GetField("skillsResources", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
			slots.SetValue(u.resources, System.Array.CreateInstance(slots.FieldType.GetElementType(), 3));
		}
		// In combat, the HUD hidden by the mission since the player ended the turn (its widgets need art prefabs).
		GameWorld.Set(mission, "<gameState>k__BackingField", BrideRiaState.COMBAT);
		foreach (string hud in new[] { "unitActionsDisabled", "unitArrowsDisabled" })
			((IgLocker)GameWorld.Get(mission.CombatUI, hud)).Lock(mission);
		var ai = new GameObject("Ai").AddComponent<IgAi>();
		ai.enableAi = true;
		ai.OnStart();
		return units;
	}

	static void StartEnemyTurn()
	{
		IgCombat.i.NextTurn();
		BrideRia.i.StartTurn();
	}

	[Fact]
	public void EnemyTurn_AiWalksItsUnitIntoRangeShootsTwiceAndHandsTheTurnBack()
	{
		using (new GameWorld())
		{
			var units = Field(IgMissionDifficulty.NORMAL, new IgCoord(0, 4), 4, new[] { Stat("bad", IgUnit.Class.Assault, 10) }, 4);
			StartEnemyTurn();
			Assert.True(GameWorld.Frames(() => IgCombat.i.side == IgUnit.Side.Team1, 3000));
			Assert.Equal(1, IgCombat.i.turn);
			// Two steps (10 AP) to range 2, then two shots of 3 (8 AP).
			Assert.Equal(new IgCoord(2, 4), units[1].coord);
			Assert.Equal(4, units[0].health);
		}
	}

	// Two heroes in reach: one armoured (the gun can't hurt it) with its AP spent, one bare. Easy shoots at the one
	// with the fewest AP left, Normal at the one with the least armour.
	[Theory]
	[InlineData(IgMissionDifficulty.EASY, false)]
	[InlineData(IgMissionDifficulty.NORMAL, true)]
	public void TargetPriority_DecidesWhichHeroTheEnemyShoots(IgMissionDifficulty difficulty, bool unarmouredShot)
	{
		using (new GameWorld())
		{
			var units = Field(difficulty, new[] { new IgCoord(0, 1), new IgCoord(0, 3) }, 4, new[] { Stat("bad", IgUnit.Class.Assault, 10) }, 2);
			units[1].stateArmor = 1;
			units[1].SetupActionPoints(0);
			StartEnemyTurn();
			Assert.True(GameWorld.Frames(() => IgCombat.i.side == IgUnit.Side.Team1, 3000));
			Assert.Equal(unarmouredShot, units[0].health < 10);
			// Below the 10 AP its two steps leave: it fired, at whichever hero.
			Assert.True(units[2].ap < 10);
		}
	}

	// Unit ids follow creation order (the machine gunner first); Normal orders by class (scout 1, machine
	// gun 4000), Hard adds the health (the scout's 5000), lower difficulties keep the ids.
	[Theory]
	[InlineData(IgMissionDifficulty.EASY, "mg")]
	[InlineData(IgMissionDifficulty.NORMAL, "scout")]
	[InlineData(IgMissionDifficulty.HARD, "mg")]
	public void TurnPriority_DecidesWhichEnemyActsFirst(IgMissionDifficulty difficulty, string first)
	{
		using (new GameWorld())
		{
			var enemies = new[] { Stat("mg", IgUnit.Class.Machinegun, 10), Stat("scout", IgUnit.Class.Scout, 5000) };
			Field(difficulty, new IgCoord(0, 2), 4, enemies, 1, 3);
			StartEnemyTurn();
			Assert.True(GameWorld.Frames(() => IgCombat.i.activeAlly != null, 300));
			Assert.Equal(first, IgCombat.i.activeAlly.statId);
		}
	}

	// Sight is 10 x 0.5 until alerted, so 5 cells; a wall of opaque cells across row 2 hides the hero.
	[Theory]
	[InlineData(4, false, true)]
	[InlineData(4, true, false)]
	[InlineData(6, false, false)]
	public void Perception_EnemySeesTheHeroOnlyInRangeAndInTheOpen(int enemyRow, bool wall, bool seen)
	{
		using (new GameWorld())
		{
			var units = Field(IgMissionDifficulty.NORMAL, new IgCoord(0, 2), enemyRow, new[] { Stat("bad", IgUnit.Class.Assault, 10) }, 2);
			var grid = IgGrid.i;
			if (wall)
			{
				for (int c = 0; c < 5; c++)
					grid.SetCellType(grid.FindCellIndexById(IgCoord.Pack(2, c)), IgGrid.Cell.Type.NotWalkableOpaque);
				// As BrideRia.Awake builds them from the level's cells.
				BrideRia.i.graph.BuildMovementGraph(grid);
				BrideRia.i.visibility.BuildVisibilityGraph(grid);
			}
			StartEnemyTurn();
			Assert.True(GameWorld.Frames(() => IgCombat.i.side == IgUnit.Side.Team1, 3000));
			Assert.Equal(seen, IgAi.i.GetEnemiesThatSeeUnit(units[0]) != null);
			Assert.Equal(seen ? 4 : 10, units[0].health);
		}
	}
}
