/*
 * Save-serialized contract for one unit's awareness, attached through the write-only Unit setter.
 * It exposes known targets, a NewEnemySpotted event, a settable TargetsChanged flag, and priority
 * target selection that can also output a firing coord. Suspicious points are added with an int
 * time, and beacons are queried separately. OnNewTurn, OnRemoveUnit, EscalateState, SetVisible and
 * Update are the calls that change its state.
 */
using System;
using System.Collections.Generic;

using LORROTEC.FendeTia.AI.Units;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Units
{
    [SaveGameSerialize]
    public interface IPerception
    {
        event Action<IUnit> NewEnemySpotted;

        IUnit Unit { set; }
        bool HasAnyTarget();
        IEnumerable< IUnit > GetKnownTargets();
        IUnit GetNearestKnownTarget(out IgCoord inval);
        IUnit GetPriorityKnownTarget( out IgCoord firepos ,  IEnumerable< IUnit > targets );
        IUnit GetPriorityKnownTarget( out IgCoord firepos ,  IEnumerable< IUnit > targets , bool wasChanged);
        IUnit GetPriorityKnownTarget( );
        
        bool TargetsChanged { get; set; }

        IEnumerable<Vector3> GetSuspiciousPoints();
        bool HasAnySuspiciousPoint();
        void AddSuspiciousPoint(Vector3 point, int time);
        Vector3 GetNearestSuspiciousPoint();

        Vector3 GetBeacon();
        bool HasBeacon();
        bool IsControlledByBeacon();

        void OnNewTurn();
        void OnRemoveUnit(IUnit removedUnit);

        bool EnemyJustAdded(IUnit enemyUnit);
        bool SetVisible(IUnit enemyUnit);
        void EscalateState( PerceptionState state );
        void Update();

        void DrawGizmos();
    }
}
