/*
 * Keeps the camera behind the near (negative-z) half, aimed at a point between the ball and the
 * human athlete. Each LateUpdate smooths that focus point, then the camera position derived from
 * it, and looks at the focus. Both run after the frame's movement updates.
 */
using UnityEngine;

namespace SiatkowkaDemo
{
    /// <summary>Kamera za plecami zawodnika prowadzącego, z wyrównaniem (damping) – obserwuje cały kort.</summary>
    public class CameraRig : MonoBehaviour
    {
        public Match match;

        Vector3 focus, focusVel, posVel;

        void Start()
        {
            focus = new Vector3(0f, 1.2f, -3f);
            transform.position = WantedPosition();
            transform.LookAt(focus);
        }

        void LateUpdate()
        {
            // Nothing moves until a match with a human athlete is assigned.
            if (match == null || match.Human == null) { return; }
            var ballPos = match.GameBall.Pos;
            var humanPos = match.Human.Pos;
            // The focus is pulled 30–35% toward the players, stays at most 4 m past the net, and
            // rises 0.15 m per metre of ball height up to 6 m.
            var wanted = new Vector3((ballPos.x + humanPos.x) * 0.3f,
                                     1.2f + Mathf.Clamp(ballPos.y, 0f, 6f) * 0.15f,
                                     Mathf.Clamp(ballPos.z * 0.35f + humanPos.z * 0.35f, -8f, 4f));
            focus = Vector3.SmoothDamp(focus, wanted, ref focusVel, 0.35f);
            transform.position = Vector3.SmoothDamp(transform.position, WantedPosition(), ref posVel, 0.4f);
            transform.LookAt(focus);
        }

        Vector3 WantedPosition() => new Vector3(focus.x * 0.6f, 5.8f, focus.z - 13.5f);
    }
}
