using System;
using UnityEngine;

namespace SiatkowkaDemo
{
    /// <summary>
    /// Piłka z własną fizyką: lot pod wpływem grawitacji oraz odbicia od siatki i podłoża według własnych reguł.
    /// </summary>
    public class Ball : MonoBehaviour
    {
        public const float Radius = 0.105f;
        public const float Gravity = 9.81f;
        static readonly Vector3 G = new Vector3(0f, -Gravity, 0f);

        public Vector3 Velocity;
        public bool Flying;

        /// <summary>
        /// Piłka w grze – tylko jej upadek na podłoże zgłaszany jest przez <see cref="Landed"/>.
        /// </summary>
        public bool Live;
        public Func<Vector3, bool> CrossingNet;            // true = przejście nad siatką obsłużone, krok przerwany
        public event Action<Vector3> Landed;
        public event Action NetHit;                        // piłka trafiła w siatkę

        Transform visual, shadow;
        Vector3 spinAxis = Vector3.right;
        float spinSpeed;

        public Vector3 Pos { get => transform.position; set => transform.position = value; }

        public static Ball Create(Transform parent)
        {
            var go = new GameObject("Piłka");
            go.transform.SetParent(parent, false);
            var ball = go.AddComponent<Ball>();
            ball.visual = Court.Shape(PrimitiveType.Sphere, "Kula", go.transform, Vector3.zero,
                Vector3.one * 0.21f, Court.Mat(new Color(0.97f, 0.97f, 0.93f), 0.5f)).transform;
            Court.Shape(PrimitiveType.Sphere, "Pas", ball.visual, Vector3.zero,
                new Vector3(1.02f, 0.3f, 1.02f), Court.Mat(new Color(0.10f, 0.3f, 0.8f), 0.5f));
            Court.Shape(PrimitiveType.Sphere, "Pas", ball.visual, Vector3.zero,
                new Vector3(1.02f, 0.3f, 1.02f), Court.Mat(new Color(1f, 0.8f, 0.1f), 0.5f))
                .transform.localRotation = Quaternion.Euler(0f, 0f, 90f);

            ball.shadow = Court.Shape(PrimitiveType.Cylinder, "Cień piłki", parent, Vector3.zero,
                new Vector3(0.2f, 0.001f, 0.2f), Court.Mat(new Color(0.05f, 0.05f, 0.07f),
                0.2f)).transform;
            return ball;
        }

        /// <summary>Piłka w ręce rozgrywającego – bez grawitacji, ale jeszcze nie w grze.</summary>
        public void Hold(Vector3 at)
        {
            Flying = false;
            Live = false;
            Velocity = Vector3.zero;
            Pos = at;
            UpdateShadow();
        }

        /// <summary>Nada piłce prędkość i włącza fizykę.</summary>
        /// <param name="live">Czy piłka jest w grze, tzn. czy jej upadek ma zostać zgłoszony.</param>
        public void Launch(Vector3 v, bool live = true)
        {
            Velocity = v;
            Flying = true;
            Live = live;
            var axis = Vector3.Cross(Vector3.up, v);
            spinAxis = axis.sqrMagnitude > 0.001f ? axis.normalized : Vector3.right;
            spinSpeed = v.magnitude * 36f;
        }

        public void Step(float dt)
        {
            if (Flying)
            {
                var quarter = dt / 4f;
                // Four substeps limit tunnelling through the net plane; the loop stops early once
                // the ball comes to rest.
                for (var i = 0; i < 4 && Flying; i++) { SubStep(quarter); }
                visual.Rotate(spinAxis, spinSpeed * dt, Space.World);
            }
            UpdateShadow();
        }

        void SubStep(float h)
        {
            var prev = Pos;
            Velocity.y -= Gravity * h;
            var next = prev + Velocity * h;

            // A change of sign in z means the ball crossed the net plane during this substep.
            if ((prev.z < 0f) != (next.z < 0f))
            {
                // Fraction of the substep at which z reaches zero, used to interpolate the
                // crossing point.
                var f = prev.z / (prev.z - next.z);
                var hit = Vector3.Lerp(prev, next, f);
                // The crossing hook runs only for a live ball, and if it returns true the net and
                // floor checks are skipped for this substep.
                if (Live && CrossingNet != null && CrossingNet(hit)) { return; }
                // The net band spans 1 m below the top tape, widened by the ball radius above and
                // below.
                if (Mathf.Abs(hit.x) < Court.NetHalfWidth && hit.y < Court.NetHeight + Radius
                                                         && hit.y > Court.NetHeight - 1f - Radius)
                {
                    // The ball is put back on the side it came from, just clear of the net plane,
                    // so the next substep does not cross again.
                    Pos = new Vector3(hit.x, hit.y, (prev.z < 0f ? -1f : 1f) * (Radius + 0.01f));
                    // The ball loses half of its sideways and downward speed and bounces back at
                    // 20% of its depth speed; upward speed is removed.
                    Velocity = new Vector3(Velocity.x * 0.5f, Mathf.Min(Velocity.y, 0f) * 0.5f, -Velocity.z * 0.2f);
                    NetHit?.Invoke();
                    return;
                }
            }

            if (next.y <= Radius)
            {
                next.y = Radius;
                Pos = next;
                // Only the first floor contact of a live ball raises Landed, because Live is
                // cleared here.
                var wasLive = Live;                        // odbitej od podłoża nie da się zbić
                Live = false;
                Velocity = new Vector3(Velocity.x * 0.65f, -Velocity.y * 0.5f, Velocity.z * 0.65f);
                // Small bounces are cut off; once rolling speed falls below 0.2 m/s the ball stops
                // flying.
                if (Velocity.y < 0.5f)
                {
                    Velocity.y = 0f;
                    if (new Vector2(Velocity.x, Velocity.z).sqrMagnitude < 0.04f) { Flying = false; }
                }
                if (wasLive) { Landed?.Invoke(next); }
            }
            else
            {
                Pos = next;
            }
        }

        void UpdateShadow()
        {
            var p = Pos;
            shadow.position = new Vector3(p.x, 0.009f, p.z);
            // The shadow shrinks from 0.22 at the floor to 0.1 at 8 m; above 8 m Lerp keeps it at
            // 0.1.
            var s = Mathf.Lerp(0.22f, 0.1f, p.y / 8f);
            shadow.localScale = new Vector3(s, 0.001f, s);
        }

        // --- geometria trajektorii (używana też przez zawodników) ---

        public static Vector3 PositionAt(Vector3 p, Vector3 v, float t)
        {
            return p + v * t + 0.5f * t * t * G;
        }

        /// <summary>Najpóźniejszy moment, w którym piłka będzie na podanej wysokości (sekundy). Brak → -1.</summary>
        public static float TimeToHeight(Vector3 p, Vector3 v, float h)
        {
            var disc = v.y * v.y - 2f * Gravity * (h - p.y);
            if (disc < 0f) { return -1f; }
            // Choosing the + root gives the descending pass; the result can be negative if the
            // height was passed already.
            return (v.y + Mathf.Sqrt(disc)) / Gravity;
        }

        /// <summary>
        /// Prędkość lotu od <paramref name="from"/> do <paramref name="to"/> przez zadany szczyt.
        /// </summary>
        public static Vector3 VelocityViaApex(Vector3 from, Vector3 to, float apexY)
        {
            // The apex is raised to at least 5 cm above both ends, so both square roots stay real.
            apexY = Mathf.Max(apexY, Mathf.Max(from.y, to.y) + 0.05f);
            var up = Mathf.Sqrt(2f * Gravity * (apexY - from.y));
            // Rise time up/g plus fall time from the apex down to the target; horizontal speed is
            // spread over their sum.
            var total = up / Gravity + Mathf.Sqrt(2f * (apexY - to.y) / Gravity);
            var horiz = to - from;
            horiz.y = 0f;
            var v = horiz / total;
            v.y = up;
            return v;
        }

        /// <summary>
        /// Prędkość, z którą piłka doleci od <paramref name="from"/> do <paramref name="to"/> dokładnie w czasie <paramref name="t"/>.
        /// </summary>
        public static Vector3 VelocityInTime(Vector3 from, Vector3 to, float t)
        {
            // Solving p + v·t + ½·G·t² = to for v; t must be above zero.
            return (to - from) / t - 0.5f * t * G;
        }

        /// <summary>Najkrótszy czas lotu z przedziału, przy którym piłka mija siatkę z zapasem; gdy żaden nie wystarcza – tMax.</summary>
        public static Vector3 VelocityClearingNet(Vector3 from, Vector3 to, float tMin, float tMax, float margin)
        {
            // Candidate flight times are tried every 0.03 s from shortest to longest, so the
            // flattest trajectory that clears the net wins.
            for (var t = tMin; t <= tMax; t += 0.03f)
            {
                var v = VelocityInTime(from, to, t);
                if (ClearsNet(from, v, margin)) { return v; }
            }
            return VelocityInTime(from, to, tMax);
        }

        static bool ClearsNet(Vector3 p, Vector3 v, float margin)
        {
            // Shots with almost no depth speed, or moving away from the net, count as clearing it.
            if (Mathf.Abs(v.z) < 0.01f) { return true; }
            var tc = -p.z / v.z;
            if (tc <= 0f) { return true; }
            var y = p.y + v.y * tc - Gravity * 0.5f * tc * tc;
            return y > Court.NetHeight + Radius + margin;
        }
    }
}
