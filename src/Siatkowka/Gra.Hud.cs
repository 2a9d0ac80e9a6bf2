/*
 * Draws the immediate-mode GUI for the partial Gra class: the in-match HUD, the touch controls,
 * and the menu, team-pick, settings and licence-block screens. Each Draw method takes the screen
 * size W and H and sizes every rectangle as a fraction of H or W, so the layout scales with
 * resolution. The methods read shared Gra state such as match, recorder, trainer, input and touch.
 * They change screen, paused and the settings fields, and store those settings through
 * PlayerPrefs. GUI.Button both draws a button and reports a click in the same call, so each action
 * runs as soon as the screen is redrawn.
 */
using System;
using UnityEngine;

namespace Siatkowka
{
    public partial class Gra : MonoBehaviour
    {
        // ---- GUI: wskaźniki meczu ----
        void DrawHud(float W, float H)
        {
            var m = match;
            // The row unit is u. With H = 1080, u is 48.6 px, so a scoreboard row is 6.4u, about
            // 311 px wide, and the second row starts 1.05u lower.
            float u = H * 0.045f;
            // The trainer status is read only while a game is running and no replay is playing. A
            // non-null status puts the HUD in training mode, and the loop condition st == null
            // below then hides both scoreboard rows.
            var st = started && !recorder.playing ? trainer.Status() : null;
            if (st != null)
            {
                var ts = st.Value;
                var r = new Rect(H * 0.03f, H * 0.03f, H * 1.25f, u);
                Fill(r, new Color(0.04f, 0.06f, 0.1f, 0.82f));
                // ts.ci is zero-based, so one is added for display; done/need and pts are shown as
                // they are.
                Label(r, "Trening " + (ts.ci + 1) + "/" + ts.count + " · " + ts.name + " · Powtórzenie " + ts.done + "/" + ts.need + " · Punkty " + ts.pts, sSmall);
            }
            for (int i = 0; i < 2 && st == null; i++)
            {
                var team = m.teams[i];
                var r = new Rect(H * 0.03f, H * 0.03f + i * u * 1.05f, u * 6.4f, u);
                Fill(r, new Color(0.04f, 0.06f, 0.1f, 0.82f));
                var f = Arena.Flag(team.cfg.code);
                if (f != null) GUI.DrawTexture(new Rect(r.x + u * 0.12f, r.y + u * 0.2f, u * 0.8f, u * 0.6f), f);
                else Fill(new Rect(r.x, r.y, u * 0.28f, u), Js.Hex(team.cfg.shirt == "#ffffff" || team.cfg.shirt == "#f2f2f4" ? team.cfg.trim : team.cfg.shirt));
                Label(new Rect(r.x + u * 0.85f, r.y, u * 2.0f, u), team.cfg.code, sMid);
                Label(new Rect(r.x + u * 2.70f, r.y, u * 1.2f, u), m.sets[i].ToString(), sMid, Js.Hex(0xFFD23F));
                Label(new Rect(r.x + u * 4.0f, r.y, u * 1.6f, u), m.score[i].ToString(), sBig);
                // A dot at the right end of the row marks the team whose index equals m.serving.
                if (m.serving == i) Circle(new Vector2(r.xMax - u * 0.35f, r.y + u * 0.5f), u * 0.14f, Js.Hex(0xFFD23F));
            }
            // The speed text sits 2.2u down, just under the two scoreboard rows, and shows only
            // while speedTimer is above zero.
            if (speedTimer > 0 && speedText != null) Label(new Rect(H * 0.03f, H * 0.03f + u * 2.2f, u * 9f, u), speedText, sSmall);
            Label(new Rect(W - H * 0.62f, H * 0.02f, H * 0.4f, H * 0.04f), director.Label, sSmall);
            Label(new Rect(W - H * 0.2f, H * 0.02f, H * 0.18f, H * 0.04f), fps + " FPS", sSmall);
            if (toastTimer > 0 && !string.IsNullOrEmpty(toastText))
            {
                // toastKind picks the colour: "good" and "bad" have their own colours, and any
                // other value, including null, gives white.
                var cc = toastKind == "good" ? Js.Hex(0x6DFF8A) : toastKind == "bad" ? Js.Hex(0xFF6A6A) : Color.white;
                Label(new Rect(W * 0.15f, H * 0.12f, W * 0.7f, H * 0.08f), toastText, sBig, cc);
            }
            if (recorder.playing) Label(new Rect(W * 0.4f, H * 0.2f, W * 0.2f, H * 0.05f), "● POWTÓRKA", sMid, Js.Hex(0xFF5A5A));
            if (card != null)
            {
                var c = card.Value;
                var r = new Rect(W * 0.5f - H * 0.55f, H * 0.2f, H * 1.1f, H * 0.3f);
                Fill(r, new Color(0.04f, 0.06f, 0.11f, 0.9f));
                Label(new Rect(r.x, r.y + H * 0.015f, r.width, H * 0.04f), c.note.ToUpper(), sSmall, Js.Hex(0xFFD23F));
                Label(new Rect(r.x, r.y + H * 0.055f, r.width, H * 0.06f), c.name, sBig);
                Label(new Rect(r.x + H * 0.04f, r.y + H * 0.12f, r.width - H * 0.08f, H * 0.17f), c.body, sSmall);
            }
            if (slowmoAlpha > 0.02f)
                Label(new Rect(W * 0.4f, H * 0.26f, W * 0.2f, H * 0.04f), "◷ " + slowmoText, sSmall, new Color(1, 0.85f, 0.25f, slowmoAlpha));
            if (verdict != null)
            {
                var v = verdict;
                // signed is multiplied by 100 and shown as centimetres. When in, a value of 0.15
                // or less counts as touching the line, and anything larger shows (signed −
                // 0.15)·100; for example, 0.40 gives 25 cm. When out, -signed·100 is rounded with
                // a minimum of 1, so -0.003 rounds to 0 and is shown as 1 cm.
                string txt = v.isIn ? (v.signed <= 0.15f ? "Piłka dotyka linii" : Mathf.RoundToInt((v.signed - 0.15f) * 100) + " cm od linii") : Mathf.Max(1, Mathf.RoundToInt(-v.signed * 100)) + " cm za linią";
                var r = new Rect(W * 0.35f, H * 0.3f, W * 0.3f, H * 0.17f);
                Fill(r, new Color(0.03f, 0.05f, 0.09f, 0.85f));
                Label(new Rect(r.x, r.y + H * 0.01f, r.width, H * 0.04f), "Sprawdzenie linii · linia " + v.line, sSmall);
                Label(new Rect(r.x, r.y + H * 0.05f, r.width, H * 0.06f), v.isIn ? "W BOISKU" : "AUT", sBig, v.isIn ? Js.Hex(0x6DFF8A) : Js.Hex(0xFF5A5A));
                Label(new Rect(r.x, r.y + H * 0.11f, r.width, H * 0.04f), txt, sSmall);
            }
            if (m.charge != null)
            {
                // The fill width below is r.width·p, so p = 0.5 fills half the bar. The colour
                // changes above 0.55 and again above 0.9.
                float p = m.ChargePower();
                // On touch screens the bar is larger and lower, in the same rectangle that
                // DrawTouch uses for its timing gauge.
                var r = touch ? new Rect(W * 0.32f, H * 0.9f, W * 0.36f, H * 0.035f) : new Rect(W * 0.35f, H * 0.78f, W * 0.3f, H * 0.025f);
                // The first fill is a 4-pixel dark frame drawn around the bar before the bar
                // background.
                Fill(new Rect(r.x - 4, r.y - 4, r.width + 8, r.height + 8), new Color(0, 0, 0, 0.55f));
                Fill(r, new Color(0.10f, 0.12f, 0.16f, 0.90f));
                Fill(new Rect(r.x, r.y, r.width * p, r.height), p > 0.9f ? Js.Hex(0xFF5A5A) : p > 0.55f ? Js.Hex(0x6DFF8A) : Js.Hex(0xFFD23F));
                if (touch) Label(new Rect(r.x, r.y - H * 0.045f, r.width, H * 0.04f), "Siła " + Mathf.RoundToInt(p * 100) + "%", sTiny);
            }

            // typy uderzenia przy rozegraniu
            int t = m.userTeam; var pl = m.plan;
            // The attack-type strip shows only with keyboard and mouse, for a user-controlled team
            // (t ≥ 0), with m.assist below 2, while the current plan is an attack by that team.
            if (!touch && started && !recorder.playing && t >= 0 && m.assist < 2 && pl != null && pl.kind == "attack" && pl.team == t)
            {
                var types = new[] { "1 Mocny", "2 Plas", "3 Kiwka", "4 Dołem" };
                var keys = new[] { "mocny", "plas", "kiwka", "dolem" };
                for (int i = 0; i < 4; i++)
                {
                    var r = new Rect(W * 0.5f - H * 0.44f + i * H * 0.22f, H * 0.7f, H * 0.2f, H * 0.045f);
                    // A null plan.type is treated as "mocny", so the first box is highlighted by
                    // default.
                    Fill(r, (pl.type ?? "mocny") == keys[i] ? new Color(1, 0.82f, 0.25f, 0.9f) : new Color(0, 0, 0, 0.55f));
                    Label(r, types[i], sSmall);
                }
            }
            // opcje rozegrania przy siatce
            if (!touch && started && !recorder.playing && m.setOptions != null)
            {
                if (m.setPreview != null)
                {
                    foreach (var o in m.setOptions)
                    {
                        Vector3 wp;
                        var mine = m.teams[t];
                        // The world anchor of each option depends on o.pick. mine.side multiplies
                        // x, so the "pipe" and default anchors mirror to the user team's half of
                        // the court.
                        if (o.pick == "dump") wp = new Vector3(o.A.pos.x, o.A.feetY + 2.75f * o.A.k, o.A.pos.z);
                        else if (o.pick == "pipe") wp = new Vector3(mine.side * 3.6f, 2.4f, 0f);
                        else wp = new Vector3(mine.side * 1.4f, 2.6f, m.LaneZ(mine, o.A));
                        var sp = cam.WorldToScreenPoint(Js.ToUnity(wp));
                        // A negative z means the point is behind the camera, and that option is
                        // skipped rather than drawn at a mirrored position.
                        if (sp.z < 0) continue;
                        float cx = Cfg.Clamp(sp.x, 60f, W - 60f);
                        // Screen points count y from the bottom, but GUI rectangles count from the
                        // top, hence H − sp.y. Clamping keeps the label box at least 60 px from
                        // the sides and between 70 px from the top and 90 px from the bottom.
                        float cy = Cfg.Clamp(H - sp.y, 70f, H - 90f);
                        var r = new Rect(cx - H * 0.06f, cy - H * 0.035f, H * 0.12f, H * 0.07f);
                        // The option whose pick matches the previewed pick is filled in the
                        // highlight colour.
                        bool arm = m.setPreview.Value.pick == o.pick;
                        Fill(r, arm ? new Color(1f, 0.82f, 0.25f, 0.92f) : new Color(0.04f, 0.06f, 0.1f, 0.8f));
                        Label(new Rect(r.x, r.y, r.width, r.height * 0.55f), o.key, sMid);
                        Label(new Rect(r.x, r.y + r.height * 0.50f, r.width, r.height * 0.50f), o.label, sTiny);
                        var hold = m.setHold;
                        if (hold != null && hold.Value.pick == o.pick)
                        {
                            var bar = new Rect(r.x, r.yMax + 2f, r.width, H * 0.012f);
                            Fill(bar, new Color(0f, 0f, 0f, 0.7f));
                            // The green band runs from SET_ZONE.x to SET_ZONE.y as fractions of
                            // the bar width. If SET_ZONE were (0.6, 0.8) on a 120 px bar, the band
                            // would cover 72–96 px.
                            Fill(new Rect(bar.x + bar.width * Match.SET_ZONE.x, bar.y, bar.width * (Match.SET_ZONE.y - Match.SET_ZONE.x), bar.height), new Color(0.3f, 0.9f, 0.4f, 0.6f));
                            // A null SetHoldValue is drawn as zero width, so only the empty bar
                            // and the band show.
                            Fill(new Rect(bar.x, bar.y, bar.width * (m.SetHoldValue() ?? 0f), bar.height), Color.white);
                        }
                    }
                }
            }

            var hint = HintText();
            // The hint moves up to 60% of the height on touch screens, which keeps it above the
            // thumb controls and the gauge.
            if (!string.IsNullOrEmpty(hint)) Label(new Rect(W * 0.1f, H * (touch ? 0.6f : 0.88f), W * 0.8f, H * 0.08f), hint, sSmall);

            // Once a game has started, the footer is prefixed with the mode: training, the ASSIST
            // entry for m.assist when the user controls a team, or the spectator text.
            Label(new Rect(H * 0.03f, H * 0.95f, W, H * 0.04f), (started ? (trainer.active ? "Trening · N – następne ćwiczenie" : m.userTeam >= 0 ? ASSIST[m.assist] : "Tryb widza") + " · " : "") + "Esc – menu · F1–F5 – kamery", sTiny);
            // The touch controls are drawn last, so they sit on top of every other HUD element.
            if (touch && input.touchVisible) DrawTouch(W, H);
        }
        void DrawTouch(float W, float H)
        {
            // A button with an empty code is absent and draws nothing. A button marked off is
            // grey, and otherwise its alpha rises from 0.5 to 0.85 while it is held down.
            void Btn(Wejscie.Button b, Color col)
            {
                if (string.IsNullOrEmpty(b.code)) return;
                Circle(b.c, b.r, b.off ? new Color(0.4f, 0.4f, 0.4f, 0.3f) : new Color(col.r, col.g, col.b, b.down ? 0.85f : 0.5f));
                Label(new Rect(b.c.x - b.r, b.c.y - b.r, 2 * b.r, 2 * b.r), b.label, sSmall);
                // While a button is gauging, it shows a timing gauge in the same rectangle as the
                // charge bar: a green band from SET_ZONE and a white 6-pixel marker at the b.gauge
                // fraction.
                if (b.gauging)
                {
                    Circle(b.c, b.r * 1.12f, new Color(1f, 0.85f, 0.3f, 0.35f));
                    var g = new Rect(W * 0.32f, H * 0.9f, W * 0.36f, H * 0.035f);
                    Fill(new Rect(g.x - 4, g.y - 4, g.width + 8, g.height + 8), new Color(0, 0, 0, 0.55f));
                    Fill(g, new Color(0.10f, 0.12f, 0.16f, 0.90f));
                    Fill(new Rect(g.x + g.width * Match.SET_ZONE.x, g.y, g.width * (Match.SET_ZONE.y - Match.SET_ZONE.x), g.height), new Color(0.3f, 0.9f, 0.4f, 0.75f));
                    Fill(new Rect(g.x + g.width * b.gauge - 3, g.y - 6, 6, g.height + 12), Color.white);
                    Label(new Rect(g.x, g.y - H * 0.045f, g.width, H * 0.04f), b.label + " – puść w zielonym", sTiny);
                }
            }
            // When the stick is not in use, its base is drawn at the rest point and the knob is
            // centred on the base.
            Vector2 og = input.stickOn ? input.stickOrigin : input.stickRest;
            Vector2 kn = input.stickOn ? input.stickKnob : og;
            Circle(og, input.stickR, new Color(1, 1, 1, 0.16f));
            Circle(kn, input.stickR * 0.45f, new Color(1, 1, 1, 0.45f));
            Btn(input.action, new Color(1f, 0.8f, 0.2f));
            foreach (var b in input.small) Btn(b, new Color(0.3f, 0.6f, 1f));
            Btn(input.pauseBtn, new Color(0.2f, 0.2f, 0.25f));
            Btn(input.camBtn, new Color(0.2f, 0.2f, 0.25f));
        }
        Rect Panel(float W, float H, float w, float h)
        {
            // The rectangle is centred by halving the leftover space, e.g. W = 1920 and w = 900
            // give x = 510.
            var r = new Rect((W - w) / 2, (H - h) / 2, w, h);
            // The whole screen is dimmed before the panel is drawn, so the panel appears over the
            // dimmed game.
            Fill(new Rect(0, 0, W, H), new Color(0.02f, 0.03f, 0.06f, 0.55f));
            Fill(r, new Color(0.05f, 0.07f, 0.12f, 0.93f));
            return r;
        }

        // ---- GUI: menu, wybór drużyny, ustawienia ----
        void DrawMenu(float W, float H)
        {
            var box = Panel(W, H, H * 0.90f, H * 0.92f);
            Label(new Rect(box.x, box.y + H * 0.03f, box.width, H * 0.07f), "SIATKÓWKA 3D", sBig, Js.Hex(0xFFD23F));
            Label(new Rect(box.x, box.y + H * 0.10f, box.width, H * 0.04f), "Unity · realistyczni zawodnicy · fizyka z wersji v28", sSmall);

            // The row count is used only to size buttons. There are six base rows, one more for
            // the resume row when a started game is paused, and one more for substitutions when
            // the user also controls a team outside training.
            int rows = 6 + (paused && started ? 1 : 0) + (paused && started && !trainer.active && match.userTeam >= 0 ? 1 : 0);
            // Row height is the smaller of 8.5% of H and the free height split over the rows with
            // 15% gaps. For H = 1000 with 8 rows: (920 − 240) / 9.2 ≈ 73.9 px, which is below the
            // 85 px cap.
            float y = box.y + H * 0.16f, rh = Mathf.Min(H * 0.085f, (box.height - H * 0.24f) / (rows * 1.15f));
            float bw = box.width * 0.78f, bx = box.x + (box.width - bw) / 2;
            // In a network match the resume button takes 48% of the width so that the leave button
            // can share its row.
            if (paused && started && GUI.Button(new Rect(bx, y, bw * (net.Active ? 0.48f : 1), rh), "Wróć do gry", sBtn)) { paused = false; screen = "gra"; }
            if (paused && started && net.Active && GUI.Button(new Rect(bx + bw * 0.52f, y, bw * 0.48f, rh), "Opuść mecz", sBtn)) LeaveNetMatch();
            // y moves once for that shared row, whether it holds one button or two.
            if (paused && started) y += rh * 1.15f;
            if (paused && started && !trainer.active && match.userTeam >= 0)
            { if (GUI.Button(new Rect(bx, y, bw, rh), "Zmiany i zawodnicy (Z)", sBtn)) OpenSubs(); y += rh * 1.15f; }
            // The y += after each unbraced if is a separate statement, so the row advances whether
            // or not the button was clicked.
            if (GUI.Button(new Rect(bx, y, bw, rh), "Mecz towarzyski", sBtn)) screen = "wybor"; y += rh * 1.15f;
            // Opening the career from a paused match first leaves the match through BackToMenu.
            if (GUI.Button(new Rect(bx, y, bw * 0.49f, rh), "Kariera", sBtn)) { if (paused && started) { paused = false; BackToMenu(); } OpenCareer(); }
            if (GUI.Button(new Rect(bx + bw * 0.51f, y, bw * 0.49f, rh), "Trening", sBtn)) StartTraining(); y += rh * 1.15f;
            if (GUI.Button(new Rect(bx, y, bw, rh), "Oglądaj mecz AI", sBtn)) StartGame(-1, null, null, null); y += rh * 1.15f;
            // Three buttons share the row with two gaps of 0.1·rh, so 3·tw + 0.2·rh equals bw.
            float tw = (bw - rh * 0.2f) / 3;
            if (GUI.Button(new Rect(bx, y, tw, rh), konto.gracz != null ? konto.Nick : "Konto", sBtn)) { screen = "konto"; konto.Refresh(); }
            if (GUI.Button(new Rect(bx + tw + rh * 0.1f, y, tw, rh), "Znajomi" + (invites > 0 ? " (" + invites + ")" : ""), sBtn)) OpenFriends();
            if (GUI.Button(new Rect(bx + 2 * (tw + rh * 0.1f), y, tw, rh), "Ranking", sBtn)) OpenRanking();
            y += rh * 1.15f;
            if (GUI.Button(new Rect(bx, y, bw, rh), "Ustawienia", sBtn)) screen = "ustawienia"; y += rh * 1.15f;
            // The quit button is not drawn when the platform is "web".
            if (Licencja.Platforma != "web" && GUI.Button(new Rect(bx, y, bw, rh), "Wyjdź", sBtn)) Application.Quit();
            // The update button is anchored to the bottom of the box rather than to the running y.
            if (Licencja.UpdateAvailable && Licencja.Platforma != "web" && GUI.Button(new Rect(bx, box.yMax - H * 0.135f, bw, H * 0.055f), "Dostępna nowa wersja " + Licencja.aktualizacjaWersja + " – pobierz", sSmallBtn))
                Licencja.OpenUpdate();
            Label(new Rect(box.x, box.yMax - H * 0.07f, box.width, H * 0.05f), touch ? "Lewy kciuk – ruch · prawy – akcje" : "WASD – ruch · mysz – cel · LPM – siła / wyskok · 1–4, Q – rozegranie i rodzaj ataku", sTiny);
        }

        // ---- GUI: ekran blokady licencji ----
        void DrawBlocked(float W, float H)
        {
            Fill(new Rect(0, 0, W, H), new Color(0.03f, 0.04f, 0.07f, 1f));
            var box = Panel(W, H, Mathf.Min(W * 0.9f, H * 1.3f), H * 0.7f);
            // The local net shadows the field of the same name and only chooses which heading to
            // show.
            bool net = Licencja.stan == Licencja.Stan.BrakSieci;
            Label(new Rect(box.x, box.y + H * 0.04f, box.width, H * 0.07f), net ? "Potrzebne połączenie z internetem" : "Ta kopia gry jest wyłączona", sBig, Js.Hex(0xFFD23F));
            Label(new Rect(box.x + box.width * 0.06f, box.y + H * 0.14f, box.width * 0.88f, H * 0.18f), Licencja.komunikat, sSmall);
            // Substring(0, 8) needs Licencja.Id to be at least eight characters long, or it
            // throws.
            Label(new Rect(box.x, box.y + H * 0.33f, box.width, H * 0.04f), "Identyfikator instalacji: " + Licencja.Id.Substring(0, 8) + " · wersja 1.0.1", sTiny);
            float bw = box.width * 0.36f, bh = H * 0.08f, by = box.yMax - H * 0.15f;
            if (GUI.Button(new Rect(box.x + box.width * 0.10f, by, bw, bh), "Pobierz nową wersję", sBtn)) Licencja.OpenUpdate();
            // While Licencja.busy is set, the button text changes, but a click still calls Check.
            if (GUI.Button(new Rect(box.x + box.width * 0.54f, by, bw, bh), Licencja.busy ? "Sprawdzam…" : "Sprawdź ponownie", sBtn)) Licencja.Check();
        }

        // ---- GUI: wybór drużyny i hali ----
        void DrawPick(float W, float H)
        {
            var box = Panel(W, H, Mathf.Min(W * 0.92f, H * 1.7f), H * 0.86f);
            Label(new Rect(box.x, box.y + H * 0.02f, box.width, H * 0.06f), pickOnline ? "Mecz ze znajomym · " + siec.peer : "Mecz towarzyski", sBig);
            var teams = Teams.DB;
            float cw = box.width * 0.42f, lh = H * 0.055f;
            for (int side = 0; side < 2; side++)
            {
                float sx = box.x + box.width * (side == 0 ? 0.05f : 0.53f);
                Label(new Rect(sx, box.y + H * 0.09f, cw, H * 0.04f), side == 0 ? "Twoja drużyna" : pickOnline ? "Drużyna: " + siec.peer : "Rywal", sMid);
                for (int i = 0; i < teams.Count; i++)
                {
                    // Each column highlights its own selection, pickHome on the left and pickAway
                    // on the right.
                    bool sel = (side == 0 ? pickHome : pickAway) == i;
                    var r = new Rect(sx, box.y + H * 0.14f + i * lh, cw, lh * 0.9f);
                    Fill(r, sel ? new Color(1f, 0.82f, 0.25f, 0.9f) : new Color(0.10f, 0.13f, 0.20f, 0.9f));
                    var f = Arena.Flag(teams[i].code);
                    if (f != null) GUI.DrawTexture(new Rect(r.x + lh * 0.12f, r.y + r.height * 0.15f, r.height * 0.93f, r.height * 0.7f), f);
                    // An invisible button covers the whole row, so clicking anywhere in it selects
                    // the team; the label is drawn afterwards so it shows above.
                    if (GUI.Button(r, "", GUIStyle.none))
                    {
                        if (side == 0) pickHome = i; else pickAway = i;
                        // Home and away must stay different. If a pick matches the other side, the
                        // other side moves to the next index, wrapping round; with 10 teams,
                        // choosing 9 at home while away is 9 sets away to 0.
                        if (pickHome == pickAway) { if (side == 0) pickAway = (i + 1) % teams.Count; else pickHome = (i + 1) % teams.Count; }
                    }
                    Label(new Rect(r.x + lh * 1.2f, r.y, r.width, r.height), teams[i].rank + ". " + teams[i].name + " (" + teams[i].code + ")", sSmall);
                }
            }
            var a = Arena.ARENAS[pickArena];
            // Each click moves to the next arena and wraps at the end of ARENAS.
            if (GUI.Button(new Rect(box.x + box.width * 0.05f, box.yMax - H * 0.12f, box.width * 0.42f, H * 0.075f), "Hala: " + a.name + " (" + a.city + ")", sBtn)) pickArena = (pickArena + 1) % Arena.ARENAS.Length;
            // Going back from an online pick returns to the "siec" screen and clears pickOnline;
            // otherwise it returns to the menu.
            if (GUI.Button(new Rect(box.x + box.width * 0.53f, box.yMax - H * 0.12f, box.width * 0.20f, H * 0.075f), "Wstecz", sBtn)) { if (pickOnline) { pickOnline = false; screen = "siec"; } else screen = "menu"; }
            if (GUI.Button(new Rect(box.x + box.width * 0.75f, box.yMax - H * 0.12f, box.width * 0.20f, H * 0.075f), "Graj!", sBtn))
            {
                // An online pick hands the teams and arena to StartNetHost, and a local one starts
                // a game with the user as team 0.
                if (pickOnline) StartNetHost(teams[pickHome], teams[pickAway], a);
                else StartGame(0, teams[pickHome], teams[pickAway], a);
            }
        }

        void DrawSettings(float W, float H)
        {
            var box = Panel(W, H, H * 1.25f, H * 0.96f);
            Label(new Rect(box.x, box.y + H * 0.02f, box.width, H * 0.06f), "Ustawienia", sBig);
            float y = box.y + H * 0.12f, rh = H * 0.08f, bw = box.width * 0.84f, bx = box.x + box.width * 0.08f;
            // Set length cycles 25 → 15 → 5 → 25, and any other stored value jumps to 25.
            if (GUI.Button(new Rect(bx, y, bw, rh), "Set do " + setPoints + " punktów", sBtn)) { setPoints = setPoints == 25 ? 15 : setPoints == 15 ? 5 : 25; PlayerPrefs.SetInt("punkty", setPoints); }
            y += rh * 1.15f;
            // (setsToWin % 3) + 1 cycles 1 → 2 → 3 → 1.
            if (GUI.Button(new Rect(bx, y, bw, rh), "Mecz do " + setsToWin + (setsToWin == 1 ? " wygranego seta" : " wygranych setów"), sBtn)) { setsToWin = (setsToWin % 3) + 1; PlayerPrefs.SetInt("sety", setsToWin); }
            y += rh * 1.15f;
            // The new assist level reaches the running match only when a started game has a
            // user-controlled team.
            if (GUI.Button(new Rect(bx, y, bw, rh), ASSIST[assistSetting], sBtn)) { assistSetting = (assistSetting + 1) % 3; PlayerPrefs.SetInt("asysta", assistSetting); if (started && match.userTeam >= 0) match.assist = assistSetting; }
            y += rh * 1.15f;
            // Difficulty is written to match even when no game has started.
            if (GUI.Button(new Rect(bx, y, bw, rh), "Poziom trudności: " + Match.DIFFICULTY[difficulty].name, sBtn)) { difficulty = (difficulty + 1) % 3; PlayerPrefs.SetInt("trudnosc", difficulty); match.difficulty = difficulty; }
            y += rh * 1.15f;
            // Touch devices store the sound level under a separate key, and a sample hit sound
            // plays at once so the new level can be heard.
            if (GUI.Button(new Rect(bx, y, bw, rh), "Dźwięk: " + SOUND_NAMES[soundSetting], sBtn)) { soundSetting = (soundSetting + 1) % 3; PlayerPrefs.SetInt(touch ? "dzwiekTelefon" : "dzwiek", soundSetting); sound.SetLevel(Dzwiek.LEVELS[soundSetting]); sound.Hit("spike", 0.7f, 0f); }
            y += rh * 1.15f;
            // Three smaller buttons share this row, with the same width rule as the account row in
            // the menu.
            float ew = (bw - rh * 0.2f) / 3;
            if (GUI.Button(new Rect(bx, y, ew, rh), FPS_NAMES[fpsSetting], sSmallBtn)) { fpsSetting = (fpsSetting + 1) % FPS_OPTS.Length; PlayerPrefs.SetInt("plynnosc", fpsSetting); Wyglad.ApplyFrameRate(FPS_OPTS[fpsSetting]); }
            if (GUI.Button(new Rect(bx + ew + rh * 0.1f, y, ew, rh), RES_NAMES[resSetting], sSmallBtn)) { resSetting = (resSetting + 1) % RES_OPTS.Length; PlayerPrefs.SetInt("rozdzielczosc", resSetting); Wyglad.ApplyResolution(RES_OPTS[resSetting]); }
            // 1 − fxSetting flips the value between 0 and 1, and Wyglad.Setup is called again on
            // the camera with the new state.
            if (GUI.Button(new Rect(bx + 2 * (ew + rh * 0.1f), y, ew, rh), fxSetting == 1 ? "Efekty obrazu: wł." : "Efekty obrazu: wył.", sSmallBtn)) { fxSetting = 1 - fxSetting; PlayerPrefs.SetInt("efekty", fxSetting); Wyglad.Setup(cam, fxSetting == 1); }
            y += rh * 1.05f;
            // This line only shows the current screen size, maximum refresh rate and measured
            // frame rate.
            Label(new Rect(bx, y, bw, H * 0.035f), "Ekran " + Screen.width + "×" + Screen.height + " · " + Wyglad.RefreshMax + " Hz · teraz " + fps + " kl./s", sTiny, Js.Hex(0x9FB3D1));
            y += H * 0.045f;
            // Leaving settings also notifies konto through SettingsChanged.
            if (GUI.Button(new Rect(bx, y, bw, rh), "Wróć", sBtn)) { screen = "menu"; konto.SettingsChanged(); }
        }

        void OpenSubs()
        {
            // Opening the substitution screen pauses play and clears any previous selection:
            // subOut, cardAthlete and cardPlayer.
            paused = true; subOut = null; cardAthlete = null; cardPlayer = null; screen = "zmiany";
        }
        /// <summary>
        /// Closing substitutions resumes the match and returns to the "gra" screen.
        /// </summary>
        void CloseSubs() { paused = false; screen = "gra"; }
    }
}
