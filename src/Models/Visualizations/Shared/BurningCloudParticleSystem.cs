/*
 * Configures a particle system for burning-cloud puffs: additively blended cloud sprites that live
 * 3 to 4 seconds, scale from 0.6 to 2.5, turn at up to a quarter turn per second either way, and
 * slow to a stop over their lifetime.
 */
using System;
using System.Numerics;
using Microsoft.Graphics.Canvas;

namespace Obdera.Models.Visualizations.Shared
{
    public class BurningCloudParticleSystem : ParticleSystem
    {
        protected override void InitializeConstants()
        {
            bitmapFilename = "Visual-resources/BurningClouds/cloud.dds";
            blendState = CanvasBlend.Add;

            minLifetime = 3.0f;
            maxLifetime = 4.0f;

            minScale = 0.6f;
            maxScale = 2.5f;

            minNumParticles = 10;
            maxNumParticles = 14;

            minRotationSpeed = -(float)(Math.PI / 4);
            maxRotationSpeed = (float)(Math.PI / 4);
        }

        /// <summary>
        /// Uses the velocity and lifetime set by the base call. Acceleration is set to -Velocity /
        /// Lifetime, so the velocity reaches zero just as the particle expires. For example,
        /// velocity (40, 0) with lifetime 4 gives acceleration (-10, 0).
        /// </summary>
        protected override void InitializeParticle(Particle particle, Vector2 where)
        {
            base.InitializeParticle(particle, where);

            // The particles slow down as they proceed
            particle.Acceleration = -particle.Velocity / particle.Lifetime;
        }
    }
}
