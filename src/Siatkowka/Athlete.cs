/*
 * Simulates, poses and draws one court player each frame. Update is the driver: with no action it
 * steers toward target; with one, it advances the action's clock and moves the player along warps.
 * It then fires the action's timed events, and a takeoff starts a ballistic jump. After that it
 * turns toward a face point, eases a 20-value pose and pushes pose, face weights and fatigue to
 * the visual body, which is placed by mocap or plainly. Contact points are measured once per clip
 * by posing the body at the origin, then cached; StandFor inverts that to place the feet. The
 * replay and network paths write pose and place directly and skip the simulation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Siatkowka
{
    /// <summary>
    /// One player on the court: identity, body-derived abilities, steering, the running action
    /// (time, warps, jump, events), the pose and the body placed in the scene. Game coordinates
    /// (three.js): y up, Forward = (sin yaw, 0, cos yaw), the body's left = (fwd.z, 0, -fwd.x).
    /// </summary>
    public class Athlete
    {
        public TeamCfg team;
        public int teamIndex;
        public Player player;
        public float side;
        public string role, name;
        public int number;
        public Stats stats;

        // body: scale to a 1.90 m player, standing block reach, speeds, power, reactions, jumps
        public readonly float k, reach, RunSpeed, SprintSpeed, powerK, reactK, spikeJumpH, blockJumpH;
        /// <summary>
        /// p.height divided by 100; k compares it with 1.9, so a 2.0 value gives k ≈ 1.053 and
        /// scales reach by that.
        /// </summary>
        readonly float h;

        public Vector3 pos, target, vel;
        /// <summary>
        /// speedMax starts at RunSpeed and caps Steer's speed; fatigue grows at each jump takeoff
        /// and stays within 1.
        /// </summary>
        public float yaw, feetY, lookYaw, lookPitch, speedMax, fatigue;
        public bool airborne, controlled, inactive, manualHold, holdingBall, hideRing;
        public string stance = "idle";
        /// <summary>
        /// When 0 to 3, forces that face weight to 1 and overrides the action-driven weights in
        /// Update.
        /// </summary>
        public int minaTest = -1;
        /// <summary>
        /// The pose actually shown; Pose eases it toward the wanted pose every frame, starting from
        /// idle.
        /// </summary>
        public float[] cur = Pozy.New(Pozy.IDLE);
        public ActiveAction action;
        public Reakcja react;
        public readonly Postac vis;
        public readonly Ruchy mocap;

        public bool busy => action != null;
        public Vector3 Forward => new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
        public string CurrentHands
        {
            get
            {
                var n = action?.name;
                // The hand shape comes from the action name: set, celebrate, no action or dejected
                // each have their own, and every other action uses the open hand.
                return n == "set" ? "wystawa" : n == "celebrate" ? "piesc" : n == null || n == "dejected" ? "relaks" : "otwarta";
            }
        }

        Vector3? facePoint;
        bool faceBall;
        /// <summary>
        /// v0 is the takeoff speed, airT the time since takeoff, phase the running-cycle angle, and
        /// split the split-step time left.
        /// </summary>
        float v0, airT, phase, split;
        /// <summary>
        /// want is the target pose, act the sampled keyframes, and mina the four face weights.
        /// </summary>
        readonly float[] want = new float[20], act = new float[20], mina = new float[4];
        readonly Dictionary<string, Vector3> contactCache = new Dictionary<string, Vector3>();

        public Athlete(TeamCfg cfg, int teamIndex, Player p, Transform parent = null)
        {
            team = cfg; this.teamIndex = teamIndex; player = p; side = cfg.side;
            role = p.role; name = p.name; number = p.number; stats = p.stats;
            h = p.height / 100f;
            k = h / 1.9f;
            reach = ATHLETE.reach * k;
            // Stats in 0..99 map run to 0.9..1.1 and jump to 0.82..1.06; for example, spd 99 gives
            // 1.1 times the base speeds.
            float run = 0.9f + stats.spd / 99f * 0.2f, jump = 0.82f + stats.jmp / 99f * 0.24f;
            RunSpeed = ATHLETE.runSpeed * run;
            SprintSpeed = ATHLETE.sprintSpeed * run;
            // A role missing from ROLE_K uses factor 1.
            powerK = (Cfg.ROLE_K.TryGetValue(role, out var rk) ? rk : 1f) * (0.9f + stats.pow / 99f * 0.2f);
            reactK = 0.85f + stats.rea / 99f * 0.3f;
            spikeJumpH = ATHLETE.spikeJump * jump;
            blockJumpH = ATHLETE.blockJump * jump;
            speedMax = RunSpeed;

            var kit = new Barwy { Shirt = cfg.shirt, Trim = cfg.trim, Shorts = cfg.shorts, Number = cfg.number, Shoe = cfg.shoe };
            vis = Postac.Create(p.look == 1 || (p.look < 0 && cfg.code == "BRA") ? "BRA_9" : "POL_16", kit, parent);
            // Without a body, mocap stays null too, and every drawing method checks vis before
            // touching it.
            if (vis == null) return;
            vis.SetHeight(h);
            int seed = 0;
            // A rolling hash of the id, so the same id always gets the same look.
            foreach (char c in p.id) seed = seed * 31 + c;
            vis.SetLook(seed, cfg.code);
            vis.SetNumber(p.number, cfg.number);
            Ruchy.Measure(vis);
            mocap = new Ruchy(vis);
            // Mocap is kept only when it reports itself active; otherwise Update uses plain
            // placement.
            if (!mocap.Active) mocap = null;
        }

        public void Play(string name, ActionOpts opts)
        {
            opts = opts ?? new ActionOpts();
            var def = Pozy.Actions[name];
            // Replaces any running action, and its remaining events never fire; resetting split
            // cancels a pending split step.
            action = new ActiveAction { name = name, def = def, keys = def.KeysFor(false), t = 0f, opts = opts, warps = opts.warp };
            split = 0f;
        }

        public void Teleport(float x, float z, float yaw)
        {
            // Setting target to the new spot keeps Steer from pulling the player back to an old
            // target.
            pos = target = new Vector3(x, 0f, z);
            vel = Vector3.zero;
            this.yaw = yaw;
            feetY = 0f; airborne = false;
        }

        public void SetVisible(bool v) { if (vis != null) vis.Go.SetActive(v); }
        public void SetFacePoint(Vector3 p) { facePoint = p; faceBall = false; }
        public void SetFacePointBall() { faceBall = true; }
        public void ClearFacePoint() { facePoint = null; faceBall = false; }
        // a short dip in the knees before a dig; the athlete stays free to move
        public void SplitStep() { split = 0.3f; }

        public void Dispose()
        {
            mocap?.Dispose();
            if (vis != null) UnityEngine.Object.Destroy(vis.Go);
        }

        public void Update(float dt, Vector3 lookAt)
        {
            var was = pos;
            var a = action;
            // Only an idle player steers; during an action, pos changes only through warps.
            if (a == null) Steer(dt);
            else
            {
                // action time: sped up until speedUntil, stopped at a hold until it is released
                float t0 = a.t, t1 = a.t + dt * (a.t < a.opts.speedUntil ? a.opts.speed : 1f);
                var hd = a.opts.hold;
                // Max with t0 keeps the clock from running backward when it is already past the
                // hold point.
                if (hd != null && !hd.released && t1 > hd.at) t1 = Mathf.Max(t0, hd.at);
                a.t = t1;
                if (a.warps != null) foreach (var w in a.warps) Warp(w, t0, t1);
                // During an action, velocity is derived from warp movement, so Face, Pose and
                // mocap still see motion.
                if (dt > 0f) vel = (pos - was) / dt;
            }
            // Runs before the events so that a takeoff in this frame does its own partial flight
            // instead of being advanced twice.
            if (airborne) Fly(airT + dt);
            if (a != null)
            {
                // Events are taken in time order, and the fired set lets each fire once; a long
                // step can fire several in one frame.
                foreach (var e in a.def.Ev.OrderBy(x => x.Value))
                {
                    if (a.t < e.Value || !a.fired.Add(e.Key)) continue;
                    if (e.Key == "takeoff")
                    {
                        float j = a.opts.jump ?? 0f;
                        if (j > 0f)
                        {
                            // v0 = sqrt(2·g·j) makes the peak feet height exactly j.
                            v0 = Mathf.Sqrt(2f * PHYS.g * j);
                            airborne = true;
                            // Uses the time since the event, capped at dt, so a takeoff crossed
                            // mid-step starts partway up rather than overshooting.
                            Fly(Mathf.Min(a.t - e.Value, dt));
                            // sta 99 adds 0.003 per jump and sta 0 adds 0.009.
                            fatigue = Mathf.Min(1f, fatigue + 0.006f * (1.5f - stats.sta / 99f));
                        }
                        a.opts.onTakeoff?.Invoke(this);
                    }
                    else if (e.Key == "toss") a.opts.onToss?.Invoke(this);
                    else if (e.Key == "contact") a.opts.onContact?.Invoke(this);
                    // A callback may start a new action through Play; the old action's remaining
                    // events are then dropped.
                    if (action != a) break;
                }
                // The action ends only if no callback replaced it.
                if (action == a && a.t >= a.def.Dur) action = null;
            }
            Face(dt, lookAt);
            Pose(dt);
            if (vis == null) return;
            bool noLook = action != null && action.def.NoLook;
            vis.S.Apply(cur, airborne, noLook ? 0f : lookPitch, noLook ? 0f : lookYaw, CurrentHands);
            // Weights are rebuilt every frame: index 0 for celebrate, 3 for dejected, and 2 at 0.8
            // for spikes, jump serves and blocks.
            Array.Clear(mina, 0, 4);
            var n = action?.name;
            if (minaTest >= 0) mina[minaTest] = 1f;
            else if (n == "celebrate") mina[0] = 1f;
            else if (n == "dejected") mina[3] = 1f;
            else if (n == "spike" || n == "spikeQuick" || n == "serveJump" || n == "block") mina[2] = 0.8f;
            vis.SetMina(mina);
            vis.SetPot(fatigue);
            if (mocap != null && Ruchy.On)
            {
                mocap.Update(action, pos, Forward, vel, stance, dt, lookPitch, lookYaw, noLook);
                vis.PlaceMocap(pos, yaw, feetY);
            }
            else vis.Place(pos, yaw, feetY);
        }

        // run toward target, braking to stop on it
        void Steer(float dt)
        {
            var d = target - pos; d.y = 0f;
            float dist = d.magnitude;
            // Speed is capped at sqrt(2·accel·dist), the speed from which braking at accel stops
            // exactly on target; within 1 cm the wanted velocity is zero.
            var wantV = dist > 0.01f ? d * (Mathf.Min(speedMax, Mathf.Sqrt(2f * ATHLETE.accel * dist)) / dist) : Vector3.zero;
            // Velocity changes by at most accel·dt per frame, both speeding up and braking.
            vel = Vector3.MoveTowards(vel, wantV, ATHLETE.accel * dt);
            pos += vel * dt;
        }

        // moves pos along a warp that overlaps the action time step (t0, t1]
        void Warp(Warp w, float t0, float t1)
        {
            // Skips warps whose window does not overlap this step.
            if (t1 < w.t0 || t0 > w.t1) return;
            // The start point is captured on the first overlapping step, so later steps
            // interpolate from a fixed origin.
            if (w.from == null) w.from = pos;
            var from = w.from.Value; var to = w.to - from; to.y = 0f;
            // A negative cap means no distance limit.
            if (w.cap >= 0f && to.magnitude > w.cap) to = to.normalized * w.cap;
            // Progress is measured at the step's end; a zero-length window jumps straight to the
            // end. For a window of 0.2..0.6 and a step ending at 0.4, u = 0.5: smoothstep gives
            // 0.5 and accel gives 0.25.
            float u = w.t1 > w.t0 ? Mathf.Clamp01((t1 - w.t0) / (w.t1 - w.t0)) : 1f;
            float e = w.ease == "linear" ? u : w.ease == "accel" ? u * u : u * u * (3f - 2f * u);
            pos = new Vector3(from.x + to.x * e, 0f, from.z + to.z * e);
        }

        // feet height T seconds after takeoff; lands when it reaches the floor
        void Fly(float T)
        {
            airT = T;
            feetY = v0 * T - 0.5f * PHYS.g * T * T;
            // Requiring T > 0 keeps the takeoff call at T = 0, where feetY is 0, from landing at
            // once.
            if (feetY <= 0f && T > 0f) { feetY = 0f; airborne = false; }
        }

        void Face(float dt, Vector3 lookAt)
        {
            var o = action?.opts;
            // Priority: faceRun until faceRunUntil, then the action's face, then the ball or
            // facePoint, and otherwise the direction of motion when speed exceeds 0.5.
            Vector3? fp = o == null ? null : o.faceRun != null && action.t < o.faceRunUntil ? o.faceRun : o.face;
            if (fp == null) fp = faceBall ? lookAt : facePoint;
            float wantYaw = yaw;
            if (fp != null)
            {
                var d = fp.Value - pos;
                if (d.x * d.x + d.z * d.z > 1e-4f) wantYaw = Mathf.Atan2(d.x, d.z);
            }
            else if (vel.x * vel.x + vel.z * vel.z > 0.25f) wantYaw = Mathf.Atan2(vel.x, vel.z);
            // The shortest signed turn: from yaw 3.0 toward -3.0 it gives +0.283, not -6.0, so the
            // turn crosses the ±π seam.
            float turn = Mathf.Repeat(wantYaw - yaw + Mathf.PI, 2f * Mathf.PI) - Mathf.PI;
            yaw = Mathf.Repeat(yaw + Mathf.Clamp(turn, -ATHLETE.turnRate * dt, ATHLETE.turnRate * dt) + Mathf.PI, 2f * Mathf.PI) - Mathf.PI;
            // head toward the point looked at, within the neck's range
            var f = Forward;
            var dl = lookAt - pos;
            // The angle of the look point measured from forward toward the body's left, limited to
            // ±1.2 rad.
            lookYaw = Mathf.Clamp(Mathf.Atan2(dl.x * f.z - dl.z * f.x, dl.x * f.x + dl.z * f.z), -1.2f, 1.2f);
            // Eyes are taken at 0.93·h above the feet; pitch is positive when the point is below
            // them, limited to -0.9..0.6.
            lookPitch = Mathf.Clamp(Mathf.Atan2(feetY + 0.93f * h - lookAt.y, Mathf.Sqrt(dl.x * dl.x + dl.z * dl.z)), -0.9f, 0.6f);
        }

        // stance, running cycle, split step and the action's keyframes, eased into cur
        void Pose(float dt)
        {
            // The base pose comes from the stance; the layers below add to it.
            Array.Copy(stance == "ready" ? Pozy.READY : stance == "net" ? Pozy.NET : Pozy.IDLE, want, 20);
            var a = action;
            float sp = Mathf.Sqrt(vel.x * vel.x + vel.z * vel.z);
            if (a == null && !airborne && sp > 0.3f)
            {
                // Cycle rate grows with speed but levels off because of the divisor.
                phase += dt * sp / (1.2f + 0.25f * sp) * Mathf.PI;
                // w ramps from 0 at speed 0.3 to 1 at 2.8; Lerp clamps, so amp stops growing past
                // speed 6.
                float w = Mathf.Clamp01((sp - 0.3f) / 2.5f), amp = Mathf.Lerp(0.25f, 0.7f, sp / 6f) * w;
                float s = Mathf.Sin(phase), c = Mathf.Cos(phase);
                want[0] += 0.1f * w; want[2] += 0.1f * w;
                want[12] += amp * s; want[15] -= amp * s;
                want[14] += (0.3f + 0.7f * Mathf.Max(0f, c)) * w; want[17] += (0.3f + 0.7f * Mathf.Max(0f, -c)) * w;
                want[6] -= 0.8f * amp * s; want[9] += 0.8f * amp * s; want[8] += 0.5f * w; want[11] += 0.5f * w;
            }
            if (split > 0f)
            {
                split -= dt;
                // w rises from 0 to 1 and back to 0 over the 0.3 s; after that split is negative
                // and this block is skipped.
                float w = Mathf.Sin(Mathf.PI * Mathf.Clamp01(1f - split / 0.3f));
                want[0] += 0.1f * w; want[12] += 0.25f * w; want[15] += 0.25f * w; want[14] += 0.5f * w; want[17] += 0.5f * w;
            }
            if (a != null)
            {
                Pozy.Sample(a.keys, a.t, act);
                // Blends in over the first 0.1 s and out over the last 0.15 s; for a clip of
                // length 1, t 0.05 gives 0.5 and t 0.94 gives 0.4.
                float w = Mathf.Clamp01(Mathf.Min(a.t / 0.1f, (a.def.Dur - a.t) / 0.15f));
                for (int i = 0; i < 20; i++) want[i] += (act[i] - want[i]) * w;
            }
            // Exponential easing that does not depend on frame rate; it is faster during an action
            // so keyframes are followed closely.
            float e = 1f - Mathf.Exp(-dt * (a != null ? 30f : 12f));
            for (int i = 0; i < 20; i++) cur[i] += (want[i] - cur[i]) * e;
        }

        // body-frame point (x left, y above the feet, z forward) to the world
        Vector3 World(Vector3 l)
        {
            var f = Forward;
            // Body left is (f.z, 0, -f.x), so l.x adds along that axis and l.z along forward.
            return new Vector3(pos.x + f.z * l.x + f.x * l.z, feetY + l.y, pos.z - f.x * l.x + f.z * l.z);
        }

        /// <summary>
        /// Where the hand meets the ball in this clip, on its contact keyframe (on the body when
        /// there is one): x to the body's left (fwd.z, 0, -fwd.x), y above the feet without the
        /// jump, z forward.
        /// </summary>
        public Vector3 ContactLocal(string clip)
        {
            if (contactCache.TryGetValue(clip, out var c)) return c;
            var def = Pozy.Actions[clip];
            var p = new float[20];
            // A clip without a contact event is measured at its midpoint.
            float t = def.Ev.TryGetValue("contact", out var tc) ? tc : def.Dur * 0.5f;
            Pozy.Sample(def.KeysFor(false), t, p);
            // Uses forearms for bump and dive, the right palm for spike and serve clips, and both
            // palms otherwise; 0, the left palm, is used for holding.
            int which = clip == "bump" || clip == "dive" ? 3 : clip.StartsWith("spike") || clip.StartsWith("serve") ? 1 : 2;
            if (vis == null) c = Pozy.Point(p, h, which);
            else
            {
                // measured on the body: the contact keyframe with the feet at the origin, facing +z
                vis.S.Apply(p, def.Ev.TryGetValue("takeoff", out var to) && to < t, 0f, 0f, "relaks");
                vis.Place(Vector3.zero, 0f, 0f);
                c = Hand(which);
                // The body is shared, so the live pose and place are restored after measuring.
                vis.S.Apply(cur, airborne, lookPitch, lookYaw, CurrentHands);
                vis.Place(pos, yaw, feetY);
            }
            return contactCache[clip] = c;
        }

        // a point of the body as it is posed (which as in Pozy.Point), in game coordinates
        Vector3 Hand(int which)
        {
            // Palm lies 60% from the wrist toward the middle knuckle; Fore lies 65% from the elbow
            // bone toward the wrist.
            Vector3 Palm(string s) => Vector3.Lerp(vis.BoneJs(s + "Hand"), vis.BoneJs(s + "HandMiddle1"), 0.6f);
            Vector3 Fore(string s) => Vector3.Lerp(vis.BoneJs(s + "ForeArm"), vis.BoneJs(s + "Hand"), 0.65f);
            return which == 0 ? Palm("Left") : which == 1 ? Palm("Right")
                 : which == 2 ? (Palm("Left") + Palm("Right")) * 0.5f : (Fore("Left") + Fore("Right")) * 0.5f;
        }

        public void ResetContactCache() => contactCache.Clear();

        public Vector3 ContactPoint(string clip) => World(ContactLocal(clip));

        /// <summary>Feet position that puts the clip's contact point on ballAt when facing dir.</summary>
        public Vector3 StandFor(string clip, Vector3 ballAt, Vector3 dir)
        {
            var l = ContactLocal(clip);
            dir.y = 0f; dir.Normalize();
            // Inverts World with dir as forward: feet = ball - left·l.x - dir·l.z, where left =
            // (dir.z, 0, -dir.x); l.y is ignored, and the feet are on the floor.
            return new Vector3(ballAt.x - dir.z * l.x - dir.x * l.z, 0f, ballAt.z + dir.x * l.x - dir.z * l.z);
        }

        // the ball in the left hand
        public Vector3 HoldPoint() => (vis != null ? Hand(0) : World(Pozy.Point(cur, h, 0))) + Forward * 0.1f;

        /// <summary>Replay frame: draws the recorded pose and place; the match state is left as it is.</summary>
        public void ApplyRecorded(Vector3 pos, float yaw, float feetY, float[] pose, float lookPitch, float lookYaw, bool airborne, string hands, Ruchy.State? mocap)
        {
            if (vis == null) return;
            vis.S.Apply(pose, airborne, lookPitch, lookYaw, hands);
            // Without a recorded mocap state or an active rig, falls back to plain placement.
            if (mocap != null && this.mocap != null && Ruchy.On)
            {
                this.mocap.Evaluate(mocap.Value, lookPitch, lookYaw, false);
                vis.PlaceMocap(pos, yaw, feetY);
            }
            else vis.Place(pos, yaw, feetY);
        }

        /// <summary>Network guest: the host's pose and place, without simulation.</summary>
        public void ApplyNet(Vector3 pos, float feetY, float yaw, float lookYaw, float lookPitch, bool noLook, float[] pose, bool controlled, Vector3 ballPos)
        {
            // Target follows pos so that a later Steer does not drift; feet higher than 1 cm count
            // as airborne.
            this.pos = target = pos; this.feetY = feetY; this.yaw = yaw;
            this.lookYaw = lookYaw; this.lookPitch = lookPitch; this.controlled = controlled;
            airborne = feetY > 0.01f; vel = Vector3.zero;
            Array.Copy(pose, cur, 20);
            if (vis == null) return;
            // The hand shape comes from the local action, which this method does not change.
            vis.S.Apply(cur, airborne, noLook ? 0f : lookPitch, noLook ? 0f : lookYaw, CurrentHands);
            vis.Place(pos, yaw, feetY);
        }
    }
}
