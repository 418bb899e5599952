using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas;
using Windows.Foundation;
using Obdera.Common;

namespace Obdera.Models.Visualizations.Shared
{
    /// <summary>
    /// Sprites emitted in bursts that fly off, spin and fade over their lifetime; a particle whose
    /// life has ended is retired and reused by a later burst. Derived classes choose the sprite,
    /// the blend and the ranges in InitializeConstants.
    /// </summary>
    public abstract class ParticleSystem
    {
        protected string bitmapFilename;
        protected CanvasBlend blendState;

        protected float minLifetime, maxLifetime;
        protected float minScale, maxScale;
        protected int minNumParticles, maxNumParticles;
        protected float minRotationSpeed, maxRotationSpeed;

        // Set by the visualizations on each size change, in DIPs per second.
        public float minInitialSpeed, maxInitialSpeed;

        protected readonly List<Particle> activeParticles = new List<Particle>();
        private readonly Stack<Particle> freeParticles = new Stack<Particle>();
        private CanvasBitmap bitmap;

        protected ParticleSystem()
        {
            InitializeConstants();
        }

        protected abstract void InitializeConstants();

        /// <summary>
        /// Loads the sprite from the app package; it must be loaded before Draw.
        /// </summary>
        public async Task CreateResourcesAsync(ICanvasResourceCreator resourceCreator)
        {
            bitmap = await CanvasBitmap.LoadAsync(resourceCreator, bitmapFilename);
        }

        /// <summary>
        /// Emits a burst of minNumParticles to maxNumParticles particles at where.
        /// </summary>
        public void AddParticles(Vector2 where)
        {
            int count = Utilities.Random.Next(minNumParticles, maxNumParticles + 1);
            for (int i = 0; i < count; i++)
            {
                var particle = freeParticles.Count > 0 ? freeParticles.Pop() : new Particle();
                InitializeParticle(particle, where);
                activeParticles.Add(particle);
            }
        }

        /// <summary>
        /// A random direction at a speed between minInitialSpeed and maxInitialSpeed, no
        /// acceleration, and lifetime, scale and spin within their ranges.
        /// </summary>
        protected virtual void InitializeParticle(Particle particle, Vector2 where)
        {
            float angle = Utilities.RandomBetween(0, (float)(Math.PI * 2));
            var velocity = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * Utilities.RandomBetween(minInitialSpeed, maxInitialSpeed);
            particle.Initialize(where, velocity, Vector2.Zero,
                Utilities.RandomBetween(minLifetime, maxLifetime),
                Utilities.RandomBetween(minScale, maxScale),
                Utilities.RandomBetween(minRotationSpeed, maxRotationSpeed));
        }

        /// <summary>
        /// Moves every particle by elapsedTime seconds and retires those whose life has ended.
        /// </summary>
        public void Update(float elapsedTime)
        {
            for (int i = activeParticles.Count - 1; i >= 0; i--)
            {
                if (!activeParticles[i].Update(elapsedTime))
                {
                    freeParticles.Push(activeParticles[i]);
                    activeParticles.RemoveAt(i);
                }
            }
        }

        public void Draw(CanvasDrawingSession ds, float scale)
        {
            Draw(ds, null, 1, scale);
        }

        /// <summary>
        /// Draws each particle at its sprite size times its own scale and scale, fading in and out
        /// over its life. With a spectrum, particle i shines with band i (modulo the length), from
        /// minOpacity in silence up to full at a level of 1 - minOpacity.
        /// </summary>
        public void Draw(CanvasDrawingSession ds, double[] spectrum, float minOpacity, float scale)
        {
            var previousBlend = ds.Blend;
            ds.Blend = blendState;
            var source = bitmap.Bounds;
            for (int i = 0; i < activeParticles.Count; i++)
            {
                var particle = activeParticles[i];
                // 0 at birth and at death, 1 at mid-life; the sprite also grows by a third.
                float t = particle.TimeSinceStart / particle.Lifetime;
                float opacity = 4 * t * (1 - t);
                if (spectrum != null)
                    opacity *= (float)Math.Min(1, minOpacity + spectrum[i % spectrum.Length]);
                float size = particle.Scale * scale * (0.75f + 0.25f * t);
                float width = (float)source.Width * size, height = (float)source.Height * size;
                var position = particle.Position;
                ds.DrawImage(bitmap, new Rect(position.X - width / 2, position.Y - height / 2, width, height), source, opacity,
                    CanvasImageInterpolation.Linear, Matrix4x4.CreateRotationZ(particle.Rotation, new Vector3(position, 0)));
            }
            ds.Blend = previousBlend;
        }
    }
}
