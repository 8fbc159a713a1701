using UnityEngine;

namespace EjectionSeats
{
    /// <summary>
    /// The visual canopy-and-risers rig. Attached to the parachute model,
    /// which is rotated to the wind, and it:
    ///
    ///   1. builds suspension lines from the canopy rim to two junctions just
    ///      below it, and two risers from the kerbal's back to those same
    ///      junctions, so the thing reads as ONE unit;
    ///   2. eases the canopy open over openTime, with a little flutter while
    ///      semi-inflated and a gentle sway once it is fully open;
    ///   3. collapses it in place, or cuts it away and lets it tumble clear.
    /// </summary>
    public class ChuteRig : MonoBehaviour
    {
        /// <summary>
        /// The rig sits this far above the attach point along its own up, and the junctions are at
        /// the rig's origin, so each riser is about this long.
        /// </summary>
        public float riserLen = 0.75f;
        public float hemRadius = 3.0f;
        public int lineCount = 16;
        public float attachSpread = 0.11f;      // how far apart the two suspension points sit at the back
        public const float LinkSpread = 0.2f;      // the two junctions the lines converge on, either side of the
                                                    // rig's centreline

        public Vector3 targetUp = Vector3.up;
        public float openTime = 5f;
        public float semiFraction = 0.45f;         // how much of openTime it spends semi-inflated
        public float OpenFraction { get; private set; }

        private Transform canopy;
        private Transform kerbal;
        // the harness point it hangs from; when there is none it uses
        // attachLocal, a fixed spot in the kerbal's own space.
        private Transform attach;
        private Vector3 attachLocal;
        private LineRenderer[] lines;
        private LineRenderer[] risers;

        private float t;
        private bool collapsing;
        private float collapseT;
        private Quaternion smoothedRot;
        private bool init;
        // Hide the suspension lines when they're not earning their keep - from
        // far away they just read as scattered dashes.
        private bool linesHidden;

        /// <summary>
        /// Call once, before the first LateUpdate; until a canopy is given, LateUpdate does
        /// nothing.
        /// </summary>
        public void Setup(Transform canopyTransform, Transform kerbalRoot, Transform attachPoint, Vector3 fallbackLocal)
        {
            canopy = canopyTransform;
            kerbal = kerbalRoot;
            attach = attachPoint;
            attachLocal = fallbackLocal;
            // An attach point more than a metre from the kerbal isn't on him -
            // fall back to the offset in his own space instead.
            if (attach != null && kerbal != null && (attach.position - kerbal.position).sqrMagnitude > 1f)
            {
                attach = null;
            }
            // The rig lives in world space rather than under whatever spawned it.
            transform.SetParent(null, true);

            var lineMat = MatLib.Unlit(new Color(0.62f, 0.61f, 0.58f));   // the suspension lines
            var riserMat = MatLib.Unlit(new Color(0.36f, 0.34f, 0.28f));  // the two thicker risers above the lines
            lines = new LineRenderer[lineCount];
            for (int i = 0; i < lineCount; i++)
            {
                lines[i] = NewLine("line" + i, 0.012f, lineMat);
            }
            risers = new LineRenderer[]
            {
                NewLine("riserL", 0.035f, riserMat),
                NewLine("riserR", 0.035f, riserMat),
            };

            // Start the canopy almost invisibly small, and place the rig and lines now so the
            // first rendered frame doesn't show them at default spots.
            Apply(0.02f, 0.05f);
            Follow();
            UpdateLines();
        }

        private LineRenderer NewLine(string name, float width, Material m)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            // Lines are drawn between WORLD positions - the canopy, the kerbal
            // and the rig are separate objects whose local spaces don't line up.
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            lr.startWidth = lr.endWidth = width;
            lr.sharedMaterial = m;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.numCapVertices = 0;
            return lr;
        }

        // The point the suspension lines hang from: the harness point when there
        // is one, else the fallback spot on the kerbal, else just below the rig.
        private Vector3 AttachCenter
        {
            get
            {
                // The suspension centre sits 4 cm above the harness point, along the kerbal's up.
                if (attach != null) return attach.position + kerbal.up * 0.04f;
                if (kerbal != null) return kerbal.TransformPoint(attachLocal);
                // Once the kerbal is cleared, as after Cut, the lines hang from just below the rig
                // and tumble with it.
                return transform.position - transform.up * riserLen;
            }
        }

        public Vector3 RiserPoint(int side, float along)
        {
            Vector3 centre = AttachCenter;
            Vector3 lateral = kerbal != null ? kerbal.right : transform.right;
            // This side's back attach point, attachSpread to the left (side 0) or right of the
            // centre.
            Vector3 a = side == 0 ? centre - lateral * attachSpread : centre + lateral * attachSpread;
            // The junction this side's lines converge on, in the rig's own space.
            Vector3 j = transform.TransformPoint(new Vector3(side == 0 ? -LinkSpread : LinkSpread, 0f, 0f));
            Vector3 to = j - a;
            // Written as a negated test so a NaN length also lands here; the attach point is
            // returned instead of normalising a zero vector.
            if (!(to.sqrMagnitude > 1e-6f)) return a;
            return a + to.normalized * along;
        }

        public Vector3 CanopyCenter => canopy != null ? canopy.position : transform.position;

        private void Follow()
        {
            // Skipped while collapsing, so snapping back to the kerbal doesn't undo the rig's own
            // drift.
            if (kerbal == null || collapsing) return;
            transform.position = AttachCenter + transform.up * riserLen;
        }

        private void UpdateLines()
        {
            if (lines == null) return;
            // They only exist to make the canopy read as rigged. From far away they
            // are pure noise, so draw them up close and take them away beyond that.
            var cam = FlightCamera.fetch != null && FlightCamera.fetch.mainCamera != null ? FlightCamera.fetch.mainCamera : Camera.main;
            // Squared distances are compared, so lines disappear beyond 250 m from the camera.
            bool hide = cam != null && (cam.transform.position - transform.position).sqrMagnitude > LinesDrawDistance * LinesDrawDistance;
            // Renderers are only toggled when visibility changes, not every frame.
            if (hide != linesHidden)
            {
                linesHidden = hide;
                foreach (var l in lines) if (l != null) l.enabled = !hide;
                foreach (var r in risers) if (r != null) r.enabled = !hide;
            }
            if (hide) return;

            Vector3 center = AttachCenter;
            Vector3 lateral = kerbal != null ? kerbal.right : transform.right;
            Vector3 p0 = center - lateral * attachSpread;
            Vector3 p1 = center + lateral * attachSpread;
            Vector3 j = transform.TransformPoint(new Vector3(-LinkSpread, 0f, 0f));
            Vector3 j2 = transform.TransformPoint(new Vector3(LinkSpread, 0f, 0f));
            risers[0].SetPosition(0, p0); risers[0].SetPosition(1, j);
            risers[1].SetPosition(0, p1); risers[1].SetPosition(1, j2);
            for (int i = 0; i < lines.Length; i++)
            {
                // The angles are offset by half a step, so with 16 lines none sits exactly on the
                // canopy's z axis and each has a clear side.
                float angle = (i + 0.5f) / lines.Length * Mathf.PI * 2f;
                float lateralOffset = Mathf.Cos(angle);
                // TransformPoint includes the canopy's scale, so the rim follows inflation: at sx
                // 0.03 the rim is 3 × 0.03 = 0.09 out.
                Vector3 rim = canopy.TransformPoint(new Vector3(lateralOffset * hemRadius, 0f, Mathf.Sin(angle) * hemRadius));
                lines[i].SetPosition(0, rim);
                // Lines on the negative-x half run to the left junction and the rest to the right,
                // so each side converges on one riser.
                lines[i].SetPosition(1, lateralOffset < 0f ? j : j2);
            }
        }

        private void Apply(float sx, float sy)
        {
            // x and z share one value so the canopy stays round in plan.
            if (canopy != null) canopy.localScale = new Vector3(sx, sy, sx);
        }

        private void LateUpdate()
        {
            if (canopy == null) return;
            float dt = Time.deltaTime;
            Quaternion target = Quaternion.FromToRotation(Vector3.up, targetUp.normalized);
            // The first frame snaps to the target instead of slerping from identity.
            if (!init) { smoothedRot = target; init = true; }

            if (collapsing && cut)
            {
                collapseT += dt;
                // Cut away: crumple, spin and drift off downwind.
                float c = Mathf.Clamp01(collapseT / 2.5f);
                // Quadratic ease-out over 2.5 s, for example c = 0.5 gives e = 0.75; the object is
                // destroyed at 6 s.
                float e = 1f - (1f - c) * (1f - c);
                canopy.localScale = new Vector3(Mathf.Lerp(1f, 0.18f, e), Mathf.Lerp(1f, 1.70f, e), Mathf.Lerp(1f, 0.18f, e));
                smoothedRot = Quaternion.Slerp(smoothedRot, target, dt * 1.5f);
                transform.rotation = smoothedRot * Quaternion.Euler(Mathf.Sin(collapseT * 5f) * 10f, collapseT * 40f, 0f);
                // It drifts opposite targetUp at 1.5 units a second.
                transform.position += Vector3.Normalize(-targetUp) * dt * 1.5f;
                OpenFraction = 0f;
                UpdateLines();
                return;
            }
            if (collapsing)
            {
                // it flattens out into a heap and sinks away
                collapseT += dt;
                // The plain collapse flattens over 0.75 s with an ease-in (c²), finishing just
                // before the 0.9 s Destroy.
                float c = Mathf.Clamp01(collapseT / 0.75f);
                float e = c * c;
                canopy.localScale = new Vector3(Mathf.Lerp(1f, 1.2f, e), Mathf.Lerp(1f, 0.02f, e), Mathf.Lerp(1f, 1.2f, e));
                transform.position += Vector3.Normalize(-targetUp) * dt * 2f;
                OpenFraction = 0f;
                UpdateLines();
                return;
            }

            // t only advances while open or opening; collapsing has its own clock.
            t += dt;
            // Deploy shape, as fractions of openTime:
            //   0-8%    gather/swell
            //   8-25%   burst
            //   then    semi-inflated, flutter strongest here (semiFraction)
            //   rest    full
            float minOpen = Mathf.Max(0.3f, openTime);
            // Example, openTime 5: swell ends at 0.4 s, burst at 0.4 + 0.85 = 1.25 s, semi at 1.25
            // + 2.25 = 3.5 s, full at 5 s.
            float swellEnd = minOpen * 0.08f, burstEnd = minOpen * 0.17f;
            // semiFraction is clamped to 0.05–0.75 of openTime, so semiEnd never passes minOpen.
            float semiEnd = swellEnd + burstEnd + minOpen * Mathf.Clamp(semiFraction, 0.05f, 0.75f);

            float sx, sy;
            if (t < swellEnd)
            {
                float k = t / swellEnd;
                sx = Mathf.Lerp(0.03f, 0.08f, k);
                sy = Mathf.Lerp(0.10f, 0.55f, k);
                OpenFraction = 0.01f;
            }
            else if (t < swellEnd + burstEnd)
            {
                float k = (t - swellEnd) / burstEnd;
                float e = 1f - (1f - k) * (1f - k);
                sx = Mathf.Lerp(0.08f, 0.30f, e);
                sy = Mathf.Lerp(0.55f, 1.15f, e);
                OpenFraction = Mathf.Lerp(0.01f, 0.06f, k);
            }
            else if (t < semiEnd)
            {
                float k = (t - swellEnd - burstEnd) / (semiEnd - swellEnd - burstEnd);
                float e = 1f - (1f - k) * (1f - k);
                float flutter = Mathf.Sin(t * 17f) * 0.020f + Mathf.Sin(t * 6.3f) * 0.015f;
                sx = Mathf.Lerp(0.30f, 0.42f, e) + flutter;
                sy = Mathf.Lerp(1.15f, 1.08f, e);
                OpenFraction = 0.12f;
            }
            else if (t < minOpen)
            {
                // The 0.05 floor avoids dividing by zero when semiEnd reaches minOpen.
                float k = (t - semiEnd) / Mathf.Max(0.05f, minOpen - semiEnd);
                float e = 1f - Mathf.Pow(1f - k, 3f);
                // A bump that peaks at k = 0.5, widening the canopy by 0.08 while flattening it by
                // half that.
                float settle = Mathf.Sin(k * Mathf.PI) * 0.08f;
                sx = Mathf.Lerp(0.42f, 1.00f, e) + settle;
                sy = Mathf.Lerp(1.08f, 1.00f, e) - settle * 0.5f;
                OpenFraction = Mathf.Lerp(0.12f, 1.0f, e);
            }
            else
            {
                // a decaying breathing once it's fully inflated
                float w = Mathf.Sin((t - minOpen) * 2.3f) * 0.025f * Mathf.Exp(-(t - minOpen) * 0.15f);
                sx = 1f + w;
                sy = 1f - w * 0.6f;
                OpenFraction = 1f;
            }
            Apply(sx, sy);

            // gentle sway
            float sway = Mathf.Sin(t * 1.1f) * 3f;
            smoothedRot = Quaternion.Slerp(smoothedRot, target, dt * 2.5f);
            // ±3° of sway, plus a slow yaw spin of 6° a second.
            transform.rotation = smoothedRot * Quaternion.Euler(sway, t * 6f, sway * 0.5f);

            Follow();
            UpdateLines();
        }

        public void Collapse()
        {
            // Only the first of Collapse or Cut takes effect.
            if (collapsing) return;
            collapsing = true;
            collapseT = 0f;
            Destroy(gameObject, 0.9f);
        }

        public void Cut()
        {
            if (collapsing) return;
            cut = true;
            collapsing = true;
            collapseT = 0f;
            // Dropping the kerbal detaches the rig; from here the lines hang from the rig itself.
            kerbal = null;
            attach = null;
            Destroy(gameObject, 6f);
        }
        private bool cut;

        private const float LinesDrawDistance = 250f;
    }
}
