// Stand-in for the Unity engine's particle system (UnityEngine): nothing is drawn and nothing is emitted on its
// own. A system keeps the particles given to it by Emit, up to main.maxParticles, each one until its start
// lifetime runs out. The module structs write through to their system, as Unity's do.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Particles exist only through Emit and age out against the start lifetime's constant alone;
    /// the emission, shape, size and color settings are kept for reading back but change nothing.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemRenderMode { Billboard, Stretch }

    public sealed class ParticleSystem : Component
    {
        readonly List<(float born, EmitParams emitted)> particles = new List<(float, EmitParams)>();
        bool playOnAwake = true, emitting = true, emissionEnabled = true, shapeEnabled = true, sizeEnabled, colorEnabled;
        ParticleSystemSimulationSpace simulationSpace;
        MinMaxCurve startLifetime = 5, startSpeed = 5, gravityModifier = 0, size = 1;
        MinMaxGradient color;
        int maxParticles = 1000;

        // A particle system always comes with its renderer.
        public ParticleSystem() => gameObject.AddComponent<ParticleSystemRenderer>();
        public MainModule main => new MainModule { system = this };
        public EmissionModule emission => new EmissionModule { system = this };
        public ShapeModule shape => new ShapeModule { system = this };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { system = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { system = this };
        /// <summary>
        /// Only the constant counts as lifetime: a curve made with the two-argument constructor has
        /// constant 0, so its particles are gone at once, while Unity evaluates the curve.
        /// </summary>
        public int particleCount { get { particles.RemoveAll(p => Time.time - p.born >= startLifetime.constant); return particles.Count; } }

        public void Play() => emitting = true;
        /// <summary>
        /// withChildren is ignored; Unity also stops child particle systems when it is true.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particles.Clear();
        }
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = particleCount; i < maxParticles && count-- > 0; i++) particles.Add((Time.time, emitParams));
        }

        public struct EmitParams
        {
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float rotation { get; set; }
            public Color startColor { get; set; }
        }
        public struct MinMaxCurve
        {
            public float constant, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constant = 0; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve { constant = constant };
        }
        public struct MinMaxGradient
        {
            public Gradient gradient;
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }
        public struct MainModule
        {
            internal ParticleSystem system;
            public bool playOnAwake { get => system.playOnAwake; set => system.playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => system.simulationSpace; set => system.simulationSpace = value; }
            public MinMaxCurve startLifetime { get => system.startLifetime; set => system.startLifetime = value; }
            public MinMaxCurve startSpeed { get => system.startSpeed; set => system.startSpeed = value; }
            public MinMaxCurve gravityModifier { get => system.gravityModifier; set => system.gravityModifier = value; }
            public int maxParticles { get => system.maxParticles; set => system.maxParticles = value; }
        }
        public struct EmissionModule
        {
            internal ParticleSystem system;
            public bool enabled { get => system.emissionEnabled; set => system.emissionEnabled = value; }
        }
        public struct ShapeModule
        {
            internal ParticleSystem system;
            public bool enabled { get => system.shapeEnabled; set => system.shapeEnabled = value; }
        }
        public struct SizeOverLifetimeModule
        {
            internal ParticleSystem system;
            public bool enabled { get => system.sizeEnabled; set => system.sizeEnabled = value; }
            public MinMaxCurve size { get => system.size; set => system.size = value; }
        }
        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem system;
            public bool enabled { get => system.colorEnabled; set => system.colorEnabled = value; }
            public MinMaxGradient color { get => system.color; set => system.color = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }
}
