/*
 * Drives a floating blade for the Caster through three phases. Init builds the blade mesh, trail
 * and light and places the blade at its orbit point. Update scales it in, then cycles: Hover picks
 * a target, preferring hexed enemies, and circles above it; Dive drops onto the point the target
 * held; Return rises five units above that point, and the blade hovers again. Only the server
 * calls the controller's PatronStrike at the end of a dive, while every instance animates on its
 * own. The blade destroys itself when its owner or controller is gone, or when Dismiss is called.
 */
using HexcasterMod.Modules;
using HexcasterMod.Survivors.Hexcaster;
using HexcasterMod.Survivors.Hexcaster.SkillStates;
using RoR2;
using System;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace HexcasterMod.Survivors.Hexcaster.Components {
    /// <summary>The floating Rapier: hovers above the Caster and dives at targets on a nearby enemy.</summary>
    public class PatronBlade : MonoBehaviour {
        private const float bladeScale = 3.2f;
        private const float diveTime = 0.18f;
        const float returnTime = 0.35f;
        private PatronController controller;
        private CharacterBody owner;
        private Transform bladeTransform;
        private BladeTrail trail;
        private Light glow;
        private Phase phase = Phase.Hover;
        /// <summary>
        /// strikeTimer counts down in every phase, so dive and return time count toward the wait
        /// between strikes. The first strike can come 0.4 seconds after spawn.
        /// </summary>
        private float phaseTimer, strikeTimer = 0.4f, retargetTimer;
        private Vector3 phaseStart, velocity, recoverPoint, strikePoint;
        private HurtBox target;
        private float spawnScale;
        private bool dismissing;
        static Material material;

        public void Init(PatronController controller, CharacterBody owner) {
            this.controller = controller;
            this.owner = owner;
            transform.position = HoverPoint();
            var bladeObject = new GameObject("Blade");
            bladeTransform = bladeObject.transform;
            bladeTransform.SetParent(transform, false);
            // Turns the mesh's up axis onto the parent's forward, so the LookRotation calls on the
            // parent point the blade along the given direction.
            bladeTransform.localRotation = Quaternion.FromToRotation(Vector3.up, Vector3.forward);
            bladeTransform.localScale = Vector3.one * bladeScale;
            var meshFilter = bladeObject.AddComponent<MeshFilter>();
            meshFilter.sharedMesh = RapierModel.BuildStatic();
            bladeObject.AddComponent<MeshRenderer>().sharedMaterial = GetMaterial();
            // The mesh is a handle at one end and a point at the other: centring it puts the
            // middle of the mesh on the pivot instead of its end.
            bladeTransform.localPosition = -(bladeTransform.localRotation
                * (meshFilter.sharedMesh.bounds.center * bladeScale));
            trail = bladeObject.AddComponent<BladeTrail>();
            trail.lifetime = 0.25f;
            glow = gameObject.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(0.3f, 1f, 0.35f);
            glow.range = 8f;
            glow.intensity = 3f;
            // Starting at zero scale lets Update grow the blade in at four units a second,
            // reaching full size after 0.25 seconds.
            spawnScale = 0f;
            transform.localScale = Vector3.zero;
            Util.PlaySound("Play_huntress_shift_end", gameObject);
        }

        static Material GetMaterial() {
            // One material copy is shared by every blade. Copying keeps the colour changes off the
            // material RapierModel returns.
            if (material) return material;
            material = new Material(RapierModel.GetMaterial());
            // The blade is a ghost of the Rapier, pale verdant with a deep emission.
            try {
                material.SetColor("_Color", new Color(0.4f, 0.8f, 0.45f, 1f));
                material.SetColor("_EmColor", new Color(0.3f, 1f, 0.35f));
                material.SetFloat("_EmPower", 2.5f);
                material.EnableKeyword("_EMISSION");
            } catch { }
            return material;
        }

        /// <summary>Called when the Caster stops aiming: a blink effect, then the blade is gone.</summary>
        public void Dismiss() {
            // The flag keeps a second call from spawning another effect.
            if (dismissing) return;
            dismissing = true;
            if (MistyStep.blinkEffect) {
                // The false argument spawns the effect locally without sending it over the
                // network.
                EffectManager.SpawnEffect(MistyStep.blinkEffect,
                    new EffectData { origin = transform.position, rotation = Quaternion.identity }, false);
            }
            Destroy(gameObject);
        }

        Vector3 HoverPoint() {
            // Without an owner, the blade keeps its current place.
            if (!owner) return transform.position;
            // The blade circles the owner at radius 5, one lap about every 7.9 seconds at 0.8
            // radians a second. It sits 3.5 units up and bobs 0.4 either way.
            float angle = Time.time * 0.8f;
            float bob = Mathf.Sin(Time.time * 2.2f) * 0.4f;
            return owner.corePosition + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 5f
                   + Vector3.up * (3.5f + bob);
        }

        void Update() {
            if (!owner || !controller) { Destroy(gameObject); return; }
            // Spawn in with a soft scale up.
            spawnScale = Mathf.MoveTowards(spawnScale, 1f, Time.deltaTime * 4f);
            transform.localScale = Vector3.one * spawnScale;
            phaseTimer += Time.deltaTime;
            strikeTimer -= Time.deltaTime;
            switch (phase) {
                case Phase.Hover: {
                    retargetTimer -= Time.deltaTime;
                    // Retargets every half second, or at once when the target dies or strays
                    // beyond patronRange plus 5. The extra 5 stops a target just past the search
                    // range from being dropped immediately.
                    if (retargetTimer <= 0f || !TargetValid(target)) {
                        target = FindTarget();
                        retargetTimer = 0.5f;
                    }
                    Vector3 hover;
                    if (target) {
                        // Circle above the target, so the dive comes down onto it.
                        float drift = Time.time * 1.3f;
                        // The hover point sits five units above the target on a 2-unit circle, so
                        // the dive comes down from above.
                        hover = target.transform.position + Vector3.up * 5f
                                + new Vector3(Mathf.Cos(drift), 0f, Mathf.Sin(drift)) * 2f;
                    } else {
                        hover = HoverPoint();
                    }
                    // SmoothDamp uses a smooth time of 0.35 and a speed cap of 32 units a second.
                    transform.position = Vector3.SmoothDamp(transform.position, hover, ref velocity,
                        returnTime, HexcasterStaticValues.patronFlySpeed);
                    Vector3 look = target ? target.transform.position - transform.position
                        : velocity.sqrMagnitude > 4f ? velocity : Vector3.down;
                    if (look.sqrMagnitude > 0.01f) {
                        transform.rotation = Quaternion.Slerp(transform.rotation,
                            Quaternion.LookRotation(look.normalized, Vector3.up),
                            1f - Mathf.Exp(-8f * Time.deltaTime));
                    }

                    // 16 is 4 squared, so the blade must be within 4 units of its hover point
                    // before it dives.
                    if (target && strikeTimer <= 0f && (transform.position - hover).sqrMagnitude < 16f) {
                        // The wait is the interval divided by attack speed, with speed floored at
                        // 0.1. An interval of 1.2 at attack speed 1.5 gives 0.8 seconds.
                        strikeTimer = HexcasterStaticValues.patronStrikeInterval
                                      / Mathf.Max(0.1f, owner.attackSpeed);
                        // The strike point is fixed now, so the dive ends where the target stood
                        // even if it moves away.
                        strikePoint = target.transform.position;
                        StartPhase(Phase.Dive);
                    }
                    break;
                }
                case Phase.Dive: {
                    float t = Mathf.Clamp01(phaseTimer / diveTime);
                    // t squared eases in, so the dive starts slow and is fastest at impact, 0.18
                    // seconds after it begins.
                    transform.position = Vector3.Lerp(phaseStart, strikePoint, t * t);
                    Vector3 dir = strikePoint - phaseStart;
                    if (dir.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(dir.normalized);
                    if (t >= 1f) {
                        // The strike itself is dealt by the server.
                        if (NetworkServer.active) controller.PatronStrike(strikePoint);
                        recoverPoint = strikePoint + Vector3.up * 5f;
                        // Velocity is zeroed so the next Hover SmoothDamp starts without leftover
                        // speed.
                        velocity = Vector3.zero;
                        StartPhase(Phase.Return);
                    }
                    break;
                }
                case Phase.Return: {
                    float t = Mathf.Clamp01(phaseTimer / returnTime);
                    transform.position = Vector3.Lerp(phaseStart, recoverPoint,
                        1f - (1f - t) * (1f - t));
                    transform.rotation = Quaternion.Slerp(transform.rotation,
                        Quaternion.LookRotation(Vector3.down, Vector3.forward), t);
                    if (t >= 1f) {
                        // A fresh target is picked at once, so Hover does not wait for the
                        // retarget timer.
                        target = FindTarget();
                        StartPhase(Phase.Hover);
                    }
                    break;
                }
            }
            // The trail shows throughout dive and return, and in Hover only when the blade moves
            // faster than 10 units a second.
            if (trail) trail.emitting = phase != Phase.Hover || velocity.sqrMagnitude > 100f;
            if (glow) glow.intensity = phase == Phase.Hover ? 3f : 6f;
        }

        bool TargetValid(HurtBox hb) {
            if (!hb || !hb.healthComponent || !hb.healthComponent.alive) return false;
            float range = HexcasterStaticValues.patronRange + 5f;
            return (hb.transform.position - owner.corePosition).sqrMagnitude < range * range;
        }

        void StartPhase(Phase next) {
            phase = next;
            phaseTimer = 0f;
            phaseStart = transform.position;
            if (next == Phase.Dive) Util.PlaySound("Play_merc_m1_hard_swing", gameObject);
        }

        HurtBox FindTarget() {
            // The search is centred on the owner, but the distances compared below are measured
            // from the blade.
            TeamIndex ownTeam = owner.teamComponent ? owner.teamComponent.teamIndex : TeamIndex.Player;
            var search = new BullseyeSearch {
                searchOrigin = owner.corePosition,
                searchDirection = Vector3.up,
                maxDistanceFilter = HexcasterStaticValues.patronRange,
                maxAngleFilter = 180f,
                teamMaskFilter = TeamMask.GetEnemyTeams(ownTeam),
                sortMode = BullseyeSearch.SortMode.Distance,
                filterByLoS = false
            };
            search.RefreshCandidates();
            HurtBox nearestHexed = null, nearest = null;
            float bestHexed = float.MaxValue, best = float.MaxValue;
            foreach (HurtBox hb in search.GetResults()) {
                if (!hb || !hb.healthComponent || !hb.healthComponent.alive || !hb.healthComponent.body) continue;
                float d = (hb.transform.position - transform.position).sqrMagnitude;
                // Any hexed enemy in range beats every unhexed one, however close. Each group
                // keeps its own nearest.
                if (hb.healthComponent.body.HasBuff(HexcasterBuffs.hexDebuff)) {
                    if (d < bestHexed) { bestHexed = d; nearestHexed = hb; }
                } else if (d < best) {
                    best = d;
                    nearest = hb;
                }
            }
            // Returns null when no living enemy with a body is in range.
            return nearestHexed ? nearestHexed : nearest;
        }

        enum Phase { Hover, Dive, Return }
    }
}
