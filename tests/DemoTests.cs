// The demo scene's jobs, played through the player with typed input and read back from its printed screen.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Demo = SiatkowkaDemo.Match;
using Xunit;

public class DemoTests
{
    /// <summary>
    /// Runs the scene "Demo" with no arguments and feeds it the given input lines. The text it
    /// returns is what every test here searches.
    /// </summary>
    static string Play(params string[] lines) => PlayerRun.Run("Demo", new string[0], lines);

    /// <summary>
    /// Yields n one-second steps, each followed by a screen print. With spaceEvery k &gt; 0, every
    /// k-th step also presses Space. For example, n = 6 and k = 3 press Space after seconds 3 and
    /// 6. The default of 0 never presses.
    /// </summary>
    static IEnumerable<string> Seconds(int n, int spaceEvery = 0) => Enumerable.Range(1, n).SelectMany(i =>
        spaceEvery > 0 && i % spaceEvery == 0 ? new[] { "wait 1", "screen", "key press Space" } : new[] { "wait 1", "screen" });

    [Fact]
    public void ServedRallyEndsInAPoint()
    {
        // One screen print comes before the serve so that the controls hint is captured. Space
        // serves, then 20 seconds of play follow.
        string o = Play(new[] { "wait 0.5", "screen", "key press Space" }.Concat(Seconds(20)).ToArray());
        Assert.Contains("Strzałki = kierunek, Spacja = zagrywka", o);
        // In this verbatim pattern, \\n matches a literal backslash followed by n, and the
        // winner's name is captured as one word.
        Match point = Regex.Match(o, @"\\nPunkt dla: (\w+)");
        Assert.True(point.Success, o);
        // The score and the serve marker are searched only from the point onward, so they belong
        // to the HUD printed after that point.
        string after = o.Substring(point.Index);
        Assert.Matches(@"label ""(1 : 0|0 : 1)""", after);
        // The side that wins the rally serves next (side-out).
        Assert.Contains(point.Groups[1].Value == Demo.TeamNames[1] ? "\"BRAZYLIA ●\"" : "\"● POLSKA\"", after);
    }

    [Fact]
    public void KeyRRestartsTheMatch()
    {
        // Space is pressed once, then 15 seconds of play follow. R is pressed at the end with a
        // screen print straight after it.
        string o = Play(new[] { "wait 0.5", "key press Space" }.Concat(Seconds(15)).Concat(new[] { "key press R", "screen" }).ToArray());
        int point = o.IndexOf("Punkt dla:");
        Assert.True(point > 0, o);
        // The match heading must be printed again after the point, which can only come from the
        // restart.
        Assert.True(o.LastIndexOf("Mecz do 15 punktów") > point, o);
        // The last score shown (after R) is back to 0 : 0.
        Assert.Equal("0 : 0", Regex.Matches(o, @"label ""(\d+ : \d+)""").Last().Groups[1].Value);
    }

    [Fact]
    public void MatchGoesTo15ByTwoThenSpaceStartsANewOne()
    {
        // About 900 seconds of play, with Space every third second to keep serving and to start a
        // new match once one ends.
        string o = Play(new[] { "wait 0.5" }.Concat(Seconds(900, 3)).ToArray());
        Match end = Regex.Match(o, @"Koniec meczu! Wygrywa (\w+) (\d+):(\d+)");
        Assert.True(end.Success, "no match ended");
        int won = int.Parse(end.Groups[2].Value), lost = int.Parse(end.Groups[3].Value);
        // The winner's score must reach PointsToWin with a lead of at least two.
        Assert.True(won >= Demo.PointsToWin && won - lost >= 2, end.Value);
        string after = o.Substring(end.Index);
        Assert.Contains("Spacja – nowy mecz", after);
        Assert.Contains("Mecz do 15 punktów", after);
    }

    [Fact]
    public void AssistSwitchesByKeyTAndByTheHudButton()
    {
        string o = Play("wait 0.5", "screen", "key press T", "screen", "click \"Asysta: wył.\"", "screen");
        // Each search starts where the previous one was found, so the labels must appear in the
        // order on, off, on.
        int on = o.IndexOf("button \"Asysta: wł.\"");
        int off = o.IndexOf("button \"Asysta: wył.\"", on);
        Assert.True(on >= 0 && off > on, o);
        Assert.Contains("Asysta wyłączona", o);
        Assert.True(o.IndexOf("button \"Asysta: wł.\"", off) > off, o);
    }
}
