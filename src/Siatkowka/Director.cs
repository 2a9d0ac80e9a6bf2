/*
 * Drives a volleyball broadcast camera. Match events arrive through OnEvent, and in director mode
 * they pick a named shot either at once or through a timed queue. Update advances its own clock
 * and fires any queued shots that are due. ComputeShot turns the active shot into a target
 * position, look point, field of view and easing speed. Update then snaps or eases the camera
 * toward that target, writes it to the Unity camera and sets focus. The override `over` outranks
 * both mode and shot, and `orbit` is an angle shared by the circling shots.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace Siatkowka
{
    public class Director
    {
        /// <summary>
        /// Unity camera whose transform and field of view are overwritten on every Update.
        /// </summary>
        public readonly Camera camera;
        private readonly Match m;
        /// <summary>
        /// Must be one of the MODES ids; only "director" lets match events choose shots.
        /// </summary>
        public string mode = "director";
        /// <summary>
        /// Key into SHOT_NAMES and the ComputeShot cases; it is read only while mode is "director"
        /// and over is null.
        /// </summary>
        public string shot = "tv";
        /// <summary>
        /// When non-null, takes precedence over mode and shot in Label, ComputeShot and Update;
        /// Label indexes SHOT_NAMES with it directly, so it must be a key there.
        /// </summary>
        public string over = null;
        /// <summary>
        /// clock sums Update's dt; slowUntil is the clock time until which director mode runs at
        /// 0.3 time scale; orbit is never reset here, so the celebrate and replay circles resume
        /// from the last angle.
        /// </summary>
        public float clock = 0f, slowUntil = 0f, orbit = 0f;
        public Vector3? replayFocus = null;
        /// <summary>
        /// Landing point and replay time of landing; the replay shot blends toward it from 0.55 s
        /// before that time.
        /// </summary>
        public (Vector3 at, float t)? replayLand = null;
        public float replayTime = 0f;
        /// <summary>
        /// Dereferenced without a check by the lineCam shot, so it must be set whenever that shot
        /// is shown.
        /// </summary>
        public LineCall lineCall = null;
        /// <summary>
        /// Parameters captured when a shot is chosen; each ComputeShot case reads only the fields
        /// it needs.
        /// </summary>
        public class ShotData
        {
            public Athlete attacker = null, blocker = null;
            public Vector3? at = null;
            public int team = -1;
            public float t0 = 0f;
            /// <summary>
            /// Camera pose at the moment defenseWide starts, used as the blend origin.
            /// </summary>
            public Vector3 from = default, lookFrom = default;
            public float fovFrom = 0f;
        }
        /// <summary>
        /// Replaced on every SetShot and never null after that, because SetShot substitutes an
        /// empty ShotData.
        /// </summary>
        private ShotData shotData = new ShotData();
        /// <summary>
        /// Pending shots as (due clock time, shot id, cut flag, data), added by Schedule and fired
        /// by Update.
        /// </summary>
        private readonly List<(float, string, bool, ShotData)> queue = new List<(float, string, bool, ShotData)>();
        /// <summary>
        /// Current eased camera position and look point in game coordinates; they are converted by
        /// Js.ToUnity only when applied.
        /// </summary>
        public Vector3 pos = new Vector3(-17, 11, 0), look = new Vector3(0, 0.5f, 0);
        public float fov = 42f, timeScale = 1f;
        /// <summary>
        /// When true, the next Update snaps straight to the target and then clears the flag.
        /// </summary>
        public bool cut = true;
        /// <summary>
        /// Free-mode orbit around target. With the initial yaw of -π/2, cos(yaw) is 0 and sin(yaw)
        /// is -1, so the camera starts at about z -18.7 and y 12.3.
        /// </summary>
        public (float yaw, float pitch, float dist, Vector3 target) free = (-Mathf.PI / 2, 0.55f, 22f, new Vector3(0, 0.8f, 0));
        public static readonly (string, KeyCode, string)[] MODES = new[] {
            ("director", KeyCode.F1, "Reżyser"), ("tv", KeyCode.F2, "Telewizyjna"), ("side", KeyCode.F3, "Boczna"),
            ("player", KeyCode.F4, "Za zawodnikiem"), ("free", KeyCode.F5, "Wolna"),
        };
        private static readonly Dictionary<string, string> SHOT_NAMES = new Dictionary<string, string> {
            { "tv", "TV" }, { "serve", "Zagrywka" }, { "receive", "Przyjęcie" }, { "lineCam", "Sprawdzenie linii" }, { "attack", "Atak" },
            { "attackBehind", "Za atakującym" }, { "blockBehind", "Za blokiem" }, { "defenseWide", "Obrona" }, { "block", "Blok · zwolnienie" },
            { "celebrate", "Radość" }, { "replay", "Powtórka" }, { "side", "Boczna" }, { "player", "Zawodnik" }, { "free", "Wolna" },
        };
        /// <summary>
        /// Subscribing here means OnEvent runs for the Director's whole lifetime; it filters by
        /// mode itself.
        /// </summary>
        public Director(Camera cam, Match match)
        {
            camera = cam; m = match;
            m.On(OnEvent);
        }
        public string Label
        {
            get
            {
                if (over != null) return SHOT_NAMES[over];
                string mode_label = "";
                // Keeps the last matching entry; an unknown mode leaves the label empty.
                foreach (var md in MODES) if (md.Item1 == mode) mode_label = md.Item3;
                if (mode != "director") return mode_label;
                // A shot without a SHOT_NAMES entry still yields the mode label plus the
                // separator.
                return mode_label + " · " + (SHOT_NAMES.TryGetValue(shot, out var s) ? s : "");
            }
        }
        /// <summary>
        /// Drops pending director shots and slow motion, then cuts to the mode's own shot; director
        /// mode starts on "tv".
        /// </summary>
        public void SetMode(string id)
        {
            mode = id; queue.Clear(); timeScale = 1f;
            SetShot(id == "director" ? "tv" : id, true);
        }
        /// <summary>
        /// The flag can only raise cut, never clear it, so an earlier pending cut survives an
        /// easing shot change.
        /// </summary>
        private void SetShot(string s, bool c = false, ShotData data = null) { shot = s; shotData = data ?? new ShotData(); if (c) cut = true; }
        private void Schedule(float delay, string s, bool c, ShotData data = null) { queue.Add((clock + delay, s, c, data)); }
        /// <summary>
        /// The user's court side, present only when a team is controlled and assist is below 2;
        /// null means there is no side to favour.
        /// </summary>
        private float? UserSide => (m.userTeam >= 0 && m.assist < 2) ? (float?)m.teams[m.userTeam].side : null;

        /// <summary>
        /// Most cases clear the queue first, so a shot scheduled for an earlier phase cannot
        /// override the new one.
        /// </summary>
        private void OnEvent(string name, Ev d)
        {
            if (mode != "director") return;
            switch (name)
            {
                case "prep": case "serveReady":
                    queue.Clear();
                    // Shows the receive view when the serve comes from across the net toward the
                    // user, otherwise the view behind the server.
                    SetShot(UserSide is float us && m.Server().side != us ? "receive" : "serve", true);
                    break;
                // Holds the serve shot for 0.35 s, then cuts to tv.
                case "serve": Schedule(0.35f, "tv", true); break;
                case "set":
                    queue.Clear();
                    // Same condition as UserSide being non-null.
                    bool seeing = m.userTeam >= 0 && m.assist < 2;
                    // The user's team attacking goes behind the attacker, the user's team blocking
                    // goes behind the blocker, any other watched set eases to tv, and with no user
                    // side the attacker gets a close-up.
                    if (seeing && d.team == m.userTeam) SetShot("attackBehind", true, new ShotData { attacker = d.attacker });
                    else if (seeing && m.block != null && m.block.team == m.userTeam) SetShot("blockBehind", true, new ShotData { blocker = m.block.primary, attacker = d.attacker });
                    else if (seeing) SetShot("tv");
                    else SetShot("attack", true, new ShotData { attacker = d.attacker });
                    break;
                case "spike":
                    queue.Clear();
                    // Eases to tv after 0.42 s unless the user is defending; in that case the
                    // current shot stays until a net, spikeThrough or block event.
                    if (UserSide == null || d.team == m.userTeam) Schedule(0.42f, "tv", false);
                    break;
                case "net":
                    // A net event ends the behind-the-block view.
                    if (shot == "blockBehind") SetShot("tv");
                    break;
                case "spikeThrough":
                    // A spike from the opponent that gets past the block switches to the wide
                    // defense view.
                    if (UserSide != null && d.team != m.userTeam) StartDefenseWide();
                    break;
                case "block":
                    queue.Clear();
                    // The user's own block without d.stuff, seen from behind, goes wide; any other
                    // block gets a 0.9 s slow-motion close-up and then a cut to tv.
                    if (UserSide != null && d.player.teamIndex == m.userTeam && !d.stuff && shot == "blockBehind") StartDefenseWide();
                    else
                    {
                        SetShot("block", true, new ShotData { at = d.at });
                        slowUntil = clock + 0.9f;
                        Schedule(0.9f, "tv", true);
                    }
                    break;
                case "touch":
                    // Keeps defenseWide for its first 1.6 s so its 0.5 s blend finishes and the
                    // shot holds; tv and attack are left unchanged.
                    if (shot == "defenseWide" && clock - shotData.t0 < 1.6f) break;
                    if (shot == "tv" || shot == "attack") break;
                    SetShot("tv");
                    break;
                case "point":
                    queue.Clear();
                    // Cuts to the winning team's celebration 0.7 s after the point.
                    Schedule(0.70f, "celebrate", true, new ShotData { team = d.winner });
                    break;
            }
        }
        /// <summary>
        /// Snapshots the current pose with t0 and does not cut, so ComputeShot blends from where
        /// the camera is.
        /// </summary>
        private void StartDefenseWide()
        {
            queue.Clear();
            SetShot("defenseWide", false, new ShotData { t0 = clock, from = pos, lookFrom = look, fovFrom = fov });
        }

        /// <summary>
        /// Returns the target field of view and easing speed, with P and L as the target position
        /// and look point. An id with no case keeps the defaults declared below.
        /// </summary>
        private (float, float) ComputeShot(float dt, out Vector3 P, out Vector3 L)
        {
            Vector3 b = m.ball.p;
            P = new Vector3(-18f, 11f, 0f);
            L = new Vector3(0f, 0.5f, 0f);
            float fov_ = 42f, speed = 3.2f;
            string sh = over ?? (mode == "director" ? shot : mode);
            float? us = UserSide;
            switch (sh)
            {
                case "tv":
                    // Partly follows the ball: with b.x = 5, P.x is -15.2 and L.x is 3.5.
                    P = new Vector3(-16.2f + b.x * 0.20f, 9.6f, b.z * 0.30f);
                    L = new Vector3(b.x * 0.42f + 1.4f, 0.5f, b.z * 0.36f);
                    fov_ = 43f; speed = 3.2f; break;
                case "side":
                    P = new Vector3(b.x * 0.5f, 7f, 15.5f);
                    L = new Vector3(b.x * 0.55f, 1.0f, 0f);
                    fov_ = 40f; speed = 3.2f; break;
                case "player":
                {
                    // Uses the controlled player, falling back to entry 5 of team 0's order; ahead
                    // points along -side on x.
                    var a0 = m.controlled ?? m.teams[0].order[5];
                    var ahead = new Vector3(-a0.side, 0, 0);
                    P = a0.pos - ahead * 4.6f; P.y = 3.3f;
                    L = Vector3.LerpUnclamped(a0.pos + ahead * 6f, b, 0.35f); L.y = 1.2f;
                    fov_ = 55f; speed = 5f; break;
                }
                case "serve":
                {
                    var a0 = m.Server();
                    var ahead = new Vector3(-a0.side, 0, 0);
                    var lat = new Vector3(0, 0, a0.side);
                    // Places the camera 4.6 m behind the server and 1.2 m to the side, looking 15
                    // m ahead near the floor.
                    P = a0.pos - ahead * 4.6f + lat * 1.2f; P.y = 3.6f;
                    L = a0.pos + ahead * 15f; L.y = 0.2f;
                    fov_ = 50f; speed = 6f; break;
                }
                case "attack":
                {
                    var a0 = shotData.attacker;
                    // With no attacker, shot is switched to tv and the shot is recomputed.
                    if (a0 == null) { shot = "tv"; return ComputeShot(dt, out P, out L); }
                    var ahead = new Vector3(-a0.side, 0, 0);
                    float zsign = a0.pos.z >= 0 ? 1f : -1f;
                    // Anchors on the attacker's jump spot 0.9 m from the net on their side. The
                    // camera sits 3.8 m behind it and 4.4 m outward on the attacker's z side, at a
                    // low height, and the look height never drops below 1.6.
                    var jumpPos = new Vector3(a0.side * 0.9f, 0, a0.pos.z);
                    P = jumpPos - ahead * 3.8f; P.z += zsign * 4.4f; P.y = 1.5f;
                    L = Vector3.LerpUnclamped(jumpPos + ahead * 3.5f, b, 0.45f); L.y = Mathf.Max(1.6f, L.y);
                    fov_ = 52f; speed = 5f; break;
                }
                case "receive":
                {
                    float side_ = us ?? -1;
                    var a0 = m.Server();
                    P = new Vector3(side_ * 13f, 4.1f, a0.pos.z * 0.3f);
                    L = new Vector3(a0.pos.x * 0.55f, 1.6f, a0.pos.z * 0.5f);
                    fov_ = 46f; speed = 4f; break;
                }
                case "attackBehind":
                {
                    var a0 = shotData.attacker;
                    if (a0 == null) { shot = "tv"; return ComputeShot(dt, out P, out L); }
                    var ahead = new Vector3(-a0.side, 0, 0);
                    // Shifts the camera 0.9 m toward the middle unless the attacker is within 0.5
                    // m of z = 0; feetY raises both points during the jump.
                    float offZ = a0.pos.z > 0.5f ? -1f : (a0.pos.z < -0.5f ? 1f : 0f);
                    P = a0.pos - ahead * 3.6f; P.z += offZ * 0.9f; P.y = 3.1f + a0.feetY * 0.6f;
                    L = new Vector3(-a0.side * 4.2f, 0.9f + a0.feetY * 0.4f, a0.pos.z * 0.35f);
                    fov_ = 56f; speed = 7f; break;
                }
                case "blockBehind":
                {
                    var a0 = shotData.blocker;
                    var attacker = shotData.attacker;
                    if (a0 == null) { shot = "tv"; return ComputeShot(dt, out P, out L); }
                    var ahead = new Vector3(-a0.side, 0, 0);
                    P = a0.pos - ahead * 3.4f; P.y = 2.7f;
                    // With an attacker, looks between the attacker and the blocker across the net;
                    // without one, it looks 2 m past the net.
                    var target = new Vector3(attacker != null ? attacker.pos.x * 0.6f : -a0.side * 2f,
                        2.6f, attacker != null ? attacker.pos.z * 0.7f + a0.pos.z * 0.3f : a0.pos.z);
                    L = Vector3.LerpUnclamped(target, b, 0.3f);
                    fov_ = 60f; speed = 6f; break;
                }
                case "defenseWide":
                {
                    var d_ = shotData;
                    float side_ = us ?? -1;
                    var land = m.landing ?? b;
                    // Smoothstep over 0.5 s: at 0.25 s raw is 0.5 and k is 0.5, and at 0.125 s k
                    // is about 0.156. Speed 30 makes Update follow this blend almost exactly.
                    float raw = Cfg.Clamp((clock - d_.t0) / 0.5f, 0f, 1f);
                    float k = raw * raw * (3f - 2f * raw);
                    // Hangs 8.5 m beyond the landing point on the user's side, 6.4 m up; without a
                    // predicted landing it uses the ball.
                    var target = new Vector3(land.x + side_ * 8.5f, 6.4f, land.z * 0.6f);
                    var lookAt = Vector3.LerpUnclamped(new Vector3(land.x, 0.3f, land.z), b, 0.20f);
                    P = Vector3.LerpUnclamped(d_.from, target, k);
                    L = Vector3.LerpUnclamped(d_.lookFrom, lookAt, k);
                    fov_ = Cfg.Lerp(d_.fovFrom, 52f, k); speed = 30f; break;
                }
                case "block":
                {
                    var block = shotData.at ?? b;
                    P = new Vector3(block.x * 0.3f - 0.6f, 2.9f, block.z + (block.z >= 0 ? 5.5f : -5.5f));
                    L = new Vector3(0f, 2.5f, block.z);
                    fov_ = 46f; speed = 7f; break;
                }
                case "celebrate":
                {
                    // Centres on huddling active players, or on all active players if none huddle;
                    // team 0 is used when no team was given.
                    var tm = m.teams[shotData.team >= 0 ? shotData.team : 0];
                    Vector3 center = Vector3.zero; int cnt = 0;
                    foreach (var p in tm.players) if (!p.inactive && p.react != null && p.react.kind == "huddle") { center += p.pos; cnt++; }
                    if (cnt == 0) foreach (var p in tm.players) if (!p.inactive) { center += p.pos; cnt++; }
                    center /= cnt;
                    // At 0.28 rad/s one full circle takes about 22 s.
                    orbit += dt * 0.28f;
                    // The circle tightens to 4.6 m if any player of the team, active or not, is
                    // huddling.
                    float dist = tm.players.Any(p => p.react != null && p.react.kind == "huddle") ? 4.6f : 6f;
                    P = new Vector3(center.x + Mathf.Cos(orbit) * dist, 1.95f, center.z + Mathf.Sin(orbit) * dist);
                    L = new Vector3(center.x, 1.45f, center.z);
                    fov_ = 44f; speed = 2.5f; break;
                }
                case "lineCam":
                {
                    var l = lineCall;
                    float side_ = us ?? -1;
                    // Low camera, 0.32 m up, looking almost at floor level along the line. On the
                    // z axis it is offset 1.7 m toward the user's side, and otherwise 1.7 m toward
                    // z = 0 from the mark.
                    if (l.axis == "z")
                    {
                        P = new Vector3(l.at.x + side_ * 1.7f, 0.32f, l.linePos);
                        L = new Vector3(l.at.x, 0.06f, l.linePos);
                    }
                    else
                    {
                        float sz = l.at.z > 0 ? -1 : 1;
                        P = new Vector3(l.linePos, 0.32f, l.at.z + sz * 1.7f);
                        L = new Vector3(l.linePos, 0.06f, l.at.z);
                    }
                    const float close = 0.18f;
                    // Moves the camera 0.18 m along the line coordinate in the direction of
                    // linePos's sign.
                    if (l.axis == "z") P.z += Cfg.Sign(l.linePos) * close;
                    else P.x += Cfg.Sign(l.linePos) * close;
                    fov_ = 32f; speed = 20f;
                    break;
                }
                case "replay":
                {
                    var fp = replayFocus ?? b;
                    var land = replayLand;
                    // Blend runs from 0.55 s before landing to 0.05 s before it; with no landing k
                    // stays 0 and the shot is a plain orbit around the focus.
                    float raw = land != null ? Cfg.Clamp((replayTime - land.Value.t + 0.55f) / 0.5f, 0f, 1f) : 0f;
                    float k = raw * raw * (3f - 2f * raw);
                    // The orbit slows to 30% of its rate as k reaches 1.
                    orbit += dt * 0.35f * (1f - 0.7f * k);
                    float cxR = land != null ? Cfg.Lerp(fp.x, land.Value.at.x, k) : fp.x;
                    float czR = land != null ? Cfg.Lerp(fp.z, land.Value.at.z, k) : fp.z;
                    float dist = Cfg.Lerp(6.5f, 3.9f, k);
                    P = new Vector3(cxR + Mathf.Cos(orbit) * dist, Cfg.Lerp(2.6f, 4.3f, k), czR + Mathf.Sin(orbit) * dist);
                    L = new Vector3(cxR, Cfg.Lerp(fp.y, 0.1f, k), czR);
                    fov_ = Cfg.Lerp(48f, 44f, k); speed = 4f;
                    // When the ball lands on the far side from the user, the camera moves toward
                    // 1.2 m into the user's half, 5.2 m up, and narrows with distance. For mdR =
                    // 11, the clamp gives 0.65 and the field of view ends at 28.6°.
                    if (land != null && us != null && land.Value.at.x * us.Value < 0)
                    {
                        float rxR = us.Value * 1.2f, ryR = land.Value.at.z * 0.6f + Mathf.Sin(orbit) * 1.5f;
                        float mdR = Cfg.Hypot(land.Value.at.x - rxR, land.Value.at.z - ryR);
                        P = new Vector3(Cfg.Lerp(P.x, rxR, k), Cfg.Lerp(P.y, 5.2f, k), Cfg.Lerp(P.z, ryR, k));
                        fov_ = Cfg.Lerp(48f, 44f * Cfg.Clamp(5.5f / mdR, 0.65f, 1f), k);
                    }
                    break;
                }
                case "free":
                {
                    var fr = free;
                    P = new Vector3(
                        fr.target.x + Mathf.Cos(fr.yaw) * Mathf.Cos(fr.pitch) * fr.dist,
                        fr.target.y + Mathf.Sin(fr.pitch) * fr.dist,
                        fr.target.z + Mathf.Sin(fr.yaw) * Mathf.Cos(fr.pitch) * fr.dist);
                    L = fr.target;
                    fov_ = 45f; speed = 12f; break;
                }
            }
            // Keeps the camera at least 0.6 m into the user's half: with us0 = -1, P.x = 2 becomes
            // -2, mirrored across the net.
            if (us is float us0 && sh != "free" && sh != "side" && sh != "lineCam" && P.x * us0 < 0.6f)
                P.x = us0 * Mathf.Max(0.6f, Mathf.Abs(P.x));
            return (fov_, speed);
        }

        public void Update(float dt)
        {
            clock += dt;
            // Walking backwards lets RemoveAt run safely; when several entries are due in one
            // frame, the earliest added is applied last and wins.
            for (int i = queue.Count - 1; i >= 0; i--)
                if (queue[i].Item1 <= clock) { var q = queue[i]; queue.RemoveAt(i); SetShot(q.Item2, q.Item3, q.Item4); }

            // Slow motion applies only in director mode.
            timeScale = (mode == "director" && clock < slowUntil) ? 0.3f : 1f;
            var (fovT, speed) = ComputeShot(dt, out var P, out var L);
            if (cut) { pos = P; look = L; fov = fovT; cut = false; }
            else
            {
                // Exponential easing that does not depend on frame rate: speed 3.2 at dt = 1/60
                // gives k ≈ 0.052.
                float k = 1f - Mathf.Exp(-speed * dt);
                pos = Vector3.LerpUnclamped(pos, P, k);
                look = Vector3.LerpUnclamped(look, L, k);
                fov = Cfg.Lerp(fov, fovT, k);
            }
            camera.transform.position = Js.ToUnity(pos);
            camera.transform.LookAt(Js.ToUnity(look), Vector3.up);
            camera.fieldOfView = fov;
            string shown = over ?? (mode == "director" ? shot : mode);
            // These shots turn on the close-plan focus, with the focus distance measured from the
            // camera.
            bool closePlanActive = shown == "celebrate" || shown == "attack" || shown == "serve" ||
                shown == "attackBehind" || shown == "block" || shown == "replay";
            var focusPoint = look;
            // Attack shots focus 1.5 m above the attacker, serve 1.5 m above the server, and
            // everything else on the look point.
            if ((shown == "attack" || shown == "attackBehind") && shotData?.attacker != null)
                focusPoint = shotData.attacker.pos + Vector3.up * 1.5f;
            else if (shown == "serve")
                focusPoint = m.Server().pos + Vector3.up * 1.5f;
            Wyglad.SetFocus(closePlanActive, Vector3.Distance(pos, focusPoint));
        }

        public void OrbitBy(float dx, float dy)
        {
            // Yaw is unbounded, while pitch is held between 0.08 and 1.45 rad so the camera stays
            // above the target.
            free.yaw += dx * 0.005f;
            free.pitch = Cfg.Clamp(free.pitch + dy * 0.004f, 0.08f, 1.45f);
        }
        /// <summary>
        /// Multiplicative zoom, so d = 100 scales the distance by 1.1, clamped to 4–45.
        /// </summary>
        public void ZoomBy(float d) { free.dist = Cfg.Clamp(free.dist * (1f + d * 0.001f), 4f, 45f); }
    }
}
