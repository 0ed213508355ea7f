/*
 * Declares path building for one unit, with every method returning IgCombat.PathDetails. Overloads
 * differ in the target: a position, a cell index, a position within a distance, another unit, or a
 * firing position against a target. Two delegates let callers pass per-unit rules: IgnoreRule
 * returns a bool and StopRule returns an int.
 */
using LORROTEC.FendeTia.AI.Units.Core;
using UnityEngine;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai
{
    public delegate bool IgnoreRule( IUnit unit );
    public delegate int StopRule( IUnit unit );
    
    [SaveGameSerializeInterface]
    public interface IPathBuilder 
    {
        IgCombat.PathDetails BuildPath(IUnit unit, Vector3 destination);
        IgCombat.PathDetails BuildPathSimple(IUnit unit, Vector3 destination);
        
        IgCombat.PathDetails BuildPath(IUnit unit, Vector3 destination, IUnit[] ignoreUnits);
       
        IgCombat.PathDetails BuildPath(IUnit unit, Vector3 destination, IUnit[] allUnits, IgnoreRule irule, StopRule srule);

        IgCombat.PathDetails BuildPath(IUnit unit, int cellDestination, IUnit[] allUnits, IgnoreRule irule, StopRule srule);


        IgCombat.PathDetails BuildPathAt(IUnit unit, Vector3 destination, float distance);
        
        IgCombat.PathDetails BuildPathToUnit(IUnit unit, IUnit target);

        IgCombat.PathDetails BuildPathToFirePosition(IUnit unit, IUnit target);
    }
}
