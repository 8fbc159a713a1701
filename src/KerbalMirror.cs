/*
 * Builds a renderable copy of a kerbal under an interior transform and keeps it matched to the
 * live kerbal. Create clones the transform tree through Copy, then adds one renderer per source
 * skinned or meshed renderer, remaps bones through the clone map and converts each material with
 * InteriorReveal.ToWorldMaterial. LateUpdate places the root by taking the source root's world
 * pose into the interior model's frame and turning it by the configured rotation, then copies each
 * child's local pose and active state. Valid checks the renderer pairs against a fresh count of
 * mirrorable renderers, and Update logs one visibility summary in debug mode.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EjectionSeats
{
    // World-space copy of a kerbal: same hierarchy, skeletons and meshes, placed under the interior root
    // and following the source kerbal's pose every frame.
    public class KerbalMirror : MonoBehaviour
    {
        /// <summary>
        /// Compared squared in LateUpdate, so the copy is hidden once the camera's squared distance
        /// exceeds 22500.
        /// </summary>
        private const float DrawDistance = 150f;

        /// <summary>
        /// If this becomes null, the next LateUpdate destroys the copy.
        /// </summary>
        public Kerbal source;
        private InternalModel im;
        /// <summary>
        /// Built from the settings' internalRotation and applied after the source pose is expressed
        /// in the interior model's frame.
        /// </summary>
        private Quaternion conv;
        /// <summary>
        /// Time.time when Create finished; Update waits one second after it before reporting.
        /// </summary>
        private float created;
        private bool reported;
        /// <summary>
        /// Last distance state applied to the renderers, so they are toggled only when it changes.
        /// </summary>
        private bool farHidden;
        /// <summary>
        /// src and dst are parallel lists filled by Copy in depth-first pre-order, so index 0 is
        /// the kerbal root and index i pairs a source transform with its copy.
        /// </summary>
        private readonly List<Transform> src = new List<Transform>();
        private readonly List<Transform> dst = new List<Transform>();
        /// <summary>
        /// Key is the source renderer, Value the copy made for it.
        /// </summary>
        private readonly List<KeyValuePair<Renderer, Renderer>> rends = new List<KeyValuePair<Renderer, Renderer>>();
        public int RendererCount { get { return rends.Count; } }

        public bool Valid
        {
            get
            {
                if (source == null || rends.Count == 0)
                {
                    return false;
                }
                foreach (var pair in rends)
                {
                    // A destroyed source renderer compares equal to null through Unity's
                    // overloaded equality.
                    if (pair.Key == null)
                    {
                        return false;
                    }
                }
                // A different count means the kerbal gained or lost copyable renderers since
                // Create, for example 5 pairs against 6 renderers now gives false.
                return Mirrorable(source) == rends.Count;
            }
        }

        // SkinnedMeshRenderer/MeshRenderer under the kerbal that Create() copies: every skinned renderer,
        // every static one with a mesh.
        private static int Mirrorable(Kerbal k)
        {
            int n = 0;
            foreach (var r in k.GetComponentsInChildren<Renderer>(true))
            {
                if (r is SkinnedMeshRenderer)
                {
                    n++;
                }
                else if (r is MeshRenderer)
                {
                    var mf = r.GetComponent<MeshFilter>();
                    if (mf != null && mf.sharedMesh != null)
                    {
                        n++;
                    }
                }
            }
            return n;
        }

        public static KerbalMirror Create(Kerbal k, Transform interiorRoot, InternalModel im, EjectionSettings s)
        {
            var go = new GameObject("EjectionSeat_KerbalMirror_" + k.name);
            go.layer = 0;
            // worldPositionStays is false, so the copy starts at the identity pose under
            // interiorRoot until LateUpdate places it.
            go.transform.SetParent(interiorRoot, false);
            var m = go.AddComponent<KerbalMirror>();
            m.source = k;
            m.im = im;
            m.conv = Quaternion.Euler(s.internalRotation);
            var map = new Dictionary<Transform, Transform>();
            // Fills map with source-to-copy transforms so renderers, bones and root bones can be
            // looked up below.
            m.Copy(k.transform, go.transform, map, true);
            foreach (var r in k.GetComponentsInChildren<Renderer>(true))
            {
                Transform t;
                if (!map.TryGetValue(r.transform, out t))
                {
                    continue;
                }
                var sk = r as SkinnedMeshRenderer;
                Renderer cr = null;
                if (sk != null)
                {
                    var sr = t.gameObject.AddComponent<SkinnedMeshRenderer>();
                    sr.sharedMesh = sk.sharedMesh;
                    var bones = new Transform[sk.bones.Length];
                    int stray = 0;
                    for (int i = 0; i < bones.Length; i++)
                    {
                        Transform b;
                        // Bone order is kept index for index, since the mesh's bone weights refer
                        // to bones by position in this array.
                        bones[i] = sk.bones[i] != null && map.TryGetValue(sk.bones[i], out b) ? b : null;
                        if (bones[i] == null)
                        {
                            bones[i] = t;
                            stray++;
                        }
                    }
                    // Bones that live outside the kerbal hierarchy have no copy; they are bound to the
                    // renderer's own transform instead.
                    if (stray > 0)
                    {
                        Log.Dbg("mirror " + k.name + ": " + r.name + " had " + stray + " bones outside the kerbal rig");
                    }
                    sr.bones = bones;
                    Transform rb;
                    // When the root bone is missing or unmapped, the copy's rootBone is left
                    // unset.
                    if (sk.rootBone != null && map.TryGetValue(sk.rootBone, out rb))
                    {
                        sr.rootBone = rb;
                    }
                    // updateWhenOffscreen keeps the copy skinning when it leaves the camera's frustum.
                    sr.updateWhenOffscreen = true;
                    sr.quality = sk.quality;
                    cr = sr;
                }
                else if (r is MeshRenderer)
                {
                    // Same rule as Mirrorable, so the pairs added here match the count Valid
                    // compares against.
                    var mf = r.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null)
                    {
                        continue;
                    }
                    t.gameObject.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                    cr = t.gameObject.AddComponent<MeshRenderer>();
                }
                // Renderers of any other kind get no copy and no entry in rends.
                if (cr == null)
                {
                    continue;
                }
                // One converted material per source slot keeps the slot count in step with the
                // mesh's submeshes.
                var mats = r.sharedMaterials;
                var wm = new Material[mats.Length];
                for (int i = 0; i < mats.Length; i++)
                {
                    wm[i] = InteriorReveal.ToWorldMaterial(mats[i], s);
                }
                cr.sharedMaterials = wm;
                m.rends.Add(new KeyValuePair<Renderer, Renderer>(r, cr));
            }
            // Places the copy at once, before its first rendered frame; LateUpdate does not read
            // created, so the order against the next line does not matter.
            m.LateUpdate();
            m.created = Time.time;
            return m;
        }

        private void Update()
        {
            if (reported || Time.time - created < 1f)
            {
                return;
            }
            // One-time visibility report, only in debug mode.
            if (!EjectionSettings.Get().debug)
            {
                reported = true;
                return;
            }
            reported = true;
            int v = 0;
            // Starting from a zero-size box at the root means the root position always lies inside
            // the reported bounds.
            var bounds = new Bounds(transform.position, Vector3.zero);
            foreach (var pair in rends)
            {
                if (pair.Value != null && pair.Value.enabled && pair.Value.gameObject.activeInHierarchy)
                {
                    v++;
                    bounds.Encapsulate(pair.Value.bounds);
                }
            }
            Log.Info("mirror " + name + ": " + v + "/" + rends.Count + " renderers visible, bounds " + bounds.center.ToString("F2") + " size " + bounds.size.ToString("F2") + ", root " + transform.position.ToString("F2"));
        }

        private void Copy(Transform from, Transform to, Dictionary<Transform, Transform> map, bool isRoot)
        {
            // Recording before recursing puts each parent ahead of its children in src and dst.
            map[from] = to;
            src.Add(from);
            dst.Add(to);
            for (int i = 0; i < from.childCount; i++)
            {
                var c = from.GetChild(i);
                // Only the transform tree is copied here; components on source children are not,
                // and renderers are added later by Create.
                var nc = new GameObject(c.name);
                nc.layer = 0;
                nc.transform.SetParent(to, false);
                Copy(c, nc.transform, map, false);
            }
        }

        private static Camera ViewCamera()
        {
            // Falls back to Camera.main; when that is null too, LateUpdate treats the copy as in
            // range.
            if (FlightCamera.fetch != null && FlightCamera.fetch.mainCamera != null)
            {
                return FlightCamera.fetch.mainCamera;
            }
            return Camera.main;
        }

        // Beyond the draw distance from the camera the copy's renderers are disabled and the pose is not updated.
        private void LateUpdate()
        {
            if (source == null || im == null)
            {
                Destroy(gameObject);
                return;
            }
            var cam = ViewCamera();
            bool hidden = cam != null && (cam.transform.position - transform.position).sqrMagnitude > DrawDistance * DrawDistance;
            if (hidden != farHidden)
            {
                farHidden = hidden;
                foreach (var pair in rends)
                {
                    if (pair.Value != null)
                    {
                        // On coming back into range, copies whose source renderer is gone stay
                        // disabled.
                        pair.Value.enabled = !hidden && pair.Key != null;
                    }
                }
            }
            if (hidden)
            {
                return;
            }
            var srcRoot = src[0];
            var iq = Quaternion.Inverse(im.transform.rotation);
            // The source root's offset from the interior model is turned into the model's axes,
            // ignoring scale, and then by conv; with both rotations identity, a source 2 units
            // above the model gives local position (0, 2, 0).
            transform.localPosition = conv * (iq * (srcRoot.position - im.transform.position));
            transform.localRotation = conv * (iq * srcRoot.rotation);
            var ils = im.transform.lossyScale;
            var srcScale = srcRoot.lossyScale;
            // Divides the source's world scale by the interior model's, for example 1 / 0.5 gives
            // 2 on that axis.
            transform.localScale = new Vector3(srcScale.x / Safe(ils.x), srcScale.y / Safe(ils.y), srcScale.z / Safe(ils.z));
            // Index 0 is skipped because the root was placed above.
            for (int i = 1; i < src.Count; i++)
            {
                var s = src[i];
                var d = dst[i];
                if (d == null)
                {
                    continue;
                }
                if (s == null)
                {
                    // A destroyed source transform deactivates its copy instead of leaving it
                    // frozen in the last pose.
                    if (d.gameObject.activeSelf)
                    {
                        d.gameObject.SetActive(false);
                    }
                    continue;
                }
                // Local values are copied because each copy sits under the copy of the same
                // parent, so the whole pose follows from the root.
                d.localPosition = s.localPosition;
                d.localRotation = s.localRotation;
                d.localScale = s.localScale;
                if (d.gameObject.activeSelf != s.gameObject.activeSelf)
                {
                    d.gameObject.SetActive(s.gameObject.activeSelf);
                }
            }
            // A copy whose source renderer is gone is hidden.
            foreach (var pair in rends)
            {
                if (pair.Key == null && pair.Value != null)
                {
                    pair.Value.enabled = false;
                }
            }
        }

        private static float Safe(float f)
        {
            // A near-zero interior scale axis is treated as 1, so 0.00005 leaves that axis of the
            // source scale unchanged instead of blowing it up.
            return Mathf.Abs(f) < 0.0001f ? 1f : f;
        }
    }
}
