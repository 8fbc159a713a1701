// Stand-in for Unity (UnityEngine): Mesh - real vertex/index data (getters return copies, missing channels are empty arrays).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector4[] tans = new Vector4[0];
        Vector2[] uv0 = new Vector2[0], uv1 = new Vector2[0];
        Color[] cols = new Color[0];
        List<int[]> subs = new List<int[]> { new int[0] };
        List<MeshTopology> topos = new List<MeshTopology> { MeshTopology.Triangles };

        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Always true here, even after UploadMeshData; in Unity, UploadMeshData(true) makes the
        /// mesh unreadable and isReadable then returns false.
        /// </summary>
        public bool isReadable => true;

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        /// <summary>
        /// The vertex and channel setters accept arrays of any length. Unity reports an error when
        /// a per-vertex channel's length differs from the vertex count.
        /// </summary>
        public Vector3[] vertices { get { return Copy(verts); } set { verts = Copy(value); } }
        public Vector3[] normals { get { return Copy(norms); } set { norms = Copy(value); } }
        public Vector4[] tangents { get { return Copy(tans); } set { tans = Copy(value); } }
        public Vector2[] uv { get { return Copy(uv0); } set { uv0 = Copy(value); } }
        public Vector2[] uv2 { get { return Copy(uv1); } set { uv1 = Copy(value); } }
        public Color[] colors { get { return Copy(cols); } set { cols = Copy(value); } }
        /// <summary>
        /// Write-only here. Unity's colors32 also has a getter.
        /// </summary>
        public Color32[] colors32
        {
            set { cols = new Color[value == null ? 0 : value.Length]; for (int i = 0; i < cols.Length; i++) cols[i] = value[i]; }
        }

        // All submeshes' indices; setting makes a single submesh and recalculates bounds.
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in subs) all.AddRange(s); return all.ToArray(); }
            // Indices are stored without checking them against the vertex count. Unity rejects
            // indices that point past the last vertex.
            set { subs = new List<int[]> { Copy(value) }; topos = new List<MeshTopology> { MeshTopology.Triangles }; RecalculateBounds(); }
        }

        public int subMeshCount
        {
            get { return subs.Count; }
            set
            {
                while (subs.Count > Math.Max(0, value)) { subs.RemoveAt(subs.Count - 1); topos.RemoveAt(topos.Count - 1); }
                while (subs.Count < value) { subs.Add(new int[0]); topos.Add(MeshTopology.Triangles); }
            }
        }

        public void SetVertices(List<Vector3> v) { verts = v.ToArray(); }
        public void SetNormals(List<Vector3> n) { norms = n.ToArray(); }
        public void SetTangents(List<Vector4> t) { tans = t.ToArray(); }
        public void SetColors(List<Color> c) { cols = c.ToArray(); }
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Unity accepts UV channels 0 to 7.
            if (channel == 0) uv0 = uvs.ToArray();
            else if (channel == 1) uv1 = uvs.ToArray();
            else throw new ArgumentOutOfRangeException(nameof(channel), "stand-in keeps UV channels 0 and 1 only");
        }
        public void SetTriangles(List<int> tris, int submesh) => SetIndices(tris, MeshTopology.Triangles, submesh);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh)
        {
            if (submesh < 0 || submesh >= subs.Count) throw new IndexOutOfRangeException("Failed setting indices. Submesh index is out of bounds.");
            subs[submesh] = indices.ToArray();
            topos[submesh] = topology;
            RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => Copy(subs[submesh]);
        public int[] GetIndices(int submesh) => Copy(subs[submesh]);
        public MeshTopology GetTopology(int submesh) { if (submesh < 0 || submesh >= subs.Count) throw new IndexOutOfRangeException(); return topos[submesh]; }
        /// <summary>
        /// Empty here. In Unity this uploads the data to the GPU, and a true argument also frees
        /// the CPU copy.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        // Per-triangle UV tangents summed per vertex, orthogonalised against the normal; w is the handedness.
        public void RecalculateTangents()
        {
            int c = verts.Length;
            var t = new Vector3[c]; var bt = new Vector3[c];
            if (uv0.Length == c)
                foreach (var s in subs)
                    for (int i = 0; i + 2 < s.Length; i += 3)
                    {
                        int a = s[i], b = s[i + 1], d = s[i + 2];
                        Vector3 e1 = verts[b] - verts[a], e2 = verts[d] - verts[a];
                        Vector2 w1 = uv0[b] - uv0[a], w2 = uv0[d] - uv0[a];
                        float det = w1.x * w2.y - w2.x * w1.y;
                        if (Math.Abs(det) < 1e-12f) continue;
                        float r = 1f / det;
                        var sd = (e1 * w2.y - e2 * w1.y) * r; var td = (e2 * w1.x - e1 * w2.x) * r;
                        t[a] += sd; t[b] += sd; t[d] += sd; bt[a] += td; bt[b] += td; bt[d] += td;
                    }
            var o = new Vector4[c];
            for (int i = 0; i < c; i++)
            {
                var n = norms.Length == c ? norms[i] : Vector3.zero;
                var x = (t[i] - n * Vector3.Dot(n, t[i])).normalized;
                if (x.sqrMagnitude == 0f) x = n.sqrMagnitude > 0f ? Vector3.Ortho(n) : Vector3.right;
                o[i] = new Vector4(x.x, x.y, x.z, Vector3.Dot(Vector3.Cross(n, x), bt[i]) < 0f ? -1f : 1f);
            }
            tans = o;
        }

        // For SkinnedMeshRenderer.BakeMesh: copy every channel and submesh of `src`, with `v` as the vertices.
        internal void CopyFrom(Mesh src, Vector3[] v)
        {
            verts = Copy(v); norms = Copy(src.norms); tans = Copy(src.tans); uv0 = Copy(src.uv0); uv1 = Copy(src.uv1); cols = Copy(src.cols);
            subs = new List<int[]>();
            foreach (var s in src.subs) subs.Add(Copy(s));
            indexFormat = src.indexFormat;
            RecalculateBounds();
        }
    }
}
