/*
 * Lays out the boxes once from their index, then on each Update moves every box by rotating its
 * fixed base position about the vertical axis. The angle comes from the total elapsed time rather
 * than from steps added each frame, so positions do not drift.
 */
namespace Obdera.Models.Visualizations.Layers
{
    using System;
    using System.Collections.Generic;
    using SharpDX;

    /// <summary>
    /// The boxes in stacked layers of 16 (a 4 by 4 grid each), one box per spectrum band. Each
    /// layer turns about the vertical axis, the next one the other way.
    /// </summary>
    public class Elements
    {
        private const int perLayer = 16;
        private const float spacing = 2f;
        private const float layerHeight = 2.5f;
        /// <summary>
        /// 0.02 turns per second is one full turn every 50 seconds.
        /// </summary>
        private const float turnsPerSecond = 0.02f;

        private static readonly Color4[] layerColors =
        {
            new Color4(1f, 0.4f, 0.2f, 1f),
            new Color4(0.2f, 0.8f, 1f, 1f),
            new Color4(0.6f, 1f, 0.3f, 1f),
            new Color4(1f, 0.3f, 0.8f, 1f)
        };

        private float time;

        public List<Element> List { get; }

        public Elements(int count)
        {
            List = new List<Element>(count);
            for (int i = 0; i < count; i++)
            {
                int layer = i / perLayer;
                int k = i % perLayer;
                // Columns k % 4 and rows k / 4 land at -3, -1, 1 and 3 around the origin. For
                // example, i = 21 gives layer 1 and k = 5, so the position is (-1, 2.5, -1).
                var position = new Vector3((k % 4 - 1.5f) * spacing, layer * layerHeight, (k / 4 - 1.5f) * spacing);
                List.Add(new Element
                {
                    Id = i,
                    BasePosition = position,
                    Position = position,
                    Color = layerColors[layer % layerColors.Length]
                });
            }
        }

        public void Update(float elapsedSeconds)
        {
            time += elapsedSeconds;
            foreach (var element in List)
            {
                int layer = element.Id / perLayer;
                // Even layers turn one way and odd layers the other. Y is left untouched, so each
                // layer keeps its height.
                float angle = time * turnsPerSecond * MathUtil.TwoPi * (layer % 2 == 0 ? 1 : -1);
                var p = element.BasePosition;
                element.Position = new Vector3(
                    p.X * (float)Math.Cos(angle) - p.Z * (float)Math.Sin(angle),
                    p.Y,
                    p.X * (float)Math.Sin(angle) + p.Z * (float)Math.Cos(angle));
            }
        }
    }
}
