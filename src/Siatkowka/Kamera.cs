/*
 * Builds and drives the camera's post-processing look, and sets the frame rate and the mobile
 * render resolution. Setup loads the PPZasoby asset from Resources, attaches one PostProcessLayer
 * to the given camera and creates a single global volume with a runtime profile, keeping each
 * settings object in a static field. Update must run every frame after a successful Setup. It
 * fades the public impact pulse out through chromatic aberration and vignette, and eases depth of
 * field toward the state requested by SetFocus. All state is static and shared by every caller.
 */
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace Siatkowka
{
    // Zasoby post-processingu ładowane z Resources ("PPZasoby").
    public class PPZasoby : ScriptableObject
    {
        /// <summary>
        /// Must be assigned in the asset; Setup logs a warning and does nothing when the asset or
        /// this field is missing.
        /// </summary>
        public PostProcessResources res;
    }

    // Wygląd obrazu: kolory, bloom, winieta, AO, głębia ostrości na kamerze;
    // krótki impuls (chromatic + winieta) po trafieniu.
    public static class Wyglad
    {
        /// <summary>
        /// Created once, on the first camera passed to Setup; later calls only toggle its enabled
        /// flag, whatever camera they pass.
        /// </summary>
        public static PostProcessLayer layer;
        private static PostProcessVolume volume;
        private static ColorGrading grading;
        private static Bloom bloom;
        private static Vignette vignette;
        private static ChromaticAberration chroma;
        private static AmbientOcclusion ao;
        private static DepthOfField dof;
        /// <summary>
        /// Depth-of-field state: focusDist eases toward focusTarget, and focusW is a 0–1 weight
        /// that fades the effect in and out.
        /// </summary>
        private static float focusDist = 8f, focusTarget = 8f, focusW;
        private static bool focusOn;
        /// <summary>
        /// Hit pulse strength, raised by callers and decayed by Update; at 1 it gives chromatic
        /// intensity 0.9 and vignette 0.47.
        /// </summary>
        public static float impact;

        /// <summary>Częstotliwość odświeżania ekranu, co najmniej 60 Hz.</summary>
        public static int RefreshMax => Mathf.Max(60,
            Mathf.RoundToInt((float)Screen.currentResolution.refreshRateRatio.value));

        public static void ApplyFrameRate(int fps)
        {
            // vSync is switched off because Unity ignores targetFrameRate while vSyncCount is
            // non-zero.
            QualitySettings.vSyncCount = 0;
            int max = RefreshMax;
            // Zero or negative means run at the refresh rate, otherwise cap to it, e.g. 120 on a
            // 60 Hz screen gives 60.
            Application.targetFrameRate = fps <= 0 ? max : Mathf.Min(fps, max);
        }

        public static void ApplyResolution(float scale)
        {
            // Only mobile builds rescale; elsewhere the resolution is left as it is.
            if (!Application.isMobilePlatform) return;
            Resolution r = Screen.currentResolution;
            int pw = Display.main.systemWidth, ph = Display.main.systemHeight;
            // brak rozmiaru wyświetlacza — bieżąca rozdzielczość ekranu
            if (pw <= 0 || ph <= 0) { pw = r.width; ph = r.height; }
            // The scale applies to the native size, e.g. 0.75 on 2400×1080 requests 1800×810.
            Screen.SetResolution(Mathf.RoundToInt(pw * scale), Mathf.RoundToInt(ph * scale), FullScreenMode.FullScreenWindow);
        }

        public static void Setup(Camera cam, bool on)
        {
            PPZasoby pz = Resources.Load<PPZasoby>("PPZasoby");
            // Missing resources leave layer and volume unset, so Update keeps returning early.
            if (pz == null || pz.res == null) { Debug.LogWarning("[Siatkówka] brak zasobów post-processingu"); return; }
            int ppLayer = 0; // warstwa Default
            if (layer == null)
            {
                layer = cam.gameObject.AddComponent<PostProcessLayer>();
                layer.Init(pz.res);
                // The mask must include the layer of the volume object created below (Default, bit
                // 0), or the layer would never blend that volume.
                layer.volumeLayer = 1 << ppLayer;
                layer.antialiasingMode = PostProcessLayer.Antialiasing.None;
            }
            if (volume == null)
            {
                GameObject vgo = new GameObject("Kolory obrazu") { layer = ppLayer };
                // The volume outlives scene loads, so it is built only once per run.
                Object.DontDestroyOnLoad(vgo);
                volume = vgo.AddComponent<PostProcessVolume>();
                volume.isGlobal = true; volume.priority = 10f;
                // The profile is created in code, so every effect value lives here rather than in
                // an asset.
                PostProcessProfile prof = ScriptableObject.CreateInstance<PostProcessProfile>();
                grading = prof.AddSettings<ColorGrading>();
                grading.gradingMode.Override(GradingMode.HighDefinitionRange);
                grading.tonemapper.Override(Tonemapper.ACES);
                grading.postExposure.Override(0.35f);
                grading.saturation.Override(18f);
                grading.contrast.Override(14f);
                grading.temperature.Override(4f); // cieplejsze

                bloom = prof.AddSettings<Bloom>();
                bloom.intensity.Override(1.1f);
                bloom.threshold.Override(1.05f);
                bloom.softKnee.Override(0.6f);
                bloom.diffusion.Override(6f);
                bloom.fastMode.Override(Application.isMobilePlatform);

                vignette = prof.AddSettings<Vignette>();
                vignette.intensity.Override(0.22f);
                vignette.smoothness.Override(0.4f);

                ao = prof.AddSettings<AmbientOcclusion>();
                ao.mode.Override(AmbientOcclusionMode.ScalableAmbientObscurance);
                ao.intensity.Override(0.65f);
                ao.radius.Override(0.28f);
                ao.quality.Override(Application.isMobilePlatform
                    || Application.platform == RuntimePlatform.WebGLPlayer
                    ? AmbientOcclusionQuality.Low
                    : AmbientOcclusionQuality.Medium);

                dof = prof.AddSettings<DepthOfField>();
                dof.enabled.Override(false); // włączane przez SetFocus
                dof.focalLength.Override(70f);
                dof.aperture.Override(2.2f);
                dof.kernelSize.Override(Application.isMobilePlatform ? KernelSize.Small : KernelSize.Medium);

                // Chłodniejsze cienie / cieplejsze światła (filmowy split-tone)
                grading.lift.Override(new Vector4(0.98f, 1f, 1.04f, -0.015f));
                grading.gain.Override(new Vector4(1.03f, 1f, 0.97f, 0.02f));

                chroma = prof.AddSettings<ChromaticAberration>();
                // Starts at zero; Update writes it from impact every frame.
                chroma.intensity.Override(0f);
                chroma.fastMode.Override(true);

                volume.sharedProfile = prof;
            }
            // Toggling the layer switches all effects on or off without touching the volume.
            layer.enabled = on;
        }

        public static void Update(float dtReal)
        {
            // chroma is set only after the volume is built, so this skips calls made before a
            // successful Setup.
            if (chroma == null) return;
            // puls po trafieniu (chromatic + winieta) wygasa z czasem
            impact = Mathf.Max(0f, impact - dtReal * 3.5f);
            chroma.intensity.value = impact * 0.9f;
            // The base 0.22 matches the value set in Setup, so with no pulse the vignette returns
            // to its normal strength.
            vignette.intensity.value = 0.22f + impact * 0.25f;
            // głębia ostrości
            if (dof != null)
            {
                // The weight moves linearly at 2.5 per second, so a full fade takes 0.4 s.
                focusW = Mathf.MoveTowards(focusW, focusOn ? 1f : 0f, dtReal * 2.5f);
                // Frame-rate independent exponential ease: at dtReal 1/60 it covers about 9.5% of
                // the remaining gap per frame.
                focusDist += (focusTarget - focusDist) * (1f - Mathf.Exp(-6f * dtReal)); // Wolne płynne docieranie do celu
                // The effect is disabled once the weight is near zero, so it is skipped when faded
                // out.
                dof.enabled.value = focusW > 0.01f;
                dof.focusDistance.value = focusDist;
                // A higher f-number means less blur, so the aperture opens from 16 to 2.2 as the
                // weight rises.
                dof.aperture.value = Mathf.Lerp(16f, 2.2f, focusW);
            }
        }

        /// Włącza/wyłącza rozmycie tła z ostrością na podanej odległości.
        public static void SetFocus(bool on, float dist)
        {
            focusOn = on;
            // Turning focus off keeps the last target, so the blur fades out at the same distance;
            // a distance of 0.5 is clamped to 1.5.
            if (on) focusTarget = Mathf.Clamp(dist, 1.5f, 30f);
        }
    }
}
