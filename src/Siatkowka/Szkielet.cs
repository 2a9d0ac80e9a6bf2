/*
 * Poses a humanoid rig with "mixamorig"-prefixed bones from an array of joint angles in radians.
 * The constructor indexes the bones, stores rest rotations relative to the root, and derives a
 * body frame (Left, Up, Forward), per-limb alignment rotations and finger-curl tables from rest
 * positions. Apply builds canonical-frame rotations in JsWorld, maps them into the rig frame
 * through Conj and the fixes, and writes bones parent first. Apply rewrites every collected bone,
 * so ShiftHand and PlantFeet, which adjust limbs with TwoBone, only last when called after it.
 */
using UnityEngine;

namespace Siatkowka
{
    public class Szkielet
    {
        private readonly Transform root;
        /// <summary>
        /// C has columns Left, Up, Forward and maps canonical x/y/z onto the rig's axes; CT is its
        /// inverse because the columns are orthonormal.
        /// </summary>
        private Matrix4x4 C, CT; private float detC;
        public Vector3 Left, Up, Forward;
        public float RestFootLow;         // lowest toe/ankle height when feet flat at rest
        private float ankleRest, toeRest; // heights along Up at rest
        // mixamo bones, parent-before-child
        private readonly System.Collections.Generic.List<Transform> order = new();
        private readonly System.Collections.Generic.Dictionary<string, Transform> bone = new();
        /// <summary>
        /// Rest rotation of each bone relative to the root's rotation at construction, so the pose
        /// does not depend on where the model stands.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Transform, Quaternion> rest = new();
        private readonly System.Collections.Generic.Dictionary<Transform, string> shortName = new();
        /// <summary>
        /// Per limb bone, turns its rest direction and bend plane into a canonical limb hanging
        /// down, so the same angles suit any rest pose.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Quaternion> fix = new();
        // Pozycje dłoni: relaks / otwarta / wystawa / pięść / platforma.
        public static readonly string[] HandStyles = { "relaks", "otwarta", "wystawa", "piesc", "platforma" };
        private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<Transform, Quaternion>> curls = new();
        /// <summary>
        /// Last change written per bone; children read their parent's entry in Apply, and entries
        /// persist between calls.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Transform, Quaternion> delta = new();
        private readonly System.Collections.Generic.Dictionary<string, Quaternion> W = new();
        /// <summary>
        /// Static, so shared by every instance; off, it drops the extra spine and shoulder blending
        /// and the tip-toe, and ShiftHand and PlantFeet return at once.
        /// </summary>
        public static bool Enhanced = true;
        public Szkielet(Transform modelRoot)
        {
            root = modelRoot;
            foreach (var t in modelRoot.GetComponentsInChildren<Transform>())
            {
                // The short name is the text after the last colon, so "mixamorig:LeftHand" gives
                // "LeftHand"; without a colon the nine characters of "mixamorig" are cut, so
                // "mixamorigHips" gives "Hips". A repeated short name keeps only its last bone in
                // the lookup.
                var n = t.name; int i = n.LastIndexOf(':');
                if (!n.StartsWith("mixamorig")) continue;
                string s = i >= 0 ? n.Substring(i + 1) : n.Substring(9);
                bone[s] = t; shortName[t] = s; order.Add(t);
                rest[t] = Quaternion.Inverse(root.rotation) * t.rotation;
            }
            // Root-local positions; the indexer throws if a named bone is missing, so the rig
            // needs every bone read here.
            Vector3 P(string s) => root.InverseTransformPoint(bone[s].position);
            Up = (P("Head") - P("Hips")).normalized;
            Left = (P("LeftUpLeg") - P("RightUpLeg")).normalized;
            var fwd = P("LeftToeBase") - P("LeftFoot");
            Forward = Vector3.ProjectOnPlane(fwd, Up).normalized;
            // Left is re-projected onto the plane of Up, then Forward onto the plane of Left, so the
            // three axes are orthogonal even when the rest foot points outward.
            Left = Vector3.ProjectOnPlane(Left, Up).normalized;
            Forward = Vector3.ProjectOnPlane(Forward, Left).normalized;
            C = Matrix4x4.identity;
            C.SetColumn(0, Left); C.SetColumn(1, Up); C.SetColumn(2, Forward);
            CT = C.transpose;
            detC = Vector3.Dot(Vector3.Cross(Left, Up), Forward);
            if (detC < 0) detC = -1f; else detC = 1f;   // det C is ±1 by construction
            var invWC = -Up;
            // Limb fixes aim each rest limb along -Up; mx is C applied to -x, that is -Left, where
            // the arm bend normal is sent, while leg bend normals stay on Left.
            var mx = C.MultiplyVector(new Vector3(-1, 0, 0));
            foreach (var side in new[] { "Left", "Right" })
            {
                var upper = P(side + "ForeArm") - P(side + "Arm");
                var lower = P(side + "Hand") - P(side + "ForeArm");
                var fing = P(side + "HandMiddle1") - P(side + "Hand");
                // Normal of the rest plane of upper arm and forearm, flipped by detC so it keeps
                // one sense in a mirrored frame.
                var nWC = detC * Vector3.Cross(upper, lower);
                fix[side + "Arm"] = Align(upper, nWC, invWC, mx);
                fix[side + "ForeArm"] = Align(lower, nWC, invWC, mx);
                fix[side + "Hand"] = Align(fing, nWC, invWC, mx);
                fix[side + "UpLeg"] = Align(P(side + "Leg") - P(side + "UpLeg"), Left, invWC, Left);
                fix[side + "Leg"] = Align(P(side + "Foot") - P(side + "Leg"), Left, invWC, Left);
            }
            // Wysokości stóp w spoczynku, z obu stóp.
            ankleRest = Mathf.Min(Vector3.Dot(P("LeftFoot"), Up), Vector3.Dot(P("RightFoot"), Up));
            toeRest = Mathf.Min(Vector3.Dot(P("LeftToeBase"), Up), Vector3.Dot(P("RightToeBase"), Up));
            // At rest this equals toeRest: the lowest ankle minus (ankleRest - toeRest) is
            // toeRest, as is the lowest toe.
            RestFootLow = FootLow();
            foreach (var hs in HandStyles) curls[hs] = BuildCurls(hs, P);
        }

        // Zagięcia palców dla danego stylu dłoni.
        private System.Collections.Generic.Dictionary<Transform, Quaternion> BuildCurls(string style, System.Func<string, Vector3> P)
        {
            float a1, a2, a3, th;
            // Radians: a1, a2, a3 for the first, second and third finger joint, th for the thumb;
            // any unlisted style gets the same set as "relaks".
            switch (style)
            {
                case "otwarta": a1 = .05f; a2 = .08f; a3 = .05f; th = .06f; break;
                case "wystawa": a1 = .18f; a2 = .20f; a3 = .14f; th = .05f; break;
                case "platforma": a1 = .1f; a2 = .14f; a3 = .1f; th = 0f; break;
                case "piesc": a1 = .9f; a2 = 1.2f; a3 = .8f; th = .5f; break;
                default: a1 = .22f; a2 = .32f; a3 = .22f; th = .25f; break;
            }
            var d = new System.Collections.Generic.Dictionary<Transform, Quaternion>();
            foreach (var side in new[] { "Left", "Right" })
            {
                var m1 = P(side + "HandMiddle1"); var m2 = P(side + "HandMiddle2"); var m3 = P(side + "HandMiddle3");
                var pushD = (m1 - P(side + "Hand")).normalized;
                // Bend direction of the middle finger, the change between its two segment
                // directions with the knuckle direction removed; a straight finger leaves that
                // hand without curls.
                var nWC = Vector3.ProjectOnPlane((m3 - m2).normalized - (m2 - m1).normalized, pushD);
                if (nWC.sqrMagnitude < 1e-6f) continue;
                nWC.Normalize();
                foreach (var f in new[] { "Index", "Middle", "Ring", "Pinky", "Thumb" })
                    for (int k = 1; k <= 3; k++)
                    {
                        if (!bone.TryGetValue(side + "Hand" + f + k, out var bn)) continue;
                        Vector3 distal;
                        if (bone.TryGetValue(side + "Hand" + f + (k + 1), out _))
                            distal = P(side + "Hand" + f + (k + 1)) - P(side + "Hand" + f + k);
                        else
                            distal = P(side + "Hand" + f + k) - P(side + "Hand" + f + (k - 1));
                        // The thumb's first joint gets 40% of th, e.g. 0.2 rad for "piesc"; its
                        // other joints get th.
                        float ang = f == "Thumb" ? th * (k > 1 ? 1f : .4f) : (k == 1 ? a1 : k == 2 ? a2 : a3);
                        var ax = Vector3.Cross(distal, nWC);
                        if (ax.sqrMagnitude > 1e-8f)
                            d[bn] = Quaternion.AngleAxis(ang * Mathf.Rad2Deg, ax.normalized);
                    }
            }
            return d;
        }

        private static Quaternion R(float a, Vector3 ax) => Quaternion.AngleAxis(a * Mathf.Rad2Deg, ax);
        private static Quaternion Rx(float a) => R(a, Vector3.right);
        private static Quaternion Ry(float a) => R(a, Vector3.up);
        private static Quaternion XYZ(float x, float y, float z) => Rx(x) * Ry(y) * R(z, Vector3.forward);
        private static Quaternion YXZ(float x, float y, float z) => Ry(y) * Rx(x) * R(z, Vector3.forward);

        // World-frame bone rotations from the pose parameters, y-up
        private void JsWorld(float[] p, bool airborne, float headPitch, float headYaw)
        {
            // p needs at least 20 entries: 0–3 drive hips and spine, 6–11 the arms, 12–17 the
            // legs, 18 and 19 the wrists.
            float sw = p[0], sd = p[1];
            var hips = XYZ(sw, 0, sd); W["Hips"] = hips;
            float tb = p[2], ws = p[3];
            // Spine2 takes the full values; with Enhanced the twist ws is spread 15%, 55% and 100%
            // up the three spine bones.
            var spine2 = hips * Rx(tb) * Ry(ws);
            if (Enhanced)
            {
                W["Spine"] = hips * Rx(0.4f * tb) * Ry(0.15f * ws);
                W["Spine1"] = hips * Rx(0.75f * tb) * Ry(0.55f * ws);
            }
            else
            {
                W["Spine"] = hips * Rx(0.6f * tb);
                W["Spine1"] = hips * Rx(tb) * Ry(0.5f * ws);
            }
            W["Spine2"] = spine2;
            // unoszenie barków przy wysoko podniesionych ramionach (tylko Enhanced)
            float ls = Enhanced ? Mathf.Clamp((p[6] - 1.3f) * 0.3f, 0f, 0.42f) + Mathf.Clamp(p[7], 0f, 1.2f) * 0.12f : 0f;
            float rs = Enhanced ? Mathf.Clamp((p[9] - 1.3f) * 0.3f, 0f, 0.42f) + Mathf.Clamp(p[10], 0f, 1.2f) * 0.12f : 0f;
            // wysunięcie barków w przód/tył (tylko Enhanced)
            float lPro = Enhanced ? Mathf.Clamp(p[6] * 0.1f, -0.1f, 0.22f) : 0f;
            float rPro = Enhanced ? Mathf.Clamp(p[9] * 0.1f, -0.1f, 0.22f) : 0f;
            W["LeftShoulder"] = spine2 * R(ls, Vector3.forward) * Ry(-lPro);
            W["RightShoulder"] = spine2 * R(-rs, Vector3.forward) * Ry(rPro);
            // Neck and head are both relative to Spine2, so the neck takes 30% of the head turn
            // instead of adding to it.
            W["Neck"] = spine2 * YXZ(0.3f * headPitch, 0.3f * headYaw, 0);
            W["Head"] = spine2 * YXZ(headPitch, headYaw, 0);
            W["LeftArm"] = spine2 * XYZ(-p[6], 0, p[7]);
            W["LeftForeArm"] = W["LeftArm"] * Rx(-p[8]);
            W["LeftHand"] = W["LeftForeArm"] * Rx(-p[18]);
            W["RightArm"] = spine2 * XYZ(-p[9], 0, -p[10]);
            W["RightForeArm"] = W["RightArm"] * Rx(-p[11]);
            W["RightHand"] = W["RightForeArm"] * Rx(-p[19]);
            float h = airborne ? 0.45f : 0;
            W["LeftUpLeg"] = hips * XYZ(-p[12], 0, p[13]);
            W["LeftLeg"] = W["LeftUpLeg"] * Rx(p[14]);
            // Pitch p[12] - p[14] - sw cancels hip, thigh and knee pitch and roll -(p[13] + sd)
            // cancels hip and thigh roll, so with small rolls the foot stays level on the ground
            // and tilts by h = 0.45 rad in the air.
            W["LeftFoot"] = W["LeftLeg"] * XYZ(p[12] - p[14] - sw + h, 0, -(p[13] + sd));
            W["RightUpLeg"] = hips * XYZ(-p[15], 0, -p[16]);
            W["RightLeg"] = W["RightUpLeg"] * Rx(p[17]);
            W["RightFoot"] = W["RightLeg"] * XYZ(p[15] - p[17] - sw + h, 0, p[16] - sd);
            float tipToe = Enhanced && airborne ? 0.3f : 0;
            W["LeftToeBase"] = W["LeftFoot"] * Rx(tipToe);
            W["RightToeBase"] = W["RightFoot"] * Rx(tipToe);
        }

        // Law-of-cosines analytic solve: bends A->B->C so C reaches T (root stays at A)
        private static void TwoBone(Transform A, Transform B, Transform C, Vector3 T)
        {
            var a0 = A.position; var b0 = B.position; var c0 = C.position;
            float l1 = (b0 - a0).magnitude, l2 = (c0 - b0).magnitude;
            var to = T - a0;
            // Clamped 1 mm inside |l1 - l2| and l1 + l2 so the triangle exists; an unreachable
            // target is approached as far as the limb allows.
            float d = Mathf.Clamp(to.magnitude, Mathf.Abs(l1 - l2) + 1e-3f, l1 + l2 - 1e-3f);
            var e = to.normalized;
            // Part of A→B across the target line, so the joint keeps bending to its current side.
            var up = (b0 - a0) - e * Vector3.Dot(b0 - a0, e);
            // When the limb is straight along the target, the bend side falls back to a direction
            // crossed with world up, or, for a vertical limb, with world forward (along the net, the
            // sideways axis of a player facing it), so the knee or elbow still bends.
            if (up.sqrMagnitude < 1e-8f) up = Vector3.Cross(e, Vector3.up);
            if (up.sqrMagnitude < 1e-8f) up = Vector3.Cross(e, Vector3.forward);
            up.Normalize();
            // Angle at A, e.g. l1 = l2 = d = 0.4 gives cs = 0.5, 60°.
            float cs = Mathf.Clamp((l1 * l1 + d * d - l2 * l2) / (2 * l1 * d), -1f, 1f);
            float sn = Mathf.Sqrt(1 - cs * cs);
            var b1 = a0 + (e * cs + up * sn) * l1;
            A.rotation = Quaternion.FromToRotation(b0 - a0, b1 - a0) * A.rotation;
            // Turning A moved B and C, so they are read again; C's own rotation shifts too, which
            // callers restore.
            var bN = B.position; var cN = C.position;
            B.rotation = Quaternion.FromToRotation(cN - bN, (a0 + e * d) - bN) * B.rotation;
        }

        public Vector3 Pos(string s) => bone[s].position;

        // pozycja dłoni: środek i normalna
        public bool Palm(string side, out Vector3 center, out Vector3 normal)
        {
            normal = center = Vector3.zero;
            if (!bone.TryGetValue(side + "Hand", out var h) || !bone.TryGetValue(side + "HandMiddle1", out var m)
                || !bone.TryGetValue(side + "HandIndex1", out var idx) || !bone.TryGetValue(side + "HandPinky1", out var pk)) return false;
            // Center lies 60% from wrist to middle knuckle; the normal crosses pinky-to-index with
            // wrist-to-middle, and a degenerate hand returns false.
            center = Vector3.Lerp(h.position, m.position, .6f);
            normal = Vector3.Cross(idx.position - pk.position, m.position - h.position).normalized;
            return normal.sqrMagnitude > .5f;
        }

        public void ShiftHand(string side, Vector3 shift, float w)
        {
            if (w <= .001f || !Enhanced) return;
            // Saved because moving the arm and forearm also turns the hand.
            var h = bone[side + "Hand"]; var r = h.rotation;
            TwoBone(bone[side + "Arm"], bone[side + "ForeArm"], h, h.position + shift * w);
            h.rotation = r;   // preserve the curl pose
        }

        public void PlantFeet(float floorY, float w)
        {
            if (w <= .001f || !Enhanced) return;
            // World height of ankle above toe at rest, each taken as the lower of both feet.
            float restOff = (ankleRest - toeRest) * root.lossyScale.y;
            foreach (var side in new[] { "Left", "Right" })
            {
                var foot = bone[side + "Foot"];
                float heelGap = foot.position.y - restOff - floorY;
                float toeGap = bone[side + "ToeBase"].position.y - floorY - toeRest * root.lossyScale.y * 0;
                // The lower gap sets the move: positive pushes the foot down, negative lifts it,
                // e.g. gap 0.05 m with w 0.5 moves 0.025 m.
                float gap = Mathf.Min(heelGap, toeGap);
                if (Mathf.Abs(gap) < .004f) continue;      // 4 mm deadband
                var r = foot.rotation;
                TwoBone(bone[side + "UpLeg"], bone[side + "Leg"], foot, foot.position + Vector3.down * (gap * w));
                foot.rotation = r;
            }
        }

        public void Apply(float[] p, bool airborne, float headPitch, float headYaw, string hands = "relaks")
        {
            JsWorld(p, airborne, headPitch, headYaw);
            // An unknown style yields no table, so finger bones just follow their parents.
            curls.TryGetValue(hands, out var curl);
            // set everything in parent-before-child order
            var rootRot = root.rotation;
            foreach (var t in order)
            {
                // Parents are written earlier in this loop; a parent outside the collected bones
                // gives identity.
                var pw = t.parent != null && delta.TryGetValue(t.parent, out var d) ? d : Quaternion.identity;
                var s = shortName[t];
                Quaternion dw;
                // Bones with a JsWorld angle take it in rig axes, then their fix; curled finger
                // bones take the parent's change, then the curl; others inherit the parent's
                // change.
                if (W.TryGetValue(s, out var w))
                    dw = Conj(w) * (fix.TryGetValue(s, out var f) ? f : Quaternion.identity);
                else if (curl != null && curl.TryGetValue(t, out var ck))
                    dw = pw * ck;
                else
                    dw = pw;
                delta[t] = dw;
                // An identity delta returns the bone to its rest rotation under the current root.
                t.rotation = rootRot * (dw * rest[t]);
            }
        }

        public float FootLow()
        {
            float H(string s) => Vector3.Dot(root.InverseTransformPoint(bone[s].position), Up);
            float m = float.MaxValue;
            foreach (var s in new[] { "LeftToeBase", "RightToeBase" }) m = Mathf.Min(m, H(s));
            // Subtracting the rest ankle-over-toe height makes ankles comparable with toes.
            foreach (var s in new[] { "LeftFoot", "RightFoot" }) m = Mathf.Min(m, H(s) - (ankleRest - toeRest));   // ankle deficit
            return m;
        }

        public Transform Bone(string s) => bone.TryGetValue(s, out var t) ? t : null;

        private static Matrix4x4 Frame(Vector3 d, Vector3 r)
        {
            d = d.normalized; r = Vector3.ProjectOnPlane(r, d).normalized;
            var m = Matrix4x4.identity;
            m.SetColumn(0, d); m.SetColumn(1, r); m.SetColumn(2, Vector3.Cross(d, r));
            return m;
        }

        private static Quaternion ToQ(Matrix4x4 m) => Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));

        /// <summary>
        /// The transposed source frame sends fromD to x and fromR to y; the target frame carries
        /// them to toD and toR.
        /// </summary>
        private static Quaternion Align(Vector3 fromD, Vector3 fromR, Vector3 toD, Vector3 toR)
            => ToQ(Frame(toD, toR) * Frame(fromD, fromR).transpose);

        /// <summary>
        /// Conjugating by C re-expresses a canonical-frame rotation in rig axes; the product keeps
        /// determinant +1 even when detC is -1.
        /// </summary>
        private Quaternion Conj(Quaternion w) => ToQ(C * Matrix4x4.Rotate(w) * CT);
    }
}
