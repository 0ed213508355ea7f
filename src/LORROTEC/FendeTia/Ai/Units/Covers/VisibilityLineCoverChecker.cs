/*
 * Treats a position as cover when no listed enemy both has that grid cell within its primary
 * attack range and has a clear visibility line to it. With no enemies, any position counts as
 * cover.
 */
using System.Collections.Generic;
using LORROTEC.FendeTia.AI.Units;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Units.Covers
{
	[SaveGameSerialize]
	public class VisibilityLineCoverChecker : ICoverChecker
	{
		#region Methods
		
		public bool IsCover(Vector3 pos, IEnumerable<IUnit> enemies)
		{
			var visibility = IgSingletonMonoBehaviour<BrideRia>.instance.visibility;
			var nextCoord = IgSingletonMonoBehaviour<IgGrid>.instance.RemapToCoord(pos);
			foreach (var enemy in enemies)
			{
				var enemyCoord = enemy.Coord;
				// The range test comes first, so the line check only runs for enemies that could
				// reach the cell.
				if (enemyCoord.IsCoordInRange(nextCoord, enemy.PrimaryAttackRange)
				    && visibility.CheckLine(enemy.Coord, nextCoord))
					return false;
			}
			return true;
		}
		
		#endregion
	}
}
