/*
 * Runs one volleyball match or drill in Unity: it owns the ball, both teams' athletes, score and
 * sets, and advances everything from the per-frame Update. Update runs due scheduled callbacks,
 * reads human input, moves the phase string through prep, serve, rally and point (or the drill
 * phases), steps the ball, then updates the current plan, formations, control, set previews and
 * spacing. Play is driven by one Plan at a time: every contact (serve, pass, set, spike, block,
 * net) gives the ball a new velocity and calls Replan, which predicts where it descends and picks
 * the next athlete and kind of touch. Athletes act through Play with warps timed so their contact
 * frame meets the ball, and contact checks decide quality and the next flight. Floor contacts and
 * net faults end in EndRally, which scores, rotates and fills pending; Update calls AfterPoint 3.2
 * seconds later. Listeners receive every change through Emit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Siatkowka
{
    /// <summary>
    /// Nearly all state is public and mutated in place by the methods below, so the order in which
    /// Update calls them decides what each one sees in a frame.
    /// </summary>
    public class Match
    {
        /// <summary>
        /// Per-team substitution limit, checked by CanSubstitute and AiSubstitutions; subsUsed is
        /// reset to zero by NewMatch and at each new set.
        /// </summary>
        public const int MAX_SUBS = 6;
        public const float SET_FILL = 0.8f;
        public const float SET_MAX = 1f;
        /// <summary>
        /// Seconds taken off the takeoff moment in PcJumpTime and in the approach animation's hold
        /// point, so the four-key approach pauses just before takeoff and waits for UserJump.
        /// </summary>
        private const float PC_HOLD_EARLY = 0.04f;
        /// <summary>
        /// Minimum horizontal distance Separate keeps between two active athletes on the same side.
        /// </summary>
        private const float BODY_GAP = 0.62f;

        /// <summary>
        /// The one ball of the match; serves, touches, blocks and bounces all overwrite its
        /// position, velocity, spin, wobble and age directly.
        /// </summary>
        public readonly BallState ball = new BallState();
        private readonly Transform parent;

        // stan meczu
        public string phase = "idle";                 // idle|prep|serve|rally|point|over|drill|drillEnd
        /// <summary>
        /// time grows by dt in Update and drives plans and scheduling; realTime is only read here,
        /// for key hold durations and meters; phaseTime restarts at each phase change.
        /// </summary>
        public float time, realTime, phaseTime;
        /// <summary>
        /// Both arrays are indexed by team index; score is for the current set only and is cleared
        /// by AfterPoint when a set ends.
        /// </summary>
        public int[] score = new int[2], sets = new int[2];
        /// <summary>
        /// Team index of the server; EndRally changes it only when the other team wins a rally, and
        /// AfterPoint resets it at a new set.
        /// </summary>
        public int serving;
        /// <summary>
        /// Serve type for an AI server, re-rolled in every PrepServe from the serving side's
        /// serveJump probability.
        /// </summary>
        public string aiServeType = "jump";

        // stan wymiany
        public Athlete lastToucher;
        /// <summary>
        /// While non-null, UpdateBall pins the ball to this athlete's hold point and skips physics;
        /// PrepServe sets it to the server and TossBall clears it.
        /// </summary>
        public Athlete ballHeld;
        /// <summary>
        /// Team that touched last and its touch count; a serve starts it at 1, a block resets it to
        /// 0 for the blocking team, and a spike raises it to at least 3.
        /// </summary>
        public (int team, int hits) touch;
        /// <summary>
        /// The single pending intention of the rally (receive, set, free, attack or leave); Replan,
        /// DoSet and BumpOver replace it and null means nobody is going for the ball.
        /// </summary>
        public Plan plan;
        /// <summary>
        /// Cover positions cached by CoverSlots for one attacker, reused for up to 4 seconds so
        /// teammates keep stable spots during an approach.
        /// </summary>
        public (Athlete A, int team, float t, Dictionary<Athlete, Vector3> slots)? cover;
        /// <summary>
        /// Kind of the last touch; Replan, PickReceiver, CheckContact and OnFloor branch on it to
        /// decide continuation, reception difficulty and the point reason.
        /// </summary>
        public string lastKind;
        public string faultReason;
        public bool ballLive, ballMoving, blockDone, blockStuff, toolHit, serveStarted;
        public SpikeInfo spiked;
        public BlockInfo block;
        /// <summary>
        /// Filled by OnFloor when the ball lands within 0.3 of the nearer line; EndRally hands it
        /// to the point event and clears it.
        /// </summary>
        public LineCall lineCall;
        /// <summary>
        /// Last predicted landing point from Replan.
        /// </summary>
        public Vector3? landing;
        /// <summary>
        /// Outcome of the last rally, written by EndRally and read by AfterPoint and CanSkipPrep.
        /// </summary>
        public (bool setOver, bool matchOver, int winner) pending;

        // trening
        public Trening training;
        /// <summary>
        /// An athlete the local controller is locked to during drills; manualHold keeps
        /// UpdateFormation from moving it after the user steers it.
        /// </summary>
        public Athlete forcedControl;
        public Athlete forcedReceiver;
        public string[] drillModes;

        /// <summary>
        /// When set, SpikeTiming returns this function's result instead of the user's own attack
        /// timing.
        /// </summary>
        public Func<(float jumpAt, float now, bool queued)?> spikeTimingOverride;

        // kontrola gracza (indeks drużyny albo -1)
        public int userTeam = -1;
        /// <summary>
        /// Team index steered by remoteCtl, or -1; HumanCtl resolves indices to controllers.
        /// </summary>
        public int remoteTeam = -1;
        public Ctl localCtl = new Ctl();
        public Ctl remoteCtl;
        /// <summary>
        /// These properties forward to localCtl only; code that must serve either human side goes
        /// through HumanCtl(team) instead.
        /// </summary>
        public int assist { get => localCtl.assist; set => localCtl.assist = value; }
        public string serveType { get => localCtl.serveType; set => localCtl.serveType = value; }
        public bool pc { get => localCtl.pc; set => localCtl.pc = value; }
        public Vector3 aim { get => localCtl.aim; set => localCtl.aim = value; }
        public Vector3 userMove { get => localCtl.move; set => localCtl.move = value; }
        public (float at, bool holding, Plan plan, string key, string type)? charge { get => localCtl.charge; set => localCtl.charge = value; }
        public Athlete controlled { get => localCtl.controlled; set => localCtl.controlled = value; }
        public Athlete userAttackCandidate => localCtl.attackCandidate;
        public string setPick => localCtl.setPick;
        public (string pick, string key, float tDown, float? hold)? setHold { get => localCtl.setHold; set => localCtl.setHold = value; }
        public (string pick, Athlete A, bool available)? setPreview => localCtl.setPreview;
        public List<SetOption> setOptions => localCtl.setOptions;
        public Dictionary<string, bool> setAvail => localCtl.setAvail;

        /// <summary>
        /// Returns the controller that steers team ti, or null for an AI team or a negative index;
        /// if both indices name the same team, localCtl is returned.
        /// </summary>
        public Ctl HumanCtl(int ti)
        {
            if (ti < 0) return null;
            return ti == userTeam ? localCtl : (ti == remoteTeam ? remoteCtl : null);
        }
        /// <summary>
        /// Yields localCtl and, when present, remoteCtl, so per-controller resets reach both
        /// humans.
        /// </summary>
        private IEnumerable<Ctl> Ctls() { yield return localCtl; if (remoteCtl != null) yield return remoteCtl; }
        private void ClearCharges() { foreach (var c in Ctls()) c.charge = null; }
        /// <summary>
        /// Selects the key-based scheme (PcSetOptions, PcSetChoice, set meter, UpdatePcAttack,
        /// PcJumpTime) over the older set-type and TriggerSpike path.
        /// </summary>
        public bool fourKeys = true;
        /// <summary>
        /// Index into DIFFICULTY that Ai uses for AI teams, and only when at least one human team
        /// is present.
        /// </summary>
        public int difficulty = 2;

        // drużyny
        public readonly List<Athlete> athletes = new List<Athlete>();
        /// <summary>
        /// Index 0 plays on the negative-x side and index 1 on the positive-x side; every per-team
        /// array and index in this class follows that order.
        /// </summary>
        public List<TeamState> teams = new List<TeamState>();
        /// <summary>
        /// set1 is points per set, setup the sets needed to win (compared with sets[winner] in
        /// EndRally), sec the deciding-set target.
        /// </summary>
        public (int set1, int setup, int sec) settings = (25, 3, 15);

        // globalny stan
        private readonly List<Action<string, Ev>> listeners = new List<Action<string, Ev>>();
        /// <summary>
        /// Pending callbacks keyed by absolute game time, run by Update once time reaches them;
        /// PrepServe clears the list, so anything still waiting at the next serve preparation is
        /// dropped.
        /// </summary>
        private readonly List<(float t, Action fn)> scheduled = new List<(float, Action)>();
        public int fault = -1;       // drużyna, która popełniła błąd
        public int possession = -1;  // drużyna z piłką

        /// <summary>
        /// Builds a default pair of teams from Teams.DB and clears rally state so the match is
        /// usable before SetupTeams or NewMatch is called again.
        /// </summary>
        public Match(Transform parent)
        {
            this.parent = parent;
            SetupTeams(new[] { Teams.DB[0], Teams.DB[4] });
            ResetRally();
        }

        /// <summary>
        /// Disposes existing athletes and rebuilds both teams from definitions, optional lineups
        /// and libero ids; missing lineups or liberos come from Teams.AutoLineup and AutoLibero.
        /// </summary>
        public void SetupTeams(TeamDef[] defs, List<string>[] lineups = null, string[] liberos = null)
        {
            foreach (var a in athletes) a.Dispose();
            athletes.Clear();
            teams = new List<TeamState>();
            for (int ti = 0; ti < defs.Length; ti++)
            {
                var def = defs[ti];
                // Team 0 gets side -1 and team 1 side +1; every court-local coordinate later is
                // multiplied or compared with this sign.
                float side = ti == 0 ? -1f : 1f;
                var cfg = new TeamCfg
                {
                    code = def.code, name = def.name, side = side,
                    shirt = def.shirt, trim = def.trim, shorts = def.shorts,
                    number = def.number, shoe = def.shoe
                };
                // The libero uses the same team but with shirt and trim swapped and the shirt
                // colour as number colour, so it stands out from teammates.
                var liberoCfg = new TeamCfg
                {
                    code = def.code, name = def.name, side = side,
                    shirt = def.trim, trim = def.shirt, shorts = def.shorts,
                    number = def.shirt, shoe = def.shoe
                };
                var ids = lineups?[ti] ?? Teams.AutoLineup(def);
                // First throws if a lineup id is not among the definition's players, so lineups
                // must be drawn from def.players.
                var players = ids.Select(id => MakeAthlete(def.players.First(p => p.id == id), cfg, ti)).ToList();

                string liberoId = liberos?[ti] ?? Teams.AutoLibero(def);
                var libero = def.players.FirstOrDefault(p => p.id == liberoId);
                // Everyone not in the lineup and not a libero goes to the bench; Substitute later
                // swaps entries in place.
                var bench = def.players.Where(p => !ids.Contains(p.id) && p.role != "L").ToList();

                // order starts as a copy of players: players keeps lineup order for NewMatch to
                // restore, while order is what EndRally rotates and index 0 of it serves.
                teams.Add(new TeamState
                {
                    index = ti, cfg = cfg, liberoCfg = liberoCfg, def = def, side = side,
                    players = players, order = players.ToList(), bench = bench, libero = libero
                });
            }
            // athletes is the flat list used by physics, separation and updates; SwapAthlete keeps
            // it aligned with the team lists.
            foreach (var tm in teams) athletes.AddRange(tm.players);
            Emit("teams", new Ev());
        }

        private Athlete MakeAthlete(Player p, TeamCfg cfg, int ti) => new Athlete(cfg, ti, p, parent);

        /// <summary>
        /// Swaps without the bench, role or substitution-count checks of Substitute and without
        /// counting a substitution.
        /// </summary>
        public void ReplaceAthlete(TeamState team, Athlete outA, Player inPlayer, TeamCfg cfg) =>
            SwapAthlete(team, outA, inPlayer, cfg);

        /// <summary>
        /// Substitutions are refused during a live ball, in training, once the serve motion began,
        /// at MAX_SUBS, or after the match ended.
        /// </summary>
        public bool CanSubstitute(int ti) =>
            !(ballLive || training != null || (phase == "serve" && serveStarted) ||
              teams[ti].subsUsed >= MAX_SUBS || phase == "over");

        /// <summary>
        /// Returns null without changes if outA is missing from either players or order; otherwise
        /// the new athlete takes the old one's spot in all lists, inherits position, yaw and
        /// stance, takes over holding the ball, and the old one is disposed.
        /// </summary>
        private Athlete SwapAthlete(TeamState team, Athlete outA, Player inPlayer, TeamCfg cfg)
        {
            int li = team.players.IndexOf(outA), oi = team.order.IndexOf(outA);
            int ai = athletes.IndexOf(outA);
            if (li < 0 || oi < 0) return null;
            var na = MakeAthlete(inPlayer, cfg, team.index);
            na.Teleport(outA.pos.x, outA.pos.z, outA.yaw);
            na.stance = outA.stance;
            team.players[li] = na;
            team.order[oi] = na;
            if (ai >= 0) athletes[ai] = na;
            if (ballHeld == outA) ballHeld = na;
            outA.Dispose();
            return na;
        }

        /// <summary>
        /// Succeeds only for a non-libero who can be swapped with a current bench player; the
        /// outgoing player's Player takes the same bench slot, e.g. bench [X, Y] with Y coming on
        /// for Z becomes [X, Z] and subsUsed grows by one.
        /// </summary>
        public bool Substitute(int ti, Athlete outA, Player inPlayer)
        {
            var team = teams[ti];
            if (!CanSubstitute(ti) || outA.role == "L") return false;
            int bi = team.bench.IndexOf(inPlayer);
            if (bi < 0 || SwapAthlete(team, outA, inPlayer, team.cfg) == null) return false;
            team.bench[bi] = outA.player;
            team.subsUsed++;
            Emit("sub", new Ev { team = ti, label = inPlayer.name + "|" + outA.player.name });
            return true;
        }

        /// <summary>
        /// Called by PrepServe each serve; first sends the libero off if rotation put it at order
        /// index 1–3 or at index 0 while its team serves, then, if no libero is on, replaces the
        /// first middle blocker found at index 5, 4 or 0 (index 0 skipped when serving).
        /// </summary>
        private void UpdateLibero(TeamState team)
        {
            if (team.libero == null || training != null) return;
            var on = team.liberoOn;
            if (on != null)
            {
                int oi = team.order.IndexOf(on);
                // Indices 1–3 are the front row (see InFront), and index 0 is the server, so the
                // libero must leave before either.
                if ((oi >= 1 && oi <= 3) || (oi == 0 && team.index == serving))
                {
                    SwapAthlete(team, on, team.liberoFor, team.cfg);
                    Emit("libero", new Ev { team = team.index });
                    team.liberoOn = null; team.liberoFor = null;
                }
            }
            // Returning here keeps an already-placed libero on court; only one libero swap in can
            // happen per call.
            if (team.liberoOn != null) return;
            foreach (int i in new[] { 5, 4, 0 })
            {
                var p = team.order[i];
                if (p.role != "MB" || (i == 0 && team.index == serving)) continue;
                team.liberoFor = p.player;
                // liberoFor keeps the replaced middle's Player so the swap back can recreate that
                // athlete.
                team.liberoOn = SwapAthlete(team, p, team.libero, team.liberoCfg);
                Emit("libero", new Ev { team = team.index });
                return;
            }
        }

        /// <summary>
        /// Puts the replaced player back and clears both libero links; NewMatch calls this before
        /// restoring order from players.
        /// </summary>
        private void ResetLibero(TeamState team)
        {
            if (team.liberoOn != null) SwapAthlete(team, team.liberoOn, team.liberoFor, team.cfg);
            team.liberoOn = null; team.liberoFor = null;
        }

        /// <summary>
        /// With a 12% chance per point, the losing AI team schedules a substitution 1.2 seconds
        /// later, bringing on the same-role bench player with the highest stat sum; Substitute
        /// rechecks every rule when the callback runs.
        /// </summary>
        private void AiSubstitutions(int winner)
        {
            int ti = 1 - winner;
            if (IsUser(ti) || training != null) return;
            var team = teams[ti];
            if (team.subsUsed >= MAX_SUBS || UnityEngine.Random.value > 0.12f) return;
            var cands = team.players.Where(P => P != Server()).ToList();
            // Random.value can be exactly 1, so the modulo keeps the index in range: with 6
            // candidates, 1 × 6 = 6 becomes 0.
            var outA = cands[(int)(UnityEngine.Random.value * cands.Count) % cands.Count];
            var inP = team.bench.Where(p => p.role == outA.role).OrderByDescending(p => p.stats.Sum).FirstOrDefault();
            if (inP != null) Later(1.2f, () => Substitute(ti, outA, inP));
        }

        /// <summary>
        /// The deciding set starts when both teams are one set short of winning; with (25, 3, 15)
        /// that is at 2–2 and the target becomes min(15, 25) = 15.
        /// </summary>
        private int SetTarget()
        {
            bool decider = sets[0] == (settings.setup - 1) && sets[1] == (settings.setup - 1);
            return decider ? Mathf.Min(settings.sec, settings.set1) : settings.set1;
        }

        // ---------- zdarzenia ----------
        public void On(Action<string, Ev> fn) => listeners.Add(fn);
        /// <summary>
        /// Iterates a copy of the list, so a listener may register another listener while an event
        /// is being delivered.
        /// </summary>
        public void Emit(string name, Ev d) { foreach (var l in listeners.ToArray()) l(name, d); }
        /// <summary>
        /// Converts a relative delay to absolute game time for Update's scheduler.
        /// </summary>
        private void Later(float delay, Action fn) => scheduled.Add((time + delay, fn));

        // ---------- drużyny i sterowanie ----------
        public bool IsUser(int ti) { var u = HumanCtl(ti); return u != null && u.assist < 2; }

        /// <summary>
        /// Band on the 0–1 set meter that gives top set precision; SetPrecision measures distance
        /// from its centre.
        /// </summary>
        public readonly static Vector2 SET_ZONE = new Vector2(0.55f, 0.75f);

        /// <summary>
        /// Largest horizontal ball-to-hand distance CheckContact accepts per animation before
        /// declaring a miss.
        /// </summary>
        private static readonly Dictionary<string, float> CONTACT_TOL = new Dictionary<string, float>
        {
            ["bump"] = 0.6f, ["dive"] = 0.75f, ["set"] = 0.55f
        };
        /// <summary>
        /// Animation time at which each clip reaches contact; UpdatePlan divides it by the time
        /// left so the contact frame lands on the planned moment.
        /// </summary>
        private static readonly Dictionary<string, float> CONTACT_EV = new Dictionary<string, float>
        {
            ["bump"] = TIMING.leadBump, ["dive"] = TIMING.leadDive, ["set"] = TIMING.leadSet
        };
        /// <summary>
        /// Labels joined into the spike event text; SpikeContact indexes this directly, so it must
        /// hold every type that method can end with.
        /// </summary>
        private static readonly Dictionary<string, string> SPIKE_NAMES = new Dictionary<string, string>
        {
            ["mocny"] = "Mocny atak", ["plas"] = "Plas", ["kiwka"] = "Kiwka", ["obicie"] = "Obicie bloku", ["słaby"] = "Słaby atak"
        };

        /// <summary>
        /// Three AI levels; pairs are (min, max) ranges, serveJump and secondBlocker are
        /// probabilities, and the remaining values act as multipliers, with the hardest level
        /// mostly at 1 so it adds no penalty.
        /// </summary>
        public static readonly Difficulty[] DIFFICULTY = new[] {
            new Difficulty { name="Łatwy", servePow=new Vector2(0.38f,0.62f), serveJump=0.15f, serveSpread=0.5f,
                atkPow=new Vector2(0.42f,0.70f), atkErr=1.9f, atkSmart=0.25f, blockErr=1.6f, blockTiming=2.2f, blockSkill=0.45f,
                secondBlocker=0.30f, digReach=0.70f, passQ=0.8f },
            new Difficulty { name="Średni", servePow=new Vector2(0.45f,0.76f), serveJump=0.35f, serveSpread=0.75f,
                atkPow=new Vector2(0.52f,0.83f), atkErr=1.4f, atkSmart=0.6f, blockErr=1.25f, blockTiming=1.5f, blockSkill=0.72f,
                secondBlocker=0.50f, digReach=0.85f, passQ=0.9f },
            new Difficulty { name="Trudny", servePow=new Vector2(0.50f,0.86f), serveJump=0.60f, serveSpread=1f,
                atkPow=new Vector2(0.60f,0.92f), atkErr=1.0f, atkSmart=1f, blockErr=1f, blockTiming=1f, blockSkill=1f,
                secondBlocker=0.75f, digReach=1f, passQ=1f },
        };
        /// <summary>
        /// AI teams in a game with a human use the chosen difficulty; human teams and all-AI games
        /// use the hardest entry, whose multipliers leave results unscaled.
        /// </summary>
        private Difficulty Ai(int ti) => DIFFICULTY[(HumanCtl(ti) == null && (userTeam >= 0 || remoteTeam >= 0)) ? difficulty : 2];

        /// <summary>
        /// Order index 0 is the serving position; rotation in EndRally changes who sits there.
        /// </summary>
        public Athlete Server() => teams[serving].order[0];

        /// <summary>
        /// A user-played server uses its controller's choice, anyone else the rolled aiServeType.
        /// </summary>
        private string CurrentServeType() => IsUser(serving) ? HumanCtl(serving).serveType : aiServeType;

        /// <summary>
        /// Clears every per-rally field and each human's set pick, meter, set type and charge; it
        /// does not touch score, phase or ball motion.
        /// </summary>
        public void ResetRally()
        {
            touch = (-1, 0);
            plan = null;
            cover = null;
            ballLive = ballMoving = false;
            ballHeld = null;
            spiked = null;
            block = null;
            blockDone = blockStuff = toolHit = false;
            lineCall = null;
            fault = -1;
            faultReason = null;
            landing = null;
            lastToucher = null;
            lastKind = null;
            possession = -1;
            serveStarted = false;
            foreach (var c in Ctls())
            {
                c.setPick = null;
                c.setHold = null;
                c.userSetType = null;
                c.charge = null;
            }
        }

        /// <summary>
        /// Drops drill state, makes passive teams active again, and brings hidden athletes back
        /// with SetInactive.
        /// </summary>
        public void ClearTraining()
        {
            training = null; forcedControl = null; forcedReceiver = null; drillModes = null;
            foreach (var tm in teams) tm.passive = false;
            foreach (var a in athletes) { if (a.inactive) SetInactive(a, false); a.manualHold = false; }
        }

        /// <summary>
        /// Hidden athletes are also moved to x = side × 24, far outside play, so they cannot be
        /// picked by distance-based choices.
        /// </summary>
        public void SetInactive(Athlete P, bool flag)
        {
            P.inactive = flag;
            P.SetVisible(!flag);
            if (flag) P.Teleport(P.side * 24f, 0f, P.yaw);
        }

        /// <summary>
        /// Starts a fresh match: fatigue, scores, sets and substitutions cleared, team 0 serves,
        /// and each team's rotation restored from its lineup after any libero is swapped back.
        /// </summary>
        public void NewMatch(int ut = -1, int rt = -1)
        {
            ClearTraining();
            userTeam = ut; remoteTeam = rt;
            // Dropping remoteCtl when no remote team is given means HumanCtl returns null for that
            // side afterwards.
            if (rt < 0) remoteCtl = null;
            foreach (var a in athletes) a.fatigue = 0;
            score = new int[2]; sets = new int[2]; serving = 0;
            foreach (var tm in teams)
            {
                ResetLibero(tm);
                tm.order = tm.players.ToList();
                tm.subsUsed = 0;
            }
            PrepServe();
            Emit("newMatch", new Ev());
        }

        // ---------- przygotowanie zagrywki ----------
        public void PrepServe() => PrepServe(false);

        /// <summary>
        /// Lines both teams up for a serve; with walk (after a point) athletes within 14 units of
        /// their spot walk there, the rest teleport facing the net. scheduled is cleared here, and
        /// the libero check runs before positions so a swapped athlete is placed too.
        /// </summary>
        private void PrepServe(bool walk)
        {
            ResetRally();
            scheduled.Clear();
            phase = "prep"; phaseTime = 0f;
            // Rolled even when a human serves; CurrentServeType ignores it in that case.
            aiServeType = UnityEngine.Random.value < Ai(serving).serveJump ? "jump" : "float";
            foreach (var tm in teams) UpdateLibero(tm);
            foreach (var tm in teams)
                for (int k = 0; k < 6; k++)
                {
                    var A = tm.order[k];
                    string mode = tm.index == serving ? "serve" : "receive";
                    var tg = FormationTarget(tm, k, mode);
                    // po punkcie zawodnicy w pobliżu podchodzą na pozycje, pozostali są przenoszeni
                    A.react = null;
                    // Celebration or disappointment animations from the point are cut so walking
                    // athletes can move at once.
                    if (walk && A.action != null && (A.action.name == "celebrate" || A.action.name == "dejected")) A.action = null;
                    if (walk && !A.inactive && Cfg.Hypot(A.pos.x - tg.x, A.pos.z - tg.z) < 14f)
                    { A.target = tg; A.speedMax = Cfg.Rand(1.5f, 2.6f); }
                    else A.Teleport(tg.x, tg.z, -tm.side * Mathf.PI / 2f);
                    A.stance = mode == "serve" ? "idle" : "ready";
                    A.ClearFacePoint();
                }
            var st = teams[serving];
            var srv = Server();
            // Jump servers start 12.3 deep and float servers 10.2, both 2 units to the side in the
            // team's court-local coordinates; UpdateServe keeps using the same spot.
            var pos = Cfg.ToWorld(st.side, CurrentServeType() == "jump" ? 12.3f : 10.2f, 2f);
            if (walk && Cfg.Hypot(srv.pos.x - pos.x, srv.pos.z - pos.z) < 14f)
            { srv.target = pos; srv.speedMax = Cfg.Rand(1.45f, 1.75f); }
            else srv.Teleport(pos.x, pos.z, -st.side * Mathf.PI / 2f);
            srv.stance = "idle";
            // Holding the ball makes UpdateBall keep it in the server's hand until TossBall
            // releases it.
            ballHeld = srv;
            ball.v = Vector3.zero; ball.spin = Vector3.zero; ball.wobble = 0;
            ball.p = srv.HoldPoint();
            Emit("prep", new Ev { serving = serving });
        }

        /// <summary>
        /// Runs every frame of the serve phase until the serve starts, keeping the server on its
        /// spot and facing across the net; an AI server serves once the phase is 1.9 seconds old.
        /// </summary>
        void UpdateServe()
        {
            if (serveStarted) return;
            var st = teams[serving];
            var srv = Server();
            srv.target = Cfg.ToWorld(st.side, CurrentServeType() == "jump" ? 12.3f : 10.2f, 2f);
            srv.SetFacePoint(new Vector3(-st.side * 4.5f, 0, 0));
            if (!IsUser(serving) && phaseTime > 1.9f)
            {
                var d = Ai(serving);
                // Only the hardest spread level has an 8% chance of a near-maximum serve between
                // 0.95 and 1; otherwise power is drawn from the level's servePow range.
                float power = d.serveSpread >= 1f && UnityEngine.Random.value < 0.08f
                    ? Cfg.Rand(0.95f, 1f) : Cfg.Rand(d.servePow.x, d.servePow.y);
                StartServe(power, AiTarget(1 - serving, "serve"));
            }
        }

        private static readonly Vector3 UP = Vector3.up;

        /// <summary>
        /// Starts the serve animation toward target; serveStarted blocks repeats. The animation's
        /// onToss and onContact callbacks later call TossBall and ServeContact, so the ball leaves
        /// the hand only when the clip reaches those frames.
        /// </summary>
        public void StartServe(float power, Vector3 target)
        {
            if (serveStarted) return;
            serveStarted = true;
            var S = Server();
            string type = CurrentServeType();
            // Only the horizontal direction to the target is kept, so hand offsets rotate into the
            // serving line.
            var dir = target - S.pos; dir.y = 0; dir.Normalize();
            S.ClearFacePoint();
            Vector3 face = target;
            // Converts the clip's local contact offset into world space: local z runs along the
            // serve direction and local x along (dir.z, −dir.x), added to the given feet position
            // and height.
            Func<Vector3, float, Vector3> contactAt = (Vector3 feet, float feetY) =>
            {
                var l = S.ContactLocal(type == "jump" ? "serveJump" : "serveFloat");
                return new Vector3(feet.x + dir.x * l.z + dir.z * l.x, feetY + l.y, feet.z + dir.z * l.z - dir.x * l.x);
            };
            if (type == "jump")
            {
                // Jump serve: a run-up warp to 2.3 ahead, then a hop; the toss is solved to meet
                // the hand 0.525 past the run-up point at jump height after 1.24 seconds.
                var feet = S.pos + dir * 2.3f;
                var hop = feet + dir * 0.55f;
                var contact = contactAt(feet + dir * 0.525f, ATHLETE.serveJump);
                S.Play("serveJump", new ActionOpts
                {
                    jump = ATHLETE.serveJump, face = face,
                    warp = new List<Warp>
                    {
                        new Warp{ t0=0.55f, t1=1.20f, to=feet, cap=3.0f },
                        new Warp{ t0=1.20f, t1=1.98f, to=hop + dir * 0.5f, cap=1.6f },
                    },
                    onToss = a => TossBall(contact, 1.24f),
                    onContact = a => ServeContact(power, target, "jump")
                });
            }
            else
            {
                // Float serve: one short step 0.45 ahead and a 0.55 second toss to the standing
                // contact height.
                var feet = S.pos + dir * 0.45f;
                var contact = contactAt(feet, 0f);
                S.Play("serveFloat", new ActionOpts
                {
                    face = face,
                    warp = new List<Warp>
                    {
                        new Warp{ t0=0.4f, t1=0.8f, to=feet, cap=1.0f },
                    },
                    onToss = a => TossBall(contact, 0.55f),
                    onContact = a => ServeContact(power, target, "float")
                });
            }
            Emit("serveStart", new Ev { team = serving, type = type, power = power });
        }

        /// <summary>
        /// Releases the ball from the hand and solves a launch velocity that reaches the contact
        /// point in T seconds with a small random spin.
        /// </summary>
        private void TossBall(Vector3 contact, float T)
        {
            ballHeld = null;
            ballMoving = true;
            ball.age = 0;
            ball.wobble = 0f;
            ball.spin = new Vector3(Cfg.Rand(-2f, 2f), Cfg.Rand(-2f, 2f), Cfg.Rand(-2f, 2f));
            ball.v = BallPhysics.SolveLaunch(ball.p, contact, T, ball.spin);
        }

        /// <summary>
        /// Hits the served ball: snaps it to the hand if within 0.5, scatters the target, sets spin
        /// or float wobble by type, and launches it over the net, then turns the phase into a rally
        /// with the server's team on one touch.
        /// </summary>
        private void ServeContact(float power, Vector3 target, string type)
        {
            var st = teams[serving];
            var S = Server();
            var b = ball;
            var contact = S.ContactPoint(type == "jump" ? "serveJump" : "serveFloat");
            if (Vector3.Distance(contact, b.p) < 0.5f) b.p = contact;
            var tgt = target;
            // rozrzut rośnie z siłą zagrywki i maleje z umiejętnością zagrywającego
            float spread = (0.35f + Mathf.Pow(power, 4f) * 1.1f) * (1.35f - S.stats.srv / 99f * 0.7f);
            tgt.x += Cfg.Rand(-spread, spread);
            tgt.z += Cfg.Rand(-spread, spread);
            // Above 0.9 power the target is pushed deeper, away from the server, by up to (power −
            // 0.9) × 18, e.g. up to 1.8 at full power.
            if (power > 0.9f) tgt.x += -st.side * Cfg.Rand(0f, (power - 0.9f) * 18f);
            tgt.y = PHYS.ballR;
            var dir = new Vector3(tgt.x - b.p.x, 0, tgt.z - b.p.z).normalized;

            float T;
            if (type == "jump")
            {
                // Harder jump serves fly faster (1.2 s at power 0 to 0.8 s at power 1) and get
                // topspin about the horizontal axis across the serve line.
                T = Cfg.Lerp(1.2f, 0.8f, power) / S.powerK;
                b.spin = Vector3.Cross(UP, dir) * (18f + 22f * power);
                b.wobble = 0f;
            }
            else
            {
                // Float serves carry no spin but a wobble that grows with power and starts at a
                // random phase.
                T = Cfg.Lerp(1.7f, 1.2f, power);
                b.spin = Vector3.zero;
                b.wobble = 2.2f + 2.6f * power;
                b.wobblePhase = Cfg.Rand(0f, 2 * Mathf.PI);
            }
            b.age = 0;
            // Wobble is zeroed while the launch is solved and restored after, so the net-clearance
            // search runs on a steady ball.
            float saved = b.wobble;
            b.wobble = 0;
            // Serves above 0.9 power accept a lower net clearance margin (0.02 instead of 0.15).
            b.v = LaunchOverNet(b.p, tgt, T, b.spin, power > 0.9f ? 0.02f : 0.15f);
            b.wobble = saved;
            ballLive = true;
            phase = "rally"; phaseTime = 0;
            touch = (serving, 1);
            lastToucher = S; lastKind = "serve";
            Emit("serve", new Ev { team = serving, type = type, power = power, kmh = Mathf.Round(b.v.magnitude * 3.6f) });
            Replan();
        }

        /// <summary>
        /// Picks an AI aim point on targetTeam's court. Serves scatter around depth 6: with spread
        /// 0.5 depth falls in 4.9–7.1 and side offset in ±1.9. Attacks are random unless a roll
        /// under atkSmart chooses the best of 10 random points by distance to the nearest defender.
        /// </summary>
        private Vector3 AiTarget(int targetTeam, string kind)
        {
            var st = teams[targetTeam];
            var d = Ai(1 - targetTeam);
            if (kind == "serve")
            {
                float sp = d.serveSpread;
                return Cfg.ToWorld(st.side, 6f + (Cfg.Rand(3.8f, 8.2f) - 6f) * sp, Cfg.Rand(-3.8f, 3.8f) * sp);
            }
            if (UnityEngine.Random.value > d.atkSmart)
                return Cfg.ToWorld(st.side, Cfg.Rand(3.5f, 7.5f), Cfg.Rand(-3f, 3f));
            var best = Vector3.zero; float bestD = -1;
            for (int i = 0; i < 10; i++)
            {
                var c = Cfg.ToWorld(st.side, Cfg.Rand(3.2f, 8.3f), Cfg.Rand(-4f, 4f));
                float m = 99f;
                foreach (var P in st.players) m = Mathf.Min(m, Cfg.Hypot(P.pos.x - c.x, P.pos.z - c.z));
                // Keeps the sample whose closest defender is farthest away, i.e. the biggest gap.
                if (m > bestD) { bestD = m; best = c; }
            }
            return best;
        }

        /// <summary>
        /// Uses the attacking side's controller aim (or localCtl) and clamps it onto targetTeam's
        /// court: depth 0.8–10 on that side, side ±6, height 0. An aim at x −3 against side +1
        /// becomes x 0.8.
        /// </summary>
        public Vector3 ClampAim(int targetTeam)
        {
            var st = teams[targetTeam];
            var a = (HumanCtl(1 - targetTeam) ?? localCtl).aim;
            float ax = Cfg.Clamp(a.x * st.side, 0.8f, 10f);
            a.x = ax * st.side;
            a.z = Cfg.Clamp(a.z, -6f, 6f);
            a.y = 0;
            return a;
        }

        // Wydłuża czas lotu, aż piłka przejdzie nad siatką z zadanym zapasem.
        private Vector3 LaunchOverNet(Vector3 from, Vector3 tgt, float T, Vector3 spin, float margin = 0.20f)
        {
            Vector3 v = Vector3.zero;
            // A launch from exactly x = 0 is treated as coming from the positive side.
            float side = Cfg.Sign(from.x); if (side == 0) side = 1;
            for (int i = 0; i < 14; i++)
            {
                v = BallPhysics.SolveLaunch(from, tgt, T, spin);
                probe.p = from; probe.v = v; probe.spin = spin; probe.wobble = 0; probe.age = 0;
                // The probe stops at the centre line or at the floor; a path that lands first
                // reports floor height and so fails the check, lengthening T.
                var over = BallPhysics.Predict(probe, 4f, (s, t) => s.p.x * side <= 0f || s.p.y <= PHYS.ballR, 1f / 120f);
                if (over != null && over.Value.p.y > 2.535f + margin) break;
                T += 0.07f;
            }
            return v;
        }

        /// <summary>
        /// Shared scratch ball for LaunchOverNet predictions, so the real ball is never stepped
        /// while probing.
        /// </summary>
        private static readonly BallState probe = new BallState();

        // ---------- siła z przytrzymania ----------
        public float ChargePower(Ctl c = null)
        {
            if (c == null) c = localCtl;
            if (c.charge == null) return 0f;
            float hold = (realTime - c.charge.Value.at) / 1.0f;
            if (!c.pc || !c.charge.Value.holding) return Cfg.Clamp(0.3f + hold, 0.3f, 1f);
            return 0.3f + (hold % 0.7f);
        }

        // Spowolnienie, gdy gracz broni ataku przeciwnika.
        public bool DefenseSlowmo()
        {
            var pl = plan; var sp = spiked;
            return sp != null && sp.through && sp.team != userTeam &&
                ballLive && pl != null && pl.kind == "receive" && pl.team == userTeam && !pl.done &&
                IsUser(pl.team);
        }

        // Spowolnienie przy atakującym sterowanym przez gracza, gdy czas na decyzję się kończy.
        public bool DecisionSlowmo()
        {
            var pl = plan;
            if (pl == null || pl.kind != "attack" || !IsUser(pl.team) || !ballLive) return false;
            if (pl.triggered || pl.queued != null || pl.jumpReq != null) return true;
            float jumpAt = fourKeys ? PcJumpTime(pl) : pl.t - pl.lead;
            return jumpAt - time < 0.35f;
        }

        // ---------- plan obrony i natarcia ----------
        void Replan()
        {
            plan = null;
            var pred = BallPhysics.PredictLanding(ball);
            if (pred == null) return;
            landing = pred.Value.p;
            // Landing at negative x belongs to team 0 and positive x to team 1, matching the side
            // signs set in SetupTeams.
            int lands = pred.Value.p.x < 0 ? 0 : 1;
            Prediction? contact = null;

            // piłka po przyjęciu leci na drugą stronę, ale drużyna może ją jeszcze dograć u siebie
            int touchTeam = touch.team;
            // After a receive or free ball heading over the net, the touching team may still play
            // it if it comes down through their contact height (2.45 after one touch, 0.85 after
            // two) at least 0.05 inside their own side.
            if (touchTeam >= 0 && touchTeam != lands && touch.hits < 3 &&
                (lastKind == "receive" || lastKind == "free"))
            {
                var st2 = teams[touchTeam];
                float h2 = touch.hits == 1 ? 2.45f : 0.85f;
                var pd = BallPhysics.PredictDescent(ball, h2, st2.side);
                if (pd != null && pd.Value.p.y > 0.115f && pd.Value.p.x * st2.side > 0.05f) { lands = touchTeam; contact = pd; }
            }
            var st = teams[lands];
            // A passive drill team only takes possession; no plan is made, so nobody goes for the
            // ball.
            if (st.passive) { possession = lands; return; }

            bool same = touch.team == lands;
            int hits = same ? touch.hits + 1 : 1;
            // A fourth touch is never planned; the ball is left to land.
            if (hits > 3) return;
            // A ball clearly landing out (margin 0.3) on the receiving side is left alone unless a
            // fault is already pending.
            if (!same && fault < 0 && IsOut(pred.Value.p, 0.3f))
            {
                plan = new Plan { kind = "leave", team = lands };
                possession = lands;
                return;
            }
            // Touch number decides the kind: first touch receive, second set, third a free ball
            // over the net.
            string kind = hits == 3 ? "free" : hits == 2 ? "set" : "receive";
            float contactH = kind == "set" ? 2.45f : 0.85f;
            if (contact == null) contact = BallPhysics.PredictDescent(ball, contactH, st.side);
            if (contact == null) return;
            var A = kind == "set" ? PickSetter(st, contact.Value.p) : PickReceiver(st, contact.Value.p);
            if (A == null) return;

            // dopasowanie do wysokości kontaktu wybranego zawodnika
            float desC = A.ContactLocal(kind == "set" ? "set" : "bump").y;
            // If the chosen athlete's real contact height differs from the default by more than
            // 0.02, the descent point is recomputed at that height, keeping the old one when the
            // new one is too low.
            if (Mathf.Abs(desC - contactH) > 0.02f)
            {
                var pd = BallPhysics.PredictDescent(ball, desC, st.side);
                if (pd != null && pd.Value.p.y > 0.115f) { contact = pd; contactH = desC; }
            }

            Vector3 face;
            // Setters face sideways along the net, free balls toward the net, and receivers face
            // against the incoming velocity; a slow horizontal ball (squared speed under 0.5)
            // falls back to facing the net.
            if (kind == "set") face = new Vector3(0, 0, st.side);
            else if (kind == "free") face = new Vector3(-st.side, 0, 0);
            else
            {
                face = new Vector3(-contact.Value.v.x, 0, -contact.Value.v.z);
                if (face.sqrMagnitude < 0.5f) face = new Vector3(-st.side, 0, 0);
                face.Normalize();
            }
            plan = new Plan
            {
                kind = kind, team = lands, n = hits, player = A,
                t = time + contact.Value.t, p = contact.Value.p, h = contactH, face = face,
                reflex = lastKind == "block"
            };
            UpdateStand(plan, kind == "set" ? "set" : "bump");
            possession = lands;
        }

        void UpdateStand(Plan pl, string anim)
        {
            // The stand spot is where the athlete's feet must be for this animation to meet the
            // ball at pl.p facing pl.face.
            pl.stand = pl.player.StandFor(anim, pl.p, pl.face);
        }

        /// <summary>
        /// Moves the plan to the descent point at the new animation's contact height; if that point
        /// is missing or too low, only the stand spot is refreshed.
        /// </summary>
        void Retarget(Plan pl, string anim)
        {
            var st = teams[pl.team];
            float th = pl.player.ContactLocal(anim).y;
            var pd = BallPhysics.PredictDescent(ball, th, st.side);
            if (pd != null && pd.Value.p.y > 0.115f)
            {
                pl.p = pd.Value.p; pl.t = time + pd.Value.t; pl.h = th;
            }
            UpdateStand(pl, anim);
        }

        /// <summary>
        /// Scores each active athlete by distance ÷ 5.5 plus penalties and returns the lowest. E.g.
        /// athletes 4.4 and 3.3 away score 0.8 and 0.6, but if the nearer one is the setter (+0.55,
        /// giving 1.15) the farther one is chosen.
        /// </summary>
        Athlete PickReceiver(TeamState team, Vector3 p)
        {
            // A forced receiver from a drill wins as long as it belongs to this team's config.
            if (forcedReceiver != null && forcedReceiver.team == team.cfg) return forcedReceiver;
            Athlete best = null; float bd = float.PositiveInfinity;
            for (int k = 0; k < 6; k++)
            {
                var P = team.order[k];
                if (P.inactive) continue;
                float d = Cfg.Hypot(P.pos.x - p.x, P.pos.z - p.z) / 5.5f;
                if (P.role == "S") d += 0.55f;
                if (P.role == "L") d -= 0.25f;
                if (lastKind == "serve" && P.role == "MB" && k >= 1 && k <= 3)
                    d += 0.5f;                                   // środkowy zostaje przy siatce
                if (P.busy)
                {
                    // Seconds left in the current action at its speed, compared with a rough
                    // flight time at 8 units per second; an athlete still busy when the ball
                    // arrives gets +3, otherwise only +0.3.
                    float free = (P.action.def.Dur - P.action.t) / P.action.opts.speed;  // sekund do końca akcji
                    float toBall = Cfg.Hypot(ball.p.x - p.x, ball.p.z - p.z) / 8f;       // sekund, by dolecieć
                    d += free > toBall ? 3.0f : 0.3f;
                }
                if (P.airborne) d += 0.5f;
                if (d < bd) { bd = d; best = P; }
            }
            return best;
        }

        /// <summary>
        /// Prefers the team's setter unless they made the last touch or are inactive; otherwise
        /// takes the nearest other active player, with opposites counted as 1 unit closer.
        /// </summary>
        Athlete PickSetter(TeamState team, Vector3 p)
        {
            var setter = team.players.FirstOrDefault(P => P.role == "S");
            if (setter != null && setter != lastToucher && !setter.inactive) return setter;
            Athlete best = null; float bd = float.PositiveInfinity;
            foreach (var P in team.players)
            {
                if (P == lastToucher || P.inactive) continue;
                float d = Cfg.Hypot(P.pos.x - p.x, P.pos.z - p.z) + (P.role == "OPP" ? -1f : 0f);
                if (d < bd) { bd = d; best = P; }
            }
            return best;
        }

        /// <summary>
        /// Front-row order indices 1–3 without setters or inactive athletes.
        /// </summary>
        List<Athlete> FrontAttackers(TeamState team) =>
            new[] { 1, 2, 3 }.Select(k => team.order[k]).Where(P => P.role != "S" && !P.inactive).ToList();

        /// <summary>
        /// Looks up the role's lateral lane and mirrors it by −side; roles missing from Cfg.LANES
        /// get lane 0.
        /// </summary>
        public float LaneZ(TeamState team, Athlete A) =>
            (Cfg.LANES.TryGetValue(A.role, out float l) ? l : 0f) * -team.side;

        // ---------- aktualizacja planu: animacja akcji + trafienie piłki ----------
        private void UpdatePlan()
        {
            var pl = plan;
            if (pl == null || !ballLive) return;
            if (pl.kind == "leave") return;

            if (pl.kind == "attack") { UpdateAttack(pl); return; }

            var player = pl.player;
            bool userControlled = IsUser(pl.team) && player.controlled;
            if (pl.triggered || pl.done) return;  // akcja już rozpoczęta

            // Fully manual only for the controlled athlete of a user team at assist 0 and not
            // after a block; otherwise the athlete is steered to the stand spot here.
            bool manual = userControlled && HumanCtl(pl.team).assist == 0 && !pl.reflex;
            if (!manual) player.target = pl.stand;
            player.speedMax = player.SprintSpeed;

            // Until 0.42 s before contact the athlete only runs; the animation choice waits so the
            // stand spot can still follow new predictions.
            if (pl.t - time > 0.42f) return;

            // Reach scales how far the athlete may be and how far the warp may move them: 0.7 when
            // manual, the AI's digReach on non-set touches, and the athlete's reactK except for
            // sets.
            float reach = (manual ? 0.7f : 1f) *
                (pl.kind == "set" || IsUser(pl.team) ? 1f : Ai(pl.team).digReach) *
                (pl.kind == "set" ? 1f : player.reactK);
            string anim = pl.kind == "set" ? "set" : "bump";
            UpdateStand(pl, anim);
            float dist = Cfg.Hypot(pl.stand.x - player.pos.x, pl.stand.z - player.pos.z);
            // A set more than 1.3 from the stand spot becomes a bump, and a bump beyond reach
            // becomes a dive; each switch retargets to that animation's contact height.
            if (anim == "set" && dist > 1.3f)
            {
                anim = "bump";
                Retarget(pl, anim);
            }
            else if (anim == "bump" && dist > 1.0f * reach)
            {
                anim = "dive";
                Retarget(pl, anim);
            }
            float avail = pl.t - time;
            // Warp cap per animation (dive 2.6, set 1.3, bump 1.0) times reach limits how far the
            // athlete may be slid to the stand spot during the clip.
            float ev = anim == "dive" ? 2.6f : anim == "set" ? 1.3f : 1.0f;
            float warpCap = ev * reach;
            float tContact = CONTACT_EV[anim];
            pl.anim = anim;
            // triggered stops UpdatePlan from restarting the action; CheckContact treats an
            // untriggered plan as a miss.
            pl.triggered = true;
            // akcja trwa dokładnie do momentu kontaktu, warp doprowadza zawodnika na miejsce
            player.Play(anim, new ActionOpts
            {
                speed = tContact / Mathf.Max(avail, 0.12f),
                face = player.pos + pl.face * 6f,
                warp = new List<Warp>
                {
                    new Warp{ t0=0f, t1=tContact, to=pl.stand, cap=warpCap },
                }
            });
        }

        // kontakt: jakość zależy od odległości piłki od punktu kontaktu
        void CheckContact()
        {
            var pl = plan;
            if (pl == null || pl.done || pl.kind == "attack" || pl.kind == "leave") return;
            var b = ball;
            var st = teams[pl.team];
            if (!(b.v.y < 0) || !(b.p.y <= pl.h) || !(b.p.x * st.side > 0)) return;

            pl.done = true;
            var player = pl.player;
            string anim = pl.anim ?? "bump";
            var hand = player.ContactPoint(anim);
            float dist = Cfg.Hypot(b.p.x - hand.x, b.p.z - hand.z);
            float tol = CONTACT_TOL[anim];
            // A miss leaves the ball flying with the plan done, so OnFloor later decides the
            // point.
            if (!pl.triggered || dist > tol)
            {
                Emit("miss", new Ev { team = pl.team, player = player });
                return;
            }

            b.p = hand;
            // Base quality falls from 1 at the hand to 0.45 at the tolerance edge; a bump 0.3 away
            // with tolerance 0.6 gives 1 − 0.5 × 0.55 = 0.725.
            float q = 1f - dist / tol * 0.55f;
            if (anim == "dive") q *= 0.7f;
            if (pl.kind == "set" && anim != "set") q *= 0.7f;
            if (pl.n == 1)
            {
                // A first touch off a spike, block, fast serve (over 15) or float serve rolls
                // 0.32–1 instead of 0.72–1, then scales by the reception stat and the AI's passQ.
                bool hard = lastKind == "spike" || lastKind == "block" ||
                    (lastKind == "serve" && (b.v.magnitude > 15f || b.wobble > 0f));
                q *= hard ? Cfg.Rand(0.32f, 1f) : Cfg.Rand(0.72f, 1f);
                q *= 0.8f + player.stats.rec / 99f * 0.28f;
                q *= Ai(pl.team).passQ;
            }

            TouchBall(pl, player, Cfg.Clamp(q, 0f, 1f), anim);
        }

        /// <summary>
        /// Applies a non-spike touch: updates touch count and last-touch fields, hands sets to
        /// DoSet, and otherwise chooses a target and flight time, launches the ball and re-plans.
        /// </summary>
        private void TouchBall(Plan pl, Athlete P, float q, string anim)
        {
            int ti = pl.team;
            var st = teams[ti];
            var b = ball;
            if (touch.team == ti) touch.hits++; else touch = (ti, 1);
            lastToucher = P; lastKind = pl.kind; blockStuff = false; spiked = null; b.wobble = 0; b.age = 0;

            // Sets played with a bump or dive lose another 20% before DoSet uses the quality.
            if (pl.kind == "set") { DoSet(pl, P, anim == "set" ? q : q * 0.8f); return; }

            Vector3 target;
            float tof;
            // A user's bump-over free ball goes to the clamped aim, at depth 3.5–8 and side ±4, in
            // 1.7 s.
            if (pl.kind == "free" && pl.bumpOver && IsUser(ti))
            {
                var tg = ClampAim(1 - ti);
                target = new Vector3(Cfg.Sign(tg.x) * Cfg.Clamp(Mathf.Abs(tg.x), 3.5f, 8f), PHYS.ballR, Cfg.Clamp(tg.z, -4f, 4f));
                tof = 1.7f;
            }
            else if (pl.kind == "free")
            {
                target = Cfg.ToWorld(-st.side, Cfg.Rand(4.5f, 7.5f), Cfg.Rand(-3f, 3f));
                target.y = PHYS.ballR; tof = 1.9f;
            }
            else if (q < 0.28f)   // nieudane przyjęcie – piłka leci przypadkowo
            {
                // Below 0.28 quality the pass goes to a random point around the team's own court
                // at height 2.2.
                target = Cfg.ToWorld(st.side, Cfg.Rand(-1.5f, 8f), Cfg.Rand(-6f, 6f));
                target.y = 2.2f; tof = 1.6f;
            }
            else                  // podanie – przyjęcie w górę, do wystawy
            {
                // A good pass aims 0.9 from the net and 1 to the side at height 2.45, scattered by
                // (1 − q) × 2.6; q 0.8 gives ±0.52. The depth floor of 0.35 keeps it on the team's
                // side.
                target = Cfg.ToWorld(st.side, 0.9f, 1f);
                float err = (1 - q) * 2.6f;
                target.x += Cfg.Rand(-err, err);
                target.z += Cfg.Rand(-err, err);
                if (target.x * st.side < 0.35f) target.x = st.side * 0.35f;
                target.y = 2.45f; tof = 1.35f;
            }
            b.spin = new Vector3(Cfg.Rand(-3f, 3f), Cfg.Rand(-3f, 3f), Cfg.Rand(-3f, 3f));
            b.v = BallPhysics.SolveLaunch(b.p, target, tof, b.spin);
            // The event reports free balls as "free", dives as "dig" and other touches as "pass".
            Emit("touch", new Ev { kind = pl.kind == "free" ? "free" : (anim == "dive" ? "dig" : "pass"), q = q, team = ti, player = P });
            Replan();
        }

        /// <summary>
        /// Back-row candidate for a pipe set from order indices 5, 0 and 4, preferring an outside
        /// hitter, then an opposite; null if neither is available.
        /// </summary>
        private Athlete PipeAttacker(TeamState team, Athlete P)
        {
            var others = new[] { 5, 0, 4 }.Select(k => team.order[k]).Where(X => X != P && !X.inactive).ToList();
            return others.FirstOrDefault(X => X.role == "OH")
                ?? others.FirstOrDefault(X => X.role == "OPP");
        }

        private bool InFront(TeamState team, Athlete P)
        {
            int k = team.order.IndexOf(P);
            return k >= 1 && k <= 3;
        }

        /// <summary>
        /// Decides what set the setter gives. Users get their key choice, or their chosen set type
        /// with fallbacks; AI dumps 5% of high-quality front-row sets, tries a pipe under 0.14, and
        /// otherwise picks a front attacker by role weights.
        /// </summary>
        private SetOption ChooseSet(TeamState team, Athlete P, float q)
        {
            int ti = team.index;
            // atakujący z pierwszej linii
            var fronts = FrontAttackers(team).Where(A => A != P).ToList();
            // kiwka rozgrywającego tylko z pierwszej linii
            bool inFront = InFront(team, P);

            // manualny wybór atakującego – rozgrywający daje dokładnie tam, gdzie zażądano
            if (IsUser(ti))
            {
                if (fourKeys)
                {
                    var pick = PcSetChoice(team, P);
                    if (pick != null) return pick;
                }
                var ctl = HumanCtl(ti);
                // typ wystawy wybrany przez gracza
                string user = ctl.userSetType ?? "wing";
                // Each user set type falls through to the next block when it is not possible,
                // ending at a wing set.
                if (user == "dump" && inFront) return new SetOption { type = "dump" };
                if (user == "quick")
                {
                    var mb = fronts.FirstOrDefault(A => A.role == "MB");
                    if (mb != null) return new SetOption { type = "quick", A = mb };
                }
                if (user == "pipe")
                {
                    var pipe = PipeAttacker(team, P);
                    if (pipe != null) return new SetOption { type = "pipe", A = pipe };
                }
                // wybrany typ niedostępny – awaryjny wybór; wskazany wcześniej atakujący ma pierwszeństwo
                var pre = ctl.attackCandidate != null && fronts.Contains(ctl.attackCandidate) ? ctl.attackCandidate : null;
                var sides = fronts.Where(A => A.role != "MB").ToList();
                var best = pre ?? sides.FirstOrDefault() ?? fronts.FirstOrDefault();
                return best == null ? new SetOption { type = "wing" }
                                    : new SetOption { type = best.role == "MB" ? "quick" : "wing", A = best };
            }

            // decyzja AI
            float r = UnityEngine.Random.value;
            if (inFront && q > 0.75f && r < 0.05f) return new SetOption { type = "dump" };
            if (r < 0.14f)
            {
                var pipe = PipeAttacker(team, P);
                if (pipe != null) return new SetOption { type = "pipe", A = pipe };
            }
            if (fronts.Count == 0) return new SetOption { type = "wing" };
            // Weights: outside 0.45, opposite 0.35, middle 0.25 on passes above 0.65 else 0.03.
            // For OH, MB, OPP with q 0.5 the sum is 0.83 and a roll of 0.5 × 0.83 = 0.415 picks
            // the OH.
            var ws = fronts.Select(X => X.role == "OH" ? 0.45f : X.role == "OPP" ? 0.35f : (q > 0.65f ? 0.25f : 0.03f)).ToList();
            float sum = ws.Sum(); float rr = UnityEngine.Random.value * sum;
            // The last attacker is the default in case rounding leaves rr above zero after the
            // loop.
            var chosen = fronts[fronts.Count - 1];
            for (int k = 0; k < fronts.Count; k++)
            {
                rr -= ws[k];
                if (rr <= 0) { chosen = fronts[k]; break; }
            }
            return new SetOption { type = chosen.role == "MB" ? "quick" : "wing", A = chosen };
        }

        // Opcje wystawy pod klawiszami 1–4 (lewe skrzydło, krótka, prawe skrzydło, druga linia)
        // oraz Q (kiwka rozgrywającego z pierwszej linii).
        public List<SetOption> PcSetOptions(TeamState team, Athlete setter)
        {
            float s = team.side;
            var fronts = FrontAttackers(team).Where(A => A != setter).ToList();
            // LaneZ already multiplies by −side, and multiplying by side again cancels it for side
            // ±1, so left and right are decided by −LANES[role] the same way for both teams.
            var laneZ = new Func<Athlete, float>(A => LaneZ(team, A) * s);
            var left = fronts.Where(A => A.role != "MB").Where(A => laneZ(A) > 0.5f).OrderByDescending(laneZ).FirstOrDefault();
            var right = fronts.Where(A => A.role != "MB").Where(A => laneZ(A) < -0.5f).OrderBy(laneZ).FirstOrDefault();
            var mid = fronts.FirstOrDefault(A => A.role == "MB");
            var pipe = PipeAttacker(team, setter);
            var o = new List<SetOption>();
            if (left != null) o.Add(new SetOption { pick = "left", key = "1", label = "Lewe skrzydło", type = "wing", A = left });
            if (mid != null) o.Add(new SetOption { pick = "quick", key = "2", label = "Krótka", type = "quick", A = mid });
            if (right != null) o.Add(new SetOption { pick = "right", key = "3", label = "Prawe skrzydło", type = "wing", A = right });
            if (pipe != null) o.Add(new SetOption { pick = "pipe", key = "4", label = "Druga linia", type = "pipe", A = pipe });
            if (setter != null && InFront(team, setter))
                o.Add(new SetOption { pick = "dump", key = "Q", label = "Kiwka rozgr.", type = "dump", A = setter });
            return o;
        }

        // Wartość miernika wystawy w zakresie 0–1; środek strefy SET_ZONE daje najlepszą wystawę.
        public float? SetHoldValue(Ctl c = null)
        {
            if (c == null) c = localCtl;
            if (c.setHold == null) return null;
            return c.setHold.Value.hold ?? (((realTime - c.setHold.Value.tDown)) / 0.8f % 1f);
        }

        /// <summary>
        /// Meter to precision: 0.55 without a meter, 0.85–1 inside SET_ZONE, then falling by 1.6
        /// per unit outside to 0. With centre 0.65 and half-width 0.1, a value of 0.7 gives 0.925
        /// and 0.9 gives 0.61.
        /// </summary>
        private float SetPrecision(Ctl c)
        {
            float? h = SetHoldValue(c);
            if (!h.HasValue) return 0.55f;
            float mid = (SET_ZONE.x + SET_ZONE.y) / 2f;
            float half = (SET_ZONE.y - SET_ZONE.x) / 2f;
            float d = Mathf.Abs(h.Value - mid);
            if (d <= half) return 1f - 0.15f * (d / half);
            return Cfg.Clamp(0.85f - (d - half) * 1.6f, 0f, 0.85f);
        }

        // Opcja wybrana klawiszem albo pierwsza dostępna.
        private SetOption PcSetChoice(TeamState team, Athlete setter)
        {
            var opts = PcSetOptions(team, setter);
            var pick = HumanCtl(team.index)?.setPick;
            var chosen = pick != null ? opts.FirstOrDefault(x => x.pick == pick) : null;
            if (chosen == null) chosen = new[] { "left", "right", "quick", "pipe" }
                .Select(k => opts.FirstOrDefault(x => x.pick == k)).FirstOrDefault(x => x != null);
            return chosen == null ? null : new SetOption { pick = chosen.pick, key = chosen.key, label = chosen.label, type = chosen.type, A = chosen.A };
        }

        /// <summary>
        /// Setter tips the second ball over: users control side from aim.z and depth from |aim.x|
        /// (1–4), AI picks randomly; scatter shrinks with quality. It counts as a third-touch spike
        /// with blockDone set, so OnNetCross skips any block.
        /// </summary>
        private void SetterDump(Plan pl, Athlete P, float q)
        {
            int ti = pl.team;
            var b = ball;
            var opp = teams[1 - ti];
            var ctl = HumanCtl(ti);
            float z = IsUser(ti) ? Cfg.Clamp(ctl.aim.z, -3.8f, 3.8f) : Cfg.Rand(-3f, 3f);
            float depth = IsUser(ti) ? Cfg.Clamp(Mathf.Abs(ctl.aim.x), 1f, 4f) : Cfg.Rand(1f, 2.4f);
            var tgt = Cfg.ToWorld(opp.side, depth, 0f);
            tgt.z = z + Cfg.Rand(-0.5f, 0.5f) * (1.2f - q);
            tgt.y = PHYS.ballR;
            b.spin = Vector3.zero;
            b.v = LaunchOverNet(b.p, tgt, 0.75f, b.spin, 0.12f);
            touch = (ti, 3);
            lastToucher = P;
            lastKind = "spike";
            spiked = new SpikeInfo { team = ti, attacker = P, time = time, type = "kiwka" };
            blockDone = true;
            if (ctl != null) ctl.userSetType = null;
            Emit("spike", new Ev { team = ti, attacker = P, q = q, label = "Kiwka rozgrywającego", type = "kiwka", kmh = Mathf.Round(b.v.magnitude * 3.6f), at = b.p });
            Replan();
        }

        /// <summary>
        /// Executes a set: chooses the option, applies the four-key meter precision, picks
        /// attacker, lane, flight time and clip, scatters the target by quality, launches the ball,
        /// and replaces the plan with an attack plan while the opponents set up their block.
        /// </summary>
        private void DoSet(Plan pl, Athlete P, float q)
        {
            int ti = pl.team;
            var st = teams[ti];
            var b = ball;
            var opt = ChooseSet(st, P, q);
            var ctl = HumanCtl(ti);
            if (ctl != null) ctl.userSetType = null;
            float precision = -1f;
            if (fourKeys && IsUser(ti))
            {
                precision = SetPrecision(ctl);
                // Precision scales quality by 0.6 + 0.45 × precision: a perfect meter gives ×1.05,
                // the no-meter value 0.55 gives ×0.85.
                q = Cfg.Clamp(q * (0.6f + 0.45f * precision), 0f, 1f);
                Emit("setPrecision", new Ev { precision = precision, held = ctl.setHold != null, team = ti });
                ctl.setHold = null;
            }
            if (opt.type == "dump") { SetterDump(pl, P, q); return; }

            // Without a named attacker the nearest active teammate other than the setter attacks;
            // First throws if there is none.
            var A = opt.A ?? st.players.Where(X => X != P && !X.inactive).OrderBy(X => Vector3.Distance(X.pos, b.p)).First();
            bool pipe = opt.type == "pipe";
            bool quick = opt.type == "quick";
            // Pipe sets go near the middle (within ±1.5, user aim.z × 0.3); others go to the
            // attacker's role lane or, with no lane, the attacker's current side position.
            float z = pipe ? Cfg.Clamp(IsUser(ti) ? ctl.aim.z * 0.3f : Cfg.Rand(-1f, 1f), -1.5f, 1.5f)
                : Cfg.LANES.ContainsKey(A.role) ? LaneZ(st, A) : A.pos.z;
            if (ctl != null) ctl.setPick = null;
            // Quicks fly 0.95 s, pipes 1.5, outside sets 1.55 and other sets 1.45.
            float T = quick ? 0.95f : pipe ? 1.5f : A.role == "OH" ? 1.55f : 1.45f;
            var clip = quick
                ? new Clip { name = "spikeQuick", takeoff = 0.3f, lead = TIMING.spikeContact }
                : new Clip { name = "spike", takeoff = 0.78f, lead = 1.22f };
            // Setter skill scales quality by 0.82 + set/99 × 0.24; q 0.9 with set 80 becomes about
            // 0.91.
            q = Cfg.Clamp(q * (0.82f + P.stats.set / 99f * 0.24f), 0f, 1f);
            // The target height is where this attacker's hand reaches at full jump, lowered by up
            // to 0.5 on poor sets, so a good set meets the hand.
            var tgt = new Vector3(st.side * (pipe ? 2.75f : 0.9f), A.spikeJumpH + A.ContactLocal(clip.name).y, z);
            float err = (1 - q) * 1.1f;
            tgt.x += Cfg.Rand(-err, err) * 0.6f;
            tgt.z += Cfg.Rand(-err, err);
            tgt.y -= (1 - q) * 0.5f;
            if (precision >= 0f)
            {
                float miss = Cfg.Clamp(1f - precision, 0f, 1f);
                // A poor meter adds depth error leaning away from the net (−0.35 to +1.1 toward
                // the setter's own back court), side error up to ±1.3 and extra drop.
                tgt.x += st.side * Cfg.Rand(-0.35f, 1.1f) * miss;
                tgt.z += Cfg.Rand(-1.3f, 1.3f) * miss;
                tgt.y -= Cfg.Rand(0.15f, 0.7f) * miss;
            }
            // Keeps the set at least 0.3 inside the setter's own side of the centre line.
            if (tgt.x * st.side < 0.3f) tgt.x = st.side * 0.3f;
            b.spin = new Vector3(Cfg.Rand(-1.5f, 1.5f), Cfg.Rand(-1.5f, 1.5f), Cfg.Rand(-1.5f, 1.5f));
            b.v = BallPhysics.SolveLaunch(b.p, tgt, T, b.spin);
            cover = null;
            plan = new Plan
            {
                kind = "attack", team = ti, player = A, t = time + T, p = tgt,
                aiDelay = Cfg.Rand(-0.05f, 0.06f), clip = clip, lead = clip.lead, backRow = pipe, setQ = q
            };
            possession = ti;
            // The defending team aligns its block with the set's side position now, before the
            // attacker jumps.
            SetupBlock(1 - ti, tgt.z);
            Emit("set", new Ev { team = ti, attacker = A, setter = P, q = q, setType = opt.type });
        }

        // ---------- atak ----------
        private void UpdateAttack(Plan pl)
        {
            var A = pl.player;
            var st = teams[pl.team];
            bool user = IsUser(pl.team);
            if (user && fourKeys) { UpdatePcAttack(pl); return; }
            if (pl.triggered) return;
            // A user steering their attacker with movement input keeps control of the run-up;
            // otherwise the attacker is sent to the approach start.
            if (!user || !A.controlled || !(HumanCtl(pl.team).move.sqrMagnitude > 0.01f))
            {
                // The approach starts 3.4 behind the contact point for a full spike and 2.4 for a
                // quick, with outside hitters 1.1 further toward the ball's side.
                float back = pl.clip.name == "spike" ? 3.4f : 2.4f;
                float off = A.role == "OH" ? (Cfg.Sign(pl.p.z) == 0f ? 1f : Cfg.Sign(pl.p.z)) * 1.1f : 0f;
                A.target = new Vector3(pl.p.x + st.side * back, 0f, pl.p.z + off);
            }
            A.speedMax = A.SprintSpeed;
            A.stance = "ready";
            A.SetFacePointBall();
            if (pl.queued != null && time >= pl.queued.Value.time)
            {
                TriggerSpike(pl, pl.queued.Value.power, pl.type ?? "mocny");
                return;
            }
            if (!user && time >= pl.t - pl.lead + pl.aiDelay)
            {
                float r = UnityEngine.Random.value;
                string type = r < 0.7f ? "mocny" : r < 0.85f ? "plas" : r < 0.95f ? "kiwka" : block != null ? "obicie" : "mocny";
                var d = Ai(pl.team);
                TriggerSpike(pl, Cfg.Rand(d.atkPow.x, d.atkPow.y), type);
            }
        }

        /// <summary>
        /// The moment the four-key jump should happen: contact time minus air time, less
        /// PC_HOLD_EARLY. With contact at 10, lead 1.22 and takeoff 0.78, it is 10 − 1.22 + 0.78 −
        /// 0.04 = 9.52.
        /// </summary>
        public float PcJumpTime(Plan pl) => pl.t - pl.lead + pl.clip.takeoff - PC_HOLD_EARLY;

        /// <summary>
        /// Four-key attack: waits at the approach start, begins the approach at contact minus lead,
        /// then jumps at PcJumpTime. At assist 1+ the jump happens on time even without a press; at
        /// assist 0 a press is needed, and 0.4 s after the jump moment a jump is forced at power
        /// 0.6.
        /// </summary>
        private void UpdatePcAttack(Plan pl)
        {
            var A = pl.player;
            var st = teams[pl.team];
            // After the jump the aim keeps tracking the controller until contact.
            if (pl.triggered) { pl.aim = ClampAim(1 - pl.team); return; }
            if (!pl.approach)
            {
                float back = pl.clip.name == "spike" ? 3.4f : 2.4f;
                float off = A.role == "OH" ? (Cfg.Sign(pl.p.z) == 0f ? 1f : Cfg.Sign(pl.p.z)) * 1.1f : 0f;
                A.target = new Vector3(pl.p.x + st.side * back, 0f, pl.p.z + off);
                A.speedMax = A.SprintSpeed;
                A.stance = "ready";
                A.SetFacePointBall();
                if (time >= pl.t - pl.lead) StartApproach(pl);
                return;
            }
            float jumpAt = PcJumpTime(pl);
            var req = pl.jumpReq;
            if (HumanCtl(pl.team).assist >= 1)
            {
                if (time >= jumpAt - 0.001f)
                {
                    // A requested bump-over is attempted when the jump moment arrives; if BumpOver
                    // cannot apply, the attack becomes a tip.
                    if (req == null && pl.type == "dolem")
                    {
                        if (BumpOver(pl)) return;
                        pl.type = "kiwka";
                    }
                    if (req == null) pl.jumpReq = new JumpReq { time = null, power = 0.6f };
                    UserJump(pl);
                }
                return;
            }
            // An early press waits here for the jump moment, so pressing early does not jump
            // early.
            if (req != null && time >= jumpAt - 0.001f) { UserJump(pl); return; }
            if (time >= jumpAt + 0.4f)
            {
                if (pl.type == "dolem")
                {
                    if (BumpOver(pl)) return;
                    pl.type = "kiwka";
                }
                pl.jumpReq = new JumpReq { time = time, power = 0.6f };
                UserJump(pl);
            }
        }

        /// <summary>
        /// Records a press made after a jump that started without one: stores power and type,
        /// measures the error against the jump moment and halves it, and clears the waiting flag.
        /// </summary>
        private void LatePress(Plan pl, float power, string type)
        {
            pl.awaitPress = false;
            pl.power = power;
            if (type != null) pl.type = type;
            pl.timingErr = PressTime(pl.team) - PcJumpTime(pl);
            pl.timingEff = pl.timingErr * 0.5f;
            pl.late = Mathf.Max(0f, pl.timingEff);
        }

        /// <summary>
        /// Begins the four-key approach: predicts the ball at contact time, finds the stand spot
        /// for the aim, and plays the clip paused at the hold point just before takeoff so UserJump
        /// decides when it continues.
        /// </summary>
        private void StartApproach(Plan pl)
        {
            var A = pl.player;
            var clip = pl.clip;
            float side = teams[pl.team].side;
            pl.approach = true;
            pl.aim = ClampAim(1 - pl.team);
            var pred = BallPhysics.PredictAt(ball, Mathf.Max(0.05f, pl.t - time));
            var ballAt = pred != null ? pred.Value.p : pl.p;
            var dir = pl.aim - ballAt; dir.y = 0f; dir.Normalize();
            var stand = A.StandFor(clip.name, ballAt, dir);
            // Stand spots stay at least 0.3 from the centre line, and at least 2.6 for pipe
            // attacks.
            if (stand.x * side < 0.3f) stand.x = side * 0.3f;
            if (pl.backRow && stand.x * side < 2.6f) stand.x = side * 2.6f;
            var run = new Vector3(stand.x - A.pos.x, 0f, stand.z - A.pos.z);
            // If the stand spot is within 0.6 of the athlete, the run-up goes straight toward the
            // net.
            if (run.sqrMagnitude < 0.36f) run = new Vector3(-side, 0f, 0f);
            run.Normalize();
            // The run must head toward the net with a component of at least 0.35, so the approach
            // never runs away from it.
            if (run.x * -side < 0.35f) { run.x = -side * 0.35f; run.Normalize(); }
            var takeoff = stand - run * 0.4f;
            // Pipe takeoffs stay at least 3.05 from the centre line while the later drift may
            // reach 2.6.
            if (pl.backRow && takeoff.x * side < 3.05f) takeoff.x = side * 3.05f;
            A.Play(clip.name, new ActionOpts
            {
                jump = A.spikeJumpH,
                faceRun = takeoff + run * 6f,
                faceRunUntil = clip.takeoff * 0.85f,
                face = pl.aim,
                hold = new Hold { at = clip.takeoff - PC_HOLD_EARLY, released = false },
                warp = new List<Warp>
                {
                    new Warp { t0 = 0f, t1 = clip.takeoff, to = takeoff, cap = clip.name == "spike" ? 4.8f : 3.2f, ease = "accel" },
                    new Warp { t0 = clip.takeoff, t1 = pl.lead, to = stand, cap = 0.9f, ease = "linear" },
                },
                onContact = _ => SpikeContact(pl)
            });
        }

        /// <summary>
        /// Releases the held approach into the jump: needs an active action with a hold. Computes
        /// the timing error, re-predicts the ball, retargets the in-air warp and jump height to
        /// meet it, and schedules AI blockers.
        /// </summary>
        private void UserJump(Plan pl)
        {
            var A = pl.player;
            var act = A.action;
            if (pl.triggered || act == null || act.opts.hold == null) return;
            var req = pl.jumpReq;
            pl.triggered = true;
            pl.power = req.power;
            pl.type = pl.type ?? req.type ?? "mocny";
            var clip = pl.clip;
            float side = teams[pl.team].side;
            float air = pl.lead - clip.takeoff;
            // A jump started without a press waits for LatePress with a 0.3 penalty.
            if (req.time == null)
            {
                pl.awaitPress = true;
                pl.timingErr = 0.3f;
                pl.timingEff = 0.3f;
            }
            else
            {
                float err = req.time.Value - PcJumpTime(pl);
                pl.timingErr = err;
                // Assisted players get up to 0.5 s of early presses forgiven, then half the error
                // counts: −0.3 → 0, −0.7 → −0.1, +0.2 → +0.1.
                pl.timingEff = HumanCtl(pl.team).assist >= 1
                    ? (err < 0f ? Mathf.Min(0f, err + 0.5f) * 0.5f : err * 0.5f)
                    : err;
            }
            pl.late = Mathf.Max(0f, pl.timingEff);
            // Time to contact: what is left of the run-up until takeoff plus the air time from
            // takeoff to contact.
            float until = Mathf.Max(0f, clip.takeoff - act.t) + air;
            var pred = BallPhysics.PredictAt(ball, until);
            var ballAt = pred != null ? pred.Value.p : ball.p;
            pl.aim = ClampAim(1 - pl.team);
            var dir = pl.aim - ballAt; dir.y = 0f; dir.Normalize();
            var stand = A.StandFor(clip.name, ballAt, dir);
            if (stand.x * side < 0.3f) stand.x = side * 0.3f;
            if (pl.backRow && stand.x * side < 2.6f) stand.x = side * 2.6f;
            // Vertical launch speed that rises by the needed height (0.15 up to the athlete's jump
            // height) and still meets the ball after air seconds under g = 9.81; jump height is
            // v0²/2g. Air 0.44 with rise 0.5 gives v0 ≈ 3.29 and height ≈ 0.55.
            float v0 = (Cfg.Clamp(ballAt.y - A.ContactLocal(clip.name).y, 0.15f, A.spikeJumpH) + 4.905f * air * air) / air;
            act.opts.jump = v0 * v0 / 19.62f;
            var w = act.warps.Count > 1 ? act.warps[1] : null;
            // The in-air warp is retargeted only while its start point is not yet fixed.
            if (w != null && !w.from.HasValue) w.to = stand;
            act.opts.hold.released = true;
            pl.jumpReq = null;
            var bl = block;
            if (bl != null)
                foreach (var B in new[] { bl.primary, bl.secondary })
                {
                    // The user's own primary blocker is left for the Space key; every other
                    // blocker jumps at contact time minus peak time, jittered and scaled by the
                    // AI's blockTiming.
                    if (B == null || (IsUser(bl.team) && B == bl.primary)) continue;
                    Later(until - TIMING.blockPeak + Cfg.Rand(-0.1f, 0.16f) * Ai(bl.team).blockTiming, () => JumpBlock(B));
                }
            Emit("spikeStart", new Ev { team = pl.team, attacker = A, power = pl.power, type = pl.type });
        }

        /// <summary>
        /// Turns an attack into a bump over the net when the attacker is on the ground and the ball
        /// comes down through bump height at least 0.2 inside their side; the attack plan is
        /// replaced by a reflex free plan and the charge is dropped. Returns false otherwise.
        /// </summary>
        private bool BumpOver(Plan pl)
        {
            var A = pl.player;
            var st = teams[pl.team];
            if (A.airborne) return false;
            float h = A.ContactLocal("bump").y;
            var pd = BallPhysics.PredictDescent(ball, h, st.side);
            if (pd == null || pd.Value.p.x * st.side < 0.2f) return false;
            A.action = null;
            A.target = A.pos;
            var ctl = HumanCtl(pl.team);
            if (ctl != null) ctl.charge = null;
            plan = new Plan
            {
                kind = "free", team = pl.team, n = 3, player = A, t = time + pd.Value.t, p = pd.Value.p, h = h,
                face = new Vector3(-st.side, 0f, 0f), reflex = true, bumpOver = true
            };
            UpdateStand(plan, "bump");
            Emit("attackType", new Ev { type = "dolem", team = pl.team });
            return true;
        }

        /// <summary>
        /// Press time corrected by the controller's lag.
        /// </summary>
        private float PressTime(int ti) => time - (HumanCtl(ti)?.lag ?? 0f);

        /// <summary>
        /// Stores the jump request with its press time, once per plan; a bump-over request either
        /// applies immediately or turns into a tip.
        /// </summary>
        private void RequestJump(Plan pl, float power, string type)
        {
            if (pl.triggered || pl.jumpReq != null) return;
            if (type == "dolem")
            {
                if (BumpOver(pl)) return;
                type = "kiwka";
            }
            float at = PressTime(pl.team);
            pl.jumpReq = new JumpReq { time = at, power = power, type = type };
            pl.type = type;
            // Assisted players get a spikeQueued event when they pressed more than 0.03 s before
            // the jump moment.
            if (HumanCtl(pl.team).assist >= 1 && at < PcJumpTime(pl) - 0.03f)
                Emit("spikeQueued", new Ev { type = type, team = pl.team });
        }

        /// <summary>
        /// Starts a spike on the older path: timing is measured against the approach start, late
        /// assisted users get a faster run-up, and the clip is played with jump height and warps
        /// solved to meet the predicted ball, then blockers are scheduled.
        /// </summary>
        private void TriggerSpike(Plan pl, float power, string type = "mocny")
        {
            if (pl.triggered) return;
            pl.triggered = true;
            pl.power = power;
            pl.type = type;
            var A = pl.player;
            int opp = 1 - pl.team;
            var aimAt = IsUser(pl.team) ? ClampAim(opp) : AiTarget(opp, "attack");
            pl.aim = aimAt;
            var clip = pl.clip;
            float side = teams[pl.team].side;
            float air = pl.lead - clip.takeoff;
            float speed = 1f;
            pl.timingErr = time - (pl.t - pl.lead);
            pl.late = Mathf.Max(0f, pl.timingErr);
            if (IsUser(pl.team) && HumanCtl(pl.team).assist >= 1 && pl.late > 0.02f)
            {
                // Late assisted starts speed up the run-up by at most half its length: 0.2 s late
                // with takeoff 0.78 gives speed 0.78/0.58 ≈ 1.34 and a remaining lateness of 0.08.
                float catchUp = Mathf.Min(pl.late, clip.takeoff * 0.5f);
                speed = clip.takeoff / (clip.takeoff - catchUp);
                pl.late = pl.late - catchUp + catchUp * 0.4f;
            }
            // Early starts keep their full negative error; late ones use the reduced lateness.
            pl.timingEff = pl.timingErr < 0f ? pl.timingErr : pl.late;
            var pred = BallPhysics.PredictAt(ball, clip.takeoff / speed + air);
            var ballAt = pred != null ? pred.Value.p : ball.p;
            var dir = aimAt - ballAt; dir.y = 0f; dir.Normalize();
            var stand = A.StandFor(clip.name, ballAt, dir);
            float reachY = A.ContactLocal(clip.name).y;
            if (stand.x * side < 0.3f) stand.x = side * 0.3f;
            float v0 = (Cfg.Clamp(ballAt.y - reachY, 0.15f, A.spikeJumpH) + 4.905f * air * air) / air;
            float jump = v0 * v0 / 19.62f;
            var run = new Vector3(stand.x - A.pos.x, 0f, stand.z - A.pos.z);
            if (run.sqrMagnitude < 0.36f) run = new Vector3(-side, 0f, 0f);
            run.Normalize();
            if (run.x * -side < 0.35f) { run.x = -side * 0.35f; run.Normalize(); }
            var takeoff = stand - run * 0.4f;
            if (pl.backRow)
            {
                if (takeoff.x * side < 3.05f) takeoff.x = side * 3.05f;
                if (stand.x * side < 2.6f) stand.x = side * 2.6f;
            }
            A.Play(clip.name, new ActionOpts
            {
                jump = jump,
                speed = speed,
                speedUntil = clip.takeoff,
                faceRun = takeoff + run * 6f,
                faceRunUntil = clip.takeoff * 0.85f,
                face = aimAt,
                warp = new List<Warp>
                {
                    new Warp { t0 = 0f, t1 = clip.takeoff, to = takeoff, cap = clip.name == "spike" ? 4.8f : 3.2f, ease = "accel" },
                    new Warp { t0 = clip.takeoff, t1 = pl.lead, to = stand, cap = 0.9f, ease = "linear" },
                },
                onContact = _ => SpikeContact(pl)
            });
            var bl = block;
            if (bl != null)
                foreach (var B in new[] { bl.primary, bl.secondary })
                {
                    if (B == null || (IsUser(bl.team) && B == bl.primary)) continue;
                    Later(pl.lead - TIMING.blockPeak + Cfg.Rand(-0.1f, 0.16f) * Ai(bl.team).blockTiming, () => JumpBlock(B));
                }
            Emit("spikeStart", new Ev { team = pl.team, attacker = A, power = power, type = type });
        }

        /// <summary>
        /// Changes the type of the current attack and announces it, ignoring repeats and non-attack
        /// plans.
        /// </summary>
        private void SetAttackType(string type)
        {
            var pl = plan;
            if (pl == null || pl.kind != "attack" || pl.type == type) return;
            pl.type = type;
            Emit("attackType", new Ev { type = type });
        }

        /// <summary>
        /// Resolves the spike at the animation's contact frame; it does nothing if the ball is dead
        /// or the plan changed. Quality comes from hand distance and timing, then type decides
        /// target, flight time and spin, and the ball is launched, the plan cleared, and the
        /// opponents re-planned.
        /// </summary>
        private void SpikeContact(Plan pl)
        {
            if (!ballLive || plan != pl) return;
            var A = pl.player;
            var b = ball;
            var hand = A.ContactPoint(pl.clip.name);
            float dist = Vector3.Distance(b.p, hand);
            bool early = b.p.y > hand.y + 0.05f;
            float timing = Mathf.Abs(pl.timingEff);
            float q;
            string label;
            if (dist < 0.38f && timing < 0.2f)
            {
                // Close and on-time hits score 0.4–1: distance costs up to 0.25 and timing up to
                // 0.35, e.g. distance 0.19 and timing 0.1 give 1 − 0.125 − 0.175 = 0.7.
                q = 1f - dist / 0.38f * 0.25f - Cfg.Clamp(timing / 0.2f, 0f, 1f) * 0.35f;
                label = timing < 0.05f && dist < 0.16f ? "Idealnie!"
                    : timing < 0.12f ? "Dobre uderzenie"
                    : pl.timingErr < 0f ? "Trochę za wcześnie" : "Trochę za późno";
            }
            else if (dist < 0.85f)
            {
                q = 0.4f;
                label = pl.timingErr < 0f || early ? "Za wcześnie" : "Za późno";
            }
            else
            {
                // Beyond 0.85 the attacker misses; the ball keeps its flight and Replan finds the
                // next touch.
                Emit("whiff", new Ev { team = pl.team, label = early ? "Za wcześnie – pudło" : "Za późno – pudło" });
                Replan();
                return;
            }
            if (pl.awaitPress) label = "Zabrakło kliknięcia";
            if (fourKeys && IsUser(pl.team) && pl.setQ >= 0f)
            {
                // Four-key spikes scale by set quality: a perfect set keeps the quality, a 0 set
                // cuts it to 65%.
                q *= 0.65f + 0.35f * pl.setQ;
                if (pl.setQ < 0.55f) label += " · słaba wystawa";
            }
            // Within 0.45 the ball is moved onto the hand, otherwise halfway toward it.
            b.p = Vector3.Lerp(b.p, hand, dist < 0.45f ? 1f : 0.5f);
            if (pl.late > 0.06f && q >= 0.6f)
            {
                // Late contacts on good hits lose up to 0.3 quality at 0.5 s late, but never fall
                // below 0.6.
                q = Mathf.Max(0.6f, q - Cfg.Clamp(pl.late / 0.5f, 0f, 1f) * 0.3f);
                label = "Spóźniony";
            }
            var st = teams[pl.team];
            int opp = 1 - pl.team;
            // Counting the spike as at least a third touch keeps Replan from planning another
            // touch on this side.
            touch = (pl.team, Math.Max(3, touch.hits + 1));
            lastToucher = A;
            lastKind = "spike";
            var tgt = pl.aim;
            var ot = teams[opp];
            string type = pl.type ?? "mocny";
            float T, spinK;
            if (type == "kiwka")
            {
                float err = (1f - q) * 0.6f + 0.1f;
                // Tips drop short, at 35% of the aim depth clamped to 1–2.8, in 0.95 s with
                // backspin.
                tgt.x = ot.side * Cfg.Clamp(Mathf.Abs(tgt.x) * 0.35f, 1f, 2.8f);
                tgt.z += Cfg.Rand(-err, err);
                T = 0.95f;
                spinK = -4f;
            }
            else if (type == "plas")
            {
                float err = (1f - q) * 0.7f + 0.1f;
                tgt.x += Cfg.Rand(-err, err);
                tgt.z += Cfg.Rand(-err, err);
                // Placed shots travel at 11–15 units per second depending on quality, with at
                // least 0.45 s of flight.
                T = Mathf.Max(0.45f, Vector3.Distance(tgt, b.p) / Cfg.Lerp(11f, 15f, q));
                spinK = 32f;
            }
            else if (q >= 0.6f)
            {
                int atk = A.stats.atk;
                // Powerful hits scale speed by power, quality, attack stat and powerK: power 0.8,
                // q 0.9, atk 80 and powerK 1 give about 25.4 × 0.98 × 1.02 ≈ 25.4.
                float speed = Cfg.Lerp(15f, 28f, pl.power) * (0.78f + 0.22f * q) * (0.86f + atk / 99f * 0.2f) * A.powerK;
                float err = ((1f - q) * 1.4f + 0.15f) * (1.4f - atk / 99f * 0.8f) * Ai(pl.team).atkErr;
                tgt.x += Cfg.Rand(-err, err);
                tgt.z += Cfg.Rand(-err, err);
                // Above 0.88 power the target is pushed deeper by up to (power − 0.88) × 14.
                if (pl.power > 0.88f) tgt.x += -st.side * Cfg.Rand(0f, (pl.power - 0.88f) * 14f);
                T = Mathf.Max(0.22f, Vector3.Distance(tgt, b.p) / speed);
                spinK = 20f + 20f * q;
                if (pl.power > 0.85f && q > 0.85f && type == "mocny") label = "Potężny atak!";
            }
            else
            {
                // Below 0.6 quality any full attack becomes a weak lob to depth 1.2–5.
                type = "słaby";
                tgt.x = ot.side * Cfg.Clamp(Mathf.Abs(tgt.x) * 0.55f, 1.2f, 5f);
                T = 1.05f;
                spinK = 4f;
            }
            tgt.y = PHYS.ballR;
            var dir = new Vector3(tgt.x - b.p.x, 0f, tgt.z - b.p.z).normalized;
            b.spin = Vector3.Cross(UP, dir) * spinK;
            b.age = 0f;
            b.wobble = 0f;
            // AI hits, tips, placed shots and user hits of quality 0.7 or more are solved to clear
            // the net; other user hits use a plain launch.
            bool overNet = !IsUser(pl.team) || type == "kiwka" || type == "plas" || q >= 0.7f;
            b.v = overNet
                ? LaunchOverNet(b.p, tgt, T, b.spin, type == "kiwka" ? 0.25f : 0.05f)
                : BallPhysics.SolveLaunch(b.p, tgt, T, b.spin);
            spiked = new SpikeInfo { team = pl.team, attacker = A, time = time, type = type };
            // Re-arms the block check for the coming net crossing.
            blockDone = false;
            plan = null;
            Emit("spike", new Ev
            {
                team = pl.team, attacker = A, q = q, label = SPIKE_NAMES[type] + " · " + label, type = type,
                kmh = Mathf.Round(b.v.magnitude * 3.6f), at = b.p
            });
            SplitStep(opp);
            Replan();
        }

        /// <summary>
        /// Lets every athlete of the team who is free and on the ground do a split step.
        /// </summary>
        private void SplitStep(int ti)
        {
            foreach (var P in teams[ti].order)
                if (!P.inactive && !P.busy && !P.airborne) P.SplitStep();
        }

        // asekuracja atakującego: przydział pozycji wokół jego najazdu
        private Dictionary<Athlete, Vector3> CoverSlots(TeamState team, Athlete A, Vector3 p, Plan pl = null)
        {
            float s = team.side;
            var prev = cover;
            if (prev != null && prev.Value.A == A && prev.Value.team == team.index && time - prev.Value.t < 4f)
                return prev.Value.slots;
            // Without a plan the spike is treated as a full spike with the 3.4 run-up.
            float back = pl != null && pl.clip.name == "spikeQuick" ? 2.4f : 3.4f;
            float off = A.role == "OH" ? (Cfg.Sign(p.z) == 0f ? 1f : Cfg.Sign(p.z)) * 1.1f : 0f;
            var start = new Vector3(p.x + s * back, 0f, p.z + off);
            var u = new Vector3(p.x - start.x, 0f, p.z - start.z).normalized;
            var perp = new Vector3(-u.z, 0f, u.x);
            var hit = new Vector3(p.x, 0f, p.z);
            float len = Vector3.Distance(start, hit);

            // Keeps spots 0.6–8.6 deep on the team's side and within ±5.6 to the side.
            Vector3 InCourt(Vector3 v)
            {
                v.x = s * Cfg.Clamp(v.x * s, 0.6f, 8.6f);
                v.z = Cfg.Clamp(v.z, -5.6f, 5.6f);
                return v;
            }
            // Which side of the run-up line a point is on, or 0 when it lies before or beyond the
            // segment (−0.5 to +0.3 past its ends).
            float LaneSide(Vector3 v)
            {
                float dx = v.x - start.x, dz = v.z - start.z;
                float along = dx * u.x + dz * u.z;
                if (along < -0.5f || along > len + 0.3f) return 0f;
                return Cfg.Sign(dx * perp.x + dz * perp.z);
            }

            var spots = new[]
            {
                InCourt(hit - u * 1.4f + perp * 1.6f),
                InCourt(hit - u * 1.4f - perp * 1.6f),
                InCourt(start - u * 1.3f),
                new Vector3(s * 6.2f, 0f, -2.3f),
                new Vector3(s * 6.2f, 0f, 2.3f),
            };
            var others = team.order.Where(P => P != A && !P.inactive).ToList();
            var slots = new Dictionary<Athlete, Vector3>();
            foreach (var spot in spots)
            {
                Athlete best = null; float bd = float.PositiveInfinity;
                float spotSide = LaneSide(spot);
                foreach (var P in others)
                {
                    if (slots.ContainsKey(P)) continue;
                    float pSide = LaneSide(P.pos);
                    // A teammate on the opposite side of the run-up from the spot gets a 6-unit
                    // penalty, so nobody is routed across the attacker's path.
                    float d = Vector3.Distance(P.pos, spot) + (spotSide != 0f && pSide != 0f && spotSide != pSide ? 6f : 0f);
                    if (d < bd) { bd = d; best = P; }
                }
                if (best != null) slots[best] = spot;
            }
            cover = (A, team.index, time, slots);
            return slots;
        }

        // odsuwa zawodnika z linii najazdu atakującego
        private void KeepLaneClear(Athlete P, Vector3 la, Vector3 lb)
        {
            float dx = lb.x - la.x, dz = lb.z - la.z;
            float L2 = dx * dx + dz * dz;
            // A zero-length segment uses a length of 1 so the projection stays finite.
            if (L2 == 0f) L2 = 1f;

            bool Push(float x, float z, out Vector3 o)
            {
                float t = Cfg.Clamp(((x - la.x) * dx + (z - la.z) * dz) / L2, 0f, 1f);
                float cx = la.x + dx * t, cz = la.z + dz * t;
                float ox = x - cx, oz = z - cz;
                float d = Cfg.Hypot(ox, oz);
                o = Vector3.zero;
                if (d >= 1.2f) return false;
                // A point right on the line is pushed along the segment's perpendicular.
                if (d < 0.001f) { ox = -dz; oz = dx; }
                float n = Cfg.Hypot(ox, oz);
                if (n == 0f) n = 1f;
                o = new Vector3(cx + ox / n * (1.2f + 0.1f), 0f, cz + oz / n * (1.2f + 0.1f));
                return true;
            }

            if (Push(P.pos.x, P.pos.z, out var away))
            {
                P.target = away;
                P.speedMax = P.SprintSpeed;
                return;
            }
            if (Push(P.target.x, P.target.z, out var moved)) P.target = moved;
        }

        // ---------- blok ----------
        private void SetupBlock(int defTi, float laneZ)
        {
            var def = teams[defTi];
            var front = new[] { 1, 2, 3 }.Select(k => def.order[k]).Where(P => !P.inactive)
                .OrderBy(P => Mathf.Abs(P.pos.z - laneZ)).ToList();
            if (front.Count == 0) { block = null; return; }
            // inward points toward the court centre, so both blockers shade toward the middle
            // (0.15 and 0.8); AI teams add ±0.7 × blockErr, and both positions are clamped to
            // ±4.1.
            float inward = laneZ > 0f ? -1f : 1f;
            float err = IsUser(defTi) ? 0f : Cfg.Rand(-0.7f, 0.7f) * Ai(defTi).blockErr;
            var second = front.Count > 1 && Mathf.Abs(front[1].pos.z - laneZ) < 3.6f &&
                         UnityEngine.Random.value < Ai(defTi).secondBlocker ? front[1] : null;
            block = new BlockInfo
            {
                team = defTi, laneZ = laneZ, primary = front[0], secondary = second,
                zP = Cfg.Clamp(laneZ + inward * 0.15f + err, -4.1f, 4.1f),
                zS = Cfg.Clamp(laneZ + inward * 0.8f + err, -4.1f, 4.1f)
            };
        }

        /// <summary>
        /// Jumps an athlete to block: skipped if busy, airborne or the ball is dead; a member of
        /// the defending block goes to its assigned side position, anyone else blocks at their own,
        /// sliding to 0.35 from the centre line in 0.18 s.
        /// </summary>
        private void JumpBlock(Athlete P)
        {
            if (P == null || P.busy || P.airborne || !ballLive) return;
            float s = P.side;
            float z = block != null && block.team == P.teamIndex ? (P == block.secondary ? block.zS : block.zP) : P.pos.z;
            P.Play("block", new ActionOpts
            {
                jump = P.blockJumpH,
                face = new Vector3(P.pos.x - s * 6f, 0f, P.pos.z),
                warp = new List<Warp>
                {
                    new Warp { t0 = 0f, t1 = 0.18f, to = new Vector3(s * 0.35f, 0f, z), cap = 0.9f },
                }
            });
            Emit("blockJump", new Ev { player = P });
        }

        /// <summary>
        /// Called whenever the ball changes side during a live rally, with checks in order:
        /// antenna, block, net contact, crossing spike, under the net. The first that applies
        /// decides and returns.
        /// </summary>
        private void OnNetCross(float prevX)
        {
            var b = ball;
            float from = prevX < 0f ? -1f : 1f;
            // Crossing outside 4.5525 to the side above 0.3 marks a fault on the touching team;
            // the ball keeps flying and OnFloor awards the point.
            if (Mathf.Abs(b.p.z) > 4.5525f && b.p.y > 0.3f)
            {
                if (fault < 0)
                {
                    fault = touch.team;
                    faultReason = "antenka";
                    Emit("antenna", new Ev());
                }
                return;
            }
            // A spike is checked against the block once; blockDone stops a second check on later
            // crossings.
            if (spiked != null && block != null && !blockDone)
            {
                blockDone = true;
                foreach (var B in new[] { block.primary, block.secondary })
                {
                    if (B == null || !B.airborne || B.action?.name != "block") continue;
                    // A blocker stops the ball if it is between 0.6 below and 0.05 above the top
                    // of their reach and within 0.5 to the side, after a roll: obicie always
                    // reaches the roll check with chance 1, humans 0.75, AI 0.5 × blockSkill, all
                    // scaled by 0.7 + blk/99 × 0.45.
                    float top = B.feetY + B.reach - 0.02f;
                    float chance = spiked.type == "obicie" ? 1f
                        : (IsUser(block.team) ? 0.75f : 0.5f * Ai(block.team).blockSkill) * (0.7f + B.stats.blk / 99f * 0.45f);
                    if (b.p.y <= top + 0.05f && b.p.y >= top - 0.6f && Mathf.Abs(b.p.z - B.pos.z) <= 0.5f &&
                        UnityEngine.Random.value < chance)
                    {
                        DoBlock(B, top - b.p.y, from);
                        return;
                    }
                }
            }
            float netTop = COURT.netTop;
            float netBottom = netTop - COURT.netHeight;
            // The ball overlaps the net band: in its top 0.042 it has a 50% chance to roll over
            // slowed and lifted, otherwise it is put back 0.13 on its own side and bounces back
            // weakly.
            if (b.p.y - PHYS.ballR < netTop && b.p.y + PHYS.ballR > netBottom)
            {
                if (b.p.y > netTop - 0.042f && UnityEngine.Random.value < 0.5f)
                {
                    b.v *= 0.45f;
                    b.v.y = Mathf.Abs(b.v.y) * 0.3f + 1.2f;
                    Emit("netcord", new Ev());
                    Replan();
                    return;
                }
                b.p.x = from * 0.13f;
                b.v.x = -b.v.x * 0.12f;
                b.v.y *= 0.3f;
                b.v.z *= 0.5f;
                b.spin *= 0.2f;
                b.wobble = 0f;
                Emit("net", new Ev());
                Replan();
                return;
            }
            if (spiked != null && !spiked.through)
            {
                spiked.through = true;
                Emit("spikeThrough", new Ev { team = spiked.team, at = b.p });
            }
            // A ball passing fully below the net band ends the rally against the touching team.
            if (b.p.y + PHYS.ballR <= netBottom && b.p.y > 0f)
                EndRally(1 - touch.team, "pod siatką", b.p);
        }

        /// <summary>
        /// Resolves a successful block: tool hits (80% on obicie) fly fast and wide on the
        /// blocker's side; deep contacts (over 0.22) stuff the ball down on the attacker's side 85%
        /// of the time; otherwise the ball pops up on the blocker's side.
        /// </summary>
        private void DoBlock(Athlete P, float depth, float fromSide)
        {
            var b = ball;
            // fromSide is the attacker's side sign, so back points into the blocker's court.
            float back = -fromSide;
            // Zero hits means the blocking team still has three touches after the block.
            touch = (block.team, 0);
            lastToucher = P;
            lastKind = "block";
            if (spiked.type == "obicie" && UnityEngine.Random.value < 0.8f)
            {
                float zs = Cfg.Sign(b.p.z) != 0f ? Cfg.Sign(b.p.z) : (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                b.p.x = back * 0.15f;
                b.v = new Vector3(back * Cfg.Rand(4f, 7f), Cfg.Rand(2.5f, 4.5f), zs * Cfg.Rand(7f, 10f));
                b.spin *= 0.3f;
                toolHit = true;
                spiked = null;
                Emit("block", new Ev { stuff = false, tool = true, player = P, at = b.p });
                Replan();
                return;
            }
            bool stuff = depth > 0.22f && UnityEngine.Random.value < 0.85f;
            if (stuff)
            {
                b.p.x = fromSide * 0.15f;
                b.v = new Vector3(fromSide * (Mathf.Abs(b.v.x) * 0.22f + Cfg.Rand(0f, 2f)),
                    -Mathf.Abs(b.v.y) * 0.3f - Cfg.Rand(2.5f, 5f),
                    b.v.z * 0.3f + Cfg.Rand(-1.5f, 1.5f));
            }
            else
            {
                b.p.x = back * 0.15f;
                b.v = new Vector3(back * Mathf.Abs(b.v.x) * 0.22f, 3.8f + Cfg.Rand(0f, 1.5f), b.v.z * 0.35f + Cfg.Rand(-1f, 1f));
            }
            b.spin *= 0.2f;
            blockStuff = stuff;
            spiked = null;
            Emit("block", new Ev { stuff = stuff, player = P, at = b.p });
            Replan();
        }

        /// <summary>
        /// In if within 9.05 in x and 4.55 in z, each widened by margin.
        /// </summary>
        public bool IsOut(Vector3 p, float margin) =>
            Mathf.Abs(p.x) > 9.05f + margin || Mathf.Abs(p.z) > 4.55f + margin;

        // ---------- lot piłki ----------
        private void UpdateBall(float dt)
        {
            var b = ball;
            // Holding flags are refreshed each frame so only the current holder shows the ball in
            // hand.
            foreach (var A in athletes) A.holdingBall = A == ballHeld;
            if (ballHeld != null) { b.p = ballHeld.HoldPoint(); return; }
            if (!ballMoving) return;
            float left = dt;
            while (left > 1e-7f)
            {
                float h = Mathf.Min(PHYS.substep, left);
                left -= h;
                float prevX = b.p.x;
                BallPhysics.Step(b, h);
                if (ballLive)
                {
                    if ((prevX < 0f) != (b.p.x < 0f)) OnNetCross(prevX);
                    CheckContact();
                    // The floor is checked after contact, so a receiver low enough can still play
                    // a ball in the same substep it would have landed.
                    if (ballLive && b.p.y <= PHYS.ballR) OnFloor();
                }
                if (b.p.y <= PHYS.ballR)
                {
                    b.p.y = PHYS.ballR;
                    if (b.v.y < 0f)
                    {
                        if (b.v.y < -1f) Emit("bounce", new Ev { vy = -b.v.y, at = b.p });
                        // Bounces keep 62% of vertical speed and 72% of horizontal speed; below
                        // 0.4 the ball stops bouncing and rolls with light friction.
                        b.v.y = -b.v.y * 0.62f;
                        b.v.x *= 0.72f;
                        b.v.z *= 0.72f;
                        b.spin *= 0.6f;
                        b.wobble = 0f;
                    }
                    if (Mathf.Abs(b.v.y) < 0.4f)
                    {
                        b.v.y = 0f;
                        b.v.x *= 0.99f;
                        b.v.z *= 0.99f;
                    }
                }
                // Beyond 28 in x or 20 in z the ball bounces back off an invisible wall at 40%
                // speed.
                if (Mathf.Abs(b.p.x) > 28f) b.v.x = -b.v.x * 0.4f;
                if (Mathf.Abs(b.p.z) > 20f) b.v.z = -b.v.z * 0.4f;
            }
        }

        /// <summary>
        /// Decides the rally at the first floor contact: a pending fault loses first, then an out
        /// ball loses for the touching team, else the side it landed on loses; the reason string
        /// follows from lastKind, blocks and touch.
        /// </summary>
        private void OnFloor()
        {
            var b = ball;
            int winner;
            string reason;
            int sideHit = b.p.x < 0f ? 0 : 1;
            if (fault >= 0)
            {
                winner = 1 - fault;
                reason = faultReason ?? "błąd";
            }
            else if (IsOut(b.p, 0f))
            {
                winner = 1 - touch.team;
                reason = toolHit && lastKind == "block" ? "obicie" : "aut";
            }
            else
            {
                winner = 1 - sideHit;
                if (lastKind == "serve" && touch.team != sideHit) reason = "as";
                else if (blockStuff && touch.team == winner) reason = "blok";
                else if (lastKind == "spike" && touch.team == winner) reason = "atak";
                else reason = "punkt";
            }
            lineCall = null;
            if (fault < 0)
            {
                // Gaps are positive inside the court; the nearer line is used. Landing at (8.9, 1)
                // gives end gap 0.15 and side gap 3.55, so an "in" call on the end line.
                float endGap = 9.05f - Mathf.Abs(b.p.x);
                float sideGap = 4.55f - Mathf.Abs(b.p.z);
                bool end = endGap < sideGap;
                float gap = end ? endGap : sideGap;
                if (Mathf.Abs(gap) < 0.3f)
                    lineCall = new LineCall
                    {
                        at = new Vector3(b.p.x, 0f, b.p.z), signed = gap, isIn = gap >= 0f, time = time,
                        line = end ? "końcowa" : "boczna", axis = end ? "x" : "z",
                        linePos = end ? Cfg.Sign(b.p.x) * COURT.halfLen : Cfg.Sign(b.p.z) * COURT.halfWid
                    };
            }
            EndRally(winner, reason, b.p);
        }

        /// <summary>
        /// Ends a drill ball without scoring: kills the ball, clears plan, block and charges, and
        /// switches to drillEnd.
        /// </summary>
        public void StopRally()
        {
            ballLive = false;
            plan = null;
            block = null;
            ClearCharges();
            phase = "drillEnd";
            phaseTime = 0f;
        }

        /// <summary>
        /// Launches a ball from a point as if hit by a machine, with the given touch team and
        /// count, so drills can start mid-rally; Replan then assigns the receiving touch.
        /// </summary>
        public void MachineShot(Vector3 from, Vector3 target, float T, Vector3 spin, int touchTeam, int touchCount, string kind, float wobble = 0f, bool overNet = true)
        {
            ResetRally();
            var b = ball;
            b.p = from;
            b.spin = spin;
            b.age = 0f;
            b.wobble = 0f;
            b.v = overNet ? LaunchOverNet(from, target, T, b.spin, 0.12f) : BallPhysics.SolveLaunch(from, target, T, b.spin);
            b.wobble = wobble;
            b.wobblePhase = Cfg.Rand(0f, 2 * Mathf.PI);
            ballMoving = true;
            ballLive = true;
            phase = "rally";
            phaseTime = 0f;
            serveStarted = true;
            touch = (touchTeam, touchCount);
            lastKind = kind;
            Emit("machine", new Ev { kind = kind, kmh = Mathf.Round(b.v.magnitude * 3.6f) });
            Replan();
        }

        // ---------- punkty i sety ----------
        private void EndRally(int winner, string reason, Vector3 at)
        {
            if (training != null)
            {
                StopRally();
                Emit("drillBall", new Ev { winner = winner, reason = reason, at = at, team = touch.team, kind = lastKind });
                return;
            }
            ballLive = false;
            plan = null;
            block = null;
            phase = "point";
            phaseTime = 0f;
            ClearCharges();
            score[winner]++;
            if (winner != serving)
            {
                var tm = teams[winner];
                var first = tm.order[0];
                // Rotation moves the first athlete to the end of order, so everyone shifts one
                // index down and a new athlete reaches the serve slot.
                tm.order.RemoveAt(0);
                tm.order.Add(first);
                serving = winner;
            }
            int target = SetTarget();
            // 25–24 does not end the set, 26–24 does; in the deciding set the target is lower.
            bool setOver = Mathf.Max(score[0], score[1]) >= target && !(Mathf.Abs(score[0] - score[1]) < 2);
            if (setOver) sets[winner]++;
            pending = (setOver, sets[winner] == settings.setup, winner);
            // AI substitutions are only considered while the set continues.
            if (!setOver) AiSubstitutions(winner);
            PointReactions(winner);
            var call = lineCall;
            lineCall = null;
            Emit("point", new Ev
            {
                winner = winner, reason = reason, at = at, setOver = setOver, lineCall = call,
                score = (int[])score.Clone(), sets = (int[])sets.Clone()
            });
        }

        /// <summary>
        /// Runs after the point pause: a finished match switches to over and stops; a finished set
        /// clears the score, gives the serve by parity of sets played (team 0 when even), reduces
        /// fatigue to 40% and resets substitutions; then the next serve is prepared with walking.
        /// </summary>
        private void AfterPoint()
        {
            var p = pending;
            if (p.matchOver)
            {
                phase = "over";
                Emit("matchOver", new Ev { winner = p.winner });
                return;
            }
            if (p.setOver)
            {
                score = new int[2];
                serving = (sets[0] + sets[1]) % 2;
                foreach (var A in athletes) A.fatigue *= 0.4f;
                foreach (var tm in teams) tm.subsUsed = 0;
                Emit("newSet", new Ev { sets = (int[])sets.Clone() });
            }
            PrepServe(true);
        }

        // ---------- ustawienie ----------
        public Vector3 FormationTarget(TeamState team, int k, string mode)
        {
            var A = team.order[k];
            float s = team.side;
            bool front = k >= 1 && k <= 3;
            int pos = k + 1;
            float x, z;
            if (mode == "serve")
            {
                var v = Cfg.POS[pos];
                x = v.x; z = v.y;
            }
            else if (mode == "receive")
            {
                // Dictionary indexing throws for missing keys, but each table covers every
                // position that reaches it.
                var v = new Dictionary<int, Vector2>
                {
                    [1] = new Vector2(6.4f, 2.7f), [2] = new Vector2(3.6f, 3.1f), [3] = new Vector2(3.8f, 0.2f),
                    [4] = new Vector2(3.6f, -3.1f), [5] = new Vector2(6.4f, -2.7f), [6] = new Vector2(7.2f, 0f)
                }[pos];
                x = v.x; z = v.y;
                if (A.role == "S")
                {
                    if (front) { x = 0.9f; z = 1.3f; }
                    else { x = 4.6f; z = 2.4f; }
                }
                else if (A.role == "MB" && front) { x = 1.3f; z = 0.3f; }
            }
            else if (mode == "attack")
            {
                if (A.role == "S") { x = 0.9f; z = 1f; }
                else if (front) { x = 3.6f; z = Cfg.LANES.TryGetValue(A.role, out float l) ? l : 0f; }
                else
                {
                    var v = new Dictionary<int, Vector2>
                    {
                        [1] = new Vector2(5.4f, 2.4f), [5] = new Vector2(5.4f, -2.4f), [6] = new Vector2(6.2f, 0f)
                    }[pos];
                    x = v.x; z = v.y;
                }
            }
            else
            {
                if (front)
                {
                    x = 0.55f;
                    z = pos == 3 ? 0f : pos == 2 ? 2.7f : -2.7f;
                }
                else
                {
                    var v = new Dictionary<int, Vector2>
                    {
                        [1] = new Vector2(7f, 3f), [6] = new Vector2(8f, 0f), [5] = new Vector2(7f, -3f)
                    }[pos];
                    x = v.x; z = v.y;
                }
                var bl = block;
                if (bl != null && bl.team == team.index)
                {
                    if (A == bl.primary) return new Vector3(s * 0.5f, 0f, bl.zP);
                    if (A == bl.secondary) return new Vector3(s * 0.5f, 0f, bl.zS);
                    // Back-row defenders move 20% of the way toward the attack lane.
                    if (!front) z += (-s * bl.laneZ - z) * 0.2f;
                }
            }
            return Cfg.ToWorld(s, x, z);
        }

        /// <summary>
        /// Chooses each team's mode from the phase and possession and moves athletes to cover spots
        /// or formation targets; plan athletes, a held forced athlete and the server are left
        /// alone.
        /// </summary>
        private void UpdateFormation()
        {
            foreach (var tm in teams)
            {
                string mode;
                if (phase == "prep" || phase == "serve") mode = tm.index == serving ? "serve" : "receive";
                else if (phase == "point" || phase == "over" || phase == "drillEnd") mode = "idle";
                else if (phase == "drill") mode = drillModes?[tm.index] ?? "idle";
                else mode = possession == tm.index ? "attack" : "defense";

                Dictionary<Athlete, Vector3> slots = null;
                bool clearLane = false;
                Vector3 laneA = Vector3.zero, laneB = Vector3.zero;
                if (mode == "attack" || mode == "defense")
                {
                    var pl = plan;
                    var sp = spiked;
                    // While the own attack is planned teammates cover it and keep its lane clear
                    // until the attacker leaves the ground; after the spike they stay in cover for
                    // 1.2 s unless it has crossed.
                    if (pl != null && pl.kind == "attack" && pl.team == tm.index)
                    {
                        slots = CoverSlots(tm, pl.player, pl.p, pl);
                        if (!pl.player.airborne)
                        {
                            clearLane = true;
                            laneA = pl.player.pos;
                            laneB = pl.p;
                        }
                    }
                    else if (sp != null && sp.team == tm.index && !sp.through && time - sp.time < 1.2f)
                        slots = CoverSlots(tm, sp.attacker, sp.attacker.pos);
                }
                for (int k = 0; k < 6; k++)
                {
                    var A = tm.order[k];
                    if (A.inactive) continue;
                    if (mode == "idle")
                    {
                        A.stance = "idle";
                        A.speedMax = A.RunSpeed * 0.5f;
                        // During the point phase idle athletes play their queued reactions.
                        if (phase == "point") UpdateReaction(A);
                        continue;
                    }
                    if (plan != null && plan.player == A && plan.kind != "leave") continue;
                    if (A == forcedControl && A.manualHold) continue;
                    if (mode == "serve" && k == 0) continue;
                    A.speedMax = A.RunSpeed;
                    if (slots != null && slots.TryGetValue(A, out var slot))
                    {
                        A.target = slot;
                        if (clearLane) KeepLaneClear(A, laneA, laneB);
                        A.stance = "ready";
                        A.SetFacePointBall();
                    }
                    else
                    {
                        A.target = FormationTarget(tm, k, mode);
                        A.stance = mode == "defense" && k >= 1 && k <= 3 ? "net" : mode == "serve" ? "idle" : "ready";
                        A.SetFacePointBall();
                    }
                }
            }
        }

        // Przewidywana opcja wystawy wyświetlana graczowi; zasady jak w ChooseSet.
        private (string pick, Athlete A, bool available) PreviewSet(TeamState team, Athlete setter)
        {
            if (fourKeys)
            {
                var opt = PcSetChoice(team, setter);
                return opt == null ? ("left", null, false) : (opt.pick, opt.A, true);
            }
            var ctl = HumanCtl(team.index) ?? localCtl;
            string user = ctl.userSetType ?? "wing";
            var fronts = FrontAttackers(team).Where(A => A != setter).ToList();
            Athlete A = null;
            if (user == "dump" && InFront(team, setter)) A = setter;
            else if (user == "quick") A = fronts.FirstOrDefault(X => X.role == "MB");
            else if (user == "pipe") A = PipeAttacker(team, setter);
            bool available = A != null || user == "wing";
            if (A == null)
            {
                var sides = fronts.Where(X => X.role != "MB").ToList();
                float best = float.PositiveInfinity;
                foreach (var x in sides.Count > 0 ? sides : fronts)
                {
                    float dz = Mathf.Abs(LaneZ(team, x) - ctl.aim.z);
                    if (dz < best) { best = dz; A = x; }
                }
            }
            return (available ? user : "wing", A, available);
        }

        /// <summary>
        /// Clears previews, then fills them only for user teams with a live ball and an own receive
        /// or set plan; in four-key mode it also lists options and their availability.
        /// </summary>
        private void UpdateSetPreview()
        {
            localCtl.setPreview = null; localCtl.setOptions = null;
            for (int ti = 0; ti < 2; ti++)
            {
                var u = HumanCtl(ti);
                if (u == null) continue;
                u.setPreview = null; u.setOptions = null;
                var pl = plan;
                if (!IsUser(ti) || !ballLive || pl == null || pl.team != ti) continue;
                if (pl.kind != "receive" && pl.kind != "set") continue;   // po odbiciu już nie da się wskazać innego atakującego
                var st = teams[ti];
                var setter = pl.kind == "set" ? pl.player : st.players.FirstOrDefault(P => P.role == "S");
                u.setPreview = PreviewSet(st, setter);
                if (fourKeys)
                {
                    var opts = PcSetOptions(st, setter);
                    u.setOptions = opts;
                    u.setAvail = new[] { "left", "quick", "right", "pipe", "dump" }.ToDictionary(k => k, k => opts.Any(o => o.pick == k));
                }
            }
        }

        // wybór zawodnika sterowanego przez gracza
        void UpdateControl()
        {
            if (userTeam < 0) { localCtl.controlled = null; localCtl.attackCandidate = null; }
            for (int ti = 0; ti < 2; ti++)
            {
                var u = HumanCtl(ti);
                if (u == null) continue;
                Athlete sel = null;
                u.attackCandidate = null;
                if (u.assist < 2)
                {
                    var st = teams[ti];
                    var pl = plan;
                    var forced = ti == userTeam ? forcedControl : null;
                    if (forced != null && (pl == null || pl.team != ti || pl.player == forced)) sel = forced;
                    else if (phase == "prep" || phase == "serve") sel = serving == ti ? Server() : st.order[5];
                    else if (pl != null && pl.team == ti && pl.kind != "leave")
                    {
                        // przy wystawie gracz steruje wskazanym atakującym
                        if (pl.kind == "set")
                        {
                            var pick = PreviewSet(st, pl.player);
                            u.attackCandidate = pick.A;
                            sel = pick.A ?? pl.player;
                        }
                        else sel = pl.player;
                    }
                    else if (block != null && block.team == ti) sel = block.primary;
                    else if (ballLive && possession != ti)
                        sel = new[] { 1, 2, 3 }.Select(k => st.order[k]).OrderBy(a => Mathf.Abs(a.pos.z - ball.p.z)).First();
                    else sel = u.controlled != null && u.controlled.teamIndex == ti ? u.controlled : null;
                }
                u.controlled = sel;
            }
            var c = userTeam >= 0 ? localCtl.controlled : null;
            var rc = remoteTeam >= 0 && remoteCtl != null ? remoteCtl.controlled : null;
            foreach (var P in athletes)
            {
                // Only the local player's athlete shows its ring; a remote player's athlete is
                // marked controlled but keeps the ring hidden.
                P.controlled = P == c || P == rc;
                P.hideRing = P != c;
            }
        }

        /// <summary>
        /// Applies movement input for each human side.
        /// </summary>
        void ApplyManual()
        {
            for (int ti = 0; ti < 2; ti++) { var u = HumanCtl(ti); if (u != null) ApplyManualFor(u); }
        }

        /// <summary>
        /// Moves the controlled athlete from input: skipped while busy, serving or in a four-key
        /// approach; assisted receivers only shift their target around the stand spot by 0.6 ×
        /// input; otherwise the target is 1.6 × input ahead at sprint speed.
        /// </summary>
        void ApplyManualFor(Ctl c)
        {
            var P = c.controlled;
            if (P == null || P.busy) return;
            if (phase == "serve" && P == Server()) return;
            var pl = plan;
            if (fourKeys && pl != null && pl.kind == "attack" && pl.player == P) return;   // najazd prowadzi akcja ataku
            // tryb wspomagany: korekta wokół wyliczonej pozycji przyjęcia
            if ((c.assist >= 1 || (pl != null && pl.reflex)) && pl != null && pl.player == P &&
                (pl.kind == "receive" || pl.kind == "free") && !pl.done)
            {
                if (!pl.triggered) P.target = pl.stand + c.move * 0.6f;
                return;
            }
            if (c.move.sqrMagnitude < 0.01f)
            {
                if (P.manualHold) P.target = P.pos;
                return;
            }
            P.target = P.pos + c.move * 1.6f;
            P.speedMax = P.SprintSpeed;
            if (P == forcedControl) P.manualHold = true;
        }

        /// <summary>
        /// Skippable during preparation after 0.25 s while athletes are still walking, or during
        /// the point pause after 0.8 s unless the match is over.
        /// </summary>
        public bool CanSkipPrep =>
            (phase == "prep" && phaseTime > 0.25f && !Arrived()) ||
            (phase == "point" && phaseTime > 0.8f && !pending.matchOver);

        /// <summary>
        /// Skips ahead: ends the point pause through AfterPoint, then teleports every free athlete
        /// to its target and sets phaseTime to at least 0.8 so Update can switch to serve next
        /// frame.
        /// </summary>
        public void SkipPrep()
        {
            if (!CanSkipPrep) return;
            if (phase == "point") AfterPoint();
            if (phase != "prep") return;
            foreach (var A in athletes)
            {
                if (A.inactive) continue;
                A.react = null;
                if (A.action != null && (A.action.name == "celebrate" || A.action.name == "dejected")) A.action = null;
                if (!A.busy && Cfg.Hypot(A.target.x - A.pos.x, A.target.z - A.pos.z) > 0.05f)
                    A.Teleport(A.target.x, A.target.z, -A.side * Mathf.PI / 2f);
            }
            ball.p = Server().HoldPoint();
            phaseTime = Mathf.Max(phaseTime, 0.8f);
        }

        /// <summary>
        /// True when every active athlete is free and within 0.3 of its target.
        /// </summary>
        private bool Arrived()
        {
            foreach (var P in athletes)
                if (!P.inactive && (P.busy || Cfg.Hypot(P.target.x - P.pos.x, P.target.z - P.pos.z) > 0.3f)) return false;
            return true;
        }

        // reakcje po punkcie: zwycięzcy cieszą się razem, przegrani okazują zawód
        private void PointReactions(int winner)
        {
            var win = teams[winner];
            var center = Cfg.ToWorld(win.side, Cfg.Rand(2.6f, 3.6f), Cfg.Rand(-1.4f, 1.4f));
            var order = win.players.Where(P => !P.inactive).OrderBy(_ => UnityEngine.Random.value).ToList();
            // Random.Range with ints excludes the upper bound, so count + 1 allows the whole team
            // in the huddle.
            int group = UnityEngine.Random.Range(Mathf.Min(3, order.Count), order.Count + 1);
            float a0 = Cfg.Rand(0, 2 * Mathf.PI);
            for (int k = 0; k < order.Count; k++)
            {
                var P = order[k];
                if (k < group)
                {
                    float a = a0 + k * 2 * Mathf.PI / group;
                    P.react = new Reakcja
                    {
                        kind = "huddle", start = time + Cfg.Rand(0.1f, 0.6f), center = center,
                        slot = center + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * Cfg.Rand(0.7f, 0.9f),
                        clip = Ruchy.RandomOf(Ruchy.CELEBRATE)
                    };
                }
                else
                {
                    P.react = new Reakcja { kind = "solo", start = time + Cfg.Rand(0.1f, 0.8f),
                        clip = Ruchy.RandomOf(Ruchy.CELEBRATE) };
                }
            }
            foreach (var P in teams[1 - winner].players.Where(P => !P.inactive))
            {
                float r = UnityEngine.Random.value;
                var dir = new Vector3(Cfg.Rand(-1f, 1f), 0, Cfg.Rand(-1f, 1f)).normalized;
                if (r < 0.45f)
                    P.react = new Reakcja { kind = "sad", start = time + Cfg.Rand(0.3f, 1.2f),
                        clip = Ruchy.RandomOf(Ruchy.SAD) };
                else if (r < 0.75f)
                    P.react = new Reakcja { kind = "walk", start = time + Cfg.Rand(0.2f, 1f), slot = P.pos + dir * Cfg.Rand(1f, 2.5f) };
                else
                    P.react = new Reakcja { kind = "stand", start = time + Cfg.Rand(0.2f, 0.9f), slot = P.pos + dir * 3f };
            }
        }

        /// <summary>
        /// Plays a queued reaction once its start time passes: huddlers walk to their slot and then
        /// celebrate, solo and sad reactions play once, walkers drift slowly, standers turn.
        /// </summary>
        private void UpdateReaction(Athlete P)
        {
            var r = P.react;
            if (r == null || time < r.start || P.busy) return;

            // Uses the motion clip window to time the action when the clip exists and clips are
            // on; otherwise falls back to a built-in action.
            void PlayClip(string action, string clip)   // odtwarza klip ruchu, jeśli jest dostępny
            {
                r.played = true;
                if (Ruchy.Get(clip ?? "") != null && Ruchy.On)
                {
                    var (f0, f1) = Ruchy.Window(clip);
                    float dur = Mathf.Max(0.5f, f1 - f0);
                    var def = Pozy.Actions[action];
                    P.Play(action, new ActionOpts { jump = 0f, speed = def.Dur / dur, variant = clip, clipEnd = dur });
                }
                else if (action == "celebrate") P.Play(action, new ActionOpts { jump = 0.28f });
                else P.Play(action, null);
            }

            switch (r.kind)
            {
                case "huddle":
                    if (r.played) break;
                    if (!r.arrived)
                    {
                        P.target = r.slot; P.speedMax = P.RunSpeed * 0.7f; P.SetFacePoint(r.center);
                        if (Cfg.Hypot(P.pos.x - r.slot.x, P.pos.z - r.slot.z) < 0.3f) r.arrived = true;
                    }
                    else
                    {
                        if (UnityEngine.Random.value < 0.3f) { r.played = true; P.Play("celebrate", new ActionOpts { jump = 0.28f }); }
                        else PlayClip("celebrate", r.clip);
                    }
                    break;
                case "solo":
                    if (!r.played) { P.ClearFacePoint(); PlayClip("celebrate", r.clip); }
                    break;
                case "sad":
                    if (!r.played) { P.ClearFacePoint(); PlayClip("dejected", r.clip); }
                    break;
                case "walk":
                    P.target = r.slot; P.speedMax = P.RunSpeed * 0.3f; P.ClearFacePoint();
                    break;
                case "stand":
                    P.SetFacePoint(r.slot);
                    break;
            }
        }

        /// <summary>
        /// Pushes overlapping teammates apart in two passes. The planned attacker weighs 0 and is
        /// never moved; busy or airborne athletes weigh 0.3. At distance 0.42 the overlap 0.2
        /// splits 0.154 / 0.046 between weights 1 and 0.3.
        /// </summary>
        private void Separate()
        {
            var all = athletes;
            Athlete atk = plan?.kind == "attack" ? plan.player : null;
            Func<Athlete, float> weight = P => P == atk ? 0f : (P.busy || P.airborne ? 0.3f : 1f);
            const float min = BODY_GAP;
            // dwa przebiegi rozsuwania zawodników tej samej drużyny
            for (int pass = 0; pass < 2; pass++)
            for (int i = 0; i < all.Count; i++)
                for (int j = i + 1; j < all.Count; j++)
                {
                    var A = all[i]; var Pp = all[j];
                    if (A.side != Pp.side || A.inactive || Pp.inactive) continue;
                    float dx = Pp.pos.x - A.pos.x, dz = Pp.pos.z - A.pos.z;
                    float d = Cfg.Hypot(dx, dz);
                    if (d >= min) continue;
                    float wa = weight(A), wb = weight(Pp);
                    if (wa + wb <= 0) continue;
                    // Coincident athletes are separated along z.
                    float nx = d > 0.001f ? dx / d : 0f, nz = d > 0.001f ? dz / d : 1f;
                    float overlap = min - d;
                    float pa = overlap * wa / (wa + wb), pb = overlap * wb / (wa + wb);
                    Nudge(A, -nx * pa, -nz * pa);
                    Nudge(Pp, nx * pb, nz * pb);
                }
        }

        // przesuwa zawodnika razem z punktami warp jego akcji
        private static void Nudge(Athlete P, float dx, float dz)
        {
            if (dx == 0 && dz == 0) return;
            P.pos.x += dx; P.pos.z += dz;
            // zawodnik nie przekracza linii środkowej
            if (P.pos.x * P.side < 0.28f) P.pos.x = P.side * 0.28f;
            if (P.action?.warps == null) return;
            foreach (var w in P.action.warps)
            {
                if (!w.from.HasValue) continue;
                var f = w.from.Value; f.x += dx; f.z += dz; w.from = f;
                w.to.x += dx; w.to.z += dz;
            }
        }

        /// <summary>
        /// Reads one human's input by phase: serve type and charge, set keys and the set meter,
        /// attack type and charge leading to jump requests, and Space for blocking.
        /// </summary>
        void HandleInput(InputState inp, int ut)
        {
            var C = HumanCtl(ut);
            float Held(string code, float t0) => inp.held.TryGetValue(code, out float held) ? realTime - held : t0;
            if (C == null || C.assist >= 2) return;
            bool md = inp.pressed.Contains("Mouse0"), mu = inp.released.Contains("Mouse0"), jd = inp.pressed.Contains("Space");

            // ---------- zagrywka ----------
            if (phase == "serve" && serving == ut && !serveStarted)
            {
                // Input is ignored for the first 0.4 s of the serve phase.
                if (phaseTime < 0.4f) return;
                void ServeRelease()
                {
                    var ch = C.charge.Value;
                    C.charge = (Held("Mouse0", ch.at), ch.holding, ch.plan, ch.key, ch.type);
                    float p = ChargePower(C); C.charge = null;
                    StartServe(p, ClampAim(1 - ut));
                }
                if (C.pc)
                {
                    // 1 = zagrywka z wyskoku, 2 = flot
                    foreach (var (key, typ) in new[] { ("Digit1", "jump"), ("Digit2", "float") })
                        if (inp.pressed.Contains(key) && C.serveType != typ) { C.serveType = typ; Emit("serveType", new Ev { type = typ, team = ut }); }
                    // A PC serve charge is held, so ChargePower cycles the meter until the mouse
                    // is released.
                    if (md) C.charge = (realTime, true, null, null, null);
                    if (mu && C.charge != null) ServeRelease();
                }
                else
                {
                    if (inp.pressed.Contains("KeyF")) { C.serveType = C.serveType == "jump" ? "float" : "jump"; Emit("serveType", new Ev { type = C.serveType, team = ut }); }
                    if (md) C.charge = (realTime, true, null, null, null);
                    if (mu && C.charge != null) ServeRelease();
                    // On the non-PC scheme Space serves at once with a fixed 0.62 power.
                    if (jd) StartServe(0.62f, ClampAim(1 - ut));
                }
                return;
            }

            // ---------- przyjęcie i wystawa ----------
            var pl = plan;
            if (pl != null && pl.team == ut && (pl.kind == "receive" || pl.kind == "set") && ballLive)
            {
                // klawisze 1–4 i Q wybierają wystawę; niedostępna opcja jest tylko zgłaszana
                foreach (var (key, name) in new[] { ("Digit1", "left"), ("Digit2", "quick"), ("Digit3", "right"), ("Digit4", "pipe"), ("KeyQ", "dump") })
                {
                    if (!inp.pressed.Contains(key)) continue;
                    var st = teams[ut];
                    var setter = pl.kind == "set" ? pl.player : st.players.FirstOrDefault(P => P.role == "S");
                    // Unavailable set keys only emit a rejected event and leave the current pick.
                    bool ok = PcSetOptions(st, setter).Any(o => o.pick == name);
                    if (ok)
                    {
                        if (C.setPick != name) Emit("setType", new Ev { type = name, available = true, team = ut });
                        C.setPick = name;
                        C.setHold = (name, key, realTime, null);
                    }
                    else Emit("setType", new Ev { type = name, available = false, team = ut });
                }
                // puszczenie klawisza zatrzymuje miernik wystawy
                if (C.setHold != null && C.setHold.Value.hold == null && inp.released.Contains(C.setHold.Value.key))
                {
                    var hv = C.setHold.Value;
                    C.setHold = (hv.pick, hv.key, Held(hv.key, hv.tDown), null);
                    C.setHold = (hv.pick, hv.key, C.setHold.Value.tDown, SetHoldValue(C));
                }
            }
            // ---------- atak: typ uderzenia i moment wyskoku ----------
            if (pl != null && pl.kind == "attack" && pl.team == ut && ballLive)
            {
                var typKey = new Dictionary<string, string>
                {
                    ["Digit1"] = "mocny", ["Digit2"] = "plas", ["Digit3"] = "kiwka", ["Digit4"] = "dolem"
                };
                // Type and power can be chosen before any jump request, or after a jump that is
                // still waiting for its press.
                bool canPick = pl.awaitPress || (!pl.triggered && pl.jumpReq == null);
                if (C.pc)
                {
                    foreach (var kv in typKey)
                        if (inp.pressed.Contains(kv.Key))
                        {
                            // After a jump request a bump-over becomes a tip.
                            var t = pl.jumpReq != null && kv.Value == "dolem" ? "kiwka" : kv.Value;
                            if (!pl.triggered) { if (pl.type != t) { pl.type = t; Emit("attackType", new Ev { type = t, team = ut }); } }
                            else if (kv.Value != "dolem") SetAttackType(kv.Value);
                        }
                    // miernik siły jak przy zagrywce
                    if (md && canPick) C.charge = (realTime, false, pl, null, null);
                    if (mu && C.charge != null && C.charge.Value.plan == pl)
                    {
                        var ch = C.charge.Value;
                        C.charge = (Held("Mouse0", ch.at), ch.holding, ch.plan, ch.key, ch.type);
                        float p = ChargePower(C); C.charge = null;
                        string typ = pl.type ?? "mocny";
                        if (pl.awaitPress) LatePress(pl, p, typ == "dolem" ? "kiwka" : typ);
                        else if (!pl.triggered && pl.jumpReq == null) RequestJump(pl, p, typ);
                    }
                    return;
                }
                foreach (var kv in typKey)
                    if (inp.pressed.Contains(kv.Key))
                    {
                        // On the non-PC scheme each type key starts its own charge, and releasing
                        // that same key fires it.
                        if (canPick && (C.charge == null || C.charge.Value.plan != pl))
                            C.charge = (realTime, false, pl, kv.Key, kv.Value);
                        else if (pl.triggered && kv.Value != "dolem") SetAttackType(kv.Value);
                    }
                if (C.charge != null && C.charge.Value.plan == pl && C.charge.Value.key != null && inp.released.Contains(C.charge.Value.key))
                {
                    var ch = C.charge.Value;
                    C.charge = (Held(ch.key, ch.at), ch.holding, ch.plan, ch.key, ch.type);
                    float p = ChargePower(C);
                    C.charge = null;
                    if (pl.awaitPress) LatePress(pl, p, ch.type == "dolem" ? "kiwka" : ch.type);
                    else if (!pl.triggered && pl.jumpReq == null) RequestJump(pl, p, ch.type);
                }
                return;
            }
            // ---------- blok ----------
            if (jd && ballLive)
            {
                // Space jumps the own primary blocker, or the controlled athlete when within 1.5
                // of the centre line.
                if (block != null && block.team == ut) JumpBlock(block.primary);
                else if (C.controlled != null && Mathf.Abs(C.controlled.pos.x) < 1.5f) JumpBlock(C.controlled);
            }
            if (mu) C.charge = null;
        }

        /// <summary>
        /// One frame: due callbacks run first, then human input, phase changes, ball physics, plan
        /// updates, formation, control, set preview, manual movement and spacing, athlete updates,
        /// and spacing again.
        /// </summary>
        public void Update(float dt, InputState inp)
        {
            time += dt; phaseTime += dt;
            // Runs backward with a bounds check because a callback may add or remove entries while
            // the list is being walked.
            for (int i = scheduled.Count - 1; i >= 0; i--)
                if (i < scheduled.Count && scheduled[i].t <= time)
                {
                    var s = scheduled[i]; scheduled.RemoveAt(i);
                    s.fn();
                }

            if (inp != null && userTeam >= 0) HandleInput(inp, userTeam);
            if (remoteTeam >= 0 && remoteCtl?.input != null) HandleInput(remoteCtl.input, remoteTeam);

            // Preparation ends after at least 0.8 s once everyone arrived, or after 7 s
            // regardless.
            if (phase == "prep" && phaseTime > 0.8f && (Arrived() || phaseTime > 7f))
            {
                phase = "serve"; phaseTime = 0;
                Emit("serveReady", new Ev { team = serving, server = Server() });
            }
            if (phase == "serve") UpdateServe();

            // The point pause lasts 3.2 s before AfterPoint.
            if (phase == "point" && phaseTime > 3.2f) AfterPoint();

            UpdateBall(dt);
            UpdatePlan();
            UpdateFormation();
            UpdateControl();
            UpdateSetPreview();
            ApplyManual();
            Separate();
            foreach (var A in athletes.ToArray()) A.Update(dt, ball.p);
            Separate();
        }

        public (float jumpAt, float now, bool queued)? SpikeTiming() =>
            spikeTimingOverride == null ? SpikeTimingFor(userTeam) : spikeTimingOverride();

        /// <summary>
        /// Timing for the HUD: null unless the team has an untriggered (or press-waiting) user
        /// attack; returns the jump moment, current time and whether a jump is queued.
        /// </summary>
        public (float jumpAt, float now, bool queued)? SpikeTimingFor(int ti)
        {
            var pl = plan;
            if (pl == null || pl.kind != "attack" || pl.team != ti || (pl.triggered && !pl.awaitPress) || !IsUser(pl.team))
                return null;
            return (fourKeys ? PcJumpTime(pl) : pl.t - pl.lead, time, pl.queued != null || pl.jumpReq != null);
        }
    }
}
