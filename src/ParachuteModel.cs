using System.Collections.Generic;
using UnityEngine;

namespace EjectionSeats
{
    /// <summary>The seat's parachute: a parachute part's own canopy model, baked fully opened; a procedural canopy if no part can be used.</summary>
    public static class ParachuteModel
    {
        /// <summary>One parachute canopy baked out of a part's own model: the deployed dome, posed fully opened.</summary>
        private class StockCanopy
        {
            public Mesh mesh;
            public Material[] mats;
        }

        /// <summary>Which parachute module a part uses and the names it gives: canopy transform, semi- and fully-deployed animations.</summary>
        private class ChuteSpec
        {
            public string canopy;
            public string semi;
            public string full;
            public string source;
        }

        /// <summary>
        /// Keyed by part name. A part that could not be baked is stored as null, so it is not
        /// looked up or baked again.
        /// </summary>
        private static readonly Dictionary<string, StockCanopy> cache = new Dictionary<string, StockCanopy>();

        /// <summary>Builds the parachute assembly without a source vessel.</summary>
        public static GameObject Build(SeatVariant v, EjectionSettings S)
        {
            return Build(v, S, null);
        }

        /// <summary>
        /// <b>Live vessel first, baked stock part as the fallback.</b> When <paramref name="sourceVessel"/> carries one of the chute parts, that part's
        /// canopy is baked from its live model. Otherwise the canopy of the named stock part is used; if none can be baked, a procedural canopy is drawn.
        /// </summary>
        public static GameObject Build(SeatVariant v, EjectionSettings S, Vessel sourceVessel)
        {
            float canopyR = S.chuteDiameter * 0.5f;
            float riserLen = 0.75f;
            float lineLen = S.chuteDiameter * 1.05f;
            // Hub depth below the root: riser length plus the vertical drop of a canopy line of
            // length lineLen that runs to the rim at radius canopyR. For a 6 m chute, R = 3 and lineLen =
            // 6.3, so the root of 30.69 is 5.54 and hubDrop is 6.29. The 0.1 floor keeps the root
            // positive even when the diameter is zero.
            float hubDrop = riserLen + Mathf.Sqrt(Mathf.Max(0.1f, lineLen * lineLen - canopyR * canopyR));

            var root = new GameObject("EjectionSeat_Parachute");
            root.AddComponent<EjectionGenerated>();
            var canopy = new GameObject("canopy");
            canopy.transform.SetParent(root.transform, false);
            // The canopy's origin is its rim, so the rim sits that 5.54 m of line-drop above the
            // root, with the risers taking up the rest.
            canopy.transform.localPosition = new Vector3(0f, hubDrop - riserLen, 0f);

            var donors = new List<string>();
            // List order is priority: launch snapshot, then the preset, then stock chutes. Names
            // may repeat, but GetStock answers repeats from the cache.
            if (!string.IsNullOrEmpty(S.chutePart)) donors.Add(S.chutePart);                 // snapshotted at launch
            if (!string.IsNullOrEmpty(v.chutePart)) donors.Add(v.chutePart);                 // a preset can name its own
            // The stock chutes as the last resort.
            donors.AddRange(new[] { "parachuteSingle", "parachuteRadial", "parachuteLarge" });
            StockCanopy donor = null;
            foreach (string part in donors)
            {
                // Live canopy: read off the flying vessel's own part.
                Part live = FindLiveParachute(sourceVessel, part);
                if (live != null)
                {
                    // FindLiveParachute only returns parts whose SpecOf is non-null, so a spec is
                    // always passed here. The persistent id keeps two identical parts apart.
                    donor = GetCanopy("live:" + live.persistentId, live.transform, SpecOf(live));
                    if (donor != null) { Log.Dbg($"chute canopy from live part '{part}' on {sourceVessel.vesselName}"); break; }
                }
                // When the live part cannot be baked, the stock part of the same name is tried
                // before the next name.
                donor = GetStock(part);
                if (donor != null) { Log.Dbg($"chute canopy from part '{part}'"); break; }
            }

            {
                var dome = new GameObject("dome"); dome.transform.SetParent(canopy.transform, false);
                if (donor != null)
                {
                    // The baked canopy has unit radius, so it is scaled up to this preset's canopy radius.
                    dome.transform.localScale = Vector3.one * canopyR;
                    dome.AddComponent<MeshFilter>().sharedMesh = donor.mesh;
                    dome.AddComponent<MeshRenderer>().sharedMaterials = donor.mats;
                }
                else
                {
                    dome.AddComponent<MeshFilter>().sharedMesh = ProceduralCanopy(v, canopyR);
                    dome.AddComponent<MeshRenderer>().sharedMaterials =
                        new[] { MatLib.Solid(v.chuteA, 0.12f, MatLib.Canvas), MatLib.Solid(v.chuteB, 0.12f, MatLib.Canvas) };
                }
            }
            // Quick-links: a small sphere each side of the hub.
            var links = new MeshKit(1);
            links.Sphere(new Vector3(-0.2f, 0f, 0f), 0.022f);
            links.Sphere(new Vector3(0.2f, 0f, 0f), 0.022f);
            var linksGo = new GameObject("links");
            linksGo.transform.SetParent(root.transform, false);
            linksGo.AddComponent<MeshFilter>().sharedMesh = links.Build("EjectionSeat_ChuteLinks");
            linksGo.AddComponent<MeshRenderer>().sharedMaterial = MatLib.Solid(new Color(0.35f, 0.35f, 0.37f), 0.6f);

            var rig = root.AddComponent<ChuteRig>();
            rig.riserLen = riserLen;
            // Lines attach just inside the canopy edge: for R = 3 the hem radius is 2.91.
            rig.hemRadius = canopyR * 0.97f;
            // At least 8 lines, the same floor ProceduralCanopy uses for gores.
            rig.lineCount = Mathf.Max(8, v.gores);
            return root;
        }

        /// <summary>
        /// Removes the joints, cloth, behaviours, rigidbodies and colliders from a copied model, so only its transforms, meshes,
        /// renderers and animations remain.
        /// </summary>
        public static void StripForBake(GameObject go)
        {
            // Joints go before rigidbodies because a Joint requires a Rigidbody, and Unity will
            // not destroy a component that another one requires.
            foreach (var j in go.GetComponentsInChildren<Joint>(true)) Object.DestroyImmediate(j);
            foreach (var c in go.GetComponentsInChildren<Cloth>(true)) Object.DestroyImmediate(c);
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                // A behaviour whose removal throws is left in place so the rest are still removed.
                try { Object.DestroyImmediate(mb); } catch { }
            }
            foreach (var r in go.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(r);
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
        }

        /// <summary>
        /// Which parachute module a part uses, and what is named inside it: the stock <c>ModuleParachute</c> - canopy model, semi-deployed
        /// and fully-deployed animations - or RealChute's <c>RealChuteModule</c>, read from the part's config. Null when the part has neither
        /// module, or the config cannot be read.
        /// </summary>
        private static ChuteSpec SpecOf(Part p)
        {
            if (p == null) return null;
            var m = p.FindModuleImplementing<ModuleParachute>();
            // The stock module wins over a RealChute config on the same part; an empty canopy name
            // falls back to "canopy".
            if (m != null) return new ChuteSpec
            {
                canopy = string.IsNullOrEmpty(m.canopyName) ? "canopy" : m.canopyName,
                semi = m.semiDeployedAnimation,
                full = m.fullyDeployedAnimation,
                source = "ModuleParachute",
            };
            try
            {
                var cfg = p.partInfo != null ? p.partInfo.partConfig : null;
                if (cfg == null) return null;
                foreach (var mod in cfg.GetNodes("MODULE"))
                {
                    // Only the first PARACHUTE node of each RealChute module is read. A module
                    // without a parachute name is skipped, not failed.
                    if (mod.GetValue("name") != "RealChuteModule") continue;
                    var rc = mod.GetNode("PARACHUTE");
                    if (rc == null || !rc.HasValue("parachuteName")) continue;
                    return new ChuteSpec
                    {
                        canopy = rc.GetValue("parachuteName"),
                        semi = rc.GetValue("preDeploymentAnimation"),
                        full = rc.GetValue("deploymentAnimation"),
                        source = "RealChute",
                    };
                }
            }
            catch (System.Exception ex) { Log.Dbg("reading RealChute config failed: " + ex.Message); }
            return null;
        }

        /// <summary>The first part on the vessel with the given name that carries a parachute module.</summary>
        private static Part FindLiveParachute(Vessel v, string partName)
        {
            if (v == null || v.parts == null) return null;
            foreach (var p in v.parts)
            {
                if (p == null || p.partInfo == null || p.partInfo.name != partName) continue;
                if (SpecOf(p) == null) continue;
                return p;
            }
            return null;
        }

        /// <summary>Bakes the donor chute parts ahead of time, so the first seat launch does not have to.</summary>
        public static void Prewarm(EjectionSettings s)
        {
            // The set removes duplicate names. Failed bakes are cached as null, so a later Build
            // does not retry them.
            var names = new HashSet<string>(new[] { "parachuteSingle", "parachuteRadial", "parachuteLarge" });
            if (!string.IsNullOrEmpty(s.chutePart)) names.Add(s.chutePart);
            foreach (var v in SeatVariant.All)
                if (!string.IsNullOrEmpty(v.chutePart)) names.Add(v.chutePart);
            foreach (string part in names) GetStock(part);
        }

        private static StockCanopy GetStock(string partName)
        {
            StockCanopy c;
            if (cache.TryGetValue(partName, out c)) return c;
            var info = PartLoader.getPartInfoByName(partName);
            // A missing part is cached as null too.
            if (info == null || info.partPrefab == null) { cache[partName] = null; return null; }
            c = GetCanopy(partName, info.partPrefab.transform, SpecOf(info.partPrefab));
            cache[partName] = c;
            return c;
        }

        /// <summary>
        /// Poses the copied model deployed and returns how many animation states were sampled. The copy's own animations are tried first; if
        /// none applies, the part's animations that sit outside its model are replayed on a temporary root shaped like the part.
        /// </summary>
        private static int PoseDeployed(GameObject copy, Transform partRoot, Transform model, ChuteSpec mp)
        {
            // The copy keeps its own Animation components, so they are sampled in place.
            int n = 0;
            foreach (var anim in copy.GetComponentsInChildren<Animation>(true))
            {
                n += SampleEnd(anim, mp);
                anim.enabled = false;
            }
            // The copy's own animations win. The part-level animations below are tried only when
            // none of them sampled anything.
            if (n > 0) return n;
            // Animations outside the model (or on a part without a "model" child) that belong to this part.
            foreach (var anim in partRoot.GetComponentsInChildren<Animation>(true))
            {
                if (anim == null) continue;
                // Animations inside the model were already sampled on the copy. When there is no
                // "model" child the model is the part root, so everything under it counts.
                if (anim.transform.IsChildOf(model) && model != partRoot) continue;
                var owner = anim.GetComponentInParent<Part>();
                // Skips animations owned by another Part nested under this one.
                if (owner != null && owner.transform != partRoot) continue;
                string path = PathFrom(partRoot, anim.transform);
                if (path == null) continue;
                // A root standing in for the part, holding the copy under the model's name, so the animation's paths resolve against it.
                var scene = new GameObject("EjectionSeat_BakeRoot");
                // The path is taken from the part root and runs through the model's name, so the
                // copy takes that name to be found by it.
                string name = copy.name; copy.name = model.name;
                copy.transform.SetParent(scene.transform, false);
                try
                {
                    // An empty path means the animation sits on the part root itself, which the
                    // bake root stands in for.
                    var host = path.Length == 0 ? scene.transform : scene.transform.Find(path);
                    // The finally block still runs on this continue, so the copy is restored and
                    // the bake root destroyed.
                    if (host == null) continue;
                    var clone = host.gameObject.AddComponent<Animation>();
                    foreach (AnimationState st in anim)
                        if (st != null && st.clip != null && clone.GetClip(st.name) == null) clone.AddClip(st.clip, st.name);
                    n += SampleEnd(clone, mp);
                    // The pose written by sampling stays on the transforms after the cloned
                    // component is removed.
                    Object.DestroyImmediate(clone);
                }
                catch (System.Exception ex) { Log.Dbg("replaying parachute animation failed: " + ex.Message); }
                finally
                {
                    // Put the copy back as it was.
                    copy.transform.SetParent(null, true); copy.name = name;
                    Object.DestroyImmediate(scene);
                }
                // The first part-level animation that samples anything ends the search.
                if (n > 0) break;
            }
            return n;
        }

        /// <summary>The renderers that make up the canopy: those below the named object, plus every skinned renderer whose root bone or
        /// any bone lies below it.</summary>
        private static List<Renderer> CanopyRenderers(GameObject copy, Transform can)
        {
            var list = new List<Renderer>(can.GetComponentsInChildren<Renderer>(true));
            foreach (var sk in copy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Renderers already found under the canopy are not added twice.
                if (sk == null || list.Contains(sk)) continue;
                bool mine = sk.rootBone != null && sk.rootBone.IsChildOf(can);
                if (!mine && sk.bones != null)
                    foreach (var b in sk.bones)
                        if (b != null && b.IsChildOf(can)) { mine = true; break; }
                if (mine) list.Add(sk);
            }
            return list;
        }

        /// <summary>
        /// Samples the chute's semi- and fully-deployed states at their end, and reports how many were sampled. When the animation has neither,
        /// the state whose name looks most like a full deployment is used; semi-deployed, cut and repack states rank lowest.
        /// </summary>
        private static int SampleEnd(Animation anim, ChuteSpec mp)
        {
            var names = new List<string>();
            // Semi is sampled before full, so where both move the same transforms the fully
            // deployed pose is the one kept.
            foreach (var s in new[] { mp.semi, mp.full })
                if (!string.IsNullOrEmpty(s) && anim[s] != null) names.Add(s);
            if (names.Count == 0)
            {
                string pick = null; int score = 0;
                foreach (AnimationState st in anim)
                {
                    if (st == null) continue;
                    string low = st.name.ToLowerInvariant();
                    // Scores run from 3 for "full", through 2 for "inflate", to 1 for "deploy" or
                    // "open", and 0 otherwise.
                    int s = low.Contains("full") ? 3 : low.Contains("inflate") ? 2
                        : (low.Contains("deploy") || low.Contains("open")) ? 1 : 0;
                    // A semi, cut or repack name scores at most 0, and since only a score above 0
                    // is picked, it is never chosen. For example, "semiDeploy" gives min(1, 1) - 1
                    // = 0.
                    if (low.Contains("semi") || low.Contains("cut") || low.Contains("repack")) s = System.Math.Min(s, 1) - 1;
                    // On equal scores the first state listed is kept.
                    if (s > score) { score = s; pick = st.name; }
                }
                if (pick != null) names.Add(pick);
            }
            foreach (var name in names)
            {
                // Each state is sampled on its own at its end and switched off again.
                var st = anim[name];
                st.enabled = true;
                st.weight = 1f;
                // Time 1 is the last frame, the fully played pose.
                st.normalizedTime = 1f;
                anim.Sample();
                st.enabled = false;
            }
            return names.Count;
        }

        /// <summary>Child-name chain from <paramref name="root"/> down to <paramref name="t"/>, which must lie beneath it.</summary>
        private static string PathFrom(Transform root, Transform t)
        {
            var parts = new List<string>();
            while (t != null && t != root) { parts.Insert(0, t.name); t = t.parent; }
            // Null when t is not below root; an empty string when t is root itself.
            if (t != root) return null;
            return string.Join("/", parts.ToArray());
        }

        /// <summary>Bakes one parachute part's opened canopy into a single mesh of unit radius, its rim at the origin.
        /// The bake runs on a throwaway copy of the part's model, posed by sampling its deploy animations; every renderer of the canopy is then
        /// collected, the canopy turned upright, checked to be open, trimmed and made two-sided.</summary>
        /// <param name="key">The parachute part name for a stock part, else "live:" plus the source part's persistent id. A live result is never
        /// kept in <c>cache</c>.</param>
        /// <param name="partRoot">The <c>partPrefab.transform</c> (stock part) or the source part's own <c>transform</c> (live part).</param>
        private static StockCanopy GetCanopy(string key, Transform partRoot, ChuteSpec mp)
        {
            bool live = key.StartsWith("live:");
            StockCanopy c;
            // Only stock bakes are answered from the cache.
            if (!live && cache.TryGetValue(key, out c)) return c;
            c = null;

            GameObject copy = null;
            string donorPart = key;
            try
            {
                if (mp == null || partRoot == null) { cache[key] = null; return null; }
                var model = partRoot.Find("model") ?? partRoot;
                // The model is copied under an inactive root, stripped and then posed; everything happens on the copy, which is discarded.
                var scene = new GameObject("EjectionSeat_Bake"); scene.SetActive(false);
                // Instantiating under an inactive parent keeps the copy inactive, so its
                // behaviours are not woken before StripForBake removes them.
                copy = Object.Instantiate(model.gameObject, scene.transform);
                StripForBake(copy);
                copy.transform.SetParent(null, false);
                Object.DestroyImmediate(scene);
                copy.SetActive(true);
                // The copy is placed at the origin with no rotation, so the measurements below are
                // in the copy's own frame.
                copy.transform.position = Vector3.zero;
                copy.transform.rotation = Quaternion.identity;
                // Children hidden in the stowed state are switched on so they are posed and baked
                // with the rest.
                foreach (var t in copy.GetComponentsInChildren<Transform>(true)) t.gameObject.SetActive(true);
                int anims = PoseDeployed(copy, partRoot, model, mp);
                if (anims == 0)
                    Log.Warn($"parachute '{donorPart}': no deploy animation could be sampled, so its canopy may be stowed - checking its shape before using it");
                else
                    Log.Dbg($"parachute '{donorPart}' ({mp.source}): posed with {anims} deploy clip(s)");

                var src = CockpitAnalyzer.FindDeep(copy.transform, mp.canopy);
                if (src == null)
                {
                    Log.Warn($"parachute '{donorPart}' ({mp.source}): canopy '{mp.canopy}' not found - using the built-in canopy");
                    cache[donorPart] = null;
                    return null;
                }
                var toRoot = copy.transform.worldToLocalMatrix;

                var verts = new List<Vector3>();
                var norms = new List<Vector3>();
                var uvs = new List<Vector2>();
                var subIdx = new List<List<int>>();
                var subMats = new List<Material>();
                foreach (var r in CanopyRenderers(copy, src))
                {
                    var sk = r as SkinnedMeshRenderer;
                    Mesh m;
                    Matrix4x4 toSeat;
                    if (sk != null)
                    {
                        m = new Mesh();
                        sk.BakeMesh(m);
                        // BakeMesh already applies the renderer's scale, so only position and
                        // rotation are added here, to avoid scaling twice.
                        toSeat = toRoot * Matrix4x4.TRS(sk.transform.position, sk.transform.rotation, Vector3.one);
                    }
                    else
                    {
                        var mf = r.GetComponent<MeshFilter>();
                        // A mesh not readable from script has no vertex data to copy, so it is
                        // left out.
                        if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                        m = mf.sharedMesh;
                        toSeat = toRoot * mf.transform.localToWorldMatrix;
                    }
                    var vs = m.vertices; var ns = m.normals; var uv = m.uv;
                    if (Log.DebugOn)
                    {
                        var b = new Bounds(vs.Length > 0 ? toSeat.MultiplyPoint3x4(vs[0]) : Vector3.zero, Vector3.zero);
                        foreach (var v in vs) b.Encapsulate(toSeat.MultiplyPoint3x4(v));
                        Log.Dbg($"parachute '{donorPart}': canopy piece '{r.name}' {(sk != null ? "skinned" : "mesh")}, {vs.Length} verts, centre {b.center.ToString("F2")} size {b.size.ToString("F2")} lossy {r.transform.lossyScale.ToString("F2")}");
                    }
                    // Each piece's triangle indices are shifted by the vertices already collected,
                    // so all pieces share one vertex list.
                    int baseIdx = verts.Count;
                    for (int i = 0; i < vs.Length; i++)
                    {
                        verts.Add(toSeat.MultiplyPoint3x4(vs[i]));
                        // A piece whose normal or UV count does not match its vertices gets
                        // up-normals and zero UVs, not misaligned data.
                        norms.Add(ns != null && ns.Length == vs.Length ? toSeat.MultiplyVector(ns[i]).normalized : Vector3.up);
                        uvs.Add(uv != null && uv.Length == vs.Length ? uv[i] : Vector2.zero);
                    }
                    for (int s = 0; s < m.subMeshCount; s++)
                    {
                        if (m.GetTopology(s) != MeshTopology.Triangles) continue;   // only triangle lists are used
                        var ti = m.GetTriangles(s);
                        var rebased = new List<int>(ti.Length);
                        foreach (int id in ti) rebased.Add(id + baseIdx);
                        subIdx.Add(rebased);
                        // A submesh beyond the renderer's material count reuses the last material.
                        // A renderer with no materials gets plain white.
                        subMats.Add(r.sharedMaterials.Length > 0 ? r.sharedMaterials[Mathf.Min(s, r.sharedMaterials.Length - 1)] : MatLib.Solid(Color.white, 0.1f));
                    }
                    // The baked mesh was only a copy to read from.
                    if (sk != null) Object.Destroy(m);
                }
                if (verts.Count == 0) { cache[donorPart] = null; return null; }

                // Turn the canopy upright: the direction from the canopy transform to the middle of the cloth becomes up.
                var middle = Vector3.zero;
                foreach (var v in verts) middle += v;
                middle /= verts.Count;
                var pivot = toRoot.MultiplyPoint3x4(src.position);
                var axis = middle - pivot;
                // No turn when the cloth's middle is within 0.01 of the pivot, or when the turn is
                // under one degree.
                if (axis.sqrMagnitude > 0.0001f)
                {
                    var turn = Quaternion.FromToRotation(axis.normalized, Vector3.up);
                    if (Quaternion.Angle(turn, Quaternion.identity) > 1f)
                    {
                        for (int i = 0; i < verts.Count; i++)
                        {
                            verts[i] = turn * (verts[i] - pivot) + pivot;
                            norms[i] = turn * norms[i];
                        }
                        if (Log.DebugOn)
                            Log.Dbg($"parachute '{donorPart}': canopy opens along {axis.normalized.ToString("F2")} - turned upright");
                    }
                }

                // Measure the dome: its widest horizontal radius, the lowest point of its outer quarter (the rim) and its top.
                var centre = Vector3.zero;
                foreach (var v in verts) centre += v;
                centre /= verts.Count;
                float radius = 0f;
                foreach (var v in verts) radius = Mathf.Max(radius, new Vector2(v.x - centre.x, v.z - centre.z).magnitude);
                float rimY = float.MaxValue, topY = float.MinValue;
                foreach (var v in verts)
                {
                    float fromAxis = new Vector2(v.x - centre.x, v.z - centre.z).magnitude;
                    // The rim is the lowest vertex in the outer quarter. For a radius of 2 that
                    // means vertices more than 1.5 from the axis, so a low hub near the middle
                    // cannot count as the rim.
                    if (fromAxis > radius * 0.75f) rimY = Mathf.Min(rimY, v.y);
                    topY = Mathf.Max(topY, v.y);
                }
                if (Log.DebugOn)
                    Log.Dbg($"parachute '{donorPart}': baked canopy {(radius * 2f).ToString("F2")} m wide, {(topY - rimY).ToString("F2")} m tall, centre {centre.ToString("F2")}");
                // A dome with no width, or with no height above its rim, cannot be scaled to unit
                // radius.
                if (radius < 0.001f || topY <= rimY) { cache[donorPart] = null; return null; }
                // A still-packed chute reads as narrow or tall. A radius under 0.4, or a height
                // over twice the radius (radius 1, height 2.5), is rejected.
                if (radius < MinDeployedRadius || topY - rimY > CollapsedRatio * radius)
                {
                    Log.Warn($"parachute '{donorPart}': baked canopy is not deployed ({(radius * 2f).ToString("F2")} m wide, {(topY - rimY).ToString("F2")} m tall) - using the built-in canopy instead");
                    cache[donorPart] = null;
                    return null;
                }

                // Keep the cloth from just below the rim upward, drop the low middle where the packed bundle sits, and move the dome to unit
                // radius with its rim at the origin. Every triangle is written twice: the back face with flipped normals and winding.
                float cut = rimY - 0.04f * (topY - rimY);
                var cv = new List<Vector3>();
                var cn = new List<Vector3>();
                var cu = new List<Vector2>();
                var ci = new List<List<int>>();
                var cm = new List<Material>();
                for (int si = 0; si < subIdx.Count; si++)
                {
                    var fronts = new List<int>();
                    var backs = new List<int>();
                    var ti = subIdx[si];
                    for (int i = 0; i + 2 < ti.Count; i += 3)
                    {
                        var a = verts[ti[i]]; var b = verts[ti[i + 1]]; var q = verts[ti[i + 2]];
                        var ctr = (a + b + q) / 3f;
                        if (ctr.y < cut) continue;
                        float fromAxis = new Vector2(ctr.x - centre.x, ctr.z - centre.z).magnitude;
                        // Drops triangles within 15% of the radius of the axis that sit in the
                        // lowest 30% of the dome. For a radius of 2 and a height of 2, that is
                        // within 0.3 of the axis and below 0.6.
                        if (fromAxis < radius * 0.15f && ctr.y < rimY + 0.3f * (topY - rimY)) continue;
                        for (int k = 0; k < 3; k++)
                        {
                            int id = ti[i + k];
                            // Rim height becomes 0 and the widest radius becomes 1. With radius 3
                            // and rim at 0, a vertex at (3, 1, 0) maps to (1, 0.333, 0); Build
                            // scales it back by canopyR.
                            var p = (verts[id] - new Vector3(centre.x, rimY, centre.z)) / radius;
                            cv.Add(p); cn.Add(norms[id]); cu.Add(uvs[id]);
                            fronts.Add(cv.Count - 1);
                            cv.Add(p); cn.Add(-norms[id]); cu.Add(uvs[id]);
                        }
                        // Each triangle adds six vertices: front copies at first, +2 and +4, back
                        // copies at +1, +3 and +5.
                        int first = cv.Count - 6;
                        // The back face lists its corners in reverse order, so it faces the other
                        // way.
                        backs.Add(first + 1); backs.Add(first + 5); backs.Add(first + 3);
                    }
                    // An empty submesh is dropped together with its material, keeping ci and cm
                    // the same length.
                    if (fronts.Count == 0) continue;
                    // Back faces follow all front faces inside the same submesh, so each material
                    // covers both sides.
                    fronts.AddRange(backs);
                    ci.Add(fronts);
                    cm.Add(subMats[si]);
                }
                if (cv.Count == 0) { cache[donorPart] = null; return null; }

                var canopyMesh = new Mesh();
                canopyMesh.name = "EjectionSeat_StockCanopy_" + donorPart;
                // 16-bit indices stop at 65535, so a larger mesh switches to 32-bit.
                if (cv.Count > 65000) canopyMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                canopyMesh.SetVertices(cv);
                canopyMesh.SetNormals(cn);
                canopyMesh.SetUVs(0, cu);
                canopyMesh.subMeshCount = ci.Count;
                for (int si = 0; si < ci.Count; si++) canopyMesh.SetTriangles(ci[si], si);
                canopyMesh.RecalculateBounds();
                canopyMesh.RecalculateTangents();
                var materials = cm.ToArray();
                // A live canopy shares the flying part's own materials, so they are copied before the rim lighting is switched off.
                if (key.StartsWith("live:"))
                    for (int i = 0; i < materials.Length; i++)
                    {
                        if (materials[i] == null) continue;
                        // The copy keeps the live part's own material unchanged when rim lighting
                        // is cleared.
                        var instanced = new Material(materials[i]);
                        if (instanced.HasProperty("_RimColor")) instanced.SetColor("_RimColor", Color.clear);
                        if (instanced.HasProperty("_RimFalloff")) instanced.SetFloat("_RimFalloff", 0f);
                        materials[i] = instanced;
                    }
                c = new StockCanopy { mesh = canopyMesh, mats = materials };
            }
            catch (System.Exception ex)
            {
                Log.Warn($"Could not use stock parachute '{donorPart}': {ex.Message}");
                c = null;
            }
            finally
            {
                if (copy != null) Object.DestroyImmediate(copy);
            }
            // A live canopy belongs to one part in flight, so it is never kept in the cache.
            if (live) cache.Remove(key); else cache[donorPart] = c;
            return c;
        }

        /// <summary>A baked canopy taller than this many times its radius is taken to be still packed.</summary>
        private const float CollapsedRatio = 2f;

        /// <summary>Smallest radius a baked canopy may have to count as deployed; a smaller one falls back to the built-in canopy.</summary>
        private const float MinDeployedRadius = 0.4f;

        /// <summary>
        /// A procedural canopy: a dome lofted from the crown down to the rim, with a slight bulge across each gore, built two-sided and with
        /// alternate gores in the two material slots.
        /// </summary>
        private static Mesh ProceduralCanopy(SeatVariant v, float R)
        {
            var k = new MeshKit(2) { uvScale = 1.5f };
            float top = R * 0.95f;                      // crown, flattened off the apex
            int gores = Mathf.Max(8, v.gores);
            int gPer = 5;                               // gore subdivisions
            int rings = 14;
            float sag = 0.08f;                          // angle at the crown, leaving a small vent

            // ring radius and height per ring
            var pos = new Vector3[rings + 1, gores * gPer + 1];
            var outIdx = new int[rings + 1, gores * gPer + 1];
            var inIdx = new int[rings + 1, gores * gPer + 1];
            for (int r = 0; r <= rings; r++)
            {
                float t = (float)r / rings;             // 0 at the crown, 1 at the rim
                // The angle runs from 0.08 rad at the crown to a right angle at the rim. For R =
                // 3, the crown ring has a radius of 3·sin 0.08 ≈ 0.24, the vent, and a height of
                // about 2.84; the rim ring has a radius of 3 at height 0.
                float ang = Mathf.Lerp(sag, Mathf.PI * 0.5f, t);
                for (int g = 0; g <= gores * gPer; g++)
                {
                    // The last column, g = gores·gPer, repeats column 0 at a full turn, so the
                    // seam closes with its own UV.
                    float a = (float)g / (gores * gPer) * Mathf.PI * 2f;
                    // every gore keeps a fine bulge
                    float bulgePhase = (float)(g % gPer) / gPer;
                    // At the rim the bulge pushes mid-gore points out by up to 7%, so a 3 m rim
                    // reaches about 3.2 m there.
                    float rad = R * Mathf.Sin(ang) * (1f + 0.07f * Mathf.Sin(Mathf.PI * bulgePhase) * Mathf.Sin(ang));
                    // The t² term keeps the vertical bulge near zero at the crown and full at the
                    // rim.
                    float hgt = top * Mathf.Cos(ang) + 0.05f * R * Mathf.Sin(Mathf.PI * bulgePhase) * (t * t);
                    pos[r, g] = new Vector3(Mathf.Cos(a) * rad, hgt, Mathf.Sin(a) * rad);
                }
            }
            // outer and inner vertices, the normals pointing away from a point below the crown
            var centre = new Vector3(0f, -top * 0.2f, 0f);
            for (int r = 0; r <= rings; r++)
                for (int g = 0; g <= gores * gPer; g++)
                {
                    // Normals point away from a point 20% of the crown height below the origin,
                    // not from the origin.
                    var n = (pos[r, g] - centre).normalized;
                    // Each gore spans 1 in U; V advances one unit every three rings.
                    var uv = new Vector2((float)g / gPer, r / 3f);
                    outIdx[r, g] = k.AddVertex(pos[r, g], n, uv);
                    inIdx[r, g] = k.AddVertex(pos[r, g], -n, uv);
                }
            // walk the gores; slot 0/1 alternates the two cloth colours
            for (int g = 0; g < gores; g++)
            {
                // With an odd number of gores, the last gore and gore 0 share slot 0: for 9 gores,
                // gores 8 and 0 are both slot 0 and sit side by side.
                k.Slot = g % 2;
                for (int gp = 0; gp < gPer; gp++)
                {
                    int g0 = g * gPer + gp;
                    for (int r = 0; r < rings; r++)
                    {
                        Vector3 nn = k.Normal(outIdx[r, g0]);
                        k.AddTri(outIdx[r, g0], outIdx[r, g0 + 1], outIdx[r + 1, g0 + 1], nn);
                        k.AddTri(outIdx[r, g0], outIdx[r + 1, g0 + 1], outIdx[r + 1, g0], nn);
                        k.AddTri(inIdx[r, g0], inIdx[r, g0 + 1], inIdx[r + 1, g0 + 1], -nn);
                        k.AddTri(inIdx[r, g0], inIdx[r + 1, g0 + 1], inIdx[r + 1, g0], -nn);
                    }
                }
            }
            return k.Build("EjectionSeat_Chute_" + v.id);
        }
    }
}
