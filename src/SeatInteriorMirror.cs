/*
 * Keeps a shadowless copy of an ejected kerbal and its seat posed inside a cockpit's internal
 * space, with the seat copy's colliders destroyed. Create builds the copy once: Copy walks the
 * kerbal hierarchy into index-aligned src/dst lists and a source-to-copy map, renderers are cloned
 * against that map, and the seat comes from a fresh SeatModel build. LateUpdate then reads the
 * live transforms every frame, moving the two roots through the world-to-internal matrix and
 * copying local poses below them. The seat field must be set before Copy runs, and Retire stops
 * the per-frame work.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EjectionSeats
{
    /// <summary>
    /// Lets RealWindows see the ejected kerbal and seat from inside the pod.
    /// Builds renderer-only copies of the kerbal and of the seat on the kerbals
    /// layer and, every frame, places them in internal space by the inverse of
    /// the cockpit's internal-to-world matrix, copying the kerbal's bone poses.
    /// Built without colliders. Retires if the kerbal or the pod leaves range.
    /// </summary>
    public class SeatInteriorMirror : MonoBehaviour
    {
        const int KerbalsLayer = 16;
        const float MaxDistance = 60f;
        /// <summary>
        /// Null means not yet checked; being static, the assembly scan runs once and serves every
        /// instance.
        /// </summary>
        static bool? installed;
        Part cockpit;
        Transform kerbal, seat;
        Transform kerbalCopy, seatCopy;
        EjectionSettings S;

        public static bool Installed
        {
            get
            {
                if (!installed.HasValue)
                {
                    // Set to false before scanning so a failed search is cached too and never
                    // repeated.
                    installed = false;
                    foreach (var a in AssemblyLoader.loadedAssemblies)
                        if (string.Equals(a.name, "RealWindows", System.StringComparison.OrdinalIgnoreCase))
                            installed = true;
                }
                return installed.Value;
            }
        }

        public static SeatInteriorMirror Create(Part cockpit, KerbalEVA eva, GameObject seat, SeatVariant variant,
            EjectionSettings s)
        {
            // Returns null when the RealWindows assembly is absent or any input is missing, so
            // callers must handle a null mirror.
            if (!Installed || cockpit == null || eva == null || seat == null)
                return null;
            var go = new GameObject("EjectionSeat_InteriorMirror");
            go.layer = KerbalsLayer;
            var m = go.AddComponent<SeatInteriorMirror>();
            m.cockpit = cockpit;
            m.kerbal = eva.transform;
            // Must be assigned before Copy below, which uses it to leave the seat subtree out of
            // the kerbal copy.
            m.seat = seat.transform;
            m.S = s;

            var map = new Dictionary<Transform, Transform>();
            var root = new GameObject("kerbal");
            root.layer = KerbalsLayer;
            root.transform.SetParent(go.transform, false);
            m.kerbalCopy = root.transform;
            // The copy root maps to the kerbal's own transform and sits at index 0 of src and dst.
            m.Copy(eva.transform, root.transform, map);
            foreach (var r in eva.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers under the skipped seat subtree have no map entry and get no copy.
                if (r == null || !map.TryGetValue(r.transform, out var t))
                    continue;
                Renderer rr = null;
                if (r is SkinnedMeshRenderer skinned)
                {
                    var c = t.gameObject.AddComponent<SkinnedMeshRenderer>();
                    c.sharedMesh = skinned.sharedMesh;
                    var bones = new Transform[skinned.bones.Length];
                    for (int i = 0; i < bones.Length; i++)
                        bones[i] = skinned.bones[i] != null && map.TryGetValue(skinned.bones[i], out var b) ? b : t;
                    c.bones = bones;
                    if (skinned.rootBone != null && map.TryGetValue(skinned.rootBone, out var rb))
                        c.rootBone = rb;
                    c.updateWhenOffscreen = true;
                    c.quality = skinned.quality;
                    rr = c;
                }
                else if (r is MeshRenderer)
                {
                    var f = r.GetComponent<MeshFilter>();
                    if (f == null || f.sharedMesh == null)
                        continue;
                    t.gameObject.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;
                    rr = t.gameObject.AddComponent<MeshRenderer>();
                }
                // Renderers that are neither skinned nor plain mesh renderers produce no copy.
                if (rr == null)
                    continue;
                rr.sharedMaterials = r.sharedMaterials;
                rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rr.receiveShadows = false;
                m.rends.Add(new KeyValuePair<Renderer, Renderer>(r, rr));
            }

            var set = SeatModel.Build(variant, s.seatScale);
            var sc = set.root;
            sc.transform.SetParent(go.transform, false);
            // Destroy removes the colliders at the end of the frame.
            foreach (var c in sc.GetComponentsInChildren<Collider>(true))
                Destroy(c);
            // Put the whole seat copy on the kerbals layer so the interior view draws it.
            foreach (var t in sc.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = KerbalsLayer;
            foreach (var r in sc.GetComponentsInChildren<Renderer>(true))
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                m.seatRends.Add(r);
            }
            m.seatCopy = sc.transform;
            // Poses the copies once before returning, so they are already in place when first
            // drawn.
            m.LateUpdate();
            Log.Dbg($"RealWindows seat mirror: {m.rends.Count} kerbal renderers, {m.seatRends.Count} seat renderers");
            return m;
        }

        void Copy(Transform from, Transform to, Dictionary<Transform, Transform> map)
        {
            // Depth-first recursion appends each pair to src and dst together, keeping the lists
            // index-aligned with parents before children.
            map[from] = to;
            src.Add(from);
            dst.Add(to);
            for (int i = 0; i < from.childCount; i++)
            {
                var c = from.GetChild(i);
                // The seat is excluded here because it gets its own copy built from SeatModel.
                if (c == seat)
                    continue;
                var o = new GameObject(c.name);
                o.layer = KerbalsLayer;
                o.transform.SetParent(to, false);
                Copy(c, o.transform, map);
            }
        }

        void LateUpdate()
        {
            // Compares squared distances: a kerbal 70 m away gives 4900, which is over 3600, so
            // the mirror retires.
            if (cockpit == null || kerbal == null ||
                (kerbal.position - cockpit.transform.position).sqrMagnitude > MaxDistance * MaxDistance)
            {
                Retire();
                return;
            }
            var im = cockpit.internalModel;
            // Show only acts when the state changes, so calling it every frame is cheap.
            Show(im != null);
            if (im == null)
                return;
            // Inverting the internal-to-world matrix gives the world-to-internal mapping used for
            // both roots.
            var toInternal = (InteriorReveal.InternalToWorldMatrix(cockpit, im, S)).inverse;
            var rot = im.transform.rotation *
                      Quaternion.Inverse(cockpit.transform.rotation * Quaternion.Euler(S.internalRotation));
            Pose(kerbalCopy, kerbal, toInternal, rot);
            // Starts at 1 because index 0, the root, was placed by Pose; the copy hierarchy
            // mirrors the source, so children only need local values.
            for (int i = 1; i < src.Count; i++)
            {
                var f = src[i];
                var t = dst[i];
                if (t == null)
                    continue;
                // A destroyed source child leaves its copy hidden instead of frozen in place.
                if (f == null)
                {
                    if (t.gameObject.activeSelf) t.gameObject.SetActive(false);
                    continue;
                }
                t.localPosition = f.localPosition;
                t.localRotation = f.localRotation;
                t.localScale = f.localScale;
                if (t.gameObject.activeSelf != f.gameObject.activeSelf)
                    t.gameObject.SetActive(f.gameObject.activeSelf);
            }
            // A copy renders only while its source still exists and is enabled.
            foreach (var p in rends)
                if (p.Value != null)
                    p.Value.enabled = p.Key != null && p.Key.enabled;
            // Once the seat is destroyed its copy is hidden and no longer posed.
            var seatOn = seat != null;
            if (seatCopy.gameObject.activeSelf != seatOn)
                seatCopy.gameObject.SetActive(seatOn);
            if (seatOn)
                Pose(seatCopy, seat, toInternal, rot);
        }

        public void Retire()
        {
            // Disables and deactivates without destroying, so the object stays until something
            // else removes it.
            enabled = false;
            gameObject.SetActive(false);
        }

        static void Pose(Transform copy, Transform source, Matrix4x4 worldToInternal, Quaternion rot)
        {
            // Only the position goes through the matrix; the rotation uses rot, so scale in the
            // matrix never reaches the orientation.
            copy.position = worldToInternal.MultiplyPoint3x4(source.position);
            copy.rotation = rot * source.rotation;
        }

        void Show(bool on)
        {
            if (on == lastShown)
                return;
            lastShown = on;
            kerbalCopy.gameObject.SetActive(on);
            seatCopy.gameObject.SetActive(on);
        }
        readonly List<Transform> src = new List<Transform>();
        readonly List<Transform> dst = new List<Transform>();
        readonly List<KeyValuePair<Renderer, Renderer>> rends = new List<KeyValuePair<Renderer, Renderer>>();
        readonly List<Renderer> seatRends = new List<Renderer>();
        /// <summary>
        /// Starts true to match the copies, which are created active, so a first Show(true) does
        /// nothing.
        /// </summary>
        bool lastShown = true;
    }
}
