// Account, friends, ranking, settings and licence of the full game ("Mecz", Konto, Licencja, Gra's screens) against
// the servers' stand-in (stubs/KontoSerwer, started from its built dll by AccountServer in SiecTests.cs), through the
// player with typed input, read back from the printed screens, the server's log and the PlayerPrefs file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class KontoTests
{
    /// <summary>
    /// Cookies are off, so the client keeps no session of its own and one client can act for
    /// several accounts: each request carries the token that Api sets by hand.
    /// </summary>
    static readonly HttpClient http = new HttpClient(new HttpClientHandler { UseCookies = false });

    /// <summary>
    /// Every run starts with a 2 s wait before the given lines and gets 300 s before PlayerRun
    /// times out. A null prefs gives the player a temporary file, and a null urlMap leaves every
    /// server unreachable.
    /// </summary>
    static string Play(string prefs, string urlMap, params string[] lines) =>
        PlayerRun.Run("Mecz", new string[0], new[] { "wait 2" }.Concat(lines).ToArray(), 300, prefs, urlMap);

    // A run from a PlayerPrefs file holding json, deleted afterwards.
    static string PlayFrom(string json, string urlMap, params string[] lines)
    {
        // The finally deletes the file even when Play throws, for example on a timeout.
        string prefs = Prefs(json);
        try { return Play(prefs, urlMap, lines); }
        finally { File.Delete(prefs); }
    }

    static string Prefs(string json = "{}")
    {
        // The Guid in the name keeps tests that run in parallel from sharing one file.
        string f = Path.Combine(Path.GetTempPath(), "konto-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(f, json);
        return f;
    }

    // The sign-up form, typed in (fields: nick, e-mail, password; the consent box).
    static string[] Register(string nick) => new[] { "click \"Nowe konto\"", "wait 0.2", "click 390 214", "type " + nick,
        "click 390 278", "type " + nick + "@example.com", "click 390 342", "type haslo1234", "click 183 381", "click \"Załóż konto\"", "wait 2", "screen" };

    static string[] LogIn(string login) => new[] { "click 390 214", "type " + login, "click 390 278", "type haslo1234", "click \"Zaloguj\"", "wait 2", "screen" };

    // A whole training: four drills skipped (N), the serving drill's six serves, its summary; back to the menu.
    static readonly string[] Training = new[] { "click \"Trening\"", "wait 1", "key press N", "wait 0.5", "key press N", "wait 0.5",
            "key press N", "wait 0.5", "key press N", "wait 3" }
        .Concat(Enumerable.Repeat(new[] { "mouse move 900 300", "mouse down", "wait 0.4", "mouse up", "wait 6.6" }, 7).SelectMany(s => s))
        .Concat(new[] { "wait 6", "click \"Menu\"", "wait 0.3" }).ToArray();

    // The value printed right after a stats tile's row label.
    static string Tile(string o, string row) => Regex.Matches(o, "label \"" + row + "\" [^\n]*\n\\[ekran\\] label \"([^\"]*)\"").Last().Groups[1].Value;

    // Each text appears, in this order.
    static void InOrder(string o, params string[] texts)
    {
        // at is the position just past the previous match, and each search starts there. For texts
        // "a", "b" in "b a": "a" is found at 2, at becomes 3, and "b" is not found after 3, so the
        // check fails.
        int at = 0;
        foreach (string t in texts)
        {
            // The ordinal comparison matches the Polish texts code unit for code unit, with no
            // culture rules.
            int i = o.IndexOf(t, at, StringComparison.Ordinal);
            Assert.True(i >= 0, "no \"" + t + "\" after position " + at + " in:\n" + o);
            // Moving past the match's end means a text listed twice needs two separate
            // occurrences.
            at = i + t.Length;
        }
    }

    // Set-up through the stand-in's HTTP API: an account with its e-mail confirmed; returns its session token.
    static string Account(AccountServer s, string nick, int mecze = 0, int wygrane = 0)
    {
        var r = Api(s, "rejestracja", "{\"nick\":\"" + nick + "\",\"email\":\"" + nick + "@example.com\",\"haslo\":\"haslo1234\",\"zgoda\":true}", null);
        // The token is the 64-hex siatkowka_konto value found in all Set-Cookie headers joined by
        // ";". GetValues throws if the response has no such header. A failed match yields an empty
        // string.
        string token = Regex.Match(string.Join(";", r.Headers.GetValues("Set-Cookie")), "siatkowka_konto=([0-9a-f]{64})").Groups[1].Value;
        // The server logs "[potwierdzenie] nick@...: link". WaitOutput returns the whole log and
        // Match takes the first such line for this nick. Fetching the link confirms the e-mail,
        // and Wait blocks until that GET ends.
        http.GetStringAsync(Regex.Match(s.WaitOutput("[potwierdzenie] " + nick + "@"), @"\[potwierdzenie\] " + nick + @"@\S+: (\S+)").Groups[1].Value).Wait();
        // Stats go in as one "wynik" delta under the new session. It is skipped when mecze is 0,
        // so wygrane alone is dropped. Account(s, "ala", 2, 1) posts
        // {"delta":{"mecze":2,"wygrane":1}}.
        if (mecze > 0) Api(s, "wynik", "{\"delta\":{\"mecze\":" + mecze + ",\"wygrane\":" + wygrane + "}}", token);
        return token;
    }

    static HttpResponseMessage Api(AccountServer s, string akcja, string json, string token)
    {
        var rq = new HttpRequestMessage(HttpMethod.Post, s.UrlMap.Substring(s.UrlMap.IndexOf('=') + 1) + "?akcja=" + akcja)
            { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        // The cookie is set by hand because the handler stores none.
        if (token != null) rq.Headers.Add("Cookie", "siatkowka_konto=" + token);
        var r = http.Send(rq);
        // A non-success status fails the test, with the response body in the message.
        Assert.True(r.IsSuccessStatusCode, akcja + ": " + r.Content.ReadAsStringAsync().Result);
        return r;
    }

    [Fact]
    public void RegisterResendHideFromRankingLogOutRemindLogInAndDelete()
    {
        using var server = new AccountServer();
        // Null prefs means a temporary file and no session. The run signs up, resends the link,
        // hides the player from the ranking, logs out, asks for a password reminder, logs in by
        // upper-case e-mail, then deletes the account.
        string o = Play(null, server.UrlMap, new[] { "click \"Konto\"", "wait 0.3", "click \"Nowe konto\"", "click \"Polityka prywatności\"" }
            .Concat(Register("ala")).Concat(new[] {
            "click \"Wyślij link ponownie\"", "wait 1", "screen",
            "click 183 289", "wait 1", "screen",                                    // "Pokazuj mnie w rankingu graczy"
            "click \"Wyloguj\"", "wait 1", "screen",
            "click \"Zaloguj\"", "click \"Nie pamiętasz hasła?\"", "click 390 250", "type ala@example.com", "click \"Wyślij link\"", "wait 1", "screen" })
            .Concat(LogIn("ALA@example.com")).Concat(new[] {
            "click \"Usuń konto…\"", "wait 0.2", "click 390 513", "type haslo1234", "click \"Usuń konto na zawsze\"", "wait 1", "screen" }).ToArray());
        // The privacy link comes first because it is opened from the sign-up form, before the form
        // is sent.
        InOrder(o, "[Application.OpenURL] https://www.studio-gier.example/privacy.html",
            "Konto założone! Wysłaliśmy link potwierdzający na ala@example.com", "Zalogowano jako ala",
            "Wysłaliśmy link ponownie na ala@example.com.", "Nie pokazujemy Cię w rankingu.",
            "Wylogowano. Gra zapisuje teraz wszystko na tym urządzeniu.",
            "Jeśli jest konto z tym adresem, wysłaliśmy na niego link do ustawienia nowego hasła.",
            "Witaj, ala!", "\"Konto gracza\"", "Konto i jego dane zostały usunięte.");
        // Waiting for the delete's 200 means the log already holds every earlier action before it
        // is checked.
        string log = server.WaitOutput("akcja=usun -> 200");
        // There are two confirmation mails: one from the sign-up and one from the resend.
        Assert.Equal(2, Regex.Matches(log, @"\[potwierdzenie\] ala@example.com").Count);
        Assert.Contains("[przypomnienie] link do nowego hasła dla ala@example.com", log);
    }

    [Fact]
    public void TheSessionCookieIsKeptOnRestartAndClearedByLogOutOrByAServerThatDoesNotKnowIt()
    {
        using var server = new AccountServer();
        string prefs = Prefs();
        try
        {
            // The first run signs up, and the session cookie lands in the shared prefs file.
            Play(prefs, server.UrlMap, new[] { "click \"Konto\"", "wait 0.3" }.Concat(Register("ola")).ToArray());
            Assert.Matches("\"konto-ciastko\": \"[0-9a-f]{64}\"", File.ReadAllText(prefs));
            // A second run on the same file shows the nick's button instead of "Konto", so the
            // session outlived the restart. Logging out then empties the cookie.
            string o = Play(prefs, server.UrlMap, "screen", "click \"ola\"", "wait 1", "screen", "click \"Wyloguj\"", "wait 1");
            InOrder(o, "button \"ola\"", "Zalogowano jako ola");
            Assert.Contains("\"konto-ciastko\": \"\"", File.ReadAllText(prefs));
            // A token the server has no session for (here: never issued) is answered with an empty cookie.
            File.WriteAllText(prefs, "{\"konto-ciastko\":\"" + new string('a', 64) + "\"}");
            // A run that only prints the screen is enough: the check happens at start and brings
            // the "Konto" button back.
            o = Play(prefs, server.UrlMap, "screen");
            Assert.Contains("button \"Konto\"", o);
            Assert.Contains("\"konto-ciastko\": \"\"", File.ReadAllText(prefs));
        }
        finally { File.Delete(prefs); }
    }

    [Fact]
    public void ATrainingPlayedSignedOutIsOnTheDeviceTileAndReachesTheAccountAtSignUp()
    {
        using var server = new AccountServer();
        string prefs = Prefs();
        try
        {
            // The training is played with no account, then the account screen is opened and shows
            // the device's stats.
            string o = Play(prefs, server.UrlMap, Training.Concat(new[] { "click \"Konto\"", "wait 0.3", "screen" }).ToArray());
            Assert.Contains("Statystyki na tym urządzeniu", o);
            Assert.Equal("1", Tile(o, "Treningi"));
            // The record is kept as printed, whatever its value, to compare after sign-up.
            string record = Tile(o, "Rekord treningu");
            Assert.Contains("konto-statystyki", File.ReadAllText(prefs));
            // A second run signs up from the same prefs file. The device stats are sent as a
            // "wynik" action and then shown on the account's tile.
            o = Play(prefs, server.UrlMap, new[] { "click \"Konto\"", "wait 0.3" }.Concat(Register("ela")).ToArray());
            InOrder(o, "Zalogowano jako ela", "\"Statystyki\"");
            Assert.Equal("1", Tile(o, "Treningi"));
            Assert.Equal(record, Tile(o, "Rekord treningu"));
            Assert.Contains("akcja=wynik -> 200", server.WaitOutput("akcja=wynik"));
            // Once the stats are sent, their key is removed from the prefs file.
            Assert.DoesNotContain("konto-statystyki", File.ReadAllText(prefs));
        }
        finally { File.Delete(prefs); }
    }

    [Fact]
    public void AResultThatFailsToSendIsQueuedAndSentAtTheNextSignIn()
    {
        string prefs = Prefs();
        // There is no using here, because the task below disposes the server mid-test. The finally
        // covers runs where the task never got that far.
        var down = new AccountServer();
        try
        {
            // The server goes away right after the sign-up; the training's result then cannot be sent.
            var outage = Task.Run(() => { down.WaitOutput("akcja=rejestracja -> 200"); down.Dispose(); });
            // After sign-up, "Wróć" returns to the menu, and the training runs while the server is
            // already gone.
            Play(prefs, down.UrlMap, new[] { "click \"Konto\"", "wait 0.3" }.Concat(Register("iza")).Concat(new[] { "click \"Wróć\"" }).Concat(Training).ToArray());
            // Waiting here rethrows the task's timeout if the sign-up never reached the server's
            // log.
            outage.Wait();
            // The queued entry must hold "treningi", then any three characters, then 1.
            Assert.Matches("\"konto-kolejka\": \".*treningi.{3}1", File.ReadAllText(prefs));
            // A server again (a new one: its accounts live in memory): the stale session is dropped, the sign-up sends the queue.
            using var up = new AccountServer();
            // The same nick can sign up again, because the new server starts with no accounts and
            // does not know the old cookie.
            string o = Play(prefs, up.UrlMap, new[] { "click \"Konto\"", "wait 0.3" }.Concat(Register("iza")).ToArray());
            Assert.Equal("1", Tile(o, "Treningi"));
            Assert.Contains("akcja=wynik -> 200", up.WaitOutput("akcja=wynik"));
            Assert.DoesNotContain("konto-kolejka", File.ReadAllText(prefs));
        }
        finally { down.Dispose(); File.Delete(prefs); }
    }

    [Fact]
    public void FriendsSearchInviteAcceptRefuseAndRemoveWithThePendingCountAndPresence()
    {
        using var server = new AccountServer();
        // These are three confirmed accounts. ela invites ala through the API, so ala's run starts
        // with one pending invite, shown as "Znajomi (1)".
        string ala = Account(server, "ala"), ola = Account(server, "ola"), ela = Account(server, "ela");
        Api(server, "zapros", "{\"nick\":\"ala\"}", ela);
        string prefs = Prefs(server.Prefs(ala));
        try
        {
            using var friend = new PlayerProcess(server.Prefs(ola), server.UrlMap);   // paced, so it stays online
            // ala types "ola" into the search field, invites her, and refuses ela's invite.
            string o = Play(prefs, server.UrlMap, "wait 1", "screen", "click \"Znajomi (1)\"", "wait 1", "click 400 143", "type ola",
                "click \"Szukaj gracza\"", "wait 1", "screen", "click \"Zaproś do znajomych\"", "wait 1", "screen", "click \"Odrzuć\"", "wait 1", "screen");
            InOrder(o, "button \"Znajomi (1)\"", "label \"ola\"", "wynik wyszukiwania", "label \"ela\"", "zaprasza Cię",
                "Wysłaliśmy zaproszenie do ola.", "zaproszenie wysłane", "Odrzucono zaproszenie od ela.");
            // ola's running player accepts the invite. Waiting for its message makes sure the
            // friendship exists before ala's second run.
            friend.Click("Znajomi (1)");
            friend.Click("Przyjmij");
            friend.WaitScreen("ala jest teraz Twoim znajomym.");
            // In ala's second run, ola shows as online. "Usuń" turns into a confirmation button,
            // which removes her.
            o = Play(prefs, server.UrlMap, "click \"Znajomi\"", "wait 1", "screen", "click \"Usuń\"", "wait 0.2", "screen",
                "click \"Na pewno usunąć?\"", "wait 1", "screen");
            InOrder(o, "label \"ola\"", "w grze teraz · bilans 0:0", "button \"Zagraj\"", "button \"Na pewno usunąć?\"",
                "Usunięto ola ze znajomych.", "Nie masz jeszcze znajomych.");
        }
        finally { File.Delete(prefs); }
    }

    [Fact]
    public void RankingShowsBothListsInBothOrdersWithTheOwnRow()
    {
        using var server = new AccountServer();
        // Stats are ala 2 matches and 1 win, ola 3 and 0, ela 1 and 1.
        string ala = Account(server, "ala", 2, 1), ola = Account(server, "ola", 3, 0);
        Account(server, "ela", 1, 1);
        // ala and ola become friends, so the friends list holds just those two.
        Api(server, "zapros", "{\"nick\":\"ola\"}", ala);
        Api(server, "przyjmij", "{\"nick\":\"ala\"}", ola);
        // The four views are: everyone by matches, everyone by wins, friends (still by wins), and
        // friends by matches.
        string o = PlayFrom(server.Prefs(ala), server.UrlMap, "click \"Ranking\"", "wait 1", "screen", "click \"Wygrane\"", "wait 1", "screen",
            "click \"Znajomi\"", "wait 1", "screen", "click \"Mecze\"", "wait 1", "screen");
        // One printed screen per view; its rows' nicks in order.
        var views = o.Split("[ekran] label \"Ranking graczy\"").Skip(1)
            .Select(v => string.Join(",", Regex.Matches(v, "label \"\\d+\\.\" [^\n]*\n\\[ekran\\] label \"([^\"]+)\"").Select(m => m.Groups[1].Value))).ToArray();
        // By matches 3, 2, 1 gives ola, ala, ela. By wins, ala and ela tie at 1, with ala expected
        // first, and ola has 0. Friends by wins give ala, ola, and by matches ola, ala. The
        // player's own row carries " · Ty".
        Assert.Equal(new[] { "ola,ala · Ty,ela", "ala · Ty,ela,ola", "ala · Ty,ola", "ola,ala · Ty" }, views);
        Assert.Contains("label \"Bilans\"", o);
        Assert.Contains("label \"Graczy w rankingu: 3\"", o);
    }

    [Fact]
    public void SettingsChangedInTheGameReachTheAccountAndComeBackOnAnotherPlayersLogIn()
    {
        using var server = new AccountServer();
        string ala = Account(server, "ala");
        // ala changes two settings. The 3 s wait after "Wróć" gives the game time to send them to
        // the account.
        PlayFrom(server.Prefs(ala), server.UrlMap, "click \"Ustawienia\"", "click \"Set do 25 punktów\"", "click \"Poziom trudności: Średni\"",
            "click \"Wróć\"", "wait 3");
        // The second run uses a fresh prefs file, so it first shows the device's own settings,
        // then logs in as ala and reopens them.
        string o = Play(null, server.UrlMap, new[] { "click \"Ustawienia\"", "screen", "click \"Wróć\"", "click \"Konto\"", "wait 0.3" }
            .Concat(LogIn("ala")).Concat(new[] { "click \"Wróć\"", "click \"Ustawienia\"", "screen" }).ToArray());
        // Before login the labels are the ones the first run clicked away from. After login the
        // account's values, 15 points and Trudny, come back.
        InOrder(o, "Set do 25 punktów", "Poziom trudności: Średni", "Zalogowano jako ala", "Set do 15 punktów", "Poziom trudności: Trudny");
    }

    [Fact]
    public void TheLicenceStandInBlocksAsksAgainOpensTheUpdateAndTheBlockOutlivesARestart()
    {
        using var server = new AccountServer();
        string prefs = Prefs();
        try
        {
            string map = server.UrlMap + ";" + server.UrlMap.Replace("konto.php", "instalacje.php");
            // The game is blocked at start. It rechecks, opens the update page, closes it with
            // Escape, and then tries to start a match.
            string o = Play(prefs, map, "screen", "click \"Sprawdź ponownie\"", "wait 1", "click \"Pobierz nową wersję\"",
                "key press Escape", "click \"Mecz towarzyski\"", "screen");
            InOrder(o, "Ta kopia gry jest wyłączona", "Ta instalacja nie ma ważnej licencji.", "Sprawdź ponownie",
                "[Application.OpenURL] https://www.studio-gier.example/gry/siatkowka-3d-unity/", "Ta kopia gry jest wyłączona");
            Assert.DoesNotContain("\"Mecz towarzyski\"", o);
            // Two start requests are expected: one at launch and one from "Sprawdź ponownie".
            Assert.Equal(2, Regex.Matches(server.WaitOutput("instalacje.php"), @"instalacje\.php\?akcja=start -> 200").Count);
            // Restarted with no licence server: the saved block stays.
            Assert.Contains("Ta kopia gry jest wyłączona", Play(prefs, null, "screen"));
        }
        finally { File.Delete(prefs); }
    }

    [Theory]
    [InlineData(-1, true)]    // never answered
    [InlineData(6, true)]
    [InlineData(8, false)]
    public void WithNoLicenceServerPlayIsAllowedUntilTheOfflineGraceRunsOut(int daysSinceAnswer, bool allowed)
    {
        // This is the last answer's time in Unix seconds, set the given number of days back; 6
        // days gives now minus 518400.
        long ok = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - daysSinceAnswer * 86400L;
        // -1 leaves the prefs empty, as if the server never answered. Otherwise the grace is 7
        // days: 6 is within it and is allowed, 8 is past it and is blocked. No urlMap is given, so
        // the server stays unreachable.
        string o = PlayFrom(daysSinceAnswer < 0 ? "{}" : "{\"instalacja-ok\":\"" + ok + "\",\"instalacja-offline-dni\":7}", null, "screen");
        // Exactly one of the match button and the internet message must show.
        Assert.Equal(allowed, o.Contains("button \"Mecz towarzyski\""));
        Assert.Equal(!allowed, o.Contains("Potrzebne połączenie z internetem"));
    }
}
