using SharpDX;

namespace Obdera.Models.Visualizations.Sparkles
{
    /// <summary>
    /// One particle of a <see cref="ParticleSystem"/>. It moves along Direction at Speed, which
    /// grows by Acceleration per second, and is retired once TimeSinceStart reaches Lifetime.
    /// </summary>
    public class Particle
    {
        public Vector3 Position { get; set; }
        public Vector3 Direction { get; set; }
        public float Speed { get; set; }
        public float Acceleration { get; set; }

        /// <summary>
        /// Slot of the texture atlas the particle is drawn with.
        /// </summary>
        public int TexId { get; set; }

        /// <summary>
        /// Seconds the particle lives.
        /// </summary>
        public float Lifetime { get; set; }

        /// <summary>
        /// Seconds since the particle was emitted.
        /// </summary>
        public float TimeSinceStart { get; set; }

        public bool IsAlive
        {
            get { return TimeSinceStart < Lifetime; }
        }

        public void Update(float elapsedSeconds)
        {
            TimeSinceStart += elapsedSeconds;
            Speed += Acceleration * elapsedSeconds;
            Position += Direction * Speed * elapsedSeconds;
        }
    }
}
