using System;
using System.Collections.Generic;
using Obdera.Common.DXUtils;
using SharpDX;
using Utilities = Obdera.Common.Utilities;

namespace Obdera.Models.Visualizations.Sparkles
{
    /// <summary>
    /// Particles emitted by a list of emitters. Update measures the time since the previous
    /// Update itself, moves the particles, retires the dead ones and emits new ones.
    /// </summary>
    public class ParticleSystem
    {
        public List<Emitter> Emitters { get; } = new List<Emitter>();
        public List<Particle> Particles { get; } = new List<Particle>();

        /// <summary>
        /// Time of the previous Update; callers reset it after a pause so the pause does not count.
        /// </summary>
        public DateTime LastUpdateTime { get; set; } = DateTime.Now;

        /// <summary>
        /// When set, particles that leave Bounds are retired.
        /// </summary>
        public BoundingBox Bounds { get; set; }
        public bool UseBounds { get; set; }

        /// <summary>
        /// New particles get a TexId from 0 to TexIndexCount - 1: one of the four quarters of the
        /// texture atlas unless set.
        /// </summary>
        public int TexIndexCount { get; set; } = 4;

        public void Update()
        {
            var now = DateTime.Now;
            var elapsed = (float)(now - LastUpdateTime).TotalSeconds;
            LastUpdateTime = now;

            foreach (var particle in Particles)
            {
                particle.Update(elapsed);
            }
            Particles.RemoveAll(p => !p.IsAlive || (UseBounds && Bounds.Contains(p.Position) == ContainmentType.Disjoint));

            foreach (var emitter in Emitters)
            {
                emitter.TimeSinceEmission += elapsed;
                while (emitter.TimeSinceEmission >= emitter.TimeBetweenEmissions)
                {
                    emitter.TimeSinceEmission -= emitter.TimeBetweenEmissions;
                    Emit(emitter);
                }
            }
        }

        private void Emit(Emitter emitter)
        {
            var count = Utilities.Random.Next(emitter.MinParticleNumber, emitter.MaxParticleNumber + 1);
            for (var i = 0; i < count; i++)
            {
                var offset = new Vector3(
                    Utilities.RandomBetween(-1, 1) * emitter.Radius.X,
                    Utilities.RandomBetween(-1, 1) * emitter.Radius.Y,
                    Utilities.RandomBetween(-1, 1) * emitter.Radius.Z);
                Particles.Add(new Particle
                {
                    Position = emitter.Position + offset,
                    Direction = emitter.Direction == Vector3.Zero ? Tools.PickRandomDirection3D() : emitter.Direction,
                    Speed = Utilities.RandomBetween(emitter.MinInitialSpeed, emitter.MaxInitialSpeed),
                    Acceleration = Utilities.RandomBetween(emitter.MinAcceleration, emitter.MaxAcceleration),
                    Lifetime = Utilities.RandomBetween(emitter.MinLifetime, emitter.MaxLifetime),
                    TexId = Utilities.Random.Next(TexIndexCount)
                });
            }
        }
    }
}
