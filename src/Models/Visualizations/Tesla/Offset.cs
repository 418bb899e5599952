/*
 * Holds a vertical offset that moves 0.0025 per Move call in its direction and reverses after
 * passing 0 or 1.
 */
namespace Obdera.Models.Visualizations.Tesla
{
    public struct Offset
    {
        public float Y { get; private set; } // 0 - 1
        public sbyte Direction { get; private set; } // -1 / 1

        public Offset(float y, sbyte direction)
        {
            Y = y;
            Direction = direction;
        }

        /// <summary>
        /// The reversal comes after the step, so Y can lie up to 0.0025 outside the 0 to 1 range
        /// for one call.
        /// </summary>
        public void Move()
        {
            Y += 0.0025f * Direction;

            if (Y < 0 || Y > 1)
            {
                Direction *= -1;
            }
        }
    }
}
