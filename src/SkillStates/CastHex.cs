/*
 * Hexes the living enemy closest to the crosshair direction, within 60 units and a 15-degree cone
 * and in line of sight. With no such target, it gives back a stock of the special slot and skips
 * the animation. OnEnter does the search and applies the timed debuff on the server. FixedUpdate
 * hands the authority back to the main state once the attack-speed-scaled duration has passed,
 * whether or not a target was found.
 */
using System.Linq;
using EntityStates;
using HexcasterMod.Survivors.Hexcaster;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HexcasterMod.Survivors.Hexcaster.SkillStates
{
    // A short cast animation that hexes whatever is under the aim reticle. The hex debuff is applied server-side.
    public class CastHex : BaseSkillState
    {
        public static float baseDuration = 0.35f;

        private float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            // Attack speed shortens the cast: at 2.0 attack speed the cast takes 0.35 / 2 = 0.175
            // seconds.
            duration = baseDuration / attackSpeedStat;
            characterBody.SetAimTimer(2f);

            HurtBox target = FindTarget(GetAimRay());
            if (!target)
            {
                // Only the authority adds the stock back. The early return also skips the sound
                // and animation, but FixedUpdate still ends the state once duration has passed.
                if (isAuthority && skillLocator && skillLocator.special)
                {
                    skillLocator.special.AddOneStock();   // no target: refund the cast
                }
                return;
            }

            PlayAnimation("Gesture, Override", "ThrowBomb", "ThrowBomb.playbackRate", duration);
            Util.PlaySound("HenryBombThrow", gameObject);

            // The buff is added only where the server is active; other instances of this state
            // reach this point and skip it.
            if (NetworkServer.active)
            {
                var body = target.healthComponent.body;
                if (body)
                {
                    body.AddTimedBuff(HexcasterBuffs.hexDebuff, HexcasterStaticValues.hexDuration);
                }
            }
        }

        private HurtBox FindTarget(Ray aimRay)
        {
            var search = new BullseyeSearch
            {
                searchOrigin = aimRay.origin,
                searchDirection = aimRay.direction,
                maxDistanceFilter = 60f,
                maxAngleFilter = 15f,
                teamMaskFilter = TeamMask.GetEnemyTeams(GetTeam()),
                sortMode = BullseyeSearch.SortMode.Angle,
                filterByLoS = true
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(gameObject);
            // Results are sorted by angle from the aim direction, so the first one still alive is
            // the one nearest the crosshair. When none qualify, FirstOrDefault returns null and
            // the refund branch runs.
            return search.GetResults().FirstOrDefault(h => h && h.healthComponent && h.healthComponent.alive);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
