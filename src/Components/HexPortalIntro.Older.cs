namespace HexcasterMod.Survivors.Hexcaster.Components
{
    using UnityEngine;
    using UnityEngine.Rendering;
    using System;
    using System.Collections.Generic;
    using UnityEngine.AddressableAssets;
    using UnityEngine.Networking;
    using UObject = UnityEngine.Object;
    
    /// <summary>
    /// The Hexcaster's green portal. When the character appears, a dark disc opens in front of it,
    /// edged with green smoke, fire, stars and sparks, and closes again shortly after. Purely visual.
    /// </summary>
    public class HexPortalIntro : MonoBehaviour
    {
        private static readonly Color Green = new Color(0.25f, 1f, 0.35f, 1f);
        private static readonly Color GreenHot = new Color(0.75f, 1f, 0.75f, 1f);

        private static Material smokeMat, flareMat, sparkMat, voidMat;
        private static bool materialsLoaded;

        private GameObject portal;
        private Mesh disc;
        private ParticleSystem smoke, rim, stars, sparks;
        private Light glow;

        private float age, height = 2f, rx, ry;
        private bool built, burst2, stopped;

        private const float OpenTime = 0.3f;
        private const float StepBurst = 0.62f; // the flare as it steps through
        private const float CloseStart = 1.2f;
        private const float CloseTime = 0.35f;

        /// <summary>
        /// The game's own portal prefabs that can stand in for the built one, keyed by the
        /// lobby portal setting. Anything not listed here falls back to the built portal.
        /// </summary>
        private static readonly Dictionary<string, string> PortalAddresses = new Dictionary<string, string>
        {
            { "artifact", "RoR2/Base/PortalArtifactworld/PortalArtifactworld.prefab" },
            { "void", "RoR2/DLC1/PortalVoid/PortalVoid.prefab" },
            { "shop", "RoR2/Base/PortalShop/PortalShop.prefab" },
            { "celestial", "RoR2/Base/PortalMS/PortalMS.prefab" },
            { "gold", "RoR2/Base/PortalGoldshores/PortalGoldshores.prefab" },
            { "arena", "RoR2/Base/PortalArena/PortalArena.prefab" },
            { "deepvoid", "RoR2/DLC1/DeepVoidPortal/DeepVoidPortal.prefab" },
        };

        void LateUpdate()
        {
            // The build runs on the first LateUpdate rather than in Awake, and only once. Setting
            // built before calling Build means a throw is never retried every frame.
            if (!this.built)
            {
                this.built = true;
                try { this.Build(); }
                catch (Exception e) { Log.Warning("[HexPortal] couldn't build the portal: " + e); }
                // A failed or skipped build leaves no portal. The component then switches itself
                // off, so the code below can rely on portal being set.
                if (!this.portal) { this.enabled = false; return; }
            }

            this.age += Time.deltaTime;

            // The portal opens with the cast and shuts again after it.
            float a;
            // EaseOutBack overshoots before settling, so the disc pops slightly larger than full
            // size while opening. For example, it gives 0 at age 0, about 1.09 at age 0.15, and 1
            // at 0.3.
            if (this.age < OpenTime) a = EaseOutBack(this.age / OpenTime);
            else if (this.age < CloseStart) a = 1f;
            else a = 1f - EaseIn(Mathf.Clamp01((this.age - CloseStart) / CloseTime));
            // The scale never reaches exactly zero: at age 0 and after the close it stays at
            // 0.0001. This keeps the transform non-degenerate while the portal is still in use.
            this.portal.transform.localScale = Vector3.one * Mathf.Max(0.0001f, a);
            if (this.glow) this.glow.intensity = 3f * a;

            // A second burst as the body steps through.
            if (!this.burst2 && this.age > StepBurst)
            {
                this.burst2 = true;
                if (this.sparks) this.sparks.Emit(40);
                if (this.smoke) this.smoke.Emit(25);
            }

            if (!this.stopped && this.age > CloseStart)
            {
                this.stopped = true;
                // The emitters stop as it closes, with one last puff of sparks.
                foreach (ParticleSystem ps in new[] { this.smoke, this.rim, this.stars, this.sparks })
                    if (ps) ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                if (this.sparks) this.sparks.Emit(30);
            }

            // Once the disc has closed, its solid pieces are hidden.
            if (this.age > CloseStart + CloseTime)
            {
                // This runs every frame after 1.55 seconds. It also hides the solid meshes of an
                // external game portal, since those are MeshRenderers under the same root.
                foreach (MeshRenderer r in this.portal.GetComponentsInChildren<MeshRenderer>()) r.enabled = false;
            }

            // After this age, every emitter stopped at 1.2 has had time to let its particles fade.
            // Destroying the portal any earlier would cut off particles still in flight.
            if (this.age > 3.15f)
            {
                // The particles go last, so the trail behind the snap keeps drawing.
                Destroy(this.portal);
                this.enabled = false;
            }
        }

        /// <summary>
        /// The portal is parented to this object, but it is also destroyed when the component is
        /// disabled, so no half-played portal outlives the effect.
        /// </summary>
        void OnDisable() { if (this.portal) Destroy(this.portal); if (this.disc) Destroy(this.disc); }

        // ────────────────────────────────────────────────────────── build

        void Build()
        {
            LoadMaterials();

            Animator anim = this.GetComponentInChildren<Animator>();
            ChildLocator loc = this.GetComponentInChildren<ChildLocator>();
            Transform pelvis = loc ? loc.FindChild("Pelvis") : null;
            // Without an Animator and a Pelvis child, the build returns before portal exists.
            // LateUpdate then disables the component.
            if (!anim || !pelvis) return;

            Transform model = anim.transform;
            Renderer body = model.GetComponentInChildren<SkinnedMeshRenderer>();
            // The portal size follows the body mesh height, with a floor of 0.5. Every offset,
            // radius and particle size below is a multiple of height, so a 2-unit-tall body gives
            // rx 0.8 and ry 1.2.
            if (body) this.height = Mathf.Max(0.5f, body.bounds.size.y);

            // The void material is built once per session from the first character that builds a
            // portal. Later characters reuse it even if their shader differs.
            if (!voidMat && body && body.sharedMaterial)
            {
                // Derived from the character's own shader, made a flat matte black.
                voidMat = new Material(body.sharedMaterial);
                voidMat.mainTexture = Texture2D.blackTexture;
                if (voidMat.HasProperty("_Color")) voidMat.SetColor("_Color", Color.black);
                // These are probed by name because the copied shader is unknown. Only the
                // properties it actually has are zeroed.
                foreach (string k in new[] { "_Smoothness", "_SpecularStrength", "_Glossiness", "_Metallic" })
                    if (voidMat.HasProperty(k)) voidMat.SetFloat(k, 0f);
                if (voidMat.HasProperty("_EmColor")) voidMat.SetColor("_EmColor", Color.black);
            }
            // With no body material to copy, there is nothing to draw the hole with, so no portal
            // is made.
            if (!voidMat) return;

            // Centred on the pelvis at floor height, a little ahead of the body.
            Vector3 forward = model.forward; forward.y = 0f; forward.Normalize();
            Vector3 center = pelvis.position; center.y = model.position.y;

            this.portal = new GameObject("HexPortal");
            // worldPositionStays is true here, but the world position and rotation are set right
            // after, so only the parenting matters.
            this.portal.transform.SetParent(this.transform, true);
            // The centre sits at floor height under the pelvis, then moves 0.15 × height forward
            // and 0.55 × height up. For a 2-unit body that is 0.3 ahead and 1.1 up.
            this.portal.transform.position = center
                + forward * (0.15f * this.height)
                + Vector3.up * (0.55f * this.height);
            this.portal.transform.rotation =
                Quaternion.LookRotation(forward, Vector3.up);

            this.rx = 0.4f * this.height;
            this.ry = 0.6f * this.height;

            // ────────────── the hole
            GameObject voidPiece = new GameObject("Void");
            voidPiece.transform.SetParent(this.portal.transform, false);
            // The hole and every particle emitter share rx and ry, so the smoke and fire sit on
            // the edge of the black disc.
            voidPiece.AddComponent<MeshFilter>().sharedMesh = this.disc = Disc(this.rx, this.ry);
            MeshRenderer vmr = voidPiece.AddComponent<MeshRenderer>();
            vmr.sharedMaterial = voidMat;
            vmr.shadowCastingMode = ShadowCastingMode.Off;
            vmr.receiveShadows = false;

            // ────────────── the edge: smoke, a ring of fire, stars, sparks.
            bool external = this.TryAddGamePortal(HexcasterStaticValues.lobbyPortal);
            // When a game portal is used, only the sparks and the light are built alongside it.
            // Smoke, stars and the rim stay null, and every later use checks for that.
            if (external) voidPiece.SetActive(false); // its own hole, it needs no torn edge
            if (!external)
            {
                this.smoke = MakeSystem("Corona", smokeMat, true);
                ConfigureCorona(this.smoke);

                this.rim = MakeSystem("Rim", flareMat, true);
                ConfigureRim(this.rim);
            }

            if (!external)
            {
                this.stars = MakeSystem("Stars", flareMat, true);
                ConfigureStars(this.stars);
            }

            this.sparks = MakeSystem("Sparks", sparkMat, false);
            ConfigureSparks(this.sparks);

            GameObject lightGo = new GameObject("PortalLight");
            lightGo.transform.SetParent(this.portal.transform, false);
            lightGo.transform.localPosition = new Vector3(0f, 0f, CloseTime * this.height);
            this.glow = lightGo.AddComponent<Light>();
            this.glow.type = LightType.Point;
            this.glow.color = Green;
            this.glow.range = 1.4f * this.height;
            this.glow.intensity = 0f;

            // The portal starts at near-zero scale and only grows through LateUpdate. This avoids
            // a full-size frame before the first update.
            this.portal.transform.localScale = Vector3.one * 0.0001f;
            // Play is called after all the modules are set, because MakeSystem stops each system
            // and turns off playOnAwake.
            foreach (ParticleSystem ps in new[] { this.smoke, this.rim, this.stars, this.sparks })
                if (ps) ps.Play();
        }

        /// <summary>
        /// Puts up and recolors one of the game's own portal prefabs, stripped to its visuals and
        /// scaled to the character. Returns false (and says why) when the setting names none or
        /// the prefab can't be loaded, so the caller keeps the built one.
        /// </summary>
        bool TryAddGamePortal(string choice)
        {
            string address;
            // Lookup ignores case and surrounding spaces. A null, empty or unlisted setting falls
            // back to the built portal without a warning.
            if (string.IsNullOrEmpty(choice) ||
                !PortalAddresses.TryGetValue(choice.Trim().ToLowerInvariant(), out address))
            {
                Log.Info("[HexPortal] lobby portal set to '" + choice + "', using the hand-built one");
                return false;
            }

            GameObject prefab;
            try
            {
                // This blocks until the asset has loaded, so the portal appears in the same frame.
                // Any thrown error is logged and treated as missing.
                prefab = Addressables.LoadAssetAsync<GameObject>(address).WaitForCompletion();
            }
            catch (Exception e)
            {
                Log.Warning("[HexPortal] couldn't load " + address + ": " + e.Message);
                return false;
            }
            if (!prefab) { Log.Warning("[HexPortal] " + address + " loaded nothing, using the hand-built portal"); return false; }

            // Copied while inactive and stripped as a copy, so the loaded prefab is never touched.
            bool wasActive = prefab.activeSelf;
            // The prefab is deactivated so that the copy's behaviours do not wake before they are
            // stripped. The finally block restores the prefab's own active state even if
            // Instantiate throws.
            prefab.SetActive(false);
            GameObject go;
            try { go = UObject.Instantiate(prefab); }
            finally { prefab.SetActive(wasActive); }
            go.name = "GamePortal";
            StripToVisuals(go);
            EffectRecolor.Recolor(go, Green);

            // Measured at the origin, then scaled to fit the character.
            go.transform.position = Vector3.zero;
            go.transform.rotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            // Bounds are read at the identity transform, so the size measured is the prefab's own
            // size in world units.
            go.SetActive(true);

            Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
            bool any = false;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue; // particles don't count toward the size
                if (!any) { bounds = r.bounds; any = true; } else bounds.Encapsulate(r.bounds);
            }
            // Nothing solid left to measure by: assume a stock portal's size.
            if (!any || bounds.size.y < 0.01f)
                bounds = new Bounds(Vector3.up * 2f, new Vector3(4f, 4f, 0.5f));

            const float scale = 1.35f;
            // The portal is scaled to 1.35 × the character height. For example, with a height of 2
            // and a measured height of 4, fit is 0.675. The 0.01 floor guards against division by
            // zero.
            float fit = scale * this.height / Mathf.Max(bounds.size.y, 0.01f);

            // A portal that is deeper than it is wide gets turned to face the other way.
            bool faceX = bounds.size.x < bounds.size.z;
            Vector3 offset = bounds.center;

            GameObject holder = new GameObject("GamePortalHolder");
            holder.transform.SetParent(this.portal.transform, false);
            // The external portal sits slightly behind the portal root, at -0.06 × height.
            holder.transform.localPosition = new Vector3(0f, 0f, -0.06f * this.height);
            holder.transform.localRotation = faceX ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.identity;
            holder.transform.localScale = Vector3.one * fit;
            go.transform.SetParent(holder.transform, false);
            // Subtracting the bounds centre puts the middle of the mesh on the holder. The
            // holder's scale then grows it about that point.
            go.transform.localPosition = -offset;

            // Its effects scale with the holder.
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                // With Hierarchy scaling, the prefab's particles shrink and grow with the holder
                // and the opening and closing scale. Otherwise they would keep their stock size.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                ps.Play(false);
            }

            Log.Info($"[HexPortal] using {address} (size {bounds.size}, scale {fit:0.00}, faces {(faceX ? "X" : "Z")})");
            return true;
        }

        /// <summary>
        /// Strips a packaged effect down to what you see: only the behaviours that rotate,
        /// animate, scale, flicker, shake, billboard, oscillate or spin stay, everything else
        /// goes, and so do colliders, rigidbodies, networked identities and audio sources.
        /// </summary>
        static void StripToVisuals(GameObject go)
        {
            // Some components cannot be destroyed while another on the same object depends on
            // them. The throw is swallowed, and the second pass removes them once the dependent
            // one is gone.
            for (int pass = 0; pass < 2; pass++) // some behaviours can only go once their neighbours have
                foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // A behaviour destroyed earlier in the same pass still appears in the array,
                    // so it is skipped here.
                    if (!b) continue;
                    string type = b.GetType().Name;
                    // The keep list matches substrings of the type name. Any behaviour whose name
                    // contains one of these words survives, whatever else it does.
                    if (type.Contains("Rotate") || type.Contains("AnimateShader") ||
                        type.Contains("ScaleCurve") || type.Contains("Flicker") ||
                        type.Contains("Shake") || type.Contains("Billboard") ||
                        type.Contains("Oscillat") || type.Contains("Spin")) continue;
                    try { UObject.DestroyImmediate(b); } catch { }
                }

            foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) UObject.DestroyImmediate(c);
            foreach (Rigidbody r in go.GetComponentsInChildren<Rigidbody>(true)) UObject.DestroyImmediate(r);
            foreach (NetworkIdentity n in go.GetComponentsInChildren<NetworkIdentity>(true)) UObject.DestroyImmediate(n);

            foreach (AudioSource a in go.GetComponentsInChildren<AudioSource>(true)) UObject.DestroyImmediate(a);
        }

        // ────────────────────────────────────────────────────────── parts

        ParticleSystem MakeSystem(string name, Material mat, bool local)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(this.portal.transform, false);
            go.transform.localPosition = new Vector3(0f, 0f, 0.02f * this.height);

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // A new ParticleSystem may already be playing. Stopping and clearing it makes sure
            // nothing emits before the modules are configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.simulationSpace = local
                ? ParticleSystemSimulationSpace.Local
                : ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;

            ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = mat;
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            // The negative sorting fudge draws these particles in front of other transparent
            // surfaces at a similar depth, such as the black disc behind them.
            rend.sortingFudge = -20f;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = this.rx;
            // Scaling Y by ry/rx turns the circle into the disc's ellipse. For example, 1.2 / 0.8
            // gives 1.5.
            shape.scale = new Vector3(1f, this.ry / this.rx, 1f);
            return ps;
        }

        void ConfigureCorona(ParticleSystem ps)
        {
            ParticleSystem.MainModule main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.03f * this.height, 0.12f * this.height);
            main.startSize = new ParticleSystem.MinMaxCurve(0.18f * this.height, 0.34f * this.height);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(Green, new Color(0.15f, 0.8f, 0.25f, 1f));
            main.maxParticles = 400;

            ParticleSystem.ShapeModule shape = ps.shape;
            // A thickness of 0.05 spawns particles in the outer 5% of the radius.
            shape.radiusThickness = 0.05f; // on the boundary, feathering inward

            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 110f;
            em.SetBursts(new[] { new ParticleSystem.Burst(0.02f, (short)60) });

            ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-0.8f, 0.8f);

            // ...and the smoke curling round the centre.
            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            // Only Z orbit is set, so particles circle within the disc's plane around its centre.
            vel.orbitalX = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.orbitalY = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.orbitalZ = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);

            ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // The multiplier of 1 times the curve grows each puff from 0.6 to 1.4 of its start
            // size over its life.
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.6f), new Keyframe(1f, 1.4f)));

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = Fade(Green, 0.55f, 0.25f);
        }

        void ConfigureRim(ParticleSystem ps)
        {
            ParticleSystem.MainModule main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f * this.height, 0.1f * this.height);
            main.startColor = new ParticleSystem.MinMaxGradient(GreenHot, Green);
            main.maxParticles = 400;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.radius = this.rx * 0.98f;
            shape.radiusThickness = 0f; // ON the rim, so it always covers the edge

            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 260f;

            // The edge spins: fire being pulled round in a vortex.
            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.orbitalX = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.orbitalY = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.orbitalZ = new ParticleSystem.MinMaxCurve(2f, 3f);

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = Fade(GreenHot, 1f, 0.15f);
        }

        void ConfigureStars(ParticleSystem ps)
        {
            ParticleSystem.MainModule main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.8f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.012f * this.height, 0.035f * this.height);
            main.startColor = new ParticleSystem.MinMaxGradient(Color.white, new Color(0.7f, 1f, 0.75f, 1f));
            main.maxParticles = 150;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.radius = this.rx * 0.85f;
            shape.radiusThickness = 1f; // the whole disc, which shrinks as it closes

            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 55f;
            em.SetBursts(new[] { new ParticleSystem.Burst(0.02f, (short)50) });

            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.orbitalX = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.orbitalY = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.orbitalZ = new ParticleSystem.MinMaxCurve(0.12f, 0.2f);

            ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
            sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0f), new Keyframe(OpenTime, 1f),
                new Keyframe(0.55f, 0.5f), new Keyframe(0.75f, 1f), new Keyframe(1f, 0f)));
        }

        void ConfigureSparks(ParticleSystem ps)
        {
            ParticleSystem.MainModule main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.25f * this.height, 0.8f * this.height);
            main.startSize = new ParticleSystem.MinMaxCurve(0.012f * this.height, 0.03f * this.height);
            main.startColor = new ParticleSystem.MinMaxGradient(GreenHot, Green);
            main.gravityModifier = 0.25f; // thrown out, then falling
            main.maxParticles = 300;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.radiusThickness = 0f;

            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 18f;
            em.SetBursts(new[] { new ParticleSystem.Burst(0.02f, (short)55) });

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = Fade(GreenHot, 1f, 0f);

            // Stretched along their flight, so these read as thrown sparks.
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch;
            // Stretch length follows speed: 0.06 × velocity plus 1.5 × the particle size.
            r.velocityScale = 0.06f;
            r.lengthScale = 1.5f;
        }

        static ParticleSystem.MinMaxGradient Fade(Color c, float peak, float fadeIn)
        {
            Gradient g = new Gradient();
            // The alpha goes 0 → peak at fadeIn → 0 at the end of life. fadeIn is floored at 0.01
            // so the peak key never sits on the first key; a fadeIn of 0 is used for sparks.
            g.SetKeys(
                new[] { new GradientColorKey(c, 0f), new GradientColorKey(c, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(peak, Mathf.Max(0.01f, fadeIn)), new GradientAlphaKey(0f, 1f) });
            return new ParticleSystem.MinMaxGradient(g);
        }

        /// <summary>
        /// An elliptical disc facing +Z: the last vertex at the centre, the others round the edge.
        /// </summary>
        static Mesh Disc(float rx, float ry)
        {
            // There are 72 rim vertices at 5-degree steps, with the centre stored last at index n.
            const int n = 72;
            Vector3[] v = new Vector3[n + 1];
            int[] t = new int[n * 3];
            v[n] = Vector3.zero;
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                v[i] = new Vector3(Mathf.Cos(a) * rx, Mathf.Sin(a) * ry, 0f);
                // Each triangle runs centre, current, next. This winding makes the front face
                // point along +Z. The modulo closes the fan back to vertex 0.
                t[i * 3] = n;
                t[i * 3 + 1] = i;
                t[i * 3 + 2] = (i + 1) % n;
            }

            Mesh m = new Mesh { vertices = v, triangles = t };
            m.RecalculateBounds();
            return m;
        }

        // ────────────────────────────────────────────────────────── materials

        /// <summary>
        /// Borrows particle materials from the game's own effects, recolored green, once per
        /// session; a generated soft dot stands in for any that can't be found.
        /// </summary>
        static void LoadMaterials()
        {
            if (materialsLoaded) return;
            // The flag is set before loading, so loading is tried only once per session, even when
            // everything falls back.
            materialsLoaded = true;

            Material smokeSrc = Harvest("RoR2/Base/Imp/ImpBlinkEffect.prefab", new[] { "smoke", "puff", "cloud", "dust" });
            Material flareSrc = Harvest("RoR2/Base/ImpBoss/ImpVoidspikeExplosion.prefab", new[] { "flare", "glow", "flash", "spark" });
            Material sparkSrc = Harvest("RoR2/Base/ImpBoss/ImpVoidspikeExplosion.prefab", new[] { "flash", "spark", "flare" });

            smokeMat = smokeSrc ? EffectRecolor.RecolorMaterial(smokeSrc, Green) : SoftMaterial(0.35f);
            flareMat = flareSrc ? EffectRecolor.RecolorMaterial(flareSrc, Green) : SoftMaterial(0.15f);
            // Sparks reuse the flare material when no spark source is found.
            sparkMat = sparkSrc ? EffectRecolor.RecolorMaterial(sparkSrc, Green) : flareMat;

            Log.Info("[HexPortal] materials: smoke=" + (smokeSrc ? smokeSrc.name : "fallback")
                + ", flare=" + (flareSrc ? flareSrc.name : "fallback")
                + ", spark=" + (sparkSrc ? sparkSrc.name : "fallback"));
        }

        /// <summary>
        /// The first particle material on a prefab whose name holds one of the preferred words,
        /// else its first particle material at all; null when it can't be loaded.
        /// </summary>
        static Material Harvest(string address, string[] prefer)
        {
            try
            {
                GameObject prefab = Addressables.LoadAssetAsync<GameObject>(address).WaitForCompletion();
                if (!prefab) return null;

                Material first = null;
                foreach (ParticleSystemRenderer r in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    foreach (Material m in r.sharedMaterials)
                    {
                        if (!m) continue;
                        Log.Info("[HexPortal] " + address + " has particle material " + m.name
                            + " (" + (m.shader ? m.shader.name : "?") + ")");
                        // The first material is remembered as a fallback, but a later renderer's
                        // preferred match still wins. The first name containing any word in the
                        // list is returned.
                        if (!first) first = m;
                        string lower = m.name.ToLowerInvariant();
                        foreach (string word in prefer)
                            if (lower.Contains(word)) return m;
                    }
                }
                return first;
            }
            catch (Exception e)
            {
                Log.Warning("[HexPortal] couldn't load " + address + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// A green material with a generated round soft dot; the higher the hardness, the
        /// faster it falls off toward the edge.
        /// </summary>
        static Material SoftMaterial(float hardness)
        {
            Material baseMat = null;
            try { baseMat = Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matGenericFlash.mat").WaitForCompletion(); }
            catch { }
            // Without the base material there is no fallback at all, and null is returned.
            if (!baseMat) return null;

            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Distance is measured from the texel grid's true centre, 31.5, and normalised
                    // so the edge midpoints reach 1. Corners go past 1 and clamp to clear.
                    float dist = new Vector2(x - 31.5f, y - 31.5f).magnitude / 32f;
                    // The exponent is 1 + 4 × hardness. For example, 0.35 gives 2.4 for smoke and
                    // 0.15 gives 1.6 for flares, so the smoke falls off faster.
                    float alpha = Mathf.Pow(Mathf.Clamp01(1f - dist), 1f + hardness * 4f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            tex.Apply();

            Material mat = EffectRecolor.RecolorMaterial(baseMat, Green);
            mat.mainTexture = tex;
            return mat;
        }

        // ────────────────────────────────────────────────────────── easing

        static float EaseOutBack(float t)
        {
            // Shifting t to the range -1..0 makes the polynomial give 0 at t=0 and 1 at t=1.
            // Example: t=0.5 becomes -0.5, and 1 + 0.25 × (−1.35 + 1.7) = 1.0875, which is the
            // overshoot.
            t = Mathf.Clamp01(t) - 1f;
            return 1f + t * t * (2.7f * t + 1.7f);
        }

        /// <summary>
        /// Cubic ease-in, so the shrink starts slowly and ends fast. For example, 0.5 gives 0.125.
        /// </summary>
        static float EaseIn(float t) => t * t * t;
    }
}
