/*
 * Builds an ejection plan for a cockpit part. It decides whether the part is laid out as an
 * aircraft, then finds seat poses from the live interior, the interior prefab, or an estimate from
 * the part's mesh bounds. For each seat it picks an exit direction by raycasting candidate paths
 * against the ship's parts and scoring obstructions, in-cockpit travel and alignment with vehicle
 * up, and records a hull-cut column. Last, it scores the model's meshes as canopy candidates
 * against those paths. Order matters: GetSeats reads plan.vehicleUp, and FindCanopy reads each
 * pose's chosen ejectDir.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EjectionSeats
{
    public static class CockpitAnalyzer
    {
        /// <summary>
        /// Entry point; pitch and yaw are in degrees and are applied on top of every candidate up
        /// direction before it is scored.
        /// </summary>
        public static EjectionPlan Analyze(Part part, float pitch, float yaw, EjectionSettings s)
        {
            var plan = new EjectionPlan();
            Bounds lb = LocalBounds(part);
            plan.isAircraft = IsAircraft(part, lb);
            Transform pt = part.transform;
            // Aircraft parts take their negative forward axis as vehicle up and their up axis as
            // vehicle forward; other parts use their own up and forward.
            plan.vehicleUp = plan.isAircraft ? -pt.forward : pt.up;
            plan.vehicleFwd = plan.isAircraft ? pt.up : pt.forward;

            // Vehicle axes must already be set here, because GetSeats uses them to repair bad seat
            // orientations and to place estimated seats.
            plan.seats = GetSeats(part, plan, lb, s);
            HashSet<Part> ship = ShipParts(part);

            foreach (SeatPose pose in plan.seats)
            {
                // The seat's own up is always tried; with preferVehicleUp set, a blend toward
                // vehicle up and vehicle up itself are tried too.
                var candidates = new List<Vector3> { pose.up };
                if (s.preferVehicleUp)
                {
                    candidates.Add(Vector3.Slerp(pose.up, plan.vehicleUp, s.vehicleUpWeight).normalized);
                    candidates.Add(plan.vehicleUp);
                }

                float best = float.MaxValue;
                foreach (Vector3 baseUp in candidates)
                {
                    Vector3 dir = ApplyAngles(baseUp, pose.fwd, pose.right, pitch, yaw);
                    var obstr = new List<string>();
                    float free = CastPath(part, ship, pose.pos, dir, obstr);
                    // Each obstructing part costs 10 and each metre of path inside the cockpit
                    // costs 0.3. For example, one obstruction with a 2 m exit scores 10.6, while a
                    // clear path with a 5 m exit scores 1.5 and wins.
                    float cost = obstr.Count * 10f + free * 0.3f;
                    if (s.preferVehicleUp)
                    {
                        // Angle penalty is 0.02 per degree (90° adds 1.8). A direction with dot
                        // below -0.2 against vehicle up gets 50 more, which outweighs up to five
                        // obstructions.
                        cost += Vector3.Angle(dir, plan.vehicleUp) * 0.02f;
                        if (Vector3.Dot(dir, plan.vehicleUp) < -0.2f) cost += 50f;
                    }
                    // Strict comparison keeps the earlier candidate on a tie, so the seat's own up
                    // wins over the blends at equal cost.
                    if (cost < best)
                    {
                        best = cost;
                        pose.ejectDir = dir;
                        pose.exitDistance = free;
                        pose.obstructions = obstr;
                    }
                }

                plan.columns.Add(new HullCutter.Column
                {
                    origin = pose.pos,
                    dir = pose.ejectDir,
                    radius = s.hatchRadius,
                    start = s.hatchStartHeight,
                    minFacing = s.cutMinFacing
                });
            }

            FindCanopy(part, plan, lb, s);
            return plan;
        }

        /// <summary>Pitch/yaw applied around the seat's own up/right.</summary>
        public static Vector3 ApplyAngles(Vector3 up, Vector3 fwd, Vector3 right, float pitchDeg, float yawDeg)
        {
            // Pitch tilts up toward negative forward and yaw then tilts toward right. Pitch 90,
            // yaw 0 gives -fwd; pitch 0, yaw 90 gives right.
            float p = pitchDeg * Mathf.Deg2Rad, y = yawDeg * Mathf.Deg2Rad;
            // Forward and right are flattened onto the plane of up, so the rotation stays sensible
            // when up is a blended candidate that is not perpendicular to the seat axes.
            Vector3 f = Vector3.ProjectOnPlane(fwd, up).normalized;
            Vector3 rr = Vector3.ProjectOnPlane(right, up).normalized;
            Vector3 o = up * Mathf.Cos(p) - f * Mathf.Sin(p);
            o = o * Mathf.Cos(y) + rr * Mathf.Sin(y);
            return o.normalized;
        }

        public static Bounds LocalBounds(Part part)
        {
            Transform t = part.transform;
            bool seeded = false;
            Bounds b = new Bounds();
            foreach (MeshFilter mf in ModelFilters(part))
            {
                Bounds lb = mf.sharedMesh.bounds;
                // Bits 0, 1 and 2 of i choose the sign on x, y and z; i = 5 gives the corner (+x,
                // -y, +z).
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = lb.center + Vector3.Scale(lb.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Corners go through world space into the part's local space, so child meshes
                    // that are rotated or scaled are bounded by their true extents.
                    Vector3 lp = t.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    // The first corner seeds a zero-size box so that the default box at the origin
                    // is not folded into the result.
                    if (!seeded) { b = new Bounds(lp, Vector3.zero); seeded = true; }
                    else b.Encapsulate(lp);
                }
            }
            // A part with no usable mesh gets a unit cube at its origin.
            if (!seeded) b = new Bounds(Vector3.zero, Vector3.one);
            return b;
        }

        // ------------------------------------------------------------------

        static bool IsAircraft(Part part, Bounds lb)
        {
            // Title is appended to the name so that keyword checks see both.
            string name = (part.name + " " + (part.partInfo != null ? part.partInfo.title : "")).ToLowerInvariant();
            // Votes need to reach 2. A cockpit named part in the plane editor with height 1 and
            // width 2 scores 2+1-1 = 2 and counts as aircraft; a tall pod in another scene scores
            // -2+2 = 0 and does not.
            int vote = 0;
            if (HighLogic.LoadedSceneIsEditor && EditorDriver.editorFacility == EditorFacility.SPH) vote += 2;
            if (HighLogic.LoadedSceneIsFlight && part.vessel != null && part.vessel.vesselType == VesselType.Plane) vote += 2;
            if (name.Contains("cockpit")) vote += 1;
            if (name.Contains("pod") || name.Contains("capsule")) vote -= 2;
            float maxH = Mathf.Max(lb.size.x, lb.size.z);
            if (lb.size.y > maxH * 1.3f) vote += 2;
            if (lb.size.y < maxH * 0.9f) vote -= 1;
            return vote >= 2;
        }

        static HashSet<Part> ShipParts(Part part)
        {
            var set = new HashSet<Part>();
            if (HighLogic.LoadedSceneIsFlight && part.vessel != null)
                foreach (Part p in part.vessel.parts) set.Add(p);
            else if (HighLogic.LoadedSceneIsEditor && EditorLogic.fetch != null && EditorLogic.fetch.ship != null)
                foreach (Part p in EditorLogic.fetch.ship.parts) set.Add(p);
            // The analysed part is added even when neither scene branch applies, so hits on the
            // cockpit itself are still recognised.
            set.Add(part);
            return set;
        }

        // Returns how far the exit path runs through the cockpit itself (at least 0.4m).
        // Other ship parts hit along the path are recorded as obstructions.
        static float CastPath(Part part, HashSet<Part> ship, Vector3 start, Vector3 dir, List<string> obstructions)
        {
            // Floor on the returned distance when the rays never meet the cockpit.
            float exitDist = 0.4f;
            const float len = 25f, sweep = 0.22f;
            // Picks a reference axis that is not nearly parallel to dir, so the cross products
            // below don't collapse to zero.
            Vector3 across = Mathf.Abs(Vector3.Dot(dir, Vector3.up)) > 0.9f ? Vector3.right : Vector3.up;
            Vector3 a = Vector3.Cross(dir, across).normalized * sweep;
            Vector3 b = Vector3.Cross(dir, a).normalized * sweep;
            // Five rays: the centre line plus four offset by 0.22 m on two perpendicular axes
            // across the path.
            Vector3[] origins = { Vector3.zero, a, -a, b, -b };

            // Clears four layer bits so those layers never block the path.
            int mask = ~((1 << 2) | (1 << 16) | (1 << 17) | (1 << 20));
            foreach (Vector3 o in origins)
            {
                // Each ray starts 25 m out along the path and is cast back toward the seat,
                // stopping 5 cm short, so it reports surfaces as seen from outside.
                Vector3 from = start + o + dir * len;
                RaycastHit[] hits;
                try { hits = Physics.RaycastAll(from, -dir, len - 0.05f, mask, QueryTriggerInteraction.Ignore); }
                catch { continue; }
                foreach (RaycastHit h in hits)
                {
                    if (h.collider == null) continue;
                    Part hp = h.collider.GetComponentInParent<Part>();
                    if (hp == null || !ship.Contains(hp)) continue;
                    // Distance from the seat: a hit 23.2 m into the reversed ray lies 1.8 m from
                    // the seat.
                    float d = len - h.distance;
                    if (hp == part)
                    {
                        // The exit distance is the farthest cockpit surface met by any of the five
                        // rays.
                        exitDist = Mathf.Max(exitDist, d);
                        continue;
                    }
                    // Other parts closer than 0.3 m to the seat are not counted.
                    if (d < 0.3f) continue;
                    string n = hp.partInfo != null ? hp.partInfo.title : hp.name;
                    // Titles are de-duplicated, so each part adds to the cost once however many
                    // rays hit it.
                    if (!obstructions.Contains(n)) obstructions.Add(n);
                }
            }
            return exitDist;
        }

        // ------------------------------------------------------------------

        // Seats come from the live interior, then from the interior prefab, and are
        // otherwise estimated from the part's bounds.
        static List<SeatPose> GetSeats(Part part, EjectionPlan plan, Bounds lb, EjectionSettings s)
        {
            var result = new List<SeatPose>();
            Transform pt = part.transform;
            // Euler rotation from settings that is applied between interior space and part space.
            Quaternion conv = Quaternion.Euler(s.internalRotation);

            InternalModel im = part.internalModel;
            if (im != null && im.seats != null && im.seats.Count > 0)
            {
                // Removes the interior's world rotation so seat offsets are expressed in the
                // interior's own frame.
                Quaternion irot = Quaternion.Inverse(im.transform.rotation);
                for (int i = 0; i < im.seats.Count; i++)
                {
                    InternalSeat seat = im.seats[i];
                    Transform st = seat != null ? seat.seatTransform : null;
                    if (st == null) continue;
                    Vector3 lp = irot * (st.position - im.transform.position);
                    Quaternion lr = irot * st.rotation;
                    result.Add(MakeSeat(pt, conv, lp, lr, i, s));
                    Log.Dbg("IVA seat " + i + " '" + st.name + "': ivaLocal=" + lp.ToString("F3") +
                        " imPos=" + im.transform.position.ToString("F2") + " imLossy=" + im.transform.lossyScale.ToString("F3") +
                        " seatWorld=" + st.position.ToString("F2") + " -> partLocal=" + pt.InverseTransformPoint(result[result.Count - 1].pos).ToString("F3") +
                        " partScale=" + PartScale.Of(part).ToString("F3"));
                }
            }

            // Prefab fallback when the part has no live interior.
            if (result.Count == 0 && part.partInfo != null && part.partInfo.internalConfig != null &&
                part.partInfo.internalConfig.HasValue("name"))
            {
                try
                {
                    // Runs only when no live seat was produced.
                    InternalModel proto = PartLoader.GetInternalPart(part.partInfo.internalConfig.GetValue("name"));
                    if (proto != null)
                    {
                        Transform it = proto.transform;
                        Quaternion irot = Quaternion.Inverse(it.rotation);
                        var names = new List<string>();
                        if (proto.seats != null)
                            foreach (InternalSeat sd in proto.seats) if (sd != null) names.Add(sd.seatTransformName);
                        // When the prefab lists no seats, names come from the MODULE nodes named
                        // InternalSeat in the part's interior config.
                        if (names.Count == 0)
                            foreach (ConfigNode n in part.partInfo.internalConfig.GetNodes("MODULE"))
                                if (n.GetValue("name") == "InternalSeat" && n.HasValue("seatTransformName"))
                                    names.Add(n.GetValue("seatTransformName"));
                        for (int i = 0; i < names.Count; i++)
                        {
                            // Seat index follows the name list; a name with no matching transform
                            // leaves a gap in the indices.
                            Transform st = FindDeep(it, names[i]);
                            if (st == null) continue;
                            Vector3 lp = irot * (st.position - it.position);
                            Quaternion lr = irot * st.rotation;
                            result.Add(MakeSeat(pt, conv, lp, lr, i, s));
                        }
                    }
                }
                catch (System.Exception e) { Log.Dbg("IVA prefab lookup failed: " + e.Message); }
            }

            // Growing size by 1 adds half a unit beyond each face, in part-local units.
            Bounds grown = lb;
            grown.Expand(1.0f);
            int total = result.Count;
            // Seats lying outside the grown box are dropped, which can empty the list and trigger
            // the estimate below.
            result.RemoveAll(x => !grown.Contains(pt.InverseTransformPoint(x.pos)));
            Log.Dbg("part local bounds " + lb.center.ToString("F2") + " size " + lb.size.ToString("F2") +
                "; IVA seats kept " + result.Count + "/" + total);

            foreach (SeatPose pose in result)
            {
                // Orientation is replaced when up is NaN or near zero, or, with preferVehicleUp
                // set, points more than about 107° away from vehicle up. Position is kept.
                if (float.IsNaN(pose.up.x) || pose.up.sqrMagnitude < 0.5f ||
                    (s.preferVehicleUp && Vector3.Dot(pose.up, plan.vehicleUp) < -0.3f))
                {
                    pose.up = plan.vehicleUp;
                    pose.fwd = Vector3.ProjectOnPlane(plan.vehicleFwd, pose.up).normalized;
                    pose.right = Vector3.Cross(pose.up, pose.fwd);
                }
            }

            // Fallback: no interior. Spread the crew capacity sideways along the vehicle axes.
            if (result.Count == 0)
            {
                // At least one seat is placed even when crew capacity is zero.
                int seats = Mathf.Max(1, part.CrewCapacity);
                Vector3 up = plan.vehicleUp, fwd = plan.vehicleFwd;
                Vector3 right = Vector3.Cross(up, fwd).normalized;
                Vector3 center = pt.TransformPoint(lb.center);
                // Shift a little below the centre along vehicle up.
                float toBase = Mathf.Abs(Vector3.Dot(pt.TransformVector(lb.size), up));
                center -= up * toBase * 0.2f;

                for (int i = 0; i < seats; i++)
                {
                    // Offsets are centred on zero, 0.65 apart: three seats get -0.65, 0 and 0.65,
                    // and two get ±0.325.
                    float off = (i - (seats - 1) * 0.5f) * 0.65f;
                    result.Add(new SeatPose
                    {
                        pos = center + right * off, up = up, fwd = fwd, right = right, seatIndex = i
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// The seat pose from an IVA seat's local position and rotation; the position is
        /// scaled by the part's scale and moved by the configured IVA-to-EVA offset.
        /// </summary>
        static SeatPose MakeSeat(Transform pt, Quaternion conv, Vector3 ivaLocalPos, Quaternion ivaLocalRot, int idx, EjectionSettings s)
        {
            // World rotation of the seat is part rotation, then the configured conversion, then
            // the interior-local rotation.
            Quaternion r = pt.rotation * conv * ivaLocalRot;
            Vector3 up = r * Vector3.up, fwd = r * Vector3.forward;
            Vector3 partScale = PartScale.Of(pt.GetComponent<Part>());
            // The conversion is applied before the per-axis part scale so the scale acts along
            // part axes. The result is then rotated into world space, and the offset is added in
            // the seat's own frame.
            Vector3 pos = pt.position + pt.rotation * Vector3.Scale(partScale, conv * ivaLocalPos) +
                r * s.ivaToEvaOffset;
            return new SeatPose { pos = pos, up = up, fwd = fwd, right = Vector3.Cross(up, fwd).normalized, seatIndex = idx, fromIVA = true };
        }

        public static Transform FindDeep(Transform t, string name)
        {
            // Depth-first, pre-order: the node itself is checked before its children, the first
            // match wins, and null means no match.
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform f = FindDeep(t.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        // ------------------------------------------------------------------
        // Canopy

        static void FindCanopy(Part part, EjectionPlan plan, Bounds partLocal, EjectionSettings s)
        {
            // Floor keeps the volume ratio test meaningful for flat or empty bounds.
            float selfVol = Mathf.Max(0.001f, partLocal.size.x * partLocal.size.y * partLocal.size.z);
            var found = new List<string>();

            foreach (MeshFilter mf in ModelFilters(part))
            {
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                string n = mf.name;
                Transform up = mf.transform.parent;
                // Parent and grandparent names are appended, so naming on the model hierarchy also
                // counts.
                for (int k = 0; k < 2 && up != null; k++, up = up.parent) n += " " + up.name;

                bool transparent = false;
                // Renderer is never null here because ModelFilters drops filters without one.
                foreach (Material m in mr.sharedMaterials)
                {
                    if (m == null) continue;
                    n += " " + m.name;
                    string sh = m.shader != null ? m.shader.name.ToLowerInvariant() : "";
                    // A material counts as transparent by shader name or a render queue of 2900 or
                    // more.
                    if (sh.Contains("alpha") || sh.Contains("transparent") || sh.Contains("translucent") ||
                        sh.Contains("glass") || m.renderQueue >= 2900) transparent = true;
                }
                n = n.ToLowerInvariant();

                bool bad = false;
                // Any ignore word vetoes the mesh before scoring.
                foreach (string w in s.ignoreCanopyWords) if (n.Contains(w)) { bad = true; break; }
                if (bad) { Log.Dbg("canopy candidate '" + mf.name + "' ignored (name)"); continue; }

                float score = 0;
                bool strong = false;
                // Each word list adds its score at most once, so the highest possible score is
                // 5+3+3+3+2 = 16.
                foreach (string w in s.strongCanopyWords) if (n.Contains(w)) { score += 5; strong = true; break; }
                foreach (string w in s.weakCanopyWords) if (n.Contains(w)) { score += 3; break; }
                if (transparent) score += 3;

                // World-space box of the renderer, compared directly with the world-space seat
                // positions.
                Bounds b = mr.bounds;
                bool intersects = false, inForward = false;
                foreach (SeatPose pose in plan.seats)
                {
                    // The 0.3 growth lets a path that grazes the mesh count. The point 0.8 m along
                    // the path also counts when it falls inside.
                    Bounds query = b; query.Expand(0.3f);
                    if (query.IntersectRay(new Ray(pose.pos, pose.ejectDir)) || query.Contains(pose.pos + pose.ejectDir * 0.8f))
                        intersects = true;
                    // The mesh is ahead when its centre lies more than 0.15 along the exit
                    // direction from any seat.
                    if (Vector3.Dot(b.center - pose.pos, pose.ejectDir) > 0.15f) inForward = true;
                }
                if (intersects) score += 3;
                if (inForward) score += 2;

                // Size is measured in part-local space so it compares with the part's own volume.
                Vector3 meshSize = HullCutter.TransformBounds(part.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix, mf.sharedMesh.bounds).size;
                float vol = Mathf.Abs(meshSize.x * meshSize.y * meshSize.z);
                // A mesh larger than 55% of the part's volume is rejected unless a strong word
                // matched. For example, a transparent mesh crossed by a path and ahead of the seat
                // scores 3+3+2 = 8 before this check.
                if (vol > selfVol * 0.55f && !strong) score = -100;
                // A mesh that no exit path crosses is never taken as the canopy.
                if (!intersects) score = Mathf.Min(score, s.canopyMinScore - 1f);

                Log.Dbg("canopy candidate '" + mf.name + "' score " + score.ToString("F1") + (transparent ? " (transparent)" : ""));
                if (score >= s.canopyMinScore)
                {
                    plan.canopy.Add(mf);
                    found.Add(mf.name);
                }
            }

            // Falls back to a descriptive text when no mesh reached the minimum score.
            plan.canopyDescription = plan.canopy.Count > 0 ? string.Join(", ", found.ToArray()) : "hull breach (no separate canopy mesh)";
        }

        /// <summary>
        /// Every visible MeshFilter of the part's model that has a mesh and was not
        /// generated by this mod.
        /// </summary>
        static IEnumerable<MeshFilter> ModelFilters(Part part)
        {
            // Being an iterator, this re-queries the model each time it is enumerated, so
            // LocalBounds and FindCanopy each see the filters as they are at that moment.
            foreach (MeshFilter mf in part.FindModelComponents<MeshFilter>())
            {
                if (mf == null || mf.sharedMesh == null) continue;
                if (mf.GetComponentInParent<EjectionGenerated>() != null) continue;
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || !mr.enabled || !mf.gameObject.activeInHierarchy) continue;
                yield return mf;
            }
        }
    }
}
