/*
 * Drives each character's skeleton from motion-capture clips through a manually evaluated
 * PlayableGraph: a mixer blends the locomotion loops by velocity, and one extra input plays the
 * current action clip. Clips are loaded lazily and shared statically; Measure samples each clip
 * once on a real skeleton to find takeoff, contact and landing times and a body yaw correction.
 * Per frame, Update picks the action clip, maps action time to clip time and advances the run
 * phase into `state`. It then calls Evaluate, which sets the mixer weights, evaluates the graph,
 * optionally blends back to a pose held from outside, and turns the head.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Siatkowka
{
    // Mieszanie pętli ruchu z jedną akcją per zawodnik (PlayableGraph, aktualizacja ręczna)
    public class Ruchy
    {
        /// <summary>
        /// One loaded clip with its length in seconds and event times; -1 means the event was not
        /// found or not measured.
        /// </summary>
        public class Clip
        {
            public string name;
            public AnimationClip clip;
            public float len;
            // chwile zdarzeń w klipie (s)
            public float takeoff = -1, contact = -1, land = -1;
        }
        /// <summary>
        /// Filled once by Ready; `loaded` stops a reload even when nothing was found, and
        /// `measured` makes Measure run at most once.
        /// </summary>
        static Dictionary<string, Clip> clips;
        static bool loaded, measured;
        /// <summary>
        /// Order is load-bearing: mixer input i plays LOCO[i], and Evaluate writes weights by these
        /// indices (0 standing, 1 idle breathing, 2–4 forward, 5–6 backward, 7–10 sideways, 11
        /// walk).
        /// </summary>
        static readonly string[] LOCO = {"gotowosc", "oddech", "trucht", "bieg", "sprint", "trucht_tyl", "bieg_tyl",
            "krok_lewo", "krok_prawo", "bieg_bok_lewo", "bieg_bok_prawo", "chod"};
        // akcja pola → klip ruchu
        static readonly Dictionary<string, string> ACTION = new Dictionary<string, string>
        {
            ["dive"] = "parada_lewo",
            ["celebrate"] = "wygrana", ["dejected"] = "zawod"
        };
        // chwile klipów (s): początek, wybicie, kontakt, lądowanie, długość — nadpisują pomiar
        static readonly Dictionary<string, (float start, float take, float cont, float land, float len)> KEYS =
            new Dictionary<string, (float, float, float, float, float)>
        {
            // A value of -1 means "no key": MapTime skips those points, because AddPoint adds only times
            // that keep increasing.
            ["parada_lewo"]  = (0.45f, -1f, 1.23f, -1f, 2.60f),
            ["parada_prawo"] = (0.45f, -1f, 1.23f, -1f, 2.60f),
            ["rzut_z_biegu"] = (0.10f, -1f, 0.45f, -1f, 1.20f),
            ["wygrana"]      = (2.00f, -1f, -1f, -1f, 4.70f),
            ["zawod"]        = (0.60f, -1f, -1f, -1f, 2.60f),
        };
        // klipy radości po wygranej akcji
        public static readonly string[] CELEBRATE = { "wygrana", "piesc",
            "radosc_idle", "c_ekscytacja", "c_okrzyk_dlugi", "c_okrzyk_krok", "c_kciuk",
            "c_zwyciestwo", "c_gest", "c_ryk", "c_piesc_lekka", "c_radosc2", "c_okrzyk_krotki" };
        // klipy smutku po przegranej akcji; wycinki klipów z akcją (s od początku klipu) w WINDOW
        public static readonly string[] SAD = { "zawod",
            "s_smutek", "s_smutek2", "s_porazka", "s_porazka2" };
        /// <summary>
        /// Used by Window when an action names a clip directly; clips listed here play only the
        /// given span.
        /// </summary>
        static readonly Dictionary<string, (float from, float to)> WINDOW =
            new Dictionary<string, (float, float)>
        {
            ["wygrana"] = (2.00f, 4.6f), ["piesc"] = (0.60f, 3.2f), ["radosc_idle"] = (0, 2.0f),
            ["c_ekscytacja"] = (0.5f, 3.1f), ["c_okrzyk_dlugi"] = (1.0f, 3.6f), ["c_okrzyk_krok"] = (0.6f, 3.2f),
            ["c_kciuk"] = (0.9f, 3.5f), ["c_zwyciestwo"] = (0.7f, 3.3f), ["c_gest"] = (3.0f, 5.6f),
            ["c_ryk"] = (1.0f, 3.6f), ["c_piesc_lekka"] = (0, 2.0f), ["c_radosc2"] = (0, 2.6f),
            ["c_okrzyk_krotki"] = (1.0f, 3.1f), ["zawod"] = (0.6f, 3.2f),
            ["s_smutek"] = (0, 2.6f), ["s_smutek2"] = (0, 2.6f), ["s_porazka"] = (0.3f, 2.9f),
            ["s_porazka2"] = (0, 1.7f),
        };

        /// <summary>
        /// Returns null when no clips were loaded or the name is unknown; the first call triggers
        /// loading through Ready.
        /// </summary>
        public static Clip Get(string n) { return Ready && clips.TryGetValue(n, out var c) ? c : null; }

        // korekta kierunku ciała: kąt (°) między osią bioder w klipie gotowosc a osią Left postaci
        public static float YawFix;
        readonly Postac P;
        readonly Animator anim;
        /// <summary>
        /// Lazy loader: the first read loads every clip under the "Animacje" resource path, and
        /// later reads only report whether any exist.
        /// </summary>
        public static bool Ready
        {
            get
            {
                if (!loaded)
                {
                    // Set before loading, so an empty or failed load is not retried on later
                    // reads.
                    loaded = true;
                    clips = new Dictionary<string, Clip>();
                    foreach (var c in Resources.LoadAll<AnimationClip>("Animacje"))
                        if (!c.name.StartsWith("__preview__")) clips[c.name] = new Clip { name = c.name, clip = c, len = c.length };
                    if (clips.Count > 0) Debug.Log($"[Siatkówka] ruchy mocap: {clips.Count} klipów ({string.Join(", ", clips.Keys.OrderBy(k => k))})");
                }
                return clips.Count > 0;
            }
        }

        // pomiar klipów na szkielecie: wybicie, kontakt, lądowanie oraz korekta kierunku
        public static void Measure(Postac P)
        {
            // `measured` is set before the Animator check, so a character without an Animator
            // still uses up the single measurement.
            if (!Ready || measured) return;
            measured = true;
            var anim = P.Go.GetComponent<Animator>(); if (anim == null) return;
            var g = PlayableGraph.Create("pomiar");
            // Manual mode means the pose changes only on explicit Evaluate calls, which lets the
            // loop sample arbitrary times.
            g.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            var outp = AnimationPlayableOutput.Create(g, "wyjście", anim);
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            anim.Rebind();
            var S = P.S; var tr = P.Go.transform;
            foreach (var c in clips.Values)
            {
                var cp = AnimationClipPlayable.Create(g, c.clip);
                // Foot IK is off so the sampled foot heights are the raw clip motion.
                cp.SetApplyFootIK(false);
                outp.SetSourcePlayable(cp);
                // 60 próbek na sekundę: stopy nad ziemią = wybicie, szczyt dłoni = kontakt, powrót stóp = lądowanie
                int KLAT = Mathf.Max(12, Mathf.CeilToInt(c.len * 60f));
                var foot = new float[KLAT + 1]; var arm = new float[KLAT + 1]; var body = new float[KLAT + 1];
                for (int i = 0; i <= KLAT; i++)
                {
                    cp.SetTime(c.len * i / KLAT); g.Evaluate(0); g.Evaluate(0);
                    foot[i] = S.FootLow();                               // najniższa stopa
                    arm[i] = Mathf.Max(H("RightHand"), H("LeftHand"));   // wyższa dłoń
                    body[i] = (H("RightHand") + H("LeftHand")) * 0.5f;   // średnia wysokość dłoni
                }
                // Ground reference is the foot height at the 20th percentile of samples (index 18
                // of 91), so brief dips don't set it.
                float low = foot.OrderBy(x => x).ElementAt(KLAT / 5);
                // 0.15 world units converted to local units; with a Y scale of 0.01 the threshold
                // is 15 local units.
                float eps = 0.15f / Mathf.Max(0.01f, tr.lossyScale.y);
                int t0 = -1, t1 = -1;
                // Takeoff is the first sample starting three in a row with the feet above ground
                // by more than eps.
                for (int i = 0; i + 2 <= KLAT; i++) if (foot[i] - low > eps && foot[i + 1] - low > eps && foot[i + 2] - low > eps) { t0 = i; break; }
                // Landing is searched from three samples after takeoff and needs the feet back
                // within half the threshold.
                if (t0 >= 0) for (int i = t0 + 3; i <= KLAT; i++) if (foot[i] - low <= eps * 0.5f) { t1 = i; break; }
                // Without a detected return to ground, landing is put at the clip end.
                if (t0 >= 0) { c.takeoff = c.len * t0 / KLAT; c.land = t1 > 0 ? c.len * t1 / KLAT : c.len; }
                // Highest hand is searched only over the airborne span when there is one,
                // otherwise over the whole clip.
                int lo = t0 >= 0 ? t0 : 0, hi = t0 >= 0 ? (t1 > 0 ? t1 : KLAT) : KLAT, best = lo;
                for (int i = lo; i <= hi; i++) if (arm[i] > arm[best]) best = i;
                int low2 = 0; for (int i = 1; i <= KLAT; i++) if (body[i] < body[low2]) low2 = i;
                // Low receives and dives take contact at the lowest mean hand height; jumps and
                // serves use the hand peak; anything else falls back to 45% of its length (0.9 s
                // for a 2 s clip).
                c.contact = c.name.StartsWith("odbior_nisko") || c.name.StartsWith("parada") ? c.len * low2 / KLAT
                    : t0 >= 0 || c.name.StartsWith("zagrywka") ? c.len * best / KLAT : c.len * 0.45f;
                cp.Destroy();
                if (c.name == "atak_wyskok")
                    Debug.Log($"[Siatkówka] pomiar {c.name}: stopy " + string.Join(" ", foot.Where((x, j) => j % 20 == 0).Select(x => x.ToString("0.00"))) +
                              " | dłoń " + string.Join(" ", arm.Where((x, j) => j % 20 == 0).Select(x => x.ToString("0.00"))));
                Debug.Log($"[Siatkówka] ruchy: {c.name} długość {c.len:0.00} s, wybicie {c.takeoff:0.00}, kontakt {c.contact:0.00}, lądowanie {c.land:0.00}");
            }
            // Height of a bone along the skeleton's up axis, in the character's local space.
            float H(string at) { return Vector3.Dot(tr.InverseTransformPoint(S.Bone(at).position), S.Up); }
            // korekta kierunku: oś bioder w pozie gotowości względem osi Left postaci
            var readyClip = Get("gotowosc") ?? clips.Values.First();
            var c2 = AnimationClipPlayable.Create(g, readyClip.clip);
            outp.SetSourcePlayable(c2);
            c2.SetTime(0); g.Evaluate(0); g.Evaluate(0);
            // Signed angle about up between the hip axis (right upper leg to left upper leg),
            // flattened onto the ground plane, and the skeleton's left axis.
            YawFix = Vector3.SignedAngle(Vector3.ProjectOnPlane(tr.InverseTransformPoint(S.Bone("LeftUpLeg").position) - tr.InverseTransformPoint(S.Bone("RightUpLeg").position), S.Up), S.Left, S.Up);
            Debug.Log($"[Siatkówka] ruchy: korekta kierunku ciała {YawFix:0}°");
            // The measuring graph is destroyed and the character is returned to its idle pose.
            g.Destroy(); S.Apply(Pozy.IDLE, false, 0f, 0f, "relaks");
        }

        /// <summary>
        /// Sorted once so that an index stored in State.clip names the same clip on every later
        /// read.
        /// </summary>
        static string[] all;   // posortowane nazwy klipów — stabilny indeks dla state.clip
        public static string[] ALL => all ?? (all = Ready ? clips.Keys.OrderBy(k => k).ToArray() : new string[0]);
        /// <summary>
        /// Clips in WINDOW return their span, with the end clamped to the clip length; others play
        /// from 0 to at most 2.6 s. For example, a 1.8 s unlisted clip gives (0, 1.8).
        /// </summary>
        public static (float from, float to) Window(string name)   // wycinek klipu z akcją
        {
            var c = Get(name);
            return WINDOW.TryGetValue(name, out var w) ? (w.from, Mathf.Min(w.to, c?.len ?? w.to))
                : (0, c != null ? Mathf.Min(c.len, 2.6f) : 2.6f);
        }
        public static string RandomOf(string[] names)
        {
            // Only names with a loaded clip are eligible; returns null when none are.
            var ok = names.Where(n => Get(n) != null).ToArray();
            return ok.Length == 0 ? null : ok[UnityEngine.Random.Range(0, ok.Length)];
        }

        /// <summary>
        /// An explicit, loaded variant wins; otherwise the action name maps through ACTION, and
        /// unmapped or unloaded clips give null.
        /// </summary>
        static string Pick(ActiveAction a, Vector3 pos, Vector3 fwd)
        {
            if (a != null && a.opts.variant != null && Get(a.opts.variant) != null) return a.opts.variant;
            if (a == null || !ACTION.TryGetValue(a.name, out var c)) return null;
            if (c == "parada_lewo" && a.warps != null && a.warps.Count > 0)   // wariant wg strony lotu
            {
                // `d` runs from the character to the last warp target; `ss` is `fwd` turned a
                // quarter turn about Y.
                var d = a.warps[a.warps.Count - 1].to - pos; var ss = new Vector3(fwd.z, 0, -fwd.x);
                float side = Vector3.Dot(d, ss), fwdd = Vector3.Dot(d, fwd);
                // A nearly straight-ahead target gives the running throw; otherwise the side sign
                // picks the dive. With side 0.2 and ahead 1.0 the result is rzut_z_biegu; with
                // side -0.6 it is parada_prawo.
                c = Mathf.Abs(side) < 0.4f && fwdd > 0.5f ? "rzut_z_biegu" : side >= 0 ? "parada_lewo" : "parada_prawo";
            }
            return Get(c) != null ? c : null;
        }

        public bool Active => graph.IsValid();

        public void Dispose() { if (graph.IsValid()) graph.Destroy(); }

        /// <summary>
        /// Without an Animator or any clips no graph is built, Active stays false, and Update and
        /// Evaluate do nothing.
        /// </summary>
        public Ruchy(Postac p)
        {
            P = p;
            anim = p.Go.GetComponent<Animator>();
            if (anim == null || !Ready) return;
            // Root motion off: clips never move the character's transform, only its bones.
            anim.applyRootMotion = false;
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            graph = PlayableGraph.Create("ruchy " + p.Go.name);
            graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            var outp = AnimationPlayableOutput.Create(graph, "wyjście", anim);
            // One input per locomotion loop plus one last input, at index LOCO.Length, reserved
            // for the action clip.
            mixer = AnimationMixerPlayable.Create(graph, LOCO.Length + 1);
            outp.SetSourcePlayable(mixer);
            loco = new AnimationClipPlayable[LOCO.Length]; locoClip = new Clip[LOCO.Length];
            for (int i = 0; i < LOCO.Length; i++)
            {
                locoClip[i] = Get(LOCO[i]);
                // A missing loop leaves its mixer input empty; Evaluate gives its weight to the
                // standing pose.
                if (locoClip[i] == null) continue;
                loco[i] = AnimationClipPlayable.Create(graph, locoClip[i].clip);
                loco[i].SetApplyFootIK(true);
                graph.Connect(loco[i], 0, mixer, i);
            }
        }

        /// <summary>
        /// All blend inputs in one value, so Evaluate can pose a character from a stored State
        /// without advancing time.
        /// </summary>
        public struct State
        {
            public int clip;          // indeks w ALL
            public float clipT;       // czas klipu (s)
            public float actW;        // waga akcji
            public float phase;       // 0..1 — faza biegu (pętla ruchu)
            public float idleT;       // czas pętli stania
            public float vf, vl;      // prędkość w przód/bok — do miksu biegów
            public bool idleStance;
            public float holdW;       // waga pozy sprzed ewaluacji (akcja bez klipu)
        }
        public State state;
        PlayableGraph graph;
        AnimationMixerPlayable mixer;
        readonly AnimationClipPlayable[] loco;
        readonly Clip[] locoClip;
        AnimationClipPlayable act;
        string actName;
        Clip actClip;
        public static bool On = true;

        /// <summary>
        /// Parallel lists of action times and clip times, both kept strictly increasing by
        /// AddPoint.
        /// </summary>
        struct TimeMap { public List<float> src, dst; }

        // czas akcji → czas klipu, odcinkami między wybiciem, kontaktem, lądowaniem i końcem
        static float MapTime(ActionDef def, Clip c, float t)
        {
            TimeMap m;
            m.src = new List<float> { 0 };
            m.dst = new List<float> { KEYS.TryGetValue(c.name, out var k) ? k.start : 0 };
            bool hasTake = def.Ev.TryGetValue("takeoff", out var ev);
            bool hasCont = def.Ev.TryGetValue("contact", out var evC);
            float mtake = c.takeoff, mcont = c.contact, dland = c.land, dlen = c.len;
            // A KEYS entry replaces all measured values, including its -1 entries, which then drop
            // out of the map.
            if (KEYS.TryGetValue(c.name, out var km)) { mtake = km.take; mcont = km.cont; dland = km.land; dlen = km.len; }
            if (hasTake && mtake > 0) AddPoint(ev, mtake, ref m);
            if (hasCont && mcont > 0) AddPoint(evC, mcont, ref m);
            // Landing is placed after contact by 90% of the takeoff-to-contact gap.
            if (hasTake & hasCont && dland > 0) AddPoint(evC + (evC - ev) * 0.9f, dland, ref m);
            AddPoint(def.Dur, dlen, ref m);
            // If even the end point was rejected, the clip is scaled linearly over the action and
            // clamped.
            if (m.src.Count < 2) return Mathf.Clamp(t / def.Dur * c.len, 0, c.len);

            if (t <= 0) return m.dst[0];
            for (int i = 1; i < m.src.Count; i++) if (t <= m.src[i]) return Mathf.Lerp(m.dst[i - 1], m.dst[i], (t - m.src[i - 1]) / (m.src[i] - m.src[i - 1]));
            return m.dst[m.dst.Count - 1];
        }
        /// <summary>
        /// A point is kept only if it is at least 1 ms later on both axes, so no segment has zero
        /// width when dividing in MapTime.
        /// </summary>
        static void AddPoint(float a, float s, ref TimeMap m) { if (a > m.src[m.src.Count - 1] + 1e-3f && s > m.dst[m.dst.Count - 1] + 1e-3f) { m.src.Add(a); m.dst.Add(s); } }

        /// <summary>
        /// Smoothstep: 0→0, 0.5→0.5, 1→1, with flat ends.
        /// </summary>
        static float Smooth(float x) { return x * x * (3 - 2 * x); }

        public static float HEAD_YAW = 1f, HEAD_PITCH = -1f;

        public void Update(ActiveAction a, Vector3 pos, Vector3 fwd, Vector3 vel, string stance, float dt, float headPitch, float headYaw, bool noLook)
        {
            if (!graph.IsValid()) return;
            string name = Pick(a, pos, fwd);
            float fade = 0, clipT = 0;
            if (name != null)
            {
                var c = Get(name);
                // Direct variants play their window linearly: window (2.0, 4.6) at half the
                // duration gives 3.3 s.
                if (a.opts.variant == name)
                {
                    var win = Window(name);
                    clipT = Mathf.Lerp(win.from, win.to, Mathf.Clamp01(a.t / a.def.Dur));
                }
                else clipT = MapTime(a.def, c, a.t);
                // Fades in over 0.12 s and out over the last 0.15 s; at t=0.06 the fade is 0.5.
                fade = Mathf.Clamp01(Mathf.Min(a.t / 0.12f, (a.def.Dur - a.t) / 0.15f));
            }
            var st = state;
            if (name != null)
            {
                st.clip = Array.IndexOf(ALL, name);
                st.clipT = clipT;
                st.actW = Smooth(fade);
            }
            else st.actW = Mathf.Max(0, st.actW - dt * 8f);
            // akcja bez klipu trzyma pozę ustawioną poza grafem
            float hold = a != null && name == null ? Mathf.Clamp01(Mathf.Min(a.t / 0.1f, (a.def.Dur - a.t) / 0.15f)) : 0;
            // Hold weight jumps up at once but decays at 7 per second.
            st.holdW = hold > st.holdW ? hold : Mathf.Max(hold, st.holdW - dt * 7f);
            var side = new Vector3(fwd.z, 0, -fwd.x);
            st.vf = Vector3.Dot(vel, fwd);
            st.vl = Vector3.Dot(vel, side);
            float sp = new Vector2(vel.x, vel.z).magnitude;
            // Stride grows with speed: 1.45 at 1, 2.1 at 2.1, 3.6 at 6.5. At speed 4.3 the stride
            // is 2.85, so the phase advances about 1.51 cycles per second; the 0.5 floor keeps it
            // moving when standing.
            float stride = sp < 2.1f ? Mathf.Lerp(1.45f, 2.1f, Mathf.InverseLerp(1f, 2.1f, sp)) : Mathf.Lerp(2.1f, 3.6f, Mathf.InverseLerp(2.1f, 6.5f, sp));
            st.phase = (st.phase + dt * Mathf.Max(sp, 0.5f) / stride) % 1f;
            st.idleT += dt;
            st.idleStance = stance == "idle";
            state = st;
            Evaluate(st, headPitch, headYaw, noLook);
        }

        public void Evaluate(State st, float headPitch, float headYaw, bool noLook)
        {
            if (!graph.IsValid()) return;
            // No action when the weight is negligible or the index is outside ALL (IndexOf gives
            // -1 for unknown names).
            string want = st.clip >= 0 && st.clip < ALL.Length && st.actW > 0.001f ? ALL[st.clip] : null;
            if (want != actName)   // akcja to nowy klip — podmienia się wejście
            {
                // The old action playable is disconnected and destroyed before the new one takes
                // the same mixer input.
                if (act.IsValid()) { graph.Disconnect(mixer, LOCO.Length); act.Destroy(); }
                actName = want; actClip = want != null ? Get(want) : null;
                if (actClip != null)
                {
                    act = AnimationClipPlayable.Create(graph, actClip.clip);
                    act.SetApplyFootIK(false);
                    graph.Connect(act, 0, mixer, LOCO.Length);
                }
            }
            float aw = actClip != null ? st.actW : 0;
            if (actClip != null) act.SetTime(st.clipT);

            // wagi pętli ruchu wg prędkości w przód/bok
            float vf = st.vf, vl = st.vl;
            float sp = Mathf.Sqrt(vf * vf + vl * vl);
            float[] w = new float[LOCO.Length];
            // Standing weight is 1 at rest, 0.5 at 0.55 and 0 from 1.1; `idleStance` routes it to
            // the breathing loop instead of the ready pose.
            float stand = Mathf.Clamp01(1f - sp / 1.1f);
            w[st.idleStance ? 1 : 0] = stand;
            float mv = 1 - stand;
            if (mv > 0 && sp > 0.01f)
            {
                // Direction shares sum to 1: vf=3, vl=-1 gives 0.75 forward and 0.25 right.
                float f = Mathf.Max(0, vf), ba = Mathf.Max(0, -vf), le = Mathf.Max(0, vl), ri = Mathf.Max(0, -vl), s = f + ba + le + ri;
                f /= s; ba /= s; le /= s; ri /= s;
                // `fs` rises from 0 at 2.5 to 1 at 5 (jog to run); `run` rises from 0 at 5.2 to 1
                // at 6.4 (run to sprint).
                float fs = Mathf.Clamp01((sp - 2.5f) / 2.5f), run = Mathf.Clamp01((sp - 5.2f) / 1.2f);
                w[2] = mv * f * (1 - fs); w[3] = mv * f * fs * (1 - run); w[4] = mv * f * fs * run;                 // trucht/bieg/sprint w przód
                w[5] = mv * ba * (1 - fs); w[6] = mv * ba * fs;                                                     // trucht/bieg w tył
                w[7] = mv * le * (1 - fs); w[8] = mv * ri * (1 - fs); w[9] = mv * le * fs; w[10] = mv * ri * fs;    // krok/bieg w bok
                // Below 2.3 the forward jog weight shifts to walking, fully so at 1.7 and below.
                float wk = Mathf.Clamp01((2.3f - sp) / 0.6f); w[11] = w[2] * wk; w[2] *= 1 - wk;                    // z trucht do chód
            }
            // wagi brakujących klipów przechodzą na gotowość
            float absent = 0; for (int i = 0; i < LOCO.Length; i++) if (locoClip[i] == null) { absent += w[i]; w[i] = 0; }
            // If the ready pose is missing too, the absent weight is simply dropped.
            if (locoClip[0] != null) w[0] += absent;

            for (int i = 0; i < LOCO.Length; i++)
            {
                if (locoClip[i] == null) continue;
                // Standing loops run on their own timer; all moving loops share one phase, so the
                // feet stay in step while blending.
                loco[i].SetTime(i <= 1 ? st.idleT % locoClip[i].len : st.phase * locoClip[i].len);
                mixer.SetInputWeight(i, w[i] * (1 - aw));
            }
            if (act.IsValid()) mixer.SetInputWeight(LOCO.Length, aw);
            bool held = st.holdW > 1e-3f;
            // The pose is captured before evaluation so BlendBack can pull the animated pose back
            // toward it by `holdW`.
            if (held) Snapshot();
            graph.Evaluate(0);
            if (held) BlendBack(Smooth(Mathf.Clamp01(st.holdW)));
            // Applied after evaluation, so the head turn is added on top of the animated pose.
            if (!noLook) Look(st, headPitch, headYaw, aw);
        }
        void Look(State st, float pitch, float yaw, float aw)
        {
            var S = P.S; var tr = P.Go.transform;
            var up = tr.rotation * S.Up; var lf = tr.rotation * S.Left;
            var he = S.Bone("Head"); var ne = S.Bone("Neck");
            // Full action weight leaves 40% of the head turn; full hold weight removes it.
            float k = (1 - aw * 0.6f) * (1 - Mathf.Clamp01(st.holdW));   // słabszy obrót głowy w czasie akcji
            // Angles come in radians; the neck takes 30% and the head 70%, with yaw about the
            // character's up and pitch about its left, each scaled by its sign constant.
            Quaternion Q(float kk) { return Quaternion.AngleAxis(HEAD_YAW * yaw * Mathf.Rad2Deg * kk * k, up) * Quaternion.AngleAxis(HEAD_PITCH * pitch * Mathf.Rad2Deg * kk * k, lf); }
            if (ne != null) ne.rotation = Q(0.3f) * ne.rotation;
            if (he != null) he.rotation = Q(0.7f) * he.rotation;
        }

        Transform[] bones; Quaternion[] snapRot; Vector3 snapHips;
        void Snapshot()   // zapis pozy sprzed ewaluacji grafu
        {
            // Bones are cached on first use: every descendant whose name starts with "mixamorig".
            if (bones == null)
                bones = P.Go.GetComponentsInChildren<Transform>().Where(t => t.name.StartsWith("mixamorig")).ToArray();
            if (snapRot == null || snapRot.Length != bones.Length) snapRot = new Quaternion[bones.Length];
            for (int i = 0; i < bones.Length; i++) snapRot[i] = bones[i].localRotation;
            snapHips = P.S.Bone("Hips").localPosition;
        }
        /// <summary>
        /// At w=1 the captured pose, including the hips position, is restored exactly; smaller w
        /// mixes it with the graph output.
        /// </summary>
        void BlendBack(float w)
        {
            for (int i = 0; i < bones.Length; i++)
                bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, snapRot[i], w);
            var hips = P.S.Bone("Hips");
            hips.localPosition = Vector3.Lerp(hips.localPosition, snapHips, w);
        }
    }
}
