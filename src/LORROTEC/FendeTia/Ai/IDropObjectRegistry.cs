/*
 * Contract exposing beacon positions as a sequence of Vector3 points.
 */
using System.Collections.Generic;
using LORROTEC.FendeTia.AI.Units;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai
{
    public interface IDropObjectRegistry
    {
        IEnumerable<Vector3> GetBeacons();
    }
}
