// Runs the player (stubs/Player) as a subprocess, unpaced, with its own PlayerPrefs file, feeding it stdin lines.
using System;
using System.Diagnostics;
using System.IO;

static class PlayerRun
{
    /// <summary>
    /// Runs `player --unpaced --prefs FILE scene args`, writes the lines to its stdin and returns its stdout. FILE is
    /// prefs if given (kept, so runs can share it), else a temporary file deleted afterwards. urlMap becomes the
    /// player's UNITY_URL_MAP (none: every server unreachable).
    /// </summary>
    public static string Run(string scene, string[] args, string[] lines, int timeoutSeconds = 120, string prefs = null, string urlMap = null)
    {
        bool temporary = prefs == null;
        prefs ??= Path.Combine(Path.GetTempPath(), "prefs-" + Guid.NewGuid().ToString("N") + ".json");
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
        psi.Environment.Remove("UNITY_URL_MAP");
        if (urlMap != null) psi.Environment["UNITY_URL_MAP"] = urlMap;
        try
        {
            using var p = Process.Start(psi);
            var output = p.StandardOutput.ReadToEndAsync();
            p.StandardError.ReadToEndAsync();   // drained, so the player never blocks on it
            try
            {
                foreach (string line in lines) p.StandardInput.WriteLine(line);
                p.StandardInput.Close();
            }
            catch (IOException) { }   // the game quit before reading all of its input
            if (!p.WaitForExit(timeoutSeconds * 1000))
            {
                p.Kill(true);
                throw new TimeoutException("player did not finish in " + timeoutSeconds + " s:\n" + output.Result);
            }
            return output.Result;
        }
        finally
        {
            if (temporary) File.Delete(prefs);
        }
    }
}
