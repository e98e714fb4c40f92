/*
 * Draws a fading ribbon behind a weapon mesh. While emitting, LateUpdate records two world points
 * on the blade each frame and rebuilds a mesh joining the recent samples, dropping those older
 * than lifetime. Setup waits for the first emitting frame: Init loads a shared recolored material,
 * picks the blade's long axis and creates the unparented renderer object, and if no material is
 * found the component stops for good. OnDisable clears the ribbon and OnDestroy removes the
 * separate object and its mesh.
 */
using System.Collections.Generic;
using HexcasterMod.Modules;
using R2API;
using RoR2;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster.Components
{
    // Cheap weapon afterimage: while `emitting` is set, each frame's blade segment gets a ribbon,
    // which fades over `lifetime`. The ribbon itself is a separate root-level mesh object (never
    // parented, never touched by bone animation).
    public class BladeTrail : MonoBehaviour
    {
        public float lifetime = 0.16f;
        public Color color = new Color(0.35f, 1f, 0.4f, 0.85f);
        public bool emitting;

        private Mesh mesh;
        private GameObject trailObject;

        // Sample points are measured along the weapon mesh's long axis (model-local), so the trail
        // hugs whatever blade length the loadout gives it.
        private Vector3 tipLocal;
        private Vector3 baseLocal;

        private struct Sample { public Vector3 a; public Vector3 b; public float t; }
        /// <summary>
        /// Ordered oldest first because samples are only appended, which lets expiry drop a prefix.
        /// </summary>
        private readonly List<Sample> samples = new List<Sample>();
        /// <summary>
        /// Reused buffers, cleared and refilled on each rebuild rather than reallocated.
        /// </summary>
        private readonly List<Vector3> verts = new List<Vector3>();
        private readonly List<Color> colors = new List<Color>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        private readonly List<int> tris = new List<int>();

        private bool ready;
        private bool failed;
        /// <summary>
        /// Records that the mesh holds geometry, so the idle path clears it once and then does
        /// nothing.
        /// </summary>
        private bool meshDirty;

        /// <summary>
        /// Shared by all trails, loaded synchronously through Addressables and recolored on first
        /// use; a failed load leaves it null, so the next trail to initialise tries again.
        /// </summary>
        private static Material material;
        private static Material GetMaterial()
        {
            if (material) return material;
            try
            {
                Material source = UnityEngine.AddressableAssets.Addressables
                    .LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matGenericTrail.mat").WaitForCompletion();
                if (source) material = EffectRecolor.RecolorMaterial(source);
            }
            catch (System.Exception e) { Log.Warning("BladeTrail: couldn't load trail material: " + e.Message); }
            return material;
        }

        private void Init()
        {
            Material sharedMaterial = GetMaterial();
            if (!sharedMaterial)
            {
                failed = true;
                Log.Warning("BladeTrail: no usable shader found, trail disabled");
                return;
            }

            MeshFilter sourceFilter = GetComponent<MeshFilter>();
            // With no mesh, the default bounds describe a 1-unit blade along y starting at the
            // origin.
            Bounds b = sourceFilter && sourceFilter.sharedMesh ? sourceFilter.sharedMesh.bounds : new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(0.05f, 1f, 0.05f));
            Vector3 size = b.size;
            // Picks the largest bounds dimension: for size (0.05, 1, 0.05) the axis is 1, giving
            // ends (0, 0, 0) and (0, 1, 0).
            int axis = size.x > size.y ? (size.x > size.z ? 0 : 2) : (size.y > size.z ? 1 : 2);
            Vector3 end0 = b.center; end0[axis] = b.min[axis];
            Vector3 end1 = b.center; end1[axis] = b.max[axis];
            // Tip = whichever end sits farther from the grip (model origin).
            if (end0.sqrMagnitude > end1.sqrMagnitude) { Vector3 swap = end0; end0 = end1; end1 = swap; }
            tipLocal = end1;
            // With those ends the tip is (0, 1, 0) and the inner edge (0, 0.3, 0), so the ribbon
            // covers the outer 70% of the blade.
            baseLocal = Vector3.Lerp(end0, end1, 0.3f); // inner edge of the ribbon

            // Left at the world origin with no parent, so the world-space sample points used as
            // vertices render where they were taken.
            trailObject = new GameObject("HexBladeTrail");
            mesh = new Mesh();
            mesh.MarkDynamic();
            trailObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = trailObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = sharedMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            ready = true;
        }

        // Sampled and rebuilt after the animator has written this frame's pose, so the trail
        // follows the blade.
        private void LateUpdate()
        {
            if (failed)
                return;
            if (!ready)
            {
                // Init waits for the first emitting frame, so a trail that never swings never
                // loads the material.
                if (!emitting)
                    return;
                Init();
                if (!ready)
                    return;
            }

            if (!emitting && samples.Count == 0)
            {
                if (meshDirty) { mesh.Clear(); meshDirty = false; }
                return;
            }

            float now = Time.time;
            // Taken in world space, so older samples stay where the blade was and form the streak.
            if (emitting)
                samples.Add(new Sample { a = transform.TransformPoint(baseLocal), b = transform.TransformPoint(tipLocal), t = now });

            int expired = 0;
            // A sample expires once it is older than lifetime: with 0.16, a sample from time 1.00
            // is dropped on the first frame after 1.16.
            while (expired < samples.Count && now - samples[expired].t > lifetime)
                expired++;
            if (expired > 0)
                samples.RemoveRange(0, expired);

            Rebuild(now);
            meshDirty = true;
        }

        private void Rebuild(float now)
        {
            mesh.Clear();
            int n = samples.Count;
            // A single sample has no segment to draw, so the mesh stays empty.
            if (n < 2)
                return;

            verts.Clear();
            colors.Clear();
            tris.Clear();
            uvs.Clear();

            for (int i = 0; i < n; i++)
            {
                // Alpha falls linearly with age: at half the lifetime fade is 0.5, so with the
                // default color the tip edge has alpha 0.425 and the inner edge a quarter of that.
                float fade = 1f - (now - samples[i].t) / lifetime;
                Color bright = color;
                bright.a *= fade;
                Color dim = color;
                dim.a *= fade * 0.25f;

                float u = 1f - fade; // 0 = newest, 1 = about to expire
                verts.Add(samples[i].a);
                colors.Add(dim);
                uvs.Add(new Vector2(u, 0f));
                verts.Add(samples[i].b);
                colors.Add(bright);
                uvs.Add(new Vector2(u, 1f));

                if (i > 0)
                {
                    // Sample i owns vertices 2i (inner) and 2i+1 (tip); each segment joins that
                    // pair to the previous one as a two-triangle quad.
                    int v = i * 2;
                    // Both windings, so the ribbon shows from either side.
                    tris.Add(v - 2); tris.Add(v - 1); tris.Add(v); tris.Add(v); tris.Add(v - 1); tris.Add(v + 1);
                    tris.Add(v); tris.Add(v - 1); tris.Add(v - 2); tris.Add(v + 1); tris.Add(v - 1); tris.Add(v);
                }
            }

            mesh.SetVertices(verts);
            mesh.SetColors(colors);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
        }

        private void OnDisable()
        {
            // Dropping samples means a re-enabled trail does not stretch a ribbon from where the
            // blade used to be.
            samples.Clear();
            if (mesh) mesh.Clear();
        }

        private void OnDestroy()
        {
            // The ribbon object has no parent, so it would outlive the weapon unless destroyed
            // here.
            if (trailObject) Object.Destroy(trailObject);
            if (mesh) Object.Destroy(mesh);
        }
    }
}
