/*
 * Runs a skill state for a time scaled by attack speed, with a cast window given as fractions of
 * that time. FixedUpdate compares fixedAge to the window on each tick. It calls OnCastEnter once,
 * OnCastFixedUpdate on every tick inside the window and OnCastExit once when the window ends, then
 * returns to the main state. Update reads the isFiring flag that FixedUpdate sets, so OnCastUpdate
 * follows the last fixed tick.
 */
using EntityStates;

namespace HexcasterMod.Modules.BaseStates
{
    public abstract class BaseTimedSkillState : BaseSkillState
    {
        //how long cast is
        protected float duration;

        // where in the state cast starts
        protected float castStartTime;

        // where in the state cast ends
        protected float castEndTime;

        protected bool hasFired;
        protected bool isFiring;
        protected bool hasExited;

        public abstract float TimedBaseDuration { get; }
        public abstract float TimedBaseCastStartPercentTime { get; }
        public virtual float TimedBaseCastEndPercentTime { get => 1; }

        public override void OnEnter()
        {
            // The timings are computed before the base entry logic runs, so duration and the
            // window are ready from the first tick.
            InitDurationValues();
            base.OnEnter();
        }

        protected virtual void InitDurationValues()
        {
            // Faster attack speed shortens the whole state. For example, a base of 1.5 at attack
            // speed 1.5 gives 1.0, and fractions of 0.2 and 0.9 then give a window from 0.2 to
            // 0.9.
            duration = TimedBaseDuration / attackSpeedStat;

            castStartTime = TimedBaseCastStartPercentTime * duration;
            castEndTime = TimedBaseCastEndPercentTime * duration;
        }

        protected virtual void OnCastEnter() { }
        protected virtual void OnCastFixedUpdate() { }
        protected virtual void OnCastUpdate() { }
        protected virtual void OnCastExit() { }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            bool startCast = fixedAge >= castStartTime;
            bool endCast = fixedAge >= castEndTime;


            // while it should be impossible for hasFired or hasExited to be true in this condition
            // it is included for good measure
            isFiring = false;
            // The second clause lets a window whose start and end fall on the same tick still fire
            // once. On the first firing tick, OnCastFixedUpdate runs before OnCastEnter.
            if ((startCast && !endCast) || (startCast && endCast && !hasFired))
            {
                //should be true
                isFiring = true;

                OnCastFixedUpdate();

                //will happen only first frame
                if(!hasFired)
                {
                    OnCastEnter();

                    hasFired = true;
                }
            }

            // why the seperate if condition for exit?
            // it can happen that startCast and endCast occur on the same frame
            // no matter what, the Exit method happens on the last possible frame
            // after EITHER Enter or FiresCast happens
            // but will still fire
            if (endCast && !hasExited)
            {
                hasExited = true;

                OnCastExit();
            }


            // this is pretty self explanatory
            if (fixedAge > duration)
            {
                // The test is strictly greater, so with the default end fraction of 1 the exit
                // above still runs on the tick where fixedAge reaches duration, before this
                // switch.
                outer.SetNextStateToMain();
                return;
            }
        }

        public override void Update()
        {
            base.Update();

            // this logic will happen in between castStartTime and castEndTime including the first and last frame
            // should only happen after FixedUpdate has been called because the bool is set there
            if (isFiring)
            {
                OnCastUpdate();
            }
        }
    }
}
