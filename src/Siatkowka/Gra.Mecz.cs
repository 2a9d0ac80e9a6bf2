/*
 * Builds the match scene's visual helpers, starts training or match sessions, and turns match,
 * trainer and sound events into toasts, cards, jumbotron updates, sounds and effects. A point
 * event can queue a replay or a line call. StartReplay and StartLineReplay then start the recorder
 * and set overrides on the director. UpdateMarkReplay animates the landing mark while a replay
 * runs, and EndReplay clears the overrides and shows the mark. UpdateAim and UpdateMove map
 * keyboard, mouse and touch input onto ground axes taken from the camera, and TouchContext chooses
 * which touch control the current moment calls for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace Siatkowka {
	public partial class Gra : MonoBehaviour {
		Transform MakeBall() {
			// The 256×128 texture has mipmaps and is filled with six horizontal colour bands plus
			// wavy seams.
			Texture2D t = new Texture2D(256, 128, TextureFormat.RGBA32, true);
			string[] bands = { "#f7c800", "#1f4fd0", "#ffffff", "#f7c800", "#1f4fd0", "#ffffff" };
			for (int y = 0; y < 128; y++)
				for (int x = 0; x < 256; x++) {
					// The band index is (127 - y) * 6 / 128 in integer maths, so y = 127 gives
					// band 0 and y = 0 gives 762 / 128 = 5; each band covers about 21 rows, and
					// Min(5, …) keeps the index inside the array.
					Color c = Js.Hex(bands[Mathf.Min(5, ((127 - y) * 6) / 128)]);
					// szwy – ledwie ciemniejsze kreski
					if (Mathf.Abs(x % 64 - 20f * Mathf.Sin(y / 128f * Mathf.PI * 2f) * 0.5f) < 1.2f) c *= 0.75f;
					t.SetPixel(x, y, c);
				}
			// SetPixel only changes the CPU copy, and Apply uploads it so the material actually
			// shows the bands.
			t.Apply();
			Material mat = Js.Mat(Color.white, 0.45f);
			mat.mainTexture = t;
			return Js.Mesh(Geo.Sphere(0.105f, 28, 18).ToMesh("piłka"), mat, null, 0f, 0f, 0f, true, "Piłka");
		}

		/// <summary>
		/// Each flat marker piece gets its own material from Js.Mat with the given colour and the
		/// value 0.6.
		/// </summary>
		Transform Flat(Geo g, Color c, string name) {
			Material mat = Js.Mat(c, 0.6f);
			return Js.Mesh(g.ToMesh(name), mat, null, 0f, 0f, 0f, false, name);
		}

		void MakeMarkers() {
			landingMarker = new GameObject("Znacznik upadku").transform;
			Flat(Geo.Ring(0, 0.42f, 40).RotateX(-Mathf.PI / 2), Js.Hex(0x1f6f86), "tarcza").SetParent(landingMarker, false);
			Transform rimM = Flat(Geo.Ring(0.42f, 0.50f, 40).RotateX(-Mathf.PI / 2), Js.Hex(0x7fe3ff), "obręcz");
			rimM.SetParent(landingMarker, false);
			// The rim sits 0.002 above the disc so the two coplanar rings don't flicker against
			// each other.
			rimM.localPosition = new Vector3(0, 0.002f, 0);
			aimMarker = Flat(Geo.Ring(0.28f, 0.40f, 32).RotateX(-Mathf.PI / 2), Js.Hex(0xffd23f), "Cel");
			setMarker = new GameObject("Wystawa dla").transform;
			Flat(Geo.Ring(0.55f, 0.68f, 40).RotateX(-Mathf.PI / 2), Js.Hex(0xffd23f), "pierścień").SetParent(setMarker, false);
			setArrow = Flat(Geo.Cylinder(0.14f, 0f, 0.30f, 4), Js.Hex(0xffd23f), "strzałka");
			setArrow.SetParent(setMarker, false);
			timingRing = Flat(Geo.Ring(0.16f, 0.20f, 40).RotateY(Mathf.PI), Color.white, "Pierścień wyskoku");
			// The renderer and material are cached so the timing ring can be recoloured later
			// without looking the component up again.
			timingRenderer = timingRing.GetComponent<Renderer>();
			timingMat = timingRenderer.sharedMaterial;
			// ślad i strefa pod piłką
			ballMark = new GameObject("Ślad piłki").transform;
			Flat(Geo.Ring(0f, 0.075f, 32).RotateX(-Mathf.PI / 2), Js.Hex(0x3a2a1c), "ślad").SetParent(ballMark, false);
			Flat(Geo.Ring(0.10f, 0.125f, 40).RotateX(-Mathf.PI / 2), Js.Hex(0xffd23f), "obwódka").SetParent(ballMark, false);
			markPulse = Flat(Geo.Ring(0.8f, 1f, 48).RotateX(-Mathf.PI / 2), Js.Hex(0xffd23f), "Fala");
			pulseRenderer = markPulse.GetComponent<Renderer>();
			pulseMat = pulseRenderer.sharedMaterial;
			// Every marker starts hidden and is shown only when a phase or replay needs it.
			foreach (Transform trs in new[] { landingMarker, aimMarker, setMarker, timingRing, ballMark, markPulse }) trs.gameObject.SetActive(false);
		}

		void SetArena(Arena.Def def) {
			// Passing the current definition keeps the existing arena; otherwise the old one is
			// disposed before the new one is built, so only one exists at a time.
			if (arena.def == def) return;
			arena.Dispose();
			arena = new Arena(def, cam);
		}

		void StartTraining() {
			// Training always uses the first arena and teams 0 and 4 from the database.
			SetArena(Arena.ARENAS[0]);
			match.SetupTeams(new[] { Teams.DB[0], Teams.DB[4] });
			trainer.Start(0);
			recorder.Clear();
			started = true;
			paused = false;
			summary = null;
			careerTraining = false;
			screen = "gra";
			director.SetMode("director");
			arena.SetJumbotron(match.teams, match.score, match.sets);
		}

		void OnTrainerEvent(string name, Trening.TrainingEv d) {
			if (name == "drillStart")
				ShowCard("Ćwiczenie " + (d.index + 1) + " z " + d.total, d.drill.name,
					touch ? d.drill.goalTouch : d.drill.goal, 4.5f);
			if (name == "rep")
				Toast(d.label, d.points >= 1 ? "good" : d.points > 0 ? "neutral" : "bad");
			if (name == "drillDone")
				ShowCard("Ćwiczenie zakończone", d.drill.name,
					"Wynik: " + d.score + " pkt w " + d.reps + " powtórzeniach.", 2.6f);
			if (name == "trainingDone") {
				summary = d.results;
				screen = "podsumowanie";
			}
		}

		void ShowCard(string eyebrow, string title, string text, float seconds) {
			card = (eyebrow, title, text);
			cardTimer = seconds;
		}

		/// <summary>Kariera przekazuje tu gotowe składy: drużynę gracza, rywala, halę, rezerwowych liberów
		/// i konfigurację meczu.</summary>
		void StartGame(int userTeam, TeamDef home = null, TeamDef away = null, Arena.Def ad = null,
				int remoteTeam = -1, List<string>[] lineups = null, string[] liberos = null,
				(int setPoints, int setsToWin, int finalPoints)? set = null) {
			// With no home team, a random pair is drawn: b = (a + 1 + r) % N with r in [0, N-2],
			// so b never equals a when N ≥ 2 (N = 6, a = 5, r = 4 gives b = 4). In this branch any
			// passed away team and arena are replaced.
			if (home == null) {
				int a = UnityEngine.Random.Range(0, Teams.DB.Count);
				int b = (a + 1 + UnityEngine.Random.Range(0, Teams.DB.Count - 1)) % Teams.DB.Count;
				home = Teams.DB[a];
				away = Teams.DB[b];
				ad = Arena.ARENAS[UnityEngine.Random.Range(0, Arena.ARENAS.Length)];
			}
			trainer.Stop();
			summary = null;
			card = null;
			careerMatch = false;
			careerTraining = false;
			leagueMatch = false;
			SetArena(ad);
			// Without an explicit tuple the match uses this object's set points and sets to win,
			// with 15 points for the deciding set.
			match.settings = set ?? (this.setPoints, this.setsToWin, 15);
			match.SetupTeams(new[] { home, away }, lineups, liberos);
			match.NewMatch(userTeam, remoteTeam);
			BeginMatchStats(userTeam);
			// A spectator match (userTeam < 0) forces assist level 2, which UpdateAim and
			// TouchContext treat as no user aiming or touch control.
			match.assist = userTeam >= 0 ? assistSetting : 2;
			match.difficulty = difficulty;
			recorder.Clear();
			started = true;
			paused = false;
			screen = "gra";
			director.SetMode("director");
			Toast(userTeam >= 0 ? home.name + " – " + away.name : "Tryb widza: mecz AI", "neutral");
			arena.SetJumbotron(match.teams, match.score, match.sets);
		}

		void OnMatchEvent(string name, Ev d) {
			Match m = match;
			switch (name) {
				case "point": {
					arena.SetJumbotron(m.teams, d.score, d.sets);
					arena.Cheer(m.teams[d.winner].side);
					// A null reason becomes an empty key before the lookup, and unknown reasons
					// fall back to "Punkt". The tone is good when the user's team wins, bad when
					// it loses, and neutral for spectators.
					Toast((REASONS.TryGetValue(d.reason ?? "", out string r) ? r : "Punkt") + " · " + m.teams[d.winner].cfg.code,
						d.winner == m.userTeam ? "good" : m.userTeam >= 0 ? "bad" : "neutral");
					// A point decided by a line call queues it for a line replay; guests never
					// queue one themselves.
					if (d.lineCall != null) {
						if (!net.IsGuest) pendingLine = d.lineCall;
					} else {
						NoteLanding(d);
						// A hard kill is an attack point whose last spike was of type "mocny" at
						// 50 km/h or more.
						bool hardKill = d.reason == "atak" && lastSpike != null && lastSpike.type == "mocny" && lastSpike.kmh >= 50;
						// Blocks and hard kills always trigger a replay, other attack points 45%
						// of the time and aces half the time, but only for a non-guest in director
						// camera mode.
						if (!net.IsGuest && director.mode == "director"
								&& ((d.reason == "blok" || hardKill)
								|| (d.reason == "atak" && UnityEngine.Random.value < 0.45f)
								|| (d.reason == "as" && UnityEngine.Random.value < 0.5f))) {
							pendingReplay = true;
						}
					}
					break;
				}
				case "prep":
					ballMark.gameObject.SetActive(false);
					verdict = null;
					lastSpike = null;
					arena.SetJumbotron(m.teams, m.score, m.sets);
					// With mouse aiming, the aim resets each rally to 4.5 into the opponent's
					// court; touch aim is rebuilt every frame in UpdateAim instead.
					if (m.userTeam >= 0 && !touch)
						m.aim = Cfg.ToWorld(m.teams[1 - m.userTeam].side, 4.5f, 0);
					break;
				case "spike": {
					lastSpike = d;
					ShowSpeed("Atak · " + d.kmh + " km/h");
					if (d.team == m.userTeam && m.assist < 2) Toast(d.label, d.q > 0.8f ? "good" : "neutral");
					break;
				}
				case "serve":
					ShowSpeed("Zagrywka " + (d.type == "jump" ? "z wyskoku" : "flot") + " · " + d.kmh + " km/h");
					break;
				case "whiff":
					if (d.team == m.userTeam) Toast(d.label, "bad");
					break;
				case "block":
					Toast(d.tool ? "Obicie bloku!" : d.stuff ? "BLOK!" : "Odbicie od bloku", "neutral");
					break;
				case "newMatch":
					arena.SetJumbotron(m.teams, m.score, m.sets);
					break;
				case "newSet":
					Toast("Koniec seta · " + d.sets[0] + " : " + d.sets[1], "neutral");
					break;
				case "matchOver":
					Toast("Wygrywa " + m.teams[d.winner].cfg.name, "good");
					break;
				case "setType": {
					var names = new Dictionary<string, string>
						{ { "wing", "Skrzydło" }, { "left", "Lewe skrzydło" }, { "right", "Prawe skrzydło" },
							{ "quick", "Krótka" }, { "dump", "Kiwka rozgrywającego" }, { "pipe", "Druga linia" } };
					Toast(d.available ? names[d.type] : names[d.type] + ": niedostępne", d.available ? "neutral" : "bad");
					break;
				}
				case "setPrecision":
					// Set quality is reported only when d.held is true: 0.85 or more is ideal, 0.6
					// or more is good, and lower is inaccurate, so 0.7 gives a neutral "dobra".
					if (d.held) Toast(d.precision >= 0.85f ? "Wystawa idealna" : d.precision >= 0.6f ? "Wystawa dobra" : "Wystawa niedokładna",
						d.precision >= 0.85f ? "good" : d.precision >= 0.6f ? "neutral" : "bad");
					break;
				case "net":
					Toast("Siatka", "neutral");
					break;
				case "antenna":
					Toast("Antenka", "neutral");
					break;
				case "netcord":
					Toast("Po taśmie!", "neutral");
					break;
				case "serveType":
					Toast(d.type == "jump" ? "Zagrywka z wyskoku" : "Zagrywka flot", "neutral");
					break;
				case "sub":
					// The label must contain '|'. The last word before it is the player coming on
					// and the last word after it is the one going off, so "A B|C D" becomes
					// "Zmiana: B za D".
					Toast("Zmiana: " + d.label.Split('|')[0].Split(' ').Last() + " za " + d.label.Split('|')[1].Split(' ').Last(), "neutral");
					break;
			}
		}

		/// <summary>
		/// The viewport x value from 0 to 1 is mapped to -1…1, clamped, and scaled by 0.8; a ball
		/// at x = 0.9 pans 0.64 to the right.
		/// </summary>
		float PanOf(Vector3 js) => Cfg.Clamp(cam.WorldToViewportPoint(Js.ToUnity(js)).x * 2 - 1, -1, 1) * 0.8f;

		void OnSoundEvent(string name, Ev d) {
			Match m = match;
			float pan = PanOf(m.ball.p);
			// In spectator mode team 0 stands in as "our" side for clapping and cheering.
			int us = m.userTeam >= 0 ? m.userTeam : 0;
			switch (name) {
				case "prep":
					// rallyTouches is reset at prep and serve, grows on touches, sets and spikes,
					// and sets the crowd volume when a point ends.
					rallyTouches = 0;
					efekty.Reset();
					break;
				case "serveReady":
					sound.Whistle(false);
					if (d.team == us && started && !trainer.active) sound.StartClapping();
					break;
				case "serve":
					sound.StopClapping();
					rallyTouches = 0;
					sound.Hit(d.type == "jump" ? "serveJump" : "serveFloat",
						Cfg.Clamp((d.kmh - 30) / 60, 0f, 1f), pan);
					break;
				case "touch":
					rallyTouches++;
					sound.Hit(d.kind == "dig" ? "dig" : "pass", d.kind == "dig" ? 0.8f : 0.5f, pan);
					if (d.kind == "dig") sound.Squeak(pan, 0.8f);
					break;
				case "machine":
					sound.Hit("spike", Cfg.Clamp((d.kmh - 30) / 60, 0f, 1f), pan);
					break;
				case "set":
					rallyTouches++;
					sound.Hit("set", 0.5f, pan);
					if (started) efekty.OnSet();
					break;
				case "spike":
					rallyTouches++;
					if (d.type == "kiwka") sound.Hit("tip", 0.3f, pan);
					else sound.Hit("spike", Cfg.Clamp((d.kmh - 20) / 70, 0f, 1f), pan);
					// Effect intensity is (kmh - 45) / 45, and the extra flag is true only for
					// non-tip, non-"plas" spikes at 55 km/h or more.
					efekty.OnSpike(m.ball.p, Cfg.Clamp((d.kmh - 45) / 45, 0f, 1f),
						d.type != "kiwka" && d.type != "plas" && d.kmh >= 55);
					break;
				case "spikeStart":
					if (d.attacker != null) sound.Squeak(PanOf(d.attacker.pos), 0.9f);
					break;
				case "blockJump":
					if (d.player != null) sound.Squeak(PanOf(d.player.pos), 0.5f);
					break;
				case "block":
					sound.Hit("block", 1f, pan);
					efekty.OnBlock(d.stuff);
					break;
				case "net":
					sound.Net(pan);
					// The net is pushed away from the side the ball is on, and a tape clip pushes
					// less than a full net hit (0.08 against 0.22).
					arena.NetHit(m.ball.p, -Mathf.Sign(m.ball.p.x) * 0.22f);
					break;
				case "netcord":
					sound.Net(pan);
					sound.Ooh(0.6f);
					arena.NetHit(m.ball.p, -Mathf.Sign(m.ball.p.x) * 0.08f);
					break;
				case "antenna":
					sound.Antenna(pan);
					break;
				case "bounce":
					sound.Bounce(Cfg.Clamp(d.vy / 12f, 0f, 1f), PanOf(d.at));
					efekty.OnBounce(d.at, d.vy);
					break;
				case "whiff":
					if (d.team == m.userTeam) sound.Ooh(0.7f);
					break;
				case "point":
					// gwizdek sędziego z opóźnieniem jak w hali, wiwat zależny od długości wymiany
					Invoke(nameof(WhistleLater), 0.28f);
					if (!trainer.active) {
						// Crowd gain is 0.7, plus 0.06 per touch capped at 0.6, plus 0.3 for an
						// ace or block; four touches ending in an ace give 1.24. A line call
						// within 0.08 of the line adds 0.2 and an "ooh".
						float g = 0.7f + Mathf.Min(0.6f, rallyTouches * 0.06f) + (d.reason == "as" || d.reason == "blok" ? 0.3f : 0);
						if (d.lineCall != null && Mathf.Abs(d.lineCall.signed) < 0.08f) { sound.Ooh(0.9f); g += 0.2f; }
						if (d.winner == us) sound.Cheer(g, -m.teams[us].side);
						else sound.Applause(0.5f + Mathf.Min(0.4f, rallyTouches * 0.04f));
					}
					break;
				case "newSet":
				case "matchOver":
					Invoke(nameof(HornLater), 0.6f);
					break;
			}
		}

		void WhistleLater() => sound.Whistle(false);
		void HornLater() {
			sound.Horn();
			sound.Cheer(1.4f, 0f);
		}

		/// <summary>
		/// A landing is noted only if the ball hit at or below 0.20; a higher contact, such as an
		/// antenna or block, clears the note so no mark is replayed.
		/// </summary>
		void NoteLanding(Ev d) {
			if (d.at.y > 0.20f) {
				landingNote = null;
				return;
			}
			Vector3 hv = match.ball.v;
			// Yaw comes from the horizontal velocity, and stretch is 1.15 + speed / 40 clamped to
			// 1.7: a speed of 10 gives 1.4, and 30 gives 1.9, clamped to 1.7.
			landingNote = (new Vector3(d.at.x, 0, d.at.z), match.time,
				Mathf.Atan2(-hv.z, hv.x), Cfg.Clamp(1.15f + Cfg.Hypot(hv.x, hv.z) / 40f, 1.15f, 1.7f));
		}

		void PlaceMark(Vector3 at, float yaw = 0, float stretch = 1.35f, float size = 1f) {
			// The mark sits 0.024 above the floor and is stretched along x by stretch × size so it
			// points along the ball's travel.
			ballMark.position = Js.ToUnity(new Vector3(at.x, 0.024f, at.z));
			ballMark.rotation = Quaternion.Euler(0f, -yaw * Mathf.Rad2Deg, 0f);
			ballMark.localScale = new Vector3(stretch * size, 1f, size);
		}

		void StartReplay() {
			// If the recorder cannot start, nothing else changes and play continues live.
			if (!recorder.Start(3.6f, 0.45f, float.PositiveInfinity)) return;
			net.SendReplay("normal", null);
			director.over = "replay";
			director.replayFocus = recorder.focus;
			// The landing mark is replayed only if the landing falls inside the recorded window;
			// it stays hidden until UpdateMarkReplay reaches that moment.
			if (landingNote != null && landingNote.Value.time >= recorder.t && landingNote.Value.time <= recorder.endT) {
				var n = landingNote.Value;
				markReplay = (n.at, n.time, n.yaw, n.stretch, false);
				director.replayLand = (n.at, n.time);
				ballMark.gameObject.SetActive(false);
			} else {
				markReplay = null;
				director.replayLand = null;
			}
			director.replayTime = recorder.t;
			director.cut = true;
		}

		void StartLineReplay(LineCall c) {
			if (!recorder.Start(1.3f, 0.22f, c.time + 0.45f)) return;
			net.SendReplay("line", c);
			lineReplay = (c, false);
			PlaceMark(c.at, 0, 1.35f);
			// The mark is placed now but shown only in EndReplay, together with the verdict.
			ballMark.gameObject.SetActive(false);
			director.over = "lineCam";
			director.lineCall = c;
			director.cut = true;
		}

		void StopReplayNow() {
			// A replay that is not playing is left alone, so calling this twice does no harm.
			if (!recorder.playing) return;
			recorder.Stop();
			EndReplay();
		}

		void EndReplay() {
			net.SendReplayEnd();
			if (lineReplay != null) {
				verdict = lineReplay.Value.call;
				ballMark.gameObject.SetActive(true);
				verdictTimer = 2.2f;
				lineReplay = null;
			}
			if (markReplay != null) {
				var m = markReplay.Value;
				// If the replay ended before the landing was reached, the mark is still placed
				// here at the enlarged size so it appears afterwards.
				if (!m.seen) PlaceMark(m.at, m.yaw, m.stretch, 1.7f);
				ballMark.gameObject.SetActive(true);
				markPulse.gameObject.SetActive(false);
				markReplay = null;
			}
			director.over = null;
			director.replayFocus = null;
			director.replayLand = null;
			director.cut = true;
		}

		void UpdateMarkReplay() {
			// This requires markReplay to be set; tt is negative before the landing and positive
			// after it.
			var m = markReplay.Value;
			float tt = recorder.t - m.time;
			director.replayTime = recorder.t;
			// zwalniamy przy upadku, potem wracamy do tempa powtórki
			recorder.speed = 0.45f - 0.2f * Mathf.Exp(-(tt / 0.30f) * (tt / 0.30f));
			// The mark is shown and flagged as seen on the first frame at or after the landing, so
			// this runs only once.
			if (!m.seen && tt >= 0) {
				markReplay = (m.at, m.time, m.yaw, m.stretch, true);
				PlaceMark(m.at, m.yaw, m.stretch, 1.7f);
				ballMark.gameObject.SetActive(true);
			}
			// The pulse lasts 0.6 s after the landing and grows with √u, so u = 0.25 gives a scale
			// of 0.575, while its colour fades as (1 - u)^1.5.
			float u = Cfg.Clamp(tt / 0.6f, 0, 1);
			bool pulse = tt >= 0 && u < 1;
			markPulse.gameObject.SetActive(pulse);
			if (pulse) {
				markPulse.position = Js.ToUnity(new Vector3(m.at.x, 0.026f, m.at.z));
				markPulse.localScale = Vector3.one * (0.2f + 0.75f * Mathf.Sqrt(u));
				pulseMat.color = Color.Lerp(Js.Hex(0x2a2010), Js.Hex(0xffd23f), Mathf.Pow(1 - u, 1.5f));
			}
		}

		void CameraAxes(out Vector3 fwd, out Vector3 rgt) {
			Vector3 f = cam.transform.forward;
			// Forward loses its vertical part and has its z flipped, and right is forward turned a
			// quarter turn in the ground plane; a camera looking straight down yields zero
			// vectors.
			fwd = new Vector3(f.x, 0f, -f.z).normalized;
			rgt = new Vector3(-fwd.z, 0f, fwd.x);
		}

		void UpdateAim() {
			Match m = match;
			CameraAxes(out Vector3 fwd, out Vector3 rgt);
			if (touch && m.userTeam >= 0) {
				TeamState opp = m.teams[1 - m.userTeam];
				// Drag pixels are scaled by dpi: at 320 dpi a one-inch drag moves the aim 5.6
				// units. An unknown dpi of 0 counts as 320, and dpi below 160 is treated as 160.
				float scale = 5.6f / Mathf.Max(160, Screen.dpi > 0 ? Screen.dpi : 320);
				Vector3 p = Cfg.ToWorld(opp.side, 4.5f, 0) + rgt * (input.aimDrag.x * scale) - fwd * (input.aimDrag.y * scale);
				m.aim = new Vector3(Cfg.Clamp(p.x, -14, 14), 0, Cfg.Clamp(p.z, -9, 9));
			} else if (started && m.userTeam >= 0 && m.assist < 2) {
				// Mouse aiming adds to the previous aim each frame, and ClampAim then keeps it
				// inside the opponent's side.
				m.aim = m.aim + rgt * (input.mouseDx * AIM_PX) - fwd * (input.mouseDy * AIM_PX);
				m.aim = m.ClampAim(1 - m.userTeam);
			}
		}

		void UpdateMove() {
			CameraAxes(out Vector3 fwd, out Vector3 rgt);
			float ax = (input.IsDown("KeyW") || input.IsDown("ArrowUp") ? 1 : 0) - (input.IsDown("KeyS") || input.IsDown("ArrowDown") ? 1 : 0);
			float ay = (input.IsDown("KeyD") || input.IsDown("ArrowRight") ? 1 : 0) - (input.IsDown("KeyA") || input.IsDown("ArrowLeft") ? 1 : 0);
			if (touch) { ax += input.touchMove.y; ay += input.touchMove.x; }
			Vector3 v = fwd * ax + rgt * ay;
			// A diagonal key press, of length √2, is cut back to 1, while smaller analog touch
			// input is kept as it is.
			if (v.sqrMagnitude > 1f) v.Normalize();
			match.userMove = v;
		}

		string TouchContext() {
			Match m = match;
			int us = m.userTeam;
			// The order matters: replay and skip are checked before the idle test, so spectators
			// and assist-2 users still get those controls.
			if (started && recorder.playing && !paused) return "replay";
			if (started && !paused && !net.Active && pendingLine == null && match.CanSkipPrep) return "skip";
			if (!started || us < 0 || m.assist >= 2 || recorder.playing || paused || (trainer.active && trainer.RepState == "done"))
				return "idle";
			if (m.phase == "serve" && m.serving == us && !m.serveStarted) return "serve";
			Plan pl = m.plan;
			// Both receive and set plans for our team map to the set control; a live ball held by
			// the other side offers a block.
			if (m.ballLive && pl != null && pl.team == us && (pl.kind == "receive" || pl.kind == "set")) return "set";
			if (m.ballLive && pl != null && pl.team == us && pl.kind == "attack") return "attack";
			if (m.ballLive && m.possession != us) return "block";
			return "idle";
		}
	}
}
