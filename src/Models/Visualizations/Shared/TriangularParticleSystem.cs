/*
 * Configures a particle system of alpha-blended triangle sprites. The particle count is fixed at
 * 1. Each particle lives 9 to 12 seconds, scales from 0.5 to 1.5, and spins up to half a turn per
 * second either way.
 */
using System;
using Microsoft.Graphics.Canvas;

namespace Obdera.Models.Visualizations.Shared
{
    public class TriangularParticleSystem : ParticleSystem
    {
        protected override void InitializeConstants()
        {
            bitmapFilename = "Visual-resources/Triangular/Triangle.png";
            blendState = CanvasBlend.SourceOver;

            minLifetime = 9;
            maxLifetime = 12;

            minScale = 0.5f;
            maxScale = 1.5f;

            minNumParticles = 1;
            maxNumParticles = 1;

            minRotationSpeed = -(float)Math.PI;
            maxRotationSpeed = (float)Math.PI;
        }
    }
}
