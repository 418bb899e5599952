/*
 * Adds Z- and Y-axis angle and rotation values and an image id to the base particle.
 */
namespace Obdera.Models.Visualizations
{
    public class Snowflake : SnowflakeParticle
    {
        public float AngleZ { get; set; }
        public float RotationZ { get; set; }

        public float AngleY { get; set; }
        public float RotationY { get; set; }

        public int ImageId { get; set; }
    }
}
