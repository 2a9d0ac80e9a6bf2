/*
 * Keeps a fixed-size ring buffer of snapshots of up to 12 athletes and the ball, and plays a
 * recent stretch back slowly with interpolation. Record writes one frame of stride floats at head
 * along with its timestamp. Start picks the logical frame range k0..k1 that covers the requested
 * window. Each Update call then advances the playback time, blends the two frames around it, and
 * pushes the result into each athlete through ApplyRecorded and into the ball mesh. Idx maps a
 * logical index, where 0 is the oldest frame, to a physical slot.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Siatkowka
{
// Bufor pierścieniowy ostatnich klatek (zawodnicy + piłka) do powtórki
// w zwolnionym tempie.
public class Recorder
{
    /// <summary>
    /// 5 base values (x, z, inactive, yaw, feetY), 20 pose values, 4 more (lookPitch, lookYaw,
    /// airborne, hand index) and 8 animation values add up to 37.
    /// </summary>
    const int PER = 37;   // liczb na zawodnika
    const int MO = 8;     // liczb stanu animacji

    readonly List<Athlete> athletes;
    readonly Transform ballMesh;
    readonly int cap;
    readonly int stride;
    readonly float[] frames;
    readonly double[] times;
    int head;
    int size;

    public bool playing;
    int k0;
    int k1;
    public float t;
    public float endT;
    public Vector3 focus;
    public Vector3 ballPos;
    double lastT = -1d;
    public float speed = 0.5f;

    static readonly string[] HANDS = { "relaks", "otwarta", "wystawa", "piesc" };

    public Recorder(List<Athlete> athletes, Transform ballMesh, float seconds = 8f, int fps = 60)
    {
        this.athletes = athletes;
        this.ballMesh = ballMesh;
        // With the defaults, ceil(8 * 60) = 480 frames.
        cap = Mathf.CeilToInt(seconds * fps);
        // 12 * 37 + 7 = 451 floats per frame.
        stride = 12 * PER + 7;   // 12 zawodników + pozycja i obrót piłki
        frames = new float[cap * stride];
        times = new double[cap];
    }

    public void Clear()
    {
        head = 0;
        size = 0;
    }

    public void Record(float time, Vector3 ballJs)
    {
        // co najwyżej ~65 klatek na sekundę
        if (time - lastT < 1.0 / 65) return;
        lastT = time;
        int o = head * stride;
        for (int n = 0; n < 12; n++)
        {
            // Absent athletes still take up a slot, so every offset stays fixed.
            if (n >= athletes.Count) { o += PER; continue; }
            var ath = athletes[n];
            frames[o++] = ath.pos.x;
            frames[o++] = ath.pos.z;
            frames[o++] = ath.inactive ? 1 : 0;
            frames[o++] = ath.yaw;
            frames[o++] = ath.feetY;
            for (int g = 0; g < 20; g++) frames[o++] = ath.cur[g];
            frames[o++] = ath.lookPitch;
            frames[o++] = ath.lookYaw;
            frames[o++] = ath.airborne ? 1 : 0;
            // An unknown hand name gives -1, which Update clamps to 0.
            frames[o++] = System.Array.IndexOf(HANDS, ath.CurrentHands);
            var st = ath.mocap != null ? ath.mocap.state : default(Ruchy.State);
            // Stores the clip plus 1000 for an idle stance, so clip 3 in idle becomes 1003, and -1
            // means there was no mocap. Clip numbers must stay below 1000 to decode back.
            frames[o++] = ath.mocap != null ? st.clip + (st.idleStance ? 1000 : 0) : -1;
            frames[o++] = st.clipT;
            frames[o++] = st.actW;
            frames[o++] = st.phase;
            frames[o++] = st.idleT;
            frames[o++] = st.vf;
            frames[o++] = st.vl;
            frames[o++] = st.holdW;
        }
        frames[o++] = ballJs.x;
        frames[o++] = ballJs.y;
        frames[o++] = ballJs.z;
        var rot = ballMesh.rotation;
        frames[o++] = rot.x;
        frames[o++] = rot.y;
        frames[o++] = rot.z;
        frames[o++] = rot.w;
        times[head] = time;
        // head wraps around while size saturates at cap, so once full each new frame overwrites
        // the oldest.
        head = (head + 1) % cap;
        size = Mathf.Min(size + 1, cap);
    }

    int Idx(int k)
    {
        // For example, with cap 480, head 5 and size 480, Idx(0) = (5 - 480 + 480) % 480 = 5, the
        // oldest slot.
        return (head - size + k + cap) % cap;
    }

    // Rozpoczyna powtórkę ostatnich `window` sekund (nie później niż endAt).
    public bool Start(float window = 3.5f, float spd = 0.5f, float endAt = float.PositiveInfinity)
    {
        if (size < 10) return false;
        int last = size - 1;
        while (last > 1 && times[Idx(last)] > endAt) last--;
        double tEnd = times[Idx(last)];
        int first = 0;
        // first becomes the oldest frame within window seconds of tEnd, or 0 if the whole buffer
        // fits.
        for (int k = last; k >= 0; k--)
        {
            if (tEnd - times[Idx(k)] > window)
            {
                first = k + 1;
                break;
            }
        }
        playing = true;
        k0 = first;
        k1 = last;
        t = (float)times[Idx(first)];
        endT = (float)tEnd;
        speed = spd;
        return true;
    }

    public bool Update(float dt)
    {
        if (!playing) return false;
        // Playback runs on recorded time; with speed 0.5 one real second covers half a second of
        // recording.
        t += dt * speed;
        if (t >= endT)
        {
            playing = false;
            return false;
        }
        int k = k0;
        while (k < k1 && times[Idx(k + 1)] <= t) k++;
        int ia = Idx(k);
        int ib = Idx(Mathf.Min(k + 1, k1));
        double ta = times[ia];
        double tb = times[ib];
        // For example, ta = 1.00, tb = 1.02 and t = 1.005 give u = 0.25; equal times give 0.
        float u = tb > ta ? Mathf.Clamp01((float)((t - ta) / (tb - ta))) : 0f;
        int sa = ia * stride;
        int sb = ib * stride;
        float L(int off) => frames[sa + off] + (frames[sb + off] - frames[sa + off]) * u;

        int o = 0;
        var pose = new float[20];
        for (int n = 0; n < 12; n++)
        {
            if (n >= athletes.Count) { o += PER; continue; }
            var ath = athletes[n];
            float x = L(o);
            float z = L(o + 1);
            // Flags and discrete codes are taken from the earlier frame, not blended.
            bool inactive = frames[sa + o + 2] > 0.5f;
            // Blended through LerpAngle in degrees, so a turn across the ±180° seam takes the
            // short way.
            float yaw = Mathf.LerpAngle(frames[sa + o + 3] * Mathf.Rad2Deg, frames[sb + o + 3] * Mathf.Rad2Deg, u) * Mathf.Deg2Rad;
            float feetY = L(o + 4);
            for (int g = 0; g < 20; g++) pose[g] = L(o + 5 + g);
            float lookPitch = L(o + 25);
            float lookYaw = L(o + 26);
            bool airborne = frames[sa + o + 27] > 0.5f;
            int hands = Mathf.Clamp((int)frames[sa + o + 28], 0, HANDS.Length - 1);
            int m = o + 29;
            Ruchy.State? mocap = null;
            if (frames[sa + m] >= 0f)
            {
                int code = (int)frames[sa + m];
                // clipT is blended only within one clip, and phase only when it jumps less than
                // 0.5; otherwise the earlier value is used.
                bool sameClip = (int)frames[sb + m] == code;
                mocap = new Ruchy.State
                {
                    clip = code % 1000,
                    idleStance = code >= 1000,
                    clipT = sameClip ? L(m + 1) : frames[sa + m + 1],
                    actW = L(m + 2),
                    phase = Mathf.Abs(frames[sb + m + 3] - frames[sa + m + 3]) < 0.5f ? L(m + 3) : frames[sa + m + 3],
                    idleT = L(m + 4),
                    vf = L(m + 5),
                    vl = L(m + 6),
                    holdW = L(m + 7),
                };
            }
            // Athletes inactive in the earlier frame are left untouched.
            if (!inactive)
                ath.ApplyRecorded(new Vector3(x, 0f, z), yaw, feetY, pose, lookPitch, lookYaw, airborne, HANDS[hands], mocap);
            o += PER;
        }

        ballPos = new Vector3(L(o), L(o + 1), L(o + 2));
        // ballPos keeps the recorded coordinates, and the mesh receives them through Js.ToUnity.
        ballMesh.position = Js.ToUnity(ballPos);
        ballMesh.rotation = Quaternion.Slerp(
            new Quaternion(frames[sa + o + 3], frames[sa + o + 4], frames[sa + o + 5], frames[sa + o + 6]),
            new Quaternion(frames[sb + o + 3], frames[sb + o + 4], frames[sb + o + 5], frames[sb + o + 6]),
            u);
        focus = ballPos;
        // The camera target is lowered to 70 % of the ball's height with a 1.2 floor, so a ball at
        // 3 gives 2.1 and a ball at 1 gives 1.2.
        focus.y = Mathf.Max(1.2f, focus.y * 0.7f);
        return true;
    }

    public void Stop()
    {
        playing = false;
    }
}
}
