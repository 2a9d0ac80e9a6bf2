/*
 * Builds a jointed figure out of primitives and moves it on its own half of the court. Athletes
 * must come from Create, because Build there makes the limb transforms that Tick and Animate drive
 * every frame. Each Tick reads MoveCmd and steers Velocity toward it. It then moves and clamps
 * Pos, runs the jump with the ball's gravity, and turns the figure toward LookAt or the net.
 * Animate ends the tick by easing the limb angles toward the current Pose. Place and Jump reset or
 * start motion between ticks, and SetPose picks the arm shape and how long it lasts.
 */
using UnityEngine;

namespace SiatkowkaDemo
{
    /// <summary>
    /// Zawodnik: paczka sygnałów wejściowych (sterowanie tworzy je z klawiszy, AI z myślenia),
    /// fizyka sterowana, prosta poza kończyn oraz wybór animacji odpowiadającej zagraniu.
    /// </summary>
    public class Athlete : MonoBehaviour
    {
        /// <summary>
        /// Apex height is v²/2g = 3.9²/(2·9.81) ≈ 0.78 m, and a whole jump lasts 2·3.9/9.81 ≈ 0.8
        /// s.
        /// </summary>
        public const float JumpSpeed = 3.9f;                 // ~0,8 m skoku

        public int Team;                                     // 0 = nasi, 1 = przeciwnicy
        public int Index;
        public bool Human;
        public string DisplayName;

        // --- sygnały wejściowe (piszą je sterowanie lub AI) ---
        public Vector2 MoveCmd;                              // kierunek w płaszczyźnie boiska, zakres 0..1
        /// <summary>
        /// Create overwrites this with 5.4 for the human and 4.7 for AI players.
        /// </summary>
        public float MaxSpeed = 5f;

        // --- fizyka ---
        public Vector3 Velocity;
        /// <summary>
        /// Jump height is kept apart from Pos, which Tick always holds at y = 0; only the body
        /// child is raised by it.
        /// </summary>
        public float JumpY;
        public float JumpV;
        /// <summary>
        /// Jump clears this, and nothing in this class sets it.
        /// </summary>
        public bool UsedJumpHit;

        // --- pozycja domowa i myślenie AI ---
        public Vector3 Home;
        public float ReactUntil;
        public Vector3 LookAt;
        public bool HasLookAt;

        /// <summary>
        /// Team 0 gives SideSign -1, so it plays on the negative-z half and Forward is (0,0,1),
        /// toward the net at z = 0; team 1 is mirrored.
        /// </summary>
        public int SideSign => Court.Side(Team);
        public Vector3 Forward => new Vector3(0f, 0f, -SideSign);
        /// <summary>
        /// A started jump counts as airborne from its positive JumpV even before JumpY grows.
        /// </summary>
        public bool Airborne => JumpY > 0f || JumpV > 0f;

        /// <summary>Punkt na wyciągniętej ręce – tam musi trafić piłka przy odbiorze.</summary>
        public Vector3 HandTop => Pos + Vector3.up * (JumpY + ShoulderY + ArmLen + 0.05f)
                                      + transform.forward * 0.2f;

        /// <summary>
        /// This is the root position on the floor and leaves out JumpY.
        /// </summary>
        public Vector3 Pos { get => transform.position; set => transform.position = value; }

        // --- animacja kończyn i tułowia ---
        const float HipY = 0.95f, ShoulderY = 1.52f, ArmLen = 0.8f;
        Transform body, torso, armL, armR, legL, legR, marker;
        float runPhase, poseTime, poseDur;
        float armLAng, armRAng, armSpread, legLAng, legRAng, lean;
        /// <summary>
        /// When Animate finds a timed pose has run past poseDur, it drops back to Ready.
        /// </summary>
        Pose pose;

        public static Athlete Create(Transform parent, int team, int index, bool human,
                                     string name, Color shirt, Color shorts)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var a = go.AddComponent<Athlete>();
            a.Team = team;
            a.Index = index;
            a.Human = human;
            a.DisplayName = name;
            a.MaxSpeed = human ? 5.4f : 4.7f;
            a.Build(shirt, shorts);
            // The initial facing is toward the net.
            go.transform.rotation = Quaternion.LookRotation(a.Forward);
            return a;
        }

        public void Place(Vector3 pos)
        {
            Pos = pos;
            Velocity = Vector3.zero;
            JumpY = JumpV = 0f;
            transform.rotation = Quaternion.LookRotation(Forward);
            // Duration 0 means Ready is held with no timeout.
            SetPose(Pose.Ready, 0f);
        }

        /// <summary>Skok blokujący. Zwraca false, gdy zawodnik jest już w powietrzu.</summary>
        public bool Jump()
        {
            if (Airborne) return false;
            JumpV = JumpSpeed;
            // The tiny height starts the body strictly above the floor, so the first Tick's
            // landing check (JumpY <= 0) cannot end the jump at once.
            JumpY = 0.0001f;
            UsedJumpHit = false;
            return true;
        }

        /// <summary>
        /// A positive duration makes the pose revert to Ready once that many seconds have passed. A
        /// duration of 0 or less keeps it until the next SetPose.
        /// </summary>
        public void SetPose(Pose p, float duration)
        {
            pose = p;
            poseTime = 0f;
            poseDur = duration;
        }

        public void Tick(float dt)
        {
            // Clamping keeps diagonal input from going faster than MaxSpeed.
            var cmd = Vector2.ClampMagnitude(MoveCmd, 1f);
            var wanted = new Vector3(cmd.x, 0f, cmd.y) * MaxSpeed;
            // Acceleration is 26 m/s² on the ground but only 3 in the air, so a jump keeps most of
            // its run-up. From rest to 5 m/s on the ground takes about 0.19 s.
            Velocity = Vector3.MoveTowards(Velocity, wanted, (Airborne ? 3f : 26f) * dt);

            var p = Pos + Velocity * dt;
            p.x = Mathf.Clamp(p.x, -8f, 8f);
            // Each team stays on its own side, 0.35 m back from the net plane at z = 0, and up to
            // 14 m deep.
            p.z = SideSign < 0 ? Mathf.Clamp(p.z, -14f, -0.35f)
                               : Mathf.Clamp(p.z, 0.35f, 14f);
            p.y = 0f;
            Pos = p;

            if (Airborne)
            {
                JumpV -= Ball.Gravity * dt;
                JumpY += JumpV * dt;
                // On landing both values are zeroed, so Airborne becomes false and a new Jump is
                // allowed.
                if (JumpY <= 0f) { JumpY = JumpV = 0f; }
            }

            var faceDir = Forward;
            if (HasLookAt)
            {
                faceDir = LookAt - Pos;
                faceDir.y = 0f;
                // faceDir may be zero here; the sqrMagnitude test below skips turning then.
                if (Vector3.Dot(faceDir.normalized, Forward) < -0.2f) faceDir = Forward;       // na siatkę cofa się przodem
            }
            if (faceDir.sqrMagnitude > 0.001f)
            {
                // The blend 1 − e^(−10·dt) turns at the same speed whatever the frame rate; at 60
                // fps it covers about 15% of the remaining angle each frame.
                transform.rotation = Quaternion.Slerp(
                    transform.rotation, Quaternion.LookRotation(faceDir.normalized),
                    1f - Mathf.Exp(-10f * dt));
            }

            Animate(dt);
        }

        void Animate(float dt)
        {
            var speed = new Vector2(Velocity.x, Velocity.z).magnitude;
            // Running amount reaches 1 at 4.5 m/s and is 0 in the air, so the legs stop swinging
            // during a jump.
            var movingAmt = Airborne ? 0f : Mathf.Clamp01(speed / 4.5f);
            runPhase += dt * (4f + speed * 2.2f);
            var swing = Mathf.Sin(runPhase) * 40f * movingAmt;

            poseTime += dt;
            // This runs before the switch below, so an expired pose already shows as Ready in this
            // frame.
            if (pose != Pose.Ready && poseDur > 0f && poseTime > poseDur) { pose = Pose.Ready; }

            // When no case below matches, as for Ready, the arms counter-swing with the legs and
            // lean grows with speed up to 12°.
            float aL = swing * 0.8f, aR = -swing * 0.8f;
            float spread = 8f, lean = movingAmt * 12f;
            switch (pose)
            {
                case Pose.Bump:     aL = aR = -55f; spread = 3f; lean = 28f; break;
                case Pose.Overhead: aL = aR = -165f; spread = 18f; break;
                case Pose.SpikePrep: aL = -160f; aR = -210f; spread = 12f; break;
                case Pose.SpikeHit:  aL = -60f; aR = -40f; spread = 10f; lean = 22f; break;
                case Pose.Serve:    aL = -150f; aR = -200f; spread = 10f; break;
                case Pose.Block:    aL = aR = -178f; spread = 9f; break;
                case Pose.Celebrate: aL = aR = -170f; spread = 35f; break;
            }
            // In the air the legs are held at fixed angles instead of swinging.
            float yL = Airborne ? -25f : -swing;
            float yR = Airborne ? -8f : swing;

            // All joints ease toward their targets with the same frame-rate independent factor,
            // about 0.26 per frame at 60 fps, so a pose change blends over a few frames rather
            // than snapping.
            float k = 1f - Mathf.Exp(-18f * dt);
            armLAng = Mathf.Lerp(armLAng, aL, k);
            armRAng = Mathf.Lerp(armRAng, aR, k);
            armSpread = Mathf.Lerp(armSpread, spread, k);
            legLAng = Mathf.Lerp(legLAng, yL, k);
            legRAng = Mathf.Lerp(legRAng, yR, k);
            // The local lean is this frame's target, and the field holds the smoothed value.
            this.lean = Mathf.Lerp(this.lean, lean, k);

            armL.localRotation = Quaternion.Euler(armLAng, 0f, -armSpread);
            armR.localRotation = Quaternion.Euler(armRAng, 0f, armSpread);
            legL.localRotation = Quaternion.Euler(legLAng, 0f, 0f);
            legR.localRotation = Quaternion.Euler(legRAng, 0f, 0f);
            torso.localRotation = Quaternion.Euler(this.lean, 0f, 0f);
            float bob = Mathf.Abs(Mathf.Sin(runPhase)) * 0.05f * movingAmt;
            float dip = pose == Pose.Bump ? 0.08f : 0f;                        // podpórka – ugięcie kolan
            // JumpY lifts only the visual body, which keeps Pos on the floor for movement and
            // clamping.
            body.localPosition = new Vector3(0f, JumpY + bob - dip, 0f);

            // Only human athletes get a marker, from Build.
            if (marker != null)
            {
                marker.localPosition = new Vector3(0f, 2.3f + Mathf.Sin(Time.time * 4f) * 0.05f, 0f);
                marker.localRotation = Quaternion.Euler(0f, Time.time * 180f, 0f) * Quaternion.Euler(45f, 0f, 45f);
            }
        }

        /// <summary>
        /// Every shape is parented under body, so moving body in Animate carries the whole figure
        /// up during a jump.
        /// </summary>
        void Build(Color shirtColor, Color shortsColor)
        {
            var skin = Court.Mat(new Color(0.86f, 0.66f, 0.52f));
            var shirt = Court.Mat(shirtColor, 0.25f);
            var pants = Court.Mat(shortsColor, 0.25f);
            var sneaker = Court.Mat(new Color(0.95f, 0.95f, 0.97f), 0.4f);
            var hair = Court.Mat(new Color(0.12f, 0.08f, 0.06f));

            body = new GameObject("Ciało").transform;
            body.SetParent(transform, false);

            float legLen = 0.91f;
            legL = Limb("Noga L", body, new Vector3(-0.12f, HipY, 0f), legLen, 0.17f, skin);
            legR = Limb("Noga P", body, new Vector3(0.12f, HipY, 0f), legLen, 0.17f, skin);
            foreach (var leg in new[] { legL, legR })
            {
                Court.Shape(PrimitiveType.Cylinder, "Spodenki", leg,
                    new Vector3(0f, -0.14f, 0f), new Vector3(0.21f, 0.17f, 0.21f), pants);
                Court.Shape(PrimitiveType.Cube, "But", leg,
                    new Vector3(0f, -legLen, 0.05f), new Vector3(0.13f, 0.09f, 0.28f), sneaker);
            }

            torso = new GameObject("Tułów").transform;
            torso.SetParent(body, false);
            torso.localPosition = new Vector3(0f, HipY, 0f);
            Court.Shape(PrimitiveType.Cube, "Biodra", torso,
                new Vector3(0f, 0.03f, 0f), new Vector3(0.38f, 0.2f, 0.24f), pants);
            Court.Shape(PrimitiveType.Cube, "Koszulka", torso,
                new Vector3(0f, 0.33f, 0f), new Vector3(0.44f, 0.5f, 0.25f), shirt);
            Court.Shape(PrimitiveType.Cylinder, "Szyja", torso,
                new Vector3(0f, 0.64f, 0f), new Vector3(0.1f, 0.06f, 0.1f), skin);
            var head = Court.Shape(PrimitiveType.Sphere, "Głowa", torso,
                new Vector3(0f, 0.8f, 0f), new Vector3(0.22f, 0.25f, 0.23f), skin).transform;
            Court.Shape(PrimitiveType.Sphere, "Włosy", head,
                new Vector3(0f, 0.18f, -0.06f), new Vector3(1.04f, 0.75f, 1f), hair);

            armL = Limb("Ręka L", torso, new Vector3(-0.28f, 0.57f, 0f), ArmLen, 0.11f, skin);
            armR = Limb("Ręka P", torso, new Vector3(0.28f, 0.57f, 0f), ArmLen, 0.11f, skin);
            foreach (var arm in new[] { armL, armR })
            {
                Court.Shape(PrimitiveType.Cylinder, "Rękaw", arm,
                    new Vector3(0f, -0.09f, 0f), new Vector3(0.15f, 0.12f, 0.15f), shirt);
            }

            if (Human)
            {
                marker = Court.Shape(PrimitiveType.Cube, "Znacznik gracza", body,
                    new Vector3(0f, 2.3f, 0f), Vector3.one * 0.16f,
                    Court.Mat(new Color(1f, 0.85f, 0.2f), 0.2f)).transform;
            }
        }

        /// <summary>
        /// The returned transform is the joint. The cylinder hangs below it and Unity's cylinder is
        /// 2 units tall, so a y scale of length/2 gives exactly length, and rotating the pivot
        /// swings the limb about hip or shoulder.
        /// </summary>
        static Transform Limb(string name, Transform parent, Vector3 pivot, float length, float thick, Material mat)
        {
            var pivotTr = new GameObject(name).transform;
            pivotTr.SetParent(parent, false);
            pivotTr.localPosition = pivot;
            Court.Shape(PrimitiveType.Cylinder, name, pivotTr,
                new Vector3(0f, -length * 0.5f, 0f), new Vector3(thick, length * 0.5f, thick), mat);
            return pivotTr;
        }
    }
}
