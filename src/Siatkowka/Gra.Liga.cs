/*
 * Runs the career league loop and the account statistics for the game component. The career screen
 * reads `kariera` to draw the profile, stat upgrades and next fixture. Its buttons start a
 * playable league match, simulate one, or open training or the national team.
 * `SimulateLeagueMatch` and `CheckSeasonEnd` share `seasonEnd`: once the season is over,
 * `EndSeason` runs while that field is null, and its result feeds the offers screen, where signing
 * or staying calls `NextSeason` and clears the field again. The account part wires `Konto` to
 * settings, match events and training results, fills `matchStats` from `BeginMatchStats` until
 * `matchOver` sends them, and pings presence every five seconds.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Siatkowka
{
/// <summary>
/// Interfejs: logowanie i konto, znajomi, profil, pokój, ustawienia, ekrany meczu i treningu.
/// </summary>
public partial class Gra : MonoBehaviour
{
    /// <summary>Mecz kariery z następnego meczu ligi – Moje Mecze przeniosą wynik do logu i rankingu.</summary>
    void StartLeagueMatch()
    {
        // `Item3` is true when the player's club is at home, so the opponent is then the away
        // side, and otherwise the home side.
        var fix = kariera.Fixture();
        TeamDef opp = fix.Item3 ? fix.away : fix.home;
        var mine = kariera.TeamWithMe(kariera.Club);
        // Home games always use arena 0, while away games rotate through the remaining arenas by
        // round; with 4 arenas, round 5 gives 1 + 5 % 3 = 3.
        Arena.Def arena = fix.Item3 ? Arena.ARENAS[0] : Arena.ARENAS[1 + kariera.round % (Arena.ARENAS.Length - 1)];
        // Only the user's side gets explicit starters and a libero; the second slot of each array
        // is null.
        StartGame(0, mine.team, opp, arena, -1, new[] { mine.starters, null }, new[] { mine.libero, null });
        // These flags are set after StartGame, which clears careerMatch and leagueMatch; matchXp
        // and the last spike/block then start from zero for this match.
        careerMatch = true;
        careerReturn = true;
        leagueMatch = true;
        matchXp = 0;
        careerLastSpike = careerLastBlock = null;
        // The round is shown counting from one, so internal round 0 appears as "kolejka 1".
        Toast("Liga · kolejka " + (kariera.round + 1) + ": " + mine.team.name + " – " + opp.name, "neutral");
    }

    /// <summary>Symuluje mecz kolejki (bez rozgrywania) i przechodzi dalej; wykorzystane w trybie oszczędzania czasu.</summary>
    void SimulateLeagueMatch()
    {
        // A result counts as a win only when the player's points are strictly higher, so a tie
        // would count as a loss.
        var pts = kariera.SimulateMine();
        int mine = pts.mine, opp = pts.opp;
        bool win = mine > opp;
        // The simulated result is counted before FinishRound. Fixture() is also read before
        // FinishRound, because FinishRound moves the round on and the opponent name would then
        // belong to the next fixture.
        kariera.matches++;
        if (win) kariera.wins++;
        var fix = kariera.Fixture();
        string oppName = (fix.Item3 ? fix.away : fix.home).name;
        kariera.FinishRound(mine, opp);
        // Simulating gives less experience than playing the match: 35 for a win, 20 for a loss.
        CareerXp(win ? 35 : 20, "Symulacja: " + kariera.Club.name + " – " + oppName + " " + mine + ":" + opp);
        // Checked after `FinishRound`, so simulating the last round of the season goes straight to
        // the season-end screen.
        CheckSeasonEnd();
    }

    void CheckSeasonEnd()
    {
        // The null test makes `EndSeason` run once per season even though the screens call this
        // every frame; `seasonEnd` is cleared only when an offer or stay is chosen in
        // `DrawOffers`.
        if (kariera.SeasonOver && seasonEnd == null)
        {
            seasonEnd = kariera.EndSeason();
            screen = "sezon";
        }
    }

    /// <summary>Ekran kariery: profil zawodnika, rozwój cech, terminarz/liga i przejście w mecz lub trening.</summary>
    void DrawCareer(float W, float H)
    {
        var K = kariera;
        // A career without a club shows only the first-contract offers, and returning here keeps
        // the profile from being drawn without a club.
        if (string.IsNullOrEmpty(K.club)) { DrawOffers(W, H, K.StartOffers(), "Pierwszy kontrakt",
            "Kluby, które chcą Cię u siebie. Na start grasz w słabszym klubie – lepsze zgłoszą się, gdy urośniesz."); return; }
        if (K.SeasonOver && seasonEnd == null) { CheckSeasonEnd(); return; }   // gdyby ekran odświeżył się po końcu sezonu

        Rect panel;
        Side(W, H, out panel);
        float mx = panel.x + panel.width * 0.05f, want = panel.width * 0.9f, y = panel.y + H * 0.012f;

        // nagłówek: flaga, imię, pozycja
        var flag = Arena.Flag(K.nation);
        if (flag != null) GUI.DrawTexture(new Rect(mx, y + H * 0.012f, H * 0.053f, H * 0.04f), flag);
        Label(new Rect(mx + H * 0.07f, y, want, H * 0.055f), K.number + " · " + K.Name, sMid, Js.Hex(0xFFD23F));
        y += H * 0.052f;
        Label(new Rect(mx, y, want, H * 0.032f), Teams.ROLE_NAMES[K.role] + " · " + K.age + " lat · " + K.height + " cm · " + K.Weight + " kg · ocena " + K.Overall + (K.calledUp ? " · reprezentant " + Teams.ByCode(K.nation).name : ""), sTiny);
        y += H * 0.036f;

        // klub i sezon
        var club = K.Club;
        Fill(new Rect(mx, y, H * 0.012f, H * 0.04f), Js.Hex(club.shirt));
        // The round is clamped so that after the fourteenth round the label reads 14/14 rather
        // than 15/14.
        Label(new Rect(mx + H * 0.02f, y, want, H * 0.04f), club.name + " · sezon " + K.season + " · " + K.Place + ". miejsce · kolejka " + Mathf.Min(K.round + 1, 14) + "/14", sSmall);
        y += H * 0.045f;
        // następny mecz
        var nextFix = K.Fixture();
        Label(new Rect(mx, y, want, H * 0.032f), "Następny mecz: " + nextFix.home.name + " – " + nextFix.away.name + (nextFix.Item3 ? " (u siebie)" : " (wyjazd)"), sTiny, Js.Hex(0x7FE3FF));
        y += H * 0.04f;

        // poziom i doświadczenie
        Label(new Rect(mx, y, want * 0.3f, H * 0.032f), "Poziom " + K.level, sSmall);
        var bar = new Rect(mx + want * 0.3f, y + H * 0.011f, want * 0.45f, H * 0.012f);
        // The fill width is bar width times xp divided by `XpNext` in floating point; a 200-pixel
        // bar with 30 of 120 XP fills 50 pixels.
        Fill(bar, new Color(0, 0, 0, 0.6f)); Fill(new Rect(bar.x, bar.y, bar.width * K.xp / K.XpNext, bar.height), Js.Hex(0x7FE3FF));
        Label(new Rect(bar.xMax + 6, y, want * 0.25f, H * 0.032f), K.xp + "/" + K.XpNext + " PD", sTiny);
        y += H * 0.036f;
        Label(new Rect(mx, y, want, H * 0.03f), K.points > 0 ? "Punkty rozwoju: " + K.points + " – rozdaj je przyciskiem +" : "Punkty rozwoju: 0 – zdobywaj doświadczenie w meczach i treningach", sTiny, K.points > 0 ? Js.Hex(0x6DFF8A) : Js.Hex(0x9FB3D1));
        y += H * 0.036f;

        // 10 cech w dwóch kolumnach: [paski, punkty i rozdawanie]
        float rowH = H * 0.034f;
        // Stat i goes to column i % 2 and row i / 2, so stat 7 sits in the right column of row 3;
        // ten stats give the five rows skipped below.
        for (int i = 0; i < Kariera.STAT_KEYS.Length; i++)
        {
            var key = Kariera.STAT_KEYS[i];
            int v = Kariera.Get(K.stats, key.Item1);
            int cost = Kariera.Cost(v);
            float cx = mx + (i % 2) * want * 0.51f;
            float ry = y + (i / 2) * rowH;
            float col = want * 0.49f;
            Label(new Rect(cx, ry, col * 0.38f, rowH), key.Item2, sTiny);
            var bar2 = new Rect(cx + col * 0.38f, ry + rowH * 0.38f, col * 0.3f, rowH * 0.26f);
            // The bar is scaled to a maximum of 99. It is green from 85, yellow from 70 and orange
            // below.
            Fill(bar2, new Color(0, 0, 0, 0.6f)); Fill(new Rect(bar2.x, bar2.y, bar2.width * v / 99f, bar2.height), v >= 85 ? Js.Hex(0x6DFF8A) : (v >= 70 ? Js.Hex(0xFFD23F) : Js.Hex(0xFF8A5A)));
            Label(new Rect(bar2.xMax + 4, ry, col * 0.1f, rowH), v.ToString(), sTiny);
            // The upgrade button works only when the player has enough points for the current cost
            // and the stat is below 99. `GUI.enabled` is reset right after, so later controls stay
            // active.
            GUI.enabled = K.points >= cost && v < 99;
            if (GUI.Button(new Rect(cx + col * 0.8f, ry + rowH * 0.06f, col * 0.2f, rowH * 0.88f), "+" + cost, sSmallBtn)) K.Upgrade(key.Item1);
            GUI.enabled = true;
        }
        y += 5 * rowH + H * 0.008f;
        Label(new Rect(mx, y, want, H * 0.03f), "Mecze " + K.matches + " (wygrane " + K.wins + ") · punkty " + K.pts + " · ataki " + K.attacks + " · bloki " + K.blocks + " · asy " + K.aces + " · obrony " + K.digs, sTiny, Js.Hex(0x9FB3D1));

        // przyciski akcji w trzech rzędach
        float bh = H * 0.066f, bw = want * 0.32f, gap = want * 0.02f;
        // The three button rows are anchored to the panel bottom, each 1.1 button heights apart.
        float by = panel.yMax - bh * 3 - H * 0.03f;
        if (GUI.Button(new Rect(mx, by, bw, bh), "Zagraj mecz", sBtn)) StartLeagueMatch();
        if (GUI.Button(new Rect(mx + bw + gap, by, bw, bh), "Symuluj mecz", sSmallBtn)) SimulateLeagueMatch();
        if (GUI.Button(new Rect(mx + 2 * (bw + gap), by, bw, bh), "Tabela", sSmallBtn)) screen = "tabela";
        by += bh * 1.1f;
        if (GUI.Button(new Rect(mx, by, bw, bh), "Trening", sSmallBtn)) StartCareerTraining();
        // The national team button stays disabled until the player has been called up.
        GUI.enabled = K.calledUp;
        if (GUI.Button(new Rect(mx + bw + gap, by, bw * 2 + gap, bh), K.calledUp ? "Mecz w reprezentacji" : "Reprezentacja – czekasz na powołanie", sSmallBtn)) StartCareerMatch();
        GUI.enabled = true;
        by += bh * 1.1f;
        if (GUI.Button(new Rect(mx, by, bw, bh), "Wygląd", sSmallBtn)) OpenKreator(false);
        // Deleting takes two clicks. The first arms `confirmDelete` and schedules `DisarmDelete`
        // after 4 seconds. A second click before then deletes the career and opens the creator for
        // a new one.
        if (GUI.Button(new Rect(mx + bw + gap, by, bw, bh), confirmDelete == "tak" ? "Na pewno?" : "Nowa kariera", sSmallBtn))
        {
            if (confirmDelete == "tak") { confirmDelete = null; K.Delete(); OpenKreator(true); }
            else { confirmDelete = "tak"; Invoke(nameof(DisarmDelete), 4f); }
        }
        if (GUI.Button(new Rect(mx + 2 * (bw + gap), by, bw, bh), "Menu", sBtn)) screen = "menu";
        DrawCareerMsgs(W, H, panel);
    }

    void DrawCareerMsgs(float W, float H, Rect panel)
    {
        // The message box is drawn only while the timer is positive and there are messages, and
        // its height grows by one line per message.
        if (careerMsgTimer <= 0 || careerMsgs.Count == 0) return;
        var r = new Rect(panel.xMax + H * 0.03f, H * 0.05f, W - panel.xMax - H * 0.06f, H * 0.05f * careerMsgs.Count + H * 0.02f);
        Fill(r, new Color(0.05f, 0.2f, 0.1f, 0.9f));
        for (int i = 0; i < careerMsgs.Count; i++)
            Label(new Rect(r.x, r.y + H * 0.01f + i * H * 0.05f, r.width, H * 0.05f), careerMsgs[i], sSmall, Js.Hex(0x6DFF8A));
    }

    /// <summary>Lista ofert klubów (start kariery lub po sezonie) – wybór podpisuje kontrakt.</summary>
    void DrawOffers(float W, float H, List<string> codes, string title, string text, bool stayOption = false)
    {
        Rect panel;
        Side(W, H, out panel);
        var K = kariera;
        float mx = panel.x + panel.width * 0.05f, want = panel.width * 0.9f, y = panel.y + H * 0.02f;
        Label(new Rect(panel.x, y, panel.width, H * 0.06f), title, sBig, Js.Hex(0xFFD23F)); y += H * 0.07f;
        Label(new Rect(mx, y, want, H * 0.07f), text, sTiny); y += H * 0.08f;
        // Each offered code must match a club in `K.Clubs`, because `First` throws when no element
        // matches.
        var clubs = codes.Select(c => K.Clubs.First(t => t.code == c)).ToList();
        // On the season-end screen the current club is put at the top, so staying is the first
        // choice.
        if (stayOption) clubs.Insert(0, K.Club);
        foreach (var t in clubs)
        {
            var row = new Rect(mx, y, want, H * 0.1f);
            Fill(row, new Color(0.1f, 0.13f, 0.2f, 0.95f));
            Fill(new Rect(row.x, row.y, H * 0.015f, row.height), Js.Hex(t.shirt));
            // The shown rank is the club's position in `K.Clubs` plus one.
            int place = K.Clubs.IndexOf(t) + 1;
            Label(new Rect(row.x + H * 0.03f, row.y, row.width * 0.6f, row.height * 0.55f), t.name, sSmall);
            Label(new Rect(row.x + H * 0.03f, row.y + row.height * 0.45f, row.width * 0.6f, row.height * 0.5f), "siła składu " + Liga.Strength(t).ToString("0") + " · " + place + ". klub ligi w rankingu", sTiny, Js.Hex(0x9FB3D1));
            // Only the current club's row becomes a "Zostań" button, and only when the stay option
            // is on.
            bool stay = stayOption && t.code == K.club;
            if (GUI.Button(new Rect(row.xMax - want * 0.3f, row.y + row.height * 0.18f, want * 0.28f, row.height * 0.64f), stay ? "Zostań" : "Podpisz", sBtn))
            {
                // With no club yet, this is the first contract. Otherwise it is the season-end
                // choice, where `NextSeason` gets null to stay or the new club's code. Clearing
                // `seasonEnd` lets the next season end be detected.
                if (string.IsNullOrEmpty(K.club)) { K.JoinClub(t.code); Toast("Kontrakt: " + t.name, "good"); }
                else
                {
                    K.NextSeason(stay ? null : t.code);
                    seasonEnd = null;
                    if (!stay) Toast("Transfer: " + t.name, "good");
                }
                screen = "kariera";
            }
            y += H * 0.11f;
        }
        // The menu button is hidden on the season-end screen, so the player must sign somewhere or
        // stay.
        if (!stayOption && GUI.Button(new Rect(mx, panel.yMax - H * 0.1f, want * 0.4f, H * 0.075f), "Menu", sBtn)) screen = "menu";
    }

    /// <summary>Tabela ligi z wynikami kolejki.</summary>
    void DrawTable(float W, float H)
    {
        var K = kariera;
        Rect panel = Panel(W, H, Mathf.Min(W * 0.94f, H * 1.6f), H * 0.94f);
        Label(new Rect(panel.x, panel.y + H * 0.01f, panel.width, H * 0.06f), "Liga · " + Teams.ByCode(K.nation).name + " · sezon " + K.season, sBig);
        float tx = panel.x + panel.width * 0.03f, tw = panel.width * 0.56f, ty = panel.y + H * 0.09f, rowH = H * 0.058f;
        string[] head = { "#", "Klub", "M", "Z", "P", "Sety", "Pkt" };
        // These are column start positions as fractions of the table width, matching the order of
        // the header and cell arrays.
        float[] xs = { 0f, 0.06f, 0.6f, 0.68f, 0.76f, 0.84f, 0.94f };
        for (int i = 0; i < head.Length; i++) Label(new Rect(tx + tw * xs[i], ty, tw * 0.2f, H * 0.035f), head[i], sTiny, Js.Hex(0x9FB3D1));
        ty += H * 0.04f;
        var rows = K.Sorted;
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var team = K.Clubs.First(c => c.code == row.code);
            var rr = new Rect(tx, ty + i * rowH, tw, rowH * 0.92f);
            // The player's own club row is highlighted in a gold tone.
            Fill(rr, row.code == K.club ? new Color(0.35f, 0.3f, 0.08f, 0.9f) : new Color(0.1f, 0.13f, 0.2f, 0.9f));
            Fill(new Rect(rr.x + tw * 0.045f, rr.y, H * 0.008f, rr.height), Js.Hex(team.shirt));
            string[] cells = { (i + 1) + ".", team.name, row.m.ToString(), row.w.ToString(), row.l.ToString(), row.sw + ":" + row.sl, row.pts.ToString() };
            for (int j = 0; j < cells.Length; j++) Label(new Rect(rr.x + tw * xs[j] + 4, rr.y, tw * 0.6f, rr.height), cells[j], sTiny);
        }
        // po prawej wyniki ostatniej kolejki
        float rx = tx + tw + panel.width * 0.03f, rw = panel.xMax - rx - panel.width * 0.03f;
        // Because the round to play is round + 1, `K.round` here is the last completed round; zero
        // means no round has been played.
        Label(new Rect(rx, panel.y + H * 0.09f, rw, H * 0.04f), K.round > 0 ? "Kolejka " + K.round + " – wyniki" : "Sezon jeszcze się nie zaczął", sSmall, Js.Hex(0xFFD23F));
        for (int i = 0; i < K.lastResults.Count; i++) Label(new Rect(rx, panel.y + H * 0.14f + i * H * 0.045f, rw, H * 0.045f), K.lastResults[i], sTiny);
        if (K.places.Count > 0) Label(new Rect(rx, panel.y + H * 0.36f, rw, H * 0.08f),
            "Poprzednie sezony: " + string.Join(", ", K.places.Select((p, i) => "sezon " + (i + 1) + " – " + p + ". miejsce")), sTiny, Js.Hex(0x9FB3D1));
        if (GUI.Button(new Rect(panel.x + panel.width * 0.35f, panel.yMax - H * 0.09f, panel.width * 0.3f, H * 0.07f), "Wróć", sBtn)) screen = "kariera";
    }

    /// <summary>Koniec sezonu: wynik w tabeli, nagroda, powołanie do reprezentacji i oferty klubów.</summary>
    void DrawSeasonEnd(float W, float H)
    {
        var K = kariera;
        // If no season result is stored yet, a zero placeholder is used so the screen can still be
        // drawn.
        var (place, bonus, called, msgs) = seasonEnd ?? (0, 0, false, new List<string>());
        string text = "Sezon zakończony na " + place + ". miejscu (bonus +" + bonus + " PD). Masz teraz " + K.age + " lat."
            + (called ? " POWOŁANIE do reprezentacji " + Teams.ByCode(K.nation).name + "!" : (K.calledUp ? " Zostajesz w reprezentacji." : " Na powołanie do reprezentacji potrzebujesz wyższej oceny."))
            + (msgs.Count > 0 ? " " + string.Join(" ", msgs) : "")
            + (K.offers.Count > 0 ? " Mocniejsze kluby składają oferty:" : " Ofert z mocniejszych klubów jeszcze nie ma – rozwijaj się dalej.");
        // The stay option adds the current-club row and removes the menu button.
        DrawOffers(W, H, K.offers, "Koniec sezonu " + (K.season - 1), text, true);
    }

    void DisarmDelete() { confirmDelete = null; }

    // --- konto i statystyki ---

    void InitKonto()
    {
        // On logout `onChange` drops the friend list and invite count. Resetting `pingAt` to zero
        // makes the next `UpdateKonto` ping presence at once.
        konto = new Konto(this, touch)
        {
            getSettings = GetSettings,
            applySettings = ApplySettings,
            onChange = () => { if (konto.gracz == null) { friends = null; invites = 0; } pingAt = 0f; }
        };
        konto.Init();
        match.On(OnStatsEvent);
        // A finished training adds one training and the sum of all result scores as the training
        // record value.
        trainer.On((n, d) => { if (n == "trainingDone") konto.AddResult(new Dictionary<string, object>{ ["treningi"] = 1d,
            ["rekord_treningu"] = (double)d.results.Sum(r => r.score) }); });
    }

    /// <summary>
    /// All values are sent as doubles, matching how `Json.Num` reads them back in `ApplySettings`.
    /// Assist is capped at 1 when exported.
    /// </summary>
    Dictionary<string, object> GetSettings() => new Dictionary<string, object>
    {
        ["points"] = (double)setPoints, ["setsToWin"] = (double)setsToWin, ["assist"] = (double)Mathf.Min(assistSetting, 1),
        ["difficulty"] = (double)difficulty, ["sound"] = (double)PlayerPrefs.GetInt("dzwiek", 2), ["soundTouch"] = (double)PlayerPrefs.GetInt("dzwiekTelefon", 0)
    };

    void ApplySettings(Dictionary<string, object> s)
    {
        // Each received setting is applied both to the running field and to `PlayerPrefs`, so it
        // survives a restart.
        if (Json.Has(s, "points")) { setPoints = (int)Json.Num(s, "points"); PlayerPrefs.SetInt("punkty", setPoints); }
        if (Json.Has(s, "setsToWin")) { setsToWin = (int)Json.Num(s, "setsToWin"); PlayerPrefs.SetInt("sety", setsToWin); }
        if (Json.Has(s, "assist")) { assistSetting = (int)Json.Num(s, "assist"); PlayerPrefs.SetInt("asysta", assistSetting); }
        if (Json.Has(s, "difficulty")) { difficulty = (int)Json.Num(s, "difficulty"); PlayerPrefs.SetInt("trudnosc", difficulty); match.difficulty = difficulty; }
        if (Json.Has(s, "sound")) PlayerPrefs.SetInt("dzwiek", (int)Json.Num(s, "sound"));
        if (Json.Has(s, "soundTouch")) PlayerPrefs.SetInt("dzwiekTelefon", (int)Json.Num(s, "soundTouch"));
        // Touch devices read the phone sound key with default 0, and others read the regular key
        // with default 2. The value is then clamped to the three entries of `Dzwiek.LEVELS`.
        soundSetting = PlayerPrefs.GetInt(touch ? "dzwiekTelefon" : "dzwiek", touch ? 0 : 2);
        sound.SetLevel(Dzwiek.LEVELS[Mathf.Clamp(soundSetting, 0, 2)]);
        // Assist changes reach the live match only after it has started and while the user
        // controls a team.
        if (started && match.userTeam >= 0) match.assist = assistSetting;
    }

    void OnStatsEvent(string name, Ev d)
    {
        var m = match; int u = m.userTeam;
        // Nothing is counted when no stats were begun or when the user is not on a team.
        if (matchStats == null || u < 0) return;
        // `Json.Num` defaults a missing key to 0, so its first increment stores 1.
        void Inc(string k) { matchStats[k] = Json.Num(matchStats, k, 0d) + 1d; }
        if (name == "point")
        {
            bool mine = d.winner == u; Inc(mine ? "pkt_z" : "pkt_s");
            if (mine && d.reason == "as") Inc("asy");
            if (mine && d.reason == "blok") Inc("bloki");
            if (mine && d.reason == "atak") Inc("ataki");
        }
        if (name == "matchOver")
        {
            // The totals are a copy of `matchStats` plus match, win and set counts, with `1 - u`
            // as the other team's index. Setting `matchStats` to null afterwards ignores further
            // events until `BeginMatchStats` runs again.
            var stats = new Dictionary<string, object>(matchStats) { ["mecze"] = 1d, ["wygrane"] = d.winner == u ? 1d : 0d,
                ["sety_w"] = (double)m.sets[u], ["sety_p"] = (double)m.sets[1 - u] };
            konto.AddResult(stats); matchStats = null;
        }
    }

    void BeginMatchStats(int userTeam)
    { matchStats = userTeam < 0 ? null : new Dictionary<string, object> { ["pkt_z"] = 0d, ["pkt_s"] = 0d, ["asy"] = 0d, ["bloki"] = 0d, ["ataki"] = 0d }; }

    void UpdateKonto()
    {
        konto.Update();
        if (konto.gracz == null) return;
        // Unscaled time keeps the five-second presence ping independent of game speed or pauses.
        if (Time.unscaledTime >= pingAt)
        {
            pingAt = Time.unscaledTime + 5f;
            konto.Api("obecnosc", new Dictionary<string, object>(), d =>
            {
                if (!Json.Bool(d, "ok")) return;
                invites = (int)Json.Num(d, "zaproszenia");
                matchInvite = Json.Obj(d, "mecz");
                siec.OnInvite(matchInvite);
                // While the friends screen is open, the friend list is refreshed at most once
                // every 30 seconds.
                if (screen == "znajomi" && Time.unscaledTime - listedAt > 30f) RefreshFriends();
            });
        }
    }

    // --- interfejs społecznościowy ---

    string Field(Rect r, string label, string value, bool password = false, int max = 200)
    {
        // The label takes the top 45% of the rectangle and the input box takes the remaining 55%.
        Label(new Rect(r.x, r.y, r.width, r.height * 0.45f), label, sTiny);
        var box = new Rect(r.x, r.y + r.height * 0.45f, r.width, r.height * 0.55f);
        return password ? GUI.PasswordField(box, value, '•', max, sField) : GUI.TextField(box, value, max, sField);
    }

    /// <summary>
    /// The field style is built once and rebuilt only when the small font size changes, so the text
    /// box follows screen scaling.
    /// </summary>
    void FieldStyle() { if (sField == null || sField.fontSize != sSmall.fontSize) sField = new GUIStyle(GUI.skin.textField) { fontSize = sSmall.fontSize, alignment = TextAnchor.MiddleLeft }; }

    void Message(Rect r, string text, bool err)
    {
        // Empty text draws nothing, so callers can pass a cleared message without testing it
        // first.
        if (string.IsNullOrEmpty(text)) return;
        Fill(r, err ? new Color(0.35f, 0.08f, 0.1f, 0.9f) : new Color(0.08f, 0.25f, 0.14f, 0.9f));
        Label(r, text, sSmall);
    }
}

}
