using SharpDX;

namespace Obdera.Models.Visualizations.Sparkles
{
    /// <summary>
    /// Emits a batch of particles every TimeBetweenEmissions seconds; each value of a particle is
    /// picked between its Min and Max.
    /// </summary>
    public class Emitter
    {
        public Vector3 Position { get; set; }

        /// <summary>
        /// Particles start within this distance of Position on each axis.
        /// </summary>
        public Vector3 Radius { get; set; }

        /// <summary>
        /// Direction of the particles; when zero, each particle gets a random one.
        /// </summary>
        public Vector3 Direction { get; set; }

        public float TimeBetweenEmissions { get; set; }
        public float MinLifetime { get; set; }
        public float MaxLifetime { get; set; }
        public float MinInitialSpeed { get; set; }
        public float MaxInitialSpeed { get; set; }
        public float MinAcceleration { get; set; }
        public float MaxAcceleration { get; set; }
        public int MinParticleNumber { get; set; }
        public int MaxParticleNumber { get; set; }

        /// <summary>
        /// Seconds gathered towards the next emission.
        /// </summary>
        internal float TimeSinceEmission { get; set; }
    }
}
