/*
 * Runs OnCastEnter once at 20% of a 1.5 duration, and the window stays open until the duration
 * ends.
 */
namespace HexcasterMod.Modules.BaseStates
{
    public class ExampleDelayedSkillState : BaseTimedSkillState
    {
        public override float TimedBaseDuration => 1.5f;
        public override float TimedBaseCastStartPercentTime => 0.2f;

        protected override void OnCastEnter()
        {
        }
    }
}
