/*
 * Draws the IMGUI screens for substitutions, the player card, the training summary and the match
 * end, and runs the career mode: creating the player, starting national and training sessions, and
 * turning match events into career stats and XP. Screens change by assigning the screen string.
 * The flags careerMatch, careerTraining, leagueMatch and careerReturn record which mode is running
 * and whether the end buttons lead back to "kariera" or "menu". InitKariera loads the career and
 * registers OnCareerEvent on the match. That handler counts events only while careerMatch and
 * started are both set, and at match end it adds the XP gathered in matchXp. UpdatePreview keeps a
 * rotating model of the career player for the creator and career screens, and rebuilds it whenever
 * its appearance key changes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Siatkowka
{
    public partial class Gra : MonoBehaviour
    {
        // ---------------- ekran zmiany zawodnika ----------------
        void DrawSubs(float W, float H)
        {
            var m = match;
            var u = m.userTeam;
            var t = m.teams[u];
            // can gates every interactive part of the screen: choosing a player to take off, the
            // bench highlight and the call to Substitute.
            bool can = m.CanSubstitute(u);

            // The panel width is capped at 1.9 times the height, so wide screens do not stretch
            // the three columns.
            var p = Panel(W, H, Mathf.Min(W * 0.96f, H * 1.9f), H * 0.92f);
            Label(new Rect(p.x, p.y + H * 0.01f, p.width, H * 0.06f), "Zmiany · " + t.cfg.name, sBig);
            // The three-way choice shows one message when a substitution is allowed. Otherwise it
            // says the six-per-set limit is used up, and in any remaining case it falls back to
            // the ball-in-play message.
            string info = can ? $"Zmiany w secie: {t.subsUsed}/6. Wybierz zawodnika na boisku, a potem rezerwowego."
                : t.subsUsed >= 6 ? "Wykorzystano 6 zmian w tym secie."
                : "Zmiana możliwa, gdy piłka nie jest w grze.";
            Label(new Rect(p.x, p.y + H * 0.065f, p.width, H * 0.04f), info, sSmall, can ? Color.white : Js.Hex(0xffd23f));

            // trzy równe kolumny z przerwami
            float colW = p.width * 0.3f, rowH = H * 0.058f;
            float top = p.y + H * 0.15f;
            // There are three columns of 0.3 width with 0.02 gaps. The card takes whatever width
            // remains after the third gap.
            float x1 = p.x + p.width * 0.02f;
            // Column lefts land at 0.02, 0.34 and 0.66 of the panel width. With the trailing 0.02
            // margin subtracted, the card ends up 0.32 of the width wide.
            float x2 = x1 + colW + p.width * 0.02f;
            float x3 = x2 + colW + p.width * 0.02f;

            Label(new Rect(x1, top - H * 0.045f, colW, H * 0.04f), "Na boisku", sMid);
            Label(new Rect(x2, top - H * 0.045f, colW, H * 0.04f), "Rezerwowi", sMid);

            // zawodnicy na boisku (z pozycji rotacyjnych)
            for (int i = 0; i < t.order.Count; i++)
            {
                var a = t.order[i];
                var r = new Rect(x1, top + i * rowH, colW, rowH * 0.9f);
                // subOut is the court athlete picked to leave. Its highlight takes priority over
                // the card highlight when both point at the same athlete.
                bool chosen = subOut == a;
                bool inCard = cardAthlete == a;
                Fill(r, chosen ? new Color(1f, 0.82f, 0.25f, 0.9f) : inCard ? new Color(0.20f, 0.28f, 0.42f, 0.95f) : new Color(0.10f, 0.13f, 0.20f, 0.9f));
                if (GUI.Button(r, "", GUIStyle.none))
                {
                    cardAthlete = a;
                    cardPlayer = a.player;
                    // A click always opens the card. The athlete is marked to go off only while
                    // substitutions are allowed and the athlete is not a libero, so liberos can be
                    // viewed but never swapped here.
                    if (can && a.role != "L") subOut = a;
                }
                // świeżość
                Fill(new Rect(r.x, r.yMax - 3, r.width * (1f - a.fatigue), 3), Color.Lerp(Js.Hex(0xff5a5a), Js.Hex(0x6dff8a), 1f - a.fatigue));
                Label(new Rect(r.x + H * 0.01f, r.y, r.width - H * 0.02f, r.height), $"P{i + 1}  {a.number} {a.name} · {ROLE_SHORT[a.role]} · {Teams.Overall(a.player)}", sSmall);
            }
            // rezerwa
            for (int i = 0; i < t.bench.Count; i++)
            {
                var v = t.bench[i];
                var r = new Rect(x2, top + i * rowH, colW, rowH * 0.9f);
                // Court clicks set cardAthlete, and bench clicks clear it. A null cardAthlete is
                // therefore what marks the card as showing this bench player rather than someone
                // on court.
                bool inCard = cardPlayer == v && cardAthlete == null;
                // ok needs an open substitution, an already chosen court player and a non-libero
                // bench player. Bench players with the same role as subOut get the green tint.
                bool ok = can && subOut != null && v.role != "L";
                Fill(r, inCard ? new Color(0.20f, 0.28f, 0.42f, 0.95f) : ok && v.role == subOut.role ? new Color(0.12f, 0.3f, 0.18f, 0.9f) : new Color(0.10f, 0.13f, 0.20f, 0.9f));
                if (GUI.Button(r, "", GUIStyle.none))
                {
                    // The selection and card clear only when Substitute reports success. A refused
                    // or not-ready swap just shows that bench player's card instead.
                    if (ok && m.Substitute(u, subOut, v)) { subOut = null; cardAthlete = null; cardPlayer = null; }
                    else { cardPlayer = v; cardAthlete = null; }
                }
                Label(new Rect(r.x + H * 0.01f, r.y, r.width - H * 0.02f, r.height), $"{v.number} {v.name} · {ROLE_SHORT[v.role]} · {Teams.Overall(v)}", sSmall);
            }

            // karta wybranego zawodnika
            DrawPlayerCard(new Rect(x3, top - H * 0.045f, p.xMax - x3 - p.width * 0.02f, p.height * 0.74f), cardPlayer, cardAthlete);

            // CloseSubs is the only exit drawn on this screen.
            if (GUI.Button(new Rect(p.x + p.width * 0.35f, p.yMax - H * 0.1f, p.width * 0.3f, H * 0.075f), "Wróć do gry", sBtn)) CloseSubs();
        }

        // karta zawodnika: wymiary + cechy
        void DrawPlayerCard(Rect r, Player p, Athlete A)
        {
            Fill(r, new Color(0.06f, 0.09f, 0.15f, 0.95f));
            // With no player selected the card shows only the hint, and the measurements, stat
            // bars and freshness line are all skipped.
            if (p == null) { Label(r, "Kliknij zawodnika,\nżeby zobaczyć jego kartę", sSmall); return; }
            float H = Screen.height;
            float y = r.y + H * 0.01f, rowH = H * 0.034f;
            Label(new Rect(r.x, y, r.width, H * 0.045f), $"{p.number} · {p.name}", sMid, Js.Hex(0xffd23f));
            y += H * 0.045f;
            Label(new Rect(r.x, y, r.width, rowH), Teams.ROLE_NAMES[p.role] + " · ocena " + Teams.Overall(p) + (p.age > 0 ? $" · {p.age} lat" : ""), sSmall);
            y += rowH;
            // Jump grows linearly with the jmp stat. At jmp 99 it is 0.95 × 1.06 × 100, which
            // rounds to 101 cm; at jmp 0 it is 0.95 × 0.82 × 100, which rounds to 78 cm.
            float jump = Mathf.Round(0.95f * (0.82f + p.stats.jmp / 99f * 0.24f) * 100);
            // Reach starts at 1.33 × height and is scaled by how far the wingspan differs from
            // 1.03 × height. A 200 cm player with a 206 cm wingspan gets exactly 266 cm, and a
            // wingspan of 0 skips the scaling.
            int reach = Mathf.RoundToInt(p.height * 1.33f * (p.wingspan > 0 ? p.wingspan / (p.height * 1.03f) : 1f));
            Label(new Rect(r.x, y, r.width, rowH), $"{p.height} cm · {(p.weight > 0 ? p.weight + " kg · " : "")}ramiona {p.wingspan} cm", sSmall);
            y += rowH;
            Label(new Rect(r.x, y, r.width, rowH), $"zasięg {reach} cm · wyskok {jump} cm · atak z {reach + jump} cm", sTiny);
            y += rowH * 1.15f;

            // cechy z paskami
            foreach (var (label, get) in STAT_ROWS)
            {
                int v = get(p.stats);
                Label(new Rect(r.x + H*0.015f, y, r.width * 0.42f, rowH * 0.9f), label, sTiny);
                var bar = new Rect(r.x + r.width * 0.45f, y + rowH * 0.3f, r.width * 0.42f, rowH * 0.35f);
                Fill(bar, new Color(0, 0, 0, 0.6f));
                // Bars fill in proportion to the stat out of 99. Values of 85 and above use the
                // first colour, 70 to 84 the second, and anything lower the third.
                Fill(new Rect(bar.x, bar.y, bar.width * v / 99f, bar.height), v >= 85 ? Js.Hex(0x6dff8a) : v >= 70 ? Js.Hex(0xffd23f) : Js.Hex(0xff8a5a));
                Label(new Rect(bar.xMax + H*0.005f, y, r.width * 0.12f, rowH * 0.9f), v.ToString(), sTiny);
                y += rowH * 0.95f;
            }
            // Freshness appears only when the card belongs to a court athlete, because bench
            // players are passed with a null Athlete.
            if (A != null)
            {
                y += rowH * 0.2f;
                // Freshness is the inverse of fatigue as a percentage, so fatigue 0.25 shows 75%.
                int pct = Mathf.RoundToInt((1f - A.fatigue) * 100);
                Label(new Rect(r.x + H*0.015f, y, r.width, rowH), $"Świeżość: {pct}%", sSmall, Color.Lerp(Js.Hex(0xff5a5a), Js.Hex(0x6dff8a), 1f - A.fatigue));
            }
        }

        // ---------------- podsumowanie treningu ----------------
        void DrawSummary(float W, float H)
        {
            var p = Panel(W, H, H * 1f, H * 0.8f);
            Label(new Rect(p.x, p.y + H * 0.03f, p.width, H * 0.06f), "Podsumowanie treningu", sBig, Js.Hex(0xffd23f));
            float y = p.y + H * 0.13f;
            float total = 0;
            // summary is indexed in step with Trening.DRILLS, and a null summary draws no rows,
            // leaving the total at 0.
            for (int i = 0; i < Trening.DRILLS.Length && summary != null; i++)
            {
                var d = Trening.DRILLS[i];
                var r = summary[i];
                total += r.score;
                // The block drill counts two possible points per rep, so a block drill with 10
                // reps divides by 20. Max(1, …) keeps a zero-rep drill from dividing by zero.
                int pct = Mathf.RoundToInt(r.score / Mathf.Max(1, d.reps * (d.id == "block" ? 2 : 1)) * 100);
                var row = new Rect(p.x + p.width * 0.08f, y, p.width * 0.84f, H * 0.07f);
                Fill(row, new Color(0.10f, 0.13f, 0.20f, 0.9f));
                Label(new Rect(row.x + H * 0.02f, row.y, row.width * 0.6f, row.height), d.name, sSmall);
                Label(new Rect(row.x + row.width * 0.6f, row.y, row.width * 0.4f, row.height), $"{r.score} pkt · {pct}%", sSmall, Js.Hex(0x6dff8a));
                y += H * 0.08f;
            }
            Label(new Rect(p.x, y + H*0.01f, p.width, H * 0.05f), "Razem: " + total + " pkt", sMid);
            float bw = p.width * 0.36f;
            // "Jeszcze raz" restarts training straight from the summary, while "Menu" goes through
            // BackToMenu.
            if (GUI.Button(new Rect(p.x + p.width * 0.1f, p.yMax - H * 0.12f, bw, H * 0.08f), "Jeszcze raz", sBtn)) StartTraining();
            if (GUI.Button(new Rect(p.xMax - p.width * 0.1f - bw, p.yMax - H * 0.12f, bw, H * 0.08f), "Menu", sBtn)) BackToMenu();
        }

        /// <summary>
        /// Stops the trainer and clears the run state (started, paused, summary, card) before
        /// leaving. It then resets the match and restores assist level 2, so the next match starts
        /// from defaults.
        /// </summary>
        void BackToMenu()
        {
            trainer.Stop(); started = false; paused = false; summary = null; card = null;
            // careerReturn is consumed here: a career session returns to "kariera" once, and the
            // flag is cleared for the next session.
            screen = careerReturn ? "kariera" : "menu";
            careerReturn = false;
            match.NewMatch();
            match.assist = 2;
        }

        void DrawEnd(float W, float H)
        {
            var p = Panel(W, H, H * 0.9f, H * 0.5f);
            // Team 0 is named winner only with strictly more sets; any other result names team 1.
            int win = match.sets[0] > match.sets[1] ? 0 : 1;
            Label(new Rect(p.x, p.y + H*0.05f, p.width, H*0.07f), "Wygrywa " + match.teams[win].cfg.name, sBig, Js.Hex(0xffd23f));
            Label(new Rect(p.x, p.y + H*0.14f, p.width, H*0.05f), $"Sety {match.sets[0]} : {match.sets[1]}", sMid);
            if (GUI.Button(new Rect(p.x + p.width*0.2f, p.yMax - H*0.14f, p.width*0.6f, H*0.085f), careerReturn ? "Kariera" : "Menu", sBtn))
            {
                // Clears the same state as BackToMenu apart from the trainer, summary and card.
                started = false; paused = false;
                screen = careerReturn ? "kariera" : "menu";
                careerReturn = false; match.NewMatch(); match.assist = 2;
            }
        }

        void InitKariera()
        {
            // The career is loaded before OnCareerEvent is registered, and before OpenKreator can
            // replace it with a fresh one when the game starts on the creator screen.
            kariera = Kariera.Load();
            match.On(OnCareerEvent);
            if (screen == "kreator") OpenKreator(true);
            // A missing career on the "kariera" screen gets placeholder names and 6 points, so
            // that screen has something to show.
            if (screen == "kariera" && !kariera.Exists)
            {
                kariera.first = "Jan"; kariera.last = "Testowy"; kariera.points = 6;
            }

            // tryb sprawdzenia: kilka meczów ligowych kolejno (start z flagą -karieraliga)
            if (System.Environment.GetCommandLineArgs().Contains("-karieraliga"))
            {
                // Under the -karieraliga argument, the career joins the first start offer and
                // plays 13 rounds through SimulateLeagueMatch, logging the club strengths and the
                // table. It then starts a real league match with the (5, 1, 5) settings and logs
                // the final score when "matchOver" fires.
                kariera.first = "Jan"; kariera.last = "Testowy"; kariera.role = "OPP"; kariera.ResetStats();
                kariera.JoinClub(kariera.StartOffers()[0]);
                UnityEngine.Debug.Log("[Siatkowka] liga: kluby " + string.Join(", ", kariera.Clubs.Select(c => c.code + " " + c.name + " " + Liga.Strength(c).ToString("0"))));
                for (int i = 0; i < 13; i++) SimulateLeagueMatch();
                UnityEngine.Debug.Log("[Siatkowka] liga: po 13 kolejkach " + string.Join(" | ", kariera.Sorted.Select(w => $"{w.code} {w.pts} ({w.w}-{w.l})")));
                StartLeagueMatch();
                match.assist = 2;
                match.settings = (5, 1, 5);
                match.On((n, d) => { if (n == "matchOver") UnityEngine.Debug.Log($"[Siatkowka] liga: ostatni mecz {match.sets[0]}:{match.sets[1]}, kolejka {kariera.round}, koniec sezonu {kariera.SeasonOver}"); });
            }
            // tryb sprawdzenia: jeden mecz kariery (start z flagą -karieramecz)
            if (System.Environment.GetCommandLineArgs().Contains("-karieramecz"))
            {
                // Under the -karieramecz argument, a single national match is started and its end
                // result, level, XP and collected messages are logged. The line after it checks
                // whether the career athlete made the lineup.
                kariera.first = "Jan"; kariera.last = "Testowy"; kariera.role = "OPP";
                kariera.ResetStats();
                StartCareerMatch();
                match.assist = 2;
                match.settings = (5, 1, 5);
                match.On((n, d) => { if (n == "matchOver") UnityEngine.Debug.Log($"[Siatkowka] kariera: koniec meczu, poziom {kariera.level}, PD {kariera.xp}, ataki {kariera.attacks}, bloki {kariera.blocks} | " + string.Join(" / ", careerMsgs)); });
                UnityEngine.Debug.Log("[Siatkowka] kariera: w składzie " + (Me != null ? $"{Me.name} nr {Me.number} ({Me.role})" : "BRAK"));
            }
            trainer.On((n, d) =>
            {
                // Training XP is given only for sessions started through StartCareerTraining,
                // where careerTraining is set.
                if (n != "trainingDone" || !careerTraining) return;
                // Scores from every drill are summed and rounded. For example, 12 points gives 20
                // + 12 × 6 = 92 XP.
                int s = Mathf.RoundToInt(d.results.Sum(r => r.score));
                CareerXp(20 + s * 6, $"Trening: {s} pkt");
            });
        }

        void OpenCareer()
        {
            // A missing career always sends the player to a fresh creator first.
            if (!kariera.Exists) OpenKreator(true);
            else screen = "kariera";
        }

        void OpenKreator(bool fresh)
        {
            kreatorNew = fresh;
            // A fresh creator replaces the loaded career in memory. The "Wróć" button in
            // DrawKreator reloads the saved one if the player backs out.
            if (fresh) { kariera = new Kariera(); kariera.ResetStats(); }
            screen = "kreator";
        }

        // ---------------- gra kariery ----------------

        Athlete Me => match.athletes.FirstOrDefault(a => a.player != null && a.player.id == "KARIERA");

        void CareerXp(int amount, string why)
        {
            // The reason line is added before the messages returned by AddXp, so it shows first.
            // Setting the timer to 6 keeps the batch on screen for six more seconds.
            careerMsgs.Add($"{why} · +{amount} PD");
            careerMsgs.AddRange(kariera.AddXp(amount));
            careerMsgTimer = 6f;
        }

        // mecz sterowany zawodnikiem: reprezentacja vs losowa reprezentacja
        void StartCareerMatch()
        {
            var nat = Teams.ByCode(kariera.nation);
            // The opponent is drawn at random from every team except the player's own nation.
            var pool = Teams.DB.Where(t => t.code != nat.code).ToList();
            var opp = pool[Random.Range(0, pool.Count)];
            var (myTeam, myShirts, myRole) = kariera.TeamWithMe(nat);
            StartGame(0, myTeam, opp, Arena.ARENAS[Random.Range(0, Arena.ARENAS.Length)],
                -1, new List<string>[] { myShirts, null }, new[] { myRole, null });
            careerMatch = true; careerReturn = true; leagueMatch = false;
            // matchXp and the last attacker and blocker must be reset here, or values from a
            // previous match would carry into this one.
            matchXp = 0; careerLastSpike = careerLastBlock = null;
            Toast($"Kariera: {myTeam.name} – {opp.name} · gra {kariera.Name}", "neutral");
        }

        void StartCareerTraining()
        {
            var (myTeam, myShirts, myRole) = kariera.TeamWithMe(Teams.ByCode(kariera.nation));
            // The opponent is the first team in the database that is not the player's nation, so
            // training always faces the same side.
            var opp = Teams.DB.First(t => t.code != kariera.nation);
            SetArena(Arena.ARENAS[0]);
            match.SetupTeams(new[] { myTeam, opp }, new List<string>[] { myShirts, null }, new[] { myRole, null });
            trainer.Start();
            recorder.Clear();
            started = true; paused = false; summary = null;
            // careerMatch is cleared, so OnCareerEvent ignores training rallies; only the
            // trainingDone listener awards XP.
            careerTraining = true; careerReturn = true; careerMatch = false;
            screen = "gra";
            director.SetMode("director");
            arena.SetJumbotron(match.teams, match.score, match.sets);
        }

        void OnCareerEvent(string name, Ev d)
        {
            // Events count only during a started career match and while Me finds an athlete whose
            // player id is "KARIERA".
            if (!careerMatch || !started) return;
            var me = Me;
            if (me == null) return;

            // "prep" clears the last attacker and blocker, so a later point is credited only for a
            // spike or block in the current rally.
            if (name == "prep") { careerLastSpike = careerLastBlock = null; }
            if (name == "spike") careerLastSpike = d.attacker;
            if (name == "block") careerLastBlock = d.player;

            if (name == "touch" && d.player == me)
            {
                if (d.kind == "dig") { kariera.digs++; matchXp += 3; }
            }
            if (name == "set" && d.setter == me) matchXp += 2;

            // Points are credited to the career player only when the user's team wins them.
            // Attacks earn 8 XP, while blocks and aces earn 10 each. An ace is credited when the
            // player is first in the rotation order, the slot the subs screen labels P1.
            if (name == "point" && d.winner == match.userTeam)
            {
                if (d.reason == "atak" && careerLastSpike == me) { kariera.attacks++; kariera.pts++; matchXp += 8; Toast($"Punkt: {kariera.Name}!", "good"); }
                else if (d.reason == "blok" && careerLastBlock == me) { kariera.blocks++; kariera.pts++; matchXp += 10; Toast($"Blok: {kariera.Name}!", "good"); }
                else if (d.reason == "as" && match.teams[match.userTeam].order[0] == me) { kariera.aces++; kariera.pts++; matchXp += 10; Toast($"As: {kariera.Name}!", "good"); }
            }
            if (name == "matchOver")
            {
                // Match-end XP is fixed base plus win bonus plus matchXp. A league win with 18
                // matchXp gives 40 + 30 + 18 = 88, and a national loss with 18 gives 60 + 18 = 78.
                bool win = d.winner == match.userTeam;
                kariera.matches++; if (win) kariera.wins++;
                careerMatch = false;
                if (leagueMatch)
                {
                    leagueMatch = false;
                    // Sets are read from the user team's side first, so the league result is
                    // recorded from the player's point of view whichever index the user team has.
                    kariera.FinishRound(match.sets[match.userTeam], match.sets[1 - match.userTeam]);
                    CareerXp(40 + (win ? 30 : 0) + matchXp, (win ? "Wygrana w lidze " : "Mecz ligowy ") + match.sets[match.userTeam] + ":" + match.sets[1 - match.userTeam]);
                }
                else CareerXp(60 + (win ? 40 : 0) + matchXp, win ? "Wygrana w reprezentacji" : "Mecz w reprezentacji");
            }
        }

        // podgląd zawodnika w kreatorze: obrót, bez wyboru ruchu ręcznego
        void UpdatePreview(float dt)
        {
            // The model exists only on the creator, career and season screens. Elsewhere the key
            // becomes null, which triggers one teardown when those screens are left.
            bool show = screen == "kreator" || screen == "kariera" || screen == "sezon";
            // The key joins every field that changes how the model looks. Any change in nation,
            // club, look, height, number or role rebuilds the model on the next frame.
            string key = show ? kariera.nation + kariera.club + kariera.look + kariera.height + kariera.number + kariera.role : null;
            if (key != previewKey)
            {
                // The moves controller is disposed before its model's GameObject is destroyed.
                previewMoves?.Dispose(); previewMoves = null;
                if (preview != null) Destroy(preview.Go);
                preview = null; previewKey = key;
                 if (show)
                 {
                     // Club colours are used when a club is set and resolves, and the nation's
                     // colours otherwise.
                     var tDef = !string.IsNullOrEmpty(kariera.club) && kariera.Club != null
                         ? kariera.Club : Teams.ByCode(kariera.nation);
                     // libero ma odwrócone barwy koszulki i wykończenia
                     var sh = kariera.role == "L"
                         ? new Barwy { Shirt = tDef.trim, Trim = tDef.shirt, Shorts = tDef.shorts, Number = tDef.shirt, Shoe = tDef.shoe }
                         : new Barwy { Shirt = tDef.shirt, Trim = tDef.trim, Shorts = tDef.shorts, Number = tDef.number, Shoe = tDef.shoe };
                     // look 1 selects one preset model name and any other value the other, which
                     // matches the creator's two-way "Karnacja" toggle.
                     preview = Postac.Create(kariera.look == 1 ? "BRA_9" : "POL_16", sh);
                     // Height is stored in centimetres, so dividing by 100 gives the scale the
                     // model takes, e.g. 198 cm → 1.98.
                     preview.SetHeight(kariera.height / 100f);
                     preview.SetNumber(kariera.number, kariera.role == "L" ? tDef.shirt : tDef.number);
                     // przechodzi między pozami jak zwykły zawodnik
                     if (Ruchy.Ready)
                     {
                         Ruchy.Measure(preview);
                         previewMoves = new Ruchy(preview);
                         // A controller that reports itself inactive is dropped, and the model
                         // falls back to plain Place with the static pose.
                         if (!previewMoves.Active) previewMoves = null;
                     }
                 }
            }
            if (preview == null) return;
            // previewYaw only grows, and the sine below keeps the facing between −π/2 − 0.8 and
            // −π/2 + 0.8 radians, so the model sways back and forth instead of spinning.
            previewYaw += dt * 0.35f;
            float yaw = -Mathf.PI / 2 + Mathf.Sin(previewYaw) * 0.8f;
            preview.S.Apply(Pozy.READY, false, 0f, 0f, "relaks");
            if (previewMoves != null)
            {
                var face = new Vector3(Mathf.Sin(yaw), 0, Mathf.Cos(yaw));
                previewMoves.Update(null, PREVIEW_AT, face, Vector3.zero, "ready", dt, 0f, 0f, true);
                preview.PlaceMocap(PREVIEW_AT, yaw, 0);
            }
            else preview.Place(PREVIEW_AT, yaw, 0);
            // kamera kieruje się na głowę zawodnika
            var head = PREVIEW_AT + new Vector3(0, kariera.height / 100f * 0.52f, 0);
            // The camera sits at a fixed offset from a point 0.52 × height (in metres) above
            // PREVIEW_AT, so its framing follows the chosen height.
            var camAt = head + new Vector3(4.6f, 0.35f, 1.9f);
            cam.transform.position = Js.ToUnity(camAt);
            cam.transform.LookAt(Js.ToUnity(head + new Vector3(0, 0, 1.25f)));
            cam.fieldOfView = 36;
        }

        // lewy panel kreatora / zarządzania zawodnikiem (sama zawartość zależy od ekranu)
        void Side(float W, float H, out Rect r)
        {
            // The side panel is 58% of the screen width, capped at 1.05 × screen height.
            r = new Rect(H * 0.03f, H * 0.03f, Mathf.Min(W * 0.58f, H * 1.05f), H * 0.94f);
            Fill(r, new Color(0.04f, 0.06f, 0.11f, 0.92f));
        }

        // wiersz ‹ wartość › ; zwraca -1/+1 gdy strzałka kliknięta
        int Stepper(Rect r, string label, string value, out bool changed)
        {
            // Each arrow click returns −1 or +1 and sets changed. Callers use changed to apply the
            // step and d for its direction.
            changed = false;
            Label(new Rect(r.x, r.y, r.width * 0.36f, r.height), label, sTiny);
            int d = 0;
            if (GUI.Button(new Rect(r.x + r.width * 0.36f, r.y, r.height * 1.1f, r.height), "‹", sSmallBtn)) d = -1;
            Label(new Rect(r.x + r.width * 0.36f + r.height * 1.1f, r.y, r.width * 0.64f - r.height * 2.2f, r.height), value, sSmall);
            if (GUI.Button(new Rect(r.xMax - r.height * 1.1f, r.y, r.height * 1.1f, r.height), "›", sSmallBtn)) d = 1;
            changed = d != 0;
            return d;
        }

        // ---------------- kreator zawodnika ----------------
        void DrawKreator(float W, float H)
        {
            // The creator edits kariera in place. Nothing is written to storage until "Zacznij
            // karierę" or "Zapisz" calls Save.
            FieldStyle();
            Rect side; Side(W, H, out side);
            var k = kariera;
            Label(new Rect(side.x, side.y + H*0.01f, side.width, H*0.06f), kreatorNew ? "Nowy zawodnik" : "Wygląd zawodnika", sBig, Js.Hex(0xffd23f));

            float x = side.x + side.width*0.05f, cw = side.width*0.9f;
            float y = side.y + H*0.085f, rowH = H*0.052f;

            // The last argument caps the input: 16 characters for the first name and 20 for the
            // last.
            k.first = Field(new Rect(x, y, cw*0.48f, H*0.075f), "Imię", k.first, false, 16);
            k.last = Field(new Rect(x + cw*0.52f, y, cw*0.48f, H*0.075f), "Nazwisko", k.last, false, 20);
            y += H*0.085f;
            bool b;
            int d;

            if (kreatorNew)
            {
                var teams = Teams.DB;
                int ni = teams.FindIndex(t => t.code == k.nation);
                d = Stepper(new Rect(x, y, cw, rowH), "Reprezentacja", teams[ni].name, out b);
                // Adding Count before the modulo makes the nation list wrap both ways: at index 0,
                // a −1 step goes to Count − 1.
                if (b) k.nation = teams[(ni + d + teams.Count) % teams.Count].code;
                var fl = Arena.Flag(k.nation);
                if (fl != null) GUI.DrawTexture(new Rect(x + cw * 0.36f + rowH*1.25f, y + rowH*0.2f, rowH*0.8f, rowH*0.6f), fl);
                y += rowH*1.12f;

                int ri = System.Array.IndexOf(Kariera.ROLES, k.role);
                d = Stepper(new Rect(x, y, cw, rowH), "Pozycja", Teams.ROLE_NAMES[k.role], out b);
                if (b)
                {
                    k.role = Kariera.ROLES[(ri + d + Kariera.ROLES.Length) % Kariera.ROLES.Length];
                    // A role change re-clamps the height into the new role's range, so a height
                    // kept from the old role cannot fall outside it.
                    var hr = Kariera.HeightRange(k.role); k.height = Mathf.Clamp(k.height, hr.Item1, hr.Item2);
                }
                y += rowH*1.12f;

                var hrr = Kariera.HeightRange(k.role);
                d = Stepper(new Rect(x, y, cw, rowH), "Wzrost", k.height + " cm", out b);
                // Height moves in 2 cm steps inside the role's range.
                if (b) k.height = Mathf.Clamp(k.height + d*2, hrr.Item1, hrr.Item2);
                y += rowH*1.12f;

                d = Stepper(new Rect(x, y, cw, rowH), "Rozpiętość ramion", k.Wingspan + " cm (" + k.wingspanPct + "% wzrostu)", out b);
                // Wingspan is kept between 98% and 108% of height in 1% steps.
                if (b) k.wingspanPct = Mathf.Clamp(k.wingspanPct + d, 98, 108);
                y += rowH*1.12f;

                string[] buildName = { "bardzo szczupła", "szczupła", "atletyczna", "mocna", "masywna" };
                // build runs 0 to 100 in steps of 25, so build / 25 gives five labels from 0 to 4.
                // The clamp keeps an off-step stored value inside the array.
                d = Stepper(new Rect(x, y, cw, rowH), "Budowa", buildName[Mathf.Clamp(k.build/25, 0, 4)] + " · " + k.Weight + " kg", out b);
                if (b) k.build = Mathf.Clamp(k.build + d*25, 0, 100);
                y += rowH*1.12f;

                // ResetStats runs on every drawn frame while creating, so the starting stats shown
                // below always match the current choices.
                k.ResetStats();
            }

            d = Stepper(new Rect(x, y, cw, rowH), "Karnacja", k.look == 1 ? "ciemna" : "jasna", out b);
            if (b) k.look = 1 - k.look;
            y += rowH*1.12f;
            d = Stepper(new Rect(x, y, cw, rowH), "Numer", k.number.ToString(), out b);
            // Numbers wrap within 1 to 25: 25 plus one step gives (24 + 1 + 25) % 25 + 1 = 1, and
            // 1 minus one step gives 25.
            if (b) k.number = ((k.number - 1 + d + 25) % 25) + 1;
            y += rowH*1.3f;

            // podgląd cech startowych (tylko nowy zawodnik; później rosną z meczami)
            if (kreatorNew)
            {
                Label(new Rect(x, y, cw, H*0.035f), "Cechy na start (rosną z doświadczeniem) · ocena " + k.Overall, sTiny, Js.Hex(0x9fb3d1));
                y += H*0.04f;
                for (int i = 0; i < Kariera.STAT_KEYS.Length; i++)
                {
                    var (key, label) = Kariera.STAT_KEYS[i];
                    // Stats are laid out in two columns: even indices on the left, odd on the
                    // right, and one row per pair. Index 3, for example, lands in the right column
                    // of the second row.
                    float cx = x + (i % 2) * cw * 0.52f, ry = y + (i / 2) * H*0.034f;
                    int v = Kariera.Get(k.stats, key);
                    Label(new Rect(cx, ry, cw*0.26f, H*0.032f), label, sTiny);
                    var bar = new Rect(cx + cw*0.26f, ry + H*0.011f, cw*0.18f, H*0.012f);
                    Fill(bar, new Color(0, 0, 0, 0.6f));
                    // Starting stats use one threshold: 65 and above shows the first colour,
                    // anything lower the second.
                    Fill(new Rect(bar.x, bar.y, bar.width * v / 99f, bar.height), v >= 65 ? Js.Hex(0x6dff8a) : Js.Hex(0xffd23f));
                    Label(new Rect(bar.xMax + 4, ry, cw*0.08f, H*0.032f), v.ToString(), sTiny);
                }
            }

            float by = side.yMax - H*0.1f;
            if (GUI.Button(new Rect(x, by, cw*0.48f, H*0.075f), "Wróć", sBtn))
            {
                // Reloading from storage discards every edit made on this screen, including a
                // fresh career that was never saved.
                kariera = Kariera.Load();
                screen = kreatorNew ? "menu" : "kariera";
            }
            if (GUI.Button(new Rect(x + cw*0.52f, by, cw*0.48f, H*0.075f), kreatorNew ? "Zacznij karierę" : "Zapisz", sBtn))
            {
                // Both names must have at least two characters after trimming. If not, the method
                // returns before saving and the screen stays open.
                if (k.first.Trim().Length < 2 || k.last.Trim().Length < 2) { Toast("Wpisz imię i nazwisko zawodnika", "bad"); return; }
                k.first = k.first.Trim(); k.last = k.last.Trim();
                k.Save();
                screen = "kariera";
                if (kreatorNew) Toast("Witaj w karierze, " + k.Name + "!", "good");
            }
        }
    }
}
