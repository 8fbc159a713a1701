using System.Collections.Generic;
using UnityEngine;

namespace EjectionSeats
{
    // One seat's pose: position, axes and eject direction, plus the parts obstructing its exit.
    public class SeatPose
    {
        public Vector3 pos;
        public Vector3 up;
        public Vector3 fwd;
        public Vector3 right;
        public Vector3 ejectDir;

        // Titles of the parts that obstruct this seat's exit path.
        public List<string> obstructions = new List<string>();

        // Which seat this pose belongs to, -1 when none.
        /// <summary>
        /// -1 until assigned; seats read from an interior keep their place in its list, so indices
        /// can skip.
        /// </summary>
        public int seatIndex = -1;

        // Whether the pose was taken from the interior view.
        public bool fromIVA;

        /// <summary>
        /// Length of the exit path inside the cockpit itself, never below 0.4.
        /// </summary>
        public float exitDistance;

        private Vector3 lPos, lUp, lFwd, lRight, lDir;
        private bool captured;

        // Looks along fwd projected onto the plane normal to the eject direction, with the eject direction as up.
        public Quaternion Rotation
        {
            // fwd must not be parallel to ejectDir, or the projected look direction is zero.
            get { return Quaternion.LookRotation(Vector3.ProjectOnPlane(fwd, ejectDir).normalized, ejectDir); }
        }

        // Stores the pose in the part's local space so Refresh can re-derive it from the part's live transform.
        public void Capture(Transform pt)
        {
            // Positions go through TransformPoint, which includes scale. Directions go through
            // TransformDirection, which applies rotation only and keeps their length.
            lPos = pt.InverseTransformPoint(pos);
            lUp = pt.InverseTransformDirection(up);
            lFwd = pt.InverseTransformDirection(fwd);
            lRight = pt.InverseTransformDirection(right);
            lDir = pt.InverseTransformDirection(ejectDir);
            captured = true;
        }

        public void Refresh(Transform pt)
        {
            // Before Capture, or with no part transform, the pose stays as last set.
            if (!captured || pt == null)
            {
                return;
            }
            pos = pt.TransformPoint(lPos);
            up = pt.TransformDirection(lUp);
            fwd = pt.TransformDirection(lFwd);
            right = pt.TransformDirection(lRight);
            ejectDir = pt.TransformDirection(lDir);
        }
    }

    public class EjectionPlan
    {
        public List<SeatPose> seats = new List<SeatPose>();
        public bool isAircraft;
        public List<MeshFilter> canopy = new List<MeshFilter>();
        public string canopyDescription = "none";

        public Vector3 vehicleUp;
        public Vector3 vehicleFwd;

        public List<HullCutter.Column> columns = new List<HullCutter.Column>();

        // One line for the log: seat count, canopy and every obstruction across all seats.
        public string Summary()
        {
            // A part blocking several seats is listed once. The order of the listed titles is
            // unspecified.
            var all = new HashSet<string>();
            foreach (var s in seats)
            {
                foreach (var o in s.obstructions)
                {
                    all.Add(o);
                }
            }
            // With no obstructions on any seat, including with no seats, the path reads "clear".
            string path = all.Count == 0 ? "clear" : "blocked by " + string.Join(", ", new List<string>(all).ToArray());
            return seats.Count + " seat(s), canopy: " + canopyDescription + ", path " + path;
        }
    }
}
