/*
 * Drives visual feedback for ball events, plus two time effects. The visuals are a speed-dependent
 * ball trail, spark and dust bursts, a hit flash, a ground ring and camera shake. The time effects
 * are a slow-motion factor and a brief hit-stop. OnSet, OnSpike, OnBounce and OnBlock arm these
 * effects. Scale must be called every frame with the real frame time to get the time multiplier.
 * LateUpdate advances the shake, flash and ring and adds the shake offset to the camera position.
 * A strong spike arms strongLive, so only the next OnBounce raises dust and the ring. Reset clears
 * that flag and the slow-motion state.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Siatkowka
{
// ślad piłki, kurz i wspomagacze nastroju (zwolnienie, wstrząs kamery)
public class Efekty
{
    /// <summary>
    /// Loads a material by name from Resources, and returns null when none is found.
    /// </summary>
    private static Material Tpl(string n)
    {
        return Resources.Load<Material>("Zawodnicy/Materialy/" + n);
    }

    private readonly Camera cam;
    private readonly Transform ball;
    private readonly TrailRenderer trail;
    private readonly ParticleSystem sparks, dust;
    private readonly Transform flash, wave;
    private readonly Material flashMat, waveMat;
    /// <summary>
    /// A value of -1 means inactive. Otherwise the value counts elapsed seconds of the running
    /// flash or ring.
    /// </summary>
    private float flashT = -1f, waveT = -1f;
    /// <summary>
    /// shake is the peak amplitude and shakeT the time since the last Shake call. The live
    /// amplitude is shake × exp(-9·shakeT).
    /// </summary>
    private float shake, shakeT;
    private bool strongLive;
    /// <summary>
    /// slow is the current time multiplier. slowHold counts the seconds before slowTarget returns
    /// to 1, and stop counts the remaining hit-stop seconds.
    /// </summary>
    public float slow = 1f;
    private float slowTarget = 1f;
    private float slowHold;
    private float stop;
    private Vector3 lastShake;

    public Efekty(Camera cam, Transform ball)
    {
        this.cam = cam; this.ball = ball;
        var white = Tpl("Smuga");
        // ślad piłki, bez cieni
        trail = ball.gameObject.AddComponent<TrailRenderer>();
        trail.sharedMaterial = white;
        trail.time = 0.22f;
        trail.minVertexDistance = 0.05f;
        trail.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
        trail.widthMultiplier = 0.16f;
        trail.shadowCastingMode = ShadowCastingMode.Off;
        trail.receiveShadows = false;
        trail.emitting = false;

        // odłamki (iskry)
        var sparkMat = new Material(white) { mainTexture = SoftDot(64) };
        sparks = MakeParticles("Iskry", sparkMat, 0.35f, 7f, 16f, 0.05f,
            new Color(1f, 0.85f, 0.45f));

        // kurz
        var baseMat = Resources.Load<Material>("Zawodnicy/Materialy/Dym") ?? white;
        var dustMat = new Material(baseMat) { mainTexture = SoftDot(64) };
        dust = MakeParticles("Kurz", dustMat, 1.6f, 0.8f, 2.2f, 0.6f,
            new Color(0.9f, 0.82f, 0.7f, 0.35f));
        var dmain = dust.main;
        dmain.gravityModifier = -0.02f;          // kurz lekko unosi się
        dmain.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        var dshape = dust.shape;
        dshape.shapeType = ParticleSystemShapeType.Hemisphere;
        dshape.radius = 0.25f;
        // Turning the hemisphere -90° about X points its emission upward.
        dshape.rotation = new Vector3(-90f, 0f, 0f);
        var limit = dust.limitVelocityOverLifetime;
        limit.enabled = true;
        limit.limit = 0.4f;
        limit.dampen = 0.15f;
        var szm = dust.sizeOverLifetime;
        szm.enabled = true;
        // Each dust puff grows from 0.5× to 1.8× its size over its life.
        szm.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, .5f), new Keyframe(1f, 1.8f)));

        // błysk trafienia
        flashMat = new Material(white);
        // A ring with inner radius 0 is a filled disc. The ground ring is rotated to lie flat.
        flash = Quad("Błysk uderzenia", flashMat, Geo.Ring(0f, 0.5f, 40));
        // fala upadku
        waveMat = new Material(white);
        wave = Quad("Fala upadku", waveMat, Geo.Ring(0.8f, 1f, 48).RotateX(-Mathf.PI / 2f));
    }

    private static Texture2D SoftDot(int n)
    {
        var t = new Texture2D(n, n, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
        var px = new Color32[n * n];
        for (var y = 0; y < n; y++)
            for (var x = 0; x < n; x++)
            {
                // d is the distance from the center, normalized to 1 at the edge, and smoothstep
                // softens the falloff. At d = 0.5, alpha is about 127. Corner pixels beyond the
                // edge get 0.
                var d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(n / 2f, n / 2f)) / (n / 2f);
                var f = Mathf.Clamp01(1f - d);
                f = f * f * (3f - 2f * f);
                px[y * n + x] = new Color32(255, 255, 255, (byte)(f * 255));
            }
        t.SetPixels32(px);
        // Builds the mipmaps, then makes the texture non-readable.
        t.Apply(true, true);
        return t;
    }

    /// <summary>
    /// The emission rate is 0, so particles only appear through Emit. Lifetime ranges from 0.6 to 1
    /// × life and size from 0.6 to 1.4 × size. Alpha fades from 1 to 0. World space keeps live
    /// particles in place when the emitter is moved for the next burst.
    /// </summary>
    private static ParticleSystem MakeParticles(string name, Material m, float life, float sp0, float sp1, float size, Color c)
    {
        var go = new GameObject(name);
        var ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.playOnAwake = false;
        main.loop = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
        main.startSpeed = new ParticleSystem.MinMaxCurve(sp0, sp1);
        main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size * 1.4f);
        main.startColor = c;
        main.gravityModifier = 0.6f;
        main.maxParticles = 200;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        var emission = ps.emission;
        emission.rateOverTime = 0f;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.05f;
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                     new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        col.color = grad;
        var rend = go.GetComponent<ParticleSystemRenderer>();
        rend.sharedMaterial = m;
        rend.shadowCastingMode = ShadowCastingMode.Off;
        return ps;
    }

    private static Transform Quad(string name, Material m, Geo g)
    {
        var go = new GameObject(name);
        go.AddComponent<MeshFilter>().sharedMesh = g.ToMesh(name);
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = m;
        r.shadowCastingMode = ShadowCastingMode.Off;
        // Stays hidden until an event activates it.
        go.SetActive(false);
        return go.transform;
    }

    public void OnSet()
    {
        // krótkie zwolnienie przy wystawie
        Slow(0.5f, 0.4f);
    }

    /// <summary>
    /// A weak spike only adds a small shake. For s = 0.5, a strong spike gives 0.08 s of hit-stop,
    /// a 0.14 shake and 33 sparks.
    /// </summary>
    public void OnSpike(Vector3 atJs, float s, bool strong)
    {
        if (!strong)
        {
            Shake(0.03f);
            return;
        }
        stop = 0.06f + 0.04f * s;
        Slow(0.35f, 0.45f);
        Shake(0.08f + 0.12f * s);
        Wyglad.impact = 0.6f + 0.4f * s;
        var pos = Js.ToUnity(atJs);
        sparks.transform.position = pos;
        sparks.Emit(18 + (int)(30f * s));
        flash.position = pos;
        flash.gameObject.SetActive(true);
        flashT = 0f;
        strongLive = true;
    }

    /// <summary>
    /// Only the first bounce after a strong spike reacts, and the burst height is forced to 0.03.
    /// </summary>
    public void OnBounce(Vector3 atJs, float vy)
    {
        if (!strongLive) return;
        strongLive = false;
        var pos = Js.ToUnity(new Vector3(atJs.x, 0.03f, atJs.z));
        dust.transform.position = pos;
        dust.Emit(36);
        wave.position = pos;
        wave.gameObject.SetActive(true);
        waveT = 0f;
        Shake(0.05f);
        Slow(0.5f, 0.3f);
    }

    public void OnBlock(bool stuff)
    {
        if (!stuff) return;
        stop = 0.05f;
        Shake(0.07f);
        Wyglad.impact = 0.5f;
    }

    /// <summary>
    /// Shake, flash and ring keep running, since only the flag and the time state are cleared here.
    /// </summary>
    public void Reset()
    {
        strongLive = false;
        slow = slowTarget = 1f;
        slowHold = 0f;
        stop = 0f;
    }

    /// <summary>
    /// Overlapping requests keep the deeper slowdown and the longer hold. A spike (0.35, 0.45)
    /// followed by a bounce (0.5, 0.3) keeps the target at 0.35.
    /// </summary>
    private void Slow(float to, float hold)
    {
        slowTarget = Mathf.Min(slowTarget, to);
        slowHold = Mathf.Max(slowHold, hold);
    }

    private float ShakeNow => shake * Mathf.Exp(-shakeT * 9f);

    private void Shake(float a)
    {
        // The stronger of the shake as decayed so far and the new one wins, and the decay clock
        // restarts from zero.
        shake = Mathf.Max(ShakeNow, a);
        shakeT = 0f;
    }

    /// <summary>
    /// If allow is false, time snaps back to normal. During hit-stop the method returns 0.03 and
    /// leaves slow unchanged. After that the hold counts down, then the target returns to 1.
    /// Slowing eases faster (16) than recovering (5). At dt = 0.016, k is about 0.23 when slowing
    /// and 0.077 when recovering.
    /// </summary>
    public float Scale(float dtReal, bool allow)
    {
        if (!allow) { slow = slowTarget = 1f; stop = 0f; return 1f; }
        if (stop > 0f) { stop -= dtReal; return 0.03f; }
        if (slowHold > 0f) slowHold -= dtReal; else slowTarget = 1f;
        var k = 1f - Mathf.Exp(-(slowTarget < slow ? 16f : 5f) * dtReal);
        slow += (slowTarget - slow) * k;
        return slow;
    }

    public void LateUpdate(float dtReal, Vector3 ballV, bool live)
    {
        // ślad: widoczny przy mocniejszym locie
        var spd = ballV.magnitude;
        // The blend value b is 0 at speed 9 and 1 at speed 27. At speed 18, b = 0.5, giving a
        // width of 0.16.
        trail.emitting = live && spd > 9f;
        var b = Mathf.Clamp01((spd - 9f) / 18f);
        var col = Color.Lerp(new Color(1f, 1f, 1f, 0.35f), new Color(1f, 0.55f, 0.2f, 0.85f), b);
        trail.startColor = col;
        trail.endColor = new Color(col.r, col.g, col.b, 0f);
        trail.widthMultiplier = 0.1f + 0.12f * b;

        if (shake > 0.001f)
        {
            shakeT += dtReal;
            var a = ShakeNow;
            // Each axis samples Perlin noise at its own rate, centered on zero, so the offset
            // stays within ±a. Rotating it by the camera's orientation keeps the shake in the
            // camera's own right and up directions.
            lastShake = new Vector3(Mathf.PerlinNoise(shakeT * 37f, 0.3f) - 0.5f,
                                    Mathf.PerlinNoise(0.7f, shakeT * 41f) - 0.5f, 0f) * 2f * a;
            cam.transform.position += cam.transform.rotation * lastShake;
            if (a < 0.001f) shake = 0f;
        }
        if (flashT >= 0f)
        {
            flashT += dtReal;
            // Over 0.22 s the flash faces the camera, grows from 0.25 to 1.35 and fades. The fade
            // multiplies the alpha too.
            var k = flashT / 0.22f;
            flash.rotation = cam.transform.rotation;
            flash.localScale = Vector3.one * (0.25f + 1.1f * k);
            flashMat.color = new Color(1f, 0.9f, 0.6f, 1f) * (1f - k);
            if (k >= 1f) { flashT = -1f; flash.gameObject.SetActive(false); }
        }
        if (waveT >= 0f)
        {
            waveT += dtReal;
            // Over 0.5 s the ring grows from 0.3 to 2.9 while its color fades from 0.8 of full
            // strength.
            var k = waveT / 0.5f;
            wave.localScale = Vector3.one * (0.3f + 2.6f * k);
            waveMat.color = new Color(1f, 0.85f, 0.5f, 1f) * (1f - k) * 0.8f;
            if (k >= 1f) { waveT = -1f; wave.gameObject.SetActive(false); }
        }
    }
}
}
