/*
 * Contract testing whether a position counts as cover against the given enemies.
 */
using System.Collections.Generic;
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Services;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Units.Covers
{
    public interface ICoverChecker
    {
        bool IsCover(Vector3 pos, IEnumerable<IUnit> enemies);
    }
}
