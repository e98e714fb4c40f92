// Stand-in for Unity's rendering types (engine not available here): Mesh and MeshFilter hold their data only.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object
    {
        public Vector3[] vertices = Array.Empty<Vector3>();
        public int[] triangles = Array.Empty<int>();
        public Vector3[] normals = Array.Empty<Vector3>();
        public Vector2[] uv = Array.Empty<Vector2>();
        public Color[] colors = Array.Empty<Color>();
        public BoneWeight[] boneWeights = Array.Empty<BoneWeight>();
        public Matrix4x4[] bindposes = Array.Empty<Matrix4x4>();
        public Bounds bounds;

        public int vertexCount => vertices.Length;

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }
        public void SetNormals(List<Vector3> inNormals) { normals = inNormals.ToArray(); }
        public void SetColors(List<Color> inColors) { colors = inColors.ToArray(); }
        /// <summary>
        /// Channels other than 0 are dropped here, while Unity keeps each UV channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        /// <summary>
        /// The submesh index is ignored and the single triangles array is replaced, while Unity
        /// sets the triangles of that submesh only.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) { triangles = inTriangles.ToArray(); }
        public void MarkDynamic() { }

        public void Clear()
        {
            vertices = Array.Empty<Vector3>(); triangles = Array.Empty<int>(); normals = Array.Empty<Vector3>();
            uv = Array.Empty<Vector2>(); colors = Array.Empty<Color>(); boneWeights = Array.Empty<BoneWeight>();
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (Vector3 v in vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                Vector3 f = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]).normalized;
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }
}
