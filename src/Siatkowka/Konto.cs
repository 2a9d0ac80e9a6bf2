using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Siatkowka {

/* Konto gracza na serwerze.

   Serwerowa strona to api/konto.php. Ciastko z tokenem leci przez Set-Cookie / Cookie nagłówki
   po stronie klienta – żaden plik cookie.txt nie jest potrzebny.

   Gracz jeszcze się nie zalogował, ale już trochę pograł? Statystyki lecą do PlayerPrefs i są
   wysyłane natychmiast po zalogowaniu – tak samo ustawienia, które zawsze mieszka też na serwerze.
   Dzięki temu granie i logowanie nie są od siebie uzależnione. */
public class Konto {
    /// <summary>
    /// Every account call builds its address from this constant plus "?akcja=" and the action name.
    /// </summary>
    public const string API = "https://www.studio-gier.example/gry/siatkowka-3d/api/konto.php";

    // Dokąd w stopce prowadzi „Polityka prywatności".
    public const string PRIVACY = "https://www.studio-gier.example/privacy.html";

    // token zostaje na urządzeniu, dzięki czemu nie trzeba logować się po każdym uruchomieniu
    const string K_CIASTKO = "konto-ciastko";
    // statystyki nagrane, kiedy jeszcze nie ma konta – dosyłane razem z pierwszym zalogowaniem
    const string K_STATY = "konto-statystyki";
    // statystyki nagrane na koncie, ale nieodesłane, bo akurat nie było sieci
    const string K_KOLEJKA = "konto-kolejka";

    readonly MonoBehaviour host;
    readonly string kanal;

    public Konto(MonoBehaviour host, bool phone) {
        this.host = host;
        kanal = phone ? "telefon" : "komputer";
        token = PlayerPrefs.GetString(K_CIASTKO, "");
    }

    public Func<Dictionary<string, object>> getSettings;
    public Action<Dictionary<string, object>> applySettings;
    public Action onChange;

    public Dictionary<string, object> gracz; // null = niezalogowany
    public Dictionary<string, object> staty;

    // dwa ekrany (komputer i telefon) korzystają z jednego konta, ale każdy ma osobny napis stanu
    public bool busy;
    public bool ready;
    public string msg;
    public bool msgErr;

    // false, gdy serwer kont jest nieosiągalny – gra dalej działa na tym urządzeniu
    public bool online = true;

    string token;
    float pushAt = -1f;

    public string Nick => Json.Str(gracz, "nick");
    public string Label => gracz == null ? "Zaloguj się" : "Konto · " + Nick;

    // ---- komunikacja -------------------------------------------------------

    public void Api(string akcja, object body, Action<Dictionary<string, object>> done = null) {
        host.StartCoroutine(ApiCo(akcja, body, done));
    }

    /// <summary>
    /// Only a response that parses to a JSON object counts as reaching the server. A protocol error
    /// (non-2xx status) is still read, because its body can carry the server's "blad" message.
    /// </summary>
    IEnumerator ApiCo(string akcja, object body, Action<Dictionary<string, object>> done) {
        string url = API + "?akcja=" + akcja;
        UnityWebRequest req;
        if (body == null) {
            req = UnityWebRequest.Get(url);
        } else {
            req = new UnityWebRequest(url, "POST");
            req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(Json.Write(body)));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("X-Siatkowka", "1");
        }
        // ciastka rozpozna przeglądarka; w grze dokładamy je ręcznie
        if (!string.IsNullOrEmpty(token)) req.SetRequestHeader("Cookie", "siatkowka_konto=" + token);
        req.timeout = 15;

        yield return req.SendWebRequest();

        Dictionary<string, object> resp = null;
        if (req.result == UnityWebRequest.Result.Success || req.result == UnityWebRequest.Result.ProtocolError) {
            // The cookie is read even on an error status, so a reply that clears or replaces the
            // token is applied either way.
            ReadCookie(req.GetResponseHeader("Set-Cookie"));
            try { resp = Json.Parse(req.downloadHandler.text) as Dictionary<string, object>; }
            catch { resp = null; }
        }
        // A transport failure or an unreadable body sets online to false and returns a synthetic
        // {ok:false, blad} reply. Callers therefore always get a dictionary, never null.
        if (resp == null) {
            online = false;
            resp = new Dictionary<string, object> { ["ok"] = false, ["blad"] = "Brak połączenia z serwerem kont. Gra działa dalej – zapis na tym urządzeniu." };
        } else online = true;

        req.Dispose();
        done?.Invoke(resp);
    }

    void ReadCookie(string h) {
        if (string.IsNullOrEmpty(h)) return;
        var m = System.Text.RegularExpressions.Regex.Match(h, "siatkowka_konto=([^;]*)");
        if (!m.Success) return;
        var t = m.Groups[1].Value;
        // Only a 64-character lowercase hex value is kept. Anything else, including an empty value
        // sent on logout, stores "" and so ends the saved session.
        token = System.Text.RegularExpressions.Regex.IsMatch(t, "^[a-f0-9]{64}$") ? t : "";
        PlayerPrefs.SetString(K_CIASTKO, token);
        PlayerPrefs.Save();
    }

    static bool Ok(Dictionary<string, object> d) => Json.Bool(d, "ok");

    // ---- sprawdzenie ciastka przy uruchomieniu -----------------------------

    public void Init() {
        if (string.IsNullOrEmpty(token)) { ready = true; return; }
        Api("ja", null, d => {
            if (Ok(d) && Json.Obj(d, "gracz") != null) Zalogowano(d, false);
            ready = true;
            onChange?.Invoke();
        });
    }

    // ---- statystyki nagrane bez konta (kolejka) ----------------------------

    static Dictionary<string, object> Read(string k) {
        string t = PlayerPrefs.GetString(k, "");
        return string.IsNullOrEmpty(t) ? null : Json.Parse(t) as Dictionary<string, object>;
    }
    static void Save(string k, Dictionary<string, object> v) {
        if (v == null) PlayerPrefs.DeleteKey(k); else PlayerPrefs.SetString(k, Json.Write(v));
        PlayerPrefs.Save();
    }
    /// <summary>
    /// Builds a new dictionary and leaves baseS untouched. Counters are summed and the training
    /// record takes the maximum: base {mecze 2, rekord_treningu 40} plus delta {mecze 1,
    /// rekord_treningu 35} gives {mecze 3, rekord_treningu 40}.
    /// </summary>
    static Dictionary<string, object> Add(Dictionary<string, object> baseS, Dictionary<string, object> delta) {
        var acc = baseS != null ? new Dictionary<string, object>(baseS) : new Dictionary<string, object>();
        foreach (var k in SUMOWANE) acc[k] = Json.Num(acc, k, 0) + Json.Num(delta, k, 0);
        acc["rekord_treningu"] = Math.Max(Json.Num(acc, "rekord_treningu", 0), Json.Num(delta, "rekord_treningu", 0));
        return acc;
    }
    // liczniki, które przy łączeniu statystyk się sumuje (rekord treningu bierze maksimum)
    static readonly string[] SUMOWANE = { "mecze", "wygrane", "sety_w", "sety_p", "pkt_z", "pkt_s", "asy", "bloki", "ataki", "treningi" };

    /// <summary>
    /// Null, or every counter and the record at zero, means there is nothing worth sending.
    /// </summary>
    static bool Empty(Dictionary<string, object> s) {
        if (s == null) return true;
        foreach (var k in SUMOWANE) if (Json.Num(s, k, 0) != 0) return false;
        return Json.Num(s, "rekord_treningu", 0) == 0;
    }

    public Dictionary<string, object> GuestStats => Read(K_STATY);

    public void AddResult(Dictionary<string, object> delta) {
        // Without an account the result only accumulates in PlayerPrefs. Zalogowano sends it
        // later.
        if (gracz == null) { Save(K_STATY, Add(Read(K_STATY), delta)); return; }
        Api("wynik", new Dictionary<string, object> { ["delta"] = delta }, d => {
            // A failed send is queued, not lost. Zalogowano merges the queue with the guest stats
            // on the next sign-in.
            if (Ok(d)) staty = Json.Obj(d, "statystyki");
            else Save(K_KOLEJKA, Add(Read(K_KOLEJKA), delta));
        });
    }

    /// <summary>
    /// Debounce. Every change moves the deadline 1.5 s forward, so a burst of changes sends one
    /// request. Changes made while signed out are never pushed.
    /// </summary>
    public void SettingsChanged() { if (gracz != null) pushAt = Time.unscaledTime + 1.5f; }

    public void Update() {
        // A negative pushAt means nothing is pending. It is reset before the request so that
        // Update sends it only once.
        if (pushAt > 0 && Time.unscaledTime >= pushAt) {
            pushAt = -1;
            Api("ustawienia", new Dictionary<string, object> { ["ustawienia"] = getSettings() });
        }
    }

    /// <summary>
    /// Settings stored on the server overwrite the local ones. Only when the server has none are
    /// the local settings uploaded.
    /// </summary>
    void Zalogowano(Dictionary<string, object> d, bool nowe) {
        gracz = Json.Obj(d, "gracz");
        var stan = Json.Obj(d, "stan") ?? new Dictionary<string, object>();
        staty = Json.Obj(stan, "statystyki") ?? new Dictionary<string, object>();
        var us = Json.Obj(stan, "ustawienia");
        if (us != null) applySettings?.Invoke(us);
        else Api("ustawienia", new Dictionary<string, object> { ["ustawienia"] = getSettings() });

        // statystyki z czasu, gdy nie było konta – po tym jak serwer odpowie (osobne żądanie,
        // żeby blad przy wysyłaniu nie zabierał komunikatu powitalnego)
        var kolejka = Read(K_KOLEJKA);
        var zalegle = Add(Read(K_STATY), kolejka ?? new Dictionary<string, object>());
        string info = nowe ? "Witaj, " + Nick + "!" : "";
        if (!Empty(zalegle)) Api("wynik", new Dictionary<string, object> { ["delta"] = zalegle }, r => {
            if (!Ok(r)) return;
            staty = Json.Obj(r, "statystyki");
            // The local stores are cleared only after the server accepts the delta. On failure
            // they stay and are retried at the next sign-in. A result queued while this request
            // was pending was not in it, so it stays queued.
            var reszta = Read(K_KOLEJKA);
            if (reszta != null) {
                foreach (var k in SUMOWANE) reszta[k] = Json.Num(reszta, k, 0) - Json.Num(kolejka, k, 0);
                if (Json.Num(reszta, "rekord_treningu", 0) <= Json.Num(kolejka, "rekord_treningu", 0)) reszta["rekord_treningu"] = 0.0;
            }
            Save(K_STATY, null); Save(K_KOLEJKA, Empty(reszta) ? null : reszta);
            // With an empty info (session restore) Trim drops the leading space. For example, 4
            // guest matches gives "Dodaliśmy do konta mecze rozegrane na tym urządzeniu (4)."
            if (Json.Num(zalegle, "mecze", 0) > 0) Msg((info + " Dodaliśmy do konta mecze rozegrane na tym urządzeniu (" + (int)Json.Num(zalegle, "mecze", 0) + ").").Trim());
        });
        if (info != "") Msg(info);
        onChange?.Invoke();
    }

    public void Msg(string text, bool err = false) { msg = text; msgErr = err; }

    // wspólny szablon: zajętość, odpowiedź serwera, wyciągnięcie błędu, zalogowanie
    void Run(string akcja, Dictionary<string, object> body, Action<Dictionary<string, object>> ok) {
        // While a request is in flight, a second call is dropped silently and its callbacks never
        // run.
        if (busy) return;
        busy = true;
        Api(akcja, body, d => {
            busy = false;
            if (!Ok(d)) { Msg(Json.Str(d, "blad") ?? "Coś poszło nie tak.", true); return; }
            ok(d);
        });
    }

    // każde wywołanie idzie przez Run (busy) – dopóki serwer odpowiada, drugie kliknięcie
    // w „Zaloguj się" wysłałoby logowanie drugi raz
    public void Login(string login, string haslo, Action done) =>
        Run("logowanie", new Dictionary<string, object> { ["login"] = login, ["haslo"] = haslo, ["kanal"] = kanal },
            d => { Zalogowano(d, true); done(); });

    public void Register(string nick, string email, string haslo, bool zgoda, Action done) =>
        Run("rejestracja", new Dictionary<string, object> { ["nick"] = nick, ["email"] = email, ["haslo"] = haslo, ["zgoda"] = zgoda, ["kanal"] = kanal },
            d => { Zalogowano(d, true); Msg("Konto założone! Wysłaliśmy link potwierdzający na " + Json.Str(Json.Obj(d, "gracz"), "email") + " – dzięki niemu odzyskasz hasło."); done(); });

    public void Remind(string email, Action done) =>
        Run("przypomnij", new Dictionary<string, object> { ["email"] = email }, d => { Msg(Json.Str(d, "info")); done(); });

    /// <summary>
    /// Local state is cleared at once, without waiting for the server. The "wyloguj" reply is
    /// ignored.
    /// </summary>
    public void Logout() {
        Api("wyloguj", new Dictionary<string, object>(), _ => { });
        gracz = null; staty = null; token = "";
        PlayerPrefs.DeleteKey(K_CIASTKO);
        Msg("Wylogowano. Gra zapisuje teraz wszystko na tym urządzeniu.");
        onChange?.Invoke();
    }

    public void Resend() => Run("potwierdz-ponownie", new Dictionary<string, object>(),
        d => Msg(Json.Str(d, "info")));

    /// <summary>
    /// The callback writes into gracz, so this relies on being signed in.
    /// </summary>
    public void SetRanking(bool visible) => Run("ranking-widocznosc",
        new Dictionary<string, object> { ["widoczny"] = visible },
        d => { gracz["ranking"] = Json.Bool(d, "ranking"); Msg(Json.Str(d, "info")); });

    public void Delete(string haslo, Action done) => Run("usun",
        new Dictionary<string, object> { ["haslo"] = haslo },
        d => { gracz = null; staty = null; token = ""; PlayerPrefs.DeleteKey(K_CIASTKO);
               Msg("Konto i jego dane zostały usunięte."); onChange?.Invoke(); done(); });

    /// <summary>
    /// Silent background refresh. Any failure keeps the current data and shows no message.
    /// </summary>
    public void Refresh() {
        if (gracz == null) return;
        Api("ja", null, d => {
            if (!Ok(d) || Json.Obj(d, "gracz") == null) return;
            gracz = Json.Obj(d, "gracz");
            var stan = Json.Obj(d, "stan");
            staty = stan == null ? null : Json.Obj(stan, "statystyki");
        });
    }
}
}
