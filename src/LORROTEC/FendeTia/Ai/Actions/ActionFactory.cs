/*
 * Builds the AI action objects (attacks, skill use, burial, turning, movement, camera focus and
 * action groups) and returns each one behind the IAiAction interface. The service locator passed
 * to Init is kept, and every movement, follow and fire-position creator uses it to fetch an
 * IPathBuilder at the moment of the call. Init therefore has to run before any of those creators
 * is used. The attack, skill, burial, look, camera, follow-path and group creators never touch the
 * locator.
 */
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Services;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Actions
{
    public class ActionFactory : IInitializableService
    {
        /// <summary>
        /// Stays null until Init runs; every creator that needs a path builder reads it on each
        /// call.
        /// </summary>
        private IServiceLocator _locator;
 
        public ActionFactory()
        {
        }

        /// <summary>
        /// Must be called before any creator that passes an IPathBuilder to its action.
        /// </summary>
        public void Init(IServiceLocator locator)
        {
            this._locator = locator;
        }



        public IAiAction CreateAttackTargetAction(IUnit unit, IUnit target, IgSkill.Type skilType)
        {
            return new AttackTargetAction(unit, target, skilType);
        }

        /// <summary>
        /// Same as the single-coordinate attack below, with the skill type fixed to
        /// IgSkill.Type.Primary.
        /// </summary>
        public IAiAction CreatePrimaryAttackAction(IUnit unit, IgCoord target)
        {
            return new AttackLocationAction(unit, target, IgSkill.Type.Primary);
        }

        public IAiAction CreateAttackAction(IUnit unit, IgCoord target, IgSkill.Type skillType)
        {
            return new AttackLocationAction(unit, target, skillType);
        }

        /// <summary>
        /// An array of coordinates gives an area attack, while a single coordinate gives a location
        /// attack.
        /// </summary>
        public IAiAction CreateAttackAction(IUnit unit, IgCoord[] targets, IgSkill.Type skillType)
        {
            return new AttackAreaAction(unit, targets, skillType);
        }

        public IAiAction CreateUseSkillAction(IUnit unit, IgSkill skill)
        {
            return new UseSkillAction(unit, skill);
        }

        public IAiAction CreateBuryDeadsAction(IUnit unit, IgCoord[] targets)
        {
            return new BuryDeadsAction(unit, targets);
        }

        public IAiAction CreateLookAtAction(IUnit unit, float targetAngle)
        {
            return new LookAtAction(unit, targetAngle);
        }

        /// <summary>
        /// Uses int.MaxValue as the distance limit and delegates to the three-argument overload.
        /// </summary>
        public IAiAction CreateMoveAction(IUnit unit, Vector3 dest)
        {
            return CreateMoveAction(unit, dest, int.MaxValue);
        }

        public IAiAction CreateMoveAction(IUnit unit, Vector3 dest, int maxDistance, IUnit[] allUnits, IgnoreRule irule, StopRule srule)
        {
            return new MoveToPointAction(unit, dest, maxDistance, _locator.FindService<IPathBuilder>(), allUnits, irule, srule);
        }

        /// <summary>
        /// Same as the Vector3 overload above, but the destination is given as a cell index.
        /// </summary>
        public IAiAction CreateMoveAction(IUnit unit, int cell, int maxDistance, IUnit[] allUnits, IgnoreRule irule, StopRule srule)
        {
            return new MoveToPointAction(unit, cell, maxDistance, _locator.FindService<IPathBuilder>(), allUnits, irule, srule);
        }

        public IAiAction CreateMoveAction(IUnit unit, Vector3 dest, int maxDistance)
        {
            return new MoveToPointAction(unit, dest, maxDistance, _locator.FindService<IPathBuilder>());
        }


        /// <summary>
        /// Uses int.MaxValue as the distance limit and delegates to the four-argument overload that
        /// takes the simple flag.
        /// </summary>
        public IAiAction CreateMoveAction(IUnit unit, Vector3 dest, bool simple)
        {
            return CreateMoveAction(unit, dest, int.MaxValue, simple);
        }

        public IAiAction CreateMoveAction(IUnit unit, Vector3 dest, int maxDistance, bool simple)
        {
            return new MoveToPointAction(unit, dest, maxDistance, _locator.FindService<IPathBuilder>(), simple);
        }

        public IAiAction CreateMoveAction(IUnit unit, Vector3 dest, int maxDistance, IUnit[] ignoreUnits)
        {
            return new MoveToPointAction(unit, dest, maxDistance, _locator.FindService<IPathBuilder>(), ignoreUnits);
        }
        
        /// <summary>
        /// The fire-position path is built inside the action's constructor, so it is computed here
        /// at creation time and not when the action executes.
        /// </summary>
        public IAiAction CreateMoveToTargetAction(IUnit unit, IUnit target)
        {
            return new MoveToFirePositionAction(unit, target, _locator.FindService<IPathBuilder>());
        }

        public IAiAction CreateFollowPathAction(IUnit unit, IgCombat.PathDetails path)
        {
            return new ExecutePathAction(unit, path);
        }

        /// <summary>
        /// The path toward the leader is also built and trimmed in the constructor, at the moment
        /// this factory method runs.
        /// </summary>
        public IAiAction CreateFollowUnitAction(IUnit unit, IUnit leader)
        {
            return new FollowUnitAction(unit, leader, _locator.FindService<IPathBuilder>());
        }

        public IAiAction CreateCameraOnUnitAction(IUnit unit)
        {
            return new CameraOnUnitAction(unit);
        }

        /// <summary>
        /// The GroupAction constructor marks every child as grouped, which makes attack actions
        /// skip their own camera moves.
        /// </summary>
        public IAiAction CreateGroupAction(IAiAction[] grp)
        {
            return new GroupAction(grp);
        }
    }
}
