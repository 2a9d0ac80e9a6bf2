/*
 * Boots the game and drives several automated capture runs. Start reads saved settings from
 * PlayerPrefs and tunes Unity quality and screen options by whether the platform is mobile. It
 * then builds the camera, arena, match, director, input, effects and recorder, hooks the match and
 * trainer event handlers, and reads command-line switches that can start a spectator match, a
 * played match, training or a capture run. StartPrzeglad queues timed shots from match events, and
 * UpdatePrzeglad renders them from the main or a side camera. TestTwarze lines up each team for
 * fixed views, and LateUpdate captures frames at the times in SHOT_TIMES; each capture path ends
 * by quitting the application.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Siatkowka {
  public partial class Gra : MonoBehaviour {
    Camera cam;
    Arena arena;
    Match match;
    Director director;
    Recorder recorder;
    Wejscie input;
    Dzwiek sound;
    Efekty efekty;
    Trening trainer;
    Athlete subOut;
    Player cardPlayer;
    Athlete cardAthlete;
    (string note, string name, string body)? card;
    float cardTimer;
    Trening.Result[] summary;
    int soundSetting = 0;
    int rallyTouches = 0;
    Transform ballMesh, landingMarker, aimMarker, setMarker, setArrow, timingRing, ballMark, markPulse;
    Renderer timingRenderer, pulseRenderer;
    Material timingMat, pulseMat;
    bool touch;
    bool started, paused;
    string toastText;
    float toastTimer;
    float speedTimer;
    string speedText;
    GUIStyle sBig, sMid, sSmall, sTiny, sBtn, sBox, sSmallBtn;
    Texture2D dot, white;
    int styledFor;
    float appTime;
    int fpsSetting, resSetting;
    bool careerReturn;
    Kariera kariera;
    bool careerMatch, careerTraining;
    bool kreatorNew;
    Postac preview;
    Ruchy previewMoves;
    string previewKey;
    float previewYaw;
    float careerMsgTimer;
    Athlete careerLastSpike, careerLastBlock;
    int matchXp;
    string confirmDelete;
    bool leagueMatch;
    (int myNr, int oppNr, bool lost, List<string> relegated)? seasonEnd;
    Konto konto;
    bool fConsent, deleteOpen;
    Vector2 scrollFriends, scrollRanking;
    Dictionary<string, object> friends;
    List<object> searchResults;
    string frMsg;
    bool frErr;
    int invites;
    float pingAt, listedAt;
    public Dictionary<string, object> matchInvite;
    const float AIM_PX = 0.02f;
    Dictionary<string,object> rank;
    string rkMsg;
    int rkReq;
    Dictionary<string,object> matchStats;
    GUIStyle sField;
    string removeArmed;
    float removeArmedAt;
    Siec siec;
    MeczSieciowy net;
    int netNr;
    Dictionary<string,object> netStats;
    bool pickOnline;
    string netTest;
    bool pendingReplay;
    int pickHome, pickArena;
    float slowmoAlpha;
    Ev lastSpike;
    (Vector3 at, float time, float yaw, float stretch)? landingNote;
    (Vector3 at, float time, float yaw, float stretch, bool seen)? markReplay;
    LineCall pendingLine;
    (LineCall call, bool singlesOutLikely)? lineReplay;
    LineCall verdict;
    float verdictTimer;
    int fpsN; float fpsAcc;
    string przegladDir;
    Camera side;
    int przegladN;
    bool fxTested;
    Athlete przegladAtt;
    bool screenLogged;
    int przegladRozbieg, okladki;
    bool faceTest;
    // ------------------------------------------------------------------
    void Start() {
      // This flag picks the mobile or desktop quality values below, the sound preference key, the
      // orientation lock and the touch mode of the input.
      touch = Application.isMobilePlatform;
      fpsSetting = PlayerPrefs.GetInt("plynnosc", 0);
      resSetting = PlayerPrefs.GetInt("rozdzielczosc", 0);
      fxSetting = PlayerPrefs.GetInt("efekty", 1);
      // The stored indices are used directly on FPS_OPTS and RES_OPTS, so the saved values must
      // stay within those arrays.
      Wyglad.ApplyFrameRate(FPS_OPTS[fpsSetting]);
      Wyglad.ApplyResolution(RES_OPTS[resSetting]);
      setPoints = PlayerPrefs.GetInt("punkty", 25);
      setsToWin = PlayerPrefs.GetInt("sety", 3);
      assistSetting = PlayerPrefs.GetInt("asysta", 1);
      difficulty = PlayerPrefs.GetInt("trudnosc", 1);
      // Phones and desktops keep separate keys, defaulting to 0 on touch and 2 elsewhere; the
      // value indexes Dzwiek.LEVELS when the sound is created further down.
      soundSetting = PlayerPrefs.GetInt(touch ? "dzwiekTelefon" : "dzwiek", touch ? 0 : 2);
      QualitySettings.shadowDistance = touch ? 30 : 45;
      QualitySettings.shadowResolution = touch ? ShadowResolution.Medium : ShadowResolution.VeryHigh;
      QualitySettings.antiAliasing = touch ? 4 : 8;
      if (!touch) {
        QualitySettings.shadowCascades = 4;
        QualitySettings.globalTextureMipmapLimit = 0;
        QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
        QualitySettings.lodBias = 2f;
        // W przeglądarce zostaw okno; poza nią przejdź na natywną rozdzielczość
        if (Application.platform != RuntimePlatform.WebGLPlayer && !Environment.GetCommandLineArgs().Contains("-screen-width")) {
          // The resolution changes only when the display reports a nonzero width.
          if (Display.main.systemWidth > 0) Screen.SetResolution(Display.main.systemWidth, Display.main.systemHeight, FullScreenMode.FullScreenWindow);
        }
      }
      QualitySettings.skinWeights = SkinWeights.FourBones;

      if (touch) {
        // Auto-rotation is kept but limited to the two landscape orientations by the next two
        // lines.
        Screen.orientation = ScreenOrientation.AutoRotation;
        Screen.autorotateToPortrait = Screen.autorotateToPortraitUpsideDown = false;
        Screen.autorotateToLandscapeLeft = Screen.autorotateToLandscapeRight = true;
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
      }

      var camGo = new GameObject("Main Camera"); camGo.tag = "MainCamera";
      cam = camGo.AddComponent<Camera>();
      camGo.AddComponent<AudioListener>();
      Wyglad.Setup(cam, fxSetting == 1);
      sound = new Dzwiek(gameObject);
      sound.level = Dzwiek.LEVELS[soundSetting];
      cam.nearClipPlane = 0.1f;
      cam.farClipPlane = 220f;
      var clock = System.Diagnostics.Stopwatch.StartNew();
      // Local helper that logs the milliseconds since the previous stage and restarts the
      // stopwatch, so each log line times one setup step.
      void stage(string what) { UnityEngine.Debug.Log($"[Siatkowka] ready {clock.ElapsedMilliseconds}ms {what}"); clock.Restart(); }
      arena = new Arena(Arena.ARENAS[0], cam);
      stage("hala");
      match = new Match(null);
      stage("mecz i zawodnicy");
      // Non-touch platforms run the match with pc set to true.
      match.pc = !touch;
      match.difficulty = difficulty;
      director = new Director(cam, match);
      input = new Wejscie();
      input.touchMode = touch;
      ballMesh = MakeBall();
      efekty = new Efekty(cam, ballMesh);
      recorder = new Recorder(match.athletes, ballMesh, 8f, 60);
      MakeMarkers();
      stage("piłka i znaczniki");
      // Two handlers are registered, so each match event reaches both the gameplay handler and the
      // sound handler.
      match.On(OnMatchEvent); match.On(OnSoundEvent);
      trainer = new Trening(match);
      trainer.On(OnTrainerEvent);
      InitKonto();
      Licencja.Start(this);
      InitSiec();
      match.NewMatch(-1, -1);
      stage("nowy mecz");
      match.assist = 2;
      arena.SetJumbotron(match.teams, match.score, match.sets);
      director.SetMode("director");
      // Each switch is tested on its own, so several can be combined in one run; switches that
      // take a value read the next argument only when one exists.
      var argsUi = Environment.GetCommandLineArgs();
      for (int a = 0; a < argsUi.Length; a++) {
        if (argsUi[a] == "-widz") StartGame(-1, Teams.DB[0], Teams.DB[4], Arena.ARENAS[0], -1, null, null, null);
        if (argsUi[a] == "-zrzuty" && a + 1 < argsUi.Length) shotDir = argsUi[a + 1];
        if (argsUi[a] == "-trening") StartTraining();
        if (argsUi[a] == "-mecz") { StartGame(0, Teams.DB[0], Teams.DB[4], Arena.ARENAS[0], -1, null, null, null); match.assist = 2; }
        // Invariant culture makes "12.5" parse the same way whatever the system locale is.
        if (argsUi[a] == "-zmiany" && a + 1 < argsUi.Length) testSubsAt = float.Parse(argsUi[a+1], System.Globalization.CultureInfo.InvariantCulture);
        if (argsUi[a] == "-ui") shotUi = true;
        if (argsUi[a] == "-twarze" && a + 1 < argsUi.Length) StartCoroutine(TestTwarze(argsUi[a + 1]));
        if (argsUi[a] == "-przeglad" && a + 1 < argsUi.Length) StartPrzeglad(argsUi[a + 1]);
        if (argsUi[a] == "-ekran" && a + 1 < argsUi.Length) screen = argsUi[a + 1];
      } 

      InitKariera();

      // When -zrzuty gave a screenshot folder, every trainer event is also logged with its label
      // or drill name and its score.
      if (shotDir != null) trainer.On((n, d) => UnityEngine.Debug.Log("[Siatkowka] trening " + n + " " + (d.label ?? d.drill?.name ?? "") + " pkt=" + d.score));
    }

    // ---- Przegląd: zrzuty kadrów z meczu pokazowego ----
    void StartPrzeglad(string dir) {
      // A non-null folder also enables UpdatePrzeglad, which returns at once while this is null.
      przegladDir = dir;
      Directory.CreateDirectory(dir);
      StartGame(-1, Teams.DB[0], Teams.DB[4], Arena.ARENAS[0], -1, null, null, null);
      // The side camera stays disabled, so it draws only when UpdatePrzeglad calls Render on it
      // explicitly.
      var kg = new GameObject("Kamera przeglądu"); side = kg.AddComponent<Camera>(); side.enabled = false; side.fieldOfView = 34;
      // Queued entries are (time, mode, flag), where the flag chooses the side camera. For
      // example, a 60 km/h spike at now=10 queues six "atak" shots at 10.00 to 10.40.
      match.On((n, d) => {
        float now = Time.unscaledTime;
        if (n == "prep") for (int mI = 1; mI <= 4; mI++) shots.Add((now + 0.5f * mI, "marsz", true));
        if (n == "prep" || n == "serveReady" || n == "point") UnityEngine.Debug.Log($"[Siatkowka] faza {n} t={now:0.00}");
        if (n == "spike" && d.kmh >= 55) for (int sI = 0; sI < 6; sI++) shots.Add((now + 0.08f * sI, "atak", false));
        if (n == "spike" && okladki < 4) { okladki++; shots.Add((now + 0.04f, "okladka", false)); }
        if (n == "bounce") for (int bI = 0; bI < 4; bI++) shots.Add((now + 0.12f * bI, "upadek", false));
        // Only the first six sets get run-up shots, each queuing nine frames from now+0.45 at 0.13
        // s steps, so the last one falls at now+1.49.
        if (n == "set" && d.attacker != null && przegladRozbieg < 6) { przegladRozbieg++; przegladAtt = d.attacker;
          for (int sI = 0; sI < 9; sI++) shots.Add((now + 0.45f + 0.13f * sI, "rozbieg", true)); }
        if (n == "net" || n == "netcord") for (int nI = 0; nI < 4; nI++) shots.Add((now + 0.06f * nI, "siatka", false));
      });
    }
    void UpdatePrzeglad() {
      if (przegladDir == null) return;
      float real = Time.unscaledTime;
      // Every 2 s of real time this adds a "gra" frame and logs the closest teammate distance seen
      // since the last log. It then resets that minimum to 9 so the next window starts fresh.
      if (real >= przegladNext) {
        przegladNext = real + 2f; shots.Add((real, "gra", false));
        UnityEngine.Debug.Log("[Siatkowka] odstęp min=" + przegladMinD.ToString("0.00") + " " + przegladPara);
        przegladMinD = 9; }
      // After 40 s the prep march is skipped, but only once it has run for over a second and the
      // match allows it.
      if (real > 40f && match.phase == "prep" && match.phaseTime > 1f && match.CanSkipPrep) {
        UnityEngine.Debug.Log($"[Siatkowka] pomijam marsz t={real:0.00}"); match.SkipPrep();
      }
      // Each ordered pair is visited twice, which does not change the minimum. Only active
      // teammates on the same side count, and the horizontal distance is used.
      foreach (var tgt in match.athletes) foreach (var tgt2 in match.athletes) {
        if (tgt != tgt2 && tgt.side == tgt2.side && !tgt.inactive && !tgt2.inactive) {
          float dd = Cfg.Hypot(tgt.pos.x - tgt2.pos.x, tgt.pos.z - tgt2.pos.z);
          // The label records each athlete's action or reaction, a caret when airborne, and the
          // match phase, to show what was happening at the closest approach.
          if (dd < przegladMinD) { przegladMinD = dd; przegladPara = (tgt.action?.name ?? tgt.react?.kind ?? "-") + (tgt.airborne ? "^" : "") + "/" + (tgt2.action?.name ?? tgt2.react?.kind ?? "-") + (tgt2.airborne ? "^" : "") + " " + match.phase; }
        }
      }
      // Runs once after 2.5 s, firing spike, bounce and net effects beside the server and queuing
      // frames to capture them.
      if (!fxTested && real > 2.5f) { fxTested = true;
        Vector3 pT = match.Server().pos + match.Server().Forward * 1.2f;
        efekty.OnSpike(pT + Vector3.up * 0.5f, 1f, true);
        efekty.OnBounce(new Vector3(pT.x, 0, pT.z), 10);
        for (int eI = 0; eI < 6; eI++) shots.Add((real + 0.05f + 0.2f * eI, "efekt", true));
        arena.NetHit(new Vector3(0, 1.95f, 1.2f), 0.22f);
        for (int nI = 0; nI < 5; nI++) shots.Add((real + 0.04f + 0.07f * nI, "siatka", true));
        shots.Add((real + 0.6f, "sedzia", true));
        // stałe ujęcia: ławka, sędzia liniowy, trybuny, hala, drugi sędzia
        foreach (var fixMode in new[] { "lawka", "liniowy", "trybuny", "hala", "sedzia2" }) shots.Add((real + 0.8f, fixMode, true));
      }
      // The list is walked backwards so RemoveAt does not skip the next entry. A shot fires once
      // its time has passed.
      for (int si = shots.Count - 1; si >= 0; si--) if (shots[si].Item1 <= real) {
        var (_, mode, ui) = shots[si]; shots.RemoveAt(si);
        Camera cm = cam;
        if (ui) {
          var at = (mode == "rozbieg" && przegladAtt != null) ? przegladAtt : match.Server();
          Vector3 facing = at.Forward;
          // Facing rotated 90° in the horizontal plane, for example (1,0,0) becomes (0,0,1).
          Vector3 alongS = new Vector3(-facing.z, 0, facing.x); // bok 90°
          Vector3 look = new Vector3(at.pos.x, 1.05f + at.feetY * 0.8f, at.pos.z);
          if (mode == "rozbieg") {
            // Run-up shots look along the court's z axis from 2.2 m on the attacker's side, with
            // the camera 7 m out instead of 3.6 m.
            facing = new Vector3(-at.side, 0, 0); alongS = new Vector3(0, 0, 1);
            look.x = at.side * 2.2f;
          }
          if (mode == "sedzia") {
            look = new Vector3(0f, 2.75f, -6.25f); facing = new Vector3(0, 0, 1); alongS = new Vector3(0.25f, 0, 0.6f); }
          if (mode == "siatka") {
            look = new Vector3(0, 1.9f, 1.2f); facing = new Vector3(1, 0, 0); alongS = new Vector3(0.6f, 0, 1).normalized;
          }
          // The camera sits out along alongS, 1.2 m along facing and 0.15 m up, looking at the
          // target; Js.ToUnity converts both points.
          side.transform.position = Js.ToUnity(look + alongS * (mode == "rozbieg" ? 7f : 3.6f) + facing * 1.2f + Vector3.up * 0.15f);
          side.transform.LookAt(Js.ToUnity(look));
          (Vector3 at, Vector3 pos)? fixKam = mode == "lawka" ? (at: new Vector3(-5.0f, 0.8f, 8.2f), pos: new Vector3(-3.5f, 1.6f, 3.2f))
            : mode == "liniowy" ? (at: new Vector3(-10.6f, 1.2f, -5.9f), pos: new Vector3(-7.5f, 1.7f, -3.6f))
            : mode == "trybuny" ? (at: new Vector3(0f, 3.5f, -15f), pos: new Vector3(4f, 2.2f, -2f))
            : mode == "hala" ? (at: new Vector3(0, 2, 0), pos: new Vector3(22f, 14f, 16f))
            : mode == "sedzia2" ? (at: new Vector3(0, 1.3f, 6.2f), pos: new Vector3(1.5f, 1.6f, 2.2f)) : default((Vector3 at, Vector3 pos)?);
          if (fixKam != null) { side.transform.position = Js.ToUnity(fixKam.Value.pos);
            side.transform.LookAt(Js.ToUnity(fixKam.Value.at)); }
          cm = side; }
        // Cover frames render at 2160x1500, and all other frames at 1280x720.
        int rw = mode == "okladka" ? 2160 : 1280, rh = mode == "okladka" ? 1500 : 720;
        var rt = new RenderTexture(rw, rh, 24); rt.antiAliasing = 8;
        // The camera's previous target texture is restored after rendering, so the main view is
        // left as it was.
        var prev = cm.targetTexture; cm.targetTexture = rt; cm.Render();
        RenderTexture.active = rt; var tx = new Texture2D(rw, rh, TextureFormat.RGB24, false); tx.ReadPixels(new Rect(0, 0, rw, rh), 0, 0); tx.Apply();
        cm.targetTexture = prev; RenderTexture.active = null; UnityEngine.Object.Destroy(rt);
        // The counter gives names such as "007-atak.png", so files sort in capture order.
        File.WriteAllBytes(Path.Combine(przegladDir, (przegladN++).ToString("000") + "-" + mode + ".png"), tx.EncodeToPNG()); UnityEngine.Object.Destroy(tx);
      }
      // The run ends after 75 s of real time even if shots are still queued.
      if (real > 75f) Application.Quit();
    }

    // ---- ustawia zawodników każdej drużyny w rzędzie i zapisuje ujęcia z kilku kamer ----
    System.Collections.IEnumerator TestTwarze(string dir) {
      faceTest = true;
      Directory.CreateDirectory(dir); yield return new WaitForSeconds(1f);
      for (int ti = 0; ti < 2; ti++) {
        var oneTeam = match.teams[ti].players;
        // Only the team being shot is visible in each pass.
        foreach (var s in match.teams[1 - ti].players) s.SetVisible(false);
        foreach (var oneA in oneTeam) oneA.SetVisible(true);
        for (int ai = 0; ai < oneTeam.Count; ai++) { var at = oneTeam[ai];
        // Athletes stand 1.4 m apart from x = -3.5, so the seventh athlete (ai=6) is at 4.9.
        at.action = null; at.Teleport(-3.5f + ai * 1.4f, 6.5f, 0);
        // The first four athletes get minaTest values 0 to 3, and the rest get -1.
        at.stance = "idle"; at.minaTest = (ai < 4) ? ai : -1;
        // Setting BEZCIALA=1 hides every renderer whose name ends in ".body".
        if (Environment.GetEnvironmentVariable("BEZCIALA") == "1")
          foreach (var zr in at.vis.Go.GetComponentsInChildren<Renderer>()) if (zr.name.EndsWith(".body")) zr.enabled = false;
        }
        // The ball is moved below the floor so it stays out of the frames.
        ballMesh.position = new Vector3(0f, -5f, 0);
        // Thirty updates at 1/60 s with zero velocity and the target held at the current position
        // let the athletes settle in place. The point passed in matches the "twarze" camera
        // position.
        for (int f = 0; f < 30; f++) {
          foreach (var at in oneTeam) { at.vel = Vector3.zero; at.target = at.pos; at.Update(1f / 60, new Vector3(0, 1.95f, 9.4f)); }
          yield return null;
        }

        // Each view is (file name, camera position, look point, field of view, width, height).
        var VIEWS = new[] {
          ("sylwetki", new Vector3(0, 1.15f, 9.8f), new Vector3(0, 1.05f, 6.5f), 62f, 1920, 900),
          ("twarze", new Vector3(0, 1.95f, 9.4f), new Vector3(0, 1.9f, 6.5f), 46f, 1920, 560),
          ("plecy", new Vector3(0, 1.6f, 3.6f), new Vector3(0, 1.45f, 6.5f), 62f, 1920, 700),
          ("cale", new Vector3(0, 1.2f, 8.75f), new Vector3(0, 0.98f, 6.5f), 72f, 1920, 900),
          ("nogi", new Vector3(-0.4f, 0.45f, 8.6f), new Vector3(-0.7f, 0.35f, 6.5f), 34f, 1200, 700),
          ("kolnierz", new Vector3(-0.6f, 1.75f, 7.7f), new Vector3(-0.7f, 1.6f, 6.5f), 30f, 1000, 800),
          ("zblizenie", new Vector3(-0.55f, 1.98f, 7.45f), new Vector3(-0.7f, 1.93f, 6.5f), 26f, 900, 900),
          ("zblizenie2", new Vector3(-0.7f-1.2f, 1.98f, 7.45f), new Vector3(-0.7f-1.4f, 1.93f, 6.5f), 26f, 900, 900)
        };
        for (int vi = 0; vi < VIEWS.Length; vi++) {
          var V = VIEWS[vi];
          cam.transform.position = Js.ToUnity(V.Item2);
          cam.transform.LookAt(Js.ToUnity(V.Item3));
          cam.fieldOfView = V.Item4;
          // A frame passes after moving the camera and before the render.
          yield return null;
          var rt = new RenderTexture(V.Item5, V.Item6, 24);
          cam.targetTexture = rt; cam.Render();
          RenderTexture.active = rt;
          var tx = new Texture2D(V.Item5, V.Item6, TextureFormat.RGB24, false); tx.ReadPixels(new Rect(0, 0, V.Item5, V.Item6), 0, 0); tx.Apply();
          cam.targetTexture = null; RenderTexture.active = null;
          // Files are named by view and team code, so both passes write distinct files into the
          // same folder.
          File.WriteAllBytes(Path.Combine(dir, V.Item1 + "-" + match.teams[ti].cfg.code + ".png"), tx.EncodeToPNG());
          UnityEngine.Object.Destroy(rt); UnityEngine.Object.Destroy(tx);
        }
      }
      // Quits after both teams have been captured.
      Application.Quit();
    }

    // ---- zrzuty kadrów w ustalonych chwilach ----
    bool shotUi; string shotDir; bool logHooked; int shotIdx;

    System.Collections.IEnumerator ShotWithUi(string path) {
      // Waiting for the end of the frame lets the screenshot include the GUI drawn during that
      // frame.
      yield return new WaitForEndOfFrame();
      Texture2D tx = ScreenCapture.CaptureScreenshotAsTexture();
      File.WriteAllBytes(path, tx.EncodeToPNG());
      UnityEngine.Object.Destroy(tx);
    }

    void LateUpdate() {
      // Unscaled time keeps the shot schedule and test timers on real time through slow motion or
      // pause.
      appTime += Time.unscaledDeltaTime;
      // Setting testSubsAt to -1 makes this fire once. It opens substitutions with the second
      // athlete in team 0's order preselected.
      if (testSubsAt > 0f && appTime >= testSubsAt) { testSubsAt = -1f; OpenSubs();
        cardAthlete = match.teams[0].order[1]; cardPlayer = cardAthlete.player; subOut = cardAthlete; }
      // Nothing is captured without a -zrzuty folder, after the last scheduled time has been used,
      // or before the next time is reached.
      if (shotDir == null || shotIdx >= SHOT_TIMES.Length || appTime < SHOT_TIMES[shotIdx]) return;
      if (shotUi) {
        Directory.CreateDirectory(shotDir);
        // The UI capture finishes in a coroutine later in the frame, so the index advances before
        // the file is written.
        StartCoroutine(ShotWithUi(Path.Combine(shotDir, "kadr-" + shotIdx.ToString("00") + ".png")));
        UnityEngine.Debug.Log("[Siatkowka] kadr " + shotIdx + " t=" + appTime.ToString("0.0") + " faza=" + match.phase + " ekran=" + screen + " fps=" + fps.ToString());
        shotIdx++;
        // Quitting is delayed 0.5 s so the last coroutine can write its file.
        if (shotIdx >= SHOT_TIMES.Length) Invoke("Quit", 0.5f);
        return;
      }
      // Without -ui the main camera renders alone into a 1280x720 texture, so GUI overlays are
      // left out.
      var rt = new RenderTexture(1280, 720, 24);
      cam.targetTexture = rt;
      cam.Render();
      RenderTexture.active = rt;
      var tx = new Texture2D(1280, 720, TextureFormat.RGB24, false);
      tx.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0);
      tx.Apply();
      cam.targetTexture = null;
      RenderTexture.active = null;
      UnityEngine.Object.Destroy(rt);
      Directory.CreateDirectory(shotDir);
      File.WriteAllBytes(Path.Combine(shotDir, "kadr-" + shotIdx.ToString("00") + ".png"), tx.EncodeToPNG());
      UnityEngine.Object.Destroy(tx);
      // The log pairs each frame with the phase, score, sets, current plan, ball position, camera
      // label and fps.
      var pl = match.plan;
      UnityEngine.Debug.Log("[Siatkowka] kadr " + shotIdx + " t=" + appTime.ToString("0.0") + " faza=" + match.phase
        + " wynik=" + match.score[0] + ":" + match.score[1] + " sety=" + match.sets[0] + ":" + match.sets[1]
        + " plan=" + (pl == null ? "-" : pl.kind + "/" + pl.player?.name)
        + " pilka=" + match.ball.p.ToString("F2") + " kamera=" + director.Label + " fps=" + fps.ToString());
      shotIdx++;
      // This path saves the file synchronously, so it can quit at once after the last shot.
      if (shotIdx >= SHOT_TIMES.Length) Application.Quit();
    }
    /// <summary>
    /// Named method so Invoke can call it by name.
    /// </summary>
    void Quit() { Application.Quit(); }
  }
}
