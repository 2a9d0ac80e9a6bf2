// Runs the player (stubs/Player) as a subprocess, unpaced, with its own PlayerPrefs file, feeding it stdin lines.
using System;
using System.Diagnostics;
using System.IO;

static class PlayerRun
{
    /// <summary>Runs `player --unpaced --prefs TEMP scene args`, writes the lines to its stdin and returns its stdout.</summary>
    public static string Run(string scene, string[] args, string[] lines, int timeoutSeconds = 120)
    {
        string prefs = Path.Combine(Path.GetTempPath(), "prefs-" + Guid.NewGuid().ToString("N") + ".json");
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "player.dll"), "--unpaced", "--prefs", prefs, scene })
            psi.ArgumentList.Add(a);
        foreach (string a in args) psi.ArgumentList.Add(a);
        try
        {
            using var p = Process.Start(psi);
            var output = p.StandardOutput.ReadToEndAsync();
            var errors = p.StandardError.ReadToEndAsync();
            foreach (string line in lines) p.StandardInput.WriteLine(line);
            p.StandardInput.Close();
            if (!p.WaitForExit(timeoutSeconds * 1000))
            {
                p.Kill(true);
                throw new TimeoutException("player did not finish in " + timeoutSeconds + " s:\n" + output.Result);
            }
            return output.Result;
        }
        finally
        {
            File.Delete(prefs);
        }
    }
}
