// Stand-in for Unity's Post Processing v2 package (Unity is not on this machine): its layer, volume,
// profile and effects only hold the settings the game gives them; no image effect runs.
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    public enum GradingMode { HighDefinitionRange = 1 }
    public enum Tonemapper { ACES = 2 }
    public enum KernelSize { Small, Medium }
    public enum AmbientOcclusionMode { ScalableAmbientObscurance }
    public enum AmbientOcclusionQuality { Low = 1, Medium = 2 }

    public class ParameterOverride<T>
    {
        public T value;
        public bool overrideState;
        public void Override(T x) { overrideState = true; value = x; }
    }

    public class FloatParameter : ParameterOverride<float> { }
    public class BoolParameter : ParameterOverride<bool> { }
    public class Vector4Parameter : ParameterOverride<Vector4> { }
    public class GradingModeParameter : ParameterOverride<GradingMode> { }
    public class TonemapperParameter : ParameterOverride<Tonemapper> { }
    public class KernelSizeParameter : ParameterOverride<KernelSize> { }
    public class AmbientOcclusionModeParameter : ParameterOverride<AmbientOcclusionMode> { }
    public class AmbientOcclusionQualityParameter : ParameterOverride<AmbientOcclusionQuality> { }

    public class PostProcessResources : ScriptableObject { }

    public class PostProcessEffectSettings : ScriptableObject
    {
        // An effect added to a profile is on unless switched off.
        public BoolParameter enabled = new BoolParameter { value = true, overrideState = true };
    }

    public class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        public T AddSettings<T>() where T : PostProcessEffectSettings
        {
            // Unlike the package's AddSettings, which throws when the profile already holds
            // settings of that type, this stub adds a second entry of the same type.
            var s = CreateInstance<T>();
            s.name = typeof(T).Name;
            settings.Add(s);
            return s;
        }
    }

    public class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing { None }
        public Antialiasing antialiasingMode;
        public LayerMask volumeLayer;
        PostProcessResources resources;
        public void Init(PostProcessResources resources) { this.resources = resources; }
    }

    public class PostProcessVolume : MonoBehaviour
    {
        public PostProcessProfile sharedProfile;
        public bool isGlobal;
        public float priority;
    }

    public class ColorGrading : PostProcessEffectSettings
    {
        public GradingModeParameter gradingMode = new GradingModeParameter();
        public TonemapperParameter tonemapper = new TonemapperParameter();
        public FloatParameter postExposure = new FloatParameter(), saturation = new FloatParameter(),
            contrast = new FloatParameter(), temperature = new FloatParameter();
        public Vector4Parameter lift = new Vector4Parameter(), gain = new Vector4Parameter();
    }

    public class Bloom : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter(), threshold = new FloatParameter(),
            softKnee = new FloatParameter(), diffusion = new FloatParameter();
        public BoolParameter fastMode = new BoolParameter();
    }

    public class Vignette : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter(), smoothness = new FloatParameter();
    }

    public class AmbientOcclusion : PostProcessEffectSettings
    {
        public AmbientOcclusionModeParameter mode = new AmbientOcclusionModeParameter();
        public AmbientOcclusionQualityParameter quality = new AmbientOcclusionQualityParameter();
        public FloatParameter intensity = new FloatParameter(), radius = new FloatParameter();
    }

    public class DepthOfField : PostProcessEffectSettings
    {
        public FloatParameter focusDistance = new FloatParameter(), aperture = new FloatParameter(),
            focalLength = new FloatParameter();
        public KernelSizeParameter kernelSize = new KernelSizeParameter();
    }

    public class ChromaticAberration : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
        public BoolParameter fastMode = new BoolParameter();
    }
}
