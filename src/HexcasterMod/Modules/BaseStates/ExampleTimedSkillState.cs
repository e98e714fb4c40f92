/*
 * Fills in the timed base with a 1.5 duration and a cast window from 20% to 90% of it, leaving the
 * three cast hooks empty.
 */
namespace HexcasterMod.Modules.BaseStates
{
    public class ExampleTimedSkillState : BaseTimedSkillState
    {
        public override float TimedBaseDuration => 1.5f;
        public override float TimedBaseCastStartPercentTime => 0.2f;
        public override float TimedBaseCastEndPercentTime => 0.9f;

        protected override void OnCastEnter()
        {

        }

        protected override void OnCastFixedUpdate()
        {

        }

        protected override void OnCastExit()
        {

        }
    }
}
