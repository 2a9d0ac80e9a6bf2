// The full game's two scenes start through the player, on the placeholder assets, with no exception.
using Xunit;

public class ScenesTests
{
    [Fact]
    public void MeczRunsGraStartToTheMenu()
    {
        string o = PlayerRun.Run("Mecz", new string[0], new[] { "wait 3", "screen" });
        Assert.DoesNotContain("Error:", o);
        // The placeholder rig stands upright, facing forward.
        Assert.Contains("model POL_16: Up=(0.00, 1.00, 0.00) Forward=(0.00, 0.00, 1.00)", o);
        int at = 0;
        foreach (string stage in new[] { "hala", "mecz i zawodnicy", "piłka i znaczniki", "nowy mecz" })
        {
            at = o.IndexOf("ms " + stage + "\n", at);
            Assert.True(at > 0, "no [Siatkowka] ready stage " + stage + ":\n" + o);
        }
        Assert.Contains("[ekran] button \"Mecz towarzyski\"", o);
    }

    [Fact]
    public void PokazStartsWithItsPlayers()
    {
        string o = PlayerRun.Run("Pokaz", new string[0], new[] { "wait 3", "screen" });
        Assert.DoesNotContain("Error:", o);
        Assert.Contains("[ekran] label \"Pokaz zawodnika · ", o);
    }
}
