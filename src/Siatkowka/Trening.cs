using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Siatkowka {
// Trening zawodników. Jedyny sędzia to mecz, więc tu podajemy MachineShot
// i reagujemy na zdarzenia "drillBall"/"touch".
public class Trening {
    /// <summary>
    /// Array order is the drill order: BeginDrill advances by index, and the id strings select
    /// behaviour in SetupRep, Fire and OnEvent.
    /// </summary>
    public static readonly Drill[] DRILLS = new[] {
        new Drill { id="reception", name="Przyjęcie i akcja", reps=6,
            goal="Maszyna zagrywa na Twoją stronę. Przyjęcie idzie automatycznie (WASD koryguje). Przytrzymaj 1–4, żeby wystawić, po wystawie wybierz 1 mocny, 2 plas albo 3 kiwka i puść LPM, gdy pierścień zamknie się na piłce.",
            goalTouch="Maszyna zagrywa na Twoją stronę. Przyjęcie idzie automatycznie (joystick koryguje). Przytrzymaj przycisk wystawy, a po wystawie Mocny, Plas albo Kiwka – puść w rytm pierścienia." },
        new Drill { id="attack", name="Rodzaje ataku", reps=6,
            goal="Trener podrzuca do rozgrywającego, po drugiej stronie stoi blok. 1 mocny, 2 plas, 3 kiwka, 4 przebicie dołem; przytrzymaj LPM (siła) i puść = wyskok. W locie możesz jeszcze zmienić uderzenie.",
            goalTouch="Trener podrzuca do rozgrywającego, po drugiej stronie stoi blok. Mocny, Plas, Kiwka albo Dołem – przytrzymaj i puść = wyskok. W locie możesz jeszcze zmienić uderzenie." },
        new Drill { id="block", name="Blok", reps=6,
            goal="Rywal rozgrywa i atakuje. Wyskocz Spacją w momencie uderzenia, A/D przesuwa Cię wzdłuż siatki.",
            goalTouch="Rywal rozgrywa i atakuje. Dotknij Blok w momencie uderzenia, joystick przesuwa Cię wzdłuż siatki." },
        new Drill { id="defense", name="Obrona", reps=6,
            goal="Maszyna atakuje z podestu. Czerwony znacznik pokazuje miejsce uderzenia: dobiegnij tam WASD, zanim padnie strzał.",
            goalTouch="Maszyna atakuje z podestu. Czerwony znacznik pokazuje miejsce uderzenia: dobiegnij tam joystickiem, zanim padnie strzał." },
        new Drill { id="serve", name="Zagrywka na cel", reps=6,
            goal="Traf w złotą strefę. Mysz przesuwa cel; 1 z wyskoku, 2 flot; przytrzymaj LPM i puść w dobrym momencie – pasek siły krąży.",
            goalTouch="Traf w złotą strefę. Przytrzymaj Zagrywkę, przeciągnij palcem, żeby wycelować, i puść. Skok / flot zmienia zagrywkę." },
    };

    /// <summary>
    /// Serve targets in Cfg.ToWorld(1, …) coordinates, picked by rep % 6, so rep 2 aims at (5, 0)
    /// and rep 6 wraps back to the first zone.
    /// </summary>
    static readonly Vector2[] SERVE_ZONES = {
        new Vector2(7.5f, 3f), new Vector2(7.5f, -3f), new Vector2(5f, 0f),
        new Vector2(2.2f, -3f), new Vector2(8f, 0f), new Vector2(2.6f, 3f)
    };
    /// <summary>
    /// Maps match reason codes to labels; any reason not listed falls back to a generic label in
    /// OnEvent.
    /// </summary>
    static readonly Dictionary<string, string> WHY = new Dictionary<string, string> {
        { "aut", "Aut" }, { "antenka", "Antenka" }, { "pod siatką", "Pod siatką" }
    };

    public class Drill {
        public string id, name, goal, goalTouch;
        public int reps;
    }
    /// <summary>
    /// Per-drill totals, one per drill, created fresh by Start; score adds each rep's points and
    /// reps counts only counted reps.
    /// </summary>
    public class Result { public float score; public int reps; }
    /// <summary>
    /// Shared payload for every emitted event, each filling only its own fields: "drillStart" sets
    /// index, drill and total; "rep" sets points, label, rep, reps and score; "drillDone" sets
    /// index, drill, score and reps; "trainingDone" sets results.
    /// </summary>
    public class TrainingEv {
        public float points, score;
        public string label;
        public int rep, reps;
        public int index, total;
        public Drill drill;
        public Result[] results;
    }

    readonly Match match;
    readonly List<Action<string, TrainingEv>> listeners = new List<Action<string, TrainingEv>>();
    public bool active;
    public int drill, rep;
    /// <summary>
    /// "wait" while the ball sits in the muzzle before Fire, "live" while events are scored, "done"
    /// from FinishRep until the next SetupRep.
    /// </summary>
    string repState = "done"; // 'wait' | 'live' | 'done'
    public string RepState => repState;
    public Result[] results;
    (Athlete, bool, bool) ev;   // block: zawodnik | touch: piłka dotknięta | block: atak przeszedł
    (float at, Action fn)? todo;
    /// <summary>
    /// fireAt is the match time at which Update calls Fire; height is the stand height, which
    /// Update reuses to keep the head on top during recoil.
    /// </summary>
    float fireAt, height = 1f;
    Vector3 dir = Vector3.right, defTarget;
    readonly Transform machine, stand, head;
    /// <summary>
    /// Set to 1 by Fire and decayed by 4 per second, so the kick lasts 0.25 s; the head's backward
    /// offset 0.12·sin(recoil·π) is largest at recoil 0.5.
    /// </summary>
    float recoil;
    Vector3 muzzle;
    /// <summary>
    /// Floor markers created hidden: zone is the 1.4 m serve target ring and warn the 0.6 m defence
    /// target ring.
    /// </summary>
    public readonly Transform zone, warn;

    /// <summary>
    /// Builds the machine model under Js.Root and keeps it hidden until a non-serve rep shows it.
    /// </summary>
    public Trening(Match match) {
        this.match = match;
        machine = Js.Group(Js.Root, 0, 0, 0, "Maszyna do piłek");
        var dark = Js.Mat(Js.Hex(0x24324A), 0.55f);
        var lite = Js.Mat(Js.Hex(0xFFD23F), 0.45f);
        stand = Box(machine, Vector3.zero, new Vector3(0.9f, 1, 0.9f), dark, "podest");
        head = Js.Group(machine, 0, 0, 0, "głowica");
        Box(head, Vector3.zero, new Vector3(0.7f, 0.42f, 0.62f), dark, "obudowa");
        foreach (float z in new[] { -0.2f, 0.2f }) {
            var wheel = Js.Mesh(Geo.Cylinder(0.19f, 0.19f, 0.07f, 22, false).ToMesh("koło"), lite, head, 0.12f, 0.05f, z, true, "koło");
            wheel.localRotation = Js.XYZ(Mathf.PI / 2, 0, 0);
        }
        var barrel = Js.Group(head, 0.3f, 0.12f, 0, "lufa");
        barrel.localRotation = Js.XYZ(0, 0, 0.35f);
        Js.Mesh(Geo.Cylinder(0.12f, 0.15f, 0.6f, 18, true).ToMesh("lufa"), lite, barrel, 0.3f, 0, 0, true, "rura")
          .localRotation = Js.XYZ(0, 0, -Mathf.PI / 2);
        Js.Mesh(Geo.Cylinder(0.3f, 0.18f, 0.35f, 18, true).ToMesh("kosz"), dark, head, -0.15f, 0.38f, 0, true, "kosz");
        Material ball = Js.Mat(Js.Hex(0xF7C800), 0.5f), motif = Js.Mat(Js.Hex(0x1F4FD0), 0.5f);
        var balls = new[] { new Vector3(-0.2f, 0.5f, 0.08f), new Vector3(-0.1f, 0.52f, -0.1f), new Vector3(-0.08f, 0.6f, 0.06f) };
        for (int i = 0; i < balls.Length; i++)
            Js.Mesh(Geo.Sphere(0.105f, 14, 10, 0, Mathf.PI * 2, 0, Mathf.PI).ToMesh("piłka"), i % 2 == 1 ? motif : ball,
                    head, balls[i].x, balls[i].y, balls[i].z, true, "piłka");
        machine.gameObject.SetActive(false);
        zone = Ring(0xFFD23F, 1.4f, 0.22f, "Strefa zagrywki");
        warn = Ring(0xFF4D5E, 0.6f, 0.30f, "Miejsce ataku maszyny");
        // Subscribes once per instance; OnEvent itself ignores events unless a drill is active and
        // live.
        match.On(OnEvent);
    }

    /// <summary>
    /// Destroys the cube's collider, so the part has only its mesh and renderer.
    /// </summary>
    static Transform Box(Transform parent, Vector3 pos, Vector3 size, Material m, string name) {
        var o = GameObject.CreatePrimitive(PrimitiveType.Cube);
        o.name = name;
        UnityEngine.Object.Destroy(o.GetComponent<Collider>());
        o.transform.SetParent(parent, false);
        o.transform.localPosition = pos;
        o.transform.localScale = size;
        o.GetComponent<Renderer>().sharedMaterial = m;
        return o.transform;
    }
    /// <summary>
    /// The disc colour blends from dark toward the ring colour by shade·2, e.g. shade 0.22 gives
    /// 44%; the rim is a 0.07-wide band raised 0.001 above the disc.
    /// </summary>
    static Transform Ring(int color, float r, float shade, string name) {
        var group = Js.Group(Js.Root, 0, 0.022f, 0, name);
        var c = Js.Hex(color);
        Js.Mesh(Geo.Ring(0, r - 0.07f, 48).RotateX(-Mathf.PI / 2).ToMesh("tarcza"),
                Js.Mat(Color.Lerp(Js.Hex(0x1C2230), c, shade * 2), 0.9f), group, 0, 0, 0, false, "tarcza");
        Js.Mesh(Geo.Ring(r - 0.07f, r, 48).RotateX(-Mathf.PI / 2).ToMesh("obręcz"),
                Js.Mat(c, 0.6f), group, 0, 0.001f, 0, false, "obręcz");
        group.gameObject.SetActive(false);
        return group;
    }
    /// <summary>
    /// The stand is scaled to height h and centred at h/2 so its base stays on the floor. The yaw
    /// atan2(-dir.z, dir.x) turns the model's local +X, along which the barrel points, onto dir.
    /// </summary>
    void SetPose(Vector3 pos, float h, Vector3 aim) {
        height = h;
        machine.localPosition = new Vector3(pos.x, 0, pos.z);
        stand.localScale = new Vector3(0.9f, h, 0.9f);
        stand.localPosition = new Vector3(0, h / 2, 0);
        head.localPosition = new Vector3(0, h + 0.22f, 0);
        dir = new Vector3(aim.x - pos.x, 0, aim.z - pos.z).normalized;
        machine.localRotation = Js.XYZ(0, Mathf.Atan2(-dir.z, dir.x), 0);
        // Example: pos (11.8, 0, 0), h 1.5 and aim at the origin give dir (-1, 0, 0) and a muzzle
        // at (10.95, 2.05, 0).
        muzzle = new Vector3(pos.x, h + 0.55f, pos.z) + dir * 0.85f;
    }

    public void On(Action<string, TrainingEv> fn) => listeners.Add(fn);
    /// <summary>
    /// Iterates over a copy, so a listener may subscribe further listeners during dispatch.
    /// </summary>
    void Emit(string name, TrainingEv d) { foreach (var fn in listeners.ToArray()) fn(name, d); }

    public Drill Cur => DRILLS[drill];

    /// <summary>
    /// Drills before from keep zero results, because every Result is recreated here.
    /// </summary>
    public void Start(int from = 0) {
        var m = match;
        m.NewMatch(0, -1);
        m.training = this;
        active = true;
        results = DRILLS.Select(d => new Result()).ToArray();
        BeginDrill(from);
    }

    public void Stop() {
        active = false;
        todo = null;
        machine.gameObject.SetActive(false);
        zone.gameObject.SetActive(false);
        warn.gameObject.SetActive(false);
        match.ClearTraining();
    }

    /// <summary>
    /// The deadline is in match time, not wall time.
    /// </summary>
    void Later(float delay, Action fn) => todo = (match.time + delay, fn);

    void BeginDrill(int i) {
        var m = match;
        var d = DRILLS[i];
        todo = null;             // a skip drops what the old drill still had pending
        drill = i; rep = 0;
        m.ClearTraining();
        m.training = this;
        m.userTeam = 0;
        m.assist = d.id == "defense" ? 0 : 1;   // bez asysty użytkownik sam dobiega i zbija pierwsze podanie
        var cpu = m.teams[1];
        cpu.passive = d.id != "block";          // blok: rywal gra aktywnie
        for (int r = 0; r < 6; r++) {
            // w ataku rywal wystawia tylko blok, w pozostałych ćwiczeniach (poza blokiem) jego pole jest puste
            bool show = d.id == "block" ||
                        (d.id == "attack" && r >= 1 && r <= 3);
            // In the attack drill only rotation slots 1–3 stay active; in reception, defence and
            // serve every opponent is made inactive.
            m.SetInactive(cpu.order[r], !show);
        }
        Emit("drillStart", new TrainingEv { index = i, drill = d, total = DRILLS.Length });
        SetupRep(3.2f);          // fireAt liczone z time, a pauza zamraża time
    }

    /// <summary>
    /// Resets per-rep flags, markers, forced control and manual holds before posing the machine;
    /// delay is the wait before Fire, 3.2 s at a drill's start and 1.6 s between reps.
    /// </summary>
    void SetupRep(float delay) {
        var m = match;
        string id = Cur.id;
        repState = "wait";
        ev = (null, false, false);
        zone.gameObject.SetActive(false);
        warn.gameObject.SetActive(false);
        m.forcedControl = null; m.forcedReceiver = null;
        foreach (var a in m.athletes) {
            a.manualHold = false;
        }
        machine.gameObject.SetActive(id != "serve");

        // No machine shot here: the rep goes live at once and waits for the user's serve, and
        // Update never calls Fire for this drill.
        if (id == "serve") {
            m.serving = 0;
            m.PrepServe();
            var zn = SERVE_ZONES[rep % SERVE_ZONES.Length];
            var wp = Cfg.ToWorld(1, zn.x, zn.y);
            zone.localPosition = new Vector3(wp.x, 0.022f, wp.z);
            zone.gameObject.SetActive(true);
            repState = "live";
            return;
        }

        m.ResetRally();
        m.phase = "drill";
        m.phaseTime = 0;
        // Indexed by team index, user side first; an "idle" team is still placed in the defence
        // formation below.
        var modes = id == "reception" ? new[] { "receive", "idle" }
                  : id == "attack" ? new[] { "attack", "defense" }
                  : id == "block" ? new[] { "defense", "attack" }
                  : new[] { "defense", "idle" };
        m.drillModes = modes;
        foreach (var t in m.teams) {
            for (int r = 0; r < 6; r++) {
                var a = t.order[r];
                if (a.inactive) continue;
                a.target = m.FormationTarget(t, r, modes[t.index] == "idle" ? "defense" : modes[t.index]);
                a.Teleport(a.target.x, a.target.z, -t.side * Mathf.PI / 2);
                a.stance = "ready";
                a.SetFacePointBall();
            }
        }

        if (id == "reception") {
            SetPose(new Vector3(11.8f, 0, Cfg.Rand(-2.5f, 2.5f)), 1.5f, Vector3.zero);
        } else if (id == "attack") {
            SetPose(new Vector3(-5.6f, 0, 2.2f), 0.6f, Cfg.ToWorld(-1, 0.9f, 1));
        } else if (id == "block") {
            SetPose(new Vector3(5.6f, 0, -2.2f), 0.6f, Cfg.ToWorld(1, 0.9f, 1));
        } else if (id == "defense") {
            float bz = Cfg.Rand(-2.5f, 2.5f);
            // Picks one of rotation slots 0, 4 and 5 at random, since the integer Random.Range
            // excludes its upper bound 3.
            var a = new[] { 0, 4, 5 }.Select(r => m.teams[0].order[r]).ToArray()[UnityEngine.Random.Range(0, 3)];
            var t = a.pos;
            float an = Cfg.Rand(0, Mathf.PI * 2), dist = Cfg.Rand(1.3f, 2.8f);
            // The target lies 1.3–2.8 m from the chosen player in a random direction, then is
            // clamped to x −8.6…−3.5 and z ±4.2; e.g. a player at (-6, 0, 0) with angle 0 and
            // distance 2 gives (-4, 0, 0).
            t.x = Cfg.Clamp(t.x + Mathf.Cos(an) * dist, -8.6f, -3.5f);
            t.z = Cfg.Clamp(t.z + Mathf.Sin(an) * dist, -4.2f, 4.2f);
            defTarget = t;
            warn.localPosition = new Vector3(t.x, 0.022f, t.z);
            warn.gameObject.SetActive(true);
            m.forcedControl = a;       // dobiega jeden wskazany zawodnik, a nie najbliższy
            m.forcedReceiver = a;
            SetPose(new Vector3(1.6f, 0, bz), 2.55f, t);
        }
        // The ball is parked motionless at the muzzle until Fire launches it.
        m.ball.p = muzzle;
        m.ball.v = Vector3.zero;
        m.ball.spin = Vector3.zero;
        fireAt = m.time + delay;
    }

    /// <summary>
    /// Each drill's shot comes from the muzzle set by SetupRep; recoil starts the head's kick
    /// animation.
    /// </summary>
    void Fire() {
        var m = match;
        string id = Cur.id;
        repState = "live";
        recoil = 1;
        var from = muzzle;

        if (id == "reception") {
            var to = Cfg.ToWorld(-1, Cfg.Rand(4.2f, 8), Cfg.Rand(-3.6f, 3.6f));
            to.y = 0.105f;
            // Even reps use the 0.95–1.15 range with a spin vector of 30 perpendicular to the
            // flight line; odd reps use 1.3–1.5, no spin and 3.6 in the eighth argument.
            bool flat = rep % 2 == 0;
            var dn = new Vector3(to.x - from.x, 0, to.z - from.z).normalized;
            m.MachineShot(from, to, flat ? Cfg.Rand(0.95f, 1.15f) : Cfg.Rand(1.3f, 1.5f),
                flat ? Vector3.Cross(Vector3.up, dn) * 30 : Vector3.zero,
                1, 1, "serve", flat ? 0 : 3.6f, true);
        } else if (id == "attack" || id == "block") {
            // s selects the side: −1 sends the ball toward the user's half for attack, +1 to the
            // rival's half for block.
            float s = id == "attack" ? -1 : 1;
            var to = Cfg.ToWorld(s, 0.9f, 1.0f);
            to.y = 2.45f;       // minimalnie powyżej siatki
            m.MachineShot(from, to, 1.35f, Vector3.zero, s < 0 ? 0 : 1, 1, "receive", 0, false);
        } else if (id == "defense") {
            var to = defTarget;
            to.y = 0.105f;
            var dn = new Vector3(to.x - from.x, 0, to.z - from.z).normalized;
            // The marker is hidden at the moment of the shot, so the player must already be there.
            warn.gameObject.SetActive(false);
            m.MachineShot(from, to, 0.6f, Vector3.Cross(Vector3.up, dn) * 30, 1, 3, "spike", 0, true);
        }
    }

    void OnEvent(string name, Ev d) {
        // Events arriving after FinishRep or while waiting are ignored, so a rep is never scored
        // twice.
        if (!active || repState != "live") return;
        string id = Cur.id;

        if (id == "reception" || id == "attack") {
            if (name != "drillBall") return;
            if (d.winner == 0) {
                string label = d.reason == "obicie" ? "Obicie bloku – punkt!"
                    : d.team == 1 ? "Piłka od bloku w aut – punkt!" : "Punkt z ataku!";
                FinishRep(1, label);
            } else if (d.kind == "serve") FinishRep(0, "Przyjęcie nieudane");
            else if (d.kind == "block") FinishRep(0, "Zablokowany!");
            else FinishRep(0, d.reason != null && WHY.ContainsKey(d.reason) ? WHY[d.reason] : "Akcja nieudana");
        } else if (id == "block") {
            // Only the first user block in a rep counts; stuff is captured now because the result
            // is reported 1 s later.
            if (name == "block" && d.player != null && d.player.teamIndex == 0 && ev.Item1 == null) {
                ev.Item1 = d.player;
                bool stuff = d.stuff;
                Later(1.0f, () => FinishRep(stuff ? 2 : 1, stuff ? "Czapa! Blok punktowy" : "Dotknięcie bloku"));
            } else if (name == "spike" && d.team == 1) {
                ev.Item3 = true;
                // If no block is recorded within 1.7 s the rep scores 0; a block arriving
                // meanwhile replaces this pending check with its own result.
                Later(1.7f, () => { if (ev.Item1 == null) FinishRep(0, "Atak przeszedł obok bloku"); });
            } else if (name == "drillBall" && !ev.Item3) {
                // A rally ending before any rival spike is not counted, so the same rep number is
                // repeated.
                FinishRep(0, "Rywal nie dograł akcji – powtarzamy", false);
            }
        } else if (id == "defense") {
            if (name == "touch" && d.team == 0 && !ev.Item2) {
                ev.Item2 = true;
                // Touch quality of at least 0.55 earns a full point, anything lower half a point.
                bool good = d.q >= 0.55f;
                Later(1.1f, () => FinishRep(good ? 1 : 0.5f, good ? "Dobra obrona!" : "Podbita, ale niedokładnie"));
            } else if (name == "drillBall" && !ev.Item2) {
                FinishRep(0, "Nie obronione");
            }
        } else if (id == "serve") {
            if (name != "drillBall") return;
            if (d.winner != 0) { FinishRep(0, d.reason != null && WHY.ContainsKey(d.reason) ? WHY[d.reason] : "Siatka"); return; }
            // Distance from the landing point to the zone centre: up to 1.4 m, the ring's radius,
            // scores 1; e.g. 2.0 m scores 0.5 with the label "2.0 m".
            float dz = Cfg.Hypot(d.at.x - zone.localPosition.x, d.at.z - zone.localPosition.z);
            if (dz <= 1.4f) FinishRep(1, "W strefę!");
            else FinishRep(0.5f, "W boisku, " + dz.ToString("0.0") + " m od strefy");
        }
    }

    /// <summary>
    /// With count false neither rep nor score changes, so the next SetupRep replays the same rep
    /// and serve zone.
    /// </summary>
    void FinishRep(float points, string label, bool count = true) {
        if (repState != "live") return;
        repState = "done";
        var m = match;
        if (m.ballLive) m.StopRally();
        var row = results[drill];
        if (count) {
            row.score += points;
            row.reps++;
            rep++;
        }
        int reps = Cur.reps;
        Emit("rep", new TrainingEv { points = points, label = label, rep = rep, reps = reps, score = row.score });
        // After the last rep, "drillDone" follows 1.8 s later and the next drill or "trainingDone"
        // 2.6 s after that, each step queued from inside the previous one.
        if (rep >= reps) {
            Later(1.8f, () => {
                Emit("drillDone", new TrainingEv { index = drill, drill = Cur, score = row.score, reps = reps });
                if (drill + 1 < DRILLS.Length) Later(2.6f, () => BeginDrill(drill + 1));
                else Later(2.6f, () => {
                    Emit("trainingDone", new TrainingEv { results = results });
                    machine.gameObject.SetActive(false);
                    zone.gameObject.SetActive(false);
                });
            });
        } else {
            Later(1.8f, () => SetupRep(1.6f));
        }
    }

    /// <summary>
    /// On the last drill this only ends the current rep and rally, leaving training on that drill
    /// without emitting "trainingDone".
    /// </summary>
    public void SkipDrill() {
        if (!active) return;
        repState = "done";
        if (match.ballLive) match.StopRally();
        if (drill + 1 < DRILLS.Length) BeginDrill(drill + 1);
    }

    public void Update(float dt) {
        recoil = Mathf.Max(0, recoil - dt * 4);
        head.localPosition = new Vector3(-0.12f * Mathf.Sin(recoil * Mathf.PI), height + 0.22f, 0);
        if (!active) return;
        var m = match;
        if (todo != null && m.time >= todo.Value.at) { var f = todo.Value.fn; todo = null; f(); }
        // While waiting, the ball is pinned to the muzzle each frame until fireAt is reached.
        if (repState == "wait" && Cur.id != "serve") {
            // piłka czeka w głowicy, a (0,0,0) byłoby dla gry wewnątrz pola
            m.ball.p = muzzle;
            m.ball.v = Vector3.zero;
            if (m.time >= fireAt) Fire();
        }
        if (warn.gameObject.activeSelf) {
            // Pulses the warning ring's size by ±8% while it is visible.
            float s = 1 + 0.08f * Mathf.Sin(m.time * 10);
            warn.localScale = new Vector3(s, 1, s);
        }
    }

    /// <summary>
    /// done is the 1-based current rep capped at reps, so after 6 of 6 it shows 6 rather than 7;
    /// null means no training is running.
    /// </summary>
    public (int ci, int count, string name, int done, int need, float pts)? Status() {
        if (!active) return null;
        var row = results[drill];
        return (drill, DRILLS.Length, Cur.name, Mathf.Min(rep + 1, Cur.reps), Cur.reps, row.score);
    }
}
}
