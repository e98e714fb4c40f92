/*
 * Places a hunger zone for the caster partway through a short cast. On the server, Fire picks a
 * ground point and creates a new object carrying the zone component, initialised with the caster's
 * body. The cast fires once at 35% of the attack-speed-scaled duration, or on exit if the state is
 * interrupted earlier. Clients only mark the cast as fired.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HexcasterMod.Survivors.Hexcaster.SkillStates
{
    // Hexcaster's zone — places a Hunger of Hadar zone where the caster aims,
    // or on the ground below the end of the cast range.
    public class HungerOfHadar : BaseSkillState
    {
        public static float baseDuration = 0.6f;
        public static float firePercentTime = 0.35f;

        private float duration;
        private bool hasFired;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            characterBody.SetAimTimer(2f);
            PlayAnimation("Gesture, Override", "ThrowBomb", "ThrowBomb.playbackRate", duration);
            Util.PlaySound("Play_nullifier_attack1_summon", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!hasFired && fixedAge >= duration * firePercentTime)
            {
                Fire();
            }
            if (fixedAge >= duration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        private void Fire()
        {
            hasFired = true;
            // The zone is spawned on the server only.
            if (!NetworkServer.active)
            {
                return;
            }

            var spot = FindSpot(GetAimRay(), characterBody.footPosition);
            var zoneObject = new GameObject("HexcasterHungerOfHadar");
            zoneObject.transform.position = spot;
            // Each cast creates its own zone object; zones from earlier casts are not replaced
            // here.
            zoneObject.AddComponent<Hexcaster.Components.HungerOfHadarZone>().Init(characterBody);
        }

        private static Vector3 FindSpot(Ray aim, Vector3 fallback)
        {
            // First casts the aim ray against world geometry up to the cast range. If that misses,
            // it casts a 60-unit ray straight down from the aim ray's far end. If that also
            // misses, it uses the caster's feet.
            float range = HexcasterStaticValues.hungerCastRange;
            int worldMask = LayerIndex.world.mask;
            if (Physics.Raycast(aim, out var hit, range, worldMask, QueryTriggerInteraction.Ignore))
            {
                return hit.point;
            }

            if (Physics.Raycast(aim.GetPoint(range), Vector3.down, out hit, 60f, worldMask, QueryTriggerInteraction.Ignore))
            {
                return hit.point;
            }

            return fallback;
        }

        public override void OnExit()
        {
            // An interrupt before the timed point still places the zone.
            if (!hasFired)
            {
                Fire();
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
