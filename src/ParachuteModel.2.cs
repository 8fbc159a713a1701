using System;
using System.Collections.Generic;
using UnityEngine;

namespace EjectionSeats
{
    public static class ParachuteModel
    {
        /// <summary>
        /// Without a vessel, only stock part prefabs or the generated canopy are used.
        /// </summary>
        public static GameObject Build(SeatVariant v, EjectionSettings S) { return Build(v, S, null); }

        public static GameObject Build(SeatVariant v, EjectionSettings S, Vessel sourceVessel)
        {
            float R = S.chuteDiameter * 0.5f;
            float r = 0.75f;
            float L = S.chuteDiameter * 1.05f;
            // Height from the root to the canopy top, with the lines of length L meeting the hem
            // at radius R. With diameter 10: R=5, L=10.5, sqrt(110.25-25)≈9.23, so h≈9.98. The
            // Max(0.1) keeps the root positive, so a zero diameter still gives a finite height.
            float h = r + Mathf.Sqrt(Mathf.Max(0.1f, L * L - R * R));

            var go = new GameObject("EjectionSeat_Parachute");
            go.AddComponent<EjectionGenerated>();

            var canopy = new GameObject("canopy");
            canopy.transform.SetParent(go.transform, false);
            canopy.transform.localPosition = new Vector3(0f, h - r, 0f);

            // Prefer a matching parachute on the source vessel, then the stock part prefab,
            // trying the configured parts first and the stock parachutes after them.
            var names = new List<string>();
            if (!string.IsNullOrEmpty(S.chutePart)) names.Add(S.chutePart);
            if (!string.IsNullOrEmpty(v.chutePart)) names.Add(v.chutePart);
            names.Add("parachuteSingle"); names.Add("parachuteRadial"); names.Add("parachuteLarge");
            StockCanopy stock = null;
            foreach (var nm in names)
            {
                Part live = FindLiveParachute(sourceVessel, nm);
                if (live != null)
                {
                    // The persistent id keeps different live parts apart. If no canopy comes out,
                    // the loop falls through to the prefab of the same name.
                    stock = GetCanopy("live:" + live.persistentId, live.transform, live.FindModuleImplementing<ModuleParachute>());
                    if (stock != null) { Log.Dbg("chute canopy from live part '" + nm + "' on " + sourceVessel.vesselName); break; }
                }
                stock = GetStock(nm);
                if (stock != null) { Log.Dbg("chute canopy from part '" + nm + "'"); break; }
            }
            var dome = new GameObject("dome");
            dome.transform.SetParent(canopy.transform, false);
            if (stock != null)
            {
                // The canopy mesh is normalised to a unit hem radius, so scaling by R gives radius
                // R. The procedural mesh is built at R and is not scaled.
                dome.transform.localScale = Vector3.one * R;
                dome.AddComponent<MeshFilter>().sharedMesh = stock.mesh;
                dome.AddComponent<MeshRenderer>().sharedMaterials = stock.mats;
            }
            else
            {
                dome.AddComponent<MeshFilter>().sharedMesh = ProceduralCanopy(v, R);
                dome.AddComponent<MeshRenderer>().sharedMaterials = new[] { MatLib.Solid(v.chuteA, 0.12f, MatLib.Canvas),
                                                                            MatLib.Solid(v.chuteB, 0.12f, MatLib.Canvas) };
            }

            // 2 small links
            var lk = new MeshKit(1);
            lk.Sphere(new Vector3(-0.20f, 0, 0), 0.022f, 8);
            lk.Sphere(new Vector3(+0.20f, 0, 0), 0.022f, 8);
            var links = new GameObject("links");
            links.transform.SetParent(go.transform, false);
            links.AddComponent<MeshFilter>().sharedMesh = lk.Build("EjectionSeat_ChuteLinks");
            links.AddComponent<MeshRenderer>().sharedMaterial = MatLib.Solid(new Color(0.35f, 0.35f, 0.37f), 0.6f);

            var rig = go.AddComponent<ChuteRig>();
            rig.riserLen = r;
            // The lines attach just inside the rim. With R=5, this gives 4.85.
            rig.hemRadius = R * 0.97f;
            // There are at least 8 lines, the same floor used for the procedural gore count.
            rig.lineCount = Mathf.Max(8, v.gores);
            return go;
        }

        public static void StripForBake(GameObject go)
        {
            // Joints go before Rigidbodies because Unity refuses to destroy a Rigidbody that a
            // Joint still requires.
            foreach (var j in go.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(j);
            foreach (var c in go.GetComponentsInChildren<Cloth>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (var m in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (m != null) { try { UnityEngine.Object.DestroyImmediate(m); } catch { } }
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
            foreach (var col in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(col);
        }

        /// <summary>
        /// Also holds null for names that gave no canopy.
        /// </summary>
        private static readonly Dictionary<string, StockCanopy> cache = new Dictionary<string, StockCanopy>();
        private class StockCanopy { public Mesh mesh; public Material[] mats; }

        private static Part FindLiveParachute(Vessel v, string partName)
        {
            if (v == null || v.parts == null) return null;
            foreach (var p in v.parts)
                if (p != null && p.partInfo != null && p.partInfo.name == partName && p.FindModuleImplementing<ModuleParachute>() != null)
                    return p;
            return null;
        }

        /// Canopy from a stock parachute part prefab, cached by part name.
        private static StockCanopy GetStock(string partName)
        {
            StockCanopy c;
            if (cache.TryGetValue(partName, out c)) return c;
            var ap = PartLoader.getPartInfoByName(partName);
            // A missing part is cached as null, so it is looked up only once.
            if (ap == null || ap.partPrefab == null) { cache[partName] = null; return null; }
            var mp = ap.partPrefab.FindModuleImplementing<ModuleParachute>();
            c = GetCanopy(partName, ap.partPrefab.transform, mp);
            cache[partName] = c;
            return c;
        }

        /// Instantiates the part model, samples its deploy animations, bakes the canopy mesh(es)
        /// and keeps the fabric above the hem, normalised to a unit radius, with back faces.
        private static StockCanopy GetCanopy(string key, Transform partRoot, ModuleParachute mp)
        {
            // Live canopies change with every descent, so do not retain those references.
            bool isLive = key.StartsWith("live:");
            StockCanopy c; if (!isLive && cache.TryGetValue(key, out c)) return c;
            c = null; GameObject src = null;
            try
            {
                if (mp == null || partRoot == null) { cache[key] = null; return null; }
                var model = partRoot.Find("model") ?? partRoot;
                var park = new GameObject("EjectionSeat_Bake") { };
                // The holder is inactive, so the copy starts inactive and its behaviours do not
                // wake up before StripForBake removes them.
                park.SetActive(false);
                src = UnityEngine.Object.Instantiate(model.gameObject, park.transform);
                StripForBake(src);
                src.transform.SetParent(null, false);
                UnityEngine.Object.DestroyImmediate(park);
                src.SetActive(true);
                src.transform.position = Vector3.zero;
                src.transform.rotation = Quaternion.identity;
                // Activate every child so inactive canopy objects are included.
                foreach (var t in src.GetComponentsInChildren<Transform>(true)) t.gameObject.SetActive(true);

                // Sample the deployed animation so 'canopy' is at its real orientation/scale.
                foreach (var anim in src.GetComponentsInChildren<Animation>(true))
                {
                    // Semi-deployed is sampled first, so the fully deployed pose wins wherever
                    // both animate the same property.
                    foreach (var nm in new[] { mp.semiDeployedAnimation, mp.fullyDeployedAnimation })
                    {
                        if (string.IsNullOrEmpty(nm) || anim[nm] == null) continue;
                        var s = anim[nm]; s.enabled = true; s.weight = 1f; s.normalizedTime = 1f;
                        anim.Sample();
                        s.enabled = false;
                    }
                    anim.enabled = false;      // nothing left to drive it further
                }

                var cn = CockpitAnalyzer.FindDeep(src.transform, string.IsNullOrEmpty(mp.canopyName) ? "canopy" : mp.canopyName);
                if (cn == null) { cache[key] = null; return null; }

                var m2l = src.transform.worldToLocalMatrix;
                var vs = new List<Vector3>(); var ns = new List<Vector3>();
                var us = new List<Vector2>(); var tris = new List<List<int>>(); var mats = new List<Material>();
                foreach (var r in cn.GetComponentsInChildren<Renderer>(true))
                {
                    Mesh m; Matrix4x4 xf;
                    var sk = r as SkinnedMeshRenderer;
                    // The baked mesh already carries the renderer's scale, so only position and
                    // rotation are applied here.
                    if (sk != null) { m = new Mesh(); sk.BakeMesh(m); xf = m2l * Matrix4x4.TRS(sk.transform.position, sk.transform.rotation, Vector3.one); }
                    else { var mf = r.GetComponent<MeshFilter>(); if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                           m = mf.sharedMesh; xf = m2l * mf.transform.localToWorldMatrix; }
                    var srcV = m.vertices; var srcN = m.normals; var srcU = m.uv;
                    int vBase = vs.Count;
                    for (int i = 0; i < srcV.Length; i++)
                    {
                        vs.Add(xf.MultiplyPoint3x4(srcV[i]));
                        ns.Add(srcN == null || srcN.Length != srcV.Length ? Vector3.up : xf.MultiplyVector(srcN[i]).normalized);
                        us.Add(srcU != null && srcU.Length == srcV.Length ? srcU[i] : Vector2.zero);
                    }
                    for (int sm = 0; sm < m.subMeshCount; sm++)
                    {
                        if (m.GetTopology(sm) != MeshTopology.Triangles) continue;
                        var tri = m.GetTriangles(sm); var local = new List<int>(tri.Length);
                        // All renderers share one vertex list, so their indices are offset by the
                        // vertices already added.
                        foreach (var idx in tri) local.Add(idx + vBase);
                        tris.Add(local);
                        var srcMats = r.sharedMaterials;
                        // Submeshes past the material count reuse the last material.
                        mats.Add(srcMats.Length > 0 ? srcMats[Mathf.Min(sm, srcMats.Length - 1)] : MatLib.Solid(Color.white, 0.10f));
                    }
                }
                if (vs.Count == 0) { cache[key] = null; return null; }

                Vector3 apex = Vector3.zero;
                foreach (var v in vs) apex += v;
                apex /= vs.Count;
                float radius = 0f;
                foreach (var v in vs) radius = Mathf.Max(radius, new Vector2(v.x - apex.x, v.z - apex.z).magnitude);
                float zMin = float.MaxValue, zMax = float.MinValue;
                foreach (var v in vs)
                {
                    float rr = new Vector2(v.x - apex.x, v.z - apex.z).magnitude;
                    // Only vertices beyond 75% of the radius set zMin, so it tracks the hem rather
                    // than lines hanging below it.
                    if (rr > radius * 0.75f) zMin = Mathf.Min(zMin, v.y);
                    zMax = Mathf.Max(zMax, v.y);
                }
                if (radius < 0.001f || zMax <= zMin) { cache[key] = null; return null; }
                // Cuts 4% of the canopy height below the hem. With zMin=1 and zMax=3, cut=0.92.
                float cut = zMin - 0.04f * (zMax - zMin);   // small hem lip; remove lines/suspension

                var ov = new List<Vector3>(); var on = new List<Vector3>(); var ou = new List<Vector2>();
                var ot = new List<List<int>>(); var om = new List<Material>();
                for (int sm = 0; sm < tris.Count; sm++)
                {
                    var local = new List<int>(); var fab = new List<int>(); var tri = tris[sm];
                    for (int i = 0; i + 2 < tri.Count; i += 3)
                    {
                        Vector3 a = vs[tri[i]], b = vs[tri[i + 1]], c2 = vs[tri[i + 2]];
                        Vector3 mid = (a + b + c2) / 3f;
                        if (mid.y < cut) continue;                                   // remove lines/suspension
                        float rr = new Vector2(mid.x - apex.x, mid.z - apex.z).magnitude;
                        // Drops fabric within 15% of the axis in the lowest 30% of the height.
                        if (rr < radius * 0.15f && mid.y < zMin + 0.30f * (zMax - zMin)) continue; // skip the low central core
                        for (int j = 0; j < 3; j++)
                        {
                            int si = tri[i + j];
                            // Puts the hem centre at the origin with a hem radius of 1. With
                            // radius 2, a vertex 2 out and 1 above zMin maps to (1, 0.5, 0).
                            var p = (vs[si] - new Vector3(apex.x, zMin, apex.z)) / radius;
                            // Each triangle gets six vertices of its own: front copies at even
                            // offsets, and back copies with flipped normals at odd offsets.
                            ov.Add(p); on.Add(ns[si]); ou.Add(us[si]); local.Add(ov.Count - 1);
                            ov.Add(p); on.Add(-ns[si]); ou.Add(us[si]);
                        }
                        int o = ov.Count - 6;
                        fab.Add(o + 1); fab.Add(o + 5); fab.Add(o + 3);              // reversed back face
                    }
                    if (local.Count == 0) continue;
                    // Back faces follow the front faces in the same submesh, so both sides use one
                    // material.
                    local.AddRange(fab); ot.Add(local); om.Add(mats[sm]);
                }
                if (ov.Count == 0) { cache[key] = null; return null; }

                var cm = new Mesh { name = "EjectionSeat_StockCanopy_" + key };
                // Above the 16-bit index limit, the mesh needs 32-bit indices.
                if (ov.Count > 65000) cm.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                cm.SetVertices(ov); cm.SetNormals(on); cm.SetUVs(0, ou);
                cm.subMeshCount = ot.Count;
                for (int sm = 0; sm < ot.Count; sm++) cm.SetTriangles(ot[sm], sm);
                cm.RecalculateBounds(); cm.RecalculateTangents();
                var cmats = om.ToArray();
                if (key.StartsWith("live:"))
                {
                    // Copy the live materials and clear any rim lighting on the copies.
                    for (int i = 0; i < cmats.Length; i++)
                    {
                        if (cmats[i] == null) continue;
                        // Copies keep the rim changes off the materials of the part on the vessel.
                        var cp = new Material(cmats[i]);
                        if (cp.HasProperty("_RimColor")) cp.SetColor("_RimColor", Color.clear);
                        if (cp.HasProperty("_RimFalloff")) cp.SetFloat("_RimFalloff", 0f);
                        cmats[i] = cp;
                    }
                }
                c = new StockCanopy { mesh = cm, mats = cmats };
            }
            catch (Exception e) { Log.Warn("Could not use stock parachute '" + key + "': " + e.Message); c = null; }
            finally { if (src != null) UnityEngine.Object.DestroyImmediate(src); }
            // Live keys never stay cached. Prefab keys are cached even when null, including after
            // an exception, so a failing part is only tried once.
            if (isLive) cache.Remove(key); else cache[key] = c;
            return c;
        }

        private static Mesh ProceduralCanopy(SeatVariant v, float R)
        {
            var k = new MeshKit(2);
            k.uvScale = 1.5f;
            // The vertical semi-axis is 5% flatter than the radius. Theta starts at 0.08 rad,
            // which leaves an open vent at the top.
            float D = R * 0.95f, gap = 0.08f;
            int lines = Mathf.Max(8, v.gores), rings = 5, elev = 14;
            int nV = lines * rings;
            // The extra column at j=nV repeats column 0's position at phi=2π, so the seam can
            // carry its own UVs.
            var V = new Vector3[elev + 1, nV + 1];
            var iA = new int[elev + 1, nV + 1]; var iB = new int[elev + 1, nV + 1];
            for (int i = 0; i <= elev; i++)
            {
                float v0 = (float)i / elev;
                float theta = Mathf.Lerp(gap, Mathf.PI * 0.5f, v0);
                for (int j = 0; j <= nV; j++)
                {
                    float phi = (float)j / nV * Mathf.PI * 2f;
                    float ring = (float)(j % rings) / rings;
                    // Bulges the middle of each gore by up to 7%. The bulge is scaled by
                    // sin(theta), so it fades to nothing at the vent.
                    float rr = R * Mathf.Sin(theta) * (1f + 0.07f * Mathf.Sin(Mathf.PI * ring) * Mathf.Sin(theta));
                    // The 5%·R lift grows with v0², so it acts mostly near the hem.
                    float y = D * Mathf.Cos(theta) + 0.05f * R * Mathf.Sin(Mathf.PI * ring) * v0 * v0;
                    V[i, j] = new Vector3(Mathf.Cos(phi) * rr, y, Mathf.Sin(phi) * rr);
                }
            }
            // Normals radiate from a point 20% of D below the origin, not from the dome centre.
            var center = new Vector3(0, -D * 0.20f, 0);
            for (int i = 0; i <= elev; i++)
                for (int j = 0; j <= nV; j++)
                {
                    var nrm = (V[i, j] - center).normalized;
                    // U advances by one per gore, and V by one every three elevation steps.
                    var uv = new Vector2((float)j / rings, i / 3f);
                    iA[i, j] = k.AddVertex(V[i, j], nrm, uv);
                    iB[i, j] = k.AddVertex(V[i, j], -nrm, uv);
                }
            for (int g = 0; g < lines; g++)
            {
                // Alternating slots stripe the gores with chuteA and chuteB, the two materials set
                // in Build.
                k.Slot = g % 2;
                for (int j = 0; j < rings; j++)
                {
                    int jj = g * rings + j;
                    for (int i = 0; i < elev; i++)
                    {
                        var n = k.Normal(iA[i, jj]);
                        k.AddTri(iA[i, jj], iA[i, jj + 1], iA[i + 1, jj + 1], n);
                        k.AddTri(iA[i, jj], iA[i + 1, jj + 1], iA[i + 1, jj], n);
                        k.AddTri(iB[i, jj], iB[i, jj + 1], iB[i + 1, jj + 1], -n);
                        k.AddTri(iB[i, jj], iB[i + 1, jj + 1], iB[i + 1, jj], -n);
                    }
                }
            }
            return k.Build("EjectionSeat_Chute_" + v.id);
        }
    }
}
