/// <summary>
/// An IgSkillFx whose OnActivate ignores the unit and does nothing.
/// </summary>
public class IgDefaultSkillFx : IgSkillFx {
    public override void OnActivate(IgUnit unit) {}
}
