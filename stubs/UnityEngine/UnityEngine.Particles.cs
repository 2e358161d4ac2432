// Stand-in for Unity's ParticleSystem (the modules the game touches) and ParticleSystemRenderer (Airmen build without Unity).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public class ParticleSystemRenderer : Renderer { }

    // Particles are kept in a list and simulated lazily from Time.time: emission by rate, ageing, death.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Burst { public MinMaxCurve count; }

        public struct Particle
        {
            public Vector3 position;
            public float startSize, startLifetime, remainingLifetime;
            public Color32 startColor;
        }

        public struct EmitParams
        {
            internal bool hasPosition; Vector3 pos;
            public Vector3 position { get => pos; set { pos = value; hasPosition = true; } }
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public float startLifetimeMultiplier { get => ps.lifetime; set => ps.lifetime = value; }
            public MinMaxCurve startRotationX { get => ps.rotX; set => ps.rotX = value; }
            public MinMaxCurve startRotationY { get => ps.rotY; set => ps.rotY = value; }
            public MinMaxCurve startRotationZ { get => ps.rotZ; set => ps.rotZ = value; }
            public float duration { get => ps.duration; set => ps.duration = value; }
            public bool loop { get => ps.loop; set => ps.loop = value; }
            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxCurve rateOverTime { get => ps.rate; set => ps.rate = value; }
            public float rateOverTimeMultiplier { get => ps.rate.constant; set => ps.rate = value; }
            public Burst GetBurst(int index) => ps.bursts[index];
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public float radius { get => ps.shapeRadius; set => ps.shapeRadius = value; }
            public Vector3 position { get => ps.shapePosition; set => ps.shapePosition = value; }
            public Vector3 scale { get => ps.shapeScale; set => ps.shapeScale = value; }
        }

        public struct TrailModule
        {
            readonly ParticleSystem ps;
            internal TrailModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.trailsOn; set => ps.trailsOn = value; }
            public float lifetimeMultiplier { get => ps.trailLifetime; set => ps.trailLifetime = value; }
        }

        MinMaxGradient startColor = Color.white;
        float lifetime = 5f, duration = 5f, shapeRadius = 1f, trailLifetime = 1f;
        bool loop = true, trailsOn;
        int maxParticles = 1000;
        MinMaxCurve rotX, rotY, rotZ, rate = 10f;
        Burst[] bursts = new Burst[0];
        Vector3 shapePosition, shapeScale = Vector3.one;
        internal List<Particle> particles = new List<Particle>();
        bool playing, emitting;
        float clock, lastSim = -1f, rateDebt;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public TrailModule trails => new TrailModule(this);

        internal void Simulate()
        {
            float now = Time.time, dt = lastSim < 0f ? 0f : Math.Max(0f, now - lastSim);
            lastSim = now;
            if (dt <= 0f) return;
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                var p = particles[i]; p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) particles.RemoveAt(i); else particles[i] = p;
            }
            if (emitting)
            {
                float from = clock, to = clock + dt;
                if (!loop) to = Math.Min(to, duration);
                rateDebt += rate.constant * (to - from);
                int n = (int)rateDebt; rateDebt -= n;
                for (int i = 0; i < n; i++) Spawn(1, default, clock + dt - (from + (to - from) * (i + 1) / n));
                clock = clock + dt;
                if (!loop && clock >= duration) emitting = false;
                else if (loop && clock >= duration) clock -= duration;
            }
            if (!emitting && particles.Count == 0) playing = false;
        }

        // age: time already passed since the particle's birth within a lazy step
        void Spawn(int count, EmitParams e, float age = 0f)
        {
            if (age >= lifetime) return;
            for (int i = 0; i < count && particles.Count < maxParticles; i++)
                particles.Add(new Particle
                {
                    position = e.hasPosition ? e.position : shapePosition, startSize = 1f, startLifetime = lifetime,
                    remainingLifetime = lifetime - age, startColor = startColor.color
                });
        }

        IEnumerable<ParticleSystem> Tree(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play(bool withChildren = true)
        {
            foreach (var ps in Tree(withChildren))
            {
                ps.Simulate();
                if (ps.emitting) continue;
                ps.playing = ps.emitting = true; ps.clock = 0f; ps.rateDebt = 0f; ps.lastSim = Time.time;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in Tree(withChildren))
            {
                ps.Simulate();
                ps.emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.particles.Clear();
                if (ps.particles.Count == 0) ps.playing = false;
            }
        }

        public void Emit(int count) { Simulate(); Spawn(count, default); }
        public void Emit(EmitParams emitParams, int count) { Simulate(); Spawn(count, emitParams); }

        public void SetParticles(Particle[] particles, int size)
        {
            Simulate();
            this.particles.Clear();
            for (int i = 0; i < size && i < particles.Length; i++) this.particles.Add(particles[i]);
        }

        public bool isPlaying { get { Simulate(); return playing; } }
        public bool IsAlive(bool withChildren = true)
        {
            foreach (var ps in Tree(withChildren)) { ps.Simulate(); if (ps.playing || ps.particles.Count > 0) return true; }
            return false;
        }
    }
}
