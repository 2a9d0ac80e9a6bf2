// The full game's jobs (scene "Mecz", Gra), played through the player with typed input and read back from its
// printed screen and log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class GraTests
{
    /// <summary>
    /// Runs the scene "Mecz" with the given arguments and input lines, and passes 900 on to
    /// PlayerRun.Run. prefs is the path of a PlayerPrefs file, or null.
    /// </summary>
    static string Play(string[] args, IEnumerable<string> lines, string prefs = null) =>
        PlayerRun.Run("Mecz", args, lines.ToArray(), 900, prefs);

    /// <summary>
    /// Repeats times times: wait seconds, print the screen, then run the extra lines. For example,
    /// Every(2, 3, "key press Space") gives 9 lines covering 6 seconds.
    /// </summary>
    static IEnumerable<string> Every(double seconds, int times, params string[] then) =>
        Enumerable.Range(0, times).SelectMany(_ => new[] { "wait " + seconds, "screen" }.Concat(then));

    // One printed HUD per piece: each starts at the first team's code in the score box.
    static string[] Huds(string o) => Regex.Split(o, @"(?=\[ekran\] label ""[A-Z]{3}"" 49,22,)").Skip(1).ToArray();

    /// <summary>
    /// Takes the first two numeric labels at x 151 in one HUD, in printed order, as the two teams'
    /// points. If fewer are printed, the array is shorter.
    /// </summary>
    static int[] Score(string hud) =>
        Regex.Matches(hud, @"label ""(\d+)"" 151,\d+,").Select(m => int.Parse(m.Groups[1].Value)).Take(2).ToArray();

    /// <summary>
    /// A label of some text, a " · " and a three-letter team code, printed at 192,86: the toast
    /// shown when a point is scored.
    /// </summary>
    const string PointToast = @"label ""[^""]+ · [A-Z]{3}"" 192,86,";

    [Fact]
    public void MenuButtonsOpenTheirScreens()
    {
        // Each screen is printed and then left by its own back button. Training is left through
        // the pause menu that Escape opens, and its "Wyjdź" ends the run.
        string o = Play(new string[0], new[] {
            "wait 0.5", "screen",
            "click \"Mecz towarzyski\"", "screen", "click \"Wstecz\"",
            "click \"Ustawienia\"", "screen", "click \"Wróć\"",
            "click \"Kariera\"", "screen", "click \"Wróć\"",
            "click \"Znajomi\"", "screen", "click \"Wróć\"",
            "click \"Trening\"", "wait 1", "screen", "key press Escape", "screen",
            "click \"Wyjdź\"", "wait 1", "screen" });
        // The buttons are gathered from every screen printed, so each one only has to appear
        // somewhere in the output.
        foreach (string b in new[] { "Mecz towarzyski", "Kariera", "Trening", "Oglądaj mecz AI", "Konto", "Znajomi", "Ranking", "Ustawienia", "Wyjdź", "Graj!", "Set do 25 punktów" })
            Assert.Contains("button \"" + b + "\"", o);
        Assert.Contains("label \"Nowy zawodnik\"", o);
        Assert.Contains("Zaloguj się albo załóż konto, aby dodawać znajomych.", o);
        Assert.Contains("label \"Trening 1/5 · ", o);
        Assert.Contains("button \"Wróć do gry\"", o);
        // Wyjdź quits: after the menu and the pause menu, the screen asked for last is never printed.
        Assert.Equal(2, Regex.Matches(o, "button \"Wyjdź\"").Count);
    }

    [Fact]
    public void AiMatchOfFivePointsAndOneSetIsWonAndReturnsToTheMenu()
    {
        string o = Play(new string[0], new[] {
            "wait 0.5", "click \"Ustawienia\"", "click \"Set do 25 punktów\"", "click \"Set do 15 punktów\"",
            "click \"Mecz do 3 wygranych setów\"", "screen", "click \"Wróć\"", "click \"Oglądaj mecz AI\"" }
            .Concat(Every(2, 150, "key press Space")).Concat(new[] { "click \"Menu\"", "screen" }));
        Assert.Contains("button \"Set do 5 punktów\"", o);
        Assert.Contains("button \"Mecz do 1 wygranego seta\"", o);
        Assert.Contains("Tryb widza · Esc – menu", o);
        Assert.Matches(PointToast, o);
        Match won = Regex.Match(o, @"label ""Wygrywa ([^""]+)"" 316,");
        Assert.True(won.Success, o);
        Assert.Matches(@"label ""Sety (1 : 0|0 : 1)""", o);
        // The score is read from the last HUD printed before the winner label. It must reach 5
        // points with a two-point lead.
        int[] last = Score(Huds(o.Substring(0, won.Index)).Last());
        Assert.True(last.Max() >= 5 && last.Max() - last.Min() >= 2, string.Join(":", last));
        // After the win, the main menu's button is printed again.
        Assert.Contains("button \"Oglądaj mecz AI\"", o.Substring(won.Index));
    }

    [Fact]
    public void FriendlyMatchStartsWithTheUserServing()
    {
        // Picks the opponent and clicks the venue button once to change it. The serve is a mouse
        // press held for 0.6 seconds, given after "Alpha2" is pressed.
        string o = Play(new string[0], new[] {
            "wait 0.5", "click \"Mecz towarzyski\"", "click \"3. USA (USA)\"", "click \"Hala:\"", "screen", "click \"Graj!\"",
            "wait 2", "screen", "key press Alpha2", "mouse move 640 300", "mouse down", "wait 0.6", "mouse up", "wait 1", "screen" });
        Assert.Contains("button \"Hala: Hala Kopuła (Katowice)\"", o);
        Assert.Contains("label \"USA – Brazylia\"", o);
        Assert.Contains("Zagrywka: przytrzymaj LPM i puść", o);
        Assert.Contains("label \"Asysta: ruch · Esc – menu · F1–F5 – kamery\"", o);
        Assert.Contains("label \"Zagrywka flot\"", o);
        Assert.Matches(@"label ""Zagrywka flot · \d+ km/h""", o);
    }

    [Fact]
    public void PauseMenuAndSubstitution()
    {
        // "-mecz" starts straight in a match. After the pause menu, Z opens substitutions, where
        // "P2 " and a fixed screen point are clicked to make one change.
        string o = Play(new[] { "-mecz" }, new[] {
            "wait 0.5", "key press Escape", "screen", "click \"Wróć do gry\"", "key press Z",
            "click \"P2 \"", "click 627 156", "screen", "key press Escape", "wait 0.3", "screen" });
        Assert.Contains("button \"Zmiany i zawodnicy (Z)\"", o);
        Assert.Contains("label \"Zmiany w secie: 1/6. ", o);
        Assert.Matches(@"label ""Zmiana: \S+ za \S+""", o);
        // A second, separate run with "-zmiany 1" must print the substitutions panel of its own
        // accord after 1.5 seconds.
        string late = Play(new[] { "-mecz", "-zmiany", "1" }, new[] { "wait 1.5", "screen" });
        Assert.Contains("label \"Zmiany · Polska\"", late);
    }

    /// <summary>
    /// 240 half-second screens of a spectator match, about 120 seconds. Lazy runs this once and
    /// shares the output between the two replay tests.
    /// </summary>
    static readonly Lazy<string> Watched = new Lazy<string>(() => Play(new[] { "-widz" }, Every(0.5, 240)));

    [Fact]
    public void ReplayPlaysAfterAPointAndEnds()
    {
        string[] huds = Huds(Watched.Value);
        int at = Array.FindIndex(huds, h => h.Contains("\"● POWTÓRKA\""));
        Assert.True(at > 0, Watched.Value);
        Assert.Contains("label \"Powtórka\" 834,", huds[at]);
        // The key hint follows the input context, which catches up one frame after the replay starts.
        Assert.Contains(huds.Skip(at).TakeWhile(h => h.Contains("\"● POWTÓRKA\"")), h => h.Contains("label \"Spacja – pomiń powtórkę\""));
        // The director camera's label must appear in some HUD from the replay onward.
        Assert.Contains(huds.Skip(at), h => h.Contains("label \"Reżyser · "));
    }

    [Fact]
    public void ReplayStartsOnlyOnceTheRallyIsOverAndFreezesTheMatch()
    {
        string[] huds = Huds(Watched.Value);
        int starts = 0;
        for (int i = 6; i < huds.Length; i++)
        {
            if (!huds[i].Contains("\"● POWTÓRKA\"")) continue;
            // Half a second earlier the point was already counted, and the score stays while it plays.
            Assert.Equal(Score(huds[i - 1]), Score(huds[i]));
            // Only the first HUD of each replay counts as its start. Later HUDs of the same replay
            // have already had their score compared.
            if (huds[i - 1].Contains("\"● POWTÓRKA\"")) continue;
            // It starts after the point that ended this rally, not later in another one.
            starts++;
            // Three seconds earlier, the two scores summed to exactly one less: the one point of
            // this rally. For example, a sum of 7 at i = 10 needs a sum of 6 at huds[4].
            Assert.Equal(Score(huds[i - 6]).Sum() + 1, Score(huds[i]).Sum());
        }
        Assert.True(starts > 0, Watched.Value);
    }

    [Fact]
    public void SettingsAreKeptAcrossARestart()
    {
        // A fresh file name for each run, so no earlier preferences leak in.
        string prefs = Path.Combine(Path.GetTempPath(), "gra-prefs-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            string[] buttons = { "Set do 25 punktów", "Mecz do 3 wygranych setów", "Asysta: ruch", "Poziom trudności: Średni",
                "Dźwięk: Głośno", "Płynność: maks.", "Ostrość: pełna", "Efekty obrazu: wł." };
            Play(new string[0], new[] { "wait 0.5", "click \"Ustawienia\"" }.Concat(buttons.Select(b => "click \"" + b + "\"")), prefs);
            string o = Play(new string[0], new[] { "wait 0.5", "click \"Ustawienia\"", "screen" }, prefs);
            foreach (string b in new[] { "Set do 15 punktów", "Mecz do 1 wygranego seta", "Asysta: pełna (AI)", "Poziom trudności: Trudny",
                "Dźwięk: Wył.", "Płynność: 60", "Ostrość: 80%", "Efekty obrazu: wył." })
                Assert.Contains("button \"" + b + "\"", o);
        }
        finally { File.Delete(prefs); }
    }

    [Fact]
    public void ZrzutyWritesItsFramesAndQuits()
    {
        string dir = Path.Combine(Path.GetTempPath(), "zrzuty-" + Guid.NewGuid().ToString("N"));
        try
        {
            // With "-zrzuty", frames are written into dir. The run quits before the "screen" line,
            // so no screen is printed.
            string o = Play(new[] { "-widz", "-zrzuty", dir }, new[] { "wait 60", "screen" });
            Assert.Equal(14, Regex.Matches(o, @"\[Siatkowka\] kadr \d+ t=").Count);
            Assert.Equal(14, Directory.GetFiles(dir, "kadr-*.png").Length);
            Assert.DoesNotContain("[ekran]", o);
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }

    [Fact]
    public void BlockedCopyShowsOnlyTheBlockScreen()
    {
        string prefs = Path.Combine(Path.GetTempPath(), "gra-prefs-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(prefs, "{\"instalacja-blokada\": \"Kopia wyłączona w teście.\"}");
        try
        {
            string o = Play(new[] { "-mecz" }, new[] { "wait 1", "key press Escape", "click \"Mecz towarzyski\"", "screen" }, prefs);
            Assert.Contains("label \"Ta kopia gry jest wyłączona\"", o);
            Assert.Contains("label \"Kopia wyłączona w teście.\"", o);
            // Every button printed in the run, in order. Exactly these two means neither Escape
            // nor the menu click reached anything else.
            string[] controls = Regex.Matches(o, @"\[ekran\] button ""([^""]*)""").Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(new[] { "Pobierz nową wersję", "Sprawdź ponownie" }, controls);
        }
        finally { File.Delete(prefs); }
    }
}
