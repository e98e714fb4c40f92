/*
 * Casts the hunger zone partway through a short state. Its length is baseDuration divided by
 * attack speed, the cast comes at 35% of that, and the authority returns to the main state at the
 * end. Only the server creates the zone object, at the point FindSpot picks, and passes it the
 * caster's body through Init.
 */
using EntityStates;
using HexcasterMod.Survivors.Hexcaster.Components;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HexcasterMod.Survivors.Hexcaster.SkillStates {
    // Where you aim it, a hungry little circle opens and keeps feeding.
    public class HungerOfHadar : BaseSkillState
    {
        public static float baseDuration = 0.6f;
        public static float firePercentTime = 0.35f;

        private float duration;
        private bool hasFired;

        public override void OnEnter()
        {
            base.OnEnter();
            // Example: 0.6 seconds at attack speed 1.5 gives 0.4 seconds, with the cast at 0.14
            // seconds.
            duration = baseDuration / attackSpeedStat;
            characterBody.SetAimTimer(2f);
            PlayAnimation("Gesture, Override", "ThrowBomb", "ThrowBomb.playbackRate", duration, 0f);
            Util.PlaySound("Play_nullifier_attack1_summon", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!hasFired && fixedAge >= duration * firePercentTime) Fire();
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        private void Fire()
        {
            // The flag is set before the server check, so clients also count the cast as done and
            // do not try again each frame or on exit.
            hasFired = true;
            if (!NetworkServer.active) return;

            Vector3 spot = FindSpot(GetAimRay(), characterBody.footPosition);
            // The zone is a bare new object; the initializer places it at the chosen spot before
            // the component starts.
            GameObject zone = new GameObject("HexcasterHungerOfHadar") { transform = { position = spot } };
            zone.AddComponent<HungerOfHadarZone>().Init(characterBody);
        }

        private static Vector3 FindSpot(Ray aim, Vector3 fallback)
        {
            float range = HexcasterStaticValues.hungerCastRange;
            int mask = (int)LayerIndex.world.mask;
            // The aim ray is tried first; if it hits no world geometry within range, a ray goes
            // down up to 60 units from the point at full range, and if that also misses the
            // caster's feet are used.
            if (Physics.Raycast(aim, out RaycastHit hit, range, mask, QueryTriggerInteraction.Ignore)) return hit.point;
            if (Physics.Raycast(aim.GetPoint(range), Vector3.down, out hit, 60f, mask, QueryTriggerInteraction.Ignore)) return hit.point;
            return fallback;
        }

        public override void OnExit()
        {
            // If the state is interrupted before the cast point, the zone is still cast on exit.
            if (!hasFired) Fire();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
