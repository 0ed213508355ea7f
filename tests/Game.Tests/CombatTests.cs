using System.Collections;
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

	[Fact]
	public void PlayerTurn_UnitFollowsFoundPathPayingApAndTheTurnPassesToTheEnemy()
	{
		using (new GameWorld())
		{
			var units = Field(20);
			var hero = units[0];
			var path = new IgCombat.PathDetails();
			Assert.True(IgCombat.i.BuildPath(hero, IgGrid.i.FindCellIndexById(IgCoord.Pack(0, 4)), path));
			Assert.Equal(5, path.path.Length);
			IgCombat.FollowPath(hero, path);
			Assert.True(hero.taskQueue.FindByType<IgAiTaskFaceTo>() == hero.taskQueue.CurrentTask);
			Assert.True(GameWorld.Frames(() => hero.taskQueue.IsEmpty, 600));
			Assert.Equal(new IgCoord(0, 4), hero.coord);
			Assert.Equal(0, hero.ap);

			IgCombat.i.NextTurn();
			Assert.Equal(IgUnit.Side.Team2, IgCombat.i.side);
			Assert.Equal(0, IgCombat.i.turn);
			Assert.Equal(20, units[1].ap);
			IgCombat.i.NextTurn();
			Assert.Equal(1, IgCombat.i.turn);
			Assert.Equal(20, hero.ap);
		}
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

	[Fact]
	public void SetDifficulty_RemovesEnemiesSpawnedOnlyForHarderLevels()
	{
		using (new GameWorld())
		{
			var units = Field(20);
			var hard = CombatScene.Unit("bad", IgUnit.Side.Team2, 3, 3);
			// The record SpawnEnemies keeps of what it spawned for each level.
			var list = (IList)GameWorld.Get(IgCombat.i, "spawnedEnemies");
			var type = list.GetType().GetGenericArguments()[0];
			list.Add(Spawned(type, units[1], IgMissionDifficulty.EASY));
			list.Add(Spawned(type, hard, IgMissionDifficulty.HARD));
			IgCombat.i.SetDifficulty(IgMissionDifficulty.NORMAL);
			Assert.Equal(new[] { units[0], units[1] }, IgUnit.units);
			Assert.True(hard == null);
		}
	}

	static object Spawned(System.Type type, IgUnit unit, IgMissionDifficulty difficulty)
	{
		object e = System.Activator.CreateInstance(type);
		type.GetField("enemy").SetValue(e, unit);
		type.GetField("difficulty").SetValue(e, difficulty);
		return e;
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
