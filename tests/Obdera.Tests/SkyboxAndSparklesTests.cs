using System;
using System.Linq;
using Obdera.Models.Visualizations.Sparkles;
using SharpDX;
using Xunit;

namespace Obdera.Tests
{
    /// <summary>
    /// The particle system of Sparkles, Stars, Oil and Nebula, and the skybox of Pillars.
    /// </summary>
    public class SkyboxAndSparklesTests
    {
        /// <summary>
        /// Runs one Update as if <paramref name="seconds"/> had passed since the previous one.
        /// </summary>
        private static void UpdateAfter(ParticleSystem system, double seconds)
        {
            system.LastUpdateTime = DateTime.Now - TimeSpan.FromSeconds(seconds);
            system.Update();
        }

        [Fact]
        public void ParticlesAreEmittedInBatchesAndRetiredWhenTheirLifeEnds()
        {
            var system = new ParticleSystem();
            system.Emitters.Add(new Emitter
            {
                Position = new Vector3(1, 2, 3),
                Direction = Vector3.UnitX,
                TimeBetweenEmissions = 0.5f,
                MinLifetime = 1, MaxLifetime = 1,
                MinInitialSpeed = 2, MaxInitialSpeed = 2,
                MinParticleNumber = 3, MaxParticleNumber = 3
            });

            UpdateAfter(system, 0.3);
            Assert.Empty(system.Particles);

            // 0.3 + 0.3 s: one period gathered, one batch emitted at the emitter.
            UpdateAfter(system, 0.3);
            Assert.Equal(3, system.Particles.Count);
            Assert.All(system.Particles, p => Assert.Equal(new Vector3(1, 2, 3), p.Position));
            var first = system.Particles.ToList();

            // The first batch moves 2 units/s along the direction and is still alive.
            UpdateAfter(system, 0.25);
            Assert.All(first, p => Assert.Equal(1.5f, p.Position.X, 2));
            Assert.Equal(3, system.Particles.Count);

            // 1.1 s later the first batch has outlived its second; two new batches took its place.
            UpdateAfter(system, 1.1);
            Assert.Equal(6, system.Particles.Count);
            Assert.Empty(system.Particles.Intersect(first));
        }

        [Fact]
        public void ParticlesLeavingTheBoundsAreRetiredAndZeroDirectionIsRandom()
        {
            var system = new ParticleSystem
            {
                Bounds = new BoundingBox(new Vector3(float.NegativeInfinity, float.NegativeInfinity, -1), new Vector3(float.PositiveInfinity, float.PositiveInfinity, 10)),
                UseBounds = true,
                TexIndexCount = 1
            };
            system.Emitters.Add(new Emitter
            {
                Radius = new Vector3(5, 5, 0),
                Direction = -Vector3.UnitZ,
                TimeBetweenEmissions = 1,
                MinLifetime = 100, MaxLifetime = 100,
                MinInitialSpeed = 10, MaxInitialSpeed = 10,
                MinParticleNumber = 20, MaxParticleNumber = 20
            });
            system.Emitters.Add(new Emitter
            {
                TimeBetweenEmissions = 1,
                MinLifetime = 100, MaxLifetime = 100,
                MinParticleNumber = 20, MaxParticleNumber = 20
            });

            UpdateAfter(system, 1);
            Assert.Equal(40, system.Particles.Count);
            Assert.All(system.Particles, p => Assert.Equal(0, p.TexId));
            Assert.All(system.Particles.Take(20), p => Assert.True(Math.Abs(p.Position.X) <= 5 && Math.Abs(p.Position.Y) <= 5 && p.Position.Z == 0));
            Assert.All(system.Particles.Skip(20), p => Assert.Equal(1, p.Direction.Length(), 3));
            Assert.True(system.Particles.Skip(20).Select(p => p.Direction).Distinct().Count() > 1);

            // The first emitter's particles fly 5 units towards -Z, out of the bounds; the still ones stay.
            var still = system.Particles.Skip(20).ToList();
            system.Emitters.Clear();
            UpdateAfter(system, 0.5);
            Assert.Equal(still, system.Particles);
        }
    }
}
