using System;
using SharpDX;

namespace Obdera.Models.Visualizations.Nebula
{
    /// <summary>
    /// A particle on a sphere of Radius around the origin. Coordinates are the two angles as
    /// fractions of a full turn: X around the vertical axis, Y over the poles.
    /// </summary>
    public class SphereParticle
    {
        public Vector2 Coordinates;
        public float Radius { get; set; }
        public Vector3 Position { get; private set; }

        /// <summary>
        /// Wraps both coordinates into 0..1, so a particle keeps circling.
        /// </summary>
        public void ClampRot()
        {
            Coordinates.X -= (float)Math.Floor(Coordinates.X);
            Coordinates.Y -= (float)Math.Floor(Coordinates.Y);
        }

        public void CalculatePosition()
        {
            var around = Coordinates.X * MathUtil.TwoPi;
            var over = Coordinates.Y * MathUtil.TwoPi;
            var ring = Radius * (float)Math.Cos(over);
            Position = new Vector3(ring * (float)Math.Cos(around), Radius * (float)Math.Sin(over), ring * (float)Math.Sin(around));
        }
    }
}
