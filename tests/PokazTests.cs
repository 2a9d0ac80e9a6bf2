// The player showcase (scene "Pokaz", PokazZawodnika): its interactive view and its -film and -klipy sheets, played
// through the player and read back from the printed screen, the log and the written files.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class PokazTests
{
    // Runs the scene with the environment variable env (FILM or KLIPY) set to value for the run.
    static string Run(string[] args, string[] lines, string env = "FILM", string value = null)
    {
        Environment.SetEnvironmentVariable(env, value);
        try { return PlayerRun.Run("Pokaz", args, lines); }
        finally { Environment.SetEnvironmentVariable(env, null); }
    }

    static string[] Labels(string o) => Regex.Matches(o, @"\[ekran\] label ""Pokaz zawodnika · (.*)"" ").Select(m => m.Groups[1].Value).ToArray();

    [Fact]
    public void LabelNamesEachClipToItsEndAndKeyESwitchesTheModeAmidCameraInput()
    {
        // Arrows, a left drag and the wheel move the camera, which nothing prints; they must not disturb the clips.
        string o = Run(new string[0], new[] {
            "wait 1", "screen",
            "key down LeftArrow", "wait 0.5", "key up LeftArrow", "key down UpArrow", "wait 0.3", "key up UpArrow",
            "mouse move 600 300", "wait 0.1", "mouse down", "mouse move 700 300", "wait 0.2", "mouse up",
            "scroll 3", "scroll -40", "key press E", "screen",   // 2.17 s
            "wait 0.9", "screen",                               // 3.07 s: the spike (0.5 s + 1.8 s) and its 0.9 s pause
            "wait 0.4", "screen" });                            // 3.47 s: the next clip
        Assert.DoesNotContain("Error:", o);
        Assert.Equal(new[] {
            "Atak · motion capture (E – porównaj z v28)",
            "Atak · ruchy v28 (E – motion capture)",
            "Atak · ruchy v28 (E – motion capture)",
            "Atak – krótka · ruchy v28 (E – motion capture)" }, Labels(o));
    }

    [Fact]
    public void FilmWritesTheSheetsOfTheClipsInFilmWithThePoseValuesThenQuits()
    {
        string dir = Path.Combine(Path.GetTempPath(), "film-" + Guid.NewGuid().ToString("N"));
        string o = Run(new[] { "-film", dir }, new[] { "wait 10", "screen" }, "FILM", "block");
        Assert.DoesNotContain("Error:", o);
        Assert.DoesNotContain("[ekran]", o);   // quit before the screen command
        Assert.Equal(12, Regex.Matches(o, @"klatka block r[01] t=\S+ stopy=\S+ lHip=-?\d").Count);   // 6 frames, 2 rows
        Assert.Contains("[Siatkowka] film block", o);
        Assert.Equal(new[] { Path.Combine(dir, "ruch-block.png") }, Directory.GetFiles(dir));
        byte[] size = File.ReadAllBytes(Path.Combine(dir, "ruch-block.png")).Skip(16).Take(8).ToArray();
        Assert.Equal(new byte[] { 0, 0, 8, 112, 0, 0, 3, 72 }, size);   // PNG header: 2160 x 840
        Directory.Delete(dir, true);
    }

    [Fact]
    public void KlipyWithNoMotionCaptureClipsWritesNoSheetThenQuits()
    {
        string dir = Path.Combine(Path.GetTempPath(), "klipy-" + Guid.NewGuid().ToString("N"));
        string o = Run(new[] { "-klipy", dir }, new[] { "wait 5", "screen" });
        Assert.DoesNotContain("Error:", o);
        Assert.DoesNotContain("[ekran]", o);
        Assert.Empty(Directory.GetFileSystemEntries(dir));
        Directory.Delete(dir);
    }
}
