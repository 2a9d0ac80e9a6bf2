/*
 * Keeps a per-install permission state by posting device details to the server, first from Start
 * and then from Tick on a server-chosen interval. CheckCo sets stan, the update fields and the
 * next check time, and stores a block message, the last successful check time and the offline-day
 * limit in PlayerPrefs. A stored block message is applied before the first request, so a blocked
 * install stays blocked until the server answers with dozwolone. Check and Tick do nothing until
 * Start has given them a host to run the coroutine on.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace Siatkowka {

/* Licencja instalacji. */
public static class Licencja {
    public const string WERSJA = "1.0.1";
    public const int KOD = 2;
    public const string API = "https://www.studio-gier.example/gry/siatkowka-3d/api/instalacje.php";

    const string K_ID = "instalacja-id";
    const string K_BLOKADA = "instalacja-blokada";
    const string K_OK = "instalacja-ok";
    const string K_DNI = "instalacja-offline-dni";

    public enum Stan { Sprawdzanie, Dozwolona, Zablokowana, BrakSieci }
    public static Stan stan = Stan.Sprawdzanie;
    public static string komunikat = "";
    public static string aktualizacjaWersja, aktualizacjaUrl, aktualizacjaOpis;
    public static bool aktualizacjaWymagana, busy;

    /// <summary>
    /// A stored value of any length other than 32 is replaced with a fresh Guid in "N" form (32 hex
    /// digits) and saved, so the id is stable across runs once written.
    /// </summary>
    public static string Id {
        get {
            string id = PlayerPrefs.GetString(K_ID, "");
            if (id.Length != 32) { id = Guid.NewGuid().ToString("N"); PlayerPrefs.SetString(K_ID, id); PlayerPrefs.Save(); }
            return id;
        }
    }

    public static string Platforma {
        get {
            var p = Application.platform;
            if (p == RuntimePlatform.WindowsPlayer) return "windows";
            if (p == RuntimePlatform.Android) return "android";
            if (p == RuntimePlatform.WebGLPlayer) return "web";
            // Platforms not matched above report "edytor" inside the editor, otherwise the
            // lowercased RuntimePlatform name.
            return Application.isEditor ? "edytor" : p.ToString().ToLowerInvariant();
        }
    }

    static MonoBehaviour host;
    /// <summary>
    /// nextCheck stays -1 until CheckCo finishes once, so Tick never fires before the first answer
    /// or failure.
    /// </summary>
    static float nextCheck = -1, interval = 900;

    /// <summary>
    /// Both a server block and an exceeded offline limit count as blocked.
    /// </summary>
    public static bool Blocked => stan == Stan.Zablokowana || stan == Stan.BrakSieci;
    public static bool UpdateAvailable => !string.IsNullOrEmpty(aktualizacjaWersja);

    public static void Start(MonoBehaviour h) {
        host = h;
        string b = PlayerPrefs.GetString(K_BLOKADA, "");
        if (b.Length > 0) { stan = Stan.Zablokowana; komunikat = b; }
        Check();
    }

    /// <summary>
    /// The busy flag keeps a second coroutine from starting while one request is still pending.
    /// </summary>
    public static void Tick() {
        if (host != null && !busy && nextCheck > 0 && Time.realtimeSinceStartup > nextCheck) Check();
    }

    public static void Check() {
        if (host == null || busy) return;
        busy = true;
        host.StartCoroutine(CheckCo());
    }

    /// <summary>
    /// Replaces null with an empty string so every body field is a string.
    /// </summary>
    static string Esc(string s) => s ?? "";

    static IEnumerator CheckCo() {
        string zone = "";
        try { zone = TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes.ToString(); } catch { }
        var body = new Dictionary<string, object> {
            ["id"] = Id, ["platforma"] = Platforma, ["wersja"] = WERSJA, ["kod"] = KOD,
            ["system"] = Esc(SystemInfo.operatingSystem), ["urzadzenie"] = Esc(SystemInfo.deviceModel),
            ["grafika"] = Esc(SystemInfo.graphicsDeviceName), ["ekran"] = Screen.width + "x" + Screen.height,
            ["jezyk"] = Application.systemLanguage.ToString(), ["strefa"] = zone
        };
        var req = new UnityWebRequest(API + "?akcja=start", "POST");
        req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(Json.Write(body)));
        req.downloadHandler = new DownloadHandlerBuffer();
        req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("X-Siatkowka", "1");
        // Sends the account token only when it has the 64 characters the account code stores.
        var ciastko = PlayerPrefs.GetString("konto-ciastko", "");
        if (ciastko.Length == 64) req.SetRequestHeader("Cookie", "siatkowka_konto=" + ciastko);
        req.timeout = 15;
        yield return req.SendWebRequest();

        Dictionary<string, object> d = null;
        // Only Success is parsed; an HTTP error status leaves d null and is handled as no network.
        if (req.result == UnityWebRequest.Result.Success)
            try { d = Json.Parse(req.downloadHandler.text) as Dictionary<string, object>; }
            catch { d = null; }
        req.Dispose();
        busy = false;

        if (d == null || !Json.Bool(d, "ok")) {
            // After a failure the next attempt comes 120 seconds later.
            nextCheck = Time.realtimeSinceStartup + 120;
            if (stan == Stan.Zablokowana) yield break;
            // Poza siecią nie wpuszczamy bez końca – offline_dni z pamięci.
            long ost = long.TryParse(PlayerPrefs.GetString(K_OK, "0"), out var ostL) ? ostL : 0;
            int limit = PlayerPrefs.GetInt(K_DNI, 7);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // With the default limit of 7 days the threshold is 604800 seconds since the last
            // success; an install that never succeeded (ost 0) is let in.
            if (ost > 0 && now - ost > (long)limit * 86400) { stan = Stan.BrakSieci; komunikat = "Gra nie łączyła się z serwerem od ponad " + limit + " dni. Połącz się z internetem, żeby grać dalej."; }
            else if (stan == Stan.Sprawdzanie) stan = Stan.Dozwolona;
            yield break;
        }

        // A missing value gives 900 s; the server value is held to 60 s through one day, e.g. 30
        // becomes 60.
        interval = Mathf.Clamp((float)Json.Num(d, "sprawdz_co_s", 900), 60, 86400);
        nextCheck = Time.realtimeSinceStartup + interval;
        PlayerPrefs.SetInt(K_DNI, Mathf.Clamp((int)Json.Num(d, "offline_dni", 7), 0, 365));
        // Recording this success restarts the offline allowance.
        PlayerPrefs.SetString(K_OK, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());

        var a = Json.Obj(d, "aktualizacja");
        // Without an aktualizacja object all update fields are cleared, so UpdateAvailable turns
        // false.
        aktualizacjaWersja = a != null ? Json.Str(a, "wersja") : null;
        aktualizacjaUrl = a != null ? Json.Str(a, "url") : null;
        aktualizacjaOpis = a != null ? Json.Str(a, "opis") : null;
        aktualizacjaWymagana = a != null && Json.Bool(a, "wymagana");

        if (Json.Bool(d, "dozwolone")) {
            stan = Stan.Dozwolona; komunikat = Json.Str(d, "komunikat") ?? "";
            PlayerPrefs.DeleteKey(K_BLOKADA);
        } else {
            // The message is saved so Start restores the block on the next launch even without
            // network.
            stan = Stan.Zablokowana; komunikat = Json.Str(d, "komunikat");
            if (string.IsNullOrEmpty(komunikat)) komunikat = "Ta kopia gry została wyłączona przez wydawcę.";
            PlayerPrefs.SetString(K_BLOKADA, komunikat);
        }
        PlayerPrefs.Save();
    }

    public static void OpenUpdate() {
        Application.OpenURL(string.IsNullOrEmpty(aktualizacjaUrl) ? "https://www.studio-gier.example/gry/siatkowka-3d-unity/" : aktualizacjaUrl);
    }
}
}
