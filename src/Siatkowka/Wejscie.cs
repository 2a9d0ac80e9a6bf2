/*
 * Turns keyboard, mouse and touch input into string action codes kept in the down, pressed and
 * released sets of an InputState, so game code can query one set of codes whatever the device.
 * Poll reads key and mouse edges each frame. Once any touch is seen, Poll switches to touch mode
 * and runs Touches, which hit-tests on-screen buttons laid out from the screen size and drives a
 * left-side virtual stick and an aim drag. SetContext relabels the buttons from CONTEXTS for the
 * current game phase, and SetAvailability and SetGauge adjust them further. EndFrame should run
 * after consumers have read the frame's pressed and released codes.
 */
namespace Siatkowka
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    /// <summary>
    /// Wejscie gracza: klawiatura, myszka i ekran dotykowy (galka po lewej, przyciski akcji po prawej),
    /// zamieniane na kody akcji zalezne od fazy gry.
    /// </summary>
    public class Wejscie
    {
        public float mouseDx;
        public float mouseDy;
        public float wheel;
        /// <summary>
        /// Stick output with each axis in -1..1 and up positive; it is zero inside the dead zone
        /// and when no finger owns the stick.
        /// </summary>
        public Vector2 touchMove;
        /// <summary>
        /// Accumulated aim offset in top-left-origin pixels, built by dragging a finger that
        /// started on a button; it survives between presses until SetContext resets it.
        /// </summary>
        public Vector2 aimDrag;
        /// <summary>
        /// Set true by the first touch and never cleared here; while it is true, mouse buttons
        /// produce no codes.
        /// </summary>
        public bool touchMode;
        public bool gameActive;
        public bool stickOn;
        public Vector2 stickOrigin;
        public Vector2 stickKnob;
        public Vector2 stickRest;
        public float stickR;
        public bool touchVisible;
        public bool camPressed;
        /// <summary>
        /// Finger position and aimDrag value at the moment the aim finger went down, so dragging
        /// adds a relative offset instead of jumping.
        /// </summary>
        Vector2 aimStart;
        Vector2 aimBase;

        /// <summary>
        /// Only these keys ever produce codes; the string codes are shared with the touch buttons
        /// and CONTEXTS.
        /// </summary>
        static readonly (string code, KeyCode kc)[] KEYS =
        {
            ("Digit1", KeyCode.Alpha1), ("Digit2", KeyCode.Alpha2), ("Digit3", KeyCode.Alpha3), ("Digit4", KeyCode.Alpha4),
            ("KeyQ", KeyCode.Q), ("KeyE", KeyCode.E), ("KeyF", KeyCode.F),
            ("KeyR", KeyCode.R), ("KeyT", KeyCode.T), ("KeyZ", KeyCode.Z), ("KeyH", KeyCode.H), ("KeyG", KeyCode.G), ("KeyN", KeyCode.N),
            ("KeyW", KeyCode.W), ("KeyA", KeyCode.A), ("KeyS", KeyCode.S), ("KeyD", KeyCode.D), ("Space", KeyCode.Space), ("Escape", KeyCode.Escape),
            ("F1", KeyCode.F1), ("F2", KeyCode.F2), ("F3", KeyCode.F3), ("F4", KeyCode.F4), ("F5", KeyCode.F5),
            ("ArrowUp", KeyCode.UpArrow), ("ArrowDown", KeyCode.DownArrow), ("ArrowLeft", KeyCode.LeftArrow), ("ArrowRight", KeyCode.RightArrow)
        };

        public readonly InputState st = new InputState();
        public string context = "idle";

        /// <summary>Duzy przycisk kontekstowy.</summary>
        public readonly Button action = new Button();
        /// <summary>4 mniejsze przyciski wokol przycisku akcji.</summary>
        public readonly Button[] small = { new Button(), new Button(), new Button(), new Button() };
        public readonly Button pauseBtn = new Button { code = "Escape", label = "II" };
        public readonly Button camBtn = new Button { code = "CAM", label = "KAM" };

        /// <summary>
        /// -1 means no finger currently owns the stick or the aim drag.
        /// </summary>
        int stickId = -1, aimId = -1;
        /// <summary>
        /// Maps a finger id to the code it pressed and its button, if any, so lifting that finger
        /// releases exactly that code.
        /// </summary>
        readonly Dictionary<int, (string code, Button b)> held = new Dictionary<int, (string, Button)>();

        /// <summary>
        /// A code enters pressed only on an up-to-down transition, so a second source pressing the
        /// same held code adds no new press event.
        /// </summary>
        void Press(string code) { if (!st.down.Contains(code)) st.pressed.Add(code); st.down.Add(code); }
        /// <summary>
        /// Codes that are not down are ignored, so a double release emits only one released event.
        /// </summary>
        void Release(string code) { if (!st.down.Contains(code)) return; st.down.Remove(code); st.released.Add(code); }

        public void SetContext(string ctx)
        {
            // Returning early keeps the current off flags and aimDrag when the phase is unchanged.
            if (ctx == context) return;
            // Aim resets on entering serve, or on entering set from any phase except attack, so
            // attack to set keeps the aim.
            if (ctx == "serve" || (ctx == "set" && context != "attack")) aimDrag = Vector2.zero;
            context = ctx;
            // An unknown phase name makes the dictionary indexer throw.
            var d = CONTEXTS[ctx];
            action.label = d.action; action.code = d.action_code; action.off = false;
            for (int i = 0; i < small.Length; i++)
            {
                // Slots beyond the phase's entries get a null code, which Touches skips when
                // hit-testing; for example, serve fills only small[0] and block fills none.
                bool has = i < d.small.Length;
                small[i].code = has ? d.small[i].code : null;
                small[i].label = has ? d.small[i].label : "";
                small[i].pick = has ? d.small[i].pick : "";
                small[i].off = false;
            }
        }

        /// <summary>W fazie rozegrania wylacza przyciski niedostepnych wystaw (oraz kiwki - "dump").</summary>
        public void SetAvailability(Dictionary<string, bool> avail)
        {
            // Pick keys missing from avail leave the button's off flag as SetContext left it,
            // which is false.
            if (context != "set" || avail == null) return;
            for (int i = 0; i < small.Length; i++)
            { bool v; if (!string.IsNullOrEmpty(small[i].pick) && avail.TryGetValue(small[i].pick, out v)) small[i].off = !v; }
            bool a;
            if (avail.TryGetValue("dump", out a)) action.off = !a;
        }

        /// <summary>Pokazuje wskaznik sily na przycisku o danym kodzie, na pozostalych go gasi.</summary>
        public void SetGauge(string code, float value)
        {
            foreach (Button b in AllButtons())
            {
                // Every button's flag is recomputed, so a null code clears them all; the clamped
                // 0..1 value is written only to the matching button.
                b.gauging = code != null && b.code == code;
                if (b.gauging) b.gauge = Mathf.Clamp01(value);
            }
        }

        /// <summary>
        /// The pause and camera buttons are hit-tested separately and are not yielded here.
        /// </summary>
        IEnumerable<Button> AllButtons() { yield return action; foreach (Button b in small) yield return b; }

        void Layout()
        {
            // Sizes scale with screen height u and positions use a top-left origin; on 1920x1080,
            // stickR is 91.8 and the action centre is (1747.2, 864) with radius 113.4.
            float w = Screen.width, h = Screen.height, u = h;
            stickR = 0.085f * u;
            stickRest = new Vector2(0.15f * w, h - 0.24f * u);
            action.c = new Vector2(w - 0.16f * u, h - 0.20f * u); action.r = 0.105f * u;
            for (int i = 0; i < 4; i++)
            {
                // Angles run 195, 157, 119 and 81 degrees. Negating sin flips the y axis for
                // screen coordinates, so the arc goes from just below-left of the action button to
                // just above-right of it, 0.235u away.
                float ang = (195f - i * 38f) * Mathf.Deg2Rad;
                small[i].c = action.c + new Vector2(Mathf.Cos(ang), -Mathf.Sin(ang)) * (0.235f * u);
                small[i].r = 0.062f * u;
            }
            pauseBtn.c = new Vector2(w - 0.07f * u, 0.07f * u); pauseBtn.r = 0.045f * u;
            camBtn.c = new Vector2(w - 0.18f * u, 0.07f * u); camBtn.r = 0.045f * u;
        }

        public void Poll()
        {
            foreach (var k in KEYS)
            {
                if (Input.GetKeyDown(k.kc)) Press(k.code);
                if (Input.GetKeyUp(k.kc)) Release(k.code);
            }
            // Mouse buttons are read only while no finger touches the screen.
            if (!touchMode && Input.touchCount == 0)
            {
                for (int i = 0; i < 3; i++)
                {
                    if (Input.GetMouseButtonDown(i)) Press("Mouse" + i);
                    if (Input.GetMouseButtonUp(i)) Release("Mouse" + i);
                }
            }
            mouseDx = Input.GetAxisRaw("Mouse X") * 18f;
            mouseDy = -Input.GetAxisRaw("Mouse Y") * 18f;
            wheel = -Input.mouseScrollDelta.y * 100f;
            // Cleared on every poll, so the flag is true only for the frame in which the camera
            // button was tapped.
            camPressed = false;
            if (Input.touchCount > 0) touchMode = true;
            if (touchMode) Touches();
        }

        void Touches()
        {
            // Recomputed each frame so that screen size changes move the hit areas.
            Layout();
            for (int i = 0; i < Input.touchCount; i++)
            {
                Touch t = Input.GetTouch(i);
                // Unity touch y grows upward; flipping it matches the top-left layout coordinates.
                Vector2 p = new Vector2(t.position.x, Screen.height - t.position.y);
                int id = t.fingerId;
                if (t.phase == TouchPhase.Began)
                {
                    // While the controls are hidden, a tap can only skip, and only in replay or
                    // skip; the Space code is recorded in held so lifting the finger releases it.
                    if (!touchVisible)
                    { if (context == "replay" || context == "skip") { Press("Space"); held[id] = ("Space", null); } continue; }
                    if ((p - pauseBtn.c).magnitude < pauseBtn.r * 1.3f) { Press("Escape"); held[id] = ("Escape", null); continue; }
                    if ((p - camBtn.c).magnitude < camBtn.r * 1.3f) { camPressed = true; continue; }
                    Button hit = null;
                    foreach (Button b in AllButtons())
                        if (!string.IsNullOrEmpty(b.code) && !b.off && (p - b.c).magnitude < b.r * 1.15f) { hit = b; break; }
                    if (hit != null)
                    {
                        hit.down = true;
                        held[id] = (hit.code, hit);
                        // Only the first finger to hit a button while no aim finger exists becomes
                        // the aim finger.
                        if (aimId < 0) { aimId = id; aimStart = p; aimBase = aimDrag; }
                        Press(hit.code);
                        if (context == "replay" || context == "skip") Press("Space");
                    }
                    else if (p.x < Screen.width * 0.5f && stickId < 0 && context != "skip")
                    {
                        stickId = id; stickOrigin = p; stickOn = true; Stick(p);
                    }
                    else if (context == "replay" || context == "skip") { Press("Space"); held[id] = ("Space", null); }
                }
                else if (t.phase == TouchPhase.Moved || t.phase == TouchPhase.Stationary)
                {
                    // Stationary fingers are handled too, so touchMove keeps its value while the
                    // finger rests.
                    if (id == stickId) Stick(p);
                    if (id == aimId) aimDrag = aimBase + (p - aimStart);
                }
                else
                {
                    if (id == stickId) { stickId = -1; stickOn = false; touchMove = Vector2.zero; }
                    if (id == aimId) { aimId = -1; }
                    if (held.TryGetValue(id, out var v))
                    { held.Remove(id); if (v.b != null) v.b.down = false; Release(v.code); }
                }
            }
        }

        void Stick(Vector2 p)
        {
            Vector2 d = p - stickOrigin;
            // Knob offset is clamped to stickR; with stickR 91.8, a finger 183.6 px to the right
            // gives ax 1, while 10 px gives 0.109, under the 0.15 dead zone, so touchMove is zero.
            if (d.magnitude > stickR) d *= stickR / d.magnitude;
            stickKnob = stickOrigin + d;
            float ax = d.x / stickR, ay = -d.y / stickR;
            touchMove = Mathf.Sqrt(ax * ax + ay * ay) < 0.15f ? Vector2.zero : new Vector2(ax, ay);
        }

        public void SetVisible(bool v)
        {
            // Hiding releases every held code and frees the stick and aim, so no button stays down
            // while invisible.
            if (touchVisible == v) return;
            touchVisible = v;
            if (!v)
            {
                foreach (var entry in held.Values) { if (entry.b != null) entry.b.down = false; Release(entry.code); }
                held.Clear(); aimId = stickId = -1; stickOn = false; touchMove = Vector2.zero;
            }
        }

        public bool IsDown(string code) { return st.down.Contains(code); }

        public void EndFrame()
        {
            // Down is kept across frames; only the one-frame edge sets are cleared.
            st.pressed.Clear(); st.released.Clear();
        }

        /// <summary>
        /// c is the centre in top-left-origin pixels and r the radius; off blocks hits, and pick is
        /// the key SetAvailability looks up.
        /// </summary>
        public class Button
        {
            public string code;
            public string label;
            public string pick;
            public Vector2 c;
            public float r;
            public bool off;
            public bool down;
            public bool gauging;
            public float gauge;
        }

        /// <summary>
        /// Per phase: action label, action code (null makes the big button untappable), a hint
        /// text, and the small buttons' code, label and pick; pick is non-empty only in set.
        /// </summary>
        public static readonly Dictionary<string, (string action, string action_code, string small_hint, (string code, string label, string pick)[] small)> CONTEXTS =
            new Dictionary<string, (string, string, string, (string, string, string)[])> {
            { "serve",  ("Zagrywka", "Mouse0", "przytrzymaj i przeciągnij", new[] { ("KeyF", "Skok / flot", "") }) },
            { "set",    ("Kiwka rozgr.", "KeyQ", "przeciągnij = kierunek", new[] { ("Digit1", "Lewe", "left"), ("Digit2", "Krótka", "quick"), ("Digit3", "Prawe", "right"), ("Digit4", "2. linia", "pipe") }) },
            { "attack", ("", null, "", new[] { ("Digit1", "Mocny", ""), ("Digit2", "Plas", ""), ("Digit3", "Kiwka", ""), ("Digit4", "Dołem", "") }) },
            { "block",  ("Blok", "Space", "w chwili ataku", new (string, string, string)[0]) },
            { "replay", ("Pomiń", "Space", "powtórkę", new (string, string, string)[0]) },
            { "skip",   ("Pomiń", "Space", "do zagrywki", new (string, string, string)[0]) },
            { "idle",   ("", null, "", new (string, string, string)[0]) }
        };
    }
}
