/*
 * Layers procedural poses on top of a kerbal's animation. Each LateUpdate, blend weights move
 * toward 1 for the current mode and toward 0 for the others, and every nonzero weight rotates
 * bones on top of the animated pose. Brace uses two-bone IK to put both wrists at mirrored grip
 * points, then aims each hand. Freefall tips the neck, and Chute picks animation clips from canopy
 * opening and turns the head toward the canopy. Awake finds the bones by name; if any required
 * bone is missing, LateUpdate does nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EjectionSeats
{
    public class KerbalPoser : MonoBehaviour
    {
        public enum Mode { None, Brace, Freefall, Chute }
        /// <summary>
        /// Set by the caller; Chute only takes effect while chute is also non-null.
        /// </summary>
        public Mode mode = Mode.None;
        public ChuteRig chute;

        private Animation anim;
        /// <summary>
        /// Name of the clip Chute last started; cleared when the mode leaves Chute, so clip choice
        /// starts over on re-entry.
        /// </summary>
        private string chuteClip;
        /// <summary>
        /// Time.time before which Chute picks no new clip.
        /// </summary>
        private float nextChuteClip;

        /// <summary>
        /// upper, mid and end are a three-bone chain, for example shoulder, elbow and wrist; tip
        /// and thumb are optional and read only by AimHand.
        /// </summary>
        private class Limb
        {
            public Transform upper, mid, end, tip, thumb;
            /// <summary>
            /// Set to -1 for the left arm and +1 for the right, which mirrors the thumb target.
            /// </summary>
            public float side;
        }
        private Limb armL, armR, legL, legR;
        private Transform spine, neck, head;
        /// <summary>
        /// Kerbal forward expressed in the head's local frame at Awake, so Look can tell where the
        /// head faces whatever the bone's own axes are.
        /// </summary>
        private Vector3 headFwdLocal;
        private bool ok;
        /// <summary>
        /// Each weight stays within 0 to 1.
        /// </summary>
        private float wBrace, wFree, wChute;
        private float modeAge;
        private Mode lastMode = Mode.None;
        private float seed;

        // Neutral hand-on-joystick control placement, rig-local, given for the
        // right side; the left side mirrors x.
        private static readonly Vector3 PoseWrist = new Vector3(0.0941f, -0.0131f, 0.0625f);
        private static readonly Vector3 PoseElbow = new Vector3(0.1323f, 0.0205f, -0.0114f);
        /// <summary>
        /// Used as a direction through KD, not as a point.
        /// </summary>
        private static readonly Vector3 PoseHand = new Vector3(-0.5744f, -0.1076f, 0.8115f);

        public static KerbalPoser Attach(KerbalEVA eva)
        {
            if (eva == null) return null;
            // Reuses an existing poser, so repeated calls don't stack components on one kerbal.
            return eva.gameObject.GetComponent<KerbalPoser>() ?? eva.gameObject.AddComponent<KerbalPoser>();
        }

        void Awake()
        {
            var map = new Dictionary<string, Transform>();
            // Includes inactive children; when two bones share a name, the first one found is
            // kept.
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (!map.ContainsKey(t.name)) map[t.name] = t;
            armL = MakeLimb(map, "bn_l_arm01 1", "bn_l_elbow_a01", "bn_l_wrist01");
            armR = MakeLimb(map, "bn_r_arm01 1", "bn_r_elbow_a01", "bn_r_wrist01");
            Transform bone;
            if (armL != null && map.TryGetValue("bn_l_mid_a01", out bone)) armL.tip = bone;
            if (armR != null && map.TryGetValue("bn_r_mid_a01", out bone)) armR.tip = bone;
            if (armL != null) { armL.side = -1f; if (map.TryGetValue("bn_l_thumb_a01", out bone)) armL.thumb = bone; }
            if (armR != null) { armR.side = 1f; if (map.TryGetValue("bn_r_thumb_a01", out bone)) armR.thumb = bone; }
            legL = MakeLimb(map, "bn_l_hip01", "bn_l_knee_a01", "bn_l_foot01");
            legR = MakeLimb(map, "bn_r_hip01", "bn_r_knee_a01", "bn_r_foot01");
            map.TryGetValue("bn_spD01", out spine);
            map.TryGetValue("bn_neck01", out neck);
            map.TryGetValue("bn_headPivot_a01", out head);
            // All seven must resolve; otherwise ok stays false and every later LateUpdate returns
            // at once.
            ok = armL != null && armR != null && legL != null && legR != null
                 && spine != null && neck != null && head != null;
            if (!ok) { Log.Dbg("kerbal poser: rig not recognised, poses disabled"); return; }
            headFwdLocal = head.InverseTransformDirection(transform.forward);
            anim = GetComponentInChildren<Animation>();
            seed = Random.value * 100f;
        }

        private static Limb MakeLimb(Dictionary<string, Transform> m, string u, string e, string w)
        {
            Transform a, b, c;
            // Any missing bone gives null, which Awake treats as an unrecognised rig.
            if (!m.TryGetValue(u, out a) || !m.TryGetValue(e, out b) || !m.TryGetValue(w, out c)) return null;
            return new Limb { upper = a, mid = b, end = c };
        }

        // Kerbal-local helpers (local frame mapped through the attachment).
        private Vector3 K(float x, float y, float z)
            => transform.TransformPoint(new Vector3(x, y, z));
        /// <summary>
        /// K maps points through position, rotation and scale, while KD maps directions through
        /// rotation only.
        /// </summary>
        private Vector3 KD(float x, float y, float z)
            => transform.TransformDirection(new Vector3(x, y, z));

        void LateUpdate()
        {
            if (!ok) return;
            float dt = Time.deltaTime;

            // Switching mode resets modeAge.
            if (mode != lastMode) { lastMode = mode; modeAge = 0f; }
            modeAge += dt;

            // These rates set the fade times: brace takes 0.25 s to reach full weight, freefall
            // 0.2 s, and chute 1/1.6, about 0.625 s.
            wBrace = Mathf.MoveTowards(wBrace, mode == Mode.Brace ? 1f : 0f, dt * 4f);
            wFree = Mathf.MoveTowards(wFree, mode == Mode.Freefall ? 1f : 0f, dt * 5f);
            if (mode != Mode.Chute) chuteClip = null;
            wChute = Mathf.MoveTowards(wChute, (mode == Mode.Chute && chute != null) ? 1f : 0f, dt * 1.6f);
            // Once every pose has faded out, no bones are touched.
            if (wBrace + wFree + wChute < 0.001f) return;

            // During a crossfade several weights can be nonzero, so the poses stack in this order.
            if (wBrace > 0f) Brace(wBrace);
            if (wFree > 0f) Freefall(wFree);
            if (wChute > 0f) Chute(wChute);
        }

        // ---- Brace: hands on the control grip. Wrists plant on the grip,
        //      forearms point the hands along the pose, shoulders hunch. ----
        private void Brace(float w)
        {
            // Pitches the spine and neck about the kerbal's right axis, scaled by weight, for
            // example -6° × 0.5 = -3° halfway in.
            Turn(spine, transform.right, -6f * w);
            Turn(neck, transform.right, 5f * w);
            // Left-side targets negate x of the right-side constants.
            var L = K(-PoseWrist.x, PoseWrist.y, PoseWrist.z);
            var R = K(PoseWrist.x, PoseWrist.y, PoseWrist.z);
            var pL = K(-PoseElbow.x, PoseElbow.y, PoseElbow.z);
            var pR = K(PoseElbow.x, PoseElbow.y, PoseElbow.z);
            var dL = KD(-PoseHand.x, PoseHand.y, PoseHand.z);
            var dR = KD(PoseHand.x, PoseHand.y, PoseHand.z);
            // IK runs first because AimHand reads wrist and finger positions after the arm has
            // moved.
            Solve(armL, L, pL, w);
            Solve(armR, R, pR, w);
            AimHand(armL, dL, w);
            AimHand(armR, dR, w);
        }

        // Aim the finger chain along dir, then spin it about that axis so the
        // thumb points forward and outward to the hand's own side.
        private void AimHand(Limb l, Vector3 dir, float w)
        {
            if (l == null || l.tip == null || w <= 0f) return;
            // Current finger direction, from wrist to middle finger.
            var from = l.tip.position - l.end.position;
            if (from.sqrMagnitude < 1e-8f) return;
            var q = Quaternion.FromToRotation(from, dir);
            // Slerp from identity by w gives a partial turn; premultiplying applies it in world
            // space.
            l.end.rotation = Quaternion.Slerp(Quaternion.identity, q, w) * l.end.rotation;
            if (l.thumb == null) return;
            // Re-read after the aim, since rotating end moved the tip.
            Vector3 f = (l.tip.position - l.end.position).normalized;
            Vector3 cur = Vector3.ProjectOnPlane(l.thumb.position - l.end.position, f);
            // (0.6, 0, 0.8) is unit length. Its sign comes from side: -1 for the left arm, +1 for
            // the right.
            Vector3 want = Vector3.ProjectOnPlane(KD(0.6f * l.side, 0f, 0.8f), f);
            // Gives up when the thumb, or the wanted direction, lies along the finger axis, where
            // no twist angle can be measured.
            if (cur.sqrMagnitude < 1e-10f || want.sqrMagnitude < 1e-10f) return;
            // Signed about the finger axis, so the turn takes the shorter way round.
            float twist = Vector3.SignedAngle(cur, want, f);
            l.end.rotation = Quaternion.AngleAxis(twist * w, f) * l.end.rotation;
        }

        private void Freefall(float w)
        {
            Turn(neck, transform.right, -8f * w); // chin up
        }

        private void Chute(float w)
        {
            bool live = mode == Mode.Chute && chute != null;
            // New clips are considered only when the hold time from the last pick has run out.
            if (live && anim != null && Time.time >= nextChuteClip)
            {
                string pick;
                float hold;
                // Below 90% open, the decelerate clip is rechecked every 0.5 s.
                if (chute.OpenFraction < 0.9f)
                {
                    pick = "chute_decelerate"; hold = 0.5f;
                }
                else if (chuteClip == "chute_idle" && Random.value < 0.45f)
                {
                    // After an idle, there is a 45% chance of a turn, split evenly between left
                    // and right and held 1.6 s; otherwise idle is held 3.5 to 7 s.
                    pick = Random.value < 0.5f ? "chute_leftTurn" : "chute_rightTurn"; hold = 1.6f;
                }
                else { pick = "chute_idle"; hold = Random.Range(3.5f, 7f); }
                // A clip that is absent from the Animation, or already playing, is not restarted,
                // but the hold still applies.
                if (anim[pick] != null && pick != chuteClip)
                {
                    KerbalAnims.Loop(anim, pick);
                    // 0.5 s crossfade; StopAll stops every other clip.
                    anim.CrossFade(pick, 0.5f, PlayMode.StopAll);
                    chuteClip = pick;
                }
                nextChuteClip = Time.time + hold;
            }
            // Head tracks the canopy during the inflation, then faces forward.
            if (chute != null && chute.OpenFraction < 0.98f)
                Look(chute.CanopyCenter - head.position, 35f, w * 0.7f);
        }

        // ---- primitives ----
        private void Turn(Transform bone, Vector3 worldAxis, float degrees)
        {
            // Skips rotations under 0.01°, which includes zero weight.
            if (Mathf.Abs(degrees) < 0.01f) return;
            bone.rotation = Quaternion.AngleAxis(degrees, worldAxis) * bone.rotation;
        }

        private void Look(Vector3 dir, float maxAngle, float w)
        {
            if (dir.sqrMagnitude < 1e-6f) return;
            Vector3 cur = head.TransformDirection(headFwdLocal);
            // Limits the target to maxAngle from the kerbal's forward; with the canopy straight
            // overhead and maxAngle 35, want is 35° above forward.
            Vector3 want = Vector3.RotateTowards(transform.forward, dir.normalized,
                maxAngle * Mathf.Deg2Rad, 0f);
            Quaternion q = Quaternion.FromToRotation(cur, want);
            // Partial turn by w, applied in world space as in AimHand.
            head.rotation = Quaternion.Slerp(Quaternion.identity, q, w) * head.rotation;
        }

        // Analytic two-bone IK: place the hand at target, elbow matching pole.
        private static void Solve(Limb l, Vector3 target, Vector3 pole, float w)
        {
            if (l == null || w <= 0f) return;
            Quaternion q0 = l.upper.rotation, r0 = l.mid.rotation;
            // A, B and Cp are the current joint positions; bone lengths come from them, so the
            // rig's scale is respected.
            Vector3 A = l.upper.position, B = l.mid.position, Cp = l.end.position;
            float lenU = (B - A).magnitude, lenF = (Cp - B).magnitude;
            if (lenU < 1e-4f || lenF < 1e-4f) return;

            Vector3 to = target - A;
            // Clamps distance into the range the two bones can form a triangle for; with lenU 0.3
            // and lenF 0.25, a target 1.0 away gives d = 0.5495, and the arm reaches nearly
            // straight toward it.
            float d = Mathf.Clamp(to.magnitude, Mathf.Abs(lenU - lenF) + 1e-3f, (lenU + lenF) * 0.999f);
            // When the target sits on the joint, the current wrist direction is used instead.
            Vector3 dir = to.sqrMagnitude > 1e-8f ? to.normalized : (Cp - A).normalized;
            // The pole is flattened onto the plane across the reach line to choose the bend side,
            // falling back to the current elbow side.
            Vector3 poleDir = Vector3.ProjectOnPlane(pole - A, dir);
            if (poleDir.sqrMagnitude < 1e-8f) poleDir = Vector3.ProjectOnPlane(B - A, dir);
            if (poleDir.sqrMagnitude < 1e-8f) return;
            poleDir.Normalize();

            // Law of cosines for the shoulder angle: with lenU 0.3, lenF 0.25 and d 0.4, (0.09 +
            // 0.16 - 0.0625) / 0.24 gives 0.78125.
            float cosU = Mathf.Clamp((lenU * lenU + d * d - lenF * lenF) / (2f * lenU * d), -1f, 1f);
            // Elbow lies lenU from the shoulder at that angle, offset toward the pole.
            Vector3 elbow = A + dir * (lenU * cosU) + poleDir * (lenU * Mathf.Sqrt(1f - cosU * cosU));
            Vector3 goal = A + dir * d;

            // The upper bone turns first; mid and end move with it, so their positions are read
            // again.
            l.upper.rotation = Quaternion.FromToRotation(B - A, elbow - A) * q0;
            Vector3 B1 = l.mid.position, C1 = l.end.position;
            l.mid.rotation = Quaternion.FromToRotation(C1 - B1, goal - B1) * l.mid.rotation;

            // For partial weight, blends the upper bone's world rotation, then the mid bone's
            // rotation relative to its parent, and rebuilds mid under the blended upper, so the
            // two bones stay jointed.
            if (w < 0.999f)
            {
                Quaternion u2 = l.upper.rotation, m2 = l.mid.rotation;
                l.upper.rotation = Quaternion.Slerp(q0, u2, w);
                Quaternion dl = Quaternion.Inverse(u2) * m2;
                Quaternion dq = Quaternion.Inverse(q0) * r0;
                l.mid.rotation = l.upper.rotation * Quaternion.Slerp(dq, dl, w);
            }
        }
    }
}
