// Stand-in for the Unity player (Unity is not on this machine): makes the named scene active, calls the game's
// [RuntimeInitializeOnLoadMethod(AfterSceneLoad)] methods and runs frames, taking commands from standard input
// (see README). Frames follow the wall clock at 60 per second unless --unpaced is given.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.StandIn;

static class Program
{
    // The game assemblies the player references (those present are loaded).
    static readonly string[] GameAssemblies = { "SiatkowkaDemo", "Siatkowka" };

    static bool paced = true;
    static readonly Stopwatch wall = Stopwatch.StartNew();
    static double nextDue;

    static int Main(string[] args)
    {
        int i = 0;
        string prefs = "PlayerPrefs.json";
        for (; i < args.Length && args[i].StartsWith("--"); i++)
        {
            if (args[i] == "--unpaced") paced = false;
            else if (args[i] == "--prefs" && i + 1 < args.Length) prefs = args[++i];
            else return Usage();
        }
        if (i >= args.Length) return Usage();
        Host.PrefsPath = Path.GetFullPath(prefs);

        var assemblies = new List<Assembly>();
        foreach (string name in GameAssemblies)
        {
            try { assemblies.Add(Assembly.Load(name)); }
            catch (FileNotFoundException) { }
        }
        Host.LoadScene(args[i]);
        Host.RunInitializers(assemblies);

        var commands = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) commands.Add(line);
            commands.CompleteAdding();
        }) { IsBackground = true }.Start();

        while (!Host.QuitRequested)
        {
            string command;
            if (paced)
            {
                // Frames keep running while no command has arrived.
                if (!commands.TryTake(out command))
                {
                    if (commands.IsCompleted) break;
                    Frame();
                    continue;
                }
            }
            else if (!commands.TryTake(out command, Timeout.Infinite)) break;
            Execute(command.Trim());
        }
        return 0;
    }

    static int Usage()
    {
        Console.Error.WriteLine("usage: player [--unpaced] [--prefs FILE] <Scene> [game args...]");
        return 2;
    }

    static void Frame()
    {
        if (Host.QuitRequested) return;
        if (paced)
        {
            double now = wall.Elapsed.TotalSeconds;
            if (nextDue > now) Thread.Sleep(TimeSpan.FromSeconds(nextDue - now));
            else if (now - nextDue > 0.1) nextDue = now;   // fell behind: do not rush to catch up
            nextDue += 1.0 / 60.0;
        }
        Host.Frame();
    }

    static void Frames(int n)
    {
        for (int k = 0; k < n && !Host.QuitRequested; k++) Frame();
    }

    static void Execute(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return;
        try
        {
            switch (w[0])
            {
                case "wait":
                    Frames((int)Math.Round(Num(w[1]) * 60.0));
                    return;
                case "key":
                    var key = Enum.Parse<KeyCode>(w[2], true);
                    if (w[1] == "down") Host.KeyDown(key);
                    else if (w[1] == "up") Host.KeyUp(key);
                    else if (w[1] == "press") { Host.KeyDown(key); Frame(); Host.KeyUp(key); Frame(); }
                    else break;
                    return;
                case "mouse":
                    if (w[1] == "move") Host.MouseMove(Num(w[2]), Num(w[3]));
                    else if (w[1] == "down" || w[1] == "up") Host.MouseButton(w.Length > 2 ? int.Parse(w[2]) : 0, w[1] == "down");
                    else break;
                    return;
                case "touch":
                    var phase = w[1] == "down" ? TouchPhase.Began : w[1] == "move" ? TouchPhase.Moved : w[1] == "up" ? TouchPhase.Ended : (TouchPhase)(-1);
                    if (phase < 0) break;
                    Host.Touch(int.Parse(w[2]), phase, Num(w[3]), Num(w[4]));
                    return;
                case "click":
                    Click(line.Substring(5).Trim());
                    return;
                case "type":
                    Host.TypeText(line.Length > 5 ? line.Substring(5) : "");
                    Frame();
                    return;
                case "scroll":
                    Host.Scroll(Num(w[1]));
                    Frame();
                    return;
                case "screen":
                    foreach (GuiItem g in Host.LastGui)
                        Console.WriteLine("[ekran] " + g.kind + " \"" + g.text.Replace("\n", "\\n") + "\" "
                            + Round(g.rect.x) + "," + Round(g.rect.y) + "," + Round(g.rect.width) + "," + Round(g.rect.height));
                    return;
                case "quit":
                    Host.QuitRequested = true;
                    return;
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException)
        {
        }
        Console.Error.WriteLine("[player] bad command: " + line);
    }

    // click X Y, or click "Text": the centre of the last frame's element showing Text (exact, else containing it).
    static void Click(string arg)
    {
        float x, y;
        if (arg.StartsWith("\""))
        {
            string text = arg.Trim('"').Replace("\\n", "\n");
            GuiItem g = Host.LastGui.FirstOrDefault(e => e.text == text && e.kind != "label")
                ?? Host.LastGui.FirstOrDefault(e => e.text == text)
                ?? Host.LastGui.FirstOrDefault(e => e.text != null && e.text.Contains(text));
            if (g == null) { Console.Error.WriteLine("[player] nothing on screen shows \"" + text + "\""); return; }
            x = g.rect.x + g.rect.width / 2f;
            y = g.rect.y + g.rect.height / 2f;
        }
        else
        {
            string[] xy = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            x = Num(xy[0]);
            y = Num(xy[1]);
        }
        Host.MouseMove(x, y);
        Host.MouseButton(0, true);
        Frame();
        Host.MouseButton(0, false);
        Frame();
    }

    static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    static long Round(float f) => (long)Math.Round(f, MidpointRounding.AwayFromZero);
}
