/*
 * Abstract behaviour that reports HitAndCover and resolves a path builder and logger in Init,
 * leaving SelectAction to subclasses; BehaviourFactory has no case for this type.
 */
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.AI.Units;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
    [SaveGameSerialize]
    public abstract class HitAndCover : AbstractBehaviour
    {
        [Serialize]
        private IPathBuilder _pathBuilder;

        [Serialize]
        private ILogger _logger;

        public HitAndCover()
        {
        }

        public override BehaviourType BehaviourType
        {
            get { return BehaviourType.HitAndCover; }
        }

        public override void Init(IServiceLocator locator)
        {
            base.Init(locator);
            _pathBuilder = locator.FindService<IPathBuilder>();
            _logger = locator.FindService<ILogger>();
        }
    }
}
