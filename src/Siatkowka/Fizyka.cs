/*
 * Models a ball in flight and answers questions about where it will be. BallState holds position,
 * velocity, spin and flutter values. Step advances a state by one time step, and Simulate chains
 * steps over a span. SolveLaunch searches for a launch velocity by repeated simulation, and the
 * Predict methods run a copy of a state forward until a condition holds. Both work on two static
 * scratch states, so the caller's state is not changed and no state is allocated per call.
 */
using System;
using UnityEngine;

namespace Siatkowka
{
    /// <summary>Stan piłki we współrzędnych Unity.</summary>
    public class BallState
    {
        public Vector3 p, v, spin;
        public float wobble, wobblePhase, age;

        public BallState CopyFrom(BallState o)
        {
            p = o.p; v = o.v; spin = o.spin;
            wobble = o.wobble; wobblePhase = o.wobblePhase; age = o.age;
            return this;
        }
    }

    /// <summary>
    /// Model lotu piłki: grawitacja, opór powietrza, efekt Magnusa i drgania flota.
    /// </summary>
    public static class BallPhysics
    {
        private static readonly BallState probe = new BallState(), pred = new BallState();

        private static Vector3 Acceleration(BallState st)
        {
            var v = st.v;
            var spin = st.spin;
            var sp = v.magnitude;
            // Drag is quadratic: drag·|v|·v grows with the square of the speed and points against
            // the motion.
            var a = new Vector3(0f, -PHYS.g, 0f) - PHYS.drag * sp * v;
            // spin: force = k * omega x v (Magnusa)
            a.x += PHYS.magnus * (spin.y * v.z - spin.z * v.y);
            a.y += PHYS.magnus * (spin.z * v.x - spin.x * v.z);
            a.z += PHYS.magnus * (spin.x * v.y - spin.y * v.x);
            // Flutter pushes sideways along (-v.z, v.x)/len, a unit vector perpendicular to the
            // horizontal velocity. It is skipped below horizontal speed 1 and reaches full
            // strength at 14, plus a separate vertical wobble.
            if (st.wobble > 0f)
            {
                var len = Cfg.Hypot(v.x, v.z);
                if (len > 1f)
                {
                    var amp = st.wobble * Math.Min(1f, len / 14f) * Mathf.Sin(st.age * 3.6f + st.wobblePhase) / len;
                    a.x += -v.z * amp;
                    a.z += v.x * amp;
                    a.y += st.wobble * 0.35f * Mathf.Sin(st.age * 5.1f + st.wobblePhase * 1.7f);
                }
            }
            return a;
        }

        public static void Step(BallState st, float dt)
        {
            var a = Acceleration(st);
            // Velocity is updated before position, so the position step uses the new velocity
            // (semi-implicit Euler).
            st.v += a * dt;
            st.p += st.v * dt;
            st.age += dt;
        }

        public static BallState Simulate(BallState st, float T, float h = PHYS.substep)
        {
            var t = 0f;
            while (t < T - 1e-6f)
            {
                // The last step is shortened so the total lands exactly on T: T 0.05 with h 0.02
                // gives steps of 0.02, 0.02 and 0.01. The 1e-6 tolerance stops a near-zero extra
                // step caused by float rounding.
                var step = Mathf.Min(h, T - t);
                Step(st, step);
                t += step;
            }
            return st;
        }

        /// <summary>
        /// Prędkość startowa, z którą piłka (z oporem i rotacją) dotrze z from do to w czasie T –
        /// poprawiana iteracyjnie o błąd trafienia.
        /// </summary>
        public static Vector3 SolveLaunch(Vector3 from, Vector3 to, float T, Vector3 spin)
        {
            // The starting guess ignores drag and spin: the straight-line average velocity, plus
            // the upward term g·T/2 that cancels gravity's drop of g·T²/2 over T.
            var v = (to - from) / T;
            v.y += 0.5f * PHYS.g * T;
            for (var it = 0; it < 14; it++)
            {
                probe.p = from; probe.v = v; probe.spin = spin; probe.wobble = 0f; probe.age = 0f;
                Simulate(probe, T);
                var err = to - probe.p;
                if (err.sqrMagnitude < 0.00001f) break;
                // Adding err/T moves the endpoint by roughly err. The loop ends after 14 passes or
                // once the miss is under about 0.0032, whose square is 1e-5.
                v += err / T;
            }
            return v;
        }

        /// <summary>Pierwszy stan lotu spełniający warunek test w czasie do maxT; null, gdy go nie ma.</summary>
        public static Prediction? Predict(BallState st, float maxT, Func<BallState, float, bool> test, float dt = 1f / 120f)
        {
            // The test runs after each step, so the earliest reported t is dt. A hit in the final
            // step can report t up to dt past maxT.
            pred.CopyFrom(st);
            var t = 0f;
            while (t < maxT)
            {
                Step(pred, dt);
                t += dt;
                if (test(pred, t)) return new Prediction { t = t, p = pred.p, v = pred.v };
            }
            return null;
        }

        public static Prediction? PredictLanding(BallState st) =>
            Predict(st, 7f, (s, t) => s.p.y <= PHYS.ballR);

        public static Prediction? PredictDescent(BallState st, float h, float side) =>
            Predict(st, 7f, (s, t) => (s.v.y < 0f && s.p.y <= h && s.p.x * side > 0f) || s.p.y <= PHYS.ballR);

        /// <summary>Stan piłki za zadany czas T.</summary>
        public static Prediction? PredictAt(BallState st, float T) =>
            Predict(st, T + 0.02f, (s, t) => t >= T - 1e-6f);
    }
}
