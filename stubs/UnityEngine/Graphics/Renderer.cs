// Stand-in for Unity's rendering types (engine not available here): renderers, lights and cameras hold their settings only.
using System;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] materials = Array.Empty<Material>();
        public bool enabled = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;

        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                Material[] m = materials.Length > 0 ? (Material[])materials.Clone() : new Material[1];
                m[0] = value;
                materials = m;
            }
        }

        // World bounds of the mesh drawn (the MeshFilter's, or a skinned renderer's own).
        public Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                Mesh mesh = this is SkinnedMeshRenderer skinned ? skinned.sharedMesh : filter ? filter.sharedMesh : null;
                if (!mesh) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds, world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = Array.Empty<Transform>();
        public Transform rootBone;
    }

    public class LineRenderer : Renderer
    {
        public Gradient colorGradient = new Gradient();
    }

    public class TrailRenderer : Renderer
    {
        public Gradient colorGradient = new Gradient();
        public float time = 5f, startWidth = 1f, endWidth = 1f, minVertexDistance = 0.1f;
    }

    public enum ParticleSystemRenderMode { Billboard, Stretch }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float sortingFudge, velocityScale, lengthScale = 2f;
    }

    public enum LightType { Spot, Directional, Point }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f, intensity = 1f;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public RenderTexture targetTexture;

        /// <summary>
        /// Any active, enabled Camera is returned, the first found. Unity returns the first enabled
        /// camera tagged MainCamera, or null when there is none.
        /// </summary>
        public static Camera main => FindObjectOfType<Camera>();

        /// <summary>
        /// Only the field of view and the world pose are copied, while Unity's CopyFrom copies all
        /// of the camera's settings, targetTexture included.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        // Nothing is drawn here: the target is filled blank.
        public void Render()
        {
            if (targetTexture) targetTexture.Allocate(targetTexture.width, targetTexture.height, Color.black);
        }
    }
}
