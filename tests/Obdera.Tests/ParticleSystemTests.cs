/*
 * Runs the Win2D sprite particle systems on the shared CanvasDevice and draws them into an
 * off-screen 480 × 800 target. Clouds and Triangles only expose the protected activeParticles
 * list, so the tests can check emission ranges, movement, retirement once a particle's age passes
 * its Lifetime, and the reuse of retired particles by a later burst. CreateResourcesAsync is
 * awaited before anything is emitted or drawn.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas;
using Obdera.Models.Visualizations.Shared;
using Xunit;

namespace Obdera.Tests
{
    /// <summary>
    /// The sprite particles of Burning clouds and Triangular: emitted in bursts, moved, drawn and retired.
    /// </summary>
    public class ParticleSystemTests
    {
        private sealed class Clouds : BurningCloudParticleSystem
        {
            public List<Particle> Active => activeParticles;
        }

        private sealed class Triangles : TriangularParticleSystem
        {
            public List<Particle> Active => activeParticles;
        }

        private static readonly Vector2 where = new Vector2(240, 400);

        [Fact]
        public async Task Clouds_AreEmittedDrawnWithTheSpectrumAndRetiredWhenTheirLifeEnds()
        {
            var device = CanvasDevice.GetSharedDevice();
            // Speeds are set so the velocity checks below have known bounds.
            var clouds = new Clouds { minInitialSpeed = 30, maxInitialSpeed = 60 };
            await clouds.CreateResourcesAsync(device);

            clouds.AddParticles(where);
            clouds.AddParticles(where);
            var emitted = clouds.Active.ToList();
            Assert.InRange(emitted.Count, 20, 28);
            // Each particle starts at the emit point with a speed inside the set bounds, with
            // float slack, and a lifetime of 3 to 4 s.
            Assert.All(emitted, p =>
            {
                Assert.Equal(where, p.Position);
                Assert.InRange(p.Velocity.Length(), 29.99f, 60.01f);
                Assert.InRange(p.Lifetime, 3, 4);
            });

            // A spectrum of 256 values rising from 0 to 255/256 is passed to every Draw.
            var spectrum = Enumerable.Range(0, 256).Select(i => i / 256.0).ToArray();
            using (var target = new CanvasRenderTarget(device, 480, 800, 96))
            using (var ds = target.CreateDrawingSession())
            {
                // 29 steps of 0.1 s make 2.9 s, short of the 3 s minimum lifetime.
                for (int i = 0; i < 29; i++)
                {
                    clouds.Update(0.1f);
                    clouds.Draw(ds, spectrum, 0.5f, 1);
                }
                // 2.9 s: all still live, and they slow down to a stop at the end of their life.
                Assert.Equal(emitted, clouds.Active);
                // Speed falls with age over lifetime: at 2.9 s the fastest, longest-lived case is
                // 60 × (1 − 2.9/4) = 16.5, plus 0.01 slack.
                Assert.All(emitted, p => Assert.InRange(p.Velocity.Length(), 0, 60 * (1 - 2.9f / 4) + 0.01f));
                Assert.All(emitted, p => Assert.NotEqual(where, p.Position));

                // 1.11 s more makes 4.01 s, past the 4 s maximum, so every particle is retired.
                clouds.Update(1.11f);
                Assert.Empty(clouds.Active);
            }

            // The next burst reuses retired particles, starting them afresh.
            clouds.AddParticles(where);
            Assert.All(clouds.Active, p =>
            {
                Assert.Contains(p, emitted);
                Assert.Equal(0, p.TimeSinceStart);
                Assert.Equal(where, p.Position);
            });
        }

        [Fact]
        public async Task Triangles_RetireEachAtTheEndOfItsOwnLife()
        {
            var device = CanvasDevice.GetSharedDevice();
            var triangles = new Triangles { minInitialSpeed = 50, maxInitialSpeed = 100 };
            await triangles.CreateResourcesAsync(device);

            // One call emits one triangle, with a lifetime of 9 to 12 s.
            triangles.AddParticles(where);
            var first = Assert.Single(triangles.Active);
            Assert.InRange(first.Lifetime, 9, 12);
            triangles.Update(6);
            triangles.AddParticles(where);
            var second = triangles.Active.Single(p => p != first);

            // The first has lived 12.5 s, past any lifetime; the second 6.5 s, short of any.
            triangles.Update(6.5f);
            Assert.Same(second, Assert.Single(triangles.Active));
            // The second kept its velocity: after 6.5 s it sits at where + velocity × 6.5, so
            // triangles do not slow down.
            Assert.True(Vector2.Distance(where + second.Velocity * 6.5f, second.Position) < 0.01f);

            // Drawing the survivor must complete without throwing.
            using (var target = new CanvasRenderTarget(device, 480, 800, 96))
            using (var ds = target.CreateDrawingSession())
                triangles.Draw(ds, 1.5f);
        }
    }
}
