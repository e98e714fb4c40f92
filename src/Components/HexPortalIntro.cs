/*
 * Hides the character's model by shrinking it almost to nothing, builds an oval portal in front of
 * him, and gives the model back once his bones reach the portal plane or the close begins.
 * LateUpdate drives everything from one clock, age. The first call builds the portal; later calls
 * grow it with an overshoot, fire a second burst, stop the emitters, shrink it and finally destroy
 * it. The portal is a black disc made from a copy of his own material, fronted either by a
 * stripped, recoloured game portal prefab or by hand-built particle systems, plus sparks and a
 * point light. The particle materials and the disc material are static and made once for all
 * instances.
 */
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HexcasterMod.Survivors.Hexcaster.Components
{
    // A portal that opens in front of the body, keeps him hidden until he's through,
    // then shrinks away. Runs in LateUpdate so it acts after everything else has moved
    // him this frame.
    public class HexPortalIntro : MonoBehaviour
    {
        /// <summary>
        /// Times in seconds on the age clock: open by 0.30, second burst at 0.62, shrinking from
        /// 1.2 to 1.55, and the portal destroyed after 3.15.
        /// </summary>
        const float OpenTime = 0.30f;   //  fully open by here
        const float StepBurst = 0.62f;  //  the second crack as he steps through
        const float CloseStart = 1.2f;  //  then it shrinks shut
        const float CloseTime = 0.35f;

        /// <summary>
        /// Green tints every recoloured material and the light; GreenHot is used for the brighter
        /// rim and spark particles.
        /// </summary>
        static readonly Color Green = new Color(0.25f, 1f, 0.35f, 1f);
        static readonly Color GreenHot = new Color(0.75f, 1f, 0.75f, 1f); //  mostly white = bright spark
        // Game portal prefabs that can be chosen as the lobby portal.
        // Unknown or unset keeps the hand-built portal.
        static readonly Dictionary<string, string> PortalAddresses = new Dictionary<string, string>()
        {
            { "artifact", "RoR2/Base/PortalArtifactworld/PortalArtifactworld.prefab" },
            { "void", "RoR2/DLC1/PortalVoid/PortalVoid.prefab" },
            { "shop", "RoR2/Base/PortalShop/PortalShop.prefab" },
            { "celestial", "RoR2/Base/PortalMS/PortalMS.prefab" },
            { "gold", "RoR2/Base/PortalGoldshores/PortalGoldshores.prefab" },
            { "arena", "RoR2/Base/PortalArena/PortalArena.prefab" },
            { "deepvoid", "RoR2/DLC1/DeepVoidPortal/DeepVoidPortal.prefab" },

        };

        /// <summary>
        /// Body height in world units, which sizes the portal and every particle setting. It stays
        /// 2 unless Build measures a skinned mesh, and once measured it is never below 0.5.
        /// </summary>
        float height = 2f;

        GameObject portal;
        //  the portal's own disc mesh, destroyed with it
        Mesh disc;
        ParticleSystem smoke, rim, stars, sparks;
        Light glow;
        /// <summary>
        /// rx and ry are the oval's half-width and half-height.
        /// </summary>
        float age, rx, ry;
        /// <summary>
        /// One-shot flags, so building, the step burst and stopping each happen only once.
        /// </summary>
        bool built, burst2, stopped;

        //  used by the reveal check
        Transform model;
        /// <summary>
        /// Bones tested for the reveal: the skinned mesh's bones, or just the pelvis when there are
        /// none.
        /// </summary>
        Transform[] bones;
        /// <summary>
        /// His facing, flattened onto the ground at build time; the reveal measures distance along
        /// it.
        /// </summary>
        Vector3 portalForward;
        /// <summary>
        /// Full-size scale stored before shrinking, so Reveal and RealPosition can undo the shrink.
        /// </summary>
        Vector3 modelScale = Vector3.one;
        /// <summary>
        /// True while the model is shrunk away; false before hiding, after the reveal, and when no
        /// Animator was found.
        /// </summary>
        public bool HiddenNow { get => hiddenNow; }
        public float Age { get => age; } //  seconds since the portal opened
        /// <summary>
        /// revealed only ever goes from false to true. Once it is set HideHim does nothing, so the
        /// model can't be shrunk a second time.
        /// </summary>
        bool hiddenNow, revealed;

        void Awake()
        {
            //  before the first frame, so they never see him standing there
            HideHim();
        }

        /// <summary>
        /// Shrinks the model to 0.0001 of its size instead of disabling it, so its bones keep
        /// animating and the reveal check can track them.
        /// </summary>
        void HideHim()
        {
            // Without this guard a second call would store the already shrunken scale as full
            // size, and he could never be restored.
            if (hiddenNow || revealed) { return; }
            Animator animator = GetComponentInChildren<Animator>();
            // With no Animator nothing is hidden and hiddenNow stays false.
            if (!animator) { return; }
            model = animator.transform;
            modelScale = model.localScale;
            model.localScale = modelScale * 0.0001f;
            hiddenNow = true;
        }

        /// <summary>
        /// Restores the stored scale only if this component did the hiding; only the first call has
        /// any effect.
        /// </summary>
        void Reveal()
        {
            if (revealed) { return; }
            revealed = true;
            if (hiddenNow && model) { model.localScale = modelScale; }
            hiddenNow = false;
        }

        Vector3 RealPosition(Transform bone)
        {
            //  while hidden the bones are shrunk into the model's origin - work out
            //  where they'd be at full size instead
            if (!hiddenNow) { return bone.position; }
            // InverseTransformPoint undoes the tiny scale, giving the bone in the model's unscaled
            // space; scaling by the stored full scale and rotating back into the world gives where
            // the bone would stand at full size.
            Vector3 local = model.InverseTransformPoint(bone.position);
            return model.position + model.rotation * Vector3.Scale(local, modelScale);
        }

        //  how far past the portal his body has pushed itself, measured through all the bones
        float LeadPastPortal()
        {
            // Starts at the lowest float, so with no living bones the result never passes the
            // reveal threshold and the reveal waits for CloseStart.
            float lead = float.MinValue;
            Vector3 center = portal.transform.position;
            foreach (Transform bone in bones)
            {
                if (!bone) { continue; }
                // Signed distance of each bone from the portal centre along the portal's forward,
                // where positive means past the plane; the largest is kept.
                lead = Mathf.Max(lead, Vector3.Dot(RealPosition(bone) - center, portalForward));
            }
            return lead;
        }

        // After everything has moved him for this frame, last chance to hide before render
        void LateUpdate()
        {
            // Built on the first LateUpdate and only once.
            if (!built)
            {
                built = true;
                // A second try for when Awake found no Animator; the guard makes it do nothing if
                // he is already hidden.
                HideHim();
                try { Build(); }
                catch (Exception e) { Log.Warning("[HexPortal] couldn't build the portal: " + e); }
                // Build can finish without a portal (no Animator, pelvis or body material, or an
                // exception). He is then shown at once and the component switches itself off.
                if (!portal) { Reveal(); enabled = false; return; }
            }

            age += Time.deltaTime;

            //  hand him back the moment he's pushed through, not when the shrink gets
            //  round to him
            if (!revealed)
            {
                // Example with height 2: after 0.15 s he is revealed as soon as any bone is within
                // 0.12 units behind the portal plane or past it. After CloseStart he is revealed
                // regardless.
                if ((age > 0.15f && LeadPastPortal() > -0.06f * height) || age > CloseStart) { Reveal(); }
            }

            //  grow out of nothing on the way in, shrink back again on the way out
            float scale;
            // Example: age 0.24 gives t = 0.8 and EaseOutBack about 1.046, so the portal briefly
            // overshoots full size before settling at 1.
            if (age < OpenTime) { scale = EaseOutBack(age / OpenTime); }
            else if (age < CloseStart) { scale = 1f; }
            else { scale = 1f - EaseIn(Mathf.Clamp01((age - CloseStart) / CloseTime)); }
            // Close example: age 1.375 gives (1.375 − 1.2) / 0.35 = 0.5, EaseIn 0.125 and scale
            // 0.875. The floor keeps the transform from ever reaching zero scale.
            portal.transform.localScale = Vector3.one * Mathf.Max(0.0001f, scale);
            // The light follows the same curve, so it goes slightly over 3 while opening and fades
            // to 0 as the portal shuts.
            if (glow) { glow.intensity = 3f * scale; }

            //  a second crack as he steps through
            if (!burst2 && age > StepBurst)
            {
                burst2 = true;
                if (sparks) { sparks.Emit(40); }
                // smoke is null when the game portal is used, so then only the sparks fire.
                if (smoke) { smoke.Emit(25); }
            }

            //  stop the sources and let what's already on screen go, rather than killing it outright
            if (!stopped && age > CloseStart)
            {
                stopped = true;
                foreach (ParticleSystem p in new ParticleSystem[] { smoke, rim, stars, sparks })
                {
                    // StopEmitting leaves live particles to die out on their own; false means
                    // child systems are not stopped through this call.
                    if (p) { p.Stop(false, ParticleSystemStopBehavior.StopEmitting); }
                }
                if (sparks) { sparks.Emit(30); }
            }

            //  once it has shrunk shut, hide the disc and let the emitters finish on their own
            if (age > CloseStart + CloseTime)
            {
                // Runs every frame after 1.55 s. It hides the disc and any game-portal meshes,
                // while particle renderers keep drawing.
                foreach (MeshRenderer mr in portal.GetComponentsInChildren<MeshRenderer>()) { mr.enabled = false; }
            }
            // Disabling here calls OnDisable, whose Reveal does nothing by now because the reveal
            // always happens by CloseStart.
            if (age > 3.15f) { Destroy(portal); enabled = false; }
        }

        void OnDisable()
        {
            //  without this a disable on the last frame would strand him hidden for good
            Reveal();
            // The portal is parented beside him rather than under him, so without this it would
            // outlive the component.
            if (portal) { Destroy(portal); }
            if (disc) { Destroy(disc); }
        }

        //  flat black material for the portal's mouth
        static Material voidMat;

        /// <summary>
        /// Measures the body and makes the black disc in front of the pelvis. It then adds the game
        /// portal or the particle systems, plus sparks and the light. If it gives up early, portal
        /// stays null, which LateUpdate treats as failure.
        /// </summary>
        void Build()
        {
            // Loads the shared particle materials; only the first call ever does any work.
            LoadMaterials();

            Animator animator = GetComponentInChildren<Animator>();
            ChildLocator cLoc = GetComponentInChildren<ChildLocator>();
            Transform pelvis = cLoc ? cLoc.FindChild("Pelvis") : null;
            // The pelvis anchors the portal's position, so without it no portal is built.
            if (!animator || !pelvis) { return; }

            Renderer body = animator.transform.GetComponentInChildren<SkinnedMeshRenderer>();
            if (hiddenNow) { model.localScale = modelScale; } //  height before hiding, or the hidden one would give the shrunken size
            // Example: a mesh 1.8 tall gives height 1.8; one 0.3 tall gives 0.5.
            if (body) { height = Mathf.Max(0.5f, body.bounds.size.y); }
            if (hiddenNow) { model.localScale = modelScale * 0.0001f; }

            //  a copy of his own material with the texture, colour, shine and emission
            //  wiped to black, so the mouth reads as a hole
            if (!voidMat && body && body.sharedMaterial)
            {
                voidMat = new Material(body.sharedMaterial);
                voidMat.mainTexture = Texture2D.blackTexture;
                // The HasProperty checks let this work with whatever shader the body uses;
                // properties the shader lacks are skipped.
                if (voidMat.HasProperty("_Color")) { voidMat.SetColor("_Color", Color.black); }
                foreach (string prop in new[] { "_Smoothness", "_SpecularStrength", "_Glossiness", "_Metallic" })
                {
                    if (voidMat.HasProperty(prop)) { voidMat.SetFloat(prop, 0f); }
                }
                if (voidMat.HasProperty("_EmColor")) { voidMat.SetColor("_EmColor", Color.black); }
            }
            // Without a body material to copy there is no mouth, so no portal is built.
            if (!voidMat) { return; }

            // Flattened so the portal stands upright however the model is tilted.
            Vector3 forward = animator.transform.forward; forward.y = 0f; forward.Normalize();
            // Pelvis position at full size, dropped to the model root's height; the portal's
            // height offset is added from there.
            Vector3 pelvisPos = RealPosition(pelvis); pelvisPos.y = animator.transform.position.y;

            //  how far past his pelvis the portal has to start: the furthest any bone
            //  reaches ahead of it
            bones = body is SkinnedMeshRenderer skinned && skinned.bones != null && skinned.bones.Length > 0
                ? skinned.bones : new[] { pelvis };
            // Starts at 0, so bones behind the pelvis never pull the portal back toward him.
            float lead = 0f;
            foreach (Transform bone in bones)
            {
                if (!bone) { continue; }
                lead = Mathf.Max(lead, Vector3.Dot(RealPosition(bone) - pelvisPos, forward));
            }

            portal = new GameObject("HexPortal");
            // Keeps its world pose as a sibling of the body rather than a child, so the hidden
            // model's scale doesn't shrink it.
            portal.transform.SetParent(transform.parent, true);
            // Example with height 2 and the furthest bone 0.3 ahead: the portal stands max(0.3,
            // 0.3 + 0.16) = 0.46 in front of the pelvis and 1.04 up.
            portal.transform.position = pelvisPos + forward * Mathf.Max(0.15f * height, lead + 0.08f * height) + Vector3.up * (0.52f * height);
            portal.transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
            portalForward = forward;
            // Example: height 2 gives an oval 1.44 wide and 2.24 tall.
            rx = 0.36f * height; ry = 0.56f * height;

            GameObject cell = new GameObject("Void");
            cell.transform.SetParent(portal.transform, false);
            cell.AddComponent<MeshFilter>().sharedMesh = disc = Disc(rx, ry);
            MeshRenderer mrb = cell.AddComponent<MeshRenderer>();
            mrb.sharedMaterial = voidMat;
            // The hole casts no shadow and takes none, so it stays flat black.
            mrb.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mrb.receiveShadows = false;

            //  the game's own portal when one is configured; if it doesn't load,
            //  the hand-built particles below are used
            bool gameVersion = TryAddGamePortal(HexcasterStaticValues.lobbyPortal);
            // In game-portal mode the corona, rim and stars are skipped; the sparks and the light
            // are added either way.
            if (!gameVersion)
            {
                smoke = MakeSystem("Corona", smokeMat, local: true); ConfigureCorona(smoke);
                rim = MakeSystem("Rim", flareMat, local: true); ConfigureRim(rim);
            }
            if (!gameVersion) { stars = MakeSystem("Stars", flareMat, local: true); ConfigureStars(stars); }
            sparks = MakeSystem("Sparks", sparkMat, local: false); ConfigureSparks(sparks);

            GameObject lightGo = new GameObject("PortalLight");
            lightGo.transform.SetParent(portal.transform, false);
            // Sits 0.35 × height along the portal's forward, e.g. 0.7 units for height 2.
            lightGo.transform.localPosition = new Vector3(0f, 0f, 0.35f * height);
            glow = lightGo.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = Green;
            glow.range = 1.4f * height;
            // Starts dark; LateUpdate sets its intensity from the scale every frame.
            glow.intensity = 0f;

            // Starts almost invisible so nothing pops in before the first scale update.
            portal.transform.localScale = Vector3.one * 0.0001f;
            foreach (ParticleSystem p in new[] { smoke, rim, stars, sparks })
            {
                // Played only now, after every module is set; smoke, rim and stars are null in
                // game-portal mode.
                if (p) { p.Play(); }
            }
        }

        //  loads the chosen game portal and puts it in the mouth
        bool TryAddGamePortal(string choice)
        {
            // The choice is trimmed and lower-cased first, so " Void " matches "void". An empty or
            // unknown choice falls back to the hand-built portal.
            if (string.IsNullOrEmpty(choice) || !PortalAddresses.TryGetValue(choice.Trim().ToLowerInvariant(), out string address))
            {
                Log.Info("[HexPortal] lobby portal set to '" + choice + "', using the hand-built one"); return false;
            }
            GameObject prefab;
            // WaitForCompletion blocks until the asset has loaded.
            try { prefab = Addressables.LoadAssetAsync<GameObject>(address).WaitForCompletion(); }
            catch (Exception e) { Log.Warning("[HexPortal] couldn't load " + address + ": " + e.Message); return false; }
            if (!prefab) { Log.Warning("[HexPortal] " + address + " loaded nothing, using the hand-built portal"); return false; }

            //  instantiate with the source deactivated, so the copy's scripts don't
            //  wake up before the strip removes them
            bool wasActive = prefab.activeSelf;
            prefab.SetActive(false);
            GameObject go;
            // The finally block puts the prefab back as it was even if Instantiate throws.
            try { go = UnityEngine.Object.Instantiate(prefab); }
            finally { prefab.SetActive(wasActive); }
            go.name = "GamePortal";
            StripToVisuals(go);
            EffectRecolor.Recolor(go, Green);
            // Placed at the world origin with no rotation or scale, so the bounds measured next
            // are in its own local space.
            go.transform.position = Vector3.zero;
            go.transform.rotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            go.SetActive(true);

            //  measure the extent of every renderer that isn't a particle system
            Bounds visualBounds = new Bounds(Vector3.zero, Vector3.zero);
            bool any = false;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are left out, since their bounds follow whatever particles
                // happen to be alive.
                if (r is ParticleSystemRenderer) { continue; }
                if (!any) { visualBounds = r.bounds; any = true; } else { visualBounds.Encapsulate(r.bounds); }
            }
            if (!any || visualBounds.size.y < 0.01f) //  nothing measurable: stand in a default size
            { visualBounds = new Bounds(Vector3.up * 2f, new Vector3(4f, 4f, 0.5f)); }

            //  scale it to his size by its height, and turn it when its opening faces along X
            float scale = (1.2f * height) / Mathf.Max(visualBounds.size.y, 0.01f);
            // An opening thinner along X than along Z faces along X, so the holder turns it 90°
            // about Y to face the portal's forward.
            bool facesX = visualBounds.size.x < visualBounds.size.z;
            Vector3 localCenter = visualBounds.center;

            GameObject holder = new GameObject("GamePortalHolder");
            holder.transform.SetParent(portal.transform, false);
            // Slightly further along the portal's forward than the black disc, which sits at 0.
            holder.transform.localPosition = new Vector3(0f, 0f, 0.03f * height);
            holder.transform.localRotation = facesX ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.identity;
            // Example: height 2 and a prefab 4 tall give 1.2 × 2 / 4 = 0.6.
            holder.transform.localScale = Vector3.one * scale;

            // The copy's transform is still identity, so parenting it without keeping its world
            // pose puts it at the holder's origin.
            go.transform.SetParent(holder.transform, false);
            //  recentre on the mouth so the holder rotates and scales about it
            go.transform.localPosition = -localCenter;
            //  particles scale with the holder
            foreach (ParticleSystem p in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule mm = p.main;
                // Hierarchy scaling lets its particles grow and shrink with the portal's scale
                // animation; Play(false) starts each system on its own.
                mm.scalingMode = ParticleSystemScalingMode.Hierarchy;
                p.Play(false);
            }

            Log.Info($"[HexPortal] using {address} (size {visualBounds.size}, scale {scale:0.00}, faces {(facesX ? "X" : "Z")})");
            return true;
        }

        //  removes scripts, colliders, rigidbodies, network identities and audio, keeping
        //  only the scripts whose names mark them as animating the visuals
        internal static void StripToVisuals(GameObject go)
        {
            // Two passes give any behaviour that survived the first, such as one another component
            // still depended on, a second chance.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (!b) { continue; }
                    // Behaviours are kept by a substring of their type name, so any class with
                    // "Spin" anywhere in its name survives.
                    string n = b.GetType().Name;
                    if (n.Contains("Rotate") || n.Contains("AnimateShader") || n.Contains("ScaleCurve") ||
                        n.Contains("Flicker") || n.Contains("Shake") || n.Contains("Billboard") ||
                        n.Contains("Oscillat") || n.Contains("Spin")) { continue; }
                    // Failures are swallowed so one component that won't go does not stop the
                    // strip.
                    try { UnityEngine.Object.DestroyImmediate(b); } catch { }
                }
            }
            // Physics, networking and audio components are all removed, with no exceptions kept.
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) { UnityEngine.Object.DestroyImmediate(c); }
            foreach (Rigidbody r in go.GetComponentsInChildren<Rigidbody>(true)) { UnityEngine.Object.DestroyImmediate(r); }
            foreach (UnityEngine.Networking.NetworkIdentity n in go.GetComponentsInChildren<UnityEngine.Networking.NetworkIdentity>(true)) { UnityEngine.Object.DestroyImmediate(n); }
            foreach (AudioSource s in go.GetComponentsInChildren<AudioSource>(true)) { UnityEngine.Object.DestroyImmediate(s); }
        }

        /// <summary>
        /// Makes one particle system as a child of the portal, emitting from the disc's oval
        /// outline; the callers then set its look. portal must already exist.
        /// </summary>
        ParticleSystem MakeSystem(string name, Material mat, bool local)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(portal.transform, false);
            // Just in front of the black disc along the portal's forward.
            go.transform.localPosition = new Vector3(0f, 0f, 0.02f * height);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); //  AddComponent starts it playing; it is played once the portal is built
            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            // Local systems move and turn with the portal; world ones leave emitted particles
            // where they were born.
            main.simulationSpace = local ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            ParticleSystemRenderer pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = mat;
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            // A negative sorting fudge makes these more likely to draw over other transparent
            // objects.
            pr.sortingFudge = -20f;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = rx;
            // Scaling the circle's Y by ry / rx stretches it into the disc's oval, e.g. rx 0.72
            // and ry 1.12 give 1.56.
            shape.scale = new Vector3(1f, ry / rx, 1f);
            return ps;
        }

        /// <summary>
        /// Drifting, spinning green clouds around the rim that grow over their life and fade.
        /// </summary>
        void ConfigureCorona(ParticleSystem ps)
        {
            ParticleSystem.MainModule main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.03f * height, 0.12f * height);
            main.startSize = new ParticleSystem.MinMaxCurve(0.18f * height, 0.34f * height);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            // Each particle gets a random colour between the two greens.
            main.startColor = new ParticleSystem.MinMaxGradient(Green, new Color(0.15f, 0.8f, 0.25f, 1f));
            main.maxParticles = 400;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.radiusThickness = 0.05f; //  mostly rim, a little around, so it doesn't all sit in one thick ring
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 110f;
            em.SetBursts(new[] { new ParticleSystem.Burst(0.02f, 60) });   //  flashed as it opens, on top of the steady stream
            ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-0.8f, 0.8f);
            ParticleSystem.VelocityOverLifetimeModule vol = ps.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.Local;
            //  spin round the disc's axis
            vol.orbitalX = new ParticleSystem.MinMaxCurve(0f, 0f);
            vol.orbitalY = new ParticleSystem.MinMaxCurve(0f, 0f);
            // Orbital velocity only about local Z, the disc's normal, so particles circle within
            // the disc's plane.
            vol.orbitalZ = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
            ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Particles grow from 0.6 to 1.4 times their start size over their life.
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(1f, 1.4f)));
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            // Alpha rises to 0.55 by a quarter of the life, then falls to 0 at the end.
            col.color = Fade(Green, 0.55f, 0.25f);
        }

        //  thin, fast ring right on the edge
        void ConfigureRim(ParticleSystem ps)
        {
            ParticleSystem.MainModule main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
            // No outward speed, so these only travel round the rim through orbital velocity.
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f * height, 0.1f * height);
            main.startColor = new ParticleSystem.MinMaxGradient(GreenHot, Green);
            main.maxParticles = 400;
            ParticleSystem.ShapeModule shape = ps.shape;
            // Just inside the disc's edge; zero thickness means particles are emitted only on the
            // outline.
            shape.radius = rx * 0.98f;
            shape.radiusThickness = 0f;
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 260f;
            ParticleSystem.VelocityOverLifetimeModule vol = ps.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.Local;
            vol.orbitalX = new ParticleSystem.MinMaxCurve(0f, 0f);
            vol.orbitalY = new ParticleSystem.MinMaxCurve(0f, 0f);
            // Several times the corona's orbital rate of 0.6 to 1.1.
            vol.orbitalZ = new ParticleSystem.MinMaxCurve(2f, 3f);
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            // Full alpha by 15% of the life, then fading out.
            col.color = Fade(GreenHot, 1f, 0.15f);
        }

        //  small specks spread over the whole disc, turning slowly with it and
        //  pulsing in size over their life
        void ConfigureStars(ParticleSystem ps)
        {
            ParticleSystem.MainModule main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.8f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.012f * height, 0.035f * height);
            main.startColor = new ParticleSystem.MinMaxGradient(Color.white, new Color(0.7f, 1f, 0.75f, 1f));
            main.maxParticles = 150;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.radius = rx * 0.85f;
            // A thickness of 1 spreads emission over the whole area out to 0.85 rx.
            shape.radiusThickness = 1f;
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 55f;
            em.SetBursts(new[] { new ParticleSystem.Burst(0.02f, 50) });
            ParticleSystem.VelocityOverLifetimeModule vol = ps.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.Local;
            vol.orbitalX = new ParticleSystem.MinMaxCurve(0f, 0f);
            vol.orbitalY = new ParticleSystem.MinMaxCurve(0f, 0f);
            vol.orbitalZ = new ParticleSystem.MinMaxCurve(0.12f, 0.2f);
            ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Size over normalised life: 0 at birth, 1 at 0.3, a dip to 0.5 at 0.55, back to 1 at
            // 0.75 and 0 at death.
            sol.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(
                    new Keyframe(0f, 0f),
                    new Keyframe(0.3f, 1f),
                    new Keyframe(0.55f, 0.5f),
                    new Keyframe(0.75f, 1f),
                    new Keyframe(1f, 0f)));
        }

        /// <summary>
        /// Bright streaks thrown outward from the rim that fall under a quarter of normal gravity;
        /// being in world space, they stay behind as the portal shrinks.
        /// </summary>
        void ConfigureSparks(ParticleSystem ps)
        {
            ParticleSystem.MainModule main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.25f * height, 0.8f * height);
            main.startSize = new ParticleSystem.MinMaxCurve(0.012f * height, 0.03f * height);
            main.startColor = new ParticleSystem.MinMaxGradient(GreenHot, Green);
            main.gravityModifier = 0.25f;
            main.maxParticles = 300;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.radiusThickness = 0f;
            ParticleSystem.EmissionModule em = ps.emission;
            // Besides this small steady rate and the opening burst of 55, LateUpdate adds 40 at
            // the step and 30 at the close.
            em.rateOverTime = 18f;
            em.SetBursts(new[] { new ParticleSystem.Burst(0.02f, 55) });
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            // With fadeIn 0 the peak key is moved to 0.01, so sparks start at almost full alpha.
            col.color = Fade(GreenHot, 1f, 0f);
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch; //  embers drawn stretched along their path read as bright streaks
            // Streak length grows with speed through velocityScale, on top of lengthScale.
            r.velocityScale = 0.06f;
            r.lengthScale = 1.5f;
        }

        /// <summary>
        /// Keeps the colour constant and shapes alpha only: 0 at birth, peak at fadeIn of the life,
        /// 0 at death. fadeIn is kept at 0.01 or more so the peak key never lands on the first key.
        /// </summary>
        static ParticleSystem.MinMaxGradient Fade(Color c, float peak, float fadeIn)
        {
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(c, 0f), new GradientColorKey(c, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(peak, Mathf.Max(0.01f, fadeIn)), new GradientAlphaKey(0f, 1f) }
            );
            return new ParticleSystem.MinMaxGradient(g);
        }

        /// <summary>
        /// A flat oval fan in the XY plane: 72 rim points plus a centre vertex at index n, with one
        /// triangle per rim segment.
        /// </summary>
        static Mesh Disc(float rx, float ry)
        {
            const int n = 72;
            Vector3[] verts = new Vector3[n + 1];
            int[] tris = new int[n * 3];
            verts[n] = Vector3.zero;
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                verts[i] = new Vector3(Mathf.Cos(a) * rx, Mathf.Sin(a) * ry, 0f);
                // The modulo closes the fan, so the last triangle joins the final rim point back
                // to point 0.
                tris[i * 3] = n; tris[i * 3 + 1] = i; tris[i * 3 + 2] = (i + 1) % n;
            }
            Mesh m = new Mesh { vertices = verts, triangles = tris };
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Set before loading, so a failed load is not retried for later portals.
        /// </summary>
        static bool materialsLoaded;
        static Material smokeMat, flareMat, sparkMat;

        /// <summary>
        /// Each material is harvested from a game effect and recoloured green, or replaced by a
        /// procedural soft dot; sparks fall back to the flare material.
        /// </summary>
        static void LoadMaterials()
        {
            if (materialsLoaded) { return; }
            materialsLoaded = true;

            Material blink = Harvest("RoR2/Base/Imp/ImpBlinkEffect.prefab",
                new[] { "smoke", "puff", "cloud", "dust" });
            Material burst = Harvest("RoR2/Base/ImpBoss/ImpVoidspikeExplosion.prefab",
                new[] { "flare", "glow", "flash", "spark" });
            // Same prefab as burst. Harvest takes the first material matching any word, so the two
            // differ only when an earlier material holds "glow" but none of the other words.
            Material spark = Harvest("RoR2/Base/ImpBoss/ImpVoidspikeExplosion.prefab",
                new[] { "flash", "spark", "flare" });

            smokeMat = blink ? EffectRecolor.RecolorMaterial(blink, Green) : SoftMaterial(0.35f);
            flareMat = burst ? EffectRecolor.RecolorMaterial(burst, Green) : SoftMaterial(0.15f);
            sparkMat = spark ? EffectRecolor.RecolorMaterial(spark, Green) : flareMat;

            Log.Info("[HexPortal] materials: smoke=" + (blink ? blink.name : "fallback")
                + ", flare=" + (burst ? burst.name : "fallback")
                + ", spark=" + (spark ? spark.name : "fallback"));
        }

        //  Takes a particle material from one of the game's effect prefabs, preferring
        //  one whose name holds any of the given words, else the first one found.
        static Material Harvest(string address, string[] prefer)
        {
            try
            {
                GameObject gameObject = Addressables.LoadAssetAsync<GameObject>(address).WaitForCompletion();
                if (!gameObject)
                {
                    return null;
                }
                Material fallback = null;
                // Every particle material is logged, and the first non-null one is kept as the
                // fallback.
                foreach (ParticleSystemRenderer renderer in gameObject.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    foreach (Material material in renderer.sharedMaterials)
                    {
                        if (!material)
                        {
                            continue;
                        }
                        Log.Info($"[HexPortal] {address} has particle material {material.name} ({(material.shader ? material.shader.name : "?")})");
                        if (!fallback)
                        {
                            fallback = material;
                        }
                        string lower = material.name.ToLowerInvariant();
                        // The first material, in renderer order, whose name holds any wanted word
                        // wins; the order of the words in prefer does not rank them.
                        foreach (string wanted in prefer)
                        {
                            if (lower.Contains(wanted))
                            {
                                return material;
                            }
                        }
                    }
                }
                return fallback;
            }
            catch (Exception e)
            {
                // Any load error returns null, which LoadMaterials treats as a reason to use its
                // fallback.
                Log.Warning($"[HexPortal] couldn't load {address}: {e.Message}");
                return null;
            }
        }

        //  A soft procedural dot on the game's generic flash material, for when no
        //  prefab material could be found.
        static Material SoftMaterial(float hardness)
        {
            Material baseMat = null;
            try { baseMat = Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matGenericFlash.mat").WaitForCompletion(); }
            catch { }
            if (!baseMat)
            {
                // With no base material there is nothing to put the dot on, so null is returned.
                return null;
            }
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // d is the distance from the texture's centre measured in half-widths.
                    float d = new Vector2(x - 31.5f, y - 31.5f).magnitude / 32f;
                    float a = Mathf.Clamp01(1f - d);
                    // Example: hardness 0.35 gives exponent 2.4, so a pixel halfway out has alpha
                    // 0.5^2.4 ≈ 0.19; pixels beyond d = 1, in the corners, are 0.
                    a = Mathf.Pow(a, 1f + hardness * 4f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            // Apply sends the SetPixel changes to the GPU; without it the texture would not show
            // them.
            tex.Apply();
            Material m = EffectRecolor.RecolorMaterial(baseMat, Green);
            m.mainTexture = tex;
            return m;
        }

        /// <summary>
        /// Returns 0 at t = 0 and 1 at t = 1, peaks a little above 1 in between, and clamps t to
        /// 0–1 first.
        /// </summary>
        static float EaseOutBack(float t)
        {
            t = Mathf.Clamp01(t) - 1f;
            return 1f + t * t * (2.7f * t + 1.7f);
        }

        /// <summary>
        /// Cubic, for a slow start: 0.5 gives 0.125.
        /// </summary>
        static float EaseIn(float t) { return t * t * t; }
    }
}
