using System.Collections.Generic;
using UnityEngine;

namespace EjectionSeats
{
    public class SeatPose
    {
        public Vector3 pos;
        public Vector3 up;
        public Vector3 fwd;
        public Vector3 right;
        public Vector3 ejectDir;
        /// <summary>
        /// -1 until assigned; seats read from an interior keep their place in its list, so indices
        /// can skip.
        /// </summary>
        public int seatIndex = -1;
        /// <summary>
        /// Length of the exit path inside the cockpit itself, never below 0.4.
        /// </summary>
        public float exitDistance;
        public bool fromIVA;
        public List<string> obstructions = new List<string>();
    }

    public class EjectionPlan
    {
        public bool isAircraft;
        public Vector3 vehicleUp;
        public Vector3 vehicleFwd;
        public List<SeatPose> seats = new List<SeatPose>();
        public List<MeshFilter> canopy = new List<MeshFilter>();
        public List<HullCutter.Column> columns = new List<HullCutter.Column>();
        public string canopyDescription;
    }
}
