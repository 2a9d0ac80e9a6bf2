// Stand-in for UnityEngine's ParticleSystem and TrailRenderer (Unity is not on this machine): they hold
// their settings; no particle is simulated or drawn. Modules are views onto their system, as in Unity,
// so `var m = ps.main; m.loop = false;` changes the system.
namespace UnityEngine
{
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2 }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }

    public class ParticleSystemRenderer : Renderer { }

    public class TrailRenderer : Renderer
    {
        public float time = 5;
        public float minVertexDistance = 0.1f;
        public AnimationCurve widthCurve;
        public float widthMultiplier = 1;
        public bool emitting = true;
        public Color startColor = Color.white, endColor = Color.white;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float min, float max) : this() { constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }

        // The system's settings, written through the modules.
        bool loop = true, playOnAwake = true, colorOn, limitOn, sizeOn;
        MinMaxCurve gravity, lifetime = 5, rotation, startSize = 1, speed = 5, rate = 10, limit = 1, size = 1;
        MinMaxGradient startColor = Color.white, overLifetime;
        ParticleSystemSimulationSpace space;
        int maxParticles = 1000;
        ParticleSystemShapeType shapeType;
        Vector3 shapeRotation;
        float radius = 1, dampen;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        /// <summary>
        /// Does nothing here, whereas Unity's Emit spawns count particles at once; no particle
        /// exists in this stub, so nothing is spawned or counted.
        /// </summary>
        public void Emit(int count) { }
        /// <summary>
        /// Empty: both arguments are ignored and no setting changes, whereas Unity stops emission
        /// and, with StopEmittingAndClear, also removes the live particles, and those of child
        /// systems when withChildren is true.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }

        public struct MainModule
        {
            readonly ParticleSystem p;
            internal MainModule(ParticleSystem p) { this.p = p; }
            public bool loop { get => p.loop; set => p.loop = value; }
            public bool playOnAwake { get => p.playOnAwake; set => p.playOnAwake = value; }
            public MinMaxCurve gravityModifier { get => p.gravity; set => p.gravity = value; }
            public MinMaxCurve startLifetime { get => p.lifetime; set => p.lifetime = value; }
            public MinMaxCurve startRotation { get => p.rotation; set => p.rotation = value; }
            public MinMaxCurve startSize { get => p.startSize; set => p.startSize = value; }
            public MinMaxCurve startSpeed { get => p.speed; set => p.speed = value; }
            public MinMaxGradient startColor { get => p.startColor; set => p.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => p.space; set => p.space = value; }
            public int maxParticles { get => p.maxParticles; set => p.maxParticles = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem p;
            internal EmissionModule(ParticleSystem p) { this.p = p; }
            public MinMaxCurve rateOverTime { get => p.rate; set => p.rate = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem p;
            internal ShapeModule(ParticleSystem p) { this.p = p; }
            public ParticleSystemShapeType shapeType { get => p.shapeType; set => p.shapeType = value; }
            public Vector3 rotation { get => p.shapeRotation; set => p.shapeRotation = value; }
            public float radius { get => p.radius; set => p.radius = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal ColorOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.colorOn; set => p.colorOn = value; }
            public MinMaxGradient color { get => p.overLifetime; set => p.overLifetime = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal LimitVelocityOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.limitOn; set => p.limitOn = value; }
            public MinMaxCurve limit { get => p.limit; set => p.limit = value; }
            public float dampen { get => p.dampen; set => p.dampen = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal SizeOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.sizeOn; set => p.sizeOn = value; }
            public MinMaxCurve size { get => p.size; set => p.size = value; }
        }
    }
}
