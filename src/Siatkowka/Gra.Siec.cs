/*
 * Draws the player ranking screen and runs a peer-to-peer match with a friend. InitSiec wires
 * Siec's connection callbacks and a MeczSieciowy that syncs the match. The host picks teams in
 * StartNetHost and sends a "start" message with ready lineups. The guest's onData handler routes
 * that message to StartNetGuest, which rebuilds the same match with the sides swapped. OnNetStats
 * counts points from match events into netStats, which is reported on matchOver or on surrender.
 * netBackAt then schedules the return to the menu, which UpdateSiec carries out. The file also
 * holds the screen's settings fields and static lookup tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Unity.WebRTC;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace Siatkowka {
public partial class Gra : MonoBehaviour {
  private void DrawRanking(float W, float H) {
    // All sizes are fractions of the screen height H and width W, so the layout scales with the
    // window.
    Rect box = Panel(W, H, Mathf.Min(W * 0.94f, H * 1.5f), H * 0.94f);
    Label(new Rect(box.x, box.y + H * 0.01f, box.width, H * 0.06f), "Ranking graczy", sBig);
    // L is the left edge of the content and C its width, 92% of the box; columns and buttons below
    // are placed as fractions of C.
    float L = box.x + box.width * 0.04f, C = box.width * 0.92f;
    float y = box.y + H * 0.08f, rh = H * 0.055f;
    (string id, string label)[] zakres = { ("wszyscy", "Wszyscy"), ("znajomi", "Znajomi") };
    for (int i = 0; i < zakres.Length; i++) {
      // Scope buttons are 15% of C wide and step by 16%; the sort buttons start at 36% of C, so
      // the two groups never overlap.
      Rect r = new Rect(L + i * C * 0.16f, y, C * 0.15f, rh);
      Fill(r, rkLista == zakres[i].id ? new Color(1f, 0.82f, 0.25f, 0.9f) : new Color(0.12f, 0.16f, 0.24f, 0.95f));
      // Changing either tab reloads right away; the table below keeps showing the previous data
      // until the reload replaces rank.
      if (GUI.Button(r, "", GUIStyle.none)) { rkLista = zakres[i].id; LoadRanking(); }
      Label(r, zakres[i].label, sTiny);
    }
    (string id, string label)[] wg = { ("mecze", "Mecze"), ("wygrane", "Wygrane"), ("znajomi", "Bilans ze znajomymi") };
    for (int i = 0; i < wg.Length; i++) {
      // Sort buttons step by 21.5% of C, so the third one (i=2) spans 0.79 to 0.99 of C and stays
      // inside the content width.
      Rect r = new Rect(L + C * 0.36f + i * C * 0.215f, y, C * 0.2f, rh);
      Fill(r, rkWg == wg[i].id ? new Color(1f, 0.82f, 0.25f, 0.9f) : new Color(0.12f, 0.16f, 0.24f, 0.95f));
      if (GUI.Button(r, "", GUIStyle.none)) { rkWg = wg[i].id; LoadRanking(); }
      Label(r, wg[i].label, sTiny);
    }
    y += rh * 1.2f;
    if (!string.IsNullOrEmpty(rkMsg)) { Label(new Rect(L, y, C, H * 0.04f), rkMsg, sTiny, Js.Hex(0xffd23f)); y += H * 0.04f; }
    // The column set follows the "lista" field of the loaded data, not rkLista, so headers always
    // match the rows actually shown.
    var lst = rank != null ? Json.Str(rank, "lista") : null;
    bool fr = lst == "znajomi";
    // X holds the column starts as fractions of C; the friends layout squeezes the columns left to
    // fit the sixth "Bilans" column.
    float[] X = fr ? new[] { 0f, 0.08f, 0.45f, 0.58f, 0.74f, 0.87f } : new[] { 0f, 0.08f, 0.5f, 0.65f, 0.82f };
    string[] H2 = fr ? new[] { "#", "Gracz", "Mecze", "Wygrane", "Ze znaj.", "Bilans" }
                     : new[] { "#", "Gracz", "Mecze", "Wygrane", "Ze znaj." };
    for (int i = 0; i < H2.Length; i++) Label(new Rect(L + C * X[i], y, C * 0.2f, H * 0.04f), H2[i], sTiny, Js.Hex(0x9fb3d1));
    y += H * 0.04f;
    // ToList copies the rows so the separator and own row appended below don't change the parsed
    // response.
    var rows = (rank != null ? (Json.Arr(rank, "wiersze") ?? new List<object>()) : new List<object>()).ToList();
    var ja = rank != null ? Json.Obj(rank, "ja") : null;
    // When your own row is not in the list, a null separator (drawn as an ellipsis) and your "ja"
    // row are appended after the others.
    if (ja != null && !rows.Any(o => Json.Bool(o, "ja"))) { rows.Add(null); rows.Add(ja); }     // ty poza listą – pod separatorem
    Rect view = new Rect(L, y, C, box.yMax - H * 0.12f - y);
    float rrh = H * 0.045f;
    // The content height is at least the view height, so a short list does not scroll; 20 px of
    // width is left for the scrollbar.
    scrollRanking = GUI.BeginScrollView(view, scrollRanking, new Rect(0, 0, view.width - 20f, Mathf.Max(view.height, rows.Count * rrh)));
    for (int i = 0; i < rows.Count; i++) {
      var o = rows[i];
      Rect rr = new Rect(0, i * rrh, view.width - 24f, rrh * 0.94f);
      if (o == null) { Label(rr, "…", sTiny); continue; }
      Fill(rr, Json.Bool(o, "ja") ? new Color(0.35f, 0.3f, 0.08f, 0.9f) : new Color(0.1f, 0.13f, 0.2f, 0.9f));
      // The win rate is rounded from w/m: 6 wins in 8 matches gives 75%; it is left out when m is
      // 0, which avoids dividing by zero.
      double m = Json.Num(o, "mecze", 0), w = Json.Num(o, "wygrane", 0);
      // cell always has six entries; in the non-friends layout the sixth is null, but the loop
      // below only reads H2.Length (five) of them.
      string[] cell = { Json.Num(o, "miejsce", 0) + ".", Json.Str(o, "nick") + (Json.Bool(o, "ja") ? " · Ty" : ""), "" + m,
                        w + (m > 0 ? "  " + Mathf.RoundToInt((float)(w / m * 100)) + "%" : ""),
                        Json.Num(o, "zn_w", 0) + Json.Num(o, "zn_p", 0) > 0 ? Json.Num(o, "zn_w", 0) + ":" + Json.Num(o, "zn_p", 0) : "–",
                        fr ? (Json.Bool(o, "ja") ? "" : (Json.Arr(o, "bilans") is List<object> bl ? bl[0] + ":" + bl[1] : "–")) : null };
      for (int c = 0; c < H2.Length; c++) Label(new Rect(rr.x + C * X[c] + 4f, rr.y, C * 0.4f, rr.height), cell[c], sTiny);
    }
    GUI.EndScrollView();
    // The empty-list message is drawn only once data has loaded, so it does not flash while the
    // ranking is still being fetched.
    if (rank != null && rows.Count == 0) Label(view, fr ? "Ty i Twoi znajomi nie macie jeszcze rozegranych meczów." : "Nikt jeszcze nie rozegrał meczu – zagraj pierwszy!", sSmall);
    if (rank != null && !fr) Label(new Rect(L, box.yMax - H * 0.12f, C, H * 0.03f), "Graczy w rankingu: " + Json.Num(rank, "graczy", 0).ToString(), sTiny);
    if (GUI.Button(new Rect(box.x + box.width * 0.35f, box.yMax - H * 0.085f, box.width * 0.3f, H * 0.07f), "Wróć", sBtn)) screen = "menu";
  }

  // ===================== mecz ze znajomym (P2P) =====================

  void InitSiec() {
    Application.runInBackground = true;     // żeby okno w tle nie wstrzymywało meczu
    // The hello payload tells the peer whether this side is on a PC (not touch) and which assist
    // level it uses.
    siec = new Siec(this, konto) {
      hello = () => new Dictionary<string, object> { ["pc"] = !touch, ["assist"] = (double)assistSetting },
      onOpen = () => {
        // A local match that is running and not in replay is paused when a friend connects, so it
        // does not go on while the player is on the connection screen.
        if (started && !paused && !recorder.playing && !net.Active) paused = true;
        if (siec.open) screen = "siec";
      },
      onClose = () => { if (screen == "siec") screen = started ? (paused ? "menu" : "gra") : "menu"; },
      onStartRequest = () => { pickOnline = true; screen = "wybor"; },
      onData = m => { if (Json.Str(m, "t") == "start") StartNetGuest(Json.Obj(m, "cfg")); else net.OnData(m); },
      onState = b => net.OnState(b),
      onLost = NetLost,
    };
    net = new MeczSieciowy(match, siec) {
      startReplay = (k, lc) => { if (k == "line" && lc != null) StartLineReplay(lc); else StartReplay(); },
      stopReplay = StopReplayNow, skipReplay = StopReplayNow,
      onLost = t => siec.Fail(t, false),
      onStall = () => Toast("Gra u " + siec.peer + " stoi (np. okno w tle) – mecz czeka", "neutral"),
    };
    // OnNetStats is registered once for all match events and returns early itself when no network
    // match is active.
    match.On(OnNetStats);
    string[] av = Environment.GetCommandLineArgs();
    // "-siectest <role> <arg>" needs both following arguments; the loop bound av.Length - 2
    // guarantees they exist.
    for (int i = 0; i < av.Length - 2; i++) if (av[i] == "-siectest") {
      netTest = av[i + 1];
      siec.TestConnect(av[i + 2], netTest == "host");
      if (netTest != "host") match.On((n, d) => { if (n == "point") Debug.Log("[Siatkowka] gość: punkt " + d.reason + " -> " + match.score[0] + ":" + match.score[1] + " (zdarzenie od gospodarza)"); });
    }
    // "-asysta" is parsed with int.Parse, so a non-numeric value throws and stops the setup at
    // this point.
    for (int i = 0; i < av.Length - 1; i++) if (av[i] == "-asysta") assistSetting = int.Parse(av[i + 1]);
  }
  void UpdateSiec() {
    // Pumps the connection first, so the checks below see this frame's state.
    siec.Update();
    // test: po połączeniu gospodarz sam startuje domyślny mecz
    if (netTest == "host" && siec.Connected && !net.Active && netNr == 0) {
      Debug.Log("[Siatkowka] siec test: połączono, ping " + siec.Rtt + " ms – start meczu");
      StartNetHost(Teams.DB[0], Teams.DB[4], Arena.ARENAS[0]);
      match.assist = 2;                                  // pełna asysta, żeby mecz przetestował się w całości
    }
    if (netBackAt > 0f && Time.unscaledTime >= netBackAt) {
      // Resetting netBackAt before acting makes the delayed return run once; it only ends the
      // match if it is still active.
      netBackAt = -1f;
      if (net.Active) { NetToMenu(); siec.EndMatch(); }
    }
  }
  // Gospodarz wybrał drużyny i halę: składy dobrane automatycznie, gość dostaje je w „start”.
  void StartNetHost(TeamDef home, TeamDef away, Arena.Def ad) {
    pickOnline = false;
    // The friend may drop while the host is choosing teams; then nothing is started or sent.
    if (!siec.Connected) { Toast("Połączenie ze znajomym zostało przerwane", "bad"); screen = "menu"; return; }
    net.PrepareHost(siec.peerHello);
    // Lineups and liberos are chosen only here and shipped in the start message, so both sides
    // simulate the same players.
    var lp = new List<string>[] { Teams.AutoLineup(home), Teams.AutoLineup(away) };
    var lb = new string[] { Teams.AutoLibero(home), Teams.AutoLibero(away) };
    StartGame(0, home, away, ad, 1, lp, lb);
    matchStats = null;
    // netNr is incremented before sending, so the guest adopts this number and both sides report
    // results under the same room and nr pair.
    netNr++;
    // Numbers are sent as doubles and lists as List<object>, the shapes Json.Num and Json.Arr read
    // back in StartNetGuest; the tiebreak is fixed at 15.
    siec.SendData(new Dictionary<string, object> { ["t"] = "start", ["cfg"] = new Dictionary<string, object> {
      ["nr"] = (double)netNr, ["home"] = home.code, ["away"] = away.code, ["arena"] = ad.id,
      ["settings"] = new Dictionary<string, object> { ["points"] = (double)setPoints, ["setsToWin"] = (double)setsToWin, ["tiebreak"] = 15.0 },
      ["lineups"] = lp.Select(l => (object)l.Cast<object>().ToList()).ToList(),
      ["liberos"] = lb.Cast<object>().ToList() } });
    net.StartHost();
    siec.StartMatch();
    // Counters start from zero each match; AddNetResult later clears them.
    netStats = NewNetStats();
    Toast("Mecz ze znajomym: " + siec.peer, "neutral");
  }
  static Dictionary<string, object> NewNetStats() => new Dictionary<string, object> { ["pkt_z"] = 0.0, ["pkt_s"] = 0.0, ["asy"] = 0.0, ["bloki"] = 0.0, ["ataki"] = 0.0 };
  // Gość wchodzi w mecz dokładnie na tych samych składach, których gospodarz użył w symulacji
  void StartNetGuest(Dictionary<string, object> c) {
    // An incomplete cfg is ignored without a message: both teams must be known and both lineups
    // and liberos present.
    if (c == null) return;
    var home = Teams.DB.FirstOrDefault(d => d.code == Json.Str(c, "home"));
    var away = Teams.DB.FirstOrDefault(d => d.code == Json.Str(c, "away"));
    List<string> Ids(object o) => o is List<object> l ? l.Select(x => x as string).ToList() : null;
    var lups = Json.Arr(c, "lineups"); var libs = Json.Arr(c, "liberos");
    if (home == null || away == null || lups == null || lups.Count < 2 || libs == null || libs.Count < 2) return;
    var s = Json.Obj(c, "settings");
    (int pkt, int sets, int tb) cfg = s != null ? ((int)Json.Num(s, "points", 25), (int)Json.Num(s, "setsToWin", 3), (int)Json.Num(s, "tiebreak", 15))
                                                : (setPoints, setsToWin, 15);
    // An unknown arena id falls back to the first arena, not an error.
    var ad = Arena.ARENAS.FirstOrDefault(a => a.id == Json.Str(c, "arena")) ?? Arena.ARENAS[0];
    summary = null;
    // Teams, lineups and liberos are passed in reverse order with -1 instead of the host's 1,
    // mirroring the host's setup so the guest's team takes the first slot.
    StartGame(0, away, home, ad, -1, new[] { Ids(lups[1]), Ids(lups[0]) }, new[] { libs[1] as string, libs[0] as string }, cfg);
    matchStats = null;
    net.StartGuest();
    siec.StartMatch();
    netNr = (int)Json.Num(c, "nr", 0);
    netStats = NewNetStats();
    Toast("Mecz ze znajomym: " + siec.peer, "neutral");
  }
  void NetToMenu() {
    // Stops replay and network sync and drops the stats, so nothing is recorded for an unfinished
    // match.
    StopReplayNow(); net.Stop(); netStats = null;
    trainer.Stop();
    // The match is reset with assist 2 and left unstarted, so the menu does not resume it.
    match.NewMatch(-1, -1); match.assist = 2; started = false; paused = false;
    screen = "menu"; director.SetMode("director");
  }
  void NetLost(string text) {
    // The host keeps playing against AI, but the stats are dropped so the match is never recorded;
    // the guest cannot go on without the host and leaves.
    if (net.IsHost) { net.Stop(); netStats = null; Toast(text + " Drużynę znajomego przejmuje AI.", "bad"); return; }
    if (net.IsGuest) { NetToMenu(); Toast(text, "bad"); }
  }
  void LeaveNetMatch() {                              // świadome wyjście: poddanie liczy się jak porażka
    // A surrender is reported only for a numbered match that is not already over, and is also
    // counted locally as a loss.
    if (net.Active && netNr > 0 && match.phase != "over") {
      konto.Api("mecz-wynik", new Dictionary<string, object> { ["id"] = (double)siec.room, ["nr"] = (double)netNr, ["poddanie"] = true }, null);
      if (netStats != null) AddNetResult(false);
    }
    siec.Leave(); NetToMenu();
  }
  void AddNetResult(bool win) {
    // The copy keeps the point counters and adds one match, the win flag and the sets; clearing
    // netStats afterwards stops the result from being added twice.
    var e = new Dictionary<string, object>(netStats) { ["mecze"] = 1.0, ["wygrane"] = win ? 1.0 : 0.0, ["sety_w"] = (double)match.sets[0], ["sety_p"] = (double)match.sets[1] };
    konto.AddResult(e); netStats = null;
  }
  void OnNetStats(string name, Ev d) {                // liczniki wygranego punktu tak, jak w rozgrywce (blok/atak/as)
    // A missing counter counts as 0, so the first increment gives 1.
    void Inc(string k) { netStats[k] = Json.Num(netStats, k, 0) + 1; }
    if (!net.Active || netStats == null) return;
    if (name == "point") {
      // Side 0 is the team passed first to StartGame, which both the host and the swapped guest
      // setup make their own team.
      bool home = d.winner == 0; Inc(home ? "pkt_z" : "pkt_s");
      // Only your own points with reason "as", "blok" or "atak" feed the counters; other reasons
      // only count toward pkt_z.
      if (home && d.reason == "as") Inc("asy"); if (home && d.reason == "blok") Inc("bloki"); if (home && d.reason == "atak") Inc("ataki");
    }
    if (name == "matchOver") {
      // The points are read before AddNetResult, because it sets netStats to null.
      bool win = d.winner == 0; double pz = Json.Num(netStats, "pkt_z", 0), ps = Json.Num(netStats, "pkt_s", 0);
      AddNetResult(win);
      if (netNr > 0) konto.Api("mecz-wynik", new Dictionary<string, object> { ["id"] = (double)siec.room, ["nr"] = (double)netNr, ["wygrana"] = win,
        ["sety"] = new List<object> { (double)match.sets[0], (double)match.sets[1] }, ["pkt"] = new List<object> { pz, ps } }, null);
      Toast(win ? "Wygrywasz mecz!" : "Wygrywa " + siec.peer, win ? "good" : "neutral");
      // Unscaled time keeps the 4-second delay real even during slow motion; UpdateSiec then runs
      // the return.
      netBackAt = Time.unscaledTime + 4f;
    }
  }
  void DrawNet(float W, float H) {
    Rect box = Panel(W, H, Mathf.Min(W * 0.9f, H * 1.2f), H * 0.7f);
    Label(new Rect(box.x, box.y + H * 0.02f, box.width, H * 0.06f), "Mecz ze znajomym", sBig);
    Label(new Rect(box.x, box.y + H * 0.09f, box.width, H * 0.05f), siec.peer, sMid, Js.Hex(0xffd23f));
    string st = siec.state; bool waiting = st == "czekam" || st == "laczenie";
    // The spinner changes glyph six times a second: at t=1.5 s, 9 % 4 picks the second glyph.
    Label(new Rect(box.x + box.width * 0.05f, box.y + H * 0.16f, box.width * 0.9f, H * 0.1f), siec.Status + (waiting ? "  " + "◐◓◑◒"[(int)(Time.unscaledTime * 6) % 4] : ""), sSmall, st == "blad" ? Js.Hex(0xff6a6a) : Color.white);
    float y = box.y + H * 0.28f;
    if (st == "polaczono") {
      float ping = siec.Rtt;    // 0 = jeszcze nie zmierzone
      // Ping colours: below 60 ms green, below 120 ms yellow, otherwise red; 0 means not measured
      // and stays white.
      Label(new Rect(box.x, y, box.width, H * 0.045f), "Opóźnienie: " + (ping > 0 ? ping + " ms" : "…") + " · " + siec.Quality, sSmall, ping == 0f ? Color.white : (ping < 60f ? Js.Hex(0x6dff8a) : ping < 120f ? Js.Hex(0xffd23f) : Js.Hex(0xff6a6a)));
      y += H * 0.06f;
      bool host = siec.role == "gospodarz";
      // Until the friend's hello arrives, the host sees a version check and gets no team-pick
      // button.
      string info = siec.peerHello == null ? "Sprawdzam wersję gry znajomego…"
        : host ? "Wybierz drużyny i halę – " + siec.peer + " dostanie mecz od razu." : "Czekam, aż " + siec.peer + " wybierze drużyny…";
      Label(new Rect(box.x, y, box.width, H * 0.045f), info, sSmall);
      y += H * 0.07f;
      // The button calls the same callback as a start request from the connection, which opens
      // team selection in online mode.
      if (host && siec.peerHello != null && GUI.Button(new Rect(box.x + box.width * 0.25f, y, box.width * 0.5f, H * 0.08f), "Wybierz drużyny", sBtn)) siec.onStartRequest?.Invoke();
    }
    string actLabel = st == "polaczono" ? "Rozłącz" : st == "blad" ? "Zamknij" : "Anuluj";
    if (GUI.Button(new Rect(box.x + box.width * 0.35f, box.yMax - H * 0.11f, box.width * 0.3f, H * 0.08f), actLabel, sBtn)) {
      if (st == "blad") siec.Finish(); else siec.Cancel();   // błędu nie da się „zerwać”, tylko zamknąć ekran
      screen = started ? (paused ? "menu" : "gra") : "menu";
    }
  }
  void DrawInvite(float W, float H) {
    // invite is nullable and .Value throws when it is empty, so this may only be drawn while an
    // invite is pending.
    var inv = siec.invite.Value;
    Rect rr = new Rect(W * 0.5f - H * 0.6f, H * 0.06f, H * 1.2f, H * 0.2f);
    Fill(rr, new Color(0.05f, 0.08f, 0.14f, 0.96f));
    Label(new Rect(rr.x, rr.y + H * 0.015f, rr.width, H * 0.05f), inv.Item2 + " zaprasza Cię do gry", sMid, Js.Hex(0xffd23f));
    Label(new Rect(rr.x, rr.y + H * 0.065f, rr.width, H * 0.04f), "Zaproszenie ważne jeszcze " + siec.InviteLeft + " s", sSmall);
    if (GUI.Button(new Rect(rr.x + rr.width * 0.12f, rr.y + H * 0.115f, rr.width * 0.35f, H * 0.065f), "Zagraj", sBtn)) { siec.Accept(); screen = "siec"; }
    if (GUI.Button(new Rect(rr.x + rr.width * 0.53f, rr.y + H * 0.115f, rr.width * 0.35f, H * 0.065f), "Odrzuć", sBtn)) siec.Decline();
  }

  /// <summary>
  /// setPoints and setsToWin are sent to the guest in the start config.
  /// </summary>
  private int setPoints = 25;
  private int setsToWin = 3;
  /// <summary>
  /// assistSetting goes into the hello payload and can be overridden by "-asysta".
  /// </summary>
  private int assistSetting = 1;
  private int difficulty = 1;
  private string screen = "menu";
  private int pickAway = 4;
  private float decisionScale = 1f;
  private string slowmoText = "";
  private float fps = 60f;
  private string toastKind = "neutral";
  private readonly List<(float, string, bool)> shots = new List<(float, string, bool)>();
  private float przegladMinD = 9f;
  private string przegladPara = "";
  private float przegladNext = 3f;
  private float testSubsAt = -1f;
  private int fxSetting = 1;
  private List<string> careerMsgs = new List<string>();
  private string accTab = "login";
  private string fLogin = "";
  private string fPass = "";
  private string fNick = "";
  private string fEmail = "";
  private string fPass2 = "";
  private string fReset = "";
  private string fDelete = "";
  private string frQuery = "";
  /// <summary>
  /// rkLista and rkWg hold the ids of the selected ranking tabs that DrawRanking compares against.
  /// </summary>
  private string rkLista = "wszyscy";
  private string rkWg = "mecze";
  /// <summary>
  /// -1 means no return to the menu is scheduled; otherwise it is an unscaled time in seconds.
  /// </summary>
  private float netBackAt = -1f;

  static readonly string[] ASSIST = { "Asysta: brak", "Asysta: ruch", "Asysta: pełna (AI)" };
  static readonly string[] TOUCH_CAMS = { "director", "tv", "side", "player" };
  static readonly float[] SHOT_TIMES = { 4f, 7f, 9f, 11f, 13f, 15f, 17f, 20f, 23f, 26f, 30f, 34f, 38f, 42f };
  /// <summary>
  /// The keys are the point reason codes, the same ones OnNetStats checks for "as", "blok" and
  /// "atak".
  /// </summary>
  static readonly Dictionary<string, string> REASONS = new Dictionary<string, string> {
    ["as"] = "As serwisowy", ["aut"] = "Aut", ["blok"] = "Blok!", ["atak"] = "Punkt z ataku", ["obicie"] = "Obicie bloku",
    ["błąd"] = "Błąd", ["antenka"] = "Antenka", ["pod siatką"] = "Pod siatką", ["punkt"] = "Punkt" };
  /// <summary>
  /// FPS_OPTS and FPS_NAMES are parallel, as are RES_OPTS and RES_NAMES; each pair must keep the
  /// same length and order.
  /// </summary>
  static readonly int[] FPS_OPTS = { 0, 60, 30 };
  static readonly string[] FPS_NAMES = { "Płynność: maks.", "Płynność: 60", "Płynność: 30" };
  static readonly float[] RES_OPTS = { 1f, 0.8f, 0.65f };
  static readonly string[] RES_NAMES = { "Ostrość: pełna", "Ostrość: 80%", "Ostrość: 65%" };
  static readonly string[] SOUND_NAMES = { "Wył.", "Cicho", "Głośno" };
  /// <summary>
  /// Maps role codes to the one-letter labels shown for players.
  /// </summary>
  static readonly Dictionary<string, string> ROLE_SHORT = new Dictionary<string, string> { ["S"] = "R", ["OH"] = "P", ["MB"] = "Ś", ["OPP"] = "A", ["L"] = "L" };
  /// <summary>
  /// Each row pairs a label with a selector that reads one value from Stats.
  /// </summary>
  static readonly (string, Func<Stats, int>)[] STAT_ROWS = {
    ("Atak", s => s.atk), ("Blok", s => s.blk), ("Przyjęcie", s => s.rec), ("Zagrywka", s => s.srv), ("Rozegranie", s => s.set),
    ("Wyskok", s => s.jmp), ("Szybkość", s => s.spd), ("Moc uderzenia", s => s.pow), ("Refleks", s => s.rea), ("Kondycja", s => s.sta) };
  static readonly Vector3 PREVIEW_AT = new Vector3(6f, 0f, -6.6f);
}
}
