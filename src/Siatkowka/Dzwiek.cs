/*
 * Builds short mono sound effects at runtime and plays them through a fixed pool of AudioSources.
 * Filtered noise bursts and pitch-sweeping tones are summed into a sample buffer. The buffer is
 * soft-clipped, wrapped in a new AudioClip and played on the next pooled source. Each sound's
 * volume is its own gain × level × master × the gain of its group (crowd or sfx). SetMood sets the
 * targets for the two group gains, and Update must run every frame to glide the gains toward those
 * targets, reapply volumes and drop sources that have finished. Hit, Bounce, Net, Antenna and
 * Squeak do nothing while level is zero or below.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Siatkowka
{
public class Dzwiek
{
    public const bool ATMOSPHERE = false;

    /// <summary>
    /// rate falls back to 48000 when Unity reports no positive output rate. It sets every buffer
    /// length, time step and filter coefficient.
    /// </summary>
    private readonly int rate;
    private readonly AudioSource[] pool;
    /// <summary>
    /// next walks the pool round-robin, so the 21st sound reuses the first source and cuts off
    /// whatever it was still playing.
    /// </summary>
    private int next;
    private float excite;
    /// <summary>
    /// level scales every volume, and a value of zero or below also stops new sounds from being
    /// built (see Ready).
    /// </summary>
    public float level = 1f;
    public static readonly float[] LEVELS = {0f, 0.45f, 1f};
    public string mood = "menu";
    /// <summary>
    /// Each mood maps to (crowd target, sfx target). For example, "pause" drops sfx to 0 and keeps
    /// the crowd at 0.3.
    /// </summary>
    private static readonly Dictionary<string, (float, float)> MOODS = new Dictionary<string, (float, float)> {
        ["menu"] = (0.35f, 0.25f), ["play"] = (1f, 1f), ["pause"] = (0.3f, 0f), ["training"] = (0.08f, 1f) };
    /// <summary>
    /// The gains start at the "menu" targets, so the starting mood begins without a glide.
    /// </summary>
    private float sfxGain = 0.25f, crowdGain = 0.35f, sfxTarget = 0.25f, crowdTarget = 0.35f;
    private float master = 0.9f;
    /// <summary>
    /// Each pooled source is stored with its own gain and group, so Update can recompute its volume
    /// as the group gains move.
    /// </summary>
    private readonly List<(AudioSource s, float gain, bool crowd)> playing = new List<(AudioSource, float, bool)>();
    private readonly System.Random rnd = new System.Random();
    private float clapTimer = -1f;

    public Dzwiek(GameObject host)
    {
        rate = AudioSettings.outputSampleRate > 0 ? AudioSettings.outputSampleRate : 48000;
        pool = new AudioSource[20];
        for (var i = 0; i < pool.Length; i++)
        {
            var s = host.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 0f;
            pool[i] = s;
        }
    }

    public void SetLevel(float v) { level = v; }

    /// <summary>
    /// Setting the same mood again does nothing. An unknown name is stored as given but uses the
    /// "play" targets. Leaving "play" stops clapping.
    /// </summary>
    public void SetMood(string m)
    {
        if (m == mood) return;
        mood = m;
        if (m != "play") StopClapping();
        var (c, s) = MOODS.TryGetValue(m, out var v) ? v : MOODS["play"];
        crowdTarget = c; sfxTarget = s;
    }

    private bool Ready => level > 0f;

    // stałe czasowe: SFX 0.2 s, tłum 0.2 s
    public void Update(float dt, float rallyTension = 0f)
    {
        // One-pole smoothing that does not depend on frame rate. At dt = 0.016, k ≈ 0.077, so an
        // sfx gain of 0.25 heading for 1 moves about 0.058 in that frame.
        var k = 1f - Mathf.Exp(-dt / 0.2f);
        sfxGain += (sfxTarget - sfxGain) * k;
        crowdGain += (crowdTarget - crowdGain) * k;
        // The loop runs backward so that RemoveAt does not skip the entry after a removed one.
        for (var i = playing.Count - 1; i >= 0; i--)
        {
            var p = playing[i];
            if (!p.s.isPlaying) { playing.RemoveAt(i); continue; }
            p.s.volume = Mathf.Clamp01(p.gain * level * master * (p.crowd ? crowdGain : sfxGain));
        }
    }

    private float Rand() { return (float)rnd.NextDouble(); }
    /// <summary>
    /// Linear rise from 0 to gain over attack seconds, then exponential decay to gain × 0.0008 over
    /// decay seconds, then a hard cut to zero.
    /// </summary>
    private static float Env(float t, float attack, float decay, float gain)
    {
        if (t < 0f) return 0f;
        if (t < attack) return gain * t / attack;
        var x = (t - attack) / decay;
        return x < 1f ? gain * Mathf.Pow(0.0008f, x) : 0f;
    }

    /// <summary>
    /// Eight spare samples are added to the length. For example, 0.4 s at 48000 Hz gives 19208
    /// samples.
    /// </summary>
    private Buf New(float sec) { return new Buf(Mathf.CeilToInt(sec * rate) + 8); }

    /// <summary>
    /// White noise runs through a new filter, is shaped by Env and is added into the buffer
    /// starting at the offset at. It lasts attack + decay + 0.05 s, cut short at the end of the
    /// buffer.
    /// </summary>
    private void Burst(Buf o, float at = 0f, string type = "bandpass", float freq = 1000f,
        float q = 1f, float attack = 0.002f, float decay = 0.08f, float gain = 1f)
    {
        var f = new Biquad(type, freq, q, rate);
        var n = (int)((attack + decay + 0.05f) * rate);
        for (int i = (int)(at * rate), k = 0; k < n && i + k < o.d.Length; k++)
        {
            var t = k / (float)rate;
            o.d[i + k] += f.Run(Rand() * 2f - 1f) * Env(t, attack, decay, gain);
        }
    }

    private void Tone(Buf o, float at = 0f, string wave = "sine", float f0 = 200f, float f1 = 80f,
        float attack = 0.002f, float decay = 0.12f, float gain = 1f)
    {
        var n = (int)((attack + decay + 0.05f) * rate);
        var ph = 0f;
        var d = attack + decay;
        // The end frequency is floored at 20 Hz, and the pitch sweeps exponentially from f0 to f1
        // over attack + decay, then holds. With f0 = 190 and f1 = 70, halfway through it is about
        // 115 Hz.
        var ratio = Mathf.Max(20f, f1) / f0;
        for (int i = (int)(at * rate), k = 0; k < n && i + k < o.d.Length; k++)
        {
            var t = k / (float)rate;
            var f = f0 * Mathf.Pow(ratio, Mathf.Min(1f, t / d));
            // The phase accumulator stays in [0,1), so the waveform stays continuous while the
            // frequency changes.
            ph += f / rate; ph -= Mathf.Floor(ph);
            o.d[i + k] += Osc(wave, ph) * Env(t, attack, decay, gain);
        }
    }

    private static float Osc(string wave, float ph)
    {
        switch (wave)
        {
            // Triangle is -1 at phase 0 and 1 and +1 at 0.5. Any wave name that is not listed
            // gives a sine.
            case "triangle": return 1f - 4f * Mathf.Abs(ph - 0.5f);
            case "sawtooth": return 2f * ph - 1f;
            default: return Mathf.Sin(ph * 2f * Mathf.PI);
        }
    }

    // odtwarzanie bufora
    private void Play(Buf b, float pan, float gain, bool crowd = false)
    {
        // A tanh soft clip applied in place keeps stacked layers within (-1, 1) before the data is
        // copied into the clip.
        for (var i = 0; i < b.d.Length; i++) b.d[i] = (float)Math.Tanh(b.d[i] * 0.9f);
        var clip = AudioClip.Create("dzwiek", b.d.Length, 1, rate, false);
        clip.SetData(b.d, 0);
        var src = pool[next];
        next = (next + 1) % pool.Length;
        // Every Play creates a new AudioClip, so the clip being replaced on a reused source is
        // destroyed here.
        if (src.clip != null) UnityEngine.Object.Destroy(src.clip);
        src.clip = clip;
        src.panStereo = Mathf.Clamp(pan, -1f, 1f);
        src.volume = Mathf.Clamp01(gain * level * master * (crowd ? crowdGain : sfxGain));
        src.Play();
        // Any older entry for a reused source is removed, so the list holds at most one entry per
        // source.
        playing.RemoveAll(p => p.s == src);
        playing.Add((src, gain, crowd));
    }

    // kinds: serveFloat | serveJump | spike | tip | set | block | dig
    public void Hit(string kind, float s = .5f, float pan = 0f)
    {
        // Any kind that does not match a branch, including "dig", uses the last branch. The gain
        // can exceed 1, for example serveFloat at s = 1 gives 1.6, but the final volume is clamped
        // to 1.
        if (!Ready) return;
        s = Mathf.Clamp01(s);
        var b = New(0.4f);
        float gain;
        if (kind == "spike" || kind == "serveJump")
        {
            gain = 0.45f + 0.55f * s;
            Burst(b, 0f, "highpass", 1800f + 1800f * s, .7f, .002f, .06f + .05f * s, 1f);
            Burst(b, 0f, "bandpass", 900f, 1.2f, .002f, .05f, .6f);
            Tone(b, 0f, "sine", 190f, 70f, .002f, .12f, .7f);
        }
        else if (kind == "serveFloat" || kind == "tip")
        {
            gain = (kind == "tip" ? 1.2f : 1.6f) * (0.5f + 0.5f * s);
            Burst(b, 0f, "bandpass", 1600f, .8f, .002f, .05f, .9f);
            Burst(b, 0f, "lowpass", 800f, .7f, .002f, .04f, .5f);
            Tone(b, 0f, "sine", 240f, 110f, .002f, .08f, .5f);
        }
        else if (kind == "set")
        {
            gain = 1.4f;
            Burst(b, 0f, "bandpass", 1300f, .9f, .002f, .045f, .9f);
            Burst(b, 0f, "lowpass", 700f, .7f, .002f, .035f, .5f);
            Tone(b, 0f, "sine", 320f, 200f, .002f, .05f, .35f);
        }
        else if (kind == "block")
        {
            gain = 0.8f;
            Burst(b, 0f, "highpass", 2200f, .7f, .002f, .05f, 1f);
            // The second highpass burst starts 12 ms later, so it sounds as a separate, slightly
            // later click.
            Burst(b, 0.012f, "highpass", 1900f, .7f, .002f, .05f, .8f);
            Tone(b, 0f, "sine", 170f, 70f, .002f, .14f, .8f);
        }
        else
        {
            gain = 0.5f + 0.45f * s;
            Burst(b, 0f, "lowpass", 900f + 500f * s, .8f, .002f, .08f, 1f);
            Tone(b, 0f, "sine", 160f, 75f, .002f, .1f, .8f);
        }
        Play(b, pan, gain);
    }

    public void Bounce(float s, float pan = 0f)
    {
        // Speeds below 0.05 stay silent. The gain rises from 0.25 to 1.0 with s, and the high
        // click is scaled by s as well.
        if (!Ready || s < 0.05f) return;
        var b = New(0.3f);
        Tone(b, 0f, "sine", 120f, 45f, .002f, .16f, 1f);
        Burst(b, 0f, "lowpass", 600f, .7f, .002f, .06f, .7f);
        Burst(b, 0f, "bandpass", 2500f, 1f, .002f, .02f, .25f * s);
        Play(b, pan, 0.25f + 0.75f * s);
    }

    public void Net(float pan = 0f)
    {
        if (!Ready) return;
        var b = New(0.55f);
        var f = new Biquad("bandpass", 2200f, .8f, rate);
        // For 0.5 s the noise is shaped by a decaying term plus a sine wobble term, and it is zero
        // after 0.45 s. Writing starts at sample 0.
        var n = (int)(0.5f * rate);
        for (var k = 0; k < n; k++)
        {
            var t = k / (float)rate;
            var env = 0.6f * Mathf.Pow(0.0016666667f, Mathf.Min(1f, t / 0.45f))
                      + 0.5f * Mathf.Sin(163.36282f * t);
            b.d[k] += f.Run(Rand() * 2f - 1f) * (t < 0.45f ? env : 0f);
        }
        Tone(b, 0f, "sine", 140f, 90f, .002f, .2f, .5f);
        Play(b, pan, .5f);
    }

    public void Antenna(float pan = 0f)
    {
        if (!Ready) return;
        var b = New(0.6f);
        // Three partials each sweep down by 1% and last different lengths, so the higher ones fade
        // first.
        foreach (var (f, dur) in new[] { (1870f, .5f), (2950f, .35f), (4400f, .2f) })
            Tone(b, 0f, "sine", f, f * 0.99f, 0.002f, dur, 0.4f);
        Play(b, pan, 0.35f);
    }

    public void Squeak(float pan = 0f, float s = .5f)
    {
        // One call in four, chosen at random, makes no sound.
        if (!Ready || Rand() < 0.25f) return;
        var b = New(0.12f);
        var f = 1700f + Rand() * 900f;
        var f1 = f * (1.15f + Rand() * 0.3f);
        var ph = 0f;
        var n = (int)(0.1f * rate);
        for (var k = 0; k < n; k++)
        {
            var t = k / (float)rate;
            // The pitch glides linearly from f to f1, which is 15–45% higher, over the first 70
            // ms.
            ph += Mathf.Lerp(f, f1, Mathf.Min(1f, t / 0.07f)) / rate;
            ph -= Mathf.Floor(ph);
            // A 10 ms linear rise is followed by a decay to 0.001 over the next 80 ms.
            var env = t < 0.01f ? t / 0.01f : Mathf.Pow(0.001f, Mathf.Min(1f, (t - 0.01f) / 0.08f));
            b.d[k] += Osc("triangle", ph) * env;
        }
        Play(b, pan, 0.14f + 0.16f * s);
    }

    public void Whistle(bool longer = false) { }
    public void Horn() { }
    public void Cheer(float size = 1f, float pan = 0f) { }
    public void Ooh(float size = 1f) { }
    public void Applause(float size = 0.6f) { }

    // ---- pętla oklasków ----
    public void StartClapping() { }
    public void StopClapping() { clapTimer = -1f; }
    /// <summary>
    /// Makes 26 short noise bursts at random offsets within the first 50 ms, each centered at a
    /// random 1200–2400 Hz. The result plays centered in the crowd group.
    /// </summary>
    private void ClapTick()
    {
        var b = New(0.15f);
        for (var i = 0; i < 26; i++)
            Burst(b, Rand() * 0.05f, "bandpass", 1200f + Rand() * 1200f, 1.3f, 0.002f, .03f, 0.3f + Rand() * 0.3f);
        Play(b, 0f, 0.3f, true);
    }

    // bufor mono próbek
    private class Buf
    {
        public readonly float[] d;
        public Buf(int n) { d = new float[n]; }
    }

    // filtr biquad (RBJ) dla źródła white-noise
    private struct Biquad
    {
        private readonly float b0, b1, b2, a1, a2;
        private float x1, x2, y1, y2;
        /// <summary>
        /// RBJ coefficients. The frequency is clamped to [10, 0.45 × rate] to keep it below
        /// Nyquist, and q is floored at 0.0001 to avoid dividing by zero. Any type other than
        /// lowpass or highpass gives a bandpass with b0 = alpha.
        /// </summary>
        public Biquad(string type, float freq, float q, int rate)
        {
            var w = 2f * Mathf.PI * Mathf.Clamp(freq, 10f, rate * 0.45f) / rate;
            var cos = Mathf.Cos(w);
            var alpha = Mathf.Sin(w) / (2f * Mathf.Max(0.0001f, q));
            float nb0, nb1, nb2;
            var norm = 1f + alpha;
            var na1 = -2f * cos;
            var na2 = 1f - alpha;
            if (type == "lowpass") { nb0 = (1 - cos) / 2f; nb1 = 1 - cos; nb2 = (1 - cos) / 2f; }
            else if (type == "highpass") { nb0 = (1 + cos) / 2f; nb1 = -(1 + cos); nb2 = (1 + cos) / 2f; }
            else { nb0 = alpha; nb1 = 0; nb2 = -alpha; }
            // All coefficients are divided by a0, so Run needs no division.
            b0 = nb0 / norm; b1 = nb1 / norm; b2 = nb2 / norm; a1 = na1 / norm; a2 = na2 / norm;
            x1 = x2 = y1 = y2 = 0f;
        }
        /// <summary>
        /// Direct form I. Because Biquad is a struct, its history lives in the variable it is
        /// called on, so callers keep it in a local and call Run on that local.
        /// </summary>
        public float Run(float x)
        {
            var y = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
            x2 = x1; x1 = x; y2 = y1; y1 = y;
            return y;
        }
    }
}
}
