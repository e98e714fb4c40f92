/*
 * Lights a sword's emission from a charge fraction read each frame off the owner's
 * PatronController. Start makes a per-instance material copy and a grey mask from a blade height
 * map shared by all instances. LateUpdate rounds the fraction to a level, redraws the mask only
 * when that level changes, sets the emission power, and starts or stops a recoloured flame clone
 * while the charge is active. KeepMaterial keeps the copy in the model's renderer list so the
 * model's refresh applies it.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HexcasterMod.Survivors.Hexcaster.Components
{
    // The sword (the recoloured RapierModel blade) glows as the charge fills. The mask is a
    // sheet walked over the blade: black is plain steel, white is lit, and the line climbs
    // from hilt to tip as the charge rises. At full charge the whole blade is lit.
    //
    // The mask is built from a height map of the blade, read once and shared, and redrawn
    // only when the shown level changes.
    public class SwordGlow : MonoBehaviour
    {
        /// <summary>
        /// Mask width and height; the height map is requested at this size, so it is indexed
        /// exactly like pixels.
        /// </summary>
        const int size = 256;
        const int levels = 40;
        // Soft edge between a level and the next, so the climb is not a staircase.
        const float softEdge = 0.12f;

        /// <summary>
        /// Shared by every instance; triedMap keeps a failed build from being retried.
        /// </summary>
        static float[] heightMap;
        static bool triedMap;

        CharacterModel model;
        Renderer swordRenderer;
        CharacterBody body;
        PatronController controller;

        Material material;
        Texture2D mask;
        Color32[] pixels;
        int shownLevel = -1;
        static GameObject firePrefab;
        static bool triedFire;
        ParticleSystem[] fire;
        bool burning;

        void Start()
        {
            if (!triedMap)
            {
                triedMap = true;
                try { heightMap = RapierModel.BladeHeightMap(size); }
                catch (Exception e) { Log.Warning("SwordGlow: couldn't map the blade: " + e.Message); }
            }

            swordRenderer = GetComponent<Renderer>();
            model = GetComponentInParent<CharacterModel>();
            // Without a height map, renderer or model there is nothing to drive, so the component
            // disables itself.
            if (heightMap == null || !swordRenderer || !model) { enabled = false; return; }

            mask = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "texHexcasterSwordGlow",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            pixels = new Color32[size * size];

            // A copy, so emission changes here do not reach other users of the base material.
            material = new Material(RapierModel.GetMaterial()) { name = "matHexcasterSwordGlow" };
            if (material.HasProperty("_EmTex")) material.SetTexture("_EmTex", mask);
            if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", EffectRecolor.green);
            if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", 0f);

            Redraw(0);
        }

        void LateUpdate()
        {
            // The model's body may not be set yet at Start, so it is picked up here; without a
            // PatronController nothing lights.
            if (!body && model.body)
            {
                body = model.body;
                controller = body.GetComponent<PatronController>();
            }
            KeepMaterial();

            bool active = controller && controller.PatronActive;
            var fraction = controller ? controller.DisplayFraction(out _) : 0f;

            // Any charge above zero shows at least one level.
            var level = Mathf.RoundToInt(fraction * levels);
            // Example: a fraction of 0.01 gives 0.4, which rounds to 0 and is lifted to 1; a
            // fraction of 0.5 gives 20.
            if (fraction > 0 && level == 0) level = 1;
            if (level != shownLevel) Redraw(level);

            // Rises with the charge while loading, and pulses while active.
            var power = level == 0 ? 0f
                      : active ? 3.5f + 1.5f * Mathf.Sin(Time.time * 6f)
                      : 1f + 2f * fraction;
            // Worked values: loading at fraction 0.5 gives power 2; while active the power swings
            // between 2 and 5, about once a second.
            if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", power);

            // Flames show only while active, while the sword is actually drawn and while the model
            // is visible.
            var wantBurn = active && swordRenderer.enabled && swordRenderer.gameObject.activeInHierarchy
                           && model.invisibilityCount <= 0;
            if (wantBurn != burning) SetBurning(wantBurn);
        }

        // Whether the sword is burning and a flame effect was made.
        public bool Burning => burning && fire != null;

        // The vanilla fire effect, cloned once, stripped to its visuals and recoloured.
        static GameObject GetFirePrefab()
        {
            // Tried once; after a failure firePrefab stays null and every later caller gets null.
            if (triedFire) return firePrefab;
            triedFire = true;
            try
            {
                var source = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/VFX/FireEffect.prefab").WaitForCompletion();
                if (!source) return null;
                firePrefab = R2API.PrefabAPI.InstantiateClone(source, "HexcasterSwordFire", false);
                HexPortalIntro.StripToVisuals(firePrefab);
                EffectRecolor.Recolor(firePrefab);
            }
            catch (Exception e) { Log.Warning("SwordGlow: couldn't make the sword fire: " + e.Message); firePrefab = null; }
            return firePrefab;
        }

        void SetBurning(bool on)
        {
            burning = on;
            // The instance is built on the first turn-on and kept; later toggles only play or stop
            // it.
            if (on && fire == null)
            {
                var source = GetFirePrefab();
                // With no prefab, burning is still set but fire stays null, so Burning reports
                // false.
                if (!source) return;
                var instance = Instantiate(source, transform);
                instance.transform.localPosition = Vector3.zero;
                instance.transform.localRotation = Quaternion.identity;
                instance.transform.localScale = Vector3.one;
                fire = instance.GetComponentsInChildren<ParticleSystem>(true);

                // Emit the flames from the blade's own mesh.
                foreach (var ps in fire)
                {
                    var shape = ps.shape;
                    shape.enabled = true;
                    if (swordRenderer is SkinnedMeshRenderer skinned)
                    {
                        shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
                        shape.skinnedMeshRenderer = skinned;
                    }
                    else if (swordRenderer is MeshRenderer meshRenderer)
                    {
                        shape.shapeType = ParticleSystemShapeType.MeshRenderer;
                        shape.meshRenderer = meshRenderer;
                    }

                    // Particles live in world space, so they trail behind the moving sword.
                    var main = ps.main;
                    main.simulationSpace = ParticleSystemSimulationSpace.World;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    main.loop = true;
                    // Smaller flames to fit the blade.
                    main.startSizeMultiplier *= 0.6f;

                    var emission = ps.emission;
                    // Keeps the rate within 10 to 60: 5 becomes 10, and 100 becomes 60.
                    emission.rateOverTimeMultiplier = Mathf.Clamp(emission.rateOverTimeMultiplier, 10f, 60f);
                }
            }
            if (fire == null) return;

            foreach (var ps in fire)
                if (ps)
                {
                    // Every system is in the array, so none is driven through its parent;
                    // StopEmitting lets live flames finish.
                    if (on) ps.Play(false);
                    else ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                }

            // Lights under the sword, including those in the flame, follow the same state.
            foreach (var light in GetComponentsInChildren<Light>(true)) light.enabled = on;
        }

        // RendererInfo is a struct, so it is changed in place in the array, and the model's own
        // refresh is the only thing that puts materials on the renderers.
        void KeepMaterial()
        {
            // Runs every frame, so if the entry is reset to another material it is put back on the
            // next frame.
            var infos = model.baseRendererInfos;
            if (infos == null) return;
            for (var i = 0; i < infos.Length; i++)
            {
                if (infos[i].renderer != swordRenderer) continue;
                if (infos[i].defaultMaterial == material) return;
                infos[i].defaultMaterial = material;
                swordRenderer.sharedMaterial = material;
                model.materialsDirty = true;
                return;
            }
        }

        void Redraw(int level)
        {
            shownLevel = level;
            var line = level / (float)levels;
            for (var i = 0; i < pixels.Length; i++)
            {
                var z = heightMap[i];
                // Negative heights are off the blade and stay dark. At level 20 the line is 0.5: z
                // 0.44 gives 0.06/0.12+0.5 = 1, fully lit; z 0.5 gives 0.5, grey 127; z 0.56 gives
                // 0, dark.
                var visible = z < 0 || level == 0 ? 0f
                            : level >= levels ? 1f
                            : Mathf.SmoothStep(0f, 1f, (line - z) / softEdge + 0.5f);
                var g = (byte)(visible * 255);
                pixels[i] = new Color32(g, g, g, 255);
            }
            mask.SetPixels32(pixels);
            // Uploads the pixels; without it the material would keep showing the previous level.
            mask.Apply(false);
        }

        void OnDestroy()
        {
            // Frees only this instance's material and mask; the shared map and prefab stay.
            if (material) Destroy(material);
            if (mask) Destroy(mask);
        }
    }
}
