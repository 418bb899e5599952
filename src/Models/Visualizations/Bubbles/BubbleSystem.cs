using SharpDX;
using Utilities = Obdera.Common.Utilities;

namespace Obdera.Models.Visualizations.Bubbles
{
    /// <summary>
    /// Bubbles rising through the space in front of the camera, one per spectrum bin; each
    /// bubble's size follows its bin.
    /// </summary>
    public class BubbleSystem
    {
        private const float bottom = -10;
        private const float top = 10;

        public Bubble[] Bubbles { get; }

        public BubbleSystem(int count)
        {
            Bubbles = new Bubble[count];
            for (int i = 0; i < count; i++)
            {
                Bubbles[i] = new Bubble
                {
                    Position = RandomPosition(Utilities.RandomBetween(bottom, top)),
                    Radius = 0.2f,
                    Speed = Utilities.RandomBetween(0.01f, 0.04f)
                };
            }
        }

        /// <summary>
        /// Moves every bubble up and sets its radius from its bin (0..3 after the caller's
        /// normalisation). A bubble that leaves the top starts again at the bottom.
        /// </summary>
        public void UpdateBubbles(double[] spectrum)
        {
            for (int i = 0; i < Bubbles.Length && i < spectrum.Length; i++)
            {
                var bubble = Bubbles[i];
                bubble.Radius = 0.2f + (float)spectrum[i] * 0.3f;
                var position = bubble.Position;
                position.Y += bubble.Speed;
                bubble.Position = position.Y - bubble.Radius > top ? RandomPosition(bottom) : position;
            }
        }

        private static Vector3 RandomPosition(float y)
        {
            return new Vector3(Utilities.RandomBetween(-6, 6), y, Utilities.RandomBetween(-3, 6));
        }
    }
}
