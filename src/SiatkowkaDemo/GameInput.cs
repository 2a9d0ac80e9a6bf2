/*
 * Merges keyboard keys and screen touches into one set of static values that other code polls each
 * frame. Update clears the one-frame flags and reads the keyboard. It then feeds each touch
 * through HandleTouch, which tracks one joystick finger on the left half of the screen and one
 * action finger on the right half. Last, it turns the joystick offset into Move. A pressed
 * direction key takes precedence over the joystick, and joystick points are kept in GUI pixels
 * with y pointing down so the HUD can draw them directly.
 */
using UnityEngine;

namespace SiatkowkaDemo
{
    /// <summary>Keyboard + on-screen touch joystick input normalized to one polling API.</summary>
    public static class GameInput
    {
        public static Vector2 Move;       // x right, y up, length ≤ 1
        public static bool Action;        // this frame only
        public static bool ActionHeld;
        public static bool ToggleAssist;  // this frame only
        public static bool Restart;       // this frame only
        public static bool TouchMode;

        public static bool JoyActive;
        public static Vector2 JoyCenter;  // GUI pixels, y down
        public static Vector2 JoyKnob;
        /// <summary>
        /// Scales with screen height: at 1080 px tall it is 129.6 px.
        /// </summary>
        public static float JoyRadius => Screen.height * 0.12f;

        /// <summary>
        /// Finger ids that own the joystick and the action button; -1 means no finger.
        /// </summary>
        private static int joyId = -1;
        private static int actId = -1;
        private static int lastFrame = -1;

        public static void Update()
        {
            // Extra calls in the same frame return here, so one-frame flags set earlier in that
            // frame are not cleared again.
            if (Time.frameCount == lastFrame) return;
            lastFrame = Time.frameCount;
            Restart = ToggleAssist = Action = false;

            Vector2 kb = Vector2.zero;
            ReadKeyboard(ref kb);
            ReadTouches();

            Vector2 joy = Vector2.zero;
            if (JoyActive)
            {
                Vector2 d = JoyKnob - JoyCenter;   // GUI space: x right, y down
                d.y = -d.y;
                // Example with a radius of 120: a knob 60 px right of and 60 px below the base
                // gives d = (60, -60), then (0.5, -0.5), which is inside the unit circle and stays
                // as it is.
                joy = Vector2.ClampMagnitude(d / JoyRadius, 1f);
            }
            // Pressing W and D gives (1, 1), which is clamped to about (0.707, 0.707). Pressing A
            // and D together cancels to zero, so the joystick value is used.
            Move = kb.sqrMagnitude > 0f ? Vector2.ClampMagnitude(kb, 1f) : joy;
        }

        private static void HandleTouch(int id, Vector2 screenPos, bool began, bool ended)
        {
            TouchMode = true;
            // Touch positions arrive with y up. Flipping them gives GUI coordinates that match
            // JoyCenter and JoyKnob.
            Vector2 p = new Vector2(screenPos.x, Screen.height - screenPos.y);

            if (began)
            {
                if (p.y < Screen.height * 0.18f) return;   // reserved for HUD buttons
                if (p.x < Screen.width * 0.5f)
                {
                    // Another left-side finger is ignored while one already drives the joystick.
                    if (joyId < 0)
                    {
                        joyId = id;
                        JoyActive = true;
                        JoyCenter = JoyKnob = p;
                    }
                }
                else
                {
                    // Each new right-side touch takes over the action button, even while another
                    // finger holds it.
                    actId = id;
                    Action = ActionHeld = true;
                }
                return;
            }
            if (id == joyId)
            {
                if (ended) { joyId = -1; JoyActive = false; }
                else
                {
                    JoyKnob = p;
                    Vector2 off = JoyKnob - JoyCenter;
                    // If the knob is dragged 180 px from the base with a radius of 120, the base
                    // moves along the same direction until it is 120 px behind the knob.
                    if (off.magnitude > JoyRadius)
                        JoyCenter = JoyKnob - off.normalized * JoyRadius;  // floating base follows
                }
            }
            if (id == actId && ended)
            {
                actId = -1;
                ActionHeld = false;
            }
        }

        private static void ResetTouches()
        {
            joyId = actId = -1;
            JoyActive = ActionHeld = false;
        }

        private static void ReadKeyboard(ref Vector2 kb)
        {
            if (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow)) kb.x -= 1f;
            if (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow)) kb.x += 1f;
            if (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow)) kb.y += 1f;
            if (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow)) kb.y -= 1f;
            if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.J)) Action = true;
            if (Input.GetKeyDown(KeyCode.T)) ToggleAssist = true;
            if (Input.GetKeyDown(KeyCode.R)) Restart = true;
        }

        private static void ReadTouches()
        {
            bool anyTouch = false;
            for (int i = 0; i < Input.touchCount; i++)
            {
                Touch t = Input.GetTouch(i);
                bool began = t.phase == TouchPhase.Began;
                bool ended = t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled;
                if (!ended) anyTouch = true;
                HandleTouch(t.fingerId, t.position, began, ended);
            }
            // This runs after the loop, so it also drops finger ownership when there are no
            // touches at all. The one-frame Action flag is left as it is.
            if (!anyTouch) ResetTouches();
        }
    }
}
