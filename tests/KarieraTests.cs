// Training and career of the full game ("Mecz": Trening, Kariera, Liga and Gra's training and career screens), played
// through the player with typed input and read back from its printed screen, its log and its PlayerPrefs file; and the
// rules the career rests on (XP and levels, the league table, the season's end, the save), called in-process.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Siatkowka;
using Xunit;

public class KarieraTests
{
    // The rules tests save the career in-process: into a PlayerPrefs file of their own.
    static KarieraTests() { UnityEngine.StandIn.Host.PrefsPath = Path.Combine(Path.GetTempPath(), "kariera-testy.json"); }

    /// <summary>
    /// A new file name per call, so the live runs never share preferences.
    /// </summary>
    static string TempPrefs() => Path.Combine(Path.GetTempPath(), "kariera-" + Guid.NewGuid().ToString("N") + ".json");

    // A PlayerPrefs file holding a career save (Kariera.Load fills in what it leaves out).
    static string SavedCareer(string json)
    {
        // The file holds one JSON object whose "kariera" key carries the career JSON as a string,
        // not as a nested object.
        string f = TempPrefs();
        File.WriteAllText(f, JsonSerializer.Serialize(new Dictionary<string, string> { ["kariera"] = json }));
        return f;
    }

    /// <summary>
    /// Reads one key from a preferences file and returns its string value, or null when the key is
    /// absent.
    /// </summary>
    static string Pref(string prefs, string key) =>
        JsonDocument.Parse(File.ReadAllText(prefs)).RootElement.TryGetProperty(key, out var v) ? v.GetString() : null;

    /// <summary>
    /// Every run opens with one second of waiting before the given lines, and passes 300 on to
    /// PlayerRun.Run.
    /// </summary>
    static string Play(string prefs, params string[] lines) => PlayerRun.Run("Mecz", new string[0], new[] { "wait 1" }.Concat(lines).ToArray(), 300, prefs);

    /// <summary>
    /// The smallest career save the tests use: just the two names.
    /// </summary>
    const string Adam = "{\"first\":\"Adam\",\"last\":\"Nowak\"}";
    /// <summary>
    /// Per the settings test in GraTests, these clicks leave sets of 5 points, a match of 1 set and
    /// assist on "pełna (AI)". This keeps matches short enough to play to the end.
    /// </summary>
    static readonly string[] Shorten = { "click \"Ustawienia\"", "click \"Set do 25 punktów\"", "click \"Set do 15 punktów\"",
        "click \"Mecz do 3 wygranych setów\"", "click \"Asysta: ruch\"", "click \"Wróć\"" };
    /// <summary>
    /// Four N presses, each followed by a wait and a screen print. The last wait is 3 seconds, long
    /// enough for drill 5's bar to be printed.
    /// </summary>
    static readonly string[] SkipFourDrills = { "key press N", "wait 0.5", "screen", "key press N", "wait 0.5", "screen",
        "key press N", "wait 0.5", "screen", "key press N", "wait 3", "screen" };
    /// <summary>
    /// Holds the mouse button for 0.6 seconds at one screen point and releases it, the
    /// hold-and-release serve used in the fifth drill.
    /// </summary>
    static readonly string[] Serve = { "mouse move 900 300", "mouse down", "wait 0.6", "mouse up" };
    const string Summary = "label \"Podsumowanie treningu\"";

    /// <summary>
    /// Parses the summary's total with the invariant culture, so a decimal point is read the same
    /// on any machine. If the label is missing, parsing the empty group throws.
    /// </summary>
    static double Razem(string o) => double.Parse(Regex.Match(o, @"label ""Razem: ([\d.]+) pkt""").Groups[1].Value, CultureInfo.InvariantCulture);

    // Career XP in all: the levels passed (100, 125, ...) and the bar "xp/next PD".
    static int Xp(string o)
    {
        // The level comes from the last "Poziom" label, and the XP from the last bar printed.
        int level = int.Parse(Regex.Matches(o, @"label ""Poziom (\d+)""").Last().Groups[1].Value);
        // Level l costs 100 + (l - 1) * 25 to pass. For example, level 3 with a bar of 40/150
        // gives 100 + 125 + 40 = 265.
        return Enumerable.Range(1, level - 1).Sum(l => 100 + (l - 1) * 25) + int.Parse(Regex.Matches(o, @"label ""(\d+)/\d+ PD""").Last().Groups[1].Value);
    }

    [Fact]
    public void MenuTrainingRunsItsDrillsToTheSummaryAndCountsForTheAccount()
    {
        string prefs = TempPrefs();
        try
        {
            // One live player for the whole test. using disposes it, sending quit, even when an
            // assertion fails.
            using var p = new Live(prefs);
            string o = p.Do("click \"Trening\"", "wait 0.5", "screen");
            Assert.Contains("label \"Trening 1/5 · Przyjęcie i akcja · Powtórzenie 1/6 · Punkty 0\"", o);
            Assert.Contains("label \"ĆWICZENIE 1 Z 5\"", o);
            Assert.Contains("label \"Trening · N – następne ćwiczenie · Esc – menu · F1–F5 – kamery\"", o);
            // The machine serves, the team plays it out: the rep is scored with a toast.
            o = p.Until("Powtórzenie 2/6", 1, 40);
            // A label at 192,86 with size 896,58: the toast in the same place as the match's point
            // toast.
            Assert.Matches(@"label ""[^""]+"" 192,86,896,58", o);
            o = p.Do(SkipFourDrills);
            // at is carried from one bar to the next, so the four bars must appear in this order
            // and none may be missing.
            int at = 0;
            foreach (string bar in new[] { "Trening 2/5 · Rodzaje ataku · Powtórzenie 1/6", "Trening 3/5 · Blok · ", "Trening 4/5 · Obrona · ", "Trening 5/5 · Zagrywka na cel · Powtórzenie 1/6" })
                Assert.True((at = o.IndexOf(bar, at)) >= 0, bar + " missing:\n" + o);
            Assert.Contains("label \"ĆWICZENIE 5 Z 5\"", o);
            // Up to twelve 8-second steps, serving before each one, until the training summary
            // appears.
            o = p.Until(Summary, 8, 12, Serve);
            // The summary lists every drill by name.
            foreach (var d in Trening.DRILLS) Assert.Contains("label \"" + d.name + "\"", o);
            Assert.Contains("button \"Jeszcze raz\"", o);
            Assert.Contains("button \"Menu\"", o);
            // Signed out, the account keeps the count and the record in PlayerPrefs.
            var staty = Json.Parse(Pref(prefs, "konto-statystyki"));
            // Signed out, one finished training is counted. The record equals this run's total to
            // 3 decimal places.
            Assert.Equal(1, Json.Num(staty, "treningi"));
            Assert.Equal(Razem(o), Json.Num(staty, "rekord_treningu"), 3);
            o = p.Do("click \"Jeszcze raz\"", "wait 0.5", "screen");
            Assert.Contains("label \"Trening 1/5 · Przyjęcie i akcja · Powtórzenie 1/6 · Punkty 0\"", o);
            Assert.DoesNotContain("Error:", p.Output);
        }
        finally { File.Delete(prefs); }
        // A separate run: "-trening" opens training at once, as the log and the first bar show.
        string flag = PlayerRun.Run("Mecz", new[] { "-trening" }, new[] { "wait 1", "screen" });
        Assert.Contains("[Siatkowka] ekran gra", flag);
        Assert.Contains("label \"Trening 1/5 · Przyjęcie i akcja · Powtórzenie 1/6 · Punkty 0\"", flag);
    }

    [Fact]
    public void NSkipsOneDrillInThePauseAfterItsLastRep()
    {
        string prefs = TempPrefs();
        try
        {
            using var p = new Live(prefs);
            p.Do("click \"Trening\"");
            // The team plays the reception reps out; N while the card "drill done" waits for the next drill.
            p.Until("Powtórzenie 6/6", 2, 40);
            p.Until("label \"ĆWICZENIE ZAKOŃCZONE\"", 0.5, 40);
            // N pressed on that card leaves drill 2 showing with no drill 3: it skips one drill,
            // not two.
            string o = p.Do("key press N", "wait 3", "screen");
            Assert.Contains("label \"Trening 2/5 · Rodzaje ataku · ", o);
            Assert.DoesNotContain("Trening 3/5", o);
        }
        finally { File.Delete(prefs); }
    }

    [Fact]
    public void CreatorStepsThePlayerAndZacznijKarieręSavesAndOpensTheHub()
    {
        string prefs = TempPrefs();
        try
        {
            // Seven clicks down one column at x 706, 42 pixels apart, from y 162 to 414.
            var steps = new[] { 162, 204, 246, 288, 330, 372, 414 }.Select(y => "click 706 " + y);
            // The first "Zacznij karierę" opens the creator. Names are typed after clicking their
            // fields, and the second click saves.
            string o = Play(prefs, new[] { "click \"Kariera\"", "wait 0.3", "click \"Zacznij karierę\"", "screen",
                "click 219 122", "type Adam", "click 566 122", "type Nowak" }.Concat(steps).Concat(new[] { "screen", "click \"Zacznij karierę\"", "screen" }).ToArray());
            Assert.DoesNotContain("Error:", o);
            // Without both names the creator stays.
            Assert.Equal(2, Regex.Matches(o, "label \"Nowy zawodnik\"").Count);
            // The label values at x 340 after the seven clicks, one per creator row.
            foreach (string v in new[] { "Włochy", "Atakujący", "198 cm", "206 cm (104% wzrostu)", "mocna · 95 kg", "ciemna", "8" })
                Assert.Contains("label \"" + v + "\" 340,", o);
            Assert.Contains("label \"Cechy na start (rosną z doświadczeniem) · ocena 61\"", o);
            Assert.Contains("label \"Pierwszy kontrakt\"", o);
            var k = Json.Parse(Pref(prefs, "kariera"));
            // The save holds the typed names and the nation and role codes picked in the creator.
            Assert.Equal(("Adam", "Nowak", "ITA", "OPP"), (Json.Str(k, "first"), Json.Str(k, "last"), Json.Str(k, "nation"), Json.Str(k, "role")));
            // The numbers saved for height, wingspan, build, look and shirt number.
            Assert.Equal(new double[] { 198, 104, 75, 1, 8 }, new[] { "height", "wingspanPct", "build", "look", "number" }.Select(n => Json.Num(k, n)));
        }
        finally { File.Delete(prefs); }
        // "-ekran kreator" opens the creator directly, which the log line reports.
        string flag = PlayerRun.Run("Mecz", new[] { "-ekran", "kreator" }, new[] { "wait 0.5", "screen" });
        Assert.Contains("[Siatkowka] ekran kreator", flag);
        Assert.Contains("button \"Zacznij karierę\"", flag);
    }

    [Fact]
    public void HubSignsTheFirstContractSimulatesShowsTheTableAndIsKeptAcrossARestart()
    {
        string prefs = SavedCareer(Adam);
        try
        {
            string o = Play(prefs, "click \"Kariera\"", "screen", "click \"Podpisz\"", "screen", "click \"Tabela\"", "screen", "click \"Wróć\"",
                "click \"Symuluj mecz\"", "screen", "click \"Tabela\"", "screen", "click \"Wróć\"", "click \"Menu\"", "screen");
            Assert.Contains("label \"Pierwszy kontrakt\"", o);
            // Three "Podpisz" buttons print before the hub label first appears: three first
            // offers.
            Assert.Equal(3, Regex.Matches(o.Substring(0, o.IndexOf("label \"7 · Adam Nowak\"")), "button \"Podpisz\"").Count);
            Assert.Contains("label \"Lublinianka Lublin · sezon 1 · 6. miejsce · kolejka 1/14\"", o);
            Assert.Contains("label \"Następny mecz: ", o);
            Assert.Contains("label \"Liga · Polska · sezon 1\"", o);
            Assert.Contains("label \"Sezon jeszcze się nie zaczął\"", o);
            // The simulation pays one of two XP awards. The score pattern takes one digit per
            // side.
            Assert.Matches(@"label ""Symulacja: Lublinianka Lublin – [^""]+ \d:\d · \+(35|20) PD""", o);
            Assert.Matches(@"label ""Lublinianka Lublin · sezon 1 · \d\. miejsce · kolejka 2/14""", o);
            Assert.Matches(@"label ""Mecze 1 \(wygrane [01]\) · ", o);
            Assert.Contains("label \"Kolejka 1 – wyniki\"", o);
            // Four result lines for round 1: each of the eight clubs plays once.
            Assert.Equal(4, Regex.Matches(o, @"label ""[^""]+ – [^""]+  \d:\d""").Count);
            Assert.Contains("button \"Mecz towarzyski\"", o);
            // A second run with the same file must show round 2 and the same total XP, so the
            // hub's state was saved.
            string again = Play(prefs, "click \"Kariera\"", "screen");
            Assert.Matches(@"label ""Lublinianka Lublin · sezon 1 · \d\. miejsce · kolejka 2/14""", again);
            Assert.Equal(Xp(o), Xp(again));
            Assert.DoesNotContain("Error:", o + again);
        }
        finally { File.Delete(prefs); }
    }

    [Fact]
    public void HubUpgradesForItsCostChangesTheLookAndStartsANewCareerOnTheSecondClick()
    {
        // A save with 3 development points and attack at 70.
        string prefs = SavedCareer("{\"first\":\"Adam\",\"last\":\"Nowak\",\"points\":3,\"stats\":{\"atk\":70}}");
        try
        {
            string o = Play(prefs, "click \"Kariera\"", "click \"Podpisz\"", "click \"+2\"", "screen", "click \"+2\"", "screen",
                "click \"Wygląd\"", "screen", "click 706 162", "click 706 204", "click \"Zapisz\"", "screen", "click \"Nowa kariera\"", "screen");
            // Each piece starts at a hub label, so shots[1] is the hub after the first "+2" and
            // shots[2] after the second.
            string[] shots = Regex.Split(o, @"(?=\[ekran\] label ""\d+ · Adam Nowak"")");
            // Cost(70) is 2, so attack rises to 71 and 1 point is left.
            Assert.Contains("label \"71\" 285,207,", shots[1]);
            Assert.Contains("label \"Punkty rozwoju: 1 – rozdaj je przyciskiem +\"", shots[1]);
            // 71 costs 2 again: with 1 point left the button does nothing.
            Assert.Contains("label \"71\" 285,207,", shots[2]);
            Assert.Contains("button \"+2\"", shots[2]);
            Assert.Contains("label \"Wygląd zawodnika\"", o);
            Assert.Contains("label \"8 · Adam Nowak\"", o);
            Assert.Equal(1, Json.Num(Json.Parse(Pref(prefs, "kariera")), "look"));
            Assert.Contains("button \"Na pewno?\"", o);
            // Clicking twice removes the "kariera" key and opens the creator. "Wróć" from there
            // returns to the main menu.
            o = Play(prefs, "click \"Kariera\"", "click \"Nowa kariera\"", "click \"Na pewno?\"", "screen", "click \"Wróć\"", "screen");
            Assert.Contains("label \"Nowy zawodnik\"", o);
            Assert.Null(Pref(prefs, "kariera"));
            Assert.Contains("button \"Mecz towarzyski\"", o);
            Assert.DoesNotContain("Error:", o);
        }
        finally { File.Delete(prefs); }
    }

    [Fact]
    public void ZagrajMeczPlaysALeagueMatchWithTheUsersPlayerAndPaysXpAfterIt()
    {
        string prefs = SavedCareer(Adam);
        try
        {
            using var p = new Live(prefs);
            p.Do(Shorten);
            // The first Z opens the substitutions panel with the user's player listed, and the
            // second Z closes it.
            string o = p.Do("click \"Kariera\"", "click \"Podpisz\"", "click \"Zagraj mecz\"", "wait 0.5", "screen", "key press Z", "screen", "key press Z");
            Assert.Contains("label \"Liga · kolejka 1: Lublinianka Lublin – ", o);
            Assert.Contains("label \"Zmiany · Lublinianka Lublin\"", o);
            Assert.Matches(@"label ""P\d  7 Adam Nowak · ", o);
            // Space every 2 seconds for up to 200 steps, until a winner label appears.
            o = p.Until("label \"Wygrywa ", 2, 200, "key press Space");
            Assert.Matches(@"label ""Sety (1 : 0|0 : 1)""", o);
            o = p.Do("click \"Kariera\"", "wait 0.3", "screen");
            Assert.Matches(@"label ""(Wygrana w lidze 1:0|Mecz ligowy 0:1) · \+\d+ PD""", o);
            Assert.True(Xp(o) >= 40, o);
            Assert.Matches(@"label ""Lublinianka Lublin · sezon 1 · \d\. miejsce · kolejka 2/14""", o);
            Assert.Matches(@"label ""Mecze 1 \(wygrane [01]\) · punkty \d+ · ataki \d+ · bloki \d+ · asy \d+ · obrony \d+""", o);
            Assert.DoesNotContain("Error:", p.Output);
        }
        finally { File.Delete(prefs); }
    }

    [Fact]
    public void KarieraligaFlagPlaysTheLastRoundAndTheSeasonEnds()
    {
        string prefs = TempPrefs();
        try
        {
            // "-karieraliga" starts a career at the last round, and the log shows the table after
            // 13 rounds.
            using var p = new Live(prefs, "-karieraliga");
            string o = p.Until("label \"Wygrywa ", 2, 200, "key press Space");
            // Eight clubs, each printed with a number and a pair in brackets, separated by " | ".
            Assert.Matches(@"\[Siatkowka\] liga: po 13 kolejkach (\S+ \d+ \(\d+-\d+\) \| ){7}\S+ \d+ \(\d+-\d+\)", p.Output);
            Assert.Matches(@"\[Siatkowka\] liga: ostatni mecz \d:\d, kolejka 14, koniec sezonu True", p.Output);
            o = p.Do("click \"Kariera\"", "wait 0.3", "screen");
            Assert.Contains("label \"Koniec sezonu 1\"", o);
            var end = Regex.Match(o, @"label ""Sezon zakończony na (\d)\. miejscu \(bonus \+(\d+) PD\)\. Masz teraz 19 lat\. Na powołanie do reprezentacji potrzebujesz wyższej oceny\.");
            Assert.True(end.Success, o);
            Assert.Equal((9 - int.Parse(end.Groups[1].Value)) * 15, int.Parse(end.Groups[2].Value));
            // Staying starts season 2 in the same club. The table screen then lists season 1's
            // place.
            o = p.Do("click \"Zostań\"", "screen", "click \"Tabela\"", "screen");
            Assert.Matches(@"label ""Lublinianka Lublin · sezon 2 · \d\. miejsce · kolejka 1/14""", o);
            Assert.Contains("label \"Poprzednie sezony: sezon 1 – " + end.Groups[1].Value + ". miejsce\"", o);
            Assert.DoesNotContain("Error:", p.Output);
        }
        finally { File.Delete(prefs); }
    }

    [Fact]
    public void SeasonEndCallsUpAStrongPlayerWhoSignsWithAStrongerClubAndPlaysForTheNation()
    {
        // Every stat in Kariera.STAT_KEYS set to 95.
        string stats = string.Join(",", Kariera.STAT_KEYS.Select(k => "\"" + k.Item1 + "\":95"));
        string prefs = SavedCareer("{\"first\":\"Adam\",\"last\":\"Nowak\",\"stats\":{" + stats + "}}");
        try
        {
            string o = Play(prefs, new[] { "click \"Kariera\"", "click \"Podpisz\"" }.Concat(Enumerable.Repeat("click \"Symuluj mecz\"", 14))
                .Concat(new[] { "screen", "click \"Podpisz\"", "screen", "click \"Mecz w reprezentacji\"", "wait 0.5", "screen" }).ToArray());
            Assert.Contains("label \"Koniec sezonu 1\"", o);
            Assert.Matches(@"Sezon zakończony na \d\. miejscu \(bonus \+\d+ PD\)\. Masz teraz 19 lat\. POWOŁANIE do reprezentacji Polska! .*Mocniejsze kluby składają oferty:", o);
            Assert.Contains("button \"Zostań\"", o);
            Assert.Contains("label \"Orzeł Gdańsk\"", o);
            Assert.Contains("label \"Stal Rzeszów\"", o);
            // Season 2 begins in the club that made the first offer.
            Assert.Contains("label \"Orzeł Gdańsk · sezon 2 · 1. miejsce · kolejka 1/14\"", o);
            Assert.Contains(" · reprezentant Polska\"", o);
            Assert.Matches(@"label ""Kariera: Polska – [^""]+ · gra Adam Nowak""", o);
            Assert.DoesNotContain("Error:", o);
        }
        finally { File.Delete(prefs); }
    }

    [Fact]
    public void KarierameczFlagPlaysANationalMatchThatPaysXp()
    {
        string prefs = TempPrefs();
        try
        {
            using var p = new Live(prefs, "-karieramecz");
            p.Until("label \"Wygrywa ", 2, 200, "key press Space");
            // The log names the user's player, with number 7 and role OPP, in the lineup.
            Assert.Contains("[Siatkowka] kariera: w składzie Jan Testowy nr 7 (OPP)", p.Output);
            // At the end the log gives level, XP, attacks and blocks, with a national-team award.
            Assert.Matches(@"\[Siatkowka\] kariera: koniec meczu, poziom \d+, PD \d+, ataki \d+, bloki \d+ \| (Wygrana w reprezentacji · \+\d{3}|Mecz w reprezentacji · \+\d+) PD", p.Output);
            Assert.DoesNotContain("Error:", p.Output);
        }
        finally { File.Delete(prefs); }
    }

    [Fact]
    public void CareerTrainingPaysXpAndAMenuTrainingAfterItDoesNot()
    {
        string prefs = SavedCareer(Adam);
        try
        {
            using var p = new Live(prefs);
            string o = p.Do("click \"Kariera\"", "click \"Podpisz\"", "click \"Trening\"", "wait 0.5", "screen");
            Assert.Contains("label \"Trening 1/5 · Przyjęcie i akcja · Powtórzenie 1/6 · Punkty 0\"", o);
            p.Do(SkipFourDrills);
            // The training total read from the summary.
            double total = Razem(p.Until(Summary, 8, 12, Serve));
            o = p.Do("click \"Menu\"", "wait 0.3", "screen");
            int xp = Xp(o);
            // XP must equal 20 + 6 × the rounded total. For example, a total of 7.4 gives 62. This
            // takes all the career's XP to come from this one training.
            Assert.Equal(20 + 6 * (int)Math.Round(total), xp);
            // A second training started from the main menu, not from the career.
            p.Do(new[] { "click \"Menu\"", "click \"Trening\"", "wait 0.5" }.Concat(SkipFourDrills).ToArray());
            p.Until(Summary, 8, 12, Serve);
            o = p.Do("click \"Menu\"", "wait 0.3", "screen", "click \"Kariera\"", "screen");
            Assert.Contains("button \"Mecz towarzyski\"", o);
            // The menu training leaves the career's XP unchanged.
            Assert.Equal(xp, Xp(o));
            Assert.DoesNotContain("Error:", p.Output);
        }
        finally { File.Delete(prefs); }
    }

    // ---- the rules, in-process ----

    static Kariera Career(int stat)
    {
        // A career with fresh stats. With stat > 0, all ten stats are set to that value. It joins
        // the first start offer.
        var k = new Kariera { first = "Adam", last = "Nowak", nation = "POL" };
        k.ResetStats();
        if (stat > 0) k.stats = new Stats { atk = stat, blk = stat, rec = stat, srv = stat, set = stat, jmp = stat, spd = stat, pow = stat, rea = stat, sta = stat };
        k.JoinClub(k.StartOffers()[0]);
        return k;
    }

    [Fact]
    public void XpRaisesLevelsAndUpgradesCostMoreAsAStatGrows()
    {
        var k = Career(0);
        // 99 XP stays short of level 2's cost of 100. The 100th point raises the level and gives 5
        // points.
        Assert.Empty(k.AddXp(99));
        Assert.Equal(new[] { "Poziom 2! +5 punktów rozwoju" }, k.AddXp(1));
        Assert.Equal((2, 0, 5, 125), (k.level, k.xp, k.points, k.XpNext));
        // One award can pass several levels, each paying its own cost.
        Assert.Equal(2, k.AddXp(125 + 150 + 10).Count);
        Assert.Equal((4, 10, 15, 175), (k.level, k.xp, k.points, k.XpNext));

        // By these samples: 69 costs 1, 70 and 84 cost 2, and 85 costs 3.
        Assert.Equal(new[] { 1, 2, 2, 3 }, new[] { 69, 70, 84, 85 }.Select(Kariera.Cost));
        // With 2 points, attack at 84 costs 2 and rises to 85, leaving 0.
        k.points = 2; k.stats.atk = 84; k.stats.blk = 99;
        Assert.True(k.Upgrade("atk"));
        Assert.Equal((85, 0), (k.stats.atk, k.points));
        // At 0 points, the next upgrade fails.
        Assert.False(k.Upgrade("atk"));
        k.points = 5;
        // Block at 99 does not rise even with 5 points, and keeps them.
        Assert.False(k.Upgrade("blk"));
        Assert.Equal((99, 5), (k.stats.blk, k.points));
    }

    [Fact]
    public void LeagueTableIsOrderedByPointsThenWinsThenSetRatio()
    {
        // Points(winner's sets, loser's sets) as shown: 3:0 and 3:1 give 3-0, 3:2 gives 2-1, 2:3
        // gives 1-2, 1:3 gives 0-3. 1:0 and 2:1 map the same way.
        Assert.Equal(new[] { (3, 0), (3, 0), (2, 1), (1, 2), (0, 3), (3, 0), (0, 3), (2, 1), (1, 2) },
            new[] { (3, 0), (3, 1), (3, 2), (2, 3), (1, 3), (1, 0), (0, 1), (2, 1), (1, 2) }.Select(s => Liga.Points(s.Item1, s.Item2)));

        var k = new Kariera { table = new List<Wiersz> {
            new Wiersz { code = "A", pts = 6, w = 2, sw = 6, sl = 4 },
            new Wiersz { code = "B", pts = 7, w = 2, sw = 6, sl = 5 },
            new Wiersz { code = "C", pts = 6, w = 2, sw = 6, sl = 2 },
            new Wiersz { code = "D", pts = 6, w = 3, sw = 9, sl = 8 },
            new Wiersz { code = "E" } } };
        // B leads on 7 points. Among the 6-point clubs, D has 3 wins. C's set ratio of 6/2 = 3
        // beats A's 6/4 = 1.5. E has nothing.
        Assert.Equal(new[] { "B", "D", "C", "A", "E" }, k.Sorted.Select(w => w.code));
        k.club = "C";
        // Place counts from 1 in that order.
        Assert.Equal(3, k.Place);

        // A round: every club plays once, and each match hands out 3 points.
        k = Career(0);
        // The user's club wins round 1, 3:1.
        k.FinishRound(3, 1);
        Assert.Equal(1, k.round);
        Assert.All(k.table, w => Assert.Equal(1, w.m));
        Assert.Equal(12, k.table.Sum(w => w.pts));
        var me = k.table.Single(w => w.code == k.club);
        Assert.Equal((1, 3, 1, 3), (me.w, me.sw, me.sl, me.pts));
        Assert.Equal(4, k.lastResults.Count);
    }

    [Fact]
    public void SeasonEndGivesPlaceAndXpCallsUpOnceAndBringsOffers()
    {
        foreach (int stat in new[] { 95, 40 })
        {
            var k = Career(stat);
            // Liga.ROUNDS rounds, all won 3:0.
            for (int r = 0; r < Liga.ROUNDS; r++) k.FinishRound(3, 0);
            Assert.True(k.SeasonOver);
            var (place, xp, called, log) = k.EndSeason();
            // Fourteen wins put the club first whatever its strength: 120 XP passes level 2.
            Assert.Equal((1, 120), (place, xp));
            Assert.Equal(new[] { "Poziom 2! +5 punktów rozwoju" }, log);
            // One season later the player is 19, has one season played, season 2 is current, and
            // 1st place is stored.
            Assert.Equal((19, 1, 2, 1), (k.age, k.seasons, k.season, k.places.Single()));
            Assert.Equal(stat == 95, called);
            Assert.Equal(stat == 95, k.calledUp);
            // Offers come only with the call-up.
            Assert.Equal(stat == 95 ? new[] { "ORZ", "STA" } : new string[0], k.offers);
            if (stat == 40) continue;

            // NextSeason moves to the chosen club, zeroes the round, clears offers and resets each
            // row's matches.
            k.NextSeason(k.offers[0]);
            Assert.Equal(("ORZ", 0, 0), (k.club, k.round, k.offers.Count));
            Assert.All(k.table, w => Assert.Equal(0, w.m));
            for (int r = 0; r < Liga.ROUNDS; r++) k.FinishRound(0, 3);
            (place, xp, called, _) = k.EndSeason();
            // Last, and the call-up is reported only once.
            Assert.Equal((8, 15, false), (place, xp, called));
            // calledUp stays true, though EndSeason no longer reports it.
            Assert.True(k.calledUp);
            Assert.Equal(new[] { 1, 8 }, k.places);
        }
    }

    [Fact]
    public void CareerSaveIsReadBackWhole()
    {
        // A career different from the defaults in every field set here, so the round trip can show
        // each one.
        var k = new Kariera { first = "Ewa", last = "Kos", nation = "ITA", role = "MB", height = 204, wingspanPct = 106, build = 75, look = 1, number = 12, age = 21 };
        k.ResetStats();
        k.stats.blk = 88;
        k.JoinClub(k.StartOffers()[1]);
        k.FinishRound(3, 2);
        k.AddXp(130);
        k.matches = 5; k.wins = 3; k.pts = 9; k.aces = 1; k.blocks = 4; k.attacks = 4; k.digs = 2; k.calledUp = true;
        k.places.Add(3); k.offers.Add("AQU");
        // Save writes to the temp file set in the static constructor.
        k.Save();

        var r = Kariera.Load();
        Assert.True(r.Exists);
        // All fields joined into one string, so one Equal compares stats, offers, results, places
        // and the whole table.
        string Whole(Kariera c) => string.Join("|", c.first, c.last, c.nation, c.role, c.height, c.wingspanPct, c.build, c.look, c.number, c.age,
            c.level, c.xp, c.points, c.matches, c.wins, c.seasons, c.pts, c.aces, c.blocks, c.attacks, c.digs, c.club, c.season, c.round, c.calledUp,
            string.Join(",", Kariera.STAT_KEYS.Select(s => Kariera.Get(c.stats, s.Item1))), string.Join(",", c.offers), string.Join(",", c.lastResults),
            string.Join(",", c.places), string.Join(",", c.table.Select(w => $"{w.code} {w.m} {w.w} {w.l} {w.sw} {w.sl} {w.pts}")));
        Assert.Equal(Whole(k), Whole(r));
        Assert.Equal(88, r.stats.blk);

        // After Delete, Load finds nothing and returns a blank career: empty name, level 1,
        // overall 60.
        r.Delete();
        var none = Kariera.Load();
        Assert.False(none.Exists);
        Assert.Equal(("", 1, 60), (none.first, none.level, none.Overall));
    }

    // The player, unpaced, fed as the test goes: Do returns once the player has run the lines (an unknown command
    // sent after them is answered on its stderr), so Until can stop as soon as the screen shows what it waits for.
    sealed class Live : IDisposable
    {
        /// <summary>
        /// The player process. Its stdout and stderr are collected into two buffers by the handlers
        /// below.
        /// </summary>
        readonly Process p;
        readonly StringBuilder output = new StringBuilder(), errors = new StringBuilder();
        /// <summary>
        /// Counts the calls to Do, so each call gets its own mark.
        /// </summary>
        int marks;

        public Live(string prefs, params string[] args)
        {
            // UTF8Encoding(false) writes no byte-order mark, which would otherwise come before the
            // first command.
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
                StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8 };
            // ArgumentList passes each argument separately, so the prefs path needs no quoting.
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "player.dll"), "--unpaced", "--prefs", prefs, "Mecz" }.Concat(args)) psi.ArgumentList.Add(a);
            // The player is started without the UNITY_URL_MAP variable in its environment.
            psi.Environment.Remove("UNITY_URL_MAP");
            p = Process.Start(psi);
            // The handlers run on other threads, so every read and write of the buffers takes
            // their lock.
            p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            p.ErrorDataReceived += (_, e) => { lock (errors) errors.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // The constructor returns only once the player answers, after one second of play.
            Do("wait 1");
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public string Do(params string[] lines)
        {
            // Only output printed from here on is returned.
            int from = Output.Length;
            // The closing line break stops the answer to "gotowe1" from matching the one to
            // "gotowe10".
            string mark = "[player] bad command: gotowe" + ++marks + "\n";
            foreach (string line in lines.Append("gotowe" + marks)) p.StandardInput.WriteLine(line);
            // Polls every 50 ms for the answer. It fails with the output's tail if the player
            // exits or 300 seconds pass.
            for (var until = DateTime.Now.AddSeconds(300); ; Thread.Sleep(50))
            {
                lock (errors) if (errors.ToString().Contains(mark)) break;
                if (DateTime.Now > until || p.HasExited) throw new TimeoutException("the player did not run: " + string.Join(" / ", lines) + "\n" + Tail);
            }
            Thread.Sleep(100);   // the lines' stdout, written before the mark, is read on another thread
            return Output.Substring(from);
        }

        /// <summary>Runs each line and then step seconds of play and a screen, up to times times, until the output shows text.</summary>
        public string Until(string text, double step, int times, params string[] each)
        {
            // Output from before this call is ignored, so text printed earlier does not end the
            // wait.
            int from = Output.Length;
            var lines = each.Concat(new[] { "wait " + step.ToString(CultureInfo.InvariantCulture), "screen" }).ToArray();
            // The text is checked before each step, so play stops as soon as it appears. With
            // times 0, nothing is run.
            for (int i = 0; i < times && !Output.Substring(from).Contains(text); i++) Do(lines);
            string o = Output.Substring(from);
            Assert.True(o.Contains(text), "no " + text + " in " + step * times + " s of play:\n" + Tail);
            return o;
        }

        /// <summary>
        /// The last 6000 characters of output, used in failure messages.
        /// </summary>
        string Tail { get { string o = Output; return o.Substring(Math.Max(0, o.Length - 6000)); } }

        public void Dispose()
        {
            // The IOException is caught for a player that has already exited and closed its input.
            try { p.StandardInput.WriteLine("quit"); p.StandardInput.Close(); } catch (IOException) { }
            // Waits 10 seconds, then kills the player and any processes it started.
            if (!p.WaitForExit(10000)) p.Kill(true);
            p.Dispose();
        }
    }
}
