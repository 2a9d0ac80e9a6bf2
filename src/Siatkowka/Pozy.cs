/*
 * Holds the stance poses and keyframed actions that drive the 20-value skeleton pose, with angles
 * in radians (Point turns them into degrees through R). P builds each pose as a copy of a base
 * with a few indices changed, so poses chain: RUN from READY, STRIDE from RUN, and so on. Actions
 * maps each name to an ActionDef of duration, look flag, named event times and keys. Sample
 * interpolates a key array at a time t. Point runs the pose through the same joint chain to find a
 * palm or forearm point above the lowest foot.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Siatkowka
{
    /// <summary>
    /// Stance poses and the keyframed actions. A pose is 20 values (Szkielet.Apply): 0/1 pelvis
    /// pitch/roll, 2/3 torso bend/twist, 6-8 left shoulder flex, abduction, elbow, 9-11 the same
    /// on the right, 12-14 left hip flex, abduction, knee, 15-17 right, 18/19 wrists.
    /// </summary>
    public static class Pozy
    {
        /// <summary>
        /// Near-neutral standing pose. READY below crouches by comparison: knees at 1.4 instead of
        /// 0.08, arms flexed forward to 0.95.
        /// </summary>
        public static readonly float[] IDLE = { 0.02f, 0, 0.04f, 0, 0, 0, 0.08f, 0.12f, 0.25f, 0.08f, 0.12f, 0.25f, 0.04f, 0.06f, 0.08f, 0.04f, 0.06f, 0.08f, 0, 0 };
        public static readonly float[] READY = { 0.3f, 0, 0.3f, 0, 0, 0, 0.95f, 0.3f, 0.8f, 0.95f, 0.3f, 0.8f, 0.45f, 0.14f, 1.4f, 0.45f, 0.14f, 1.4f, 0.1f, 0.1f };
        // at the net: upright, hands up at head height
        internal static readonly float[] NET = { 0.08f, 0, 0.05f, 0, 0, 0, 2f, 0.25f, 1.5f, 2f, 0.25f, 1.5f, 0.2f, 0.08f, 0.4f, 0.2f, 0.08f, 0.4f, 0, 0 };

        /// <summary>
        /// The clone lets callers change a pose without touching these shared arrays. readonly
        /// fixes only the reference, not the contents.
        /// </summary>
        public static float[] New(float[] p) => (float[])p.Clone();

        // a copy of b with (index, value) changes
        static float[] P(float[] b, params (int i, float v)[] c) { var p = New(b); foreach (var (i, v) in c) p[i] = v; return p; }
        static Key K(float t, float[] p) => new Key(t, p);
        /// <summary>
        /// ActionDef's last argument is always null here.
        /// </summary>
        static ActionDef Def(string name, float dur, bool noLook, Dictionary<string, float> ev, params Key[] keys) =>
            new ActionDef(name, dur, noLook, ev, keys, null);

        // approach run, plant with arms back, takeoff, arm cocked, hit, follow-through, landing
        static readonly float[] RUN = P(READY, (0, 0.15f), (2, 0.15f), (6, 0.4f), (9, 0.4f), (8, 0.8f), (11, 0.8f), (12, 0.5f), (15, -0.1f), (14, 0.6f), (17, 0.4f));
        /// <summary>
        /// Static initialisers run in textual order. Each pose must stay after the one it copies,
        /// and all of them above Actions. Otherwise P gets a null base and throws.
        /// </summary>
        static readonly float[] STRIDE = P(RUN, (12, -0.2f), (15, 0.6f), (14, 0.3f), (17, 0.9f), (6, 0.6f), (9, -0.3f));
        /// <summary>
        /// Plant: both shoulders flexed to -0.9, swinging the arms back, with knees bent to 1.5 and
        /// 1.3.
        /// </summary>
        static readonly float[] PLANT = P(READY, (0, 0.35f), (2, 0.45f), (6, -0.9f), (7, 0.15f), (8, 0.2f), (9, -0.9f), (10, 0.15f), (11, 0.2f), (12, 0.8f), (14, 1.5f), (15, 0.6f), (17, 1.3f));
        static readonly float[] TAKEOFF = P(PLANT, (0, 0.15f), (2, 0.15f), (6, 1.6f), (8, 0.3f), (9, 1.6f), (11, 0.3f), (12, 0.25f), (14, 0.35f), (15, 0.25f), (17, 0.35f));
        /// <summary>
        /// Both arms are raised to 2.7 rad of shoulder flex for the jump's arm swing.
        /// </summary>
        static readonly float[] ARMS_UP = P(TAKEOFF, (2, -0.1f), (6, 2.7f), (7, 0.3f), (8, 0.4f), (9, 2.7f), (10, 0.3f), (11, 0.4f), (12, 0.3f), (14, 0.6f), (15, 0.3f), (17, 0.6f));
        /// <summary>
        /// The right elbow bends to 2 rad with abduction 0.7 and the torso twists -0.35, cocking
        /// the hitting arm. The left arm stays high at 2.5.
        /// </summary>
        static readonly float[] COCK = P(ARMS_UP, (2, -0.2f), (3, -0.35f), (6, 2.5f), (7, 0.2f), (8, 0.3f), (9, 2.6f), (10, 0.7f), (11, 2f), (19, -0.3f), (12, 0.1f), (14, 0.9f), (15, 0.1f), (17, 0.9f));
        /// <summary>
        /// Contact: the right arm straightens to 3.1 flex and 0.15 elbow, the left drops to 1.2,
        /// and the twist swings to 0.2.
        /// </summary>
        static readonly float[] HIT = P(COCK, (0, 0.1f), (2, 0.1f), (3, 0.2f), (6, 1.2f), (7, 0.3f), (8, 1f), (9, 3.1f), (10, 0.15f), (11, 0.15f), (19, 0.35f), (12, 0.35f), (14, 0.7f), (15, 0.35f), (17, 0.7f));
        static readonly float[] FOLLOW = P(HIT, (2, 0.4f), (3, 0.3f), (6, 0.6f), (9, 1f), (10, 0.1f), (11, 0.3f), (19, 0.2f), (12, 0.4f), (14, 0.5f), (15, 0.4f), (17, 0.5f));
        static readonly float[] LAND = P(READY, (6, 0.7f), (8, 0.6f), (9, 0.7f), (11, 0.6f), (12, 0.6f), (14, 1.3f), (15, 0.6f), (17, 1.3f));

        // bump platform and the serve's ball-holding arms
        static readonly float[] PLATFORM = P(READY, (0, 0.25f), (2, 0.3f), (6, 1.3f), (7, -0.3f), (8, 0f), (9, 1.3f), (10, -0.3f), (11, 0f), (18, 0.2f), (19, 0.2f), (12, 0.35f), (14, 1f), (15, 0.35f), (17, 1f));
        /// <summary>
        /// Setting hands: both arms at 2.45 flex with elbows 1.1 and wrists bent back to -0.7.
        /// </summary>
        static readonly float[] SET_HANDS = P(READY, (0, 0.05f), (2, -0.1f), (6, 2.45f), (7, 0.05f), (8, 1.1f), (9, 2.45f), (10, 0.05f), (11, 1.1f), (18, -0.7f), (19, -0.7f), (12, 0.25f), (14, 0.5f), (15, 0.25f), (17, 0.5f));
        /// <summary>
        /// Built on NET rather than READY, so the blocker keeps NET's upright legs, with arms at
        /// 2.75 above the head.
        /// </summary>
        static readonly float[] BLOCK_UP = P(NET, (2, 0.1f), (6, 2.75f), (7, 0.1f), (8, 0.05f), (9, 2.75f), (10, 0.1f), (11, 0.05f), (18, 0.3f), (19, 0.3f), (12, 0.1f), (14, 0.25f), (15, 0.1f), (17, 0.25f));
        static readonly float[] HOLD = P(IDLE, (6, 1f), (7, 0.1f), (8, 1.2f), (9, 0.3f), (11, 0.4f));

        /// <summary>
        /// If an event name repeats, the later time wins.
        /// </summary>
        static Dictionary<string, float> Ev(params (string n, float t)[] e) { var d = new Dictionary<string, float>(); foreach (var (n, t) in e) d[n] = t; return d; }

        /// <summary>
        /// Event times agree with Match: contact of bump/set/dive at the leads of TIMING; spike
        /// takeoff 0.78 and contact 1.22 (0.44 s in the air, the apex of a full jump); block apex at
        /// 0.54; jump serve hit 1.24 s after the toss, half way along the 1.20-1.98 hop; float
        /// serve hit 0.55 s after the toss, when the 0.4-0.8 step ends.
        /// </summary>
        public static readonly Dictionary<string, ActionDef> Actions = new Dictionary<string, ActionDef>
        {
            ["bump"] = Def("bump", 0.8f, false, Ev(("contact", TIMING.leadBump)),
                K(0, READY), K(0.2f, P(PLATFORM, (0, 0.35f), (2, 0.35f), (6, 1.2f), (9, 1.2f), (12, 0.5f), (14, 1.5f), (15, 0.5f), (17, 1.5f))),
                K(TIMING.leadBump, PLATFORM), K(0.55f, P(PLATFORM, (6, 1.35f), (9, 1.35f), (12, 0.2f), (14, 0.6f), (15, 0.2f), (17, 0.6f))), K(0.8f, READY)),
            ["set"] = Def("set", 0.8f, false, Ev(("contact", TIMING.leadSet)),
                K(0, READY), K(0.18f, P(SET_HANDS, (0, 0.1f), (2, -0.05f), (8, 1.9f), (11, 1.9f), (12, 0.45f), (14, 0.9f), (15, 0.45f), (17, 0.9f))),
                K(TIMING.leadSet, SET_HANDS), K(0.58f, P(SET_HANDS, (6, 2.8f), (7, 0.2f), (8, 0.3f), (9, 2.8f), (10, 0.2f), (11, 0.3f), (18, 0.2f), (19, 0.2f), (12, 0.05f), (14, 0.15f), (15, 0.05f), (17, 0.15f))),
                K(0.8f, READY)),
            ["dive"] = Def("dive", 1.3f, true, Ev(("contact", TIMING.leadDive)),
                K(0, READY), K(0.2f, P(READY, (0, 0.5f), (2, 0.5f), (6, 1.8f), (7, -0.25f), (8, 0.05f), (9, 1.8f), (10, -0.25f), (11, 0.05f), (12, 1.1f), (14, 1.6f), (15, -0.1f), (17, 0.4f))),
                K(TIMING.leadDive, P(READY, (0, 0.7f), (2, 0.55f), (6, 2.2f), (7, -0.3f), (8, 0f), (9, 2.2f), (10, -0.3f), (11, 0f), (12, 1f), (14, 1.9f), (15, -0.3f), (17, 0.2f))),
                K(0.75f, P(READY, (0, 0.6f), (2, 0.5f), (6, 1.5f), (8, 0.5f), (9, 1.5f), (11, 0.5f), (12, 0.9f), (14, 1.6f), (15, 0.1f), (17, 0.8f))), K(1.3f, READY)),
            ["spike"] = Def("spike", 1.8f, false, Ev(("takeoff", 0.78f), ("contact", 1.22f)),
                K(0, RUN), K(0.3f, STRIDE), K(0.6f, PLANT), K(0.78f, TAKEOFF), K(0.98f, ARMS_UP), K(1.1f, COCK), K(1.22f, HIT),
                K(1.4f, FOLLOW), K(1.66f, LAND), K(1.8f, READY)),
            ["spikeQuick"] = Def("spikeQuick", 1.3f, false, Ev(("takeoff", 0.3f), ("contact", TIMING.spikeContact)),
                K(0, RUN), K(0.18f, PLANT), K(0.3f, TAKEOFF), K(0.52f, COCK), K(TIMING.spikeContact, HIT), K(0.9f, FOLLOW), K(1.18f, LAND), K(1.3f, READY)),
            ["serveJump"] = Def("serveJump", 2.3f, false, Ev(("toss", 0.35f), ("takeoff", 1.2f), ("contact", 1.59f)),
                K(0, HOLD), K(0.35f, P(HOLD, (2, 0.1f), (6, 2.6f), (7, 0.2f), (8, 0.2f), (9, 2.2f), (11, 0.3f), (14, 0.3f), (17, 0.3f))),
                K(0.55f, RUN), K(0.85f, STRIDE), K(1.05f, PLANT), K(1.2f, TAKEOFF), K(1.4f, COCK), K(1.59f, HIT),
                K(1.75f, FOLLOW), K(1.98f, LAND), K(2.3f, READY)),
            ["serveFloat"] = Def("serveFloat", 1.4f, false, Ev(("toss", 0.25f), ("contact", 0.8f)),
                K(0, P(HOLD, (6, 1.3f), (8, 1.3f), (9, 1.3f), (10, 0.2f), (11, 1.5f))),
                K(0.25f, P(HOLD, (3, -0.25f), (6, 2.2f), (7, 0.15f), (8, 0.2f), (9, 2.3f), (10, 0.8f), (11, 2f))),
                K(0.5f, P(HOLD, (3, -0.3f), (6, 2f), (7, 0.15f), (8, 0.2f), (9, 2.5f), (10, 0.7f), (11, 2.1f), (19, -0.3f), (12, 0.4f), (14, 0.3f), (15, -0.1f))),
                K(0.8f, P(HOLD, (2, 0.1f), (3, 0.15f), (6, 0.9f), (8, 0.8f), (9, 2.75f), (10, 0.15f), (11, 0.2f), (19, 0.1f), (12, 0.2f), (15, -0.1f))),
                K(1f, P(HOLD, (2, 0.25f), (3, 0.2f), (6, 0.6f), (8, 0.6f), (9, 1.5f), (11, 0.4f))), K(1.4f, READY)),
            ["block"] = Def("block", 1.05f, false, Ev(("takeoff", 0.18f), ("contact", TIMING.blockPeak)),
                K(0, NET), K(0.12f, P(NET, (0, 0.15f), (2, 0.1f), (6, 1.9f), (8, 1.6f), (9, 1.9f), (11, 1.6f), (12, 0.5f), (14, 1.1f), (15, 0.5f), (17, 1.1f))),
                K(0.18f, P(NET, (6, 2.3f), (8, 0.8f), (9, 2.3f), (11, 0.8f), (12, 0.2f), (14, 0.4f), (15, 0.2f), (17, 0.4f))),
                K(0.36f, P(BLOCK_UP, (6, 2.85f), (9, 2.85f), (18, 0f), (19, 0f))), K(TIMING.blockPeak, BLOCK_UP), K(0.72f, BLOCK_UP),
                K(0.9f, P(NET, (6, 2.2f), (8, 1.2f), (9, 2.2f), (11, 1.2f), (12, 0.5f), (14, 1f), (15, 0.5f), (17, 1f))), K(1.05f, NET)),
            ["celebrate"] = Def("celebrate", 1.8f, true, Ev(("takeoff", 0.35f)),
                K(0, IDLE), K(0.25f, P(IDLE, (0, 0.2f), (2, 0.2f), (6, 0.2f), (8, 1.5f), (9, 0.2f), (11, 1.5f), (12, 0.5f), (14, 1f), (15, 0.5f), (17, 1f))),
                K(0.35f, P(IDLE, (6, 2f), (7, 0.4f), (8, 0.5f), (9, 2f), (10, 0.4f), (11, 0.5f), (12, 0.15f), (14, 0.3f), (15, 0.15f), (17, 0.3f))),
                K(0.6f, P(IDLE, (2, -0.1f), (6, 2.9f), (7, 0.5f), (8, 0.2f), (9, 2.9f), (10, 0.5f), (11, 0.2f), (12, 0.3f), (14, 0.6f), (15, 0.3f), (17, 0.6f))),
                K(0.85f, P(IDLE, (6, 2.6f), (7, 0.5f), (9, 2.6f), (10, 0.5f), (12, 0.4f), (14, 0.9f), (15, 0.4f), (17, 0.9f))),
                K(1.2f, P(IDLE, (2, 0.15f), (6, 0.3f), (8, 1.2f), (9, 1f), (10, 0.3f), (11, 2.2f))),
                K(1.5f, P(IDLE, (2, 0.1f), (6, 0.3f), (8, 1.2f), (9, 1.6f), (10, 0.3f), (11, 2f))), K(1.8f, IDLE)),
            ["dejected"] = Def("dejected", 2f, true, Ev(),
                K(0, IDLE), K(0.5f, P(IDLE, (0, 0.35f), (2, 0.5f), (6, 1f), (7, 0.2f), (8, 0.3f), (9, 1f), (10, 0.2f), (11, 0.3f), (12, 0.35f), (14, 0.6f), (15, 0.35f), (17, 0.6f))),
                K(1.5f, P(IDLE, (0, 0.35f), (2, 0.55f), (6, 1f), (7, 0.2f), (8, 0.3f), (9, 1f), (10, 0.2f), (11, 0.3f), (12, 0.35f), (14, 0.6f), (15, 0.35f), (17, 0.6f))), K(2f, IDLE)),
        };

        /// <summary>The pose of keys at time t, eased between neighbouring keys.</summary>
        internal static void Sample(Key[] keys, float t, float[] o)
        {
            // Keys must be non-empty and sorted by T. This finds the last key whose time is at or
            // before t, or key 0 when t is before every key.
            int i = 0;
            while (i < keys.Length - 1 && keys[i + 1].T <= t) i++;
            // Past the last key, b equals a and the last pose is held.
            var a = keys[i]; var b = i + 1 < keys.Length ? keys[i + 1] : a;
            // Two keys at the same time give u = 0 instead of dividing by zero. The clamp holds
            // the first pose for t before key 0.
            float u = b.T > a.T ? Mathf.Clamp01((t - a.T) / (b.T - a.T)) : 0f;
            // Smoothstep easing, which starts and ends with zero speed. For keys at 0 and 0.2 with
            // t = 0.05, u = 0.25 becomes 0.156.
            u = u * u * (3f - 2f * u);
            // Writes into o in place, which must have at least 20 entries, so a caller can reuse
            // one buffer.
            for (int j = 0; j < 20; j++) o[j] = a.P[j] + (b.P[j] - a.P[j]) * u;
        }

        /// <summary>
        /// Pose values are radians, while AngleAxis takes degrees.
        /// </summary>
        static Quaternion R(float a, Vector3 ax) => Quaternion.AngleAxis(a * Mathf.Rad2Deg, ax);
        /// <summary>
        /// The product is Rx·Ry·Rz, so applied to a vector the z rotation acts first.
        /// </summary>
        static Quaternion XYZ(float x, float y, float z) => R(x, Vector3.right) * R(y, Vector3.up) * R(z, Vector3.forward);

        /// <summary>
        /// A point of pose p on a body h metres tall, with Szkielet's rotations: x to the body's left,
        /// y above the lowest foot, z forward. which: 0 left palm, 1 right palm, 2 between the palms,
        /// 3 the forearm platform.
        /// </summary>
        internal static Vector3 Point(float[] p, float h, int which)
        {
            var dn = Vector3.down;
            var hips = XYZ(p[0], 0, p[1]);
            // low starts at 0, so the final shift can only raise the point, never lower it.
            float low = 0f;
            for (int s = 0; s < 2; s++)
            {
                // s = 0 is the left leg, with x sign +1 and hip values from index 12. s = 1 is the
                // right leg, mirrored, with values from 15.
                float sg = s == 0 ? 1f : -1f; int i = s == 0 ? 12 : 15;
                var th = hips * XYZ(-p[i], 0, sg * p[i + 1]);
                // Ankle position: the hip joint sits 0.05h to the side and 0.03h below the pelvis,
                // the thigh is 0.245h, and the shank is 0.246h after the knee bend about x. For h
                // = 1.9 and a straight leg, the ankle is about 0.99 m below the pelvis.
                var ankle = hips * new Vector3(sg * 0.05f, -0.03f, 0) * h + th * dn * (0.245f * h) + th * R(p[i + 2], Vector3.right) * dn * (0.246f * h);
                // The sole is taken 0.039h below the ankle.
                low = Mathf.Min(low, ankle.y - 0.039f * h);
            }
            float tb = p[2], ws = p[3];
            var sp2 = hips * R(tb, Vector3.right) * R(ws, Vector3.up);
            // Neck: four spine segments of 0.06h, 0.07h, 0.07h and 0.06h (0.26h in all). They take
            // 0, 40%, 75% and 100% of the torso bend and 0, 15%, 55% and 100% of the twist.
            var neck = hips * Vector3.up * (0.06f * h) + hips * R(0.4f * tb, Vector3.right) * R(0.15f * ws, Vector3.up) * Vector3.up * (0.07f * h)
                     + hips * R(0.75f * tb, Vector3.right) * R(0.55f * ws, Vector3.up) * Vector3.up * (0.07f * h) + sp2 * Vector3.up * (0.06f * h);
            Vector3 Arm(int s, bool palm)
            {
                float sg = s == 0 ? 1f : -1f; int i = s == 0 ? 6 : 9;
                // The shoulder lifts once flex passes 1.3 rad, at 0.3 per radian up to 0.42, plus
                // 0.12 per radian of abduction up to 1.2. ARMS_UP (flex 2.7, abduction 0.3) gives
                // 0.42 + 0.036 = 0.456.
                float lift = Mathf.Clamp((p[i] - 1.3f) * 0.3f, 0f, 0.42f) + Mathf.Clamp(p[i + 1], 0f, 1.2f) * 0.12f;
                // The shoulder also swings forward by a tenth of the flex, clamped to -0.1 to
                // 0.22.
                float pro = Mathf.Clamp(p[i] * 0.1f, -0.1f, 0.22f);
                var sh = neck + sp2 * R(sg * lift, Vector3.forward) * R(-sg * pro, Vector3.up) * new Vector3(sg * 0.1f * h, 0, 0);
                var arm = sp2 * XYZ(-p[i], 0, sg * p[i + 1]);
                var fore = arm * R(-p[i + 2], Vector3.right);
                // The upper arm is 0.186h from shoulder to elbow.
                var elbow = sh + arm * dn * (0.186f * h);
                // Without palm, the point is 0.1h down the forearm, the platform contact point.
                if (!palm) return elbow + fore * dn * (0.1f * h);
                // The palm is at the forearm end, 0.146h, plus a 0.05h hand bent by that side's
                // wrist value, index 18 or 19.
                return elbow + fore * dn * (0.146f * h) + fore * R(-p[18 + s], Vector3.right) * dn * (0.05f * h);
            }
            // Any which other than 0, 1 or 2 gives the forearm platform midpoint.
            var r = which == 0 ? Arm(0, true) : which == 1 ? Arm(1, true)
                  : which == 2 ? (Arm(0, true) + Arm(1, true)) * 0.5f : (Arm(0, false) + Arm(1, false)) * 0.5f;
            r.y -= low;
            return r;
        }
    }
}
