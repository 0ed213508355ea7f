/*
 * Declares the save-serialized unit view used across the AI namespaces, grouped into regions.
 * These cover identity and placement, current and maximum stats with status checks, and the link
 * back to the IgUnit. They also cover actions such as path following, looking, range checks,
 * attacks and skill use, combat costs and ranges, and a few settable AI fields.
 */
using System;
using LORROTEC.FendeTia.AI.Units.Core;
using UnityEngine;
using LORROTEC.FendeTia.AI.Units.Skills;
using LORROTEC.FendeTia.Ai.Units;
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.Ai.Units.Covers;
using LORROTEC.FendeTia.Shared.Graphics;

namespace LORROTEC.FendeTia.AI.Units
{
    [SaveGameSerializeInterface]
    public interface IUnit 
    {
        #region Common Params

        int Id { get; }
        Vector3 Position { get; }
        IgCoord Coord { get; }
        float Angle { get; }

        #endregion // Common Params

        #region Common State
        
        int Ap { get; }
        int MaxAp { get; }
        int Hp { get; }
        int MaxHp { get; }
        int Armor {get;}
        int MaxArmor { get; }
        
        bool IsDead { get; }
        bool IsBurning();
        bool IsInPanic();
        bool IsInSmoke();
        bool IgnoreSmoke();
        #endregion // Common State
        
        #region Common LinksToUnity
        IgUnit IgUnit { get; }
        #endregion // Common LinksToUnity

        #region Common Methods
        void Activate();
        bool IsBusy();
       
        /// <summary>
        /// Takes the PathDetails type that IPathBuilder returns; InterruptFollowPath is its
        /// counterpart.
        /// </summary>
        bool TryToFollowPath(IgCombat.PathDetails pathDetails);
        void InterruptFollowPath();
        void LookAt( Vector3 pos);
        bool CheckNoObstacles(IUnit otherUnit);
        bool CheckInVisibilityRange(IUnit otherUnit);
        bool CheckInAudibilityRange(IUnit otherUnit);
        bool CheckInAttackRange(IUnit otherUnit);
        bool CanAttackNow(IUnit target);
        bool CanAttackFromHere(IUnit target);
        /// <summary>
        /// The three TryAttack overloads aim a skill type at a unit, at one grid coord, or at
        /// several coords.
        /// </summary>
        bool TryAttack(IUnit target, IgSkill.Type skillType);
        bool TryAttack(IgCoord pos, IgSkill.Type skillType);
        bool TryAttack(IgCoord[] positions, IgSkill.Type skillType);
        bool TryUseSkill(IgSkill skill, bool setupCamera);
        /// <summary>
        /// Custom zones are read and written per skill, keyed by the skill id string.
        /// </summary>
        IgZone GetSkillCustomZone(string skillId);
        void SetSkillCustomZone(string skillId, IgZone zone);
        void DrawGizmos();
        #endregion //Common methods

        #region Common Params

        IgUnit.Side Side { get; }
        string PrimaryAttackName { get; }
        IgUnit.Class UnitClass { get; }
        string StatId { get; }
        int MoveCost { get; }
        int MovementDistanceAvailable { get; }
        int PrimaryAttackCost { get; }
        int SecondaryACost { get; }
        int SecondaryBCost { get; }
        int PrimaryAttackRange { get; }
        int TurnAttackRange { get; }
        float VisibilityRange { get; }
        float AudibilityRange { get; }
        BehaviourType BehaviourType { get; }
        #endregion //Common params

        #region AI External Params
        /// <summary>
        /// DummyMode is read-only, while AttackUnit can be set from outside.
        /// </summary>
        bool DummyMode { get; }
        IgUnit AttackUnit { get; set; }
        #endregion // AI External Params

        #region AI Internal Params
        /// <summary>
        /// Squad is a name string, matching the string keys that ISquadCollection and IAiApi use.
        /// </summary>
        string Squad { get; }
        
        /// <summary>
        /// These three, together with AttackUnit, are the only settable members, so perception
        /// state, route and destination points can be replaced.
        /// </summary>
        PerceptionState PerceptionState {get;set;}
        IgPatrolRoute Route { get; set; }
        IgDestinationPoints DestinationPoints { get; set; }

        #endregion // AI Internal Params

    }
}
