/*
 * Runs a showcase scene in which one athlete plays each KLIPY entry in turn with a scripted ball,
 * while the other stands still and the user orbits the camera. Start builds the camera, arena,
 * ball and both athletes. Given -film or -klipy with a folder, Start also launches a coroutine
 * that renders PNG frame sheets and then quits; the filming flag makes Update do nothing
 * meanwhile. StartClip begins an action and PlanBall fixes a ball path once, after which BallAt
 * places the ball along that path from the action's clock.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Siatkowka
{
    /// Pokaz zawodnika: POL pokazuje co umie, BRA stoi na linii. BRA się nie rusza.
    public class PokazZawodnika : MonoBehaviour
    {
        /// <summary>
        /// name selects the action for Play and the Pozy.Actions lookup, and jump is the jump
        /// height handed to the action. film lists the action times at which Film captures frames,
        /// one sheet column each.
        /// </summary>
        private static readonly Klip[] KLIPY = {
            new Klip { name = "spike", jump = ATHLETE.spikeJump, label = "Atak", film = new[] { 0.14f, 0.30f, 0.48f, 0.60f, 0.70f, 0.78f, 0.92f, 1.05f, 1.22f, 1.40f } },
            new Klip { name = "spikeQuick", jump = 0.85f, label = "Atak – krótka", film = new[] { 0.05f, 0.14f, 0.24f, 0.32f, 0.50f, 0.74f, 0.90f } },
            new Klip { name = "serveJump", jump = ATHLETE.serveJump, label = "Zagrywka z wyskoku", film = new[] { 0.30f, 0.55f, 0.80f, 0.98f, 1.10f, 1.22f, 1.33f, 1.45f, 1.59f, 1.80f } },
            new Klip { name = "block", jump = ATHLETE.blockJump, label = "Blok",       film = new[] { 0.12f, 0.28f, 0.42f, 0.54f, 0.72f, 0.95f } },
            new Klip { name = "set",      jump = 0f, label = "Wystawa",    film = new[] { 0.12f, 0.28f, 0.42f, 0.55f, 0.75f } },
            new Klip { name = "bump",     jump = 0f, label = "Przyjęcie",  film = new[] { 0.10f, 0.24f, 0.38f, 0.50f, 0.70f } },
            new Klip { name = "dive",       jump = 0f, label = "Obrona – rzut", film = new[] { 0.20f, 0.42f, 0.70f, 1.00f, 1.30f } },
            new Klip { name = "serveFloat", jump = 0f, label = "Zagrywka flot",  film = new[] { 0.15f, 0.30f, 0.50f, 0.65f, 0.80f, 1.00f, 1.30f } },
            new Klip { name = "celebrate", jump = 0.28f, label = "Radość",   film = new[] { 0.20f, 0.50f, 0.80f, 1.10f, 1.50f } }
        };

        private class Klip
        {
            public string name;
            public string label;
            public float jump;
            public float[] film;
        }

        private Camera cam;
        private Athlete pol, bra;
        private Transform ballMesh;
        /// <summary>
        /// Index of the next KLIPY entry for the interactive loop; it wraps to 0 after the last
        /// entry.
        /// </summary>
        private int next;
        /// <summary>
        /// contactPos is the contact point, T the action time of contact, v0 the incoming velocity and
        /// vOut the outgoing velocity. Null means no ball for the current clip.
        /// </summary>
        private (Vector3 contactPos, float T, Vector3 v0, Vector3 vOut)? ballPath;
        private GUIStyle style;
        /// <summary>
        /// Set when a capture coroutine runs. Update then returns at once, so only the coroutine
        /// moves the athlete and the camera.
        /// </summary>
        private bool filming;

        private void Start()
        {
            Application.targetFrameRate = 60;
            QualitySettings.shadowDistance = 30f;
            QualitySettings.antiAliasing = 4;

            var camGo = new GameObject("Main Camera") { tag = "MainCamera" };
            cam = camGo.AddComponent<Camera>();
            camGo.AddComponent<AudioListener>();
            cam.fieldOfView = 40f;
            cam.nearClipPlane = 0.05f;

            new Arena(Arena.ARENAS[0], cam);

            var mat = Js.Mat(Js.Hex("#f7c800"), 0.45f);
            ballMesh = Js.Mesh(Geo.Sphere(PHYS.ballR, 28, 18).ToMesh("piłka"), mat, null,
                0, 0f, 0f, true, "Piłka");

            pol = MakeAthlete("POL", -1f, 197, "POL-0", 16);
            bra = MakeAthlete("BRA", 1f, 201, "BRA-0", 9);
            pol.Teleport(-2.2f, -0.4f, Mathf.PI / 2);
            bra.Teleport(2.2f, 0.6f, -Mathf.PI / 2);

            var args = Environment.GetCommandLineArgs();
            // The loop stops one short of the end because each flag takes the folder that follows
            // it. A flag given as the last argument is ignored.
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "-film") { filming = true; StartCoroutine(Film(args[i + 1])); }
                if (args[i] == "-klipy") { filming = true; StartCoroutine(Klipy(args[i + 1])); }
            }
        }

        private static Athlete MakeAthlete(string code, float side, int height, string id, int number)
        {
            var def = Teams.ByCode(code);
            var cfg = new TeamCfg
            {
                code = def.code, name = def.name, side = side,
                shirt = def.shirt, trim = def.trim, shorts = def.shorts,
                number = def.number, shoe = def.shoe
            };
            var pl = new Player
            {
                id = id, name = def.name, role = "OH", number = number, height = height,
                stats = new Stats { atk = 80, blk = 78, rec = 76, srv = 76, set = 70, jmp = 80 }
            };
            // Team index 0 for the negative side and 1 otherwise. The role and stats are fixed
            // values used only for the showcase.
            return new Athlete(cfg, side < 0 ? 0 : 1, pl) { stance = "ready" };
        }

        /// <summary>Tor piłki: przed kontaktem nadlatuje ze stałą prędkością do ręki,
        /// po kontakcie odlatuje z prędkością zależną od klipu i opada pod wpływem grawitacji.</summary>
        private void PlanBall(Athlete A, Klip k)
        {
            ballPath = null;
            var ev = Pozy.Actions[k.name];
            // No ball for an action without a contact event, and never for celebrate.
            if (!ev.Ev.TryGetValue("contact", out var c) || k.name == "celebrate") return;
            var P = A.ContactLocal(k.name);
            var altitude = 0f;
            // For jumping clips the contact happens in the air. Takeoff speed v0 = √(2·g·jump)
            // peaks exactly at jump, and after tt = contact − takeoff the height is v0·tt −
            // g·tt²/2, floored at 0. If g were 10, jump 0.8 gives v0 = 4, and tt = 0.2 gives 0.6.
            if (ev.Ev.TryGetValue("takeoff", out var to) && k.jump > 0f)
            {
                var v0 = Mathf.Sqrt(2 * PHYS.g * k.jump);
                var tt = c - to;
                altitude = Math.Max(0f, v0 * tt - 0.5f * PHYS.g * tt * tt);
            }
            var fwd = A.Forward;
            // A horizontal vector at right angles to fwd: fwd (0, 0, 1) gives (1, 0, 0). P.x, P.y
            // and P.z are laid along right, up and fwd.
            var right = new Vector3(fwd.z, 0, -fwd.x);
            var start = new Vector3(A.pos.x, altitude, A.pos.z) + fwd * P.z + right * P.x + Vector3.up * P.y;
            start += fwd * 0.08f + 0.05f * Vector3.up;   // na powierzchni dłoni, przed klatką piersiową
            // BallAt places the ball at contactPos + vIn·dt with dt < 0, so before contact the
            // ball comes from in front of and above the hand. For the spike it arrives steeper and
            // slightly offset sideways.
            var vIn = k.name == "spike" ? -fwd * 1.2f + 3.5f * Vector3.down + right * 0.6f
                    : -fwd * 3f + 2.5f * Vector3.down;
            // These vectors are the outgoing velocity after contact. BallAt uses them as the linear
            // speed for dt >= 0.
            var vOut = k.name == "spike" ? fwd * 14f + 5f * Vector3.down
                     : k.name == "block" ? -fwd * 4f + 2f * Vector3.down
                     : fwd * 1.5f + 6f * Vector3.up;
            // c is measured on the action's own clock, the same clock BallAt reads from
            // A.action.t.
            ballPath = (start, c, vIn, vOut);
        }

        private Vector3 BallAt(Athlete A)
        {
            // With no path, or once the action has ended, the ball is parked at (0, -5, 0), the
            // spot used to hide it elsewhere.
            if (!(ballPath.HasValue && A.action != null)) return new Vector3(0, -5, 0);
            var (contactPos, T, v0, vOut) = ballPath.Value;
            var dt = A.action.t - T;
            // Before contact the ball moves in a straight line back along v0, and it reaches
            // contactPos exactly at dt = 0. After contact it follows a ballistic arc from contactPos.
            return dt < 0 ? contactPos + v0 * dt : contactPos + vOut * dt + Vector3.down * (0.5f * PHYS.g * dt * dt);
        }

        private void StartClip(Athlete A, Klip k)
        {
            // face points 6 ahead along the current Forward. PlanBall reads pos and Forward right
            // after this, so the ball path is fixed from where the athlete stands when the clip
            // starts.
            A.Play(k.name, new ActionOpts { jump = k.jump, face = A.pos + A.Forward * 6f });
            PlanBall(A, k);
        }

        /// <summary>
        /// Ball position in the same space as camJs; every use here passes through Js.ToUnity
        /// before it reaches a Transform.
        /// </summary>
        private Vector3 ballJs = new Vector3(0f, -5f, 0f);
        private float orbit = 0.6f, pitch = 0.18f, dist = 6.5f;
        private float pause = 0.5f;
        private string label = "";

        private void Update()
        {
            if (filming) return;

            // Capping dt at 1/30 stops one long frame from jumping the camera and the animations
            // far ahead.
            var dt = Mathf.Min(Time.deltaTime, 1f / 30f);
            orbit += ((Input.GetKey(KeyCode.LeftArrow) ? 1f : 0f) - (Input.GetKey(KeyCode.RightArrow) ? 1f : 0f)) * 1.2f * dt;
            // pitch is the elevation angle in radians, kept between -0.1 and 1.2. Each scroll unit
            // scales the distance by 8%, kept between 2.5 and 16.
            pitch = Cfg.Clamp(pitch + ((Input.GetKey(KeyCode.UpArrow) ? 1f : 0f) - (Input.GetKey(KeyCode.DownArrow) ? 1f : 0f)) * 0.6f * dt, -0.1f, 1.2f);
            if (Input.GetMouseButton(0)) orbit -= Input.GetAxis("Mouse X") * 0.05f;
            dist = Cfg.Clamp(dist * (1f - Input.mouseScrollDelta.y * 0.08f), 2.5f, 16f);
            if (Input.GetKeyDown(KeyCode.E)) Ruchy.On = !Ruchy.On;
            // Slow automatic orbit of 0.12 radians per second while no key or mouse button is
            // held.
            if (!Input.anyKey) orbit += dt * 0.12f;

            // POL odgrywa kolejne klipy z przerwą między nimi
            if (pol.action == null)
            {
                // The countdown runs only while POL is idle, so the 0.9 gap is measured from the
                // end of each clip. The first clip starts after the initial 0.5.
                pause -= dt;
                if (pause <= 0f)
                {
                    var k = KLIPY[next];
                    next = (next + 1) % KLIPY.Length;
                    label = k.label;
                    StartClip(pol, k);
                    pause = 0.9f;
                }
            }
            ballJs = BallAt(pol);
            // Both athletes receive the same ball position each frame, BRA included.
            pol.Update(dt, ballJs);
            bra.Update(dt, ballJs);
            ballMesh.position = Js.ToUnity(ballJs);
            var target = new Vector3(0f, 1.6f, 0.1f);
            // The camera sits on a sphere of radius dist around target, where pitch raises it and
            // orbit turns it about the vertical. With both at 0, it is at target + (dist, 0, 0).
            var camJs = target + new Vector3(
                Mathf.Cos(orbit) * Mathf.Cos(pitch), Mathf.Sin(pitch),
                Mathf.Sin(orbit) * Mathf.Cos(pitch)) * dist;
            cam.transform.position = Js.ToUnity(camJs);
            cam.transform.LookAt(Js.ToUnity(target));
        }

        /// <summary>Arkusz klatek każdego klipu w wyznaczonych momentach czasu,
        /// w dwóch rzędach: ruchy v28 i motion capture.</summary>
        private IEnumerator Film(string dir)
        {
            // Each clip gets one sheet with a column per film time and two 420-pixel rows: row 0
            // has Ruchy.On off and row 1 has it on. A comma-separated list of names in FILM limits
            // which clips are filmed.
            Directory.CreateDirectory(dir);
            bra.SetVisible(false);
            var A = pol;
            foreach (var k in KLIPY)
            {
                if (k.film == null) continue;
                var only = Environment.GetEnvironmentVariable("FILM");
                if (!string.IsNullOrEmpty(only) && !only.Split(',').Contains(k.name)) continue;
                var sheet = new Texture2D(360 * k.film.Length, 840, TextureFormat.RGB24, false);
                for (var row = 0; row < 2; row++)
                {
                Szkielet.Enhanced = true;
                Ruchy.On = row == 1;
                // Each row restarts from the same state: contact cache cleared, athlete at the
                // origin, and the 20 pose values copied from Pozy.READY. Then one second of 1/60
                // updates settles the pose before the clip begins.
                A.ResetContactCache();
                A.Teleport(0f, 0f, 0f);
                Array.Copy(Pozy.READY, A.cur, 20);
                A.stance = "ready";
                for (var w = 0; w < 60; w++) A.Update(1f / 60f, new Vector3(0f, 1.5f, 6f));
                StartClip(A, k);
                var t = 0f;
                for (var f = 0; f < k.film.Length; f++)
                {
                    // Advances the action in 1/240 steps until its clock reaches this frame's
                    // time. If the action ends first, the frame shows the pose after the last
                    // update.
                    while (A.action != null && A.action.t < k.film[f])
                    {
                        const float step = 1f / 240f;
                        t += step;
                        ballJs = BallAt(A);
                        A.Update(step, ballJs);
                    }
                    ballMesh.position = Js.ToUnity(ballJs);
                    Debug.Log($"[Siatkowka] klatka {k.name} r{row} t={(A.action != null ? A.action.t.ToString("0.00") : "brak")} stopy={A.feetY:0.00} lHip={A.cur[12]:0.00} lKnee={A.cur[14]:0.00} rHip={A.cur[15]:0.00} rKnee={A.cur[17]:0.00} rShF={A.cur[9]:0.00} pelvis={A.cur[0]:0.00}");
                    // The aim point follows the athlete and rises with feetY, which keeps jumps in
                    // view.
                    var c = new Vector3(A.pos.x, 1.35f + A.feetY * 0.8f, A.pos.z + 0.25f);
                    // domyślnie z przodu z boku; w drugim rzędzie przy ustawionym FILM – zza pleców z boku
                    var camLo = c + new Vector3(4.2f, 0.25f, 1.6f);
                    if (row == 1 && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FILM")))
                    {
                        var fwd = A.Forward;
                        var right = new Vector3(fwd.z, 0f, -fwd.x);
                        camLo = c - right * 3.2f + fwd * 2.6f + 0.30f * Vector3.up;
                    }
                    cam.transform.position = Js.ToUnity(camLo);
                    cam.transform.LookAt(Js.ToUnity(c));
                    cam.fieldOfView = 38f;
                    yield return null;
                    var rt = new RenderTexture(360, 420, 24);
                    cam.targetTexture = rt;
                    cam.Render();
                    RenderTexture.active = rt;
                    // Texture rows count up from the bottom, so (1 − row)·420 puts row 0 in the
                    // upper half. Column f starts at f·360, so a ten-frame spike sheet is 3600
                    // wide.
                    sheet.ReadPixels(new Rect(0, 0, 360, 420), f * 360, (1 - row) * 420);
                    // The target and active texture are cleared before the render texture is
                    // destroyed, so the camera renders to the screen again.
                    cam.targetTexture = null;
                    RenderTexture.active = null;
                    Destroy(rt);
                }
                }
                sheet.Apply();
                File.WriteAllBytes(Path.Combine(dir, $"ruch-{k.name}.png"), sheet.EncodeToPNG());
                Debug.Log($"[Siatkowka] film {k.name}");
            }
            Szkielet.Enhanced = true;
            Ruchy.On = true;
            // Application.Quit has no effect when running in the Editor.
            Application.Quit();
        }

        /// <summary>
        /// Arkusz 14 klatek każdego klipu motion capture (Ruchy.Get), rozłożonych równo
        /// na długość klipu, bez piłki.
        /// </summary>
        private IEnumerator Klipy(string dir)
        {
            // Makes one 4200 by 380 sheet per Ruchy clip, named after the clip. A comma-separated
            // list in KLIPY limits which clips are rendered.
            Directory.CreateDirectory(dir);
            bra.SetVisible(false);
            var A = pol;
            A.Teleport(0, 0, 0);
            var only = Environment.GetEnvironmentVariable("KLIPY");
            foreach (var name in Ruchy.ALL)
            {
                if (!string.IsNullOrEmpty(only) && !only.Split(',').Contains(name)) continue;
                var c = Ruchy.Get(name);
                var sheet = new Texture2D(300 * 14, 380, TextureFormat.RGB24, false);
                for (var f = 0; f < 14; f++)
                {
                    // clipT = len·f/13 spreads the 14 frames from 0 to the full length: a 1.3 clip
                    // is sampled every 0.1, and the last frame falls at 1.3.
                    var st = new Ruchy.State { clip = Array.IndexOf(Ruchy.ALL, name),
                        clipT = c.len * f / 13f, actW = 1f, idleStance = false };
                    A.ApplyRecorded(A.pos, A.yaw, 0, A.cur, 0, 0, false, "relaks", st);
                    var tg = new Vector3(0f, 1.15f, 0f);
                    ballMesh.position = new Vector3(0, -5, 0);   // klip zawodnika bez piłki
                    var camLo = tg + new Vector3(2.6f, 0.30f, 2.0f);
                    cam.transform.position = Js.ToUnity(camLo);
                    cam.transform.LookAt(Js.ToUnity(tg));
                    cam.fieldOfView = 50f;
                    yield return null;
                    var rt = new RenderTexture(300, 380, 24);
                    cam.targetTexture = rt;
                    cam.Render();
                    RenderTexture.active = rt;
                    sheet.ReadPixels(new Rect(0, 0, 300, 380), f * 300, 0);
                    cam.targetTexture = null;
                    RenderTexture.active = null;
                    Destroy(rt);
                }
                sheet.Apply();
                File.WriteAllBytes(Path.Combine(dir, name + ".png"), sheet.EncodeToPNG());
                Debug.Log($"[Siatkowka] klip {name} {c.len:0.00} s – klatki co {c.len / 13f:0.000} s");
            }
            Application.Quit();
        }

        private void OnGUI()
        {
            // Built on the first OnGUI call, because GUI.skin is only usable inside OnGUI. The
            // font size is 3% of the screen height at that moment and is not recomputed after a
            // resize.
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.label)
                { fontSize = Mathf.RoundToInt(Screen.height * 0.03f), fontStyle = FontStyle.Bold };
                style.normal.textColor = Color.white;
            }
            // The hint names the mode that E would switch to, not the current one.
            GUI.Label(new Rect(20, 16, Screen.width, 40), "Pokaz zawodnika · " + label + (Ruchy.On ? " · motion capture (E – porównaj z v28)" : " · ruchy v28 (E – motion capture)"), style);
        }
    }
}
