// The match with a friend: two players of the full game on this machine, paced to the wall clock, linked by the
// WebRTC stand-in, through offer/answer files (-siectest) or through invites on the account stand-in
// (stubs/KontoSerwer, started here from its built dll); read back from their logs and printed screens.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

public class SiecTests
{
    [Fact]
    public void FileRouteHostStartsTheMatchAndTheGuestLogsItsPoints()
    {
        string dir = TempDir();
        using var host = new PlayerProcess("{}", null, "-siectest", "host", dir);
        using var guest = new PlayerProcess("{}", null, "-siectest", "guest", dir, "-asysta", "2");
        host.WaitOutput("[Siatkowka] siec test: połączono, ping ");
        guest.WaitOutput("[Siatkowka] gość: punkt ", 240);
        // Each side deletes the file it read, so a second run in this folder doesn't read them again.
        Assert.False(File.Exists(Path.Combine(dir, "oferta.sdp")) || File.Exists(Path.Combine(dir, "odpowiedz.sdp")));
    }

    // A touch screen's first touch also comes as a left button press in the same frame (Unity's simulated mouse).
    // Off a touch platform the touch controls stay hidden, so the touch serves nothing; nor may its press: were it
    // left held, the guest opening the pause menu would let it go and serve on the host.
    [Fact]
    public void AGuestsFirstTouchOnItsServeLeavesNoButtonHeldThatServesOnPause()
    {
        string dir = TempDir();
        using var host = new PlayerProcess("{\"trudnosc\":0}", null, "-siectest", "host", dir);   // an easy host, so the guest soon serves
        using var guest = new PlayerProcess("{}", null, "-siectest", "guest", dir);
        guest.WaitScreen("Zagrywka: przytrzymaj LPM", 600);
        guest.Send("wait 0.5\nmouse down 0\ntouch down 1 200 500\nwait 0.3\ntouch up 1 200 500\nmouse up 0\nwait 0.5\nkey press Escape");
        Assert.DoesNotContain(" km/h\"", host.WaitScreen(" km/h\"", 6, false));
        Assert.Contains("button \"Wróć do gry\"", guest.WaitScreen("\"Wróć do gry\""));
    }

    [Fact]
    public void InviteFromFriendsIsRefusedThenAcceptedAndTheGuestPlaysItsTeam()
    {
        using var server = new AccountServer();
        var (ala, ola) = server.Friends("ala", "ola");
        using var host = new PlayerProcess(server.Prefs(ala, "\"asysta\":2"), server.UrlMap);
        using var guest = new PlayerProcess(server.Prefs(ola), server.UrlMap);
        Invite(host, guest);
        guest.Click("Odrzuć");
        host.WaitScreen("ola odrzuca zaproszenie.");
        host.Click("Zamknij");
        Invite(host, guest);
        guest.Click("Zagraj");
        guest.WaitScreen("Czekam, aż ala wybierze drużyny…");
        Assert.Matches(@"Opóźnienie: \d+ ms", host.WaitScreen("Połączono z ola · bezpośrednio"));
        host.Click("Wybierz drużyny");
        host.Click("Graj!");
        // The guest's team is played with the guest's keys: its set key, held on the guest, reaches the host's match.
        var until = DateTime.Now.AddSeconds(240);
        while (!host.WaitScreen("\"Wystawa ", 1, false).Contains("\"Wystawa ") && DateTime.Now < until)
        {
            string g = guest.WaitScreen("Wystawa: 1 lewe", 1, false);
            if (g.Contains("Wystawa: 1 lewe")) { guest.Send("key down Alpha1"); Thread.Sleep(350); guest.Send("key up Alpha1"); }
            else if (g.Contains("Zagrywka: przytrzymaj LPM")) { guest.Send("mouse down"); Thread.Sleep(500); guest.Send("mouse up"); }
        }
        Assert.Matches("\"Wystawa (idealna|dobra|niedokładna)\"", host.WaitScreen("\"Wystawa "));
        host.Send("key press Escape");
        host.Click("Opuść mecz");
        host.WaitScreen("\"Mecz towarzyski\"");
        guest.WaitScreen("\"Mecz towarzyski\"");
        server.WaitOutput("akcja=mecz-wynik -> 200");
    }

    [Fact]
    public void DuringTheMatchReplaysReachTheGuestAStallIsShownAndTheGuestForfeits()
    {
        using var server = new AccountServer();
        var (ala, ola) = server.Friends("ala2", "ola2");
        using var host = new PlayerProcess(server.Prefs(ala, "\"asysta\":2"), server.UrlMap);
        using var guest = new PlayerProcess(server.Prefs(ola, "\"asysta\":2"), server.UrlMap);
        Invite(host, guest);
        guest.Click("Zagraj");
        Assert.Matches(@"Opóźnienie: \d+ ms", guest.WaitScreen("Połączono z ala2 · bezpośrednio"));
        host.Click("Wybierz drużyny");
        host.Click("Graj!");
        guest.WaitScreen("● POWTÓRKA", 240);
        // The host's frames stop (as with its window in the background): no state reaches the guest for 2 s.
        Signal("STOP", host.Id);
        try { guest.WaitScreen("Gra u ala2 stoi (np. okno w tle) – mecz czeka"); }
        finally { Signal("CONT", host.Id); }
        guest.Send("key press Escape");
        guest.Click("Opuść mecz");
        guest.WaitScreen("\"Mecz towarzyski\"");
        host.WaitScreen("ola2 kończy połączenie. Drużynę znajomego przejmuje AI.");
        server.WaitOutput("akcja=mecz-wynik -> 200");
    }

    [Fact]
    public void APeerWithAnotherProtocolVersionIsTurnedAway()
    {
        string dir = TempDir();
        using var host = new PlayerProcess("{}", null, "-siectest", "host", dir);
        // The guest here is the test itself, speaking the stand-in's wire: [kind][channel id][length][payload].
        string offer = WaitFile(Path.Combine(dir, "oferta.sdp"));
        string ufrag = Regex.Match(offer, @"a=ice-ufrag:(\S+)").Groups[1].Value;
        int port = int.Parse(Regex.Match(offer, @"a=candidate:\S+ 1 tcp \d+ 127\.0\.0\.1 (\d+) typ host").Groups[1].Value);
        using var tcp = new TcpClient("127.0.0.1", port);
        var s = tcp.GetStream();
        Frame(s, 'H', 0, ufrag + " stary");
        File.WriteAllText(Path.Combine(dir, "odpowiedz.sdp"), "v=0\r\na=ice-ufrag:stary\r\n");
        // Once the link is live the host opens both channels and greets on "zdarzenia" (id 1); the reply is version 2.
        var head = new byte[7];
        do { s.ReadExactly(head); s.ReadExactly(new byte[(head[3] << 24) | (head[4] << 16) | (head[5] << 8) | head[6]]); }
        while (!(head[0] == 'T' && head[2] == 1));
        Frame(s, 'T', 1, "{\"t\":\"hello\",\"v\":2}");
        host.WaitScreen("Gość testowy ma inną wersję gry. Zaktualizujcie oboje grę i spróbujcie jeszcze raz.");
    }

    [Fact]
    public void AnAnswerThatNeverConnectsFailsAfterTheConnectTimeout()
    {
        string dir = TempDir();
        using var host = new PlayerProcess("{}", null, "-siectest", "host", dir);
        WaitFile(Path.Combine(dir, "oferta.sdp"));
        File.WriteAllText(Path.Combine(dir, "odpowiedz.sdp"), "v=0\r\na=ice-ufrag:nikt\r\n");
        var t = Stopwatch.StartNew();
        host.WaitOutput("odpowiedź ustawiona, poprawna=True");
        host.WaitScreen("Nie udało się połączyć z Gość testowy. Sieć jednego z Was blokuje połączenie bezpośrednie", 90);
        Assert.True(t.Elapsed.TotalSeconds >= 19, "failed after " + t.Elapsed.TotalSeconds + " s, before the 20 s timeout");
    }

    [Fact]
    public void AGuestThatQuitsMidMatchIsReportedAsALostLink()
    {
        string dir = TempDir();
        using var host = new PlayerProcess("{}", null, "-siectest", "host", dir);
        using var guest = new PlayerProcess("{}", null, "-siectest", "guest", dir);
        host.WaitOutput("start meczu");
        guest.WaitScreen("Mecz ze znajomym: Gospodarz testowy");
        guest.Send("quit");
        host.WaitScreen("Połączenie z Gość testowy zostało przerwane. Drużynę znajomego przejmuje AI.");
    }

    // The host opens its friends (again, until the friend shows as online), clicks "Zagraj"; the guest sees the invite.
    static void Invite(PlayerProcess host, PlayerProcess guest)
    {
        guest.WaitScreen("\"Znajomi");
        for (int i = 0; ; i++)
        {
            host.Click("Znajomi");
            if (host.WaitScreen("w grze teraz", 6, i == 10).Contains("w grze teraz")) break;
            host.Click("Wróć");
        }
        host.Click("Zagraj");
        guest.WaitScreen("zaprasza Cię do gry");
    }

    static void Frame(NetworkStream s, char kind, ushort id, string text)
    {
        byte[] p = Encoding.UTF8.GetBytes(text), f = new byte[7 + p.Length];
        f[0] = (byte)kind; f[1] = (byte)(id >> 8); f[2] = (byte)id;
        f[3] = (byte)(p.Length >> 24); f[4] = (byte)(p.Length >> 16); f[5] = (byte)(p.Length >> 8); f[6] = (byte)p.Length;
        p.CopyTo(f, 7);
        s.Write(f);
    }

    static string WaitFile(string path)
    {
        for (var until = DateTime.Now.AddSeconds(90); DateTime.Now < until; Thread.Sleep(200))
            if (File.Exists(path) && new FileInfo(path).Length > 0) { Thread.Sleep(200); return File.ReadAllText(path); }
        throw new TimeoutException("no " + path);
    }

    static void Signal(string sig, int pid) => Process.Start("kill", "-" + sig + " " + pid).WaitForExit();

    static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "siec-" + Guid.NewGuid().ToString("N"))).FullName;
}

// One player of the full game ("Mecz"), paced, with its own PlayerPrefs file; commands go to its stdin.
sealed class PlayerProcess : IDisposable
{
    readonly Process p;
    readonly StringBuilder output = new StringBuilder();
    readonly string prefs = Path.Combine(Path.GetTempPath(), "prefs-" + Guid.NewGuid().ToString("N") + ".json");

    public PlayerProcess(string prefsJson, string urlMap, params string[] args)
    {
        File.WriteAllText(prefs, prefsJson);
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8,
        };
        foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "player.dll"), "--prefs", prefs, "Mecz" }) psi.ArgumentList.Add(a);
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.Environment.Remove("UNITY_URL_MAP");
        if (urlMap != null) psi.Environment["UNITY_URL_MAP"] = urlMap;
        p = Process.Start(psi);
        p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
    }

    public int Id => p.Id;
    public string Output { get { lock (output) return output.ToString(); } }

    public void Send(string line) { p.StandardInput.WriteLine(line); p.StandardInput.Flush(); }

    /// <summary>Clicks the element showing text once the screen shows it.</summary>
    public void Click(string text) { WaitScreen("\"" + text); Send("click \"" + text + "\""); }

    /// <summary>Waits until the log shows text.</summary>
    public string WaitOutput(string text, int seconds = 120) => Wait(text, seconds, false, true);

    /// <summary>Prints the screen every 0.3 s until it shows text; returns what was printed since the call.</summary>
    public string WaitScreen(string text, int seconds = 120, bool throwOnTimeout = true) => Wait(text, seconds, true, throwOnTimeout);

    string Wait(string text, int seconds, bool screen, bool throwOnTimeout)
    {
        int from = screen ? Output.Length : 0;
        for (var until = DateTime.Now.AddSeconds(seconds); ; Thread.Sleep(300))
        {
            string o = Output.Substring(from);
            if (o.Contains(text)) return o;
            if (DateTime.Now > until || p.HasExited)
            {
                if (!throwOnTimeout) return o;
                string all = Output;
                throw new TimeoutException("no \"" + text + "\" in " + seconds + " s; the player's output ends:\n" + all.Substring(Math.Max(0, all.Length - 6000)));
            }
            if (screen) Send("screen");
        }
    }

    public void Dispose()
    {
        try { if (!p.HasExited) Send("quit"); } catch (IOException) { }
        if (!p.WaitForExit(10000)) p.Kill(true);
        p.Dispose();
        File.Delete(prefs);
    }
}

// The account stand-in on a free loopback port, with accounts made through its HTTP API.
sealed class AccountServer : IDisposable
{
    readonly Process p;
    readonly StringBuilder output = new StringBuilder();
    readonly HttpClient http = new HttpClient(new HttpClientHandler { UseCookies = false });
    readonly int port;

    public AccountServer()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false, StandardOutputEncoding = Encoding.UTF8 };
        foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "KontoSerwer.dll"), "--port", port.ToString() }) psi.ArgumentList.Add(a);
        p = Process.Start(psi);
        p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        WaitOutput("KontoSerwer: ");
    }

    string Url => "http://127.0.0.1:" + port + "/konto.php";

    /// <summary>Only the account server is mapped here; the licence server stays unreachable (never answered: play allowed).</summary>
    public string UrlMap => "https://www.studio-gier.example/gry/siatkowka-3d/api/konto.php=" + Url;

    public string Prefs(string token, string more = null) => "{\"konto-ciastko\":\"" + token + "\"" + (more != null ? "," + more : "") + "}";

    /// <summary>Registers both, confirms their e-mail through the printed links, makes them friends; returns their session tokens.</summary>
    public (string, string) Friends(string a, string b)
    {
        string ta = Register(a), tb = Register(b);
        foreach (string nick in new[] { a, b })
            http.GetStringAsync(Regex.Match(WaitOutput("[potwierdzenie] " + nick + "@"), @"\[potwierdzenie\] " + nick + @"@\S+: (\S+)").Groups[1].Value).Wait();
        Post("zapros", "{\"nick\":\"" + b + "\"}", ta);
        Post("przyjmij", "{\"nick\":\"" + a + "\"}", tb);
        return (ta, tb);
    }

    string Register(string nick)
    {
        var r = Post("rejestracja", "{\"nick\":\"" + nick + "\",\"email\":\"" + nick + "@example.com\",\"haslo\":\"haslo1234\",\"zgoda\":true,\"kanal\":\"test\"}", null);
        return Regex.Match(string.Join(";", r.Headers.GetValues("Set-Cookie")), "siatkowka_konto=([0-9a-f]{64})").Groups[1].Value;
    }

    HttpResponseMessage Post(string akcja, string json, string token)
    {
        var rq = new HttpRequestMessage(HttpMethod.Post, Url + "?akcja=" + akcja) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        if (token != null) rq.Headers.Add("Cookie", "siatkowka_konto=" + token);
        var r = http.Send(rq);
        Assert.True(r.IsSuccessStatusCode, akcja + ": " + r.Content.ReadAsStringAsync().Result);
        return r;
    }

    public string WaitOutput(string text, int seconds = 60)
    {
        for (var until = DateTime.Now.AddSeconds(seconds); ; Thread.Sleep(100))
        {
            string o; lock (output) o = output.ToString();
            if (o.Contains(text)) return o;
            if (DateTime.Now > until) throw new TimeoutException("no \"" + text + "\" from the account server:\n" + o);
        }
    }

    public void Dispose()
    {
        try { p.Kill(true); p.WaitForExit(5000); } catch (InvalidOperationException) { }
        p.Dispose();
        http.Dispose();
    }
}
