using UnityEngine;

namespace EjectionSeats
{
    // A part's actual scale as rendered, read from its model transform rather than from any scaling API.
    public static class PartScale
    {
        // Per-axis ratio of the part's model scale to its prefab's. When the model is rotated, the axes
        // are averaged into one uniform factor, since measured along a rotated model the axes mix.
        public static Vector3 Of(Part p)
        {
            // Null part, missing "model" child or missing prefab model each fall back to unit
            // scale, so callers always get a usable factor.
            if (p == null)
            {
                return Vector3.one;
            }
            var r = p.transform.Find("model");
            if (r == null)
            {
                return Vector3.one;
            }
            var bp = Vector3.one;
            if (p.partInfo != null && p.partInfo.partPrefab != null)
            {
                var b = p.partInfo.partPrefab.transform.Find("model");
                if (b != null)
                {
                    bp = b.localScale;
                }
            }
            var rs = r.localScale;
            var v = new Vector3(Div(rs.x, bp.x), Div(rs.y, bp.y), Div(rs.z, bp.z));
            // Example: ratios (2, 1, 1) on a model turned more than 1 degree become (4/3, 4/3,
            // 4/3).
            if (Quaternion.Angle(r.localRotation, Quaternion.identity) > 1f)
            {
                var k = (v.x + v.y + v.z) / 3f;
                v = new Vector3(k, k, k);
            }
            return v;
        }

        private static float Div(float a, float b)
        {
            // A near-zero prefab axis reads as 1, and the ratio is made positive, so mirrored axes
            // count as unscaled. Example: model 2 over prefab 0.5 gives 4.
            return Mathf.Abs(b) < 0.00001f ? 1f : Mathf.Abs(a / b);
        }

        public static bool IsScaled(Part p)
        {
            var v = Of(p);
            // Any axis more than 0.001 away from 1 counts as scaled.
            return Mathf.Abs(v.x - 1f) > 0.001f || Mathf.Abs(v.y - 1f) > 0.001f || Mathf.Abs(v.z - 1f) > 0.001f;
        }
    }
}
