// Stand-in for the game's two servers (api/konto.php and api/instalacje.php, not reachable here): a small HTTP
// server on 127.0.0.1 that keeps accounts, stats, settings, friends, ranking and match rooms in memory.
// The licence part (instalacje.php) always refuses: {ok:true, dozwolone:false, komunikat}.
// Start: dotnet run --project stubs/KontoSerwer -- --port 8765   (or env KONTO_PORT; default 8765)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

int port = int.TryParse(Environment.GetEnvironmentVariable("KONTO_PORT"), out var ep) ? ep : 8765;
for (int i = 0; i + 1 < args.Length; i++) if (args[i] == "--port") port = int.Parse(args[i + 1]);

var konta = new Konta { Adres = $"http://127.0.0.1:{port}/" };
var listener = new HttpListener();
listener.Prefixes.Add(konta.Adres);
listener.Start();
Console.WriteLine("KontoSerwer: " + konta.Adres + " (konto.php, instalacje.php)");

while (true) {
    var c = listener.GetContext();
    try {
        var rq = c.Request;
        string tekst = new StreamReader(rq.InputStream, Encoding.UTF8).ReadToEnd();
        JsonObject body = null;
        try { body = tekst.Length > 0 ? JsonNode.Parse(tekst) as JsonObject : null; } catch { }
        body ??= new JsonObject();
        string akcja = rq.QueryString["akcja"] ?? "";
        Odp odp;
        if (rq.Url.AbsolutePath.EndsWith("/instalacje.php"))
            odp = new Odp(200, new JsonObject { ["ok"] = true, ["dozwolone"] = false, ["komunikat"] = "Ta instalacja nie ma ważnej licencji." });
        else if (rq.Url.AbsolutePath.EndsWith("/konto.php")) {
            var m = Regex.Match(rq.Headers["Cookie"] ?? "", "siatkowka_konto=([^;]*)");
            odp = konta.Akcja(akcja, body, m.Success ? m.Groups[1].Value : null, rq.QueryString["kod"]);
        } else odp = new Odp(404, Konta.Blad("Nie ma takiej strony."));
        if (akcja != "obecnosc" && akcja != "mecz-stan") Console.WriteLine($"{rq.HttpMethod} {rq.Url.PathAndQuery} -> {odp.Kod}");

        var rs = c.Response;
        rs.StatusCode = odp.Kod;
        rs.ContentType = "application/json; charset=utf-8";
        if (odp.Ciastko != null)
            rs.AppendHeader("Set-Cookie", "siatkowka_konto=" + odp.Ciastko + "; Path=/; HttpOnly; SameSite=Lax; Max-Age=" + (odp.Ciastko == "" ? "0" : "31536000"));
        var bajty = Encoding.UTF8.GetBytes(odp.Tresc.ToJsonString(new System.Text.Json.JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        rs.ContentLength64 = bajty.Length;
        rs.OutputStream.Write(bajty, 0, bajty.Length);
        rs.Close();
    } catch (Exception e) { Console.WriteLine(e); try { c.Response.Abort(); } catch { } }
}

// Ciastko: null = no Set-Cookie, "" = clear it, else the new 64-hex session token.
record Odp(int Kod, JsonObject Tresc, string Ciastko = null);

class Gracz {
    public string Nick, Email, Haslo, Kod;
    public bool Potwierdzony, Ranking = true;
    public Dictionary<string, double> Staty = Konta.POLA.ToDictionary(k => k, k => 0.0);
    public JsonObject Ustawienia;
    public DateTime? Ostatnio;
    public bool Online => Ostatnio != null && DateTime.UtcNow - Ostatnio.Value < TimeSpan.FromSeconds(15);
}

class Pokoj {
    public int Id;
    public Gracz Od, Do;
    public string Oferta, Odpowiedz, Status = "zaproszenie";
    public DateTime Wygasa;
}

class Konta {
    public static readonly string[] POLA = { "mecze", "wygrane", "sety_w", "sety_p", "pkt_z", "pkt_s", "asy", "bloki", "ataki", "treningi", "rekord_treningu" };
    const int CZAS = 60; // seconds a match invite waits

    public string Adres;
    readonly List<Gracz> gracze = new();
    readonly Dictionary<string, Gracz> sesje = new();
    readonly List<(Gracz Od, Gracz Do, DateTime Kiedy)> zaproszenia = new();
    readonly List<(Gracz A, Gracz B)> znajomi = new();
    readonly Dictionary<int, Pokoj> pokoje = new();
    readonly Dictionary<(int, int), (Gracz W, Gracz P)> wyniki = new(); // (room, nr) -> winner, loser
    int nastepnyPokoj = 1;

    public static JsonObject Blad(string t) => new JsonObject { ["ok"] = false, ["blad"] = t };
    static JsonObject Ok() => new JsonObject { ["ok"] = true };
    static Odp B(int kod, string t) => new Odp(kod, Blad(t));
    static string Str(JsonObject o, string k) { try { return o[k]?.GetValue<string>(); } catch { return o[k]?.ToString(); } }
    static double Num(JsonObject o, string k) { try { return o?[k]?.GetValue<double>() ?? 0; } catch { return double.TryParse(o?[k]?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0; } }
    static bool Bool(JsonObject o, string k) { try { return o[k]?.GetValue<bool>() ?? false; } catch { return false; } }
    static string Hex(int n) => Convert.ToHexString(RandomNumberGenerator.GetBytes(n)).ToLowerInvariant();
    static string Iso(DateTime? t) => t?.ToString("yyyy-MM-ddTHH:mm:ssZ");
    Gracz Znajdz(string nick) => gracze.FirstOrDefault(g => string.Equals(g.Nick, nick?.Trim(), StringComparison.OrdinalIgnoreCase));
    bool Znajomi(Gracz a, Gracz b) => znajomi.Any(z => (z.A == a && z.B == b) || (z.A == b && z.B == a));
    IEnumerable<Gracz> ZnajomiZ(Gracz g) => znajomi.Where(z => z.A == g || z.B == g).Select(z => z.A == g ? z.B : z.A);
    JsonArray Bilans(Gracz ja, Gracz on) => new JsonArray(wyniki.Values.Count(w => w.W == ja && w.P == on), wyniki.Values.Count(w => w.W == on && w.P == ja));

    public Odp Akcja(string akcja, JsonObject b, string token, string kod) {
        Gracz me = token != null && sesje.TryGetValue(token, out var s) ? s : null;
        switch (akcja) {
            case "rejestracja": return Rejestracja(b);
            case "logowanie": {
                string login = Str(b, "login")?.Trim() ?? "";
                var g = gracze.FirstOrDefault(x => string.Equals(x.Nick, login, StringComparison.OrdinalIgnoreCase) || string.Equals(x.Email, login, StringComparison.OrdinalIgnoreCase));
                if (g == null || g.Haslo != Str(b, "haslo")) return B(401, "Nieprawidłowy login lub hasło.");
                return Zaloguj(g);
            }
            case "przypomnij": {
                var g = gracze.FirstOrDefault(x => string.Equals(x.Email, Str(b, "email")?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (g != null) Console.WriteLine("[przypomnienie] link do nowego hasła dla " + g.Email + " (stand-in: bez poczty)");
                var o = Ok(); o["info"] = "Jeśli jest konto z tym adresem, wysłaliśmy na niego link do ustawienia nowego hasła."; return new Odp(200, o);
            }
            case "potwierdz": {
                var g = kod == null ? null : gracze.FirstOrDefault(x => x.Kod == kod);
                if (g == null) return B(404, "Ten link jest już nieaktualny.");
                g.Potwierdzony = true; g.Kod = null;
                var o = Ok(); o["info"] = "Adres e-mail potwierdzony. Możesz wrócić do gry."; return new Odp(200, o);
            }
        }
        // A cookie that names no session (logged out, deleted, server restarted) is cleared.
        if (me == null) return new Odp(401, Blad("Zaloguj się ponownie."), token != null ? "" : null);
        return Zalogowany(akcja, b, me, token);
    }

    Odp Rejestracja(JsonObject b) {
        string nick = Str(b, "nick")?.Trim() ?? "", email = Str(b, "email")?.Trim() ?? "", haslo = Str(b, "haslo") ?? "";
        if (!Regex.IsMatch(nick, @"^[\p{L}\p{N}_.\-]{3,20}$")) return B(400, "Nick musi mieć 3–20 znaków: litery, cyfry, _ . -");
        if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return B(400, "Podaj prawidłowy adres e-mail.");
        if (haslo.Length < 8) return B(400, "Hasło musi mieć co najmniej 8 znaków.");
        if (!Bool(b, "zgoda")) return B(400, "Zaakceptuj politykę prywatności.");
        if (Znajdz(nick) != null) return B(409, "Ten nick jest już zajęty.");
        if (gracze.Any(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase))) return B(409, "Na ten adres jest już założone konto.");
        var g = new Gracz { Nick = nick, Email = email, Haslo = haslo, Kod = Hex(16) };
        gracze.Add(g);
        Link(g);
        return Zaloguj(g);
    }

    // Stand-in for the confirmation e-mail: the link is printed on stdout.
    void Link(Gracz g) => Console.WriteLine("[potwierdzenie] " + g.Email + ": " + Adres + "konto.php?akcja=potwierdz&kod=" + g.Kod);

    Odp Zaloguj(Gracz g) {
        string t = Hex(32);
        sesje[t] = g;
        return new Odp(200, Ja(g), t);
    }

    JsonObject Ja(Gracz g) {
        var o = Ok();
        o["gracz"] = new JsonObject { ["nick"] = g.Nick, ["email"] = g.Email, ["potwierdzony"] = g.Potwierdzony, ["ranking"] = g.Ranking };
        var stan = new JsonObject { ["statystyki"] = Staty(g) };
        if (g.Ustawienia != null) stan["ustawienia"] = g.Ustawienia.DeepClone();
        o["stan"] = stan;
        return o;
    }

    static JsonObject Staty(Gracz g) { var o = new JsonObject(); foreach (var k in POLA) o[k] = g.Staty[k]; return o; }

    Odp Zalogowany(string akcja, JsonObject b, Gracz me, string token) {
        var now = DateTime.UtcNow;
        var o = Ok();
        switch (akcja) {
            case "ja": return new Odp(200, Ja(me));
            case "wyloguj": sesje.Remove(token); return new Odp(200, o, "");
            case "potwierdz-ponownie":
                if (me.Potwierdzony) { o["info"] = "Adres e-mail jest już potwierdzony."; return new Odp(200, o); }
                me.Kod ??= Hex(16);
                Link(me);
                o["info"] = "Wysłaliśmy link ponownie na " + me.Email + "."; return new Odp(200, o);
            case "ranking-widocznosc":
                me.Ranking = Bool(b, "widoczny");
                o["ranking"] = me.Ranking;
                o["info"] = me.Ranking ? "Jesteś widoczny w rankingu." : "Nie pokazujemy Cię w rankingu.";
                return new Odp(200, o);
            case "usun":
                if (me.Haslo != Str(b, "haslo")) return B(403, "Nieprawidłowe hasło.");
                gracze.Remove(me);
                foreach (var k in sesje.Where(x => x.Value == me).Select(x => x.Key).ToList()) sesje.Remove(k);
                zaproszenia.RemoveAll(z => z.Od == me || z.Do == me);
                znajomi.RemoveAll(z => z.A == me || z.B == me);
                foreach (var p in pokoje.Values.Where(p => p.Od == me || p.Do == me).ToList()) pokoje.Remove(p.Id);
                foreach (var k in wyniki.Where(w => w.Value.W == me || w.Value.P == me).Select(w => w.Key).ToList()) wyniki.Remove(k);
                return new Odp(200, o, "");
            case "wynik": {
                var d = b["delta"] as JsonObject;
                if (d == null) return B(400, "Brak wyniku do zapisania.");
                foreach (var k in POLA) me.Staty[k] = k == "rekord_treningu" ? Math.Max(me.Staty[k], Num(d, k)) : me.Staty[k] + Num(d, k);
                o["statystyki"] = Staty(me); return new Odp(200, o);
            }
            case "ustawienia":
                if (b["ustawienia"] is not JsonObject us) return B(400, "Brak ustawień.");
                me.Ustawienia = (JsonObject)us.DeepClone();
                return new Odp(200, o);
            case "obecnosc": {
                me.Ostatnio = now;
                o["zaproszenia"] = zaproszenia.Count(z => z.Do == me);
                var p = pokoje.Values.Where(x => x.Do == me && Stan(x) == "zaproszenie").OrderByDescending(x => x.Id).FirstOrDefault();
                o["mecz"] = p == null ? null : new JsonObject { ["id"] = p.Id, ["od"] = p.Od.Nick, ["zostalo"] = Math.Ceiling((p.Wygasa - now).TotalSeconds) };
                return new Odp(200, o);
            }
            case "znajomi":
                o["znajomi"] = new JsonArray(ZnajomiZ(me).Select(f => (JsonNode)new JsonObject {
                    ["nick"] = f.Nick, ["online"] = f.Online, ["ostatnio"] = Iso(f.Ostatnio), ["bilans"] = Bilans(me, f) }).ToArray());
                o["otrzymane"] = new JsonArray(zaproszenia.Where(z => z.Do == me).Select(z => (JsonNode)new JsonObject { ["nick"] = z.Od.Nick, ["kiedy"] = Iso(z.Kiedy) }).ToArray());
                o["wyslane"] = new JsonArray(zaproszenia.Where(z => z.Od == me).Select(z => (JsonNode)new JsonObject { ["nick"] = z.Do.Nick, ["kiedy"] = Iso(z.Kiedy) }).ToArray());
                return new Odp(200, o);
            case "szukaj": {
                string q = Str(b, "q")?.Trim() ?? "";
                if (q.Length < 3) return B(400, "Wpisz co najmniej 3 pierwsze znaki nicku.");
                o["wyniki"] = new JsonArray(gracze.Where(g => g != me && g.Nick.StartsWith(q, StringComparison.OrdinalIgnoreCase)).Take(20)
                    .Select(g => (JsonNode)new JsonObject { ["nick"] = g.Nick, ["relacja"] = Znajomi(me, g) ? "znajomi"
                        : zaproszenia.Any(z => z.Od == me && z.Do == g) ? "wyslane" : zaproszenia.Any(z => z.Od == g && z.Do == me) ? "otrzymane" : "brak" }).ToArray());
                return new Odp(200, o);
            }
            case "zapros": {
                var g = Znajdz(Str(b, "nick"));
                if (!me.Potwierdzony) return B(403, "Potwierdź adres e-mail (link z wiadomości), aby zapraszać znajomych.");
                if (g == null || g == me) return B(404, "Nie ma takiego gracza.");
                if (Znajomi(me, g)) return B(409, "Ty i " + g.Nick + " już jesteście znajomymi.");
                if (zaproszenia.Any(z => z.Od == me && z.Do == g)) return B(409, "Zaproszenie do " + g.Nick + " już czeka na odpowiedź.");
                if (zaproszenia.RemoveAll(z => z.Od == g && z.Do == me) > 0) { znajomi.Add((me, g)); o["info"] = g.Nick + " jest teraz Twoim znajomym."; }
                else { zaproszenia.Add((me, g, now)); o["info"] = "Wysłaliśmy zaproszenie do " + g.Nick + "."; }
                return new Odp(200, o);
            }
            case "przyjmij": {
                var g = Znajdz(Str(b, "nick"));
                if (g == null || zaproszenia.RemoveAll(z => z.Od == g && z.Do == me) == 0) return B(404, "Nie ma zaproszenia od tego gracza.");
                znajomi.Add((g, me));
                o["info"] = g.Nick + " jest teraz Twoim znajomym."; return new Odp(200, o);
            }
            case "usun-znajomego": {
                var g = Znajdz(Str(b, "nick"));
                if (g == null) return B(404, "Nie ma takiego gracza.");
                if (znajomi.RemoveAll(z => (z.A == me && z.B == g) || (z.A == g && z.B == me)) > 0) o["info"] = "Usunięto " + g.Nick + " ze znajomych.";
                else if (zaproszenia.RemoveAll(z => z.Od == me && z.Do == g) > 0) o["info"] = "Cofnięto zaproszenie do " + g.Nick + ".";
                else if (zaproszenia.RemoveAll(z => z.Od == g && z.Do == me) > 0) o["info"] = "Odrzucono zaproszenie od " + g.Nick + ".";
                else return B(404, g.Nick + " nie jest Twoim znajomym.");
                return new Odp(200, o);
            }
            case "ranking": return new Odp(200, Ranking(me, Str(b, "lista") == "znajomi" ? "znajomi" : "wszyscy", Str(b, "wg")));
            case "mecz-zapros": {
                var g = Znajdz(Str(b, "nick"));
                if (g == null || !Znajomi(me, g)) return B(403, "Do gry możesz zaprosić tylko znajomego.");
                if (string.IsNullOrEmpty(Str(b, "oferta"))) return B(400, "Brak oferty połączenia.");
                var p = new Pokoj { Id = nastepnyPokoj++, Od = me, Do = g, Oferta = Str(b, "oferta"), Wygasa = now.AddSeconds(CZAS) };
                pokoje[p.Id] = p;
                o["id"] = p.Id; o["czas"] = CZAS; return new Odp(200, o);
            }
        }
        if (!akcja.StartsWith("mecz-")) return B(400, "Nieznana akcja.");
        // mecz-stan, mecz-odpowiedz, mecz-koniec, mecz-wynik: only the room's two players
        if (!pokoje.TryGetValue((int)Num(b, "id"), out var pk) || (pk.Od != me && pk.Do != me)) return B(404, "Nie ma takiego zaproszenia.");
        switch (akcja) {
            case "mecz-stan":
                o["status"] = Stan(pk);
                if (pk.Status == "zaproszenie") o["oferta"] = pk.Oferta;
                if (pk.Status == "przyjete") o["odpowiedz"] = pk.Odpowiedz;
                return new Odp(200, o);
            case "mecz-odpowiedz":
                if (pk.Do != me) return B(403, "To zaproszenie nie jest do Ciebie.");
                if (Stan(pk) != "zaproszenie") return B(409, "Zaproszenie jest już nieaktualne.");
                if (!Bool(b, "przyjmij")) { pk.Status = "odrzucone"; return new Odp(200, o); }
                if (string.IsNullOrEmpty(Str(b, "odpowiedz"))) return B(400, "Brak odpowiedzi połączenia.");
                pk.Odpowiedz = Str(b, "odpowiedz"); pk.Status = "przyjete";
                return new Odp(200, o);
            case "mecz-koniec": {
                string w = Str(b, "wynik") ?? "";
                if (w == "polaczone") Console.WriteLine($"[mecz {pk.Id}] połączono: {Str(b, "polaczenie")}, ping {Num(b, "ping")} ms");
                else if (Stan(pk) == "zaproszenie" || pk.Status == "przyjete") pk.Status = w;
                return new Odp(200, o);
            }
            case "mecz-wynik": {
                var key = (pk.Id, (int)Num(b, "nr"));
                var inny = pk.Od == me ? pk.Do : pk.Od;
                // Both players report the same match; the first report counts. A forfeit loses.
                if (!wyniki.ContainsKey(key)) wyniki[key] = !Bool(b, "poddanie") && Bool(b, "wygrana") ? (me, inny) : (inny, me);
                return new Odp(200, o);
            }
        }
        return B(400, "Nieznana akcja.");
    }

    // An invite left unanswered for CZAS seconds expires.
    static string Stan(Pokoj p) {
        if (p.Status == "zaproszenie" && DateTime.UtcNow >= p.Wygasa) p.Status = "wygaslo";
        return p.Status;
    }

    JsonObject Ranking(Gracz me, string lista, string wg) {
        var pula = (lista == "znajomi" ? ZnajomiZ(me).Append(me) : gracze).Where(g => g.Potwierdzony && g.Ranking && g.Staty["mecze"] > 0);
        int ZnW(Gracz g) => wyniki.Values.Count(w => w.W == g);
        int ZnP(Gracz g) => wyniki.Values.Count(w => w.P == g);
        var lst = (wg == "wygrane" ? pula.OrderByDescending(g => g.Staty["wygrane"]).ThenByDescending(g => g.Staty["mecze"])
                 : wg == "znajomi" ? pula.OrderByDescending(ZnW).ThenBy(ZnP)
                 : pula.OrderByDescending(g => g.Staty["mecze"]).ThenByDescending(g => g.Staty["wygrane"])).ThenBy(g => g.Nick).ToList();
        JsonObject Wiersz(Gracz g, int i) {
            var w = new JsonObject { ["miejsce"] = i + 1, ["nick"] = g.Nick, ["mecze"] = g.Staty["mecze"], ["wygrane"] = g.Staty["wygrane"],
                ["zn_w"] = ZnW(g), ["zn_p"] = ZnP(g), ["ja"] = g == me };
            if (g != me && Znajomi(me, g)) w["bilans"] = Bilans(me, g);
            return w;
        }
        var o = Ok();
        o["potwierdzony"] = me.Potwierdzony;
        o["ukryty"] = !me.Ranking;
        o["lista"] = lista;
        o["wg"] = wg;
        int moj = lst.IndexOf(me);
        o["ja"] = moj < 0 ? null : Wiersz(me, moj);
        o["wiersze"] = new JsonArray(lst.Take(50).Select((g, i) => (JsonNode)Wiersz(g, i)).ToArray());
        o["graczy"] = lst.Count;
        return o;
    }
}
