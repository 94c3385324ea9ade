// Stand-in for UnityEngine's ParticleSystem: modules keep their settings; particles are emitted, aged and moved when
// the code emits or simulates, and each frame while the system plays (nothing drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class ParticleSystem : Component
    {
        internal enum CurveMode { Constant, Curve, TwoConstants }

        // Playback state saved by the engine for restoring a system; nothing here uses its contents.
        public partial struct PlaybackState { }

        public partial struct MinMaxCurve
        {
            internal CurveMode mode;
            internal float constantMin, constantMax, curveMultiplier;
            internal AnimationCurve curve;

            internal MinMaxCurve(float constant)
            {
                mode = CurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; curve = null;
            }

            public MinMaxCurve(float min, float max)
            {
                mode = CurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                mode = CurveMode.Curve; constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            // The value at t (0..1 of a lifetime or of the duration); lerp picks between the two constants.
            internal float Evaluate(float t, float lerp) => mode switch
            {
                CurveMode.Curve => curve != null ? curve.Evaluate(t) * curveMultiplier : curveMultiplier,
                CurveMode.TwoConstants => constantMin + (constantMax - constantMin) * lerp,
                _ => constantMax
            };

            // The scale that the module's "...Multiplier" properties read and write.
            internal float Multiplier
            {
                get => mode == CurveMode.Curve ? curveMultiplier : constantMax;
                set
                {
                    if (mode == CurveMode.Curve) curveMultiplier = value;
                    else if (mode == CurveMode.TwoConstants)
                    {
                        if (constantMax != 0f) constantMin *= value / constantMax;
                        constantMax = value;
                    }
                    else constantMin = constantMax = value;
                }
            }
        }

        public partial struct MinMaxGradient
        {
            internal Gradient gradient;

            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }

        public partial struct Burst
        {
            internal float time;
            public MinMaxCurve count;

            public short minCount => (short)count.constantMin;
            public short maxCount => (short)count.constantMax;
        }

        public partial struct Particle
        {
            public Vector3 position, velocity, rotation3D;
            internal float remainingLifetime, startLifetime, startSize;

            // The size now: the start size, scaled by the size-over-lifetime curve when that module is on.
            public Vector3 GetCurrentSize3D(ParticleSystem system)
            {
                float size = startSize;
                var module = system._data.Size;
                // Size over lifetime scales all three axes alike and reads its curve with a fixed
                // lerp of 0.5, so separateAxes is stored but never used, unlike Unity, which can
                // size each axis on its own.
                if (module.Enabled && startLifetime > 0f)
                    size *= module.Size.Evaluate(1f - remainingLifetime / startLifetime, 0.5f);
                return new Vector3(size, size, size);
            }
        }

        public partial struct EmitParams
        {
            internal bool _hasPosition, _hasVelocity, _hasSize, _hasLifetime, _hasRotation;
            internal Vector3 _position, _velocity, _rotation3D;
            internal float _startSize, _startLifetime;

            public Vector3 position { get => _position; set { _position = value; _hasPosition = true; } }
            public Vector3 velocity { get => _velocity; set { _velocity = value; _hasVelocity = true; } }
            public float startSize { get => _startSize; set { _startSize = value; _hasSize = true; } }
            public float startLifetime { get => _startLifetime; set { _startLifetime = value; _hasLifetime = true; } }
            public Vector3 rotation3D { get => _rotation3D; set { _rotation3D = value; _hasRotation = true; } }
        }

        // The settings of all modules, shared by the module views below (copied with the system by Instantiate).
        [Serializable]
        internal sealed class Data
        {
            internal float Duration = 5f, SimulationSpeed = 1f, GravityModifier, StartDelayMultiplier;
            internal bool Loop = true, PlayOnAwake = true, StartRotation3D;
            internal int MaxParticles = 1000;
            internal MinMaxCurve StartLifetime = 5f, StartSpeed = 5f, StartSize = 1f, StartRotationX = 0f, StartRotationY = 0f, StartRotationZ = 0f;
            internal ParticleSystemSimulationSpace SimulationSpace = ParticleSystemSimulationSpace.Local;
            internal ParticleSystemScalingMode ScalingMode = ParticleSystemScalingMode.Local;
            internal ParticleSystemStopAction StopAction = ParticleSystemStopAction.None;
            internal ParticleSystemCullingMode CullingMode = ParticleSystemCullingMode.Automatic;
            internal Transform CustomSimulationSpace;
            internal bool EmissionEnabled = true;
            internal MinMaxCurve RateOverTime = 10f, RateOverDistance = 0f;
            internal Burst[] Bursts = Array.Empty<Burst>();
            internal bool ShapeEnabled = true;
            internal ParticleSystemShapeType ShapeType = ParticleSystemShapeType.Cone;
            internal float Radius = 1f, RadiusThickness = 1f, Angle = 25f;
            internal bool CollisionEnabled, TriggerEnabled, ColorEnabled;
            internal MinMaxGradient Color;
            internal SizeData Size = new SizeData();
        }

        [Serializable]
        internal sealed class SizeData
        {
            internal bool Enabled, SeparateAxes;
            internal MinMaxCurve Size = 1f;
        }

        public partial struct MainModule
        {
            readonly Data d;
            internal MainModule(Data data) { d = data; }

            public float duration { get => d.Duration; set => d.Duration = value; }
            public bool loop { get => d.Loop; set => d.Loop = value; }
            public bool playOnAwake { get => d.PlayOnAwake; set => d.PlayOnAwake = value; }
            public int maxParticles { get => d.MaxParticles; set => d.MaxParticles = Math.Max(0, value); }
            public float simulationSpeed { get => d.SimulationSpeed; set => d.SimulationSpeed = value; }
            public float gravityModifier { get => d.GravityModifier; set => d.GravityModifier = value; }
            /// <summary>
            /// Stored only: nothing reads the start delay, so emission begins at once on Play,
            /// unlike Unity, which waits out the delay first.
            /// </summary>
            public float startDelayMultiplier { get => d.StartDelayMultiplier; set => d.StartDelayMultiplier = value; }
            public MinMaxCurve startLifetime { get => d.StartLifetime; set => d.StartLifetime = value; }
            public MinMaxCurve startSpeed { get => d.StartSpeed; set => d.StartSpeed = value; }
            public MinMaxCurve startSize { get => d.StartSize; set => d.StartSize = value; }
            public MinMaxCurve startRotationX { get => d.StartRotationX; set => d.StartRotationX = value; }
            public MinMaxCurve startRotationY { get => d.StartRotationY; set => d.StartRotationY = value; }
            public MinMaxCurve startRotationZ { get => d.StartRotationZ; set => d.StartRotationZ = value; }
            public bool startRotation3D { get => d.StartRotation3D; set => d.StartRotation3D = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.SimulationSpace; set => d.SimulationSpace = value; }
            /// <summary>
            /// Read-only here, unlike Unity, where it can be set; Spawn treats a custom simulation
            /// space like local space.
            /// </summary>
            public Transform customSimulationSpace => d.CustomSimulationSpace;
            public ParticleSystemScalingMode scalingMode { get => d.ScalingMode; set => d.ScalingMode = value; }
            /// <summary>
            /// The stop action is stored but never carried out: when a system stops by itself,
            /// StepAll only clears its playing flag, unlike Unity, which then disables or destroys
            /// the object or calls back as the action says.
            /// </summary>
            public ParticleSystemStopAction stopAction { get => d.StopAction; set => d.StopAction = value; }
            public ParticleSystemCullingMode cullingMode { get => d.CullingMode; set => d.CullingMode = value; }
        }

        public partial struct EmissionModule
        {
            readonly Data d;
            internal EmissionModule(Data data) { d = data; }

            public bool enabled { get => d.EmissionEnabled; set => d.EmissionEnabled = value; }
            public float rateOverTimeMultiplier { get => d.RateOverTime.Multiplier; set => d.RateOverTime.Multiplier = value; }
            /// <summary>
            /// Rate over distance is stored only; Advance emits by time and by bursts alone, unlike
            /// Unity, which also emits as the system moves.
            /// </summary>
            public float rateOverDistanceMultiplier { get => d.RateOverDistance.Multiplier; set => d.RateOverDistance.Multiplier = value; }
            public int burstCount => d.Bursts.Length;

            public int GetBursts(Burst[] bursts)
            {
                int n = Math.Min(bursts.Length, d.Bursts.Length);
                Array.Copy(d.Bursts, bursts, n);
                return n;
            }

            public void SetBursts(Burst[] bursts) => d.Bursts = bursts == null ? Array.Empty<Burst>() : (Burst[])bursts.Clone();
        }

        public partial struct ShapeModule
        {
            readonly Data d;
            internal ShapeModule(Data data) { d = data; }

            public bool enabled { get => d.ShapeEnabled; set => d.ShapeEnabled = value; }
            /// <summary>
            /// The shape settings are stored only; Spawn never reads them, so every particle starts
            /// at one point heading one way, unlike Unity, where the shape sets where particles
            /// start and in which direction.
            /// </summary>
            public ParticleSystemShapeType shapeType { get => d.ShapeType; set => d.ShapeType = value; }
            public float radius { get => d.Radius; set => d.Radius = value; }
            public float radiusThickness { get => d.RadiusThickness; set => d.RadiusThickness = value; }
            public float angle { get => d.Angle; set => d.Angle = value; }
        }

        public partial struct CollisionModule
        {
            readonly Data d;
            internal CollisionModule(Data data) { d = data; }

            /// <summary>
            /// Collision and trigger settings are only kept; no particle collides with or enters
            /// anything here, unlike Unity.
            /// </summary>
            public bool enabled { get => d.CollisionEnabled; set => d.CollisionEnabled = value; }
        }

        public partial struct TriggerModule
        {
            readonly Data d;
            internal TriggerModule(Data data) { d = data; }

            public bool enabled { get => d.TriggerEnabled; set => d.TriggerEnabled = value; }
        }

        public partial struct ColorOverLifetimeModule
        {
            readonly Data d;
            internal ColorOverLifetimeModule(Data data) { d = data; }

            /// <summary>
            /// Colour over lifetime is only kept: particles carry no colour here, unlike Unity,
            /// which tints them by the gradient.
            /// </summary>
            public bool enabled { get => d.ColorEnabled; set => d.ColorEnabled = value; }
            public MinMaxGradient color { get => d.Color; set => d.Color = value; }
        }

        public partial struct SizeOverLifetimeModule
        {
            readonly SizeData d;
            internal SizeOverLifetimeModule(SizeData data) { d = data; }

            public bool enabled { get => d.Enabled; set => d.Enabled = value; }
            public bool separateAxes { get => d.SeparateAxes; set => d.SeparateAxes = value; }
            public MinMaxCurve size { get => d.Size; set => d.Size = value; }
        }

        readonly Data _data = new Data();
        readonly List<Particle> _particles = new List<Particle>();
        readonly System.Random _random = new System.Random();
        bool _playing, _emitting;
        float _time;

        public MainModule main => new MainModule(_data);
        public EmissionModule emission => new EmissionModule(_data);
        public ShapeModule shape => new ShapeModule(_data);
        public CollisionModule collision => new CollisionModule(_data);
        public TriggerModule trigger => new TriggerModule(_data);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(_data);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(_data.Size);

        // The older spellings of main.scalingMode and main.maxParticles.
        public ParticleSystemScalingMode scalingMode { get => _data.ScalingMode; set => _data.ScalingMode = value; }
        public int maxParticles { get => _data.MaxParticles; set => _data.MaxParticles = Math.Max(0, value); }

        public bool isPlaying => _playing;
        public int particleCount => _particles.Count;

        // Playback time in seconds since the system started (within the current loop).
        public float time => _time;

        // Every particle system there is, for the frame's simulation.
        static readonly List<ParticleSystem> all = new List<ParticleSystem>();

        // A particle system always comes with its renderer, as in the engine.
        internal override void OnAttached()
        {
            all.Add(this);
            if (!GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>().addedWithSystem = true;
        }

        internal override void OnDetached() => all.Remove(this);

        // The engine's frame: each playing system of an active object moves on by the frame's time; one that emits no
        // more stops playing when its last particle is gone.
        internal static void StepAll(float deltaTime)
        {
            foreach (var system in all.ToArray())
                if (system && system._playing && system.gameObject.activeInHierarchy)
                {
                    system.Advance(deltaTime * system._data.SimulationSpeed);
                    if (!system._emitting && system._particles.Count == 0) system._playing = false;
                }
        }

        // Starts playing when its object first wakes, unless told not to.
        internal override void OnAwake()
        {
            if (_data.PlayOnAwake) Play(false);
        }

        ParticleSystem[] WithChildren(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (var system in WithChildren(withChildren))
            {
                system._playing = true;
                system._emitting = true;
            }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var system in WithChildren(withChildren))
            {
                system._emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) system._particles.Clear();
                if (system._particles.Count == 0) { system._playing = false; system._time = 0f; }
            }
        }

        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, _particles.Count);
            _particles.CopyTo(0, particles, 0, n);
            return n;
        }

        public void Emit(int count)
        {
            for (int i = 0; i < count; i++) Spawn(default);
        }

        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++) Spawn(emitParams);
        }

        // Moves the system on by t seconds (scaled by its simulation speed) and leaves it paused;
        // restart first clears it and starts from time zero.
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            // fixedTimeStep is ignored: the whole interval is one step, unlike Unity, which can
            // split it into fixed-time steps.
            foreach (var system in WithChildren(withChildren))
            {
                if (restart)
                {
                    system._particles.Clear();
                    system._time = 0f;
                    system._emitting = true;
                }
                system.Advance(t * system._data.SimulationSpeed);
                system._playing = false;
            }
        }

        void Advance(float dt)
        {
            if (dt <= 0f) return;
            // Age and move what is alive.
            var gravity = new Vector3(0f, -9.81f * _data.GravityModifier, 0f);
            // Gravity here is a fixed 9.81 down the Y axis times the modifier, unlike Unity, which
            // scales the physics gravity setting.
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                var p = _particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { _particles.RemoveAt(i); continue; }
                p.velocity += gravity * dt;
                p.position += p.velocity * dt;
                _particles[i] = p;
            }
            if (!_emitting || !_data.EmissionEnabled) return;
            // Emit what the rate and the bursts give over the interval.
            float start = _time, end = _time + dt;
            float lerp = _data.Duration > 0f ? Math.Clamp(start / _data.Duration, 0f, 1f) : 0f;
            float rate = _data.RateOverTime.Evaluate(lerp, (float)_random.NextDouble());
            int count = (int)Math.Floor(end * rate) - (int)Math.Floor(start * rate);
            foreach (var burst in _data.Bursts)
                if (burst.time >= start && burst.time < end)
                    count += (int)Math.Round(burst.count.Evaluate(0f, (float)_random.NextDouble()));
            for (int i = 0; i < count; i++) Spawn(default);
            _time = end;
            if (_time >= _data.Duration)
            {
                if (_data.Loop) _time %= Math.Max(_data.Duration, 1e-6f);
                else _emitting = false;
            }
        }

        void Spawn(EmitParams e)
        {
            if (_particles.Count >= _data.MaxParticles) return;
            float lerp = _data.Duration > 0f ? Math.Clamp(_time / _data.Duration, 0f, 1f) : 0f;
            float lifetime = e._hasLifetime ? e._startLifetime : _data.StartLifetime.Evaluate(lerp, (float)_random.NextDouble());
            // Without a shape the particles leave along the system's forward axis, from its origin.
            bool world = _data.SimulationSpace == ParticleSystemSimulationSpace.World;
            var forward = world ? transform.forward : new Vector3(0f, 0f, 1f);
            var origin = world ? transform.position : Vector3.zero;
            float speed = _data.StartSpeed.Evaluate(lerp, (float)_random.NextDouble());
            _particles.Add(new Particle
            {
                position = e._hasPosition ? e._position : origin,
                velocity = e._hasVelocity ? e._velocity : forward * speed,
                rotation3D = e._hasRotation ? e._rotation3D : new Vector3(
                    _data.StartRotation3D ? _data.StartRotationX.Evaluate(lerp, (float)_random.NextDouble()) * Mathf.Rad2Deg : 0f,
                    _data.StartRotation3D ? _data.StartRotationY.Evaluate(lerp, (float)_random.NextDouble()) * Mathf.Rad2Deg : 0f,
                    _data.StartRotationZ.Evaluate(lerp, (float)_random.NextDouble()) * Mathf.Rad2Deg),
                startLifetime = lifetime,
                remainingLifetime = lifetime,
                startSize = e._hasSize ? e._startSize : _data.StartSize.Evaluate(lerp, (float)_random.NextDouble())
            });
            _playing = true;
        }
    }
}
