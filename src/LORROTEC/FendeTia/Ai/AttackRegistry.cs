/*
 * Keeps a saved log of skill uses aimed at enemies, recording the skill name, attacker, target and
 * where the attacker stood for each one. SkillUsedHandler appends entries, GetAttacksByTargetSide
 * filters them, Clear empties the log and DrawGizmos marks each spot. Init must run before the
 * handler, because the logger and unit collection are excluded from serialization and are fetched
 * there.
 */
using LORROTEC.FendeTia.AI.Units;
using UnityEngine;
using System.Linq;
using System.Collections.Generic;
using LORROTEC.FendeTia.AI;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.Ai.Units;

namespace LORROTEC.FendeTia.Ai
{
    [SaveGameSerialize()]
    public class AttackInfo
    {
        public AttackInfo()
        {
        }

        [Serialize()]
        public string Id { get; set; }

        [Serialize()]
        public Vector3 Position { get; set;}

        [Serialize()]
        public IUnit Attacker { get; set;}

        [Serialize()]
        public IUnit Target { get; set;}
    }
    [SaveGameSerialize()]
    public class AttackRegistry: IAttackRegistry, IInitializableService, IServiceCreator
    {
        [DoNotSerialize()]
        ILogger _logger;
        [DoNotSerialize()]
        IUnitCollection _units;
        [Serialize()]
        List<AttackInfo> _registry = new List<AttackInfo>();

        public AttackRegistry()
        {
        }
        public void Init(IServiceLocator locator)
        {
            _logger = locator.FindService<ILogger>();
            _units = locator.FindService<IUnitCollection>();
        }

        public IEnumerable<AttackInfo> GetAttacksByTargetSide(IgUnit.Side targetSide)
        {
            // Entries with an unknown target are skipped. ToList returns a separate list, so
            // callers cannot change the registry through it.
            return _registry.Where(a => a.Target != null && a.Target.Side == targetSide).ToList();
        }
        public void SkillUsedHandler(IgSkill skill, IgUnit target)
        {
            _logger.Debug("Skill used: " + skill.name);
            if (skill.owner == null)
            {
                _logger.Debug("Owner is unknown. Ignore it");
                return;
            }
            if (!skill.useOnEnemy)
            {
                _logger.Debug("This is not attack. Ignore it");
                return;
            }
            // Attacker or Target can be null when that IgUnit is not registered in the unit
            // collection. Position is taken at the moment the skill is used.
            AttackInfo info = new AttackInfo
            {
                Id = skill.name,
                Attacker = _units.GetUnitByIgUnit(skill.owner),
                Target = _units.GetUnitByIgUnit(target),
                Position = skill.owner.position
            };
            // Entries are never removed one at a time; the log keeps growing until Clear is
            // called.
            _registry.Add(info);
        }
        #region IService implementation
        public void Clear()
        {
            _registry.Clear();
        }
        #endregion

        public void DrawGizmos()
        {
            if (!AiSettings.Instance.DrawPerception)
            {
                return;
            }
            foreach (var info in _registry)
            {
                // Each attack spot gets a yellow circle of radius 1, crossed by two diagonals that
                // run from -1 to +1 on x and z.
                IgGizmos.DrawCircle(info.Position, 1f, 10, Color.yellow);
                IgGizmos.DrawLine(info.Position + new Vector3(-1f, 0f, -1f), info.Position + new Vector3(1f, 0f, 1f), Color.yellow);
                IgGizmos.DrawLine(info.Position + new Vector3(-1f, 0f, 1f), info.Position + new Vector3(1f, 0f, -1f), Color.yellow);
            }
        }
    }
}
