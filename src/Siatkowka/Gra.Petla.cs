/*
 * Runs the game component's per-frame loop and its IMGUI drawing. Update first ticks timers and
 * the licence, account and network hooks, then reads input, handles menu and camera keys and sets
 * Time.timeScale from the slow-motion sources. After that it either steps the match locally or, on
 * a network guest, shows the host's state, and it records or plays replays. Last come markers,
 * camera director, arena, sound and effects. The screen string together with started, paused and
 * recorder.playing decide which of these steps run and which screen OnGUI draws. input.Poll must
 * come before any input is read and input.EndFrame after the last read.
 */
using System;
using UnityEngine;

namespace Siatkowka
{
    public partial class Gra : MonoBehaviour
    {
        /// <summary>
        /// Last assist level a network guest sent to the host. Starting at -1 makes the first guest
        /// frame send the current level, unless match.assist is itself -1.
        /// </summary>
        int sentAssist = -1;

        // ---- pętla klatki: wejście, mecz, powtórki, kamera, dźwięk i liczniki ----
        void Update()
        {
            // Real time drives timers, replays and the guest; game time (scaled by slow motion)
            // drives the match. Both are capped so a stalled frame does not jump the rally.
            float dtReal = Mathf.Min(Time.unscaledDeltaTime, 0.1f), dt = Mathf.Min(Time.deltaTime, 0.05f);
            // Frames are counted over half-second windows. For example, 31 frames in 0.51 s gives
            // fps = round(60.8) = 61.
            fpsN++; fpsAcc += Time.unscaledDeltaTime;
            if (fpsAcc >= 0.5f) { fps = Mathf.Round(fpsN / fpsAcc); fpsN = 0; fpsAcc = 0f; }
            // These three calls sit above the blocked/faceTest return, so they keep running on
            // frames where everything below is skipped.
            Licencja.Tick();
            UpdateKonto();
            UpdateSiec();
            // These two timers may go below zero. Readers test for > 0, so a negative value simply
            // means the message has expired.
            toastTimer -= dtReal; speedTimer -= dtReal;
            // The timer counts down only while it is positive, and the message is cleared on the
            // frame it crosses zero. For example, cardTimer 0.05 with dtReal 0.1 ends at -0.05 and
            // card becomes null.
            if (cardTimer > 0 && (cardTimer -= dtReal) <= 0) card = null;
            if (verdictTimer > 0 && (verdictTimer -= dtReal) <= 0) verdict = null;
            if (careerMsgTimer > 0 && (careerMsgTimer -= dtReal) <= 0) careerMsgs.Clear();
            // A blocked copy shows only DrawBlocked, so nothing behind it reacts to keys.
            if (Licencja.Blocked || faceTest) return;

            // Poll fills input.st for this frame, so it must precede every read of
            // input.st.pressed, IsDown, the mouse deltas and the wheel below.
            input.Poll();
            input.SetContext(TouchContext());
            if (touch)
            {
                // On-screen touch controls show only in a started match on the match screen.
                input.SetVisible(started && screen == "gra");
                input.SetAvailability(match.setAvail);
                var sh = match.setHold;
                // The gauge gets a key only while match.setHold exists and its hold part is still
                // null. A null SetHoldValue is shown as 0.
                input.SetGauge(sh != null && sh.Value.hold == null ? sh.Value.key : null, match.SetHoldValue() ?? 0f);
                // IndexOf gives -1 when the current mode is not in TOUCH_CAMS, so the button then
                // selects the first entry. From the last entry it wraps back to the first.
                if (input.camPressed) director.SetMode(TOUCH_CAMS[(Array.IndexOf(TOUCH_CAMS, director.mode) + 1) % TOUCH_CAMS.Length]);
            }
            var pr = input.st.pressed;
            // The else-if chain makes one Escape press do one thing: close substitutions, pause
            // into the menu, or resume from the paused menu.
            if (pr.Contains("Escape"))
            {
                if (screen == "zmiany") CloseSubs();
                else if (started && screen == "gra") { paused = true; screen = "menu"; }
                else if (started && paused && screen == "menu") { paused = false; screen = "gra"; }
            }
            // Camera keys are read straight from Input.GetKeyDown, not through input, and only on
            // the match screen.
            if (screen == "gra")
                foreach (var md in Director.MODES) if (Input.GetKeyDown(md.Item2)) director.SetMode(md.Item1);
            // Substitutions open only in a started, non-training match where the user controls a
            // team (userTeam >= 0). Pressing Z again closes them.
            if (pr.Contains("KeyZ") && started && !trainer.active && match.userTeam >= 0)
            { if (screen == "zmiany") CloseSubs(); else if (screen == "gra") OpenSubs(); }
            if (pr.Contains("KeyN") && screen == "gra" && trainer.active) trainer.SkipDrill();
            // A guest cannot stop the replay itself and asks the host to skip it. The host or a
            // local game stops it at once.
            if (pr.Contains("Space") && input.context == "replay") { if (net.IsGuest) net.SendSkip(); else StopReplayNow(); }
            else if (pr.Contains("Space") && input.context == "skip") match.SkipPrep();
            if (director.mode == "free")
            {
                // Free camera: it orbits while Mouse1 is held and zooms by the wheel every frame.
                if (input.IsDown("Mouse1")) director.OrbitBy(input.mouseDx, input.mouseDy);
                director.ZoomBy(input.wheel);
            }
            UpdateAim();
            UpdateMove();
            // The guest sends its assist level only when it changes, not every frame.
            if (net.IsGuest && match.assist != sentAssist) { sentAssist = match.assist; net.SendAssist(sentAssist); }

            // Slow motion: the director's block shot, the effects' hit-stop and the user's defence
            // or attack decision; none of it while paused or replaying.
            bool slow = started && !paused && !recorder.playing && !net.IsGuest;
            // efekty.Scale is called every frame, slow or not, and its factor is ignored when slow
            // is false.
            float fx = efekty.Scale(dtReal, slow);
            // Defence slow motion wins. The decision check runs only when there is no defence
            // slowdown.
            bool defense = slow && match.DefenseSlowmo(), decision = slow && !defense && match.DecisionSlowmo();
            // decisionScale eases at 3 per real second. Going from 1 to 0.4 therefore takes 0.2 s,
            // and back to 1 takes the same time.
            decisionScale = Mathf.MoveTowards(decisionScale, defense ? 0.4f : decision ? 0.5f : 1f, dtReal * 3f);
            // The text is not cleared when both are off, so the label fades out still showing its
            // last wording.
            if (defense || decision) slowmoText = defense ? "Obrona – zwolnienie" : "Atak – zwolnienie";
            // Alpha moves at 4 per second, so the label fades fully in or out in 0.25 s.
            slowmoAlpha = Mathf.MoveTowards(slowmoAlpha, defense || decision ? 1f : 0f, dtReal * 4f);
            // The slowest source wins. For example, director 1, effects 0.3 and decision 0.5 give
            // 0.3. Unity applies the new scale to the next frame's Time.deltaTime, so dt lags it
            // by one frame.
            Time.timeScale = slow ? Mathf.Min(director.timeScale, Mathf.Min(fx, decisionScale)) : 1f;

            // The match stands still while paused and while a replay plays the recorded frames
            // over the athletes; the guest only shows the host's state.
            if (net.IsGuest)
            {
                // The guest advances only its copy of the host's state, on real time. Its input is
                // forwarded only while it is active on the match screen.
                net.GuestFrame(dtReal, recorder.playing);
                net.GuestInput(input.st, !paused && !recorder.playing && screen == "gra");
            }
            else if (!paused && !recorder.playing)
            {
                // The snapshot is taken before match.Update and trainer.Update, so any toast they
                // raise on the background match can be undone.
                var before = (toastText, toastKind, toastTimer);
                // realTime advances by unscaled time, while match.Update gets the scaled dt capped
                // at 0.05 s.
                match.realTime += dtReal;
                match.Update(dt, input.st);
                trainer.Update(dt);
                if (!started) (toastText, toastKind, toastTimer) = before;   // the background match behind the menus shows no toasts
            }
            // This runs after the local step, including frames where the step was skipped for
            // pause or replay.
            if (net.IsHost) net.HostAfterUpdate();
            if (recorder.playing)
            {
                if (markReplay != null) UpdateMarkReplay();
                // recorder.Update returns false once the replay has finished, and only then is
                // EndReplay called.
                if (!recorder.Update(dtReal)) EndReplay();
            }
            else if (started && !paused) recorder.Record(match.time, match.ball.p);
            // Replays wait until the rally is over and the point has been shown for a moment.
            if (pendingReplay || pendingLine != null)
            {
                // A queued replay is dropped if the match is not started or the phase is no longer
                // point or over.
                if (!started || (match.phase != "point" && match.phase != "over")) { pendingReplay = false; pendingLine = null; }
                else if (!paused && !recorder.playing && match.phaseTime > 0.9f)
                {
                    // Both flags are cleared before starting, so the replay starts once. A pending
                    // line replay takes precedence over the normal replay.
                    var line = pendingLine; pendingReplay = false; pendingLine = null;
                    if (line != null) StartLineReplay(line); else StartReplay();
                }
            }
            // EndFrame comes after every consumer of this frame's input: aim, move, guest input,
            // match and trainer.
            input.EndFrame();

            // Markers freeze during a replay. With dt 0 while paused, the ball keeps its position
            // but stops spinning.
            if (!recorder.playing) UpdateMarkers(paused ? 0f : dt);
            // The director is passed real time rather than match time.
            director.Update(dtReal);
            UpdatePreview(dtReal);
            // The arena gets the scaled match time, unlike the director and sound.
            arena.Update(dt);
            // Mood priority: not started gives menu, then pause, then training, otherwise play.
            sound.SetMood(!started ? "menu" : paused ? "pause" : trainer.active ? "training" : "play");
            sound.Update(dtReal);
            efekty.LateUpdate(dtReal, match.ball.v, match.ballLive);
            Wyglad.Update(dtReal);
            UpdatePrzeglad();
        }

        // piłka, jej obrót i znaczniki celu, upadku, wystawy oraz wyskoku
        void UpdateMarkers(float dt)
        {
            // Places the ball and the user's helper markers from match state. All helpers hide
            // when the user is not playing or assist is 2 or more.
            var m = match;
            ballMesh.position = Js.ToUnity(m.ball.p);
            var w = Js.ToUnity(m.ball.spin);
            // The ball turns by |spin| × dt radians about the spin axis, multiplied on the left so
            // the axis is in world space. For example, 10 rad/s at dt 0.02 gives 0.2 rad, about
            // 11.5°. Near-zero spin is skipped so that normalized is never taken of a zero vector.
            if (w.sqrMagnitude > 1e-6f) ballMesh.rotation = Quaternion.AngleAxis(-w.magnitude * dt * Mathf.Rad2Deg, w.normalized) * ballMesh.rotation;
            bool user = started && !paused && m.userTeam >= 0 && m.assist < 2;
            var pl = m.plan;
            landingMarker.gameObject.SetActive(user && m.ballLive && m.landing != null);
            // The position is updated even while the marker is hidden. Height 0.02 keeps it just
            // above the floor.
            if (m.landing != null) landingMarker.position = Js.ToUnity(new Vector3(m.landing.Value.x, 0.02f, m.landing.Value.z));
            // The aim marker shows while the user's team is about to serve and has not started, or
            // while the current plan is the user's own attack.
            aimMarker.gameObject.SetActive(user && ((m.phase == "serve" && m.serving == m.userTeam && !m.serveStarted) || (pl != null && pl.kind == "attack" && pl.team == m.userTeam)));
            aimMarker.position = Js.ToUnity(new Vector3(m.aim.x, 0.02f, m.aim.z));
            var sp = m.setPreview;
            setMarker.gameObject.SetActive(user && sp != null && sp.Value.A != null);
            if (sp != null && sp.Value.A != null) setMarker.position = Js.ToUnity(new Vector3(sp.Value.A.pos.x, 0.02f, sp.Value.A.pos.z));
            var ts = m.SpikeTiming();
            // A queued spike hides the ring, although its position is still updated below.
            timingRing.gameObject.SetActive(user && ts != null && !ts.Value.queued);
            if (ts != null)
            {
                // The ring closes on the ball as the take-off moment nears and turns green inside
                // the last 0.15 s.
                float left = ts.Value.jumpAt - ts.Value.now;
                timingRing.position = ballMesh.position;
                // Copying the camera's rotation keeps the ring facing the camera.
                timingRing.rotation = cam.transform.rotation;
                // Scale shrinks with time left: 1 s or more gives 5, 0.5 s gives 3, and at or past
                // take-off gives 1.
                timingRing.localScale = Vector3.one * (1f + 4f * Mathf.Clamp01(left));
                // left is negative after jumpAt, so the ring stays green past the take-off moment.
                timingMat.color = left < 0.15f ? Js.Hex(0x6DFF8A) : Js.Hex(0xFFD23F);
            }
        }

        // ---- GUI ----
        void OnGUI()
        {
            // Styles runs on every OnGUI call but rebuilds only when the screen height changes.
            Styles();
            float W = Screen.width, H = Screen.height;
            // The screen name and size are logged once per component lifetime.
            if (!screenLogged) { screenLogged = true; UnityEngine.Debug.Log("[Siatkowka] ekran " + screen + " " + W + "x" + H); }
            if (Licencja.Blocked) { DrawBlocked(W, H); return; }
            GUI.enabled = siec.invite == null;   // the invite overlay is drawn last, but IMGUI gives a click to the first control under it
            switch (screen)
            {
                case "menu": DrawMenu(W, H); break;
                case "wybor": DrawPick(W, H); break;
                // The end panel is drawn over the HUD once the match phase is over.
                case "gra": DrawHud(W, H); if (started && match.phase == "over") DrawEnd(W, H); break;
                case "ustawienia": DrawSettings(W, H); break;
                case "zmiany": DrawSubs(W, H); break;
                case "podsumowanie": DrawSummary(W, H); break;
                case "kreator": DrawKreator(W, H); break;
                case "kariera": DrawCareer(W, H); break;
                case "tabela": DrawTable(W, H); break;
                case "sezon": DrawSeasonEnd(W, H); break;
                case "konto": DrawAccount(W, H); break;
                case "znajomi": DrawFriends(W, H); break;
                case "ranking": DrawRanking(W, H); break;
                case "siec": DrawNet(W, H); break;
            }
            // Re-enabled here so the toast and, above all, the invite overlay are not drawn
            // disabled.
            GUI.enabled = true;
            // Off the match screen (career, creator, a network guest sent back to the menu) a toast shows at the top.
            if (screen != "gra" && toastTimer > 0 && !string.IsNullOrEmpty(toastText))
                Label(new Rect(W * 0.15f, H * 0.01f, W * 0.7f, H * 0.06f), toastText, sMid, toastKind == "good" ? Js.Hex(0x6DFF8A) : toastKind == "bad" ? Js.Hex(0xFF6A6A) : Color.white);
            // Drawn last so it lies on top of the current screen.
            if (siec.invite != null) DrawInvite(W, H);
        }

        // style liczone od wysokości ekranu (720 px = rozmiary bazowe)
        void Styles()
        {
            // Font sizes scale with screen height. At 720 px: big 36, mid 24, small 17, tiny 14,
            // button 20, small button 15.
            int h = Screen.height;
            if (sBig != null && styledFor == h) return;
            styledFor = h;
            sBig = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(h * 0.05f), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            sBig.normal.textColor = Color.white;
            sMid = new GUIStyle(sBig) { fontSize = Mathf.RoundToInt(h * 0.033f) };
            sSmall = new GUIStyle(sBig) { fontSize = Mathf.RoundToInt(h * 0.024f), fontStyle = FontStyle.Normal };
            sTiny = new GUIStyle(sSmall) { fontSize = Mathf.RoundToInt(h * 0.019f), alignment = TextAnchor.MiddleLeft };
            sBox = new GUIStyle(sSmall) { alignment = TextAnchor.MiddleLeft };
            sBtn = new GUIStyle(GUI.skin.button) { fontSize = Mathf.RoundToInt(h * 0.028f), fontStyle = FontStyle.Bold, wordWrap = true };
            sSmallBtn = new GUIStyle(sBtn) { fontSize = Mathf.RoundToInt(h * 0.021f), fontStyle = FontStyle.Normal };
            // The textures do not depend on the height, so they are built once and kept across
            // style rebuilds.
            if (white != null) return;
            white = new Texture2D(1, 1); white.SetPixel(0, 0, Color.white); white.Apply();
            // Soft-edged disc: alpha 1 inside the radius, fading to 0 over the last pixel.
            dot = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            // Alpha is 32 minus the pixel centre's distance from the middle, clamped. A pixel at
            // distance 31.5 gets 0.5, and from 32 outward it gets 0.
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                    dot.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(32f - Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(32f, 32f)))));
            dot.Apply();
        }

        void Label(Rect r, string text, GUIStyle st, Color? color = null)
        {
            // GUI.color is restored after drawing so later controls are not tinted.
            var keep = GUI.color;
            if (color != null) GUI.color = color.Value;
            GUI.Label(r, text, st);
            GUI.color = keep;
        }

        void Fill(Rect r, Color c) { var keep = GUI.color; GUI.color = c; GUI.DrawTexture(r, white); GUI.color = keep; }

        /// <summary>
        /// The 64×64 dot texture is stretched to a 2·radius square centred on c, tinted by col.
        /// </summary>
        void Circle(Vector2 c, float radius, Color col) { var keep = GUI.color; GUI.color = col; GUI.DrawTexture(new Rect(c.x - radius, c.y - radius, 2 * radius, 2 * radius), dot); GUI.color = keep; }

        /// <summary>kind: good, neutral or bad – the HUD colours the text by it.</summary>
        void Toast(string text, string kind) { toastText = text; toastKind = kind; toastTimer = 2.4f; }

        /// <summary>
        /// The speed text lasts 2.5 s of real time, a little longer than a toast's 2.4 s.
        /// </summary>
        void ShowSpeed(string text) { speedText = text; speedTimer = 2.5f; }

        // podpowiedź do bieżącej akcji gracza (kontekst z TouchContext)
        string HintText()
        {
            // On touch the text comes from Wejscie.CONTEXTS, so input.context must be a key there
            // or the lookup throws. An empty small_hint gives no hint.
            if (touch)
            {
                var d = Wejscie.CONTEXTS[input.context];
                return string.IsNullOrEmpty(d.small_hint) ? "" : d.action + " – " + d.small_hint;
            }
            // Keyboard hints per context. Any other context gives an empty string.
            switch (input.context)
            {
                case "serve": return "Zagrywka: przytrzymaj LPM i puść · 1 – z wyskoku, 2 – flot · mysz – kierunek";
                case "set": return "Wystawa: 1 lewe · 2 krótka · 3 prawe · 4 druga linia · Q kiwka – przytrzymaj i puść w zielonym";
                case "attack": return "Atak: 1 mocny · 2 plas · 3 kiwka · 4 dołem · LPM – siła i wyskok";
                case "block": return "Spacja – blok w chwili ataku";
                case "replay": return "Spacja – pomiń powtórkę";
                case "skip": return "Spacja – do zagrywki";
            }
            return "";
        }
    }
}
