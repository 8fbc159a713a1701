/*
 * Accumulates procedural geometry in one builder and turns it into a Unity Mesh. Every primitive
 * adds vertices through V, which scales each position and normalizes its normal, and adds
 * triangles through Tri or Quad, which pick the winding by comparing the geometric face normal
 * with a direction the caller supplies. Triangles go into the index list of the current Slot, so
 * callers set Slot before emitting the geometry for each material. Curve only computes points,
 * which callers can pass to Tube or Strap. Build copies the accumulated lists into a Mesh with one
 * submesh per slot; it doesn't clear them.
 */
using UnityEngine;
using System.Collections.Generic;

namespace EjectionSeats
{
    /// <summary>
    /// Shared procedural mesh primitives used by every detail and part generator.
    /// Triangles are collected per material slot; each slot becomes one submesh.
    /// </summary>
    public class MeshKit
    {
        /// <summary>
        /// Index of the triangle list that Tri writes to. It starts at 0, and every primitive reads
        /// it at emission time.
        /// </summary>
        private int slot;
        /// <summary>
        /// verts, norms and uvs run in parallel, so index i in each describes one vertex. Only V
        /// appends to them, which keeps their lengths equal.
        /// </summary>
        private readonly List<Vector3> verts = new List<Vector3>();
        private readonly List<Vector3> norms = new List<Vector3>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        /// <summary>
        /// One index list per material slot. The count is fixed by the constructor, and Build maps
        /// list i to submesh i.
        /// </summary>
        private readonly List<List<int>> slots = new List<List<int>>();

        /// <summary>
        /// Primitives divide local distances by this value to get tiling UVs. Lowering it repeats
        /// the texture more densely. Decal, Disc, Lathe and Sphere use normalized 0..1 UVs instead.
        /// </summary>
        public float uvScale = 0.25f; // 1 UV unit = 0.25 m
        /// <summary>Emit geometry at 1/scale size (1:scale model exports).</summary>
        public float scale = 1f;

        /// <summary>
        /// slotCount fixes the number of submeshes for the life of the builder.
        /// </summary>
        public MeshKit(int slotCount)
        {
            for (int i = 0; i < slotCount; i++) slots.Add(new List<int>());
        }

        public int Slot
        {
            get { return slot; }
            // Out-of-range requests snap to the nearest valid slot. For example, with 3 slots,
            // setting 7 selects slot 2 and setting -1 selects slot 0.
            set { slot = Mathf.Clamp(value, 0, slots.Count - 1); }
        }

        /// <summary>
        /// Adds one vertex and returns its index, which callers keep in order to build triangles.
        /// </summary>
        private int V(Vector3 p, Vector3 n, Vector2 uv)
        {
            verts.Add(p * scale);
            // A near-zero normal becomes up instead of producing NaN from normalization.
            norms.Add(n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up);
            uvs.Add(uv);
            return verts.Count - 1;
        }

        /// <summary>
        /// Emits a, b, c in whichever order makes the cross product of the stored (scaled)
        /// positions point to the same side as hint. A dot product of exactly 0, such as with a
        /// zero hint, keeps the given order.
        /// </summary>
        private void Tri(int a, int b, int c, Vector3 hint)
        {
            Vector3 fn = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
            var tris = slots[slot];
            if (Vector3.Dot(fn, hint) >= 0f) { tris.Add(a); tris.Add(b); tris.Add(c); }
            else { tris.Add(a); tris.Add(c); tris.Add(b); }
        }

        /// <summary>
        /// Expects a, b, c, d in order around the quad's perimeter. It splits along the a–c
        /// diagonal, and each half is oriented on its own against hint.
        /// </summary>
        private void Quad(int a, int b, int c, int d, Vector3 hint)
        {
            Tri(a, b, c, hint); Tri(a, c, d, hint);
        }

        #region Primitives

        /// <summary>Rounded-box coordinate samples along one axis (0.12 m) so edge points land exactly on the corners and faces stay truly flat in between.</summary>
        private static List<float> Coords(float h, float r, int k)
        {
            // Returns ascending samples from -h to +h. With no radius the step is at most 0.12.
            // For example, h = 0.25 gives ceil(0.5/0.12) = 5 segments and 6 samples. With a radius
            // it gives k+1 samples on each quarter arc plus flat samples between. For example, h =
            // 0.5, r = 0.1, k = 4 gives 5 + 6 + 5 = 16 samples.
            List<float> ts = new List<float>();
            float margin = Mathf.Max(0f, h - r);
            if (r < 0.0001f)
            {
                int sharp = Mathf.Max(1, Mathf.CeilToInt(2 * h / 0.12f));
                for (int i = 0; i <= sharp; i++) ts.Add(-h + 2f * h * i / sharp);
                return ts;
            }
            for (int i = 0; i <= k; i++)
            {
                float a = (float)i / k * Mathf.PI * 0.5f;
                // The arc runs from -h (cos = 1) to -margin (cos = 0). The cosine spacing matches
                // the angular spacing of the corner arc that RoundedBox projects onto.
                ts.Add(-margin - r * Mathf.Cos(a));
            }
            if (margin > 0.0001f)
            {
                int flat = Mathf.Max(1, Mathf.CeilToInt(2 * margin / 0.12f));
                // Interior points only. The end points ±margin come from the two arcs.
                for (int i = 1; i < flat; i++) ts.Add(-margin + 2f * margin * i / flat);
            }
            for (int i = k; i >= 0; i--)
            {
                float a = (float)i / k * Mathf.PI * 0.5f;
                float v = margin + r * Mathf.Cos(a);
                // Drops a sample that coincides with the previous one, which happens when margin
                // is about 0 and the two arcs meet at the middle.
                if (Mathf.Abs(v - ts[ts.Count - 1]) > 1e-5f) ts.Add(v);
            }
            return ts;
        }

        /// <summary>Flat rectangular decal normal to its local +z, with a correct outward normal.</summary>
        public void Decal(Vector3 center, Quaternion rot, float w, float h)
        {
            // s runs along local -x and t along local +y, so the quad spans w by h. The UVs cover
            // 0..1 whatever the size.
            Vector3 s = rot * Vector3.left * (w * 0.5f), t = rot * Vector3.up * (h * 0.5f);
            Vector3 n = rot * Vector3.forward;
            int v0 = V(center - s - t, n, new Vector2(0f, 0f));
            int v1 = V(center + s - t, n, new Vector2(1f, 0f));
            int v2 = V(center + s + t, n, new Vector2(1f, 1f));
            int v3 = V(center - s + t, n, new Vector2(0f, 1f));
            Quad(v0, v1, v2, v3, n);
        }

        /// <summary>
        /// Builds each of the six faces as a grid of Coords samples on the flat face plane, then
        /// pushes each grid point onto the rounded surface. Faces don't share vertices, so each
        /// seam has duplicated positions.
        /// </summary>
        public void RoundedBox(Vector3 center, Vector3 size, float radius, Quaternion rot, int k = 4)
        {
            Vector3 h = size * 0.5f;
            // Keeps the radius just under the smallest half extent so the inner core box keeps a
            // positive size. When that bound goes negative, the next check resets the radius to 0.
            float r = Mathf.Clamp(radius, 0f, Mathf.Min(h.x, Mathf.Min(h.y, h.z)) - 0.0001f);
            if (r < 0f) r = 0f;
            // 0.12 m step where radius is 0 so edge points land exactly on the corners; rounded zones stay k steps.
            List<float>[] ax = { Coords(h.x, r, k), Coords(h.y, r, k), Coords(h.z, r, k) };
            // Half extents of the inner core box. Corner spheres and edge cylinders of radius r
            // are centred on its surface.
            Vector3 margin = new Vector3(h.x - r, h.y - r, h.z - r);
            for (int a = 0; a < 3; a++)
            {
                for (int s = -1; s <= 1; s += 2)
                {
                    // The cyclic pair spans the face: for axis x they are y and z, for y they are
                    // z and x, for z they are x and y.
                    int u = (a + 1) % 3, v = (a + 2) % 3;
                    List<float> cu = ax[u], cv = ax[v];
                    int nu = cu.Count, nv = cv.Count;
                    int[,] g = new int[nu, nv];
                    Vector3 axis = Vector3.zero; axis[a] = s;
                    for (int i = 0; i < nu; i++)
                        for (int j = 0; j < nv; j++)
                        {
                            Vector3 p = Vector3.zero;
                            // Puts the point on the face plane at ±h along the face axis, using
                            // the sampled coordinates for the other two axes.
                            p[a] = s * h[a]; p[u] = cu[i]; p[v] = cv[j];
                            Vector3 core = new Vector3(
                                Mathf.Clamp(p.x, -margin.x, margin.x),
                                Mathf.Clamp(p.y, -margin.y, margin.y),
                                Mathf.Clamp(p.z, -margin.z, margin.z));
                            Vector3 dir = p - core;
                            // The direction from the nearest core point gives the surface normal.
                            // On the flat part of a face it is the face axis. On edges and corners
                            // it tilts around the arc. It is zero only when r is 0, and then the
                            // face axis is used.
                            Vector3 n = dir.sqrMagnitude > 1e-10f ? dir.normalized : axis;
                            // Core plus n times r lands on the rounded surface. With no radius the
                            // flat grid point is kept.
                            Vector3 corner = r > 0f ? core + n * r : p;
                            // UVs come from the flat-face coordinates, so texel density stays even
                            // across a face and its rounded edges.
                            g[i, j] = V(center + rot * corner, rot * n,
                                new Vector2(p[u] / uvScale, p[v] / uvScale));
                        }
                    // One hint per face is enough, because every cell on that face faces outward
                    // along this axis.
                    Vector3 faceN = rot * axis;
                    for (int i = 0; i < nu - 1; i++)
                        for (int j = 0; j < nv - 1; j++)
                            Quad(g[i, j], g[i + 1, j], g[i + 1, j + 1], g[i, j + 1], faceN);
                }
            }
        }

        /// <summary>
        /// Unrotated overload with the default of 4 arc steps.
        /// </summary>
        public void RoundedBox(Vector3 center, Vector3 size, float radius)
        {
            RoundedBox(center, size, radius, Quaternion.identity);
        }

        private static void Basis(Vector3 axis, out Vector3 p1, out Vector3 p2)
        {
            // Swaps the helper to right when axis is within about 26° of up, so the cross product
            // can't degenerate. The two outputs are unit length and perpendicular to axis and to
            // each other.
            Vector3 up = Mathf.Abs(Vector3.Dot(axis, Vector3.up)) > 0.9f ? Vector3.right : Vector3.up;
            p1 = Vector3.Cross(axis, up).normalized;
            p2 = Vector3.Cross(axis, p1).normalized;
        }

        public void Cylinder(Vector3 a, Vector3 b, float ra, float rb, int sides, bool capA = true, bool capB = true)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            // A zero-length axis yields no geometry.
            if (len < 1e-5f) return;
            d /= len;
            Basis(d, out Vector3 p1, out Vector3 p2);
            // Each ring has sides+1 vertices. The first and last share a position so U can run
            // from 0 to 1 with a seam.
            int[] ia = new int[sides + 1], ib = new int[sides + 1];
            for (int i = 0; i <= sides; i++)
            {
                float ang = (float)i / sides * Mathf.PI * 2f;
                Vector3 ring = p1 * Mathf.Cos(ang) + p2 * Mathf.Sin(ang);
                // Tilts the side normal for a cone. For example, ra = 1, rb = 0, len = 1 gives
                // normalize(ring + d), which is 45° toward the narrow end b.
                Vector3 n = (ring * len + d * (ra - rb)).normalized;
                ia[i] = V(a + ring * ra, n, new Vector2((float)i / sides, 0f));
                ib[i] = V(b + ring * rb, n, new Vector2((float)i / sides, len / uvScale));
            }
            for (int i = 0; i < sides; i++)
            {
                Vector3 mid = (verts[ia[i]] + verts[ib[i + 1]]) * 0.5f;
                // The quad midpoint minus the scaled axis centre, with its axial part removed,
                // points radially outward. It serves as the winding hint. The scale factor matches
                // the scaled positions in verts.
                Vector3 rn = mid - (a + b) * (0.5f * scale);
                rn -= d * Vector3.Dot(rn, d);
                Quad(ia[i], ia[i + 1], ib[i + 1], ib[i], rn);
            }
            // Each cap is drawn only when its radius is positive. The cap at a faces -d and the
            // cap at b faces +d.
            if (capA && ra > 1e-5f) Disc(a, -d, p1, p2, ra, sides);
            if (capB && rb > 1e-5f) Disc(b, d, p1, p2, rb, sides);
        }

        /// <summary>
        /// A triangle fan around a centre vertex. It has its own vertices with one flat normal, and
        /// its UVs map the disc into the unit square.
        /// </summary>
        private void Disc(Vector3 c, Vector3 n, Vector3 p1, Vector3 p2, float r, int sides)
        {
            int cn = V(c, n, new Vector2(0.5f, 0.5f));
            int[] ring = new int[sides + 1];
            for (int i = 0; i <= sides; i++)
            {
                float ang = (float)i / sides * Mathf.PI * 2f;
                ring[i] = V(c + (p1 * Mathf.Cos(ang) + p2 * Mathf.Sin(ang)) * r, n,
                    new Vector2(0.5f + 0.5f * Mathf.Cos(ang), 0.5f + 0.5f * Mathf.Sin(ang)));
            }
            for (int i = 0; i < sides; i++) Tri(cn, ring[i], ring[i + 1], n);
        }

        /// <summary>
        /// Revolves profile points (x = radius, y = height) around the local y axis. For a profile
        /// traced bottom to top with positive x, the rotated tangent points outward, and
        /// flipNormals reverses that.
        /// </summary>
        public void Lathe(Vector3 origin, Quaternion rot, Vector2[] profile, int sides, bool flipNormals = false)
        {
            int rows = profile.Length;
            int[,] ix = new int[rows, sides + 1];
            for (int r = 0; r < rows; r++)
            {
                Vector2 prev = profile[Mathf.Max(0, r - 1)];
                Vector2 nxt = profile[Mathf.Min(rows - 1, r + 1)];
                // A central difference between neighbours, one-sided at the two ends. nh needn't
                // be unit length because V normalizes.
                Vector2 tangent = nxt - prev;
                Vector2 nh = new Vector2(tangent.y, -tangent.x);
                if (flipNormals) nh = -nh;
                for (int s = 0; s <= sides; s++)
                {
                    float ang = (float)s / sides * Mathf.PI * 2f;
                    Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                    Vector3 pos = dir * profile[r].x + Vector3.up * profile[r].y;
                    Vector3 nrm = dir * nh.x + Vector3.up * nh.y;
                    ix[r, s] = V(origin + rot * pos, rot * nrm, new Vector2((float)s / sides, (float)r / (rows - 1)));
                }
            }
            for (int r = 0; r < rows - 1; r++)
                for (int s = 0; s < sides; s++)
                {
                    // The hint is the sum of the diagonal vertex normals, so faces follow the
                    // normals, including when they are flipped.
                    Vector3 hint = norms[ix[r, s]] + norms[ix[r + 1, s + 1]];
                    Quad(ix[r, s], ix[r, s + 1], ix[r + 1, s + 1], ix[r + 1, s], hint);
                }
        }

        public void Sphere(Vector3 c, float r, int sides = 12)
        {
            // For example, sides = 12 gives 6 rows, or 7 profile points 30° apart from the south
            // pole to the north pole. Tracing bottom to top makes Lathe's normals point outward.
            int rows = Mathf.Max(4, sides / 2);
            Vector2[] prof = new Vector2[rows + 1];
            for (int i = 0; i <= rows; i++)
            {
                float a = -Mathf.PI * 0.5f + Mathf.PI * i / rows;
                prof[i] = new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
            }
            Lathe(c, Quaternion.identity, prof, sides);
        }

        /// <summary>Circular arc tube of mean radius R and tube radius r, axis along local z at rot.</summary>
        public void Torus(Vector3 c, Quaternion rot, float R, float r, float arcDeg, int seg = 16, int sides = 8)
        {
            float arc = arcDeg * Mathf.Deg2Rad;
            // For example, arcDeg = 180 gives a0 = -180°, and the arc runs to 0° through -90°,
            // which is local -y.
            float a0 = -arc * 0.5f - Mathf.PI * 0.5f; // arc centred on local -y
            int[,] ix = new int[seg + 1, sides + 1];
            for (int i = 0; i <= seg; i++)
            {
                float a = a0 + arc * i / seg;
                Vector3 rx = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                Vector3 cl = rx * R;
                for (int j = 0; j <= sides; j++)
                {
                    float ang = (float)j / sides * Mathf.PI * 2f;
                    // The tube normal lies in the plane of the radial direction and local z, so
                    // each ring circles the centreline.
                    Vector3 n = rx * Mathf.Cos(ang) + Vector3.forward * Mathf.Sin(ang);
                    ix[i, j] = V(c + rot * (cl + n * r), rot * n, new Vector2((float)i / seg * 4f, (float)j / sides));
                }
            }
            for (int i = 0; i < seg; i++)
                for (int j = 0; j < sides; j++)
                    Quad(ix[i, j], ix[i + 1, j], ix[i + 1, j + 1], ix[i, j + 1],
                        norms[ix[i, j]] + norms[ix[i + 1, j + 1]]);
        }

        /// <summary>
        /// Shoelace signed area. It is positive for counterclockwise order. For example, the square
        /// (0,0),(1,0),(1,1),(0,1) gives 1.
        /// </summary>
        private static float Area(IList<Vector2> o)
        {
            float s = 0f;
            for (int i = 0; i < o.Count; i++)
            {
                Vector2 a = o[i], b = o[(i + 1) % o.Count];
                s += a.x * b.y - b.x * a.y;
            }
            return s * 0.5f;
        }

        private static float Cross2(Vector2 a, Vector2 b, Vector2 c)
        {
            // The z component of (b−a)×(c−a). It is positive when c lies left of a→b, that is,
            // when a, b, c run counterclockwise.
            return (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
        }

        /// <summary>Ear clipping triangulation of a simple polygon (any winding handled). CCW order.</summary>
        private static List<int> EarClip(Vector2[] o)
        {
            List<int> res = new List<int>();
            List<int> idx = new List<int>();
            for (int i = 0; i < o.Length; i++) idx.Add(i);
            // Reversing a clockwise outline makes every emitted triangle counterclockwise in o's
            // plane.
            if (Area(o) < 0f) idx.Reverse();
            // Caps the number of outer passes at n²+8 so the loop always terminates.
            int guard = o.Length * o.Length + 8;
            while (idx.Count > 3 && guard-- > 0)
            {
                bool cut = false;
                for (int i = 0; i < idx.Count; i++)
                {
                    int ia = idx[(i + idx.Count - 1) % idx.Count], ib = idx[i], ic = idx[(i + 1) % idx.Count];
                    Vector2 a = o[ia], b = o[ib], c = o[ic];
                    if (Cross2(a, b, c) <= 1e-7f) continue; // reflex or degenerate
                    bool ear = true;
                    foreach (int j in idx)
                    {
                        if (j == ia || j == ib || j == ic) continue;
                        Vector2 p = o[j];
                        // A remaining vertex inside the candidate triangle or on its boundary
                        // means it isn't an ear.
                        if (Cross2(a, b, p) >= 0f && Cross2(b, c, p) >= 0f && Cross2(c, a, p) >= 0f)
                        { ear = false; break; }
                    }
                    if (!ear) continue;
                    res.Add(ia); res.Add(ib); res.Add(ic);
                    idx.RemoveAt(i);
                    cut = true;
                    break;
                }
                // When no ear is found in a full pass, for example because all remaining points
                // are collinear, the loop stops and the triangles found so far are returned.
                if (!cut) break;
            }
            // The last three indices become the final triangle. With fewer than three input points
            // the result is empty.
            if (idx.Count == 3) { res.Add(idx[0]); res.Add(idx[1]); res.Add(idx[2]); }
            return res;
        }

        /// <summary>Polygonal plate with an ear clipped cap so non convex dart shapes mesh correctly.</summary>
        public void Plate(Vector2[] o, float thick, Vector3 origin, Quaternion rot)
        {
            // Extrudes the outline in local x-y to thickness thick, centred on z = 0. The top and
            // bottom caps share one ear-clip triangulation and are wound by the ±un hints. Each
            // edge gets four vertices of its own, so the side walls have flat normals and sharp
            // edges.
            int n = o.Length;
            float t = thick * 0.5f;
            // For a counterclockwise outline, (dy, -dx) of an edge points outward. For example,
            // the edge (0,0)→(1,0) gives (0,-1). orient flips this for clockwise outlines.
            float orient = Area(o) >= 0f ? 1f : -1f;
            Vector3 un = rot * Vector3.forward;
            int[] pt = new int[n], pb = new int[n];
            for (int i = 0; i < n; i++)
            {
                Vector2 uv = o[i] / uvScale;
                pt[i] = V(origin + rot * new Vector3(o[i].x, o[i].y, t), un, uv);
                pb[i] = V(origin + rot * new Vector3(o[i].x, o[i].y, -t), -un, uv);
            }
            List<int> tris = EarClip(o);
            for (int k = 0; k + 2 < tris.Count; k += 3)
            {
                Tri(pt[tris[k]], pt[tris[k + 1]], pt[tris[k + 2]], un);
                Tri(pb[tris[k]], pb[tris[k + 1]], pb[tris[k + 2]], -un);
            }
            for (int i = 0; i < n; i++)
            {
                Vector2 a = o[i], b = o[(i + 1) % n];
                Vector2 edgeDir = (b - a).normalized;
                Vector3 outward = rot * (new Vector3(edgeDir.y, -edgeDir.x, 0f) * orient);
                // U spans the edge length and V spans the thickness, both in UV units.
                float L = (b - a).magnitude / uvScale;
                int ta = V(origin + rot * new Vector3(a.x, a.y, t), outward, new Vector2(0f, 0f));
                int tb = V(origin + rot * new Vector3(b.x, b.y, t), outward, new Vector2(L, 0f));
                int bb = V(origin + rot * new Vector3(b.x, b.y, -t), outward, new Vector2(L, thick / uvScale));
                int ba = V(origin + rot * new Vector3(a.x, a.y, -t), outward, new Vector2(0f, thick / uvScale));
                Quad(ta, tb, bb, ba, outward);
            }
        }

        /// <summary>Catmull-Rom spline through control points, emitting subdivided local points.</summary>
        public static Vector3[] Curve(Vector3[] p, int sub, bool closed = false)
        {
            // Uniform Catmull-Rom. Each segment is sampled at t = 0, 1/sub, …, (sub−1)/sub, and t
            // = 0 reproduces the control point exactly. An open curve gives (n−1)·sub+1 points, so
            // n = 4 and sub = 5 give 16. A closed curve gives n·sub points.
            List<Vector3> r = new List<Vector3>();
            int n = p.Length;
            int segs = closed ? n : n - 1;
            // Open curves repeat the end control points. Closed curves wrap, and the double modulo
            // maps -1 to n−1.
            System.Func<int, Vector3> G = i => closed ? p[((i % n) + n) % n] : p[Mathf.Clamp(i, 0, n - 1)];
            for (int s = 0; s < segs; s++)
            {
                for (int i = 0; i < sub; i++)
                {
                    float t = (float)i / sub;
                    float t2 = t * t, t3 = t2 * t;
                    Vector3 p0 = G(s - 1), p1 = G(s), p2 = G(s + 1), p3 = G(s + 2);
                    r.Add(0.5f * ((2f * p1) + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 +
                                  (3f * p1 - p0 - 3f * p2 + p3) * t3));
                }
            }
            if (!closed) r.Add(p[n - 1]);
            return r.ToArray();
        }

        /// <summary>Tube of radius r swept along local points with parallel transport frames.</summary>
        public void Tube(Vector3[] pts, float r, int sides, bool closed = false)
        {
            int n = pts.Length;
            // A closed tube adds one ring back at pts[0] so the last band connects to the start.
            int rings = closed ? n + 1 : n;
            Vector3 t0 = (pts[1] - pts[0]).normalized;
            Vector3 helper = Mathf.Abs(t0.y) > 0.9f ? Vector3.right : Vector3.up;
            Vector3 nrm = Vector3.Cross(t0, helper).normalized;
            int[,] ix = new int[rings, sides + 1];
            float dist = 0f;
            for (int ri = 0; ri < rings; ri++)
            {
                Vector3 cur = pts[ri % n];
                Vector3 prev = closed ? pts[(ri + n - 1) % n] : pts[Mathf.Max(0, ri - 1)];
                Vector3 next = closed ? pts[(ri + 1) % n] : pts[Mathf.Min(n - 1, ri + 1)];
                Vector3 tang = (next - prev).normalized;
                // Parallel transport: the previous normal is projected onto the plane
                // perpendicular to the new tangent, which keeps the frame from twisting between
                // rings.
                nrm = Vector3.ProjectOnPlane(nrm, tang).normalized;
                Vector3 bin = Vector3.Cross(tang, nrm).normalized;
                // Accumulated arc length drives U, so the texture keeps the same length along the
                // tube. In a closed tube the extra ring adds the closing segment.
                if (ri > 0) dist += (cur - pts[(ri - 1) % n]).magnitude;
                for (int s = 0; s <= sides; s++)
                {
                    float ang = (float)s / sides * Mathf.PI * 2f;
                    Vector3 dirc = nrm * Mathf.Cos(ang) + bin * Mathf.Sin(ang);
                    ix[ri, s] = V(cur + dirc * r, dirc, new Vector2(dist / uvScale, (float)s / sides));
                }
            }
            for (int ri = 0; ri < rings - 1; ri++)
                for (int s = 0; s < sides; s++)
                    Quad(ix[ri, s], ix[ri + 1, s], ix[ri + 1, s + 1], ix[ri, s + 1],
                        norms[ix[ri, s]] + norms[ix[ri + 1, s + 1]]);
        }

        /// <summary>Double-sided strap ribbon following points with a web normal.</summary>
        public void Strap(Vector3[] pts, Vector3 up, float width, float thick)
        {
            // For each point, side is perpendicular to the tangent and to up, and normal is
            // flipped so the broad faces turn toward up. The ends are left open.
            int n = pts.Length;
            Vector3[] top = new Vector3[n], bot = new Vector3[n], tn = new Vector3[n], sd = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 tang = (pts[Mathf.Min(n - 1, i + 1)] - pts[Mathf.Max(0, i - 1)]).normalized;
                Vector3 side = Vector3.Cross(tang, up).normalized;
                Vector3 normal = Vector3.Cross(side, tang).normalized;
                if (Vector3.Dot(normal, up) < 0f) normal = -normal;
                sd[i] = side; tn[i] = normal;
                top[i] = pts[i] + normal * thick * 0.5f;
                bot[i] = pts[i] - normal * thick * 0.5f;
            }
            float hw = width * 0.5f;
            // Four faces, each a quad strip wound to face the provided normal.
            System.Action<System.Func<int, Vector3>, System.Func<int, Vector3>, System.Func<int, Vector3>> loop =
                (a, b, nrm) =>
                {
                    // Emits a quad strip between the rails a(i) and b(i). Each step uses nrm(i)
                    // for the normals and the winding, and V runs along the accumulated length.
                    int pa = -1, pb = -1;
                    float Ld = 0f;
                    for (int i = 0; i < n; i++)
                    {
                        if (i > 0) Ld += (pts[i] - pts[i - 1]).magnitude;
                        int ja = V(a(i), nrm(i), new Vector2(0f, Ld / uvScale));
                        int jb = V(b(i), nrm(i), new Vector2(width / uvScale, Ld / uvScale));
                        if (i > 0) Quad(pa, pb, jb, ja, nrm(i));
                        pa = ja; pb = jb;
                    }
                };
            // The four calls draw the top, the bottom, the +side edge and the −side edge.
            loop(i => top[i] - sd[i] * hw, i => top[i] + sd[i] * hw, i => tn[i]);
            loop(i => bot[i] - sd[i] * hw, i => bot[i] + sd[i] * hw, i => -tn[i]);
            loop(i => top[i] + sd[i] * hw, i => bot[i] + sd[i] * hw, i => sd[i]);
            loop(i => top[i] - sd[i] * hw, i => bot[i] - sd[i] * hw, i => -sd[i]);
        }

        #endregion

        /// <summary>
        /// These pass through to the private helpers, so custom geometry gets the same scaling,
        /// normal handling, winding and current Slot as the primitives. Normal returns the stored
        /// normalized value, which can serve as a hint.
        /// </summary>
        public int AddVertex(Vector3 p, Vector3 n, Vector2 uv) { return V(p, n, uv); }
        public void AddTri(int a, int b, int c, Vector3 hint) { Tri(a, b, c, hint); }
        public Vector3 Normal(int i) { return norms[i]; }

        public Mesh Build(string name)
        {
            Mesh m = new Mesh();
            m.name = name;
            // Past 65000 vertices the mesh switches to 32-bit indices, since 16-bit index buffers
            // can't address more than 65535 vertices.
            if (verts.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(verts);
            m.SetNormals(norms);
            m.SetUVs(0, uvs);
            // The submesh count has to be set before SetTriangles can fill each index.
            m.subMeshCount = slots.Count;
            for (int i = 0; i < slots.Count; i++) m.SetTriangles(slots[i], i);
            m.RecalculateBounds();
            // Tangents are derived from the normals and UV channel 0 already set above.
            m.RecalculateTangents();
            return m;
        }
    }
}
