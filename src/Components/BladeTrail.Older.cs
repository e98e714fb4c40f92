/*
 * Draws a fading ribbon behind a blade model. On the first LateUpdate while emitting, Init loads a
 * shared material once, finds the model's longest axis and picks a base point and a tip point
 * along it. It then builds a separate trail object with its own dynamic mesh. After that, each
 * LateUpdate records the two points in world space while emitting, drops samples older than
 * lifetime, and has Rebuild turn the remaining samples into a strip of quads whose alpha fades
 * with age.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace HexcasterMod.Survivors.Hexcaster.Components
{
    /// <summary>
    /// Leaves a fading ribbon behind this blade model, spanning from near its base to its tip.
    /// A sample is taken every rendered frame while emitting, and each sample fades out over
    /// a fixed lifetime.
    /// </summary>
    public class BladeTrail : MonoBehaviour
    {
        /// <summary>
        /// While true, LateUpdate records a sample every frame, and the first frame it is true also
        /// triggers Init.
        /// </summary>
        public bool emitting;
        /// <summary>
        /// Seconds a sample survives; Rebuild also divides by it to turn a sample's age into a fade
        /// factor.
        /// </summary>
        public float lifetime = 0.16f;
        public Color color = new Color(0.35f, 1f, 0.4f, 0.85f);

        /// <summary>
        /// Shared by every instance; once a load succeeds it is reused, and until then each
        /// GetMaterial call retries the load.
        /// </summary>
        private static Material material;

        private struct Sample
        {
            public Vector3 a;
            public Vector3 b;
            /// <summary>
            /// Time.time when the sample was taken.
            /// </summary>
            public float t;
        }

        private readonly List<Sample> samples = new List<Sample>();
        /// <summary>
        /// Scratch buffers reused by every Rebuild so the per-frame mesh rebuild doesn't allocate
        /// new lists.
        /// </summary>
        private readonly List<Vector3> verts = new List<Vector3>();
        private readonly List<Color> colors = new List<Color>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        private readonly List<int> tris = new List<int>();

        private Mesh mesh;
        private GameObject trailObject;
        private Vector3 tipLocal;
        private Vector3 baseLocal;
        private bool ready;
        /// <summary>
        /// Once set, LateUpdate returns at once for the rest of this component's life.
        /// </summary>
        private bool failed;

        private static Material GetMaterial()
        {
            if (material)
                return material;

            try
            {
                // the game's generic trail material, recolored
                var source = Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matGenericTrail.mat").WaitForCompletion();
                // If the load yields nothing, material stays null and the next call tries again.
                if (source)
                    material = EffectRecolor.RecolorMaterial(source);
            }
            catch (System.Exception e)
            {
                Log.Warning("BladeTrail: couldn't load trail material: " + e.Message);
            }

            return material;
        }

        private void Init()
        {
            var mat = GetMaterial();
            if (!mat)
            {
                // Marking failure keeps LateUpdate from retrying Init every frame.
                failed = true;
                Log.Warning("BladeTrail: no usable shader found, trail disabled");
                return;
            }

            var bladeMesh = GetComponent<MeshFilter>();
            // The fallback bounds describe a thin box spanning y from 0 to 1.
            Bounds b = bladeMesh && bladeMesh.sharedMesh ? bladeMesh.sharedMesh.bounds : new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(0.05f, 1f, 0.05f));
            Vector3 size = b.size;
            // Picks the largest extent; for the fallback size (0.05, 1, 0.05), x > y fails and y >
            // z holds, so axis = 1.
            int axis = size.x > size.y ? (size.x > size.z ? 0 : 2) : (size.y > size.z ? 1 : 2);

            // points at the model's two extremes along its long axis; whichever lies further from
            // the model's origin is the tip
            Vector3 low = b.center, high = b.center;
            low[axis] = b.min[axis];
            high[axis] = b.max[axis];
            // For bounds spanning y from -0.2 to 1 around the origin, low is (0,-0.2,0) and high
            // is (0,1,0); since 0.04 < 1 there is no swap, and high becomes the tip.
            if (low.sqrMagnitude > high.sqrMagnitude)
                (low, high) = (high, low);

            tipLocal = high;
            // The ribbon starts 30% of the way up, not at the very base; with the fallback bounds
            // that puts it at (0, 0.3, 0).
            baseLocal = Vector3.Lerp(low, high, 0.3f);

            // The trail object is given no parent, so its vertices are world positions, and it
            // must be destroyed separately.
            trailObject = new GameObject("HexBladeTrail");
            mesh = new Mesh();
            mesh.MarkDynamic();
            var mf = trailObject.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = trailObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;

            ready = true;
        }

        private void LateUpdate()
        {
            if (failed)
                return;

            if (!ready)
            {
                if (!emitting)
                    return;
                Init();
                if (!ready)
                    return;
            }

            float now = Time.time;

            if (emitting)
            {
                // Points are stored in world space so the ribbon stays where the blade was while
                // the blade moves on.
                samples.Add(new Sample { a = transform.TransformPoint(baseLocal), b = transform.TransformPoint(tipLocal), t = now });
            }

            // Pruning before Rebuild keeps each age at or under lifetime, so the fade factor never
            // goes negative.
            samples.RemoveAll(s => now - s.t > lifetime);

            Rebuild(now);
        }

        private void Rebuild(float now)
        {
            mesh.Clear();
            int count = samples.Count;
            // At least two samples are needed for a quad; the mesh was already cleared, so nothing
            // is drawn.
            if (count < 2)
                return;

            verts.Clear();
            colors.Clear();
            tris.Clear();
            uvs.Clear();

            for (int i = 0; i < count; i++)
            {
                // With lifetime 0.16 and a sample 0.08 s old, age = 1 - 0.5 = 0.5.
                float age = 1f - (now - samples[i].t) / lifetime; // 1f fresh -> 0 dead

                Color bright = color;
                bright.a *= age;
                Color faint = color;
                // With the default alpha 0.85 and age 0.5, the tip gets 0.425 and the base gets
                // 0.10625.
                faint.a *= age * 0.25f;

                float vCoord = 1f - age;

                verts.Add(samples[i].a);
                colors.Add(faint);
                uvs.Add(new Vector2(vCoord, 0f));

                verts.Add(samples[i].b);
                colors.Add(bright);
                uvs.Add(new Vector2(vCoord, 1f));

                if (i > 0)
                {
                    // c indexes this sample's base vertex; c-2 and c-1 are the previous sample's
                    // base and tip.
                    int c = i * 2;
                    // double-sided quad
                    tris.Add(c - 2); tris.Add(c - 1); tris.Add(c);
                    tris.Add(c); tris.Add(c - 1); tris.Add(c + 1);

                    // The same two triangles are repeated with reversed winding so the ribbon
                    // shows from both sides.
                    tris.Add(c); tris.Add(c - 1); tris.Add(c - 2);
                    tris.Add(c + 1); tris.Add(c - 1); tris.Add(c);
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
            // Clearing the samples stops a stale ribbon from reappearing when the component is
            // enabled again.
            samples.Clear();
            if (mesh)
                mesh.Clear();
        }

        private void OnDestroy()
        {
            if (trailObject)
                Destroy(trailObject);
        }
    }
}
