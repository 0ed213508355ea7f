/*
 * Moves a unit along a path to a position from which it can fire at a target. The path comes from
 * IPathBuilder.BuildPathToFirePosition during construction. A missing path, or one with no steps,
 * becomes null so the base ExecutePathAction reports itself unavailable. Execution and state
 * tracking are inherited unchanged.
 */
namespace LORROTEC.FendeTia.Ai.Actions
{
    [SaveGameSerialize]
    public class MoveToFirePositionAction : ExecutePathAction
    {
        public MoveToFirePositionAction()
        {
        }

        public MoveToFirePositionAction(AI.Units.IUnit unit, AI.Units.IUnit target, IPathBuilder builder) : base(unit, BuildPath(builder, unit, target))
        {
        }

        private static IgCombat.PathDetails BuildPath(IPathBuilder builder, AI.Units.IUnit unit, AI.Units.IUnit target)
        {
            var path = builder.BuildPathToFirePosition(unit, target);
            if (path == null || path.stepsAvailable < 1)
                return null;

            return path;
        }
    }
}
