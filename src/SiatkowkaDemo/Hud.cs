/*
 * Draws the match overlay on each GUI pass from the Match assigned to match. The overlay has a
 * score bar with a serve marker, a touch counter during rallies, an assist toggle, message and
 * hint text, and either touch controls or a keyboard help line. Layout and font sizes are
 * fractions of screen height, so Styles rebuilds the GUIStyles whenever that height changes.
 * Touch-control positions come straight from GameInput, whose coordinates are already in GUI
 * space. Text goes through Label to get a shadow, and every round shape is a tinted copy of one
 * generated soft-edged dot texture.
 */
using UnityEngine;

namespace SiatkowkaDemo
{
    /// <summary>Immediate-mode IMGUI layer: score/HUD, assist toggle, touch controls, hints.</summary>
    public class Hud : MonoBehaviour
    {
        public Match match;
        private GUIStyle big, mid, small, left, button;
        private Texture2D dot;
        /// <summary>
        /// Screen height the styles were last built for; -1 forces the first build.
        /// </summary>
        private int styledFor = -1;

        private void Styles()
        {
            int h = Screen.height;
            // GUI.skin can only be used inside OnGUI, so the styles are built here lazily, from
            // OnGUI.
            if (big != null && styledFor == h) return;
            styledFor = h;
            // At 1080 px height the sizes are big 59, mid 39, small 28 and button 32.
            big = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(h * 0.055f), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            big.normal.textColor = Color.white;
            mid = new GUIStyle(big) { fontSize = Mathf.RoundToInt(h * 0.036f) };
            small = new GUIStyle(big) { fontSize = Mathf.RoundToInt(h * 0.026f), fontStyle = FontStyle.Normal };
            left = new GUIStyle(small) { alignment = TextAnchor.MiddleLeft };
            button = new GUIStyle(GUI.skin.button) { fontSize = Mathf.RoundToInt(h * 0.030f) };
            // The dot texture does not depend on screen size, so it is made once and kept across
            // rebuilds.
            if (dot == null) dot = MakeDot(128);
        }

        private void OnGUI()
        {
            // Nothing is drawn until a Match is assigned.
            if (match == null) return;
            Styles();
            float W = Screen.width, H = Screen.height;

            // Score bar
            Rect barR = new Rect(W * 0.5f - H * 0.55f, H * 0.02f, H * 1.1f, H * 0.085f);
            // The bar is 1.1 screen heights wide, centred horizontally, and 8.5% of the height
            // tall.
            Fill(barR, new Color(0.05f, 0.07f, 0.12f, 0.80f));
            string a = (match.ServingTeam == 0 ? "● " : "") + Match.TeamNames[0];
            string b = Match.TeamNames[1] + (match.ServingTeam == 1 ? " ●" : "");
            // The bar is split 38% / 24% / 38% between the left team, the score and the right
            // team.
            Label(new Rect(barR.x, barR.y, barR.width * 0.38f, barR.height), a, mid);
            Label(new Rect(barR.x + barR.width * 0.38f, barR.y, barR.width * 0.24f, barR.height),
                $"{match.Score[0]} : {match.Score[1]}", big);
            Label(new Rect(barR.x + barR.width * 0.62f, barR.y, barR.width * 0.38f, barR.height), b, mid);

            // The touch counter shows only during a rally, while a team holds the ball with one or
            // two touches made.
            if (match.Phase == Phase.Rally && match.PossessionTeam >= 0 && match.Touches >= 1 && match.Touches <= 2)
                Label(new Rect(barR.x, barR.yMax, barR.width, H * 0.05f),
                    $"{Match.TeamNames[match.PossessionTeam]}: odbicie {match.Touches}/3", small);

            // Assist toggle
            Rect tgl = new Rect(W - H * 0.32f, H * 0.02f, H * 0.30f, H * 0.075f);
            // GUI.Button returns true in the pass where it is clicked, and that flips the match's
            // assist flag directly.
            if (GUI.Button(tgl, match.Assist ? "Asysta: wł." : "Asysta: wył.", button))
                match.Assist = !match.Assist;

            // Messages & hints
            if (!string.IsNullOrEmpty(match.Message))
                Label(new Rect(W * 0.15f, H * 0.2f, W * 0.7f, H * 0.2f), match.Message, big);
            string hint = match.Hint;
            if (!string.IsNullOrEmpty(hint))
                Label(new Rect(W * 0.25f, H * 0.84f, W * 0.5f, H * 0.1f), hint, match.JumpCue ? big : mid);

            if (GameInput.TouchMode)
            {
                float R = GameInput.JoyRadius;
                // When no finger is on the joystick, both circles rest at 14% width and 74%
                // height.
                Vector2 jc = GameInput.JoyActive ? GameInput.JoyCenter : new Vector2(W * 0.14f, H * 0.74f);
                Vector2 jk = GameInput.JoyActive ? GameInput.JoyKnob : jc;
                Circle(jc, R, new Color(1f, 1f, 1f, 0.18f));
                // The knob is drawn at 45% of the base radius.
                Circle(jk, R * 0.45f, new Color(1f, 1f, 1f, 0.45f));

                Vector2 ac = new Vector2(W * 0.86f, H * 0.72f);
                // JoyRadius, so both controls are the same size, 12% of screen height.
                float ar = GameInput.JoyRadius;
                string lab = match.ActionLabel;
                // The action button is drawn only while the match supplies a label for it.
                if (!string.IsNullOrEmpty(lab))
                {
                    // The button gets more opaque while a finger holds it.
                    Circle(ac, ar, new Color(1f, 0.8f, 0.2f, GameInput.ActionHeld ? 0.75f : 0.4f));
                    Label(new Rect(ac.x - ar, ac.y - ar, 2f * ar, 2f * ar), lab, small);
                }
            }
            else
            {
                // Without touch input, a keyboard help line is shown instead of the on-screen
                // controls.
                Label(new Rect(H * 0.03f, H * 0.94f, W, H * 0.05f),
                    "WASD / strzałki – ruch    Spacja – akcja (odbicie, wyskok, zagrywka)    T – asysta    R – nowy mecz", left);
            }
        }

        private static void Label(Rect r, string text, GUIStyle st)
        {
            // The style objects are shared, so the colour is swapped for the shadow pass and then
            // restored. Without the restore, all later text would come out dark.
            Color c = st.normal.textColor;
            st.normal.textColor = new Color(0f, 0f, 0f, 0.75f);
            GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), text, st); // drop shadow
            st.normal.textColor = c;
            GUI.Label(r, text, st);
        }

        /// <summary>
        /// GUI.color is reset to white so later draws are not tinted.
        /// </summary>
        private static void Fill(Rect r, Color c) { GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = Color.white; }
        private void Circle(Vector2 center, float radius, Color c) { GUI.color = c; GUI.DrawTexture(new Rect(center.x - radius, center.y - radius, 2f * radius, 2f * radius), dot); GUI.color = Color.white; }

        private static Texture2D MakeDot(int n)
        {
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            float c = n * 0.5f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(c, c));
                    // With n = 128 the centre is 64. A pixel whose centre is 63.5 away gets alpha
                    // 0.5, nearer pixels are opaque, and pixels 64 or more away are clear, which
                    // gives a one-pixel soft rim.
                    t.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(c - d)));
                }
            // Apply pushes the SetPixel edits to the texture; without it they are not used when
            // the texture is drawn.
            t.Apply();
            return t;
        }
    }
}
