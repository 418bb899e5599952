using System;
using System.Numerics;

namespace Obdera.Models.Visualizations.Shared
{
    public class Particle
    {
        // Current particle physics values
        public Vector2 Position;
        public Vector2 Velocity;
        public Vector2 Acceleration;

        // How long the particle has been and will be in the effect
        public float Lifetime;
        public float TimeSinceStart;

        // The size of the particle
        public float Scale;

        // The rotation of the particle
        public float Rotation;
        public float RotationSpeed;

        // Resets the particle to a new configuration, used both for initializing a particle,
        // and to recycle it one it has become inactive
        public void Initialize(Vector2 position, Vector2 velocity,
                               Vector2 acceleration, float lifetime,
                               float scale, float rotationSpeed)
        {
            Position = position;
            Velocity = velocity;
            Acceleration = acceleration;
            Lifetime = lifetime;
            Scale = scale;
            RotationSpeed = rotationSpeed;
            TimeSinceStart = 0.0f;

            // Rotation always starts in a random state
            Rotation = Common.Utilities.RandomBetween(0, (float)(Math.PI * 2));
        }

        // Updates the particle, called once per game tick
        // May return false if this particle has expired and should be recycled
        public bool Update(float elapsedTime)
        {
            // Velocity is updated before position, so each step moves with the new velocity.
            Velocity += Acceleration * elapsedTime;
            Position += Velocity * elapsedTime;
            Rotation += RotationSpeed * elapsedTime;
            TimeSinceStart += elapsedTime;

            // Returns false once the elapsed time reaches the lifetime, marking the particle for
            // reuse.
            return (TimeSinceStart < Lifetime);
        }
    }
}
