/*
 * Contract returning cover positions for one unit, given the enemies it knows of.
 */
using System.Collections.Generic;
using UnityEngine;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai
{
    public interface ICoverFinder
    {
        IEnumerable<Vector3> FindCoverages(IUnit unitFor, IEnumerable<IUnit> knownEnemies);
    }
}
