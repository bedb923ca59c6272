// Stand-in for the Unity engine: ParticleSystem (settings are stored through the module structs; nothing is simulated).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class ParticleSystem : Component
    {
        // Stored settings; the module structs read and write these.
        internal MinMaxGradient m_startColor = new MinMaxGradient(Color.white);
        internal bool m_loop = true;
        internal int m_maxParticles = 1000;
        internal MinMaxCurve m_startSpeed = new MinMaxCurve(5f);
        internal MinMaxCurve m_startSize = new MinMaxCurve(1f);
        internal MinMaxCurve m_startLifetime = new MinMaxCurve(5f);
        internal float m_duration = 5f;
        internal float m_simulationSpeed = 1f;
        internal MinMaxCurve m_gravityModifier = new MinMaxCurve(0f);
        internal ParticleSystemScalingMode m_scalingMode = ParticleSystemScalingMode.Local;
        internal ParticleSystemSimulationSpace m_simulationSpace = ParticleSystemSimulationSpace.Local;
        internal bool m_emissionEnabled = true;
        internal MinMaxCurve m_rateOverTime = new MinMaxCurve(10f);
        internal bool m_shapeEnabled = true;
        internal ParticleSystemShapeType m_shapeType = ParticleSystemShapeType.Cone;
        internal float m_shapeRadius = 1f;
        internal float m_shapeRadiusThickness = 1f;
        internal Vector3 m_shapeRotation = Vector3.zero;
        internal bool m_colorOverLifetimeEnabled;
        internal MinMaxGradient m_colorOverLifetime = new MinMaxGradient(Color.white);
        internal bool m_rotationOverLifetimeEnabled;
        internal MinMaxCurve m_rotationOverLifetimeZ = new MinMaxCurve(0f);
        internal bool m_playing = true;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);

        public bool isPlaying => m_playing;
        public bool isStopped => !m_playing;
        public bool isEmitting => m_playing && m_emissionEnabled;

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            m_playing = true;
            if (withChildren)
            {
                foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
                {
                    ps.m_playing = true;
                }
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        /// <summary>
        /// The stopBehavior argument is ignored: StopEmittingAndClear only clears the playing flag
        /// here, whereas Unity also removes the particles that are alive.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            m_playing = false;
            if (withChildren)
            {
                foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
                {
                    ps.m_playing = false;
                }
            }
        }

        /// <summary>
        /// Both Clear overloads do nothing in this stub, where no particles exist; in Unity they
        /// remove all live particles.
        /// </summary>
        public void Clear()
        {
        }

        public void Clear(bool withChildren)
        {
        }

        public partial struct MainModule
        {
            private readonly ParticleSystem m_system;

            internal MainModule(ParticleSystem system)
            {
                m_system = system;
            }

            public MinMaxGradient startColor { get => m_system.m_startColor; set => m_system.m_startColor = value; }
            public bool loop { get => m_system.m_loop; set => m_system.m_loop = value; }
            public int maxParticles { get => m_system.m_maxParticles; set => m_system.m_maxParticles = value; }
            public MinMaxCurve startSpeed { get => m_system.m_startSpeed; set => m_system.m_startSpeed = value; }
            public MinMaxCurve startSize { get => m_system.m_startSize; set => m_system.m_startSize = value; }
            public MinMaxCurve startLifetime { get => m_system.m_startLifetime; set => m_system.m_startLifetime = value; }
            /// <summary>
            /// Setting a multiplier here swaps in a new constant curve, which drops any min/max
            /// range, and the getter returns only constant; Unity instead scales the curve already
            /// set. The next two lines and rateOverTimeMultiplier behave the same way.
            /// </summary>
            public float startSpeedMultiplier { get => m_system.m_startSpeed.constant; set => m_system.m_startSpeed = new MinMaxCurve(value); }
            public float startSizeMultiplier { get => m_system.m_startSize.constant; set => m_system.m_startSize = new MinMaxCurve(value); }
            public float startLifetimeMultiplier { get => m_system.m_startLifetime.constant; set => m_system.m_startLifetime = new MinMaxCurve(value); }
            public float duration { get => m_system.m_duration; set => m_system.m_duration = value; }
            public float simulationSpeed { get => m_system.m_simulationSpeed; set => m_system.m_simulationSpeed = value; }
            public MinMaxCurve gravityModifier { get => m_system.m_gravityModifier; set => m_system.m_gravityModifier = value; }
            public ParticleSystemScalingMode scalingMode { get => m_system.m_scalingMode; set => m_system.m_scalingMode = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => m_system.m_simulationSpace; set => m_system.m_simulationSpace = value; }
        }

        public partial struct EmissionModule
        {
            private readonly ParticleSystem m_system;

            internal EmissionModule(ParticleSystem system)
            {
                m_system = system;
            }

            public bool enabled { get => m_system.m_emissionEnabled; set => m_system.m_emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => m_system.m_rateOverTime; set => m_system.m_rateOverTime = value; }
            public float rateOverTimeMultiplier { get => m_system.m_rateOverTime.constant; set => m_system.m_rateOverTime = new MinMaxCurve(value); }
        }

        public partial struct ShapeModule
        {
            private readonly ParticleSystem m_system;

            internal ShapeModule(ParticleSystem system)
            {
                m_system = system;
            }

            public bool enabled { get => m_system.m_shapeEnabled; set => m_system.m_shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => m_system.m_shapeType; set => m_system.m_shapeType = value; }
            public float radius { get => m_system.m_shapeRadius; set => m_system.m_shapeRadius = value; }
            public float radiusThickness { get => m_system.m_shapeRadiusThickness; set => m_system.m_shapeRadiusThickness = value; }
            public Vector3 rotation { get => m_system.m_shapeRotation; set => m_system.m_shapeRotation = value; }
        }

        public partial struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_system;

            internal ColorOverLifetimeModule(ParticleSystem system)
            {
                m_system = system;
            }

            public bool enabled { get => m_system.m_colorOverLifetimeEnabled; set => m_system.m_colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => m_system.m_colorOverLifetime; set => m_system.m_colorOverLifetime = value; }
        }

        public partial struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem m_system;

            internal RotationOverLifetimeModule(ParticleSystem system)
            {
                m_system = system;
            }

            public bool enabled { get => m_system.m_rotationOverLifetimeEnabled; set => m_system.m_rotationOverLifetimeEnabled = value; }
            public MinMaxCurve z { get => m_system.m_rotationOverLifetimeZ; set => m_system.m_rotationOverLifetimeZ = value; }
        }

        public partial struct MinMaxCurve
        {
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }

            public MinMaxCurve(float constant)
            {
                this.constant = constant;
                constantMin = constant;
                constantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                constant = max;
                constantMin = min;
                constantMax = max;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public partial struct MinMaxGradient
        {
            public Color color { get; set; }
            public Gradient gradient { get; set; }

            public MinMaxGradient(Color color)
            {
                this.color = color;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                this.gradient = gradient;
                color = gradient != null ? gradient.Evaluate(0f) : Color.white;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
    }
}
