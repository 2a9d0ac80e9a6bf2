/*
 * Synchronises a two-computer volleyball match in which the host simulates and the guest only
 * displays and sends input. On the host, match events, line-ups and replay markers go out as
 * JSON-like dictionaries stamped with the shared clock, and Encode packs a binary state frame
 * about every 33 ms. The guest buffers those frames and interpolates them DELAY_MS behind the
 * newest one. It runs queued messages once its render clock passes their stamp and sends its key
 * presses and movement back, which the host applies to remoteCtl. Every athlete index, team index
 * and x/z coordinate is mirrored on the way into the guest, so each side sees its own team as team
 * 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Siatkówka - multiplayer: synchronizacja meczu między dwoma komputerami.
//   HOST - autorytatywny: symuluje mecz, wysyła zdarzenia ('ev'), skład ('roster'), powtórki ('replay'/'replayEnd')
//   oraz binarny stan gry ~30 Hz; wejście gościa ('in') trafia do kontrolera zdalnego (remoteCtl).
//   GOŚĆ - bez symulacji: interpoluje stan z bufora ramek z opóźnieniem DELAY_MS, zdarzenia wykonuje z kolejki
//   według zegara gospodarza, a swoje klawisze i ruch wysyła do gospodarza. Strony boiska są zamienione (MapIdx/MapTeam).
namespace Siatkowka
{
    public class MeczSieciowy
    {
        /// <summary>
        /// HostAfterUpdate compares this against Clock; at 60 frames per second a frame goes out
        /// about every second update.
        /// </summary>
        const float SNAP_MS = 33f;        // stan ~30 Hz
        /// <summary>
        /// The guest renders this far behind its newest frame, so usually two frames bracket the
        /// render time; the host also adds it to the remote controller's lag.
        /// </summary>
        const float DELAY_MS = 90f;       // opóźnienie interpolacji gościa
        const float INPUT_MS = 33f;       // wejście gościa ~30 Hz (nie co klatkę)
        /// <summary>
        /// Compared against siec.lastRx, which is kept in seconds and scaled by 1000 in GuestFrame.
        /// </summary>
        const float LOST_MS = 15000f;     // brak danych >15 s = utrata połączenia
        /// <summary>
        /// Measured from lastState, which only a state frame of the right length refreshes.
        /// </summary>
        const float STALL_MS = 2000f;     // brak stanu >2 s = zastój

        /// <summary>
        /// State frames carry indexes into these arrays, so both sides need the same order; a value
        /// missing from an array encodes as -1 through Array.IndexOf.
        /// </summary>
        static readonly string[] PHASES = { "idle", "prep", "serve", "rally", "point", "over", "drill", "drillEnd" };
        static readonly string[] KINDS = { "receive", "set", "free", "attack", "leave" };
        static readonly string[] TYPES = { "mocny", "plas", "kiwka", "dolem", "obicie", "słaby" };
        static readonly string[] PICKS = { "left", "quick", "right", "pipe", "dump" };
        /// <summary>
        /// PICK_KEYS gives the key label shown for each set option; SET_KEYS turns a guest key code
        /// into a pick for the local set hold.
        /// </summary>
        static readonly Dictionary<string, string> PICK_KEYS = new() { { "left", "1" }, { "quick", "2" }, { "right", "3" }, { "pipe", "4" }, { "dump", "Q" } };
        static readonly Dictionary<string, string> SET_KEYS = new() { { "Digit1", "left" }, { "Digit2", "quick" }, { "Digit3", "right" }, { "Digit4", "pipe" }, { "KeyQ", "dump" } };
        /// <summary>
        /// Both the guest's sending and the host's receiving filter keys through this set.
        /// </summary>
        static readonly HashSet<string> GAME_KEYS = new() { "Mouse0", "Space", "Digit1", "Digit2", "Digit3", "Digit4", "KeyQ", "KeyF" };  // klawisze gry
        static readonly HashSet<string> SKIP = new() { "teams", "newMatch" };  // zdarzenia niewysyłane do gościa

        // bufor stanu (float[], bez alokacji): 12×27 = 324 + nagłówek 48 = 372 f32 = 1488 B
        const int N_ATH = 12, ATH = 27, HEAD = 48;
        /// <summary>
        /// Each athlete block is x, z, feetY, yaw, lookYaw, lookPitch, a no-look flag, then 20
        /// values from cur; for example, athlete 3 starts at 48 + 3×27 = 129.
        /// </summary>
        public const int SIZE = HEAD + N_ATH * ATH;

        readonly Match match;
        readonly Siec siec;
        /// <summary>
        /// The guest invokes startReplay and stopReplay from its queue, and the host invokes
        /// skipReplay when a 'skip' message arrives.
        /// </summary>
        public Action<string, LineCall> startReplay;
        public Action stopReplay;
        public Action skipReplay;
        public Action onStall;
        public Action<string> onLost;

        public string role;                 // 'host'|'guest'|null
        /// <summary>
        /// t0 is the clock origin in milliseconds; the initial lastSnap of -1e9 makes the first
        /// HostAfterUpdate send a frame at once.
        /// </summary>
        float t0, lastSnap;
        /// <summary>
        /// due is the absolute match time of the jump, pw is the match time of the frame, and
        /// planned is the host's queued flag; match.spikeTimingOverride reads this.
        /// </summary>
        public (float due, float pw, bool planned)? timing;       // timing ataku po stronie gościa

        /// <summary>
        /// Reused by every Encode call; only the header is cleared each time because the athlete
        /// blocks are fully overwritten.
        /// </summary>
        readonly float[] buf = new float[SIZE];
        /// <summary>
        /// Reused instances that Apply fills and assigns to match.plan and match.block only when
        /// the frame says one exists.
        /// </summary>
        readonly Plan plan = new();
        readonly BlockInfo block = new();

        // GOŚĆ: bufor interpolacji
        readonly List<(float w, float[] f)> snaps = new();
        /// <summary>
        /// Messages stay in arrival order and run once their 'w' stamp is at or below renderW.
        /// </summary>
        readonly List<Dictionary<string, object>> queue = new();
        /// <summary>
        /// The guest's render clock in host milliseconds; it is null until the first frame arrives.
        /// </summary>
        float? renderW;
        /// <summary>
        /// stalled remembers the previous stall state so that onStall fires only on the transition
        /// into a stall.
        /// </summary>
        float lastState; bool stalled;
        /// <summary>
        /// A key's presence means it is held locally; the value is the press time in ms, used for
        /// the hold duration and to ignore repeated presses.
        /// </summary>
        readonly Dictionary<string, float> keyAt = new();
        /// <summary>
        /// Presses and releases waiting for the next 'in' message; after each send they are
        /// replaced with new lists.
        /// </summary>
        List<object> pendP = new(), pendR = new();
        float lastInput;

        public MeczSieciowy(Match match, Siec siec)
        {
            this.match = match; this.siec = siec;
            // Every match event passes through OnMatchEvent, which ignores it unless the role is
            // host.
            match.On((name, d) => OnMatchEvent(name, d));
        }

        public bool Active => role != null;
        public bool IsHost => role == "host";
        public bool IsGuest => role == "guest";
        float Clock => Time.realtimeSinceStartup * 1000 - t0;

        // HOST: kontroler zdalny tworzony z powitania gościa
        public void PrepareHost(Dictionary<string, object> hello)
        {
            // Builds the controller whose InputState ApplyRemoteInput fills; assist defaults to 1
            // when the hello carries none.
            match.remoteCtl = new Ctl { remote = true, pc = Json.Bool(hello, "pc"), assist = Json.Has(hello, "assist") ? (int)Json.Num(hello, "assist") : 1, input = new InputState() };
        }

        // HOST: start zegara wspólnego (t = now - t0 w ramce) i wysyłka składu
        public void StartHost()
        {
            // Resets the clock origin so that every 'w' stamp and frame time counts from this
            // call.
            role = "host"; t0 = Time.realtimeSinceStartup * 1000; lastSnap = -1e9f;
            SendRoster();
        }

        // HOST co klatkę po match.Update: czyszczenie chwilowego wejścia gościa, lag z RTT, wysyłka stanu co SNAP_MS
        public void HostAfterUpdate()
        {
            var c = match.remoteCtl;
            // pressed, released and held are one-update signals, so they are cleared after
            // match.Update has read them, while down persists between messages. For example, lag =
            // min(0.4, (120 + 90) / 1000) = 0.21 for an Rtt of 120, and any Rtt above 310 hits the
            // 0.4 cap.
            if (c != null) { c.input.pressed.Clear(); c.input.released.Clear(); c.input.held.Clear(); c.lag = Mathf.Min(0.4f, (siec.Rtt + DELAY_MS) / 1000); }
            var now = Clock;
            // lastSnap takes the send time rather than advancing by SNAP_MS, so a slow frame
            // delays the following sends as well.
            if (now - lastSnap >= SNAP_MS) { lastSnap = now; siec.SendState(Encode(now)); }
        }

        // HOST: wejście gościa ('in'): wciśnięte, puszczone (z czasem przytrzymania), ruch i celowanie w odbiciu lustrzanym
        void ApplyRemoteInput(Dictionary<string, object> msg)
        {
            var c = match.remoteCtl; if (c == null) return;
            var input = c.input;
            // A press also marks the key as down until its release arrives.
            foreach (var v in Json.Arr(msg, "p") ?? new List<object>()) if (v is string k && GAME_KEYS.Contains(k)) { input.pressed.Add(k); input.down.Add(k); }
            // Each release is [key, seconds held]; the hold time is stored only when present and
            // is clamped to 0..10.
            foreach (var v in Json.Arr(msg, "r") ?? new List<object>()) if (v is List<object> rr && rr.Count >= 1 && rr[0] is string k && GAME_KEYS.Contains(k)) { input.released.Add(k); input.down.Remove(k); if (rr.Count > 1 && rr[1] is double rh) input.held[k] = Mathf.Clamp((float)rh, 0, 10); }
            // Negating x and z turns the guest's view of the court into host coordinates, and a
            // missing number becomes 0.
            if (Json.Arr(msg, "m") is List<object> m && m.Count >= 2) c.move = new Vector3(-(float)(m[0] as double? ?? 0), 0, -(float)(m[1] as double? ?? 0));
            if (Json.Arr(msg, "a") is List<object> a && a.Count >= 2) c.aim = new Vector3(-(float)(a[0] as double? ?? 0), 0, -(float)(a[1] as double? ?? 0));
        }

        // skład: {playerId, libero:0|1} dla każdego zawodnika + kolejność drużyn jako indeksy
        void SendRoster()
        {
            // players gives [id, 1 or 0 for a libero config] per athlete index, and order lists
            // each team's athletes as indexes, which the guest remaps through MapIdx.
            var A = match.athletes;
            siec.SendData(new Dictionary<string, object> {
                ["t"] = "roster", ["w"] = (double)Clock,
                ["players"] = A.Select(P => (object)new List<object> { P.player.id, P.team == match.teams[P.teamIndex].liberoCfg ? 1.0 : 0.0 }).ToList(),
                ["order"] = match.teams.Select(t => (object)t.order.Select(P => (object)(double)A.IndexOf(P)).ToList()).ToList()
            });
        }

        // HOST: start i koniec powtórki
        public void SendReplay(string kind, LineCall call) { if (IsHost) siec.SendData(new Dictionary<string, object> { ["t"] = "replay", ["w"] = (double)Clock, ["k"] = kind, ["c"] = call != null ? SerLine(call) : null }); }
        public void SendReplayEnd() { if (IsHost) siec.SendData(new Dictionary<string, object> { ["t"] = "replayEnd", ["w"] = (double)Clock }); }
        // HOST: zdarzenia meczu (poza SKIP) do gościa; 'prep'/'sub' wysyła też skład
        void OnMatchEvent(string name, Ev d)
        {
            if (!IsHost || SKIP.Contains(name)) return;
            // The host-clock stamp lets the guest play the event at the same point as its
            // interpolated state.
            siec.SendData(new Dictionary<string, object> { ["t"] = "ev", ["w"] = (double)Clock, ["n"] = name, ["d"] = Ser(d) });
            // The roster is resent after 'prep' and 'sub' because the line-up may have changed.
            if (name == "prep" || name == "sub") SendRoster();
        }

        /// <summary>
        /// Rounds to three decimals and tags the list with "$v" so that DesV can recognise it.
        /// </summary>
        object SerV(Vector3 v) { double R(float x) => Math.Round(x * 1000) / 1000; return new Dictionary<string, object> { ["$v"] = new List<object> { R(v.x), R(v.y), R(v.z) } }; }
        /// <summary>
        /// Sends the athlete index tagged "$a", or null for no athlete.
        /// </summary>
        object SerA(Athlete P) => P != null ? new Dictionary<string, object> { ["$a"] = (double)match.athletes.IndexOf(P) } : null;
        Dictionary<string, object> SerLine(LineCall c) => new()
        {
            ["at"] = SerV(c.at), ["signed"] = (double)c.signed, ["isIn"] = c.isIn, ["time"] = (double)c.time,
            ["line"] = c.line, ["axis"] = c.axis, ["linePos"] = (double)c.linePos
        };
        Dictionary<string, object> Ser(Ev d)
        {
            var o = new Dictionary<string, object>();
            // Fields at -1 or null are left out; DesEv reads an absent team as -1 and an absent
            // string or athlete as null.
            if (d.team != -1) o["team"] = (double)d.team;
            if (d.winner != -1) o["winner"] = (double)d.winner;
            if (d.serving != -1) o["serving"] = (double)d.serving;
            if (d.player != null) o["player"] = SerA(d.player);
            if (d.attacker != null) o["attacker"] = SerA(d.attacker);
            if (d.setter != null) o["setter"] = SerA(d.setter);
            if (d.server != null) o["server"] = SerA(d.server);
            o["q"] = (double)d.q; o["power"] = (double)d.power; o["kmh"] = (double)d.kmh; o["vy"] = (double)d.vy; o["precision"] = (double)d.precision;
            if (d.type != null) o["type"] = d.type;
            if (d.kind != null) o["kind"] = d.kind;
            if (d.label != null) o["label"] = d.label;
            if (d.reason != null) o["reason"] = d.reason;
            if (d.setType != null) o["setType"] = d.setType;
            o["stuff"] = d.stuff; o["tool"] = d.tool; o["setOver"] = d.setOver; o["available"] = d.available; o["held"] = d.held;
            o["at"] = SerV(d.at);
            if (d.lineCall != null) o["lineCall"] = SerLine(d.lineCall);
            if (d.score != null) o["score"] = d.score.Select(x => (object)(double)x).ToList();
            if (d.sets != null) o["sets"] = d.sets.Select(x => (object)(double)x).ToList();
            return o;
        }

        // HOST: stan gry do bufora float[] (nagłówek + zawodnicy), bez alokacji nowych tablic stanu
        byte[] Encode(float now)
        {
            var m = match; var f = buf; var A = m.athletes; int Idx(Athlete P) => P != null ? A.IndexOf(P) : -1;
            var c = m.remoteCtl;
            // Slots such as 11 and 12 are written only conditionally, so clearing prevents stale
            // values from surviving.
            Array.Clear(f, 0, HEAD);
            f[0] = now; f[1] = m.time; f[2] = Array.IndexOf(PHASES, m.phase); f[3] = m.phaseTime; f[4] = m.serving;
            var pl = m.plan;
            int fl = 0;
            // Flag bits: 1 serve started, 2 ball live, 4 ball moving, 8 ball held, 16 landing
            // known; bits 32 to 512 cover plan state and are read back in Apply.
            if (m.serveStarted) fl |= 1; if (m.ballLive) fl |= 2; if (m.ballMoving) fl |= 4; if (m.ballHeld != null) fl |= 8; if (m.landing.HasValue) fl |= 16;
            if (pl != null) { if (pl.triggered) fl |= 32; if (pl.awaitPress) fl |= 64; if (pl.queued.HasValue || pl.jumpReq != null) fl |= 128; if (pl.bumpOver) fl |= 256; if (pl.reflex) fl |= 512; }
            f[5] = fl; f[6] = m.score[0]; f[7] = m.score[1]; f[8] = m.sets[0]; f[9] = m.sets[1]; f[10] = m.possession;
            if (m.landing.HasValue) { f[11] = m.landing.Value.x; f[12] = m.landing.Value.z; }
            // Slot 13 is -1 without a plan, and Apply then clears match.plan.
            f[13] = pl != null ? Array.IndexOf(KINDS, pl.kind) : -1; f[14] = pl != null ? pl.team : -1; f[15] = pl != null ? Idx(pl.player) : -1;
            f[16] = (pl != null && pl.type != null) ? Array.IndexOf(TYPES, pl.type) : -1;
            var bi = m.block; f[17] = bi != null ? bi.team : -1; f[18] = bi != null ? Idx(bi.primary) : -1; f[19] = bi != null ? Idx(bi.secondary) : -1;
            f[20] = c != null ? Idx(c.controlled) : -1;
            // Slot 23 is 2 for no preview and otherwise 1 or 0 for allowed.
            var sp = c?.setPreview; f[21] = sp != null ? Array.IndexOf(PICKS, sp.Value.pick) : -1; f[22] = sp != null ? Idx(sp.Value.A) : -1; f[23] = sp != null ? (sp.Value.allowed ? 1 : 0) : 2;
            // Slots 24 to 28 hold one athlete index per pick in PICKS order, or -1 when that
            // option is absent.
            for (int i = 0; i < PICKS.Length; i++) { var o = c?.setOptions?.FirstOrDefault(x => x.pick == PICKS[i]); f[24 + i] = o != null ? Idx(o.A) : -1; }
            var ts = m.remoteTeam >= 0 ? m.SpikeTimingFor(m.remoteTeam) : null;
            // Slot 29 holds the time to the jump relative to the frame, or NaN without spike
            // timing, which Apply uses to clear timing.
            f[29] = ts != null ? ts.Value.jumpAt - ts.Value.now : float.NaN; f[30] = ts is { queued: true } ? 1 : 0;
            f[31] = c?.serveType == "float" ? 1 : 0;
            var b = m.ball;
            f[32] = b.p.x; f[33] = b.p.y; f[34] = b.p.z; f[35] = b.spin.x; f[36] = b.spin.y; f[37] = b.spin.z; f[38] = b.v.x; f[39] = b.v.y; f[40] = b.v.z;
            for (int r = 0; r < N_ATH; r++)
            {
                var P = A[r]; int o = HEAD + r * ATH;
                f[o] = P.pos.x; f[o + 1] = P.pos.z; f[o + 2] = P.feetY; f[o + 3] = P.yaw; f[o + 4] = P.lookYaw; f[o + 5] = P.lookPitch;
                f[o + 6] = (P.action != null && P.action.def.NoLook) ? 1 : 0;
                Array.Copy(P.cur, 0, f, o + 7, 20);
            }
            // 372 floats give 1488 bytes; OnState accepts only exactly this length and copies them
            // back the same way.
            var bytes = new byte[SIZE * 4];
            Buffer.BlockCopy(f, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        // GOŚĆ: reset buforów i kolejki; timing ataku brany z ramek gospodarza
        public void StartGuest()
        {
            role = "guest"; t0 = Time.realtimeSinceStartup * 1000;
            snaps.Clear(); queue.Clear(); renderW = null; lastState = Time.realtimeSinceStartup * 1000; stalled = false;
            // Refreshing lastRx stops the watchdog from firing on a timestamp left over from
            // before the guest started.
            siec.lastRx = Time.realtimeSinceStartup; keyAt.Clear(); pendP = new(); pendR = new(); lastInput = 0; timing = null;
            // The match reads spike timing through this closure, so it sees whatever the latest
            // Apply wrote.
            match.spikeTimingOverride = () => timing;
        }

        public void Stop()
        {
            if (IsGuest) match.spikeTimingOverride = null;
            // The host clears the remote team and controller, so HostAfterUpdate and
            // ApplyRemoteInput no longer touch the guest's input.
            if (IsHost) { match.remoteTeam = -1; match.remoteCtl = null; }
            role = null; snaps.Clear(); queue.Clear();
        }

        // GOŚĆ: ramka stanu -> bufor (odrzuca złej długości i starsze), maksymalnie 40 ramek
        public void OnState(byte[] bytes)
        {
            // Frames are ignored outside the guest role or when their size is wrong.
            if (!IsGuest || bytes.Length != SIZE * 4) return;
            // lastState is refreshed before the order check, so a late or duplicate frame still
            // counts as a sign of life for the stall check.
            lastState = Time.realtimeSinceStartup * 1000;
            var f = new float[SIZE]; Buffer.BlockCopy(bytes, 0, f, 0, bytes.Length);
            // A frame not newer than the last one is dropped, which keeps snaps sorted for the
            // search in GuestFrame.
            if (snaps.Count > 0 && f[0] <= snaps[snaps.Count - 1].w) return;
            snaps.Add((f[0], f));
            // 40 frames cover about 1.3 s at 30 Hz.
            if (snaps.Count > 40) snaps.RemoveAt(0);
        }

        public void OnData(Dictionary<string, object> msg)
        {
            var t = Json.Str(msg, "t");
            if (IsHost)
            {
                if (t == "in") ApplyRemoteInput(msg);
                else if (t == "assist" && match.remoteCtl != null) { int v = (int)Json.Num(msg, "v", -1); if (v >= 0 && v <= 2) match.remoteCtl.assist = v; }
                else if (t == "skip") skipReplay?.Invoke();
            }
            else if (IsGuest)
            {
                // Guest messages are not handled here; they wait in the queue until the render
                // clock reaches their stamp.
                if (t == "ev" || t == "roster" || t == "replay" || t == "replayEnd") queue.Add(msg);
            }
        }

        // GOŚĆ co klatkę: czas rzeczywisty, watchdog, zegar renderW (skok przy odchyłce >400 ms, inaczej łagodne dociąganie), interpolacja między ramkami i wykonanie zdarzeń z kolejki
        public bool GuestFrame(float dtReal, bool replaying)
        {
            var m = match;
            float now = Time.realtimeSinceStartup * 1000;
            m.realTime += dtReal;
            // watchdog
            if (now - siec.lastRx * 1000 > LOST_MS) { onLost?.Invoke("Brak sygnału od gospodarza meczu."); return false; }
            bool stall = now - lastState > STALL_MS;
            if (stall && !stalled) onStall?.Invoke();
            stalled = stall;
            // Without frames there is no render clock, so queued messages wait as well.
            if (snaps.Count == 0) return false;
            float last = snaps[snaps.Count - 1].w;
            if (renderW == null) renderW = last - DELAY_MS;
            else { renderW += dtReal * 1000; float err = last - DELAY_MS - renderW.Value; renderW += Mathf.Abs(err) > 400 ? err : err * Mathf.Min(1f, dtReal * 2f); }
            float rw = renderW.Value;
            // During a replay the frames are not applied, but the clock and queue keep running.
            if (!replaying)
            {
                var a = snaps[0]; var b = snaps[0];
                // The search picks the newest frame at or before rw and the one after it. If rw
                // precedes every frame, both stay snaps[0]; if it passes the last frame, a equals
                // b, and in both cases u is 0.
                for (int i = snaps.Count - 1; i >= 0; i--) if (snaps[i].w <= rw) { a = snaps[i]; b = snaps[Mathf.Min(i + 1, snaps.Count - 1)]; break; }
                // For example, a.w = 1000, b.w = 1033 and rw = 1016.5 give u = 0.5.
                float u = b.w > a.w ? Mathf.Clamp01((rw - a.w) / (b.w - a.w)) : 0;
                Apply(a.f, b.f, u);
                while (snaps.Count > 3 && snaps[1].w < rw - 1000) snaps.RemoveAt(0);
            }
            // Events run after the state is applied, so listeners see the state of the same
            // moment.
            while (queue.Count > 0 && Json.Num(queue[0], "w", 0) <= rw) { var msg = queue[0]; queue.RemoveAt(0); HandleQueued(msg); }
            return true;
        }

        // GOŚĆ: zastosowanie interpolowanego stanu z zamianą stron (MapIdx/MapTeam, odbicie osi x/z)
        void Apply(float[] fa, float[] f, float u)
        {
            // fa is the earlier frame and f the later one; continuous values are interpolated, and
            // discrete ones such as flags and indexes come from f.
            var m = match; var A = m.athletes; var c = m.localCtl; int fl = (int)f[5];
            float LerpV(int o) => fa[o] + (f[o] - fa[o]) * u;
            Athlete AtId(int o) => f[o] >= 0 && f[o] < N_ATH ? A[MapIdx((int)f[o])] : null;
            m.time = LerpV(1);
            m.phase = f[2] >= 0 && f[2] < PHASES.Length ? PHASES[(int)f[2]] : "idle";
            m.phaseTime = LerpV(3);
            m.serving = MapTeam((int)f[4]);
            m.serveStarted = (fl & 1) != 0; m.ballLive = (fl & 2) != 0; m.ballMoving = (fl & 4) != 0; m.ballHeld = (fl & 8) != 0 ? A[0] : null;
            // The scores and sets swap so that the guest's own team sits at index 0.
            m.score = new[] { (int)f[7], (int)f[6] }; m.sets = new[] { (int)f[9], (int)f[8] };
            m.possession = MapTeam((int)f[10]);
            m.landing = (fl & 16) != 0 ? new Vector3(-f[11], 0, -f[12]) : null;
            if (f[13] >= 0 && f[13] < KINDS.Length)
            {
                plan.kind = KINDS[(int)f[13]]; plan.team = MapTeam((int)f[14]); plan.player = AtId(15);
                plan.type = f[16] >= 0 && f[16] < TYPES.Length ? TYPES[(int)f[16]] : null;
                plan.triggered = (fl & 32) != 0; plan.awaitPress = (fl & 64) != 0;
                // Only the presence of a queued jump is carried over; jumpReq is always cleared on
                // the guest.
                plan.queued = (fl & 128) != 0 ? ((float, float)?)(0f, 0f) : null; plan.jumpReq = null;
                plan.bumpOver = (fl & 256) != 0; plan.reflex = (fl & 512) != 0;
                m.plan = plan;
            }
            else m.plan = null;
            if (f[17] >= 0)
            {
                block.team = MapTeam((int)f[17]); block.primary = AtId(18); block.secondary = AtId(19);
                m.block = block;
            }
            else m.block = null;
            c.controlled = AtId(20);
            // A value of 0 or 1 means the host has a set preview.
            if (f[23] < 2)
            {
                c.setPreview = (f[21] >= 0 && f[21] < PICKS.Length ? PICKS[(int)f[21]] : null, AtId(22), f[23] == 1);
                // Options are built only for picks whose slot holds an athlete, with key labels
                // from PICK_KEYS.
                c.setOptions = PICKS.Select((pick, i) => f[24 + i] >= 0 ? new SetOption { pick = pick, key = PICK_KEYS[pick], A = AtId(24 + i), label = PickLabel(pick) } : null).Where(o => o != null).ToList();
                c.setAvail = PICKS.Select((pick, i) => (pick, f[24 + i] >= 0)).ToDictionary(x => x.pick, x => x.Item2);
            }
            else { c.setPreview = null; c.setOptions = null; }
            c.serveType = f[31] != 0 ? "float" : "jump";
            // Timing is interpolated only when both frames carry it; otherwise the later frame is
            // used. For example, m.time = 12.0 and f[29] = 0.35 give due = 12.35.
            timing = !float.IsNaN(f[29]) ? (m.time + (float.IsNaN(fa[29]) ? f[29] : LerpV(29)), m.time, f[30] != 0) : null;
            var bl = m.ball;
            // The ball position is interpolated, while spin and velocity come from the later
            // frame; all three are mirrored on x and z.
            bl.p = new Vector3(-LerpV(32), LerpV(33), -LerpV(34));
            bl.spin = new Vector3(-f[35], f[36], -f[37]); bl.v = new Vector3(-f[38], f[39], -f[40]);
            // zawodnicy
            float[] arm = new float[20];
            for (int r = 0; r < N_ATH; r++)
            {
                var P = A[MapIdx(r)]; int o = HEAD + r * ATH;
                for (int i = 0; i < 20; i++) arm[i] = LerpV(o + 7 + i);
                // Adding π turns the facing around after the mirror of x and z.
                P.ApplyNet(new Vector3(-LerpV(o), 0, -LerpV(o + 1)), LerpV(o + 2), AngLerp(fa[o + 3], f[o + 3], u) + Mathf.PI, LerpV(o + 4), LerpV(o + 5), f[o + 6] != 0, arm, P == c.controlled, bl.p);
            }
        }

        /// <summary>
        /// Interpolates along the shorter arc. For example, a = 3.0 and b = -3.0 give a difference
        /// of 0.283 through π, not -6.0 back through 0.
        /// </summary>
        static float AngLerp(float a, float b, float u) => a + Mathf.Atan2(Mathf.Sin(b - a), Mathf.Cos(b - a)) * u;
        /// <summary>
        /// For example, 2 maps to 8 and 9 maps to 3; applying it twice returns the original index.
        /// </summary>
        static int MapIdx(int i) => (i + 6) % N_ATH;                        // zamiana stron: zawodnicy 0-5 <-> 6-11
        static int MapTeam(int t) => t < 0 ? -1 : 1 - t;                    // zamiana drużyn 0 <-> 1, -1 bez zmian
        static string PickLabel(string pick) => pick switch
        {
            "left" => "Lewe skrzydło",
            "quick" => "Krótka",
            "right" => "Prawe skrzydło",
            "pipe" => "Druga linia",
            _ => "Kiwka rozgr.",
        };

        // GOŚĆ: wykonanie wiadomości z kolejki: skład, powtórka (tylko gdy opóźnienie <1,5 s), zdarzenie meczu
        void HandleQueued(Dictionary<string, object> msg)
        {
            var m = match; var c = m.localCtl;
            string t = Json.Str(msg, "t");
            if (t == "roster") { ApplyRoster(msg); return; }
            if (t == "replay")
            {
                if (renderW != null && renderW.Value - Json.Num(msg, "w", 0) < 1500) startReplay?.Invoke(Json.Str(msg, "k"), Json.Obj(msg, "c") != null ? DesLine(Json.Obj(msg, "c")) : null);
                return;
            }
            if (t == "replayEnd") { stopReplay?.Invoke(); return; }
            var ev = Json.Str(msg, "n"); var d = DesEv(Json.Obj(msg, "d") ?? new());
            if (ev == "prep" || ev == "serve") { c.charge = null; c.setHold = null; }     // nowa akcja kasuje lokalne ładowanie i wystawę
            // After DesEv's team mapping, team 0 is the guest's own team.
            if (ev == "setPrecision" && d.team == 0) c.setHold = null;
            if ((ev == "spikeStart" || ev == "spike") && d.team == 0) c.charge = null;
            // The guest's listeners then react as if the match had raised the event itself.
            m.Emit(ev, d);
        }

        // GOŚĆ: skład - podmiana zawodników wg id (ReplaceAthlete) i kolejność drużyn (MapTeam/MapIdx)
        void ApplyRoster(Dictionary<string, object> msg)
        {
            // Host index i fills guest slot MapIdx(i), and slots 0 to 5 belong to team 0.
            var m = match; var A = m.athletes;
            var list = Json.Arr(msg, "players") ?? new();
            for (int i = 0; i < list.Count && i < N_ATH; i++)
            {
                if (!(list[i] is List<object> pr) || pr.Count < 2) continue;
                var id = pr[0] as string;
                bool lib = pr[1] is double d && d != 0;
                int idx = MapIdx(i); var cur = A[idx]; int ti = idx < 6 ? 0 : 1;
                var team = m.teams[ti]; var cfg = lib ? team.liberoCfg : team.cfg;
                // An athlete is replaced only when the id or config differs and the id exists in
                // that team's definition; unknown ids are skipped.
                if (cur.player.id != id || cur.team != cfg)
                {
                    var pl = team.def.players.FirstOrDefault(p => p.id == id);
                    if (pl != null) m.ReplaceAthlete(team, cur, pl, cfg);
                }
            }
            if (Json.Arr(msg, "order") is List<object> order)
                for (int i = 0; i < order.Count && i < 2; i++)
                    if (order[i] is List<object> o) m.teams[MapTeam(i)].order = o.OfType<double>().Where(x => x >= 0 && x < N_ATH).Select(x => A[MapIdx((int)x)]).ToList();
        }

        /// <summary>
        /// Mirrors x and z to match Apply; anything malformed becomes the zero vector.
        /// </summary>
        Vector3 DesV(object o) { var d = o as Dictionary<string, object>; var v = d != null ? Json.Arr(d, "$v") : null; return v != null && v.Count >= 3 ? new Vector3(-(float)(double)v[0], (float)(double)v[1], -(float)(double)v[2]) : Vector3.zero; }
        Athlete DesA(object o) { var d = o as Dictionary<string, object>; return d != null && Json.Has(d, "$a") ? DesAIdx((int)Json.Num(d, "$a", -1)) : null; }
        Athlete DesAIdx(int idx) => idx >= 0 && idx < N_ATH ? match.athletes[MapIdx(idx)] : null;
        LineCall DesLine(Dictionary<string, object> c) => new()
        {
            at = DesV(c.TryGetValue("at", out var v) ? v : null), signed = (float)Json.Num(c, "signed", 0), isIn = Json.Bool(c, "isIn"),
            time = (float)Json.Num(c, "time", 0), line = Json.Str(c, "line"), axis = Json.Str(c, "axis"), linePos = -(float)Json.Num(c, "linePos", 0)
        };
        /// <summary>
        /// The pair is returned swapped, as in Apply, so index 0 is the guest's team.
        /// </summary>
        int[] DesPair(Dictionary<string, object> d, string k) { var a = Json.Arr(d, k); return a == null || a.Count < 2 ? null : new[] { (int)(double)a[1], (int)(double)a[0] }; }
        Ev DesEv(Dictionary<string, object> d)
        {
            int T(string k) => Json.Has(d, k) && d[k] is double n ? MapTeam((int)n) : -1;
            return new()
            {
                team = T("team"), winner = T("winner"), serving = T("serving"), player = DesA(d.TryGetValue("player", out var p1) ? p1 : null), attacker = DesA(d.TryGetValue("attacker", out var p2) ? p2 : null),
                setter = DesA(d.TryGetValue("setter", out var p3) ? p3 : null), server = DesA(d.TryGetValue("server", out var p4) ? p4 : null),
                q = (float)Json.Num(d, "q", 0), power = (float)Json.Num(d, "power", 0), kmh = (float)Json.Num(d, "kmh", 0), vy = (float)Json.Num(d, "vy", 0), precision = (float)Json.Num(d, "precision", 0),
                type = Json.Str(d, "type"), kind = Json.Str(d, "kind"), label = Json.Str(d, "label"), reason = Json.Str(d, "reason"), setType = Json.Str(d, "setType"),
                stuff = Json.Bool(d, "stuff"), tool = Json.Bool(d, "tool"), setOver = Json.Bool(d, "setOver"), available = Json.Bool(d, "available"), held = Json.Bool(d, "held"),
                at = DesV(d.TryGetValue("at", out var pv) ? pv : null), lineCall = Json.Obj(d, "lineCall") != null ? DesLine(Json.Obj(d, "lineCall")) : null, score = DesPair(d, "score"), sets = DesPair(d, "sets")
            };
        }

        // GOŚĆ: wciśnięcia/puszczenia klawiszy gry i ruch do gospodarza, co INPUT_MS lub od razu przy zmianie klawiszy
        public void GuestInput(InputState input, bool enabled)
        {
            if (!IsGuest) return;
            var c = match.localCtl; float now = Time.realtimeSinceStartup * 1000;
            if (enabled && input != null)
            {
                foreach (var k in input.pressed)
                    if (GAME_KEYS.Contains(k) && !keyAt.ContainsKey(k)) { keyAt[k] = now; pendP.Add(k); LocalPress(k); }
                foreach (var k in input.released)
                    if (keyAt.ContainsKey(k)) { pendR.Add(new List<object> { k, R3((now - keyAt[k]) / 1000) }); keyAt.Remove(k); LocalRelease(k); }
            }
            else if (keyAt.Count > 0) { foreach (var kv in keyAt) { pendR.Add(new List<object> { kv.Key, R3((now - kv.Value) / 1000) }); LocalRelease(kv.Key); } keyAt.Clear(); }
            // Key changes go out at once; otherwise movement and aim are resent at most every
            // INPUT_MS.
            if (pendP.Count == 0 && pendR.Count == 0 && now - lastInput < INPUT_MS) return;
            // Movement is zeroed while disabled, but aim is always sent.
            lastInput = now; var mv = enabled ? c.move : Vector3.zero;
            siec.SendData(new Dictionary<string, object> { ["t"] = "in", ["p"] = pendP, ["r"] = pendR, ["m"] = new List<object> { R3(mv.x), R3(mv.z) }, ["a"] = new List<object> { R3(c.aim.x), R3(c.aim.z) } });
            pendP = new(); pendR = new();
        }
        static double R3(float x) => Math.Round(x * 1000f) / 1000;

        // GOŚĆ: poziom wspomagania i pominięcie powtórki
        public void SendAssist(int v) { if (IsGuest) siec.SendData(new Dictionary<string, object> { ["t"] = "assist", ["v"] = (double)v }); }
        public void SendSkip() { if (IsGuest) siec.SendData(new Dictionary<string, object> { ["t"] = "skip" }); }

        // GOŚĆ: lokalny podgląd - ładowanie zagrywki/ataku i wybór wystawy
        void LocalPress(string c)
        {
            var m = match; var ctl = m.localCtl; var pl = m.plan;
            // Locally, team 0 is the guest's own team; only Mouse0 starts a serve charge, and that
            // only before the serve starts.
            if (m.phase == "serve" && m.serving == 0 && !m.serveStarted)
            {
                if (c == "Mouse0") ctl.charge = (m.realTime, true, null, c, null);
                return;
            }
            if (pl != null && pl.team == 0 && pl.kind == "attack" && m.ballLive)
            {
                // The charge window is open while the plan awaits a press, or while it is neither
                // triggered nor queued.
                bool open = pl.awaitPress || (!pl.triggered && pl.queued == null);
                // A PC controller charges with Mouse0; otherwise only Digit1 to Digit4 do, which
                // the length-6 and final-character checks enforce.
                if ((ctl.pc ? c == "Mouse0" : c.StartsWith("Digit") && c.Length == 6 && c[5] >= '1' && c[5] <= '4') && open && ctl.charge == null)
                { ctl.charge = (m.realTime, false, pl, c, null); }
                return;
            }
            if (pl != null && pl.team == 0 && (pl.kind == "receive" || pl.kind == "set"))
            {
                // A set hold starts only for a pick that the last frame marked as available.
                if (m.ballLive && SET_KEYS.TryGetValue(c, out var pick) && ctl.setAvail != null && ctl.setAvail.TryGetValue(pick, out bool a) && a)
                    ctl.setHold = (pick, c, m.realTime, null);
            }
        }
        void LocalRelease(string c)
        {
            var m = match; var ctl = m.localCtl;
            // Only releasing the key that started the charge clears it.
            if (ctl.charge != null && ctl.charge.Value.key == c) ctl.charge = null;
            // The hold value is set once, on the first release of the key that started the hold,
            // through SetHoldValue.
            if (ctl.setHold is { hold: null } sh && sh.key == c) ctl.setHold = (sh.pick, sh.key, sh.tDown, m.SetHoldValue(ctl));
        }
    }
}
