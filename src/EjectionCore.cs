/*
 * Cuts an opening out of meshes wherever they fall inside cylindrical columns, and makes a part's
 * interior visible from outside. HullCutter.Cut checks a mesh's bounds against the columns, splits
 * triangles near a column along their longest edge until they are short enough, then keeps each
 * piece or moves it into a hole list that can become a separate panel mesh. InteriorReveal.Build
 * copies the internal model's renderers into a group that follows the part, swapping interior
 * shaders for world shaders through a shared material cache, then cuts and static-batches the
 * copies. CutIVA instead cuts the internal model's own meshes in place, mapping vertices through
 * InternalToWorldMatrix so the columns are tested in the part's frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EjectionSeats
{
    /// <summary>Cylindrical columns that decide which triangles belong to the seat opening (removed from the hull, optionally rebuilt as panels).</summary>
    public static class HullCutter
    {
        /// <summary>
        /// Carries every vertex channel through subdivision. Lerp blends each channel and
        /// renormalizes the normal so midpoint vertices keep unit normals.
        /// </summary>
        private struct Vx { public Vector3 p, n; public Vector4 t; public Vector2 uv, uv2; public Color c;
            public static Vx Lerp(Vx a, Vx b, float k)
            { return new Vx { p = Vector3.Lerp(a.p, b.p, k), n = Vector3.Lerp(a.n, b.n, k).normalized, t = Vector4.Lerp(a.t, b.t, k),
                uv = Vector2.Lerp(a.uv, b.uv, k), uv2 = Vector2.Lerp(a.uv2, b.uv2, k), c = Color.Lerp(a.c, b.c, k) }; } }

        /// <summary>
        /// dir is used as a unit axis: Dot(rel, dir) is taken as the axial distance, which only
        /// holds at unit length. start is where the shaft begins along the axis. minFacing is the
        /// lowest |cos| between a face normal and the axis that still counts as hole.
        /// </summary>
        public struct Column { public Vector3 origin, dir; public float radius, start, minFacing; }

        // a face lying against a column's side has its outward normal across the shaft and is not part of the hole
        static bool InColumnFacing(List<Column> cols, Vector3 w, Vector3 nrm)
        {
            foreach (Column c in cols)
            {
                Vector3 rel = w - c.origin;
                float t = Vector3.Dot(rel, c.dir);
                // The shaft spans the axial range start to start + 30. For example, start 0.5
                // covers 0.5 through 30.5, and points outside that range are ignored.
                if (t < c.start || t > c.start + 30f) continue;
                // rel minus its axial part is the perpendicular offset. Squared lengths are
                // compared so no square root is needed.
                if ((rel - c.dir * t).sqrMagnitude >= c.radius * c.radius) continue;
                // A degenerate normal counts as hole. Otherwise Abs accepts faces facing either
                // way along the axis. For example, minFacing 0.5 accepts normals within 60 degrees
                // of the axis.
                if (nrm.sqrMagnitude < 1e-8f || Mathf.Abs(Vector3.Dot(nrm, c.dir)) >= c.minFacing) return true;
            }
            return false;
        }

        /// <summary>
        /// Same shaft test as InColumnFacing, without the normal check.
        /// </summary>
        static bool InColumn(List<Column> cols, Vector3 w)
        {
            foreach (Column c in cols)
            {
                Vector3 rel = w - c.origin;
                float t = Vector3.Dot(rel, c.dir);
                if (t < c.start || t > c.start + 30f) continue;
                if ((rel - c.dir * t).sqrMagnitude < c.radius * c.radius) return true;
            }
            return false;
        }

        // true when a point lies within the column's radius plus the given slack (perpendicular axis distance)
        static bool NearColumn(List<Column> cols, Vector3 w, float slack)
        {
            foreach (Column c in cols)
            {
                Vector3 rel = w - c.origin;
                float t = Vector3.Dot(rel, c.dir);
                // Looser than the shaft test: the start moves back by slack, there is no far
                // limit, and the radius grows by slack. Use it only as a prefilter.
                if (t < c.start - slack) continue;
                // Example: radius 0.6 and slack 0.35 give an accepted perpendicular distance below
                // 0.95.
                float r = c.radius + slack;
                if ((rel - c.dir * t).sqrMagnitude < r * r) return true;
            }
            return false;
        }

        // axis-aligned box, in the space m maps into, around an arbitrary bounds placed by m
        public static Bounds TransformBounds(Matrix4x4 m, Bounds b)
        {
            // Starts as a zero-size box at the mapped center, so Encapsulate only grows it to fit
            // the mapped corners.
            Bounds r = new Bounds(m.MultiplyPoint3x4(b.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z. For example, i = 5 gives (+,
                // -, +), and all eight corners are covered.
                Vector3 corner = b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                r.Encapsulate(m.MultiplyPoint3x4(corner));
            }
            return r;
        }

        /// <summary>
        /// Broad-phase check for whether any column can reach the box. It may report false
        /// positives but should not miss a real overlap.
        /// </summary>
        public static bool BoundsTouch(Bounds b, List<Column> cols)
        {
            foreach (Column c in cols)
            {
                Bounds grown = b;
                // Bounds.Expand adds its amount to the size, so radius * 2 grows each side by one
                // radius.
                grown.Expand(c.radius * 2f);
                Vector3 a = c.origin + c.dir * c.start;
                // Tests the shaft's start point and its axis ray. The ray has no 30-unit limit, so
                // the result is conservative.
                if (grown.Contains(a) || grown.IntersectRay(new Ray(a, c.dir))) return true;
            }
            return false;
        }

        // refine the source mesh near the columns until no triangle spans further than maxEdge, then keep the
        // triangles or move them out of the hull (into panels under debrisRoot when given)
        public static int Cut(MeshFilter mf, List<Column> cols, float maxEdge, Transform debrisRoot,
            Matrix4x4? spaceToWorld = null)
        {
            // Returns 0 and leaves the filter untouched when there is no mesh or renderer, the
            // mesh is unreadable, or the bounds miss every column.
            Mesh src = mf.sharedMesh;
            Renderer r = mf.GetComponent<Renderer>();
            if (src == null || r == null) return 0;
            if (!src.isReadable) { Log.Dbg("mesh '" + src.name + "' not readable, cannot cut"); return 0; }
            // The renderer bounds are in the space the mesh actually sits in. spaceToWorld carries
            // them into the columns' space, the same way m does for vertices.
            Bounds worldBounds = r.bounds;
            if (spaceToWorld.HasValue) worldBounds = TransformBounds(spaceToWorld.Value, worldBounds);
            if (!BoundsTouch(worldBounds, cols)) return 0;

            // m maps mesh-local vertices into the columns' space. Every column test below works on
            // points passed through m.
            Matrix4x4 m = spaceToWorld.HasValue ? spaceToWorld.Value * mf.transform.localToWorldMatrix : mf.transform.localToWorldMatrix;
            Vector3[] pv = src.vertices; Vector3[] nv = src.normals; Vector4[] tv = src.tangents;
            Vector2[] uv = src.uv; Vector2[] uv2 = src.uv2; Color[] cv = src.colors;
            // A channel counts as present only when its array matches the vertex count. Absent
            // channels get the defaults set in vert and are never written to the new mesh.
            bool hasN = nv != null && nv.Length == pv.Length;
            bool hasT = tv != null && tv.Length == pv.Length;
            bool hasUV = uv != null && uv.Length == pv.Length;
            bool hasUV2 = uv2 != null && uv2.Length == pv.Length;
            bool hasC = cv != null && cv.Length == pv.Length;
            Func<int, Vx> vert = delegate(int i) { return new Vx
            { p = pv[i], n = hasN ? nv[i] : Vector3.up, t = hasT ? tv[i] : new Vector4(1, 0, 0, 1),
              uv = hasUV ? uv[i] : Vector2.zero, uv2 = hasUV2 ? uv2[i] : Vector2.zero,
              c = hasC ? cv[i] : Color.white }; };

            // All original vertices come first, so untouched triangles and non-triangle submeshes
            // keep their source indices. New pieces are appended after them.
            List<Vx> keep = new List<Vx>(pv.Length + 1024);
            for (int i = 0; i < pv.Length; i++) keep.Add(vert(i));
            List<Vx> holePoints = new List<Vx>();
            int subs = src.subMeshCount;
            List<int>[] keepIdx = new List<int>[subs];
            List<int>[] holeIdx = new List<int>[subs];
            int removed = 0;
            float maxEdge2 = maxEdge * maxEdge;

            for (int s = 0; s < subs; s++)
            {
                keepIdx[s] = new List<int>(); holeIdx[s] = new List<int>();
                // Lines, points and other non-triangle submeshes are copied unchanged.
                if (src.GetTopology(s) != MeshTopology.Triangles)
                { keepIdx[s].AddRange(src.GetIndices(s)); continue; }
                int[] tris = src.GetTriangles(s);
                // t + 2 < Length skips any trailing incomplete triangle.
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    Vector3 a0 = m.MultiplyPoint3x4(pv[tris[t]]);
                    Vector3 a1 = m.MultiplyPoint3x4(pv[tris[t + 1]]);
                    Vector3 a2 = m.MultiplyPoint3x4(pv[tris[t + 2]]);
                    Vector3 centroid = (a0 + a1 + a2) / 3f;
                    // maxCornerDist is the radius of a sphere around the centroid that holds the
                    // whole triangle. Adding 0.05 as slack makes sure a triangle that might touch
                    // a column gets refined. For example, corners 0.3 from the centroid give slack
                    // 0.35.
                    float maxCornerDist = Mathf.Sqrt(Mathf.Max((a0 - centroid).sqrMagnitude,
                        Mathf.Max((a1 - centroid).sqrMagnitude, (a2 - centroid).sqrMagnitude)));
                    // nothing near the opening: stays as is, no refinement pass
                    if (!NearColumn(cols, centroid, maxCornerDist + 0.05f))
                    { keepIdx[s].Add(tris[t]); keepIdx[s].Add(tris[t + 1]); keepIdx[s].Add(tris[t + 2]); continue; }
                    // Each work item is a triangle plus its split depth. Pieces are processed
                    // depth-first until none remain.
                    Stack<KeyValuePair<Vx[], int>> work = new Stack<KeyValuePair<Vx[], int>>();
                    work.Push(new KeyValuePair<Vx[], int>(new Vx[] { vert(tris[t]), vert(tris[t + 1]), vert(tris[t + 2]) }, 0));
                    while (work.Count > 0)
                    {
                        var item = work.Pop();
                        Vx[] tri = item.Key;
                        Vector3 wa = m.MultiplyPoint3x4(tri[0].p);
                        Vector3 wb = m.MultiplyPoint3x4(tri[1].p);
                        Vector3 wc = m.MultiplyPoint3x4(tri[2].p);
                        float e0 = (wb - wa).sqrMagnitude, e1 = (wc - wb).sqrMagnitude, e2 = (wa - wc).sqrMagnitude;
                        float longest = Mathf.Max(e0, Mathf.Max(e1, e2));
                        // Splits only while the longest squared edge exceeds maxEdge2 and the
                        // depth is under 12. This caps one source triangle at 2^12 = 4096 pieces.
                        // For example, maxEdge 0.1 gives maxEdge2 0.01, so a 0.5 edge (squared
                        // 0.25) is split.
                        if (longest > maxEdge2 && item.Value < 12)
                        {
                            int lvl = item.Value + 1;
                            // Bisects the longest edge; ties go to e0, then e1. Both halves keep
                            // the parent's vertex order, so winding and facing are kept.
                            if (longest == e0)
                            {
                                Vx mid = Vx.Lerp(tri[0], tri[1], 0.5f);
                                work.Push(new KeyValuePair<Vx[], int>(new Vx[] { tri[0], mid, tri[2] }, lvl));
                                work.Push(new KeyValuePair<Vx[], int>(new Vx[] { mid, tri[1], tri[2] }, lvl));
                            }
                            else if (longest == e1)
                            {
                                Vx mid = Vx.Lerp(tri[1], tri[2], 0.5f);
                                work.Push(new KeyValuePair<Vx[], int>(new Vx[] { tri[0], tri[1], mid }, lvl));
                                work.Push(new KeyValuePair<Vx[], int>(new Vx[] { tri[0], mid, tri[2] }, lvl));
                            }
                            else
                            {
                                Vx mid = Vx.Lerp(tri[2], tri[0], 0.5f);
                                work.Push(new KeyValuePair<Vx[], int>(new Vx[] { tri[0], tri[1], mid }, lvl));
                                work.Push(new KeyValuePair<Vx[], int>(new Vx[] { mid, tri[1], tri[2] }, lvl));
                            }
                            continue;
                        }
                        // Starts from the geometric face normal, but when source normals exist
                        // their transformed sum is used instead, so smooth shading decides facing.
                        Vector3 nrm = Vector3.Cross(wb - wa, wc - wa);
                        if (hasN) nrm = m.MultiplyVector(tri[0].n + tri[1].n + tri[2].n);
                        // A near-zero normal becomes the zero vector, which InColumnFacing counts
                        // as hole when the centroid is inside a shaft.
                        nrm = nrm.sqrMagnitude > 1e-12f ? nrm.normalized : Vector3.zero;
                        // Only the piece's centroid decides. A piece straddling the shaft edge
                        // goes wholly one way, and maxEdge controls how ragged the edge looks.
                        bool hole = InColumnFacing(cols, (wa + wb + wc) / 3f, nrm);
                        if (hole)
                        {
                            removed++;
                            // Without debrisRoot, hole pieces are only counted and disappear from
                            // the result.
                            if (debrisRoot != null)
                            {
                                int h = holePoints.Count;
                                holePoints.Add(tri[0]); holePoints.Add(tri[1]); holePoints.Add(tri[2]);
                                holeIdx[s].Add(h); holeIdx[s].Add(h + 1); holeIdx[s].Add(h + 2);
                            }
                        }
                        else
                        {
                            // Each kept piece gets three new unshared vertices, appended after the
                            // originals.
                            int h = keep.Count;
                            keep.Add(tri[0]); keep.Add(tri[1]); keep.Add(tri[2]);
                            keepIdx[s].Add(h); keepIdx[s].Add(h + 1); keepIdx[s].Add(h + 2);
                        }
                    }
                    // Checked after each source triangle. Returning here leaves the filter on its
                    // original mesh, because nothing has been assigned yet.
                    if (keep.Count > 600000) { Log.Warn("cut of '" + src.name + "' aborted (too dense)"); return 0; }
                }
            }

            // When nothing was removed, no new mesh is built and the original stays.
            if (removed == 0) return 0;
            // Kept vertices stay in the source mesh's local space (no xf). Only this filter's
            // sharedMesh is replaced; the source mesh object is left as it was.
            Mesh nm = BuildMesh(src.name + "_cut", keep, keepIdx, hasN, hasT, hasUV, hasUV2, hasC, null, Matrix4x4.identity, src);
            mf.sharedMesh = nm;

            if (debrisRoot != null && holePoints.Count > 0)
            {
                // Takes hole vertices from mesh-local space through the columns' space into
                // debrisRoot's local space. The panel sits at identity under debrisRoot, so it
                // lands where the hole was when m ends in world space.
                Matrix4x4 toDebris = debrisRoot.worldToLocalMatrix * m;
                // The same matrix is passed for directions; BuildMesh renormalizes normals and
                // tangents after mapping.
                Mesh pm = BuildMesh(src.name + "_panel", holePoints, holeIdx, hasN, hasT, hasUV, hasUV2, hasC, toDebris, toDebris, src);
                GameObject panel = new GameObject(mf.name + "_panel");
                panel.transform.SetParent(debrisRoot, false);
                panel.AddComponent<MeshFilter>().sharedMesh = pm;
                MeshRenderer pr = panel.AddComponent<MeshRenderer>();
                // The panel shares the hull's materials; CopyLook then overrides only its property
                // block.
                pr.sharedMaterials = r.sharedMaterials;
                CopyLook(r, pr);
            }
            return removed;
        }

        // same shader and parameters as the walls, without the interior emissive (no self glow)
        public static void CopyLook(Renderer from, Renderer to)
        {
            if (from == null || to == null) return;
            // Copies the source renderer's per-renderer overrides, then forces _EmissiveColor to
            // black on top. The shared materials themselves are not changed.
            MaterialPropertyBlock pb = new MaterialPropertyBlock();
            from.GetPropertyBlock(pb);
            pb.SetColor("_EmissiveColor", Color.black);
            to.SetPropertyBlock(pb);
        }

        // xf/xfDir position and orientation the new parts; null keeps the source space. Each
        // submesh keeps the topology it has in topo.
        static Mesh BuildMesh(string name, List<Vx> v, List<int>[] subs, bool hasN, bool hasT,
            bool hasUV, bool hasUV2, bool hasC, Matrix4x4? xf, Matrix4x4 xfDir, Mesh topo)
        {
            Mesh m = new Mesh(); m.name = name;
            // 16-bit indices reach only 65535, so larger vertex lists switch to 32-bit indices.
            if (v.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            List<Vector3> pv = new List<Vector3>(v.Count);
            List<Vector3> nv = new List<Vector3>(v.Count);
            List<Vector4> tv = new List<Vector4>(v.Count);
            List<Vector2> uv = new List<Vector2>(v.Count), uv2 = new List<Vector2>(v.Count);
            List<Color> cv = new List<Color>(v.Count);
            foreach (Vx x in v)
            {
                // xf moves positions, and xfDir turns normals and tangent xyz. Tangent w, the
                // handedness sign, is copied unchanged.
                if (xf.HasValue)
                {
                    pv.Add(xf.Value.MultiplyPoint3x4(x.p));
                    nv.Add(xfDir.MultiplyVector(x.n).normalized);
                    Vector3 tg = xfDir.MultiplyVector(new Vector3(x.t.x, x.t.y, x.t.z)).normalized;
                    tv.Add(new Vector4(tg.x, tg.y, tg.z, x.t.w));
                }
                else { pv.Add(x.p); nv.Add(x.n); tv.Add(x.t); }
                // Every channel is filled for each vertex, but only channels present in the source
                // are set on the mesh.
                uv.Add(x.uv); uv2.Add(x.uv2); cv.Add(x.c);
            }
            m.SetVertices(pv);
            if (hasN) m.SetNormals(nv);
            if (hasT) m.SetTangents(tv);
            if (hasUV) m.SetUVs(0, uv);
            if (hasUV2) m.SetUVs(1, uv2);
            if (hasC) m.SetColors(cv);
            m.subMeshCount = subs.Length;
            // subs is indexed like the source submeshes, so each list takes the topology of the
            // source submesh at the same index.
            for (int s = 0; s < subs.Length; s++) m.SetIndices(subs[s], topo.GetTopology(s), s);
            // Without source normals, normals are rebuilt from the cut geometry.
            if (!hasN) m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }

    /// <summary>Builds a copy of the internal-model pieces that is visible from outside, and cuts the internal model.</summary>
    public static class InteriorReveal
    {
        // interior materials already converted, shared by every renderer that uses them
        static readonly Dictionary<Material, Material> converted = new Dictionary<Material, Material>();

        // internal model renderers copied under a group that follows the part, with world shaders.
        // the copies are cut by the hull columns, so the opening shows through the interior as well
        public static GameObject Build(Part part, List<HullCutter.Column> cols, EjectionSettings s)
        {
            // The internal model may not exist yet. Creation is tried, any exception is swallowed,
            // and null is returned if there is still no model.
            InternalModel im = part.internalModel;
            if (im == null)
            {
                try { part.CreateInternalModel(); im = part.internalModel; }
                catch { }
                if (im == null) return null;
            }
            Transform pt = part.transform;
            Quaternion rot = Quaternion.Euler(s.internalRotation);
            Quaternion invLoc = Quaternion.Inverse(im.transform.rotation);
            Vector3 imScale = im.transform.lossyScale;
            // The group takes the part's pose and scale, and FollowPart is given the part's
            // transform as its target.
            GameObject group = new GameObject("EjectionSeat_Interior");
            group.AddComponent<EjectionGenerated>();
            group.transform.position = pt.position;
            group.transform.rotation = pt.rotation;
            group.transform.localScale = PartScale.Of(part);
            group.AddComponent<FollowPart>().target = pt;
            group.layer = 0;   // default layer
            int made = 0;
            List<MeshFilter> filters = new List<MeshFilter>();
            foreach (MeshRenderer mr in im.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Stops copying once maxInteriorRenderers copies exist.
                if (made >= s.maxInteriorRenderers) break;
                // ActiveBelow checks only the transforms below the internal model's root.
                if (mr == null || !ActiveBelow(mr.transform, im.transform)) continue;   // inactive subtrees are skipped
                if (mr.GetComponentInParent<Kerbal>() != null) continue;   // crew models are not copied
                if (IsDepthMask(mr)) continue;   // invisible stencil geometry, no use outside IVA
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                Transform src = mr.transform;
                // world space inside the internal model, returned through the copy's (rotated) frame
                Vector3 lp = invLoc * (src.position - im.transform.position);
                Quaternion lr = invLoc * src.rotation;
                GameObject child = new GameObject(mr.name);
                child.layer = 0;
                child.transform.SetParent(group.transform, false);
                // internalRotation turns the interior frame into the group's frame.
                child.transform.localPosition = rot * lp;
                child.transform.localRotation = rot * lr;
                Vector3 sc = src.lossyScale;
                // Scale is taken relative to the model's lossy scale. For example, source 1 under
                // model scale 2 gives 0.5.
                child.transform.localScale = new Vector3(sc.x / Safe(imScale.x), sc.y / Safe(imScale.y), sc.z / Safe(imScale.z));
                MeshFilter cmf = child.AddComponent<MeshFilter>();
                // The copy shares the mesh. A later Cut only reassigns the copy's sharedMesh, so
                // the internal model keeps its own mesh.
                cmf.sharedMesh = mf.sharedMesh;
                MeshRenderer cmr = child.AddComponent<MeshRenderer>();
                Material[] mats = mr.sharedMaterials;
                Material[] conv = new Material[mats.Length];
                // Materials shared by several renderers turn into the same converted instance
                // through the cache.
                for (int i = 0; i < mats.Length; i++) conv[i] = ToWorldMaterial(mats[i], s);
                cmr.sharedMaterials = conv;
                cmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                cmr.receiveShadows = true;
                filters.Add(cmf);
                made++;
            }
            // columns cut the copies at their world position
            if (cols != null) foreach (MeshFilter cf in filters)
                HullCutter.Cut(cf, cols, s.subdivideEdge, null);
            // Only readable meshes are batched, and only when there are at least two. Any
            // exception is logged and the group is still returned.
            int batched = 0;
            try
            {
                List<GameObject> sources = new List<GameObject>();
                foreach (MeshFilter cf in filters)
                    if (cf != null && cf.sharedMesh != null && cf.sharedMesh.isReadable) sources.Add(cf.gameObject);
                if (sources.Count > 1)
                {
                    // parts are static relative to the group: combine them into one static batch
                    StaticBatchingUtility.Combine(sources.ToArray(), group);
                    batched = sources.Count;
                }
            }
            catch (Exception e) { Log.Dbg("interior batching skipped: " + e.Message); }
            Log.Dbg("interior reveal: " + made + " renderers, " + batched + " batched");
            return group;
        }

        /// <summary>
        /// Treats a near-zero scale as 1 to avoid dividing by almost nothing. For example, 0.00005
        /// becomes 1.
        /// </summary>
        static float Safe(float f) { return Mathf.Abs(f) < 0.0001f ? 1f : f; }

        // TRS matrix taking a point in the internal model's local space to the part's world frame, keeping the
        // local axes (rotated by internalRotation) while scaled like the part
        public static Matrix4x4 InternalToWorldMatrix(Part part, InternalModel im, EjectionSettings s)
        {
            Transform pt = part.transform;
            // The part's pose at unit scale, followed by the part scale, matching the group built
            // in Build.
            Matrix4x4 worldPart = Matrix4x4.TRS(pt.position, pt.rotation, Vector3.one) * Matrix4x4.Scale(PartScale.Of(part));
            Matrix4x4 rot = Matrix4x4.Rotate(Quaternion.Euler(s.internalRotation));
            // Inverse of the model's pose without scale, so world points become model-relative
            // offsets the same way lp and lr do in Build.
            Matrix4x4 local = Matrix4x4.TRS(im.transform.position, im.transform.rotation, Vector3.one).inverse;
            return worldPart * rot * local;
        }

        // canopy column cut inside the internal model, in place, with the IVA materials untouched
        public static int CutIVA(Part part, List<HullCutter.Column> cols, EjectionSettings s)
        {
            InternalModel im = part.internalModel;
            if (im == null || cols == null) return 0;
            Matrix4x4 toWorld = InternalToWorldMatrix(part, im, s);
            int cut = 0;
            // Inactive children are included, unlike in Build. Crew models and filters without a
            // MeshRenderer are skipped.
            foreach (MeshFilter mf in im.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                if (mf.GetComponentInParent<Kerbal>() != null) continue;
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mr == null) continue;
                // Each filter is cut inside its own try, so one failing mesh does not stop the
                // rest. toWorld lets the columns be tested in the part's frame while the mesh
                // stays where it is.
                try { cut += HullCutter.Cut(mf, cols, s.subdivideEdge, null, toWorld); }
                catch (Exception e) { Log.Dbg("IVA cut failed on " + mf.name + ": " + e.Message); }
            }
            Log.Dbg("IVA cut: " + cut + " triangles removed");
            return cut;
        }

        public static bool ActiveBelow(Transform t, Transform root)
        {
            // Walks up to root without checking root itself. If t is not under root, the walk
            // reaches null and returns true.
            while (t != null && t != root) { if (!t.gameObject.activeSelf) return false; t = t.parent; }
            return true;
        }

        // stencil geometry of the internal model: keep it out of the external copy
        public static bool IsDepthMask(Renderer r)
        {
            // Case-insensitive substring matches on shader and material names; null materials are
            // skipped. The renderer's own name is checked last.
            foreach (Material m in r.sharedMaterials)
            {
                if (m == null || m.shader == null) continue;
                string sn = m.shader.name.ToLowerInvariant();
                string mn = m.name.ToLowerInvariant();
                if (sn.Contains("depth") || sn.Contains("mask") || sn.Contains("occlu") ||
                    mn.Contains("depthmask") || mn.Contains("depth mask")) return true;
            }
            string nm = r.name.ToLowerInvariant();
            return nm.Contains("depthmask") || nm.Contains("depth_mask") || nm.Contains("occluder");
        }

        public static Material ToWorldMaterial(Material m, EjectionSettings s)
        {
            if (m == null || m.shader == null) return m;
            Material got;
            // A cached entry is reused unless it has since been destroyed, which Unity reports as
            // null.
            if (converted.TryGetValue(m, out got) && got != null) return got;   // same instance for every interior renderer sharing it
            string shn = m.shader.name;
            // Materials without an interior shader map to themselves and are cached too, so they
            // are only checked once.
            if (!shn.StartsWith("KSP/InternalSpace") && !shn.Contains("Internal")) { converted[m] = m; return m; }
            // Picks the shader by name substrings, and the alpha variants take precedence over
            // bump.
            bool bump = shn.Contains("Bump");
            bool alpha = shn.Contains("Alpha") || shn.Contains("Transparent") || shn.Contains("Translucent");
            Shader sh = alpha ? MatLib.FindShader("KSP/Alpha/Translucent Specular", "KSP/Alpha/Translucent", "KSP/Specular")
                : bump ? MatLib.FindShader("KSP/Emissive/Bumped Specular", "KSP/Bumped Specular", "KSP/Bumped", "KSP/Specular")
                : MatLib.FindShader("KSP/Emissive/Specular", "KSP/Emissive/Diffuse", "KSP/Specular", "KSP/Diffuse");
            Material w = new Material(sh);
            w.name = m.name + "_world";
            // Textures, with their scale and offset, colors and shininess are copied only when
            // both shaders have the property.
            foreach (string tn in new[] { "_MainTex", "_BumpMap" })
                if (m.HasProperty(tn) && w.HasProperty(tn))
                { w.SetTexture(tn, m.GetTexture(tn)); w.SetTextureScale(tn, m.GetTextureScale(tn)); w.SetTextureOffset(tn, m.GetTextureOffset(tn)); }
            foreach (string cn in new[] { "_Color", "_SpecColor" })
                if (m.HasProperty(cn) && w.HasProperty(cn)) w.SetColor(cn, m.GetColor(cn));
            if (m.HasProperty("_Shininess") && w.HasProperty("_Shininess")) w.SetFloat("_Shininess", m.GetFloat("_Shininess"));
            if (w.HasProperty("_Emissive"))
            {
                // If the source has no emissive texture, the main texture is used as the emissive
                // map.
                Texture em = m.HasProperty("_Emissive") ? m.GetTexture("_Emissive") : null;
                w.SetTexture("_Emissive", em != null ? em : (m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null));
            }
            // uniform interior glow from the settings
            if (w.HasProperty("_EmissiveColor")) w.SetColor("_EmissiveColor", new Color(s.interiorGlow, s.interiorGlow, s.interiorGlow, 1f));
            // Cached under the source material, so later renderers that share it get this
            // instance.
            converted[m] = w;
            Log.Dbg("interior material '" + m.name + "' " + shn + " -> " + sh.name);
            return w;
        }
    }
}
