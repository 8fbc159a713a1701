/*
 * Builds a seat model onto its part in flight and tracks the live instances of this module in a
 * static set. OnStart registers the module and builds the model once from the persisted variant
 * and the configured scale. It then parents the model under the part's "model" transform, removes
 * the model's colliders and resizes the part's box collider to that scale. While SeatPartHandoff
 * has the part's flight ID pending, the model starts hidden, and SetVisible lets the hand-over
 * hide it and show it again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EjectionSeats
{
    public class ModuleEjectionSeatPart : PartModule
    {
        [KSPField(isPersistant = true)] public string seatVariant = "modern";

        /// <summary>
        /// Instances are added only in flight and removed in OnDestroy.
        /// </summary>
        public static readonly HashSet<ModuleEjectionSeatPart> Live = new HashSet<ModuleEjectionSeatPart>();

        GameObject visual;

        void OnDestroy() { Live.Remove(this); }

        public override void OnStart(StartState state)
        {
            if (HighLogic.LoadedSceneIsFlight) Live.Add(this);
            // The model is built once, in flight only.
            if (!HighLogic.LoadedSceneIsFlight || visual != null) return;

            var cfg = EjectionSettings.Get();
            var built = SeatModel.Build(SeatVariant.Get(seatVariant), cfg.seatScale);
            visual = built.root;

            var anchor = part.transform.Find("model");
            visual.transform.SetParent(anchor != null ? anchor : part.transform, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localScale    = Vector3.one;

            // The model's own colliders are removed, so collisions come from the part's box
            // collider resized below.
            foreach (var col in visual.GetComponentsInChildren<Collider>(true))
                Destroy(col);

            var box = part.GetComponentInChildren<BoxCollider>();
            if (box != null)
            {
                // With the default seatScale of 0.68, the center becomes (0, 0.204, -0.0544) and
                // the size becomes (0.34, 0.68, 0.306).
                box.center = new Vector3(0f, 0.30f, -0.08f) * cfg.seatScale;
                box.size   = new Vector3(0.50f, 1.00f, 0.45f) * cfg.seatScale;
            }

            // A seat part that is about to be handed over stays invisible until the hand-over is done.
            if (SeatPartHandoff.IsPending(part.flightID)) visual.SetActive(false);
        }

        public void SetVisible(bool on)
        {
            if (visual != null && visual.activeSelf != on) visual.SetActive(on);
        }
    }
}
