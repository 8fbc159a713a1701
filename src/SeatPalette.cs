using UnityEngine;

namespace EjectionSeats
{
    /// <summary>The colours and gloss of one seat dressing.</summary>
    public class SeatPalette
    {
        /// <summary>
        /// The SeatVariant factories set dark to a fixed near-black, never per seat.
        /// </summary>
        public Color frame, panel, cushion, metal, accent, dark, webbing, warning;
        public float frameGloss, metalGloss;
    }
}
